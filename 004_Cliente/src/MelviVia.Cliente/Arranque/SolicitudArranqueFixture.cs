/*
 * Parses and cross-checks the visual fixture launcher's command-line options into one immutable
 * record. Desde is the entry point. It reads each option through small parsers that reject wrong
 * case, non-canonical spellings and repeats, then checks how the options combine. Every option
 * needs a fixture id, and the HUD audit, hotbar audit and views need a static capture. Any
 * violation throws InvalidOperationException instead of being ignored.
 */
namespace MelviVia.Cliente.Arranque;

using MelviVia.Reglas.Arte;

/// <summary>
/// Opciones de arranque del lanzador de fixtures visuales.
/// </summary>
internal sealed record SolicitudArranqueFixture(
    string? RutaAnimacion,
    FormaCriatura FormaAnimacion,
    bool Captura,
    bool PanelAmigos,
    bool PanelEstado,
    bool PanelAjustes,
    bool DesplegarAudienciaAjustes,
    Godot.Vector2I? ResolucionAuditoriaHud,
    bool AuditoriaEstadosHotbar,
    IReadOnlyList<Godot.Vector2I>? Vistas = null,
    string? AvanceCaptura = null,
    bool GolpeContinuo = false,
    bool MochilaCerrada = false,
    bool MenuAbierto = false,
    string? PanelDiario = null,
    bool ObjetivoFijado = false)
{
    /// <summary>
    /// Upper bound on how many capture views VistasCapturaPedidas accepts; a list with 17 views
    /// throws.
    /// </summary>
    internal const int MaximoVistas = 16;

    /// <summary>
    /// All flags are false and the animation path and HUD resolution are null, with the optional
    /// parameters at their defaults. The shape still needs a value, here Minotauro, although no
    /// animation is requested.
    /// </summary>
    internal static SolicitudArranqueFixture Ninguna { get; } = new(
        null,
        FormaCriatura.Minotauro,
        false,
        false,
        false,
        false,
        false,
        null,
        false);

    /// <summary>
    /// Maps each animation option prefix to the creature shape it captures. Desde scans all seven
    /// prefixes and accepts a match on at most one of them.
    /// </summary>
    private static readonly (string Prefijo, FormaCriatura Forma)[] Animaciones =
    [
        ("--animacion-minotauro=", FormaCriatura.Minotauro),
        ("--animacion-junco=", FormaCriatura.AcechadorJunco),
        ("--animacion-ambar=", FormaCriatura.EscorpionAmbar),
        ("--animacion-escarcha=", FormaCriatura.GuardianEscarcha),
        ("--animacion-miconido=", FormaCriatura.MiconidoEsporoso),
        ("--animacion-arpia=", FormaCriatura.ArpiaVendaval),
        ("--animacion-jabali=", FormaCriatura.JabaliPedernal),
    ];

    /// <summary>
    /// When the record comes from Desde, at most one of these four panels is set.
    /// </summary>
    internal bool AbrePanel => PanelAmigos || PanelEstado || PanelAjustes || PanelDiario is not null;

    /// <summary>
    /// The error messages below treat a null fixtureId as --fixture-visual being absent, so every
    /// option listed there is rejected without it.
    /// </summary>
    internal static SolicitudArranqueFixture Desde(
        IReadOnlyList<string> argumentos,
        string? fixtureId)
    {
        string? rutaAnimacion = null;
        var formaAnimacion = FormaCriatura.Minotauro;
        foreach (var (prefijo, forma) in Animaciones)
        {
            // Only the first argument with this prefix counts, matched case-sensitively, and its
            // remainder becomes the path. For example, --animacion-jabali=out/j gives path out/j
            // and shape JabaliPedernal.
            var valor = argumentos.FirstOrDefault(
                a => a.StartsWith(prefijo, StringComparison.Ordinal))?[prefijo.Length..];
            if (valor is not null)
            {
                // A match on a second prefix throws, so only one animated capture can be
                // requested.
                if (rutaAnimacion is not null)
                    throw new InvalidOperationException("Solo se admite una captura animada a la vez.");
                rutaAnimacion = valor;
                formaAnimacion = forma;
            }
        }

        // An animated capture and a static capture are mutually exclusive.
        var captura = CapturaFixturePedida(argumentos);
        if (rutaAnimacion is not null && captura)
            throw new InvalidOperationException("La captura animada no se combina con una captura estática.");

        var panelAmigos = PanelAmigosFixturePedido(argumentos);
        var panelEstado = PanelEstadoFixturePedido(argumentos);
        var panelAjustes = PanelAjustesFixturePedido(argumentos);
        var desplegarAudiencia = DesplegarAudienciaAjustesFixturePedido(argumentos);
        var resolucionHud = ResolucionAuditoriaHudPedida(argumentos);
        var auditoriaHotbar = AuditoriaEstadosHotbarPedida(argumentos);
        // These four flags call OpcionCanonicaUnica directly, without named wrappers.
        var golpeContinuo = OpcionCanonicaUnica(argumentos, "--golpe-fixture");
        var objetivoFijado = OpcionCanonicaUnica(argumentos, "--objetivo-fixture");
        var mochilaCerrada = OpcionCanonicaUnica(argumentos, "--mochila-cerrada");
        var menuAbierto = OpcionCanonicaUnica(argumentos, "--menu-abierto");
        var panelDiario = ValorUnico(argumentos, "--panel-diario=");
        // The pattern lets null through when the option is absent; any value other than mapa or
        // diario throws.
        if (panelDiario is not (null or "mapa" or "diario"))
            throw new InvalidOperationException(
                $"--panel-diario admite mapa o diario, no '{panelDiario}'.");

        // Sin un fixture que lo ampare, una opción aislada no tiene significado.
        if (fixtureId is null)
            foreach (var (pedida, nombre) in new[]
            {
                (rutaAnimacion is not null, "La captura animada"),
                (captura, "--captura-fixture"),
                (panelAmigos, "--panel-amigos"),
                (panelEstado, "--panel-estado"),
                (panelAjustes, "--panel-ajustes"),
                (desplegarAudiencia, "--desplegar-audiencia-ajustes"),
                (golpeContinuo, "--golpe-fixture"),
                (objetivoFijado, "--objetivo-fixture"),
                (mochilaCerrada, "--mochila-cerrada"),
                (menuAbierto, "--menu-abierto"),
                (panelDiario is not null, "--panel-diario"),
            })
                if (pedida)
                    throw new InvalidOperationException($"{nombre} requiere --fixture-visual.");

        // Runs after the fixture check, so a missing --fixture-visual is reported before a missing
        // --panel-ajustes.
        if (desplegarAudiencia && !panelAjustes)
            throw new InvalidOperationException(
                "--desplegar-audiencia-ajustes requiere --panel-ajustes.");

        // Counts the true entries among the four panel requests. For example, --panel-amigos with
        // --panel-diario=mapa gives 2 and throws.
        if (new[] { panelAmigos, panelEstado, panelAjustes, panelDiario is not null }.Count(pedido => pedido) > 1)
            throw new InvalidOperationException(
                "La captura solo puede abrir un panel de primer nivel.");

        // The HUD audit resolution, and the hotbar audit below, are only valid alongside
        // --captura-fixture.
        if (resolucionHud is not null && !captura)
            throw new InvalidOperationException(
                "--auditoria-hud requiere --captura-fixture.");

        if (auditoriaHotbar && !captura)
            throw new InvalidOperationException(
                "--auditoria-estados-hotbar requiere --captura-fixture.");

        // Views are parsed before the capture check, so a malformed view list throws its own error
        // even without --captura-fixture.
        var vistas = VistasCapturaPedidas(argumentos);
        var avanceCaptura = ValorUnico(argumentos, "--avance-captura=");
        if ((vistas is not null || avanceCaptura is not null) && !captura)
        {
            throw new InvalidOperationException(
                "--vistas-captura y --avance-captura requieren --captura-fixture.");
        }

        // Throws when exactly one of the two is present: views without an advance value, or an
        // advance value without views.
        if ((vistas is null) != (avanceCaptura is null))
        {
            throw new InvalidOperationException(
                "--vistas-captura y --avance-captura van juntas.");
        }

        // Views exclude every panel and the HUD audit, but the hotbar audit may still accompany
        // them.
        if (vistas is not null && (panelAmigos || panelEstado || panelAjustes ||
            panelDiario is not null || resolucionHud is not null))
        {
            throw new InvalidOperationException(
                "Las vistas no se combinan con paneles ni con la auditoría del HUD.");
        }

        return new SolicitudArranqueFixture(
            rutaAnimacion,
            formaAnimacion,
            captura,
            panelAmigos,
            panelEstado,
            panelAjustes,
            desplegarAudiencia,
            resolucionHud,
            auditoriaHotbar,
            vistas,
            avanceCaptura,
            golpeContinuo,
            mochilaCerrada,
            menuAbierto,
            panelDiario,
            objetivoFijado);
    }

    /// <summary>
    /// Parses --vistas-captura=X,Y;X,Y into points and returns null when the option is absent. For
    /// example, --vistas-captura=0,0;3,12 gives (0,0) and (3,12).
    /// </summary>
    internal static IReadOnlyList<Godot.Vector2I>? VistasCapturaPedidas(
        IEnumerable<string> argumentos)
    {
        string? valor = ValorUnico(argumentos, "--vistas-captura=");
        if (valor is null)
            return null;

        var resultado = new List<Godot.Vector2I>();
        foreach (var parte in valor.Split(';'))
        {
            int coma = parte.IndexOf(',');
            // Each part needs exactly one comma, not in first position, and two non-negative
            // integers. It must also equal its own rebuilt text, which rejects forms such as +1,2,
            // 01,2, -0,2 or a leading space that int.TryParse would accept. An empty part, as from
            // a trailing semicolon, has no comma and throws.
            if (coma <= 0 || coma != parte.LastIndexOf(',') ||
                !int.TryParse(parte[..coma], out int x) ||
                !int.TryParse(parte[(coma + 1)..], out int y) ||
                x < 0 || y < 0 ||
                !string.Equals(parte, $"{x},{y}", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Vista de captura invalida: '{parte}'.");
            }

            resultado.Add(new Godot.Vector2I(x, y));
        }

        // Caps the list at MaximoVistas; seventeen parts throw.
        if (resultado.Count is 0 or > MaximoVistas)
        {
            throw new InvalidOperationException(
                $"Se admiten de 1 a {MaximoVistas} vistas de captura.");
        }

        return resultado;
    }

    /// <summary>
    /// Returns the text after prefix from the single argument that carries it, or null when none
    /// does.
    /// </summary>
    private static string? ValorUnico(IEnumerable<string> argumentos, string prefijo)
    {
        string? valor = null;
        // The name without '=' is matched ignoring case. Near misses such as a bare
        // --avance-captura or --Avance-Captura=3 are therefore caught and rejected rather than
        // skipped.
        var nombreOpcion = prefijo.TrimEnd('=');
        foreach (var argumento in argumentos)
        {
            // Solo cuenta una coincidencia al inicio del argumento; si no está
            // en la forma canónica exacta, se rechaza.
            if (!argumento.StartsWith(nombreOpcion, StringComparison.OrdinalIgnoreCase))
                continue;
            // Throws on wrong case or a missing '=', on a second occurrence, and on an empty value
            // such as --avance-captura= alone.
            if (!argumento.StartsWith(prefijo, StringComparison.Ordinal) ||
                valor is not null ||
                argumento.Length == prefijo.Length)
            {
                throw new InvalidOperationException(
                    $"Solo se admite una opcion canonica {prefijo}VALOR.");
            }

            valor = argumento[prefijo.Length..];
        }

        return valor;
    }

    /// <summary>
    /// Same rule as OpcionCanonicaUnica, but a malformed spelling and a repeat get separate error
    /// messages.
    /// </summary>
    internal static bool CapturaFixturePedida(IEnumerable<string> argumentos)
    {
        var pedida = false;
        foreach (var argumento in argumentos)
        {
            // Case-insensitive prefix matching makes variants such as --Captura-Fixture or
            // --captura-fixture-x fail loudly instead of being ignored.
            if (!argumento.StartsWith("--captura-fixture", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.Equals(argumento, "--captura-fixture", StringComparison.Ordinal))
                throw new InvalidOperationException($"Opcion de captura invalida: '{argumento}'.");
            if (pedida)
                throw new InvalidOperationException("Solo se admite una opcion --captura-fixture.");
            pedida = true;
        }

        return pedida;
    }

    internal static bool PanelAmigosFixturePedido(IEnumerable<string> argumentos)
        => OpcionCanonicaUnica(argumentos, "--panel-amigos");

    internal static bool PanelEstadoFixturePedido(IEnumerable<string> argumentos)
        => OpcionCanonicaUnica(argumentos, "--panel-estado");

    internal static bool PanelAjustesFixturePedido(IEnumerable<string> argumentos)
        => OpcionCanonicaUnica(argumentos, "--panel-ajustes");

    internal static bool DesplegarAudienciaAjustesFixturePedido(IEnumerable<string> argumentos)
        => OpcionCanonicaUnica(argumentos, "--desplegar-audiencia-ajustes");

    internal static bool AuditoriaEstadosHotbarPedida(IEnumerable<string> argumentos)
        => OpcionCanonicaUnica(argumentos, "--auditoria-estados-hotbar");

    /// <summary>
    /// Returns true when the exact option appears once. Any other argument that starts with it in
    /// any case, such as --panel-estado-x or --PANEL-ESTADO, throws, and so does a second exact
    /// match.
    /// </summary>
    private static bool OpcionCanonicaUnica(IEnumerable<string> argumentos, string opcion)
    {
        var pedida = false;
        foreach (var argumento in argumentos)
        {
            if (!argumento.StartsWith(opcion, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.Equals(argumento, opcion, StringComparison.Ordinal) || pedida)
                throw new InvalidOperationException($"Solo se admite una opcion canonica {opcion}.");
            pedida = true;
        }

        return pedida;
    }

    /// <summary>
    /// Parses --auditoria-hud=ANCHOxALTO at most once, bounded to 1024-3840 by 576-2160. For
    /// example, --auditoria-hud=1920x1080 gives (1920, 1080), while 800x600 throws.
    /// </summary>
    internal static Godot.Vector2I? ResolucionAuditoriaHudPedida(IEnumerable<string> argumentos)
    {
        Godot.Vector2I? resolucion = null;
        foreach (var argumento in argumentos)
        {
            if (!argumento.StartsWith("--auditoria-hud", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!argumento.StartsWith("--auditoria-hud=", StringComparison.Ordinal) ||
                resolucion is not null)
                throw new InvalidOperationException(
                    "Solo se admite una opcion canonica --auditoria-hud=ANCHOxALTO.");

            var valor = argumento["--auditoria-hud=".Length..];
            int separador = valor.IndexOf('x');
            // Only a lowercase x separates the numbers. The final comparison with the rebuilt
            // option rejects signs, leading zeros and spaces that int.TryParse would accept.
            if (separador <= 0 || separador != valor.LastIndexOf('x') ||
                !int.TryParse(valor[..separador], out int ancho) ||
                !int.TryParse(valor[(separador + 1)..], out int alto) ||
                ancho is < 1024 or > 3840 || alto is < 576 or > 2160 ||
                !string.Equals(argumento, $"--auditoria-hud={ancho}x{alto}", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "La auditoria HUD exige ANCHO 1024-3840 y ALTO 576-2160.");

            resolucion = new Godot.Vector2I(ancho, alto);
        }

        return resolucion;
    }
}
