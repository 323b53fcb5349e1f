using MelviVia.Reglas.Profesiones;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// La confirmación de una fabricación: si se aceptó, la clave del resultado,
/// la pieza y la cola implicadas, sus estadísticas y las entregas.
/// </summary>
public sealed record ConfirmacionFabricacion(
    bool Aceptada,
    string Clave,
    long PiezaId = 0,
    long ColaId = 0,
    EstadisticasPieza Estadisticas = default,
    IReadOnlyList<VistaIngredienteFabricacion>? Entregas = null)
{
}
