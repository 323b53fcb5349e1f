/*
 * Turns the connection's live state into per-frame arrays for drawing: actors (other views, the
 * local player and fading deaths), nearby ground objects, telegraphs, damage numbers, channelings,
 * bubbles and combat states. ConstruirInterfaz builds the Godot node tree for the world surfaces,
 * lights, HUD layer, chat input and touch controls. It wires the renderers into a compositor that
 * pulls frame state back through callbacks. The last methods react to session changes by clearing
 * pending input, and Estado writes to the label ConstruirInterfaz creates, so it expects that
 * method to have run first.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;
using MelviVia.VisualGodot;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Cliente.Interfaz;

namespace MelviVia.Cliente;

public partial class Principal : Control
{
    /// <summary>
    /// Returns other views first, then the local player, then deaths, so self always sits at index
    /// Otras.Count.
    /// </summary>
    internal ActorFotograma[] ActoresDelFotograma(ulong ahoraMs)
    {
        var muertes = new List<ActorFotograma>();
        // Iterates a copy because RetirarMuerteVisible removes entries from the same collection
        // inside the loop.
        foreach (var muerte in _conexion.MuertesVisibles.Values.ToArray())
        {
            var hoja = _sprites.De(muerte.Forma);
            // A death is dropped when its shape has no sprite sheet, no Muriendo animation, or
            // Visible rejects it for that animation's data; removing it means later frames skip
            // it.
            if (hoja is null
                || !hoja.Estados.TryGetValue(EstadoAnimacion.Muriendo, out var datos)
                || !muerte.Visible(ahoraMs, datos.Item2, datos.Item3))
            {
                _conexion.RetirarMuerteVisible(muerte.Id);
                continue;
            }
            // Deaths carry zero life, are neither self nor target nor moving, put DesdeMs in the
            // slot live actors leave at zero, and use -1 as movement progress.
            muertes.Add(new(muerte.Id, muerte.X, muerte.Y, muerte.Orientacion, 0.0f,
                muerte.EsCriatura, false, false, muerte.Forma, false,
                0, muerte.DesdeMs, 0, 0, 0, 0, 0, -1.0f, 0, null, null, 0, 0));
        }
        // Sized exactly for others, self and deaths, so Otras must not change while the loop runs.
        var actores = new ActorFotograma[_conexion.Otras.Count + 1 + muertes.Count];
        var cantidad = 0;
        foreach (var vista in _conexion.Otras.Values)
        {
            var posicion = Deslizada(vista.MovimientoVisual, ahoraMs);
            // The listed NPC shapes never lunge when they strike; the lunge lasts 220 ms after
            // UltimoGolpeMs.
            if (vista.Forma is not (FormaCriatura.NpcCapitanaPuerto or FormaCriatura.NpcVigiaCuerno
                or FormaCriatura.NpcCapatazCantera or FormaCriatura.NpcCopistaBiblioteca
                or FormaCriatura.NpcTenderoAlbor)
                && vista.UltimoGolpeMs > 0 && ahoraMs - vista.UltimoGolpeMs < 220)
            {
                // fuerza runs 0 to 1 over 220 ms and empuje is a triangle peaking at 0.34 tiles at
                // 110 ms; at 55 ms fuerza is 0.25 and empuje 0.34 × 0.5 = 0.17. Each axis moves by
                // the full empuje toward GolpeHacia, so a diagonal lunge is not normalized.
                float fuerza = (ahoraMs - vista.UltimoGolpeMs) / 220.0f;
                float empuje = 0.34f * (1.0f - Math.Abs(2.0f * fuerza - 1.0f));
                int signoX = Math.Sign(vista.GolpeHacia.X - vista.Posicion.X);
                int signoY = Math.Sign(vista.GolpeHacia.Y - vista.Posicion.Y);
                posicion += new Vector2(signoX, signoY) * empuje;
            }
            // Adds the knockback offset from the damage source and the time of the last damage
            // received.
            posicion += Retroceso(vista.Posicion, vista.DanoDesde, vista.UltimoDanoRecibidoMs, ahoraMs);
            // The target flag is set only for the view whose Id matches ObjetivoId.
            actores[cantidad++] = new(
                vista.Id, posicion.X, posicion.Y, vista.Orientacion, vista.FraccionVida,
                vista.EsCriatura, false, vista.Id == _conexion.ObjetivoId, vista.Forma,
                vista.MovimientoVisual.EstaActivo(ahoraMs), vista.UltimoGolpeMs,
                0, vista.PreparacionDesdeMs, vista.ImpactoPrevistoMs,
                vista.EsquivaDesdeMs, vista.Especial.AvanceDesde,
                vista.UltimoDanoRecibidoMs,
                vista.MovimientoVisual.Progreso(ahoraMs), vista.MovimientoVisual.Pasos,
                vista.Apariencia, vista.Nombre, vista.Vida, vista.VidaMaxima);
        }
        // The local player gets the same slide and knockback but no strike lunge.
        var posicionPropia = Deslizada(_conexion.MiMovimientoVisual, ahoraMs)
            + Retroceso(_conexion.MiPosicion, _conexion.MiDanoDesde,
                _conexion.MiUltimoDanoMs, ahoraMs);
        // Math.Max(1, ...) guards against a zero maximum: with Vida 30 and VidaMaxima 0 the
        // fraction is 30. A preview appearance, when set, replaces the real one.
        actores[cantidad++] = new(
            _conexion.MiId, posicionPropia.X, posicionPropia.Y,
            _conexion.MiOrientacion, (float)_conexion.Vida / Math.Max(1, _conexion.VidaMaxima),
            false, true, false, _conexion.MiForma,
            _conexion.MiMovimientoVisual.EstaActivo(ahoraMs), _conexion.MiUltimoAtaqueMs,
            0, 0, 0, 0, 0, _conexion.MiUltimoDanoMs,
            _conexion.MiMovimientoVisual.Progreso(ahoraMs), _conexion.MiMovimientoVisual.Pasos,
            VistaPreviaApariencia ?? _conexion.MiApariencia, null, 0, 0);
        foreach (var muerte in muertes)
        {
            actores[cantidad++] = muerte;
        }
        return actores;
    }

    /// <summary>
    /// Keeps objects in this map's zone and floor that lie within the visible region widened by one
    /// tile, sorted by Id so the draw order stays stable between frames.
    /// </summary>
    internal ObjetoSueloVista[] ObjetosDelFotograma(MapaZona mapa, RegionCasillas visible)
    {
        var margen = visible.Expandida(1);
        return _conexion.ObjetosSuelo.Values
            .Where(objeto => objeto.ZonaId == mapa.Id
                && objeto.Posicion.Piso == mapa.Piso
                && margen.Contiene(objeto.Posicion.X, objeto.Posicion.Y))
            .OrderBy(objeto => objeto.Id)
            .ToArray();
    }

    /// <summary>
    /// Sorted by key for a stable draw order; damage numbers below keep the connection's order.
    /// </summary>
    private TelegrafiaFotograma[] TelegrafiasDelFotograma()
        => _conexion.Telegrafias.Select(entrada => new TelegrafiaFotograma(
            entrada.Key, entrada.Value.Aviso, entrada.Value.ImpactaEnMs,
            entrada.Value.OndaHielo, entrada.Value.RespetaVision,
            entrada.Value.Efecto))
            .OrderBy(telegrafia => telegrafia.Id)
            .ToArray();

    private DanoFotograma[] DanosDelFotograma()
        => _conexion.Danos.Select(dano => new DanoFotograma(
            dano.Donde, dano.Cantidad, dano.Afinidad, dano.DesapareceEnMs,
            dano.AlPropio, dano.DesdeMs)).ToArray();

    private CanalizacionFotograma[] CanalizacionesDelFotograma()
        => _conexion.Canalizaciones.Select(entrada => new CanalizacionFotograma(
            entrada.Key, entrada.Value.Aviso, entrada.Value.EmpiezaEnMs,
            entrada.Value.TerminaEnMs))
            .OrderBy(canalizacion => canalizacion.ObjetivoId).ToArray();

    private BurbujaFotograma[] BurbujasDelFotograma()
        => _conexion.Burbujas.Select(entrada =>
            new BurbujaFotograma(entrada.Key, entrada.Value.Item1, entrada.Value.Item2))
            .OrderBy(burbuja => burbuja.Id).ToArray();

    private EstadoCombateFotograma[] EstadosDelFotograma()
        => _conexion.Estados.Values.Select(estado => new EstadoCombateFotograma(
            estado.ObjetivoId, estado.Tipo, estado.Intensidad,
            estado.Acumulaciones, estado.ExpiraEnMs)).ToArray();

    private EstadoFotogramaMundo EstadoDelFotograma() => _cacheFotograma.De(_fotogramaVisual);

    /// <summary>
    /// The background ColorRect sits one Z step below terrain, and touch devices use nearest
    /// filtering while others use linear.
    /// </summary>
    internal void ConstruirInterfaz()
    {
        var fondo = new ColorRect
        {
            Color = new Color(0.06f, 0.07f, 0.09f),
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = OrdenSuperficiesMundo.ZDe(SuperficieMundo.TerrenoTile) - 1
        };
        AddChild(fondo);
        fondo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var filtroTextura = EsTactil
            ? CanvasItem.TextureFilterEnum.Nearest
            : CanvasItem.TextureFilterEnum.Linear;
        CrearContenedorMundo();
        // These lambdas read _compositor only when drawing, so assigning it further down works as
        // long as nothing draws before then.
        _superficieMundo = new LienzoMundo(() => _compositor.DibujarActores());
        _superficieFondo = new SuperficieDibujo(_ => _compositor.DibujarFondoMundo());
        _superficieEfectos = new SuperficieDibujo(_ => _compositor.DibujarEfectos());
        _superficieHud = new SuperficieDibujo(_ => DibujarHud());
        CrearSuperposiciones();
        _lienzo = _superficieMundo;
        _superficiesConstruidas = true;
        (SuperficieMundo, Control)[] superficies =
        {
            (SuperficieMundo.TerrenoTile, _superficieFondo),
            (SuperficieMundo.Actores, _superficieMundo),
            (SuperficieMundo.Efectos, _superficieEfectos)
        };
        // Each world surface ignores the mouse, fills the container and takes its Z from
        // OrdenSuperficiesMundo.
        foreach (var (superficie, control) in superficies)
        {
            control.MouseFilter = MouseFilterEnum.Ignore;
            control.TextureFilter = filtroTextura;
            control.ZIndex = OrdenSuperficiesMundo.ZDe(superficie);
            _contenedorMundo.AddChild(control);
            control.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        }
        // The lights node joins the same world container as the drawing surfaces.
        _luces = new GestorLucesMundo(Casilla);
        _contenedorMundo.AddChild(_luces);
        // The HUD lives on CanvasLayer 1, so it draws above the world container.
        var capaHud = new CanvasLayer { Name = "CapaHud", Layer = 1 };
        AddChild(capaHud);
        _superficieHud.MouseFilter = MouseFilterEnum.Ignore;
        _superficieHud.TextureFilter = filtroTextura;
        capaHud.AddChild(_superficieHud);
        _superficieHud.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _renderAdornos = new RenderAdornosLegacy(
            _superficieMundo, _suelo, Casilla,
            (centro, radio, color) => SombraElipse(centro, radio, color));
        _renderTerreno = new RenderTerreno(_superficieFondo, _suelo, _stamps, Casilla);
        _renderPlanoVisual = new RenderPlanoVisual(
            _camara, _stamps, _suelo, Casilla,
            (centro, radio, color) => SombraElipse(centro, radio, color),
            error: null,
            alDibujarPrimerProp: AlDibujarPrimerPropFixture);
        _renderEstados = new RenderEstadosCombate(_superficieEfectos, Casilla);
        // The compositor receives getters rather than values, so it reads the current connection,
        // frame state, canvas size and click target each time it draws.
        _compositor = new CompositorMundo(
            _pincel, _pintor, () => _conexion, _superficieFondo, _superficieMundo,
            _superficieEfectos, _renderTerreno, _renderPlanoVisual, _renderAdornos,
            _renderEstados,
            EstadoDelFotograma,
            () => TamanoLienzo, () => RectLienzo, t => Tr(t),
            Etiqueta, AlEmpezarActoresCaptura, () => _destinoClic);
        // Desktop positions are shifted right by RielDeReferencia; the status label starts visible
        // only on touch.
        _estado = new Label
        {
            Position = new Vector2(EsTactil ? 16 : RielDeReferencia + 16, EsTactil ? 8 : 82),
            Visible = EsTactil
        };
        _estado.AddThemeFontSizeOverride("font_size", 18);
        _superficieHud.AddChild(_estado);
        _barras = new Label { Position = new Vector2(16, 36), Visible = EsTactil };
        _barras.AddThemeFontSizeOverride("font_size", 16);
        _superficieHud.AddChild(_barras);
        // On touch the bars label wraps and stops 144 px short of the right edge.
        if (EsTactil)
        {
            _barras.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _barras.AnchorRight = 1;
            _barras.OffsetRight = -144;
        }
        var ayuda = new Label
        {
            Position = new Vector2(EsTactil ? 16 : RielDeReferencia + 16, EsTactil ? 60 : 106),
            Visible = DisposicionTactil.MostrarAyudaPermanente(EsTactil),
            Text = EsTactil
                ? "joystick: mover   ·   ◎ objetivo   ·   ⚔ habilidad   ·   mantén pulsado 3 s para recolocar"
                : "WASD/flechas: mover   ·   Tab: objetivo   ·   Espacio: habilidad   ·   Intro: hablar   ·   P: privacidad"
        };
        ayuda.AddThemeFontSizeOverride("font_size", 14);
        ayuda.Modulate = new Color(1, 1, 1, .55f);
        _superficieHud.AddChild(ayuda);
        // Chat input spans the bottom edge with 16 px margins, is capped at
        // ReglasChat.LongitudMaxima and starts hidden.
        _entrada = new LineEdit
        {
            Visible = false, MaxLength = ReglasChat.LongitudMaxima,
            AnchorLeft = 0, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
            OffsetLeft = 16, OffsetRight = -16, OffsetTop = -52, OffsetBottom = -16
        };
        // Submitting sends on the active channel, then clears and closes the input.
        _entrada.TextSubmitted += texto =>
        {
            _conexion.Hablar(_conexion.CanalActivo, texto);
            _entrada.Clear();
            CerrarEntrada();
        };
        _superficieHud.AddChild(_entrada);
        // Everything below is touch-only.
        if (!EsTactil)
        {
            return;
        }
        _tactil = new MandoTactil();
        _tactil.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
        // The touch pad reports directions as numbers, cast here to Direccion.
        _tactil.DireccionPedida += d => _direccionTactil = (Direccion)d;
        _tactil.HabilidadPedida += () => _conexion.UsarHabilidad(0);
        _tactil.ObjetivoPedido += () => _conexion.SiguienteObjetivo();
        // Toggles the bag; opening it requests the inventory and container 0.
        _tactil.BolsaPedida += () =>
        {
            _conexion.BolsaAbierta = !_conexion.BolsaAbierta;
            if (_conexion.BolsaAbierta)
            {
                _conexion.PedirInventario();
                _conexion.PedirContenedor(0);
            }
        };
        _tactil.AmigosPedida += () => _panelesHud.Alternar(TipoPanelHud.Amigos);
        _tactil.AjustesPedidos += () => _panelesHud.Alternar(TipoPanelHud.Ajustes);
        _superficieHud.AddChild(_tactil);
        ConfigurarMenuTactil(_tactil);
    }

    /// <summary>
    /// Menu actions arrive as numbers; only defined TipoAccionHud values are applied, with an empty
    /// rect and index -1.
    /// </summary>
    internal void ConfigurarMenuTactil(MandoTactil mando)
    {
        mando.MenuPedida += mando.MostrarMenu;
        mando.AccionMenuPedida += accion =>
        {
            if (Enum.IsDefined(typeof(TipoAccionHud), accion))
            {
                Aplicar(new AccionHud((TipoAccionHud)accion, new Rect2(), -1));
            }
        };
        mando.TacticasPedidas += () => _panelTacticas?.AlternarTactil();
        mando.ConfigurarMenu(Tr("tactica.titulo"), [
            (TipoAccionHud.AbrirEstado, Tr("panel_estado.abrir")),
            (TipoAccionHud.AbrirAmigos, Tr("social.accion.abrir")),
            (TipoAccionHud.Escudo, Tr("gremio.accion.abrir")),
            (TipoAccionHud.AbrirVivienda, Tr("vivienda.accion.abrir")),
            (TipoAccionHud.Combate, Tr("mercado.accion.abrir")),
            (TipoAccionHud.AbrirBolsaGrande, Tr("contenedor.accion.abrir")),
            (TipoAccionHud.AlternarGrupo, Tr("grupo.titulo")),
            (TipoAccionHud.AlternarAjustes, Tr("ajustes.accion.abrir")),
            (TipoAccionHud.AlternarPrivacidad, Tr("cliente.privacidad.titulo")),
            (TipoAccionHud.MinimapaAlternar, Tr("cliente.minimapa.alternar")),
            (TipoAccionHud.MinimapaCentrar, Tr("cliente.minimapa.centrar")),
            (TipoAccionHud.MinimapaAcercar, Tr("cliente.minimapa.acercar")),
            (TipoAccionHud.MinimapaAlejar, Tr("cliente.minimapa.alejar"))]);
    }

    internal void Estado(string texto, string registro = null)
    {
        _estado.Text = texto;
        // On desktop the status shows only outside the world; touch always shows it.
        _estado.Visible = EsTactil || !_conexion.EnMundo;
        // The log uses registro when given, otherwise the displayed text.
        GD.Print("[cliente] " + (registro ?? texto));
    }

    /// <summary>
    /// Inside the world this only redraws; on leaving it, input is cancelled before the world is
    /// deactivated.
    /// </summary>
    internal void AtenderCambioMundo()
    {
        if (_conexion.EnMundo)
        {
            Redibujar();
            return;
        }
        CancelarEntradaCliente();
        DesactivarMundo();
    }

    internal void AtenderAmbitoCerrado(AmbitoSesion ambito)
    {
        // Closing the Conexion or Mapa scope changes nothing here; other scopes clear the context
        // menu and equipment notice and cancel input.
        if (ambito is AmbitoSesion.Conexion or AmbitoSesion.Mapa)
        {
            return;
        }
        _menuSobre = null;
        _avisoEquipo = null;
        CancelarEntradaCliente();
        // Only closing the Cuenta scope also erases any unsent chat text.
        if (ambito == AmbitoSesion.Cuenta && _entrada is not null)
        {
            _entrada.Text = "";
        }
    }

    /// <summary>
    /// Clears every drag, resize and touch state; the null-conditional calls cover the touch pad
    /// and interaction panel, which can be absent.
    /// </summary>
    internal void CancelarEntradaCliente()
    {
        _moviendoMochila = false;
        _redimensionandoMochila = false;
        _redimensionandoContenedor = false;
        CancelarArrastre();
        CancelarDesplazamientoBolsaTactil();
        _toqueContextual = null;
        _direccionTactil = null;
        _tactil?.CancelarEntrada();
        _panelInteracciones?.CerrarMenu();
    }
}
