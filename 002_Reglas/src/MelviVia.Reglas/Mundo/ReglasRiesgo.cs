namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Políticas públicas derivadas del riesgo de una zona.
/// </summary>
/// <remarks>
/// Vive en el núcleo puro para que todos los runtimes lean las mismas cifras. El combate alarga la
/// permanencia por su cuenta, sea cual sea el riesgo de la zona.
/// </remarks>
public static class ReglasRiesgo
{
    public const int SegundosPermanenciaEnCombate = 30;

    public const int SegundosParaSalirDeCombate = 10;

    /// <summary>
    /// Any value outside the four known levels falls back to the Normal figures, here and in the
    /// experience percentage.
    /// </summary>
    public static int SegundosPermanencia(NivelRiesgo riesgo) => riesgo switch
    {
        NivelRiesgo.Segura => 0,
        NivelRiesgo.Normal => 15,
        NivelRiesgo.Disputada => 60,
        NivelRiesgo.AltoRiesgo => 90,
        _ => 15,
    };

    public static int SegundosPermanenciaEfectiva(NivelRiesgo riesgo, bool enCombate)
    {
        var segundos = SegundosPermanencia(riesgo);
        // Combat only raises the stay and never lowers it. Normal in combat gives max(15, 30) = 30
        // seconds, while AltoRiesgo stays at 90.
        return enCombate ? Math.Max(segundos, SegundosPermanenciaEnCombate) : segundos;
    }

    public static int SegundosPermanenciaMaxima
    {
        get
        {
            // Starting from the combat figure makes the maximum also cover an in-combat stay, even
            // if every zone's own stay were shorter. With this table it is 90.
            var max = SegundosPermanenciaEnCombate;
            foreach (var riesgo in Enum.GetValues<NivelRiesgo>())
            {
                max = Math.Max(max, SegundosPermanencia(riesgo));
            }

            return max;
        }
    }

    public static int PorcentajeExperienciaPerdida(NivelRiesgo riesgo) => riesgo switch
    {
        NivelRiesgo.Segura => 0,
        NivelRiesgo.Normal => 5,
        NivelRiesgo.Disputada => 10,
        NivelRiesgo.AltoRiesgo => 15,
        _ => 5,
    };

    public static bool SueltaMateriales(NivelRiesgo riesgo) =>
        riesgo is NivelRiesgo.Disputada or NivelRiesgo.AltoRiesgo;

    public static bool PermitePvp(NivelRiesgo riesgo) =>
        riesgo is NivelRiesgo.Disputada or NivelRiesgo.AltoRiesgo;

    public static bool ProhibeCombate(NivelRiesgo riesgo) => riesgo == NivelRiesgo.Segura;

    /// <summary>
    /// Experiencia que conserva el muerto tras morir en una zona de ese riesgo. Resta el porcentaje de
    /// la zona y acota por abajo a lo acumulado en el nivel actual (<paramref name="minimaDelNivel"/>):
    /// la muerte nunca baja de nivel.
    /// </summary>
    public static long ExperienciaTrasMorir(long experiencia, long minimaDelNivel, NivelRiesgo riesgo)
    {
        var porcentaje = PorcentajeExperienciaPerdida(riesgo);
        // Zero loss returns the experience untouched, without applying the level minimum.
        if (porcentaje == 0)
        {
            return experiencia;
        }

        // Integer division rounds the loss down. For example, 199 experience at 5% loses 9, not
        // 9.95.
        var perdida = experiencia * porcentaje / 100;
        // Death never drops a level. With 1000 experience, a level minimum of 980 and a 5% loss,
        // the result is 980 instead of 950.
        return Math.Max(minimaDelNivel, experiencia - perdida);
    }

    /// <summary>
    /// Clave del aviso de muerte, según el riesgo de la zona.
    /// </summary>
    public static string ClaveAvisoMuerte(NivelRiesgo riesgo) => riesgo switch
    {
        NivelRiesgo.Segura => "muerte.aviso.segura",
        NivelRiesgo.Disputada => "muerte.aviso.disputada",
        NivelRiesgo.AltoRiesgo => "muerte.aviso.alto_riesgo",
        _ => "muerte.aviso.normal",
    };

    /// <remarks>
    /// Vocabulario cerrado de la conexión: un riesgo que no conoce no es «alto riesgo», es normal.
    /// </remarks>
    public static NivelRiesgo Interpretar(string texto) => texto switch
    {
        "segura" => NivelRiesgo.Segura,
        "normal" => NivelRiesgo.Normal,
        "disputada" => NivelRiesgo.Disputada,
        "alto_riesgo" => NivelRiesgo.AltoRiesgo,
        _ => NivelRiesgo.Normal,
    };
}
