namespace MelviVia.Cliente.Interfaz;

using MelviVia.Reglas.Objetos;

/// <summary>
/// Representa la entrada del panel de estado.
/// </summary>
public sealed record EntradaPanelEstado(
    string Nombre,
    int Nivel,
    int Vida,
    int VidaMaxima,
    int Vigor,
    int VigorMaximo,
    long Experiencia,
    int Peso,
    int Capacidad,
    bool EnCombate,
    AtributosEquipo Atributos,
    bool EstadoRecibido,
    bool AtributosRecibidos);

/// <summary> Representa una barra de progreso con porcentaje normalizado. </summary>
public readonly record struct BarraPanelEstado(
    long Actual,
    long Maximo,
    float Fraccion);

/// <summary>
/// Representa la proyección inmutable de la ventana de estado.
/// </summary>
public sealed record FotoPanelEstado(
    string Nombre,
    int Nivel,
    BarraPanelEstado Vida,
    BarraPanelEstado Vigor,
    long ExperienciaTotal,
    BarraPanelEstado ExperienciaEnNivel,
    BarraPanelEstado Carga,
    bool EnCombate,
    AtributosEquipo Atributos,
    bool EstadoDisponible,
    bool AtributosDisponibles);

/// <summary>
/// Convierte el estado recibido en una fotografía coherente para la ventana derecha.
/// </summary>
public static class ModeloPanelEstado
{
    private const int NivelMaximo = ReglasProgreso.NivelMaximo;

    /// <summary>
    /// Proyecta el estado sin fabricar ceros para datos aún no recibidos.
    /// </summary>
    public static FotoPanelEstado Proyectar(EntradaPanelEstado entrada)
    {
        ArgumentNullException.ThrowIfNull(entrada);

        // Level is forced into 1..NivelMaximo, so a zero or out-of-range level still projects to a
        // valid bar.
        int nivel = Math.Clamp(entrada.Nivel, 1, NivelMaximo);
        // Negative experience is shown as 0.
        long experiencia = Math.Max(0L, entrada.Experiencia);
        BarraPanelEstado experienciaEnNivel = ExperienciaEnNivel(experiencia, nivel);

        return new FotoPanelEstado(
            entrada.Nombre,
            nivel,
            Barra(entrada.Vida, entrada.VidaMaxima),
            Barra(entrada.Vigor, entrada.VigorMaximo),
            experiencia,
            experienciaEnNivel,
            Barra(entrada.Peso, entrada.Capacidad),
            entrada.EnCombate,
            entrada.Atributos,
            entrada.EstadoRecibido,
            entrada.AtributosRecibidos);
    }

    internal static BarraPanelEstado ExperienciaEnNivel(long experiencia, int nivel)
    {
        // At or above the top level there is no next threshold. The bar is drawn full, with 0/0.
        if (nivel >= NivelMaximo)
        {
            return new BarraPanelEstado(0L, 0L, 1f);
        }

        long minimo = ReglasProgreso.ExperienciaMinima(nivel);
        long siguiente = ReglasProgreso.ExperienciaMinima(nivel + 1);
        long maximo = Math.Max(0L, siguiente - minimo);
        // This is the progress inside the current level, limited to the width of that level. For
        // example, with thresholds 100 and 250 and experience 175, the bar shows 75/150, which is
        // 0.5.
        long recorrido = Math.Clamp(experiencia - minimo, 0L, maximo);

        return new BarraPanelEstado(
            recorrido,
            maximo,
            maximo > 0L ? (float)((double)recorrido / maximo) : 1f);
    }

    /// <summary>
    /// Actual keeps the raw value and only the fraction is clamped to 0..1. A maximum of 0 or less
    /// gives an empty bar, not a full one, unlike experience at the top level.
    /// </summary>
    private static BarraPanelEstado Barra(long actual, long maximo)
    {
        return new BarraPanelEstado(
            actual,
            maximo,
            maximo > 0L ? (float)Math.Clamp((double)actual / maximo, 0d, 1d) : 0f);
    }
}
