/*
 * Turns mouse and touch input on the world view into game actions, and prepares each world frame
 * for drawing. TocarMundo sends a tap through a fixed order: a pending target choice, then a floor
 * object, then an entity, then touch movement. Its hit tests map screen points onto the virtual
 * canvas with AlMundo and measure from the map origin at the current visual time. Context menus
 * open on right click, or after a long press stored in _toqueContextual; each tick advances that
 * press and movement, cancellation or panel hover clears it. PrepararFotograma invalidates caches
 * on a map change, synchronises tile layers and builds or reuses the cached frame state, then
 * places the tile layers and lights.
 */
namespace MelviVia.Cliente;

using System;
using System.Linq;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using Godot;

public partial class Principal
{
    /// <summary>
    /// Returns true when the tap was consumed and false with no map or a point outside the world.
    /// The order of the branches sets priority: a pending target choice, then a floor object, then
    /// an entity.
    /// </summary>
    internal bool TocarMundo(Vector2 punto)
    {
        if (_conexion.Mapa == null || !EsPuntoDelMundo(punto)) return false;

        // While the panel waits for a target, the tap only picks one. A cell-only wait uses
        // CasillaContextualEn, so objects and entities under the point are ignored. The tap counts
        // as consumed only if something was found and ElegirObjetivo accepts it.
        if (_panelInteracciones.EsperandoObjetivo)
        {
            var elegido = _panelInteracciones.EsperandoCasilla ? CasillaContextualEn(punto) : ObjetivoContextualEn(punto);
            return elegido is { } objetivo && _panelInteracciones.ElegirObjetivo(objetivo);
        }
        var objetoTocado = ObjetoSueloTocado(punto);
        if (objetoTocado != null)
        {
            // A floor object is picked up straight away with a Recoger request, without opening
            // any menu.
            _panelInteracciones.PrepararAccionDirecta();
            _conexion.Interactuar(new PeticionInteraccion(
                AccionInteraccion.Recoger,
                new ObjetivoInteraccion(TipoObjetivoInteraccion.ObjetoMundo, objetoTocado.Id, objetoTocado.Posicion),
                ObjetivoInteraccion.Ninguno,
                1, 0));
            return true;
        }
        var tocado = EntidadTocada(punto);
        if (tocado == null)
        {
            // With no entity under the point, only touch input on a map cell can consume the tap.
            // It stores the direction from the own position toward that cell in _direccionTactil.
            // Mouse input, or a DireccionHacia that yields no direction, leaves the tap
            // unconsumed.
            if (!EsTactil || ObjetivoContextualEn(punto) is not { Tipo: TipoObjetivoInteraccion.Casilla } casilla
                || Controles.DisposicionTactil.DireccionHacia(_conexion.MiPosicion.X, _conexion.MiPosicion.Y, casilla.Posicion.X, casilla.Posicion.Y) is not { } direccion)
                return false;
            _direccionTactil = direccion;
            return true;
        }
        if (FormasNpc.EsNpc(tocado.Forma))
        {
            _panelInteracciones.HablarCon(ObjetivoInteraccion.ParaEntidad(tocado.Id));
            // Only with mouse input does the character walk toward an NPC that is out of action
            // reach. On touch the conversation opens without moving.
            if (!EsTactil && !AlcanceInteraccion.AlcanzaAccion(_conexion.MiPosicion, tocado.Posicion))
                AndarHasta(tocado.Posicion, true);
            return true;
        }
        if (tocado.EsCriatura)
        {
            // A creature with zero or negative life is not targeted, and the tap reports false.
            if (tocado.Vida > 0) _conexion.FijarObjetivo(tocado.Id);
            return tocado.Vida > 0;
        }
        // Any other entity, one that is neither an NPC nor a creature, gets a group invitation.
        _conexion.InvitarAlGrupo(tocado.Id);
        return true;
    }

    /// <summary>La entidad que está bajo el punto; gana la más cercana al centro de su caja.</summary>
    internal EntidadVista? EntidadTocada(Vector2 punto)
    {
        // Each entity's box is its cell at the slid visual position. It keeps the cell width,
        // moves up by a fixed 57.6 and grows to 1.6 times the height. For example, with Casilla 96
        // the box runs from 57.6 above the cell to the cell's bottom edge, 153.6 tall.
        var ahora = AhoraVisualMs();
        var origen = OrigenDelMapa(ahora);
        var m = AlMundo(punto);
        EntidadVista? elegido = null;
        var menor = float.MaxValue;
        foreach (var o in _conexion.Otras.Values)
        {
            var visual = Deslizada(o.MovimientoVisual, ahora);
            var caja = new Rect2(origen + visual * Casilla, Vector2.One * Casilla);
            caja = new Rect2(caja.Position + new Vector2(0, -57.6f), new Vector2(caja.Size.X, caja.Size.Y * 1.6f));
            if (!caja.HasPoint(m)) continue;
            // When boxes overlap, the point nearest a box centre wins. Because the test is strict,
            // the first entity met in Otras keeps an exact tie.
            var distancia = m.DistanceSquaredTo(caja.GetCenter());
            if (distancia >= menor) continue;
            menor = distancia;
            elegido = o;
        }
        return elegido;
    }

    /// <summary>Objeto visible bajo el puntero, sólo dentro de la zona actual y del piso dibujado.</summary>
    private ObjetoSueloVista? ObjetoSueloTocado(Vector2 punto)
    {
        if (_conexion.Mapa is not { } mapa) return null;
        var origen = OrigenDelMapa(AhoraVisualMs());
        var m = AlMundo(punto);
        ObjetoSueloVista? elegido = null;
        var menor = float.MaxValue;
        foreach (var objeto in _conexion.ObjetosSuelo.Values)
        {
            // Objects stored for another zone or another floor are skipped even when their cell
            // lies under the point.
            if (objeto.ZonaId != mapa.Id || objeto.Posicion.Piso != mapa.Piso) continue;
            // The hit area comes from CalculadorAccesosPanelHud, measured from the object's cell,
            // so it need not match the cell exactly.
            var caja = CalculadorAccesosPanelHud.MedirAreaInteraccionObjetoSuelo(
                new RectanguloHud(origen.X + objeto.Posicion.X * Casilla, origen.Y + objeto.Posicion.Y * Casilla, Casilla, Casilla));
            var area = new Rect2(caja.X, caja.Y, caja.Ancho, caja.Alto);
            if (!area.HasPoint(m)) continue;
            var distancia = m.DistanceSquaredTo(area.GetCenter());
            if (distancia >= menor) continue;
            menor = distancia;
            elegido = objeto;
        }
        return elegido;
    }

    /// <summary>Objeto contextual de suelo, entidad o casilla tocable; null fuera del mapa.</summary>
    internal ObjetivoInteraccion? ObjetivoContextualEn(Vector2 punto)
    {
        // Priority is floor object, then entity, then the bare cell under the point.
        if (_conexion.Mapa == null || !EsPuntoDelMundo(punto)) return null;
        if (ObjetoSueloTocado(punto) is { } objeto)
            return new ObjetivoInteraccion(TipoObjetivoInteraccion.ObjetoMundo, objeto.Id, objeto.Posicion);
        if (EntidadTocada(punto) is { } entidad)
            return ObjetivoInteraccion.ParaEntidad(entidad.Id);
        return CasillaContextualEn(punto);
    }

    private ObjetivoInteraccion? CasillaContextualEn(Vector2 punto)
    {
        if (_conexion.Mapa is not { } mapa || !EsPuntoDelMundo(punto)) return null;
        var origen = OrigenDelMapa(AhoraVisualMs());
        // Worked example: with Casilla 96, a canvas point 250 and 100 past the origin gives 2.6
        // and 1.04, which floors to cell (2, 1). Flooring sends negative fractions to the cell
        // before, and mapa.Contiene then decides whether the cell is kept.
        var mundo = (AlMundo(punto) - origen) / Casilla;
        var posicion = new Posicion(Mathf.FloorToInt(mundo.X), Mathf.FloorToInt(mundo.Y), mapa.Piso);
        return mapa.Contiene(posicion) ? ObjetivoInteraccion.ParaCasilla(posicion) : null;
    }

    private bool AbrirMenuContextual(OrigenMenuContextual origen, Vector2 punto)
    {
        // On right click, inventory grid cells are checked first and open the menu for that item,
        // before PoliticaMenuContextual is asked.
        if (origen == OrigenMenuContextual.ClicDerecho)
            foreach (var (area, elemento) in _zonasRejilla)
            {
                if (!area.HasPoint(punto)) continue;
                _panelInteracciones.Mostrar(ObjetivoInteraccion.ParaObjetoInventario(elemento.InstanciaId), punto);
                return true;
            }
        if (!PoliticaMenuContextual.DebeAbrir(origen)) return false;
        if (ObjetivoContextualEn(punto) is not { } objetivo) return false;
        _panelInteracciones.Mostrar(objetivo, punto);
        return true;
    }

    internal void AtenderEsperaMenuContextual(double delta)
    {
        // Only a press not yet opened advances. Once opened it stays stored with Abierto true, so
        // later ticks skip it. If opening fails, the press is dropped.
        if (_toqueContextual is not { Abierto: false } toque) return;
        toque.TranscurridoSegundos += delta;
        if (toque.TranscurridoSegundos >= EsperaMenuContextual)
        {
            toque.Abierto = AbrirMenuContextual(OrigenMenuContextual.PulsacionLargaTactil, toque.Posicion);
            _toqueContextual = toque.Abierto ? toque : null;
        }
        else _toqueContextual = toque;
    }

    private bool PunteroSobreTacticas(InputEvent evento)
    {
        // The position is read from mouse, touch or drag events. Any other event counts as not
        // over the tactics panel.
        if ((evento is InputEventMouse raton
            ? raton.Position
            : evento is InputEventScreenTouch toque ? toque.Position
            : evento is InputEventScreenDrag arrastre ? arrastre.Position
            : default(Vector2?)) is { } punto)
            return _panelTacticas?.RecibePuntero(punto) == true;
        return false;
    }

    internal void CancelarToqueContextualSiProcede(InputEvent evento)
    {
        if (_toqueContextual is not { } toque) return;
        // Touches and drags carry their finger index, and left mouse buttons and mouse motion use
        // -1. Every other event gets int.MinValue, so it is ignored unless the stored press has
        // that index.
        var indice = evento switch
        {
            InputEventScreenTouch tactil => tactil.Index,
            InputEventScreenDrag arrastre => arrastre.Index,
            InputEventMouseButton botonRaton when botonRaton.ButtonIndex == MouseButton.Left => -1,
            InputEventMouseMotion => -1,
            _ => int.MinValue
        };
        if (indice != toque.Indice) return;
        var movimiento = evento switch
        {
            InputEventScreenDrag arrastre => arrastre.Position,
            InputEventMouseMotion mouse => mouse.Position,
            _ => (Vector2?)null
        };
        // The press is dropped when the touch is cancelled, when it moves more than
        // DesplazamientoCancelaContexto from where it began, or when the pointer is over the
        // interaction or tactics panel.
        var cancelado = evento is InputEventScreenTouch { Canceled: true }
            || movimiento is { } posicion && posicion.DistanceTo(toque.Posicion) > DesplazamientoCancelaContexto;
        if (cancelado || PunteroSobreInteracciones(evento) || PunteroSobreTacticas(evento)) _toqueContextual = null;
    }

    private bool PunteroSobreInteracciones(InputEvent evento)
    {
        if ((evento is InputEventMouse raton
            ? raton.Position
            : evento is InputEventScreenTouch toque ? toque.Position
            : evento is InputEventScreenDrag arrastre ? arrastre.Position
            : default(Vector2?)) is { } punto)
            return _panelInteracciones?.RecibePuntero(punto) == true;
        return false;
    }

    /// <summary>El punto que cuenta de un evento, sea con ratón o con dedo.</summary>
    private Vector2? PosicionDeToque(InputEvent evento)
    {
        // Touch input counts only finger presses, and mouse input only left-button presses.
        // Releases and other buttons give null.
        if (EsTactil)
        {
            return evento is InputEventScreenTouch toque && toque.Pressed ? toque.Position : null;
        }
        return evento is InputEventMouseButton clic && clic.Pressed && clic.ButtonIndex == MouseButton.Left
            ? clic.Position : null;
    }

    private bool TocarBolsa(Vector2 punto)
    {
        // Action zones are tested before bag rows, so an action button wins over a row it
        // overlaps. It acts on the piece currently chosen in the connection.
        foreach (var (area, mensaje) in _zonasAccion)
        {
            if (!area.HasPoint(punto)) continue;
            _conexion.ActuarSobrePieza(mensaje, _conexion.PiezaElegida);
            return true;
        }
        foreach (var (area, linea, instancia, posicion) in _zonasBolsa)
        {
            if (!area.HasPoint(punto)) continue;
            // A row that cannot be carried only shows its object, when its instance id is
            // positive, yet still consumes the tap.
            if (!VistaBolsa.SeLleva(linea)) { if (instancia > 0) _panelInteracciones.MostrarObjeto(instancia); return true; }
            // A carryable row starts a drag from the list. The instance and position are stored
            // for the drop, and _arrastreDesde is cleared.
            _arrastre.Agarrar(linea, area, punto); _arrastreDesde = null; _arrastreDeLaLista = true; _arrastreInstanciaId = instancia; _arrastrePosicion = posicion;
            return true;
        }
        return false;
    }

    /// <summary>El n-ésimo objeto llevable de la bolsa se equipa en su ranura.</summary>
    private void EquiparPorNumero(int indice)
    {
        // The index counts only carryable rows in FilasBolsa order, so index 0 is the first
        // carryable row even if other rows come before it. A row without a Ranura is ignored.
        var lineas = FilasBolsa().Select(e => e.Linea).Where(l => VistaBolsa.SeLleva(l)).ToList();
        if (indice < 0 || indice >= lineas.Count) return;
        var linea = lineas[indice];
        if (linea.Ranura is { } ranura) _conexion.Equipar(ranura, linea.ObjetoId, linea.PiezaId);
    }

    /// <summary>Las teclas de movimiento que están pulsadas ahora mismo, si hay alguna.</summary>
    private static Direccion? DireccionPulsada()
    {
        var arriba = Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up);
        var abajo = Input.IsKeyPressed(Key.S) || Input.IsKeyPressed(Key.Down);
        var izquierda = Input.IsKeyPressed(Key.A) || Input.IsKeyPressed(Key.Left);
        var derecha = Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Right);
        // Opposite keys cancel out, so W with S, or A with D, gives null even with a third key
        // held. For example, W+A+D gives null. Diagonals are matched before single directions.
        return (arriba, abajo, izquierda, derecha) switch
        {
            (true, true, _, _) => null,
            (_, _, true, true) => null,
            (true, _, true, _) => Direccion.Noroeste,
            (true, _, _, true) => Direccion.Noreste,
            (_, true, true, _) => Direccion.Suroeste,
            (_, true, _, true) => Direccion.Sureste,
            (true, _, _, _) => Direccion.Norte,
            (_, true, _, _) => Direccion.Sur,
            (_, _, true, _) => Direccion.Oeste,
            (_, _, _, true) => Direccion.Este,
            _ => null
        };
    }

    private void CrearContenedorMundo()
    {
        // The container ignores the mouse, so it never takes input meant for the controls under
        // it, and starts as a full-rect child.
        _contenedorMundo = new Control { Name = "MundoEscalaEntera", MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_contenedorMundo);
        _contenedorMundo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    private void AjustarEscalaMundo()
    {
        // Applies only to non-touch input and only when the computed scale changes. It then swaps
        // the full-rect anchors for an explicit position, scale and size, and clips to that size.
        if (_contenedorMundo == null || EsTactil) return;
        var pantalla = GetWindow().Size;
        var lienzo = GetViewportRect().Size;
        var escala = MelviVia.Cliente.Render.EscalaEnteraMundo.Calcular(
            pantalla.X, pantalla.Y, lienzo.X, lienzo.Y, Casilla);
        if (escala == _escalaMundo) return;
        _escalaMundo = escala;
        _contenedorMundo.SetAnchorsPreset(LayoutPreset.TopLeft);
        _contenedorMundo.Position = new Vector2(escala.X, escala.Y);
        _contenedorMundo.Scale = new Vector2(escala.EscalaX, escala.EscalaY);
        _contenedorMundo.Size = new Vector2(escala.AnchoInterior, escala.AltoInterior);
        _contenedorMundo.ClipContents = true;
    }

    /// <summary>Un punto de la pantalla real en coordenadas del lienzo virtual.</summary>
    internal Vector2 AlMundo(Vector2 pantalla)
        => _contenedorMundo != null ? (pantalla - _contenedorMundo.Position) / _contenedorMundo.Scale : pantalla;

    /// <summary>Inversa exacta de AlMundo para colocar HUD real sobre una coordenada del lienzo.</summary>
    internal Vector2 ALaPantalla(Vector2 mundo)
        => _contenedorMundo != null ? _contenedorMundo.Position + mundo * _contenedorMundo.Scale : mundo;

    /// <summary>La caja convertida a coordenadas del lienzo virtual.</summary>
    private Rect2 AlMundo(Rect2 pantalla)
        => _contenedorMundo != null ? new Rect2(AlMundo(pantalla.Position), pantalla.Size / _contenedorMundo.Scale) : pantalla;

    private void SincronizarTiles(MapaZona mapa, Rect2I rango)
    {
        // Once tiles have been given up, every later call only clears them. An atlas load that
        // returns null also clears them and stops.
        if (_tilesRendidos) { OlvidarTiles(); return; }
        var carga = _cargadorAtlas.Cargar();
        if (carga is null) { OlvidarTiles(); return; }
        if (_renderTerreno != null)
            _renderTerreno.Catalogo = carga.Catalogo;
        // The tile layers are created once, with the first successful load, and live under the
        // world container.
        if (_capasTile is null)
        {
            _capasTile = new MelviVia.VisualGodot.CapasTileMapa(carga.Manifiesto, carga.TileSet);
            _contenedorMundo.AddChild(_capasTile);
        }
        // Maps are compared by reference. A different map clears the layers and the projection
        // cache before it is recorded.
        if (!ReferenceEquals(_mapaTeselado, mapa)) { LimpiarCapasTile(); _mapaTeselado = mapa; }
        var origenesChunk = PoliticaChunksTile.Cliente(mapa, MelviVia.Cliente.Render.RenderTerreno.RegionDe(rango));
        try {
            // The terrain cells and props consumed by this projection are kept, because
            // PrepararFotograma passes them into the neighbourhood cache and the frame state.
            var proyecciones = _cacheProyecciones.Sincronizar(mapa, carga.Catalogo, carga.Manifiesto, origenesChunk);
            _capasTile.Sincronizar(proyecciones);
            _terrenoTeselado = _cacheProyecciones.TerrenoConsumido;
            _propsTeselados = _cacheProyecciones.PropsConsumidos;
        } catch (Exception e) when (e is System.IO.InvalidDataException or System.Collections.Generic.KeyNotFoundException) {
            RendirTiles(e.Message);
        }
    }

    private void RendirTiles(string porque)
    {
        // The flag is set before clearing so that later SincronizarTiles calls return early. The
        // atlas loader is told the reason as ProyeccionIncoherente.
        _tilesRendidos = true;
        OlvidarTiles();
        _cargadorAtlas.Rendir(MelviVia.Cliente.Render.MotivoFallbackAtlas.ProyeccionIncoherente, porque);
    }

    private void OlvidarTiles() { LimpiarCapasTile(); _mapaTeselado = null; }

    private void LimpiarCapasTile()
    {
        _capasTile?.Limpiar();
        _cacheProyecciones.Limpiar();
        // The consumed sets are reset to empty frozen sets rather than null, so readers never need
        // a null check.
        _terrenoTeselado = System.Collections.Frozen.FrozenSet<(int, int)>.Empty;
        _propsTeselados = System.Collections.Frozen.FrozenSet<int>.Empty;
    }

    /// <summary>El estado del fotograma de este tick de dibujo, o null si no hay mundo que pintar.</summary>
    internal MelviVia.Cliente.Render.EstadoFotogramaMundo? PrepararFotograma(ulong ahoraMs)
    {
        // Returns null until there is a drawing surface, a connection that is in the world and a
        // current map.
        if (_superficieMundo is null ||
            _conexion is null || !_conexion.EnMundo || _conexion.Mapa is not { } mapaActual)
            return null;
        var pintarMapa = PoliticaChunksTile.HayMundoQuePintar(mapaActual, _conexion.MiPosicion);
        // A map change is detected by reference, as in SincronizarTiles.
        var mapaNuevo = !ReferenceEquals(_mapaDeComposicion, mapaActual);
        // A new map, or a map with nothing to paint, invalidates the frame and tile-view caches
        // and resets the minimap. Tiles are forgotten on a new map, or when some are still held.
        if (mapaNuevo || !pintarMapa)
        {
            if (mapaNuevo || _mapaTeselado is not null) OlvidarTiles();
            _mapaDeComposicion = mapaActual;
            _cacheFotograma.Invalidar();
            _vistaTiles.Invalidar();
            _minimapaFotograma = default;
        }
        if (!pintarMapa) return null;
        // A state already cached for _fotogramaVisual is returned as it is. That skips tile
        // synchronisation, layer placement and the minimap update for that frame.
        var estadoZona = _cacheFotograma.De(_fotogramaVisual);
        if (estadoZona != null) return estadoZona;
        var origenMapa = OrigenDelMapa(ahoraMs);
        var rango = MelviVia.Cliente.Render.RenderTerreno.RangoVisible(origenMapa, TamanoLienzo, mapaActual.Ancho, mapaActual.Alto, Casilla, 128f);
        SincronizarTiles(mapaActual, rango);
        var cubierta = MelviVia.Reglas.Mundo.RegionCasillas.DeMapa(mapaActual);
        // The neighbourhood is resolved only for the visible region and depends on which terrain
        // cells tiles consumed, so SincronizarTiles must run first.
        var vecindad = _cacheVecindad.Obtener(mapaActual, mapaActual.Visual, _terrenoTeselado)
            .ResolverRegion(MelviVia.Cliente.Render.RenderTerreno.RegionDe(rango));
        // Telegraphs are gathered once, because both the visible grid and the frame state take
        // them.
        var telegrafias = TelegrafiasDelFotograma();
        var estado = _cacheFotograma.Obtener(_fotogramaVisual, fotograma =>
            MelviVia.Cliente.Render.EstadoFotogramaMundo.DesdeColeccionesPropias(
                fotograma,
                ahoraMs,
                new MelviVia.Cliente.Render.PuntoCamara(origenMapa.X, origenMapa.Y),
                 MelviVia.Cliente.Render.RejillaVisibleMundo.De(
                     mapaActual,
                     MelviVia.Cliente.Render.RenderTerreno.RegionDe(rango),
                     telegrafias),
                 mapaActual.Visual,
                vecindad,
                 cubierta,
                _terrenoTeselado,
                _propsTeselados,
                ActoresDelFotograma(ahoraMs),
                 ObjetosDelFotograma(mapaActual, MelviVia.Cliente.Render.RenderTerreno.RegionDe(rango)),
                EstadosDelFotograma(),
                 _cacheAntorchas.De(mapaActual),
                telegrafias,
                 DanosDelFotograma(),
                  CanalizacionesDelFotograma(),
                 BurbujasDelFotograma(),
                _conexion.MiId));
        // Layers, lights and minimap are updated only when a new state was built.
        ColocarCapasTile(estado);
        _minimapaFotograma = PrepararMinimapaDelFotograma(estado);
        return estado;
    }

    /// <summary>La vista de tiles y las luces, al ritmo del fotograma ya proyectado.</summary>
    private void ColocarCapasTile(MelviVia.Cliente.Render.EstadoFotogramaMundo estado)
    {
        // The tile view takes the frame first, because the layer placement then reads its Origen.
        _vistaTiles.Aplicar(estado);
        _capasTile?.EstablecerVista(new Godot.Vector2(_vistaTiles.Origen.X, _vistaTiles.Origen.Y), 1.5f);
        _luces?.Aplicar(estado, TamanoLienzo);
    }
}
