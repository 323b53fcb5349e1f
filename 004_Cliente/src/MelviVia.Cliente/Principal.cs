/*
 * Boots the Godot client in one pass. It first sets up theme, touch mode, localization and a
 * start-up context read from the command-line user arguments. It then follows one of three paths:
 * an entry-flow fixture, a visual fixture scenario, or a real session that connects to the server.
 * In the visual fixture and real paths, every HUD panel shares one ConexionServidor, and the
 * panels are wired to its events before any connection or fixture activation. Each step that can
 * throw logs through GD.PushError and quits with exit code 1, so start-up never continues
 * half-configured. The order of the steps matters: locale before the interface, the interface
 * before the HUD children, and handlers before Conectar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MelviVia.Cliente.Arranque;
using MelviVia.Cliente.Audio;
using MelviVia.Cliente.Entrada;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Visual;
using MelviVia.Reglas;
using MelviVia.Reglas.Social;
using MelviVia.VisualGodot;

namespace MelviVia.Cliente;

public partial class Principal : Control
{
    /// <summary>
    /// Runs once when the node enters the tree. In the fixture paths it returns early and never
    /// reaches the real connection at the end.
    /// </summary>
    public override void _Ready()
    {
        // Typography and theme are applied before any control is created, so every child built
        // below inherits them.
        TipografiaDePrueba.Aplicar();
        Theme = TemaCristal.CrearTema();
        // The root control ignores the mouse itself, while its children can still receive input.
        // The screen is also kept awake.
        MouseFilter = MouseFilterEnum.Ignore;
        DisplayServer.ScreenSetKeepOn(true);

        try
        {
            // Touch mode comes from the platform's mobile feature combined with an environment
            // override. If this throws, start-up ends before the viewport or any other setup runs.
            _esTactil = PoliticaArranqueCliente.UsarInterfazTactil(
                OS.HasFeature("mobile"),
                OS.GetEnvironment("MELVIVIA_INTERFAZ_TACTIL"));
        }
        catch (Exception excepcion)
        {
            GD.PushError($"Configuracion tactil invalida: {excepcion.Message}");
            GetTree().Quit(1);
            return;
        }

        ConfigurarViewportLogicoMovil();

        try
        {
            // Localization is installed before the first Tr call below, which includes the status
            // messages and every panel's translation delegate.
            LocalizacionCliente.Instalar();
        }
        catch (Exception excepcion)
        {
            GD.PushError($"Catalogo de localizacion invalido: {excepcion.Message}");
            GetTree().Quit(1);
            return;
        }

        string idFixturePedido;
        SolicitudArranqueFixture solicitudFixture;
        ContextoArranqueCliente contextoArranque;
        try
        {
            // The fixture request and the start-up context are both built from the same user
            // arguments and the same requested fixture id. If either one fails, start-up is
            // aborted.
            string[] args = OS.GetCmdlineUserArgs();
            idFixturePedido = FixtureVisual.IdPedido();
            solicitudFixture = SolicitudArranqueFixture.Desde(args, idFixturePedido);
            contextoArranque = PoliticaArranqueCliente.Resolver(args, idFixturePedido);
        }
        catch (Exception excepcion)
        {
            GD.PushError($"Solicitud de fixture visual invalida: {excepcion.Message}");
            GetTree().Quit(1);
            return;
        }

        try
        {
            // Only real mode resolves a server address. In fixture mode _direccionServidor stays
            // null and identity is applied with that null.
            _direccionServidor = contextoArranque.Modo == ModoArranqueCliente.Real
                ? DireccionDelServidor()
                : null;
            AplicarIdentidadArranque(contextoArranque, _direccionServidor);
        }
        catch (Exception excepcion)
        {
            GD.PushError($"No se pudo identificar el cliente: {excepcion.Message}");
            GetTree().Quit(1);
            return;
        }

        // Fixture mode comes in two kinds. Entry fixtures, recognised by FixtureEntrada.EsId, are
        // tried first. Any other id is loaded as a visual fixture.
        if (contextoArranque.Modo == ModoArranqueCliente.Fixture)
        {
            try
            {
                // A fixture context without an id throws here, and the catch below turns that into
                // exit code 1.
                string idFixtureResuelto = contextoArranque.FixtureId
                    ?? throw new InvalidOperationException(
                        "El modo fixture no conservo su identificador.");

                if (FixtureEntrada.EsId(idFixtureResuelto))
                {
                    _fixtureEntrada = FixtureEntrada.Cargar(idFixtureResuelto);
                    _fixtureVisualId = idFixtureResuelto;
                }
                else
                {
                    // A visual fixture is checked against the loaded stamps and floor resources
                    // before it is used. Its stored id comes from the loaded fixture, not from the
                    // requested string.
                    _fixtureVisual = FixtureVisual.Cargar(idFixtureResuelto);
                    _fixtureVisualId = _fixtureVisual.Id;
                    _fixtureVisual.ValidarRecursosVisuales(_stamps, _suelo);
                }

                _modoFixture = true;
                _solicitudFixture = solicitudFixture;

                // A closed-backpack request overrides the default state of _mochilaAbierta before
                // the interface is built.
                if (solicitudFixture.MochilaCerrada)
                {
                    _mochilaAbierta = false;
                }

                // The window size is chosen in order: an explicit HUD audit resolution first, then
                // the entry fixture's own size, then 1672x941. For example, a visual fixture with
                // no audit resolution gets 1672x941.
                Vector2I resolucion = solicitudFixture.ResolucionAuditoriaHud
                    ?? (_fixtureEntrada is null
                        ? new Vector2I(1672, 941)
                        : new Vector2I(_fixtureEntrada.Ancho, _fixtureEntrada.Alto));
                // Window size and content scale size are set to the same value, so the logical
                // layout matches the window.
                GetWindow().Size = resolucion;
                GetWindow().ContentScaleSize = resolucion;
            }
            catch (Exception excepcion)
            {
                GD.PushError($"Fixture visual '{idFixturePedido}' invalido: {excepcion.Message}");
                GetTree().Quit(1);
                return;
            }
        }

        if (!_modoFixture)
        {
            // El fixture no arranca la conexión real y no persiste las
            // preferencias de quien juega.
            CargarPreferenciasHud();
        }
        // The ornate theme is preloaded only for the full non-touch HUD, meaning not for entry
        // fixtures. Its flag is the opposite of HudDeMaqueta.
        if (_fixtureEntrada is null && !EsTactil)
        {
            try
            {
                TemaOrnamentado.Precargar(!HudDeMaqueta);
            }
            catch (Exception excepcion)
            {
                GD.PushError(
                    $"No se pudo preparar el HUD obligatorio: {excepcion.Message}");
                GetTree().Quit(1);
                return;
            }
        }

        // Entry fixture path: only a connection and the entry flow are created. The HUD is never
        // built and the method returns here.
        if (_fixtureEntrada is FixtureEntrada fixtureEntrada)
        {
            _conexion = new ConexionServidor();
            AddChild(_conexion);
            _flujoEntrada = new FlujoEntrada();
            AddChild(_flujoEntrada);
            _flujoEntrada.ConfigurarFixture(
                _conexion,
                clave => Tr(clave),
                fixtureEntrada.Id,
                fixtureEntrada.Vista);
            // A capture run targets zero frames. Any other run counts down from
            // FotogramasParaSalir, and the remaining counter starts equal to the target.
            _fotogramasObjetivoFixture =
                _solicitudFixture.Captura ? 0 : FotogramasParaSalir();
            _fotogramasRestantesFixture = _fotogramasObjetivoFixture;
            // Prints a one-line resource check carrying the fixture id and its resolution.
            GD.Print(
                "fixture_entrada_recursos=ok " +
                $"id={fixtureEntrada.Id} " +
                $"resolucion={fixtureEntrada.Ancho}x{fixtureEntrada.Alto}");
            return;
        }

        // Visual fixtures use default entry preferences. Real sessions load the stored ones, and
        // only real sessions apply the locale, both to TranslationServer and to CulturaJuego.
        PreferenciasEntrada preferenciasEntrada = _modoFixture
            ? PreferenciasEntrada.Predeterminadas
            : AlmacenPreferenciasEntrada.CargarSeguras();
        if (!_modoFixture)
        {
            TranslationServer.SetLocale(preferenciasEntrada.Locale);
            CulturaJuego.Fijar(preferenciasEntrada.Locale);
        }
        // The interface is built before the first use of _superficieHud below. Every HUD child is
        // attached to that surface.
        ConstruirInterfaz();

        _conexion = new ConexionServidor();
        AddChild(_conexion);

        // The tactics panel is hidden in fixture mode. The panel buttons and the panel host start
        // hidden as well.
        _panelTacticas = new PanelTacticas { Visible = !_modoFixture };
        _superficieHud.AddChild(_panelTacticas);
        _panelTacticas.Configurar(_conexion, clave => Tr(clave), EsTactil);

        _botonesPanelHud = new BotonesPanelHud { Visible = false };
        _superficieHud.AddChild(_botonesPanelHud);

        _panelesHud = new PanelesHud { Visible = false };
        _superficieHud.AddChild(_panelesHud);

        _panelMercado = new PanelMercado();
        _panelMercado.Configurar(_conexion, clave => Tr(clave));
        var panelFabricacion = new PanelFabricacion();
        panelFabricacion.Configurar(_conexion, clave => Tr(clave));
        // This handler reads the _panelesHud field when it fires, so it works even though it is
        // attached before _panelesHud.Configurar runs.
        _panelMercado.FabricacionSolicitada += () => _panelesHud.Abrir(TipoPanelHud.Fabricacion);

        _panelEstado = new PanelEstado();
        _panelEstado.Configurar(_conexion, clave => Tr(clave));

        _panelAmigos = new PanelAmigos();
        _panelAmigos.Configurar(_conexion, clave => Tr(clave));
        // A private-message request from the friends panel opens the text entry through
        // AbrirEntrada.
        _panelAmigos.MensajePrivadoSolicitado += AbrirEntrada;

        _panelAjustes = new PanelAjustes();
        _panelAjustes.Configurar(_conexion, clave => Tr(clave));
        _panelGremios = new PanelGremios();
        _panelGremios.Configurar(_conexion, clave => Tr(clave));
        _panelVivienda = new PanelVivienda();
        _panelVivienda.Configurar(_conexion, clave => Tr(clave));
        _panelContenedores = new PanelContenedores();
        _panelContenedores.Configurar(_conexion, clave => Tr(clave));

        var panelTienda = new PanelTienda();
        panelTienda.Configurar(_conexion, clave => Tr(clave));
        // The shop opens automatically when the connection reports a non-null shop and the shop
        // panel is not already shown. A shop that turns null does not close the panel here.
        _conexion.TiendaCambio += () =>
        {
            if (_conexion.Tienda is not null && !panelTienda.IsVisibleInTree())
            {
                _panelesHud.Abrir(TipoPanelHud.Tienda);
            }
        };

        _panelDiario = new PanelDiario();
        // The diary pulls a map snapshot through this delegate each time it asks. The current
        // minimap frame is read into a local, so all snapshot fields come from that one read.
        _panelDiario.Configurar(
            _conexion,
            clave => Tr(clave),
            () =>
            {
                MinimapaFotograma fotografia = _minimapaFotograma;
                return new PanelDiario.FotoMapa(
                    fotografia.Textura,
                    new Vector2I(fotografia.Ancho, fotografia.Alto),
                    fotografia.Posicion,
                    ObjetivosEnMinimapa(),
                    fotografia.Zona,
                    fotografia.Piso,
                    fotografia.Camino);
            });
        var panelPersonalizar = new PanelPersonalizar();
        // Appearance previews chosen in the customise panel are written straight to
        // VistaPreviaApariencia.
        panelPersonalizar.Configurar(
            _conexion,
            clave => Tr(clave),
            _sprites,
            apariencia => VistaPreviaApariencia = apariencia);

        // Panels can open only while the connection is in the world. In fixture mode the AbrePanel
        // request is also needed. The dictionary maps each of the eleven panel types to its
        // instance.
        _panelesHud.Configurar(
            () => (!_modoFixture || _solicitudFixture.AbrePanel) &&
                _conexion.EnMundo,
            new Dictionary<TipoPanelHud, IPanelHud>
            {
                [TipoPanelHud.Estado] = _panelEstado,
                [TipoPanelHud.Amigos] = _panelAmigos,
                [TipoPanelHud.Gremio] = _panelGremios,
                [TipoPanelHud.Vivienda] = _panelVivienda,
                [TipoPanelHud.Mercado] = _panelMercado,
                [TipoPanelHud.Fabricacion] = panelFabricacion,
                [TipoPanelHud.Contenedor] = _panelContenedores,
                [TipoPanelHud.Ajustes] = _panelAjustes,
                [TipoPanelHud.Personalizar] = panelPersonalizar,
                [TipoPanelHud.Tienda] = panelTienda,
                [TipoPanelHud.Diario] = _panelDiario,
            },
            EsTactil,
            HudDeMaqueta);

        // The same access list feeds both the panel buttons and the game menu. The diary entry
        // goes through AbrirDiario(0) instead of opening its panel directly.
        var accesosHud = new AccesoPanelHud[]
        {
            new(TipoPanelHud.Estado, "panel_estado.abrir", () => _panelesHud.Abrir(TipoPanelHud.Estado)),
            new(TipoPanelHud.Amigos, "social.accion.abrir", () => _panelesHud.Abrir(TipoPanelHud.Amigos)),
            new(TipoPanelHud.Gremio, "gremio.accion.abrir", () => _panelesHud.Abrir(TipoPanelHud.Gremio)),
            new(TipoPanelHud.Vivienda, "vivienda.accion.abrir", () => _panelesHud.Abrir(TipoPanelHud.Vivienda)),
            new(TipoPanelHud.Mercado, "mercado.accion.abrir", () => _panelesHud.Abrir(TipoPanelHud.Mercado)),
            new(TipoPanelHud.Fabricacion, "fabricacion.titulo", () => _panelesHud.Abrir(TipoPanelHud.Fabricacion)),
            new(TipoPanelHud.Contenedor, "contenedor.accion.abrir", () => _panelesHud.Abrir(TipoPanelHud.Contenedor)),
            new(TipoPanelHud.Personalizar, "personalizar.abrir", () => _panelesHud.Abrir(TipoPanelHud.Personalizar)),
            new(TipoPanelHud.Diario, "diario.accion.abrir", () => AbrirDiario(0)),
            new(TipoPanelHud.Ajustes, "ajustes.accion.abrir", () => _panelesHud.Abrir(TipoPanelHud.Ajustes)),
            new(TipoPanelHud.Tienda, "tienda.titulo", () => _panelesHud.Abrir(TipoPanelHud.Tienda)),
        };
        // Button visibility is recomputed on demand from three inputs: mock HUD without touch,
        // in-world state, and whether a panel is open.
        _botonesPanelHud.Configurar(() => DebenMostrarseAccesosHud(HudDeMaqueta && !EsTactil, _conexion.EnMundo, _panelesHud.HayPanelAbierto), clave => Tr(clave), accesosHud);
        // Availability depends on the current profile. A refused open emits an AccionRechazada
        // notice stamped with the engine's millisecond clock.
        _panelesHud.Disponible = tipo =>
            FuncionesPanelHud.Disponible(tipo, _conexion.Perfil);
        _panelesHud.NoDisponible += _ =>
            _conexion.Avisos.Emitir(
                TipoAviso.AccionRechazada,
                "funcion.error.no_disponible",
                Time.GetTicksMsec());

        // The interactions panel is hidden in fixture mode, like the tactics panel.
        _panelInteracciones = new PanelInteracciones { Visible = !_modoFixture };
        _superficieHud.AddChild(_panelInteracciones);
        _panelInteracciones.Configurar(_conexion, clave => Tr(clave));
        _menuJuego = new MenuJuego();
        _superficieHud.AddChild(_menuJuego);
        // The game menu, like the fall panel and the overlay surface below, is stretched over the
        // whole HUD surface.
        _menuJuego.SetAnchorsAndOffsetsPreset(
            LayoutPreset.FullRect,
            LayoutPresetMode.Minsize,
            0);
        _menuJuego.Configurar(
            clave => Tr(clave),
            accesosHud);
        // The menu uses the same profile-based availability rule as the panel host.
        _menuJuego.Disponible = tipo =>
            FuncionesPanelHud.Disponible(tipo, _conexion.Perfil);
        _menuJuego.AjustesSolicitados += () => _panelesHud.Abrir(TipoPanelHud.Ajustes);
        _menuJuego.CierreSesionSolicitado += () => _conexion.CerrarSesion();
        _menuJuego.SalidaSolicitada += () => GetTree().Quit();
        _panelCaida = new PanelCaida();
        _superficieHud.AddChild(_panelCaida);
        _panelCaida.SetAnchorsAndOffsetsPreset(
            LayoutPreset.FullRect,
            LayoutPresetMode.Minsize,
            0);
        _panelCaida.Configurar(clave => Tr(clave));
        // A received fall first closes the game menu and then shows the fall panel.
        _conexion.CaidaRecibida += caida =>
        {
            _menuJuego.Cerrar();
            _panelCaida.Abrir(caida);
        };

        // This surface is added after the panels. Godot draws later siblings on top, so its notice
        // is painted over any open panel.
        _superficieAvisoSobrePanel = new SuperficieDibujo(DibujarAvisoSobrePanel)
        {
            Name = "SuperficieAvisoSobrePanel",
        };
        _superficieHud.AddChild(_superficieAvisoSobrePanel);
        _superficieAvisoSobrePanel.SetAnchorsAndOffsetsPreset(
            LayoutPreset.FullRect,
            LayoutPresetMode.Minsize,
            0);
        // Asking to interact from a container shows that object's instance in the interactions
        // panel.
        _panelContenedores.InteraccionSolicitada +=
            instanciaId => _panelInteracciones.MostrarObjeto(instanciaId);

        // Real sessions only. The entry flow is configured with the loaded preferences, and the
        // world stays deactivated until the connection confirms it. Audio also listens to the same
        // connection.
        if (!_modoFixture)
        {
            _flujoEntrada = new FlujoEntrada();
            AddChild(_flujoEntrada);
            _flujoEntrada.Configurar(
                _conexion,
                clave => Tr(clave),
                preferenciasEntrada);

            _conexion.MundoConfirmado += ActivarMundo;
            DesactivarMundo();

            var audio = new ServicioAudio();
            AddChild(audio);
            audio.Configurar(_conexion);
        }

        // The hint panel is always built, so a fixture can paint a hint. Only real sessions attach
        // the service that drives it.
        var panelPista = new PanelPista();
        _panelPista = panelPista;
        _superficieHud.AddChild(panelPista);
        panelPista.SetAnchorsAndOffsetsPreset(
            LayoutPreset.FullRect, LayoutPresetMode.Minsize, 0);
        panelPista.Configurar(
            clave => Tr(clave),
            EsTactil);
        if (!_modoFixture)
        {
            var servicioPistas = new ServicioPistas();
            AddChild(servicioPistas);
            // The hint view is rebuilt on each request. Hints see a menu or open panel as
            // blocking. The half-canvas size is given in cells: for example, a width of 1600 with
            // a cell size of 32 gives 25.
            servicioPistas.Configurar(
                _conexion,
                panelPista,
                EsTactil,
                () => new ServicioPistas.VistaPistas(
                    _panelInteracciones.MenuVisible ||
                        (_panelesHud?.HayPanelAbierto ?? false),
                    _mochilaAbierta,
                    TamanoLienzo.X / Casilla / 2f,
                    TamanoLienzo.Y / Casilla / 2f,
                    _diariosAbiertos));
        }
        else
        {
            // Fixture de captura: una pista pedida se pinta como saldría en el juego, sin
            // cablear ningún evento. Se gobierna con una variable de entorno y es de efecto
            // nulo en el juego y en los autotests (que no la definen).
            string? pista = OS.GetEnvironment("MELVIVIA_PISTA_FIXTURE");
            if (pista is { Length: > 0 })
            {
                panelPista.Mostrar(pista);
            }
        }

        // Network status keys are translated into the status line. The reconnect template receives
        // the seconds that remain.
        _conexion.EstadoRed += clave => Estado(Tr(clave));
        _conexion.Reconectando += segundos =>
            Estado(string.Format(Tr("red.estado.reconectando_en"), segundos));
        // Once the world is ready, the inventory and container 0 are requested and a redraw is
        // triggered.
        _conexion.MundoListo += () =>
        {
            Estado(Tr("red.estado.conectado"));
            _conexion.PedirInventario();
            _conexion.PedirContenedor(0);
            Redibujar();
        };
        _conexion.MundoCambio += AtenderCambioMundo;
        _conexion.AmbitoCerrado += AtenderAmbitoCerrado;
        _conexion.Rechazado += clave => Estado(Tr(clave));

        // Visual fixture scenario. Entry fixtures already returned, so _fixtureVisual is loaded
        // here, and the throw only guards that rule.
        if (_modoFixture)
        {
            try
            {
                _fotogramasObjetivoFixture =
                    _solicitudFixture.Captura ? 0 : FotogramasParaSalir();
                _fotogramasRestantesFixture = _fotogramasObjetivoFixture;
                _conexion.ActivarFixture(
                    _fixtureVisual
                        ?? throw new InvalidOperationException(
                            "El fixture no fue cargado antes de construir el cliente."));

                // Only the first requested view is used to relocate the fixture.
                if (_solicitudFixture.Vistas is { Count: >= 1 } vistas)
                {
                    Vector2I vista = vistas[0];
                    _conexion.ReubicarFixture(vista.X, vista.Y);
                }
                // An animation route turns off the frame countdown, and the captured creature
                // animation drives the run. It throws if the sprite sheet for the requested form
                // is missing.
                if (_solicitudFixture.RutaAnimacion is not null)
                {
                    _fotogramasObjetivoFixture = _fotogramasRestantesFixture = 0;
                    _animacionMinotauroFixture = new AnimacionMinotauroFixture(
                        _conexion,
                        GetViewport(),
                        GetTree(),
                        _solicitudFixture.RutaAnimacion,
                        _sprites.De(_solicitudFixture.FormaAnimacion)
                            ?? throw new InvalidOperationException(
                                "Falta la hoja de la criatura de captura."),
                        _solicitudFixture.FormaAnimacion);
                }
                if (_solicitudFixture.PanelAmigos)
                {
                    _panelesHud.Abrir(TipoPanelHud.Amigos);
                    // Recent contacts are the distinct positive speaker ids heard, not counting
                    // the own id. For example, speakers 5, 5 and 7 plus the player's own id give
                    // 2.
                    int recientes = _conexion.Oidos
                        .Where(m => m.Quien > 0 && m.Quien != _conexion.MiId)
                        .Select(m => m.Quien)
                        .Distinct()
                        .Count();
                    // The guild counts as 1 if either a guild id or a guild record is present.
                    int gremio =
                        _conexion.GremioId != 0 || _conexion.FichaGremio is not null
                            ? 1
                            : 0;
                    GD.Print(
                        "panel_amigos_fixture_v1={" +
                        $"\"amigos\":{_conexion.Social.Amigos.Count}," +
                        $"\"solicitudes\":{_conexion.Social.SolicitudesRecibidas.Count}," +
                        $"\"bloqueados\":{_conexion.Bloqueados.Count}," +
                        $"\"recientes\":{recientes}," +
                        $"\"gremio\":{gremio}" +
                        "}");
                }
                if (_solicitudFixture.MenuAbierto)
                {
                    _menuJuego.Abrir();
                }
                // A request of "diario" opens diary tab 1, and any other value opens tab 0. Sample
                // errands are loaded first so the diary has content.
                if (_solicitudFixture.PanelDiario is { } panelDiarioPedido)
                {
                    EncargosDeEjemploFixture();
                    AbrirDiario(panelDiarioPedido == "diario" ? 1 : 0);
                }
                if (_solicitudFixture.PanelEstado)
                {
                    _panelesHud.Abrir(TipoPanelHud.Estado);
                    GD.Print(
                        "panel_estado_fixture_v1={" +
                        $"\"nombre\":\"{_conexion.MiNombre}\"," +
                        $"\"nivel\":{_conexion.Nivel}," +
                        $"\"vida\":{_conexion.Vida}," +
                        $"\"vida_maxima\":{_conexion.VidaMaxima}," +
                        $"\"vigor\":{_conexion.Vigor}," +
                        $"\"vigor_maximo\":{_conexion.VigorMaximo}," +
                        $"\"experiencia\":{_conexion.Experiencia}," +
                        $"\"peso\":{_conexion.Peso}," +
                        $"\"capacidad\":{_conexion.Capacidad}" +
                        "}");
                }
                if (_solicitudFixture.PanelAjustes)
                {
                    _panelesHud.Abrir(TipoPanelHud.Ajustes);
                    PreferenciasSociales preferencias = _conexion.Social.Preferencias;
                    // Social preference enums are printed as their integer values.
                    GD.Print(
                        "panel_ajustes_fixture_v1={" +
                        $"\"filtro\":{(int)preferencias.FiltroLenguaje}," +
                        $"\"presencia\":{(int)preferencias.Presencia}," +
                        $"\"ubicacion\":{(int)preferencias.Ubicacion}," +
                        $"\"actividad\":{(int)preferencias.Actividad}" +
                        "}");
                    // When the audience dropdown is requested, capture is armed from its callback.
                    // The check just below skips the direct arm, so capture is armed only once.
                    if (_solicitudFixture.DesplegarAudienciaAjustes)
                    {
                        _panelAjustes.DesplegarAudienciaFixture(
                            () => ArmarCapturaFixture());
                    }
                }
                if (_solicitudFixture.Captura &&
                    !_solicitudFixture.DesplegarAudienciaAjustes)
                {
                    ArmarCapturaFixture();
                }
            }
            catch (Exception excepcion)
            {
                GD.PushError(
                    $"Fixture visual '{idFixturePedido}' invalido: {excepcion.Message}");
                GetTree().Quit(1);
            }
            // Reached after success or failure, so fixture mode never reaches the real connection
            // below.
            return;
        }

        // Real mode must have resolved an address earlier. A null here is treated as an error.
        string direccion = _direccionServidor
            ?? throw new InvalidOperationException(
                "El cliente real no resolvio una direccion de servidor.");
        Estado($"conectando a {direccion}…", "conectando al servidor…");
        // A failed connect only shows the no-connection status and does not quit. All connection
        // handlers are already wired before this call.
        if (_conexion.Conectar(direccion) != Error.Ok)
        {
            Estado(Tr("red.error.sin_conexion"));
        }
    }

}
