namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Márgenes y separaciones del panel de ajustes. En un panel bajo (pantallas de 576 px o el
/// móvil apaisado) se aprietan para que la pestaña social quepa sin desplazarse.
/// </summary>
internal readonly record struct MetricasPanelAjustes(
    int MargenLateral,
    int MargenSuperior,
    int MargenInferior,
    int SeparacionBloques,
    int SeparacionCategorias,
    int SeparacionRejilla)
{
    /// <summary>Por debajo de este alto el panel va con las métricas apretadas.</summary>
    private const float AltoHolgado = 520f;

    private static readonly MetricasPanelAjustes Holgadas = new(18, 12, 14, 14, 6, 10);
    private static readonly MetricasPanelAjustes Apretadas = new(12, 4, 8, 6, 2, 4);

    /// <summary>
    /// Strictly below 520 the tight set is used, so an exact 520 stays roomy. For example, a 480 px
    /// panel gets 4 px of top margin instead of 12.
    /// </summary>
    internal static MetricasPanelAjustes Resolver(float alto) => alto < AltoHolgado ? Apretadas : Holgadas;
}
