namespace MelviVia.Cliente.Arte;

using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

/// <summary>
/// Última silueta de un actor mientras se desvanece tras su muerte. Conserva sólo
/// geometría y apariencia.
/// </summary>
public sealed record MuerteVisualActor(
    long Id,
    float X,
    float Y,
    Direccion Orientacion,
    FormaCriatura Forma,
    bool EsCriatura,
    ulong DesdeMs)
{
    /// <summary>Indica si el desvanecimiento queda dentro de su duración.</summary>
    public bool Visible(ulong ahora, int fotogramas, int ms) =>
        ahora >= DesdeMs && ahora - DesdeMs < SecuenciaAnimacion.Duracion(fotogramas, ms);
}
