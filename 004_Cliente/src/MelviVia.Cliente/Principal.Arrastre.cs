/*
 * Turns pointer input on the client screen into inventory, HUD and group actions. A press picks up
 * an equipped piece or a grid item (Agarrar). The held item then follows the mouse or one owning
 * finger (AtenderArrastre) until Soltar works out where it landed: a doll slot, a backpack cell or
 * a world tile. Drag state lives in _arrastre plus the _arrastre* and _dedoArrastre fields, and
 * CancelarArrastre and Soltar reset these together. Hit testing reads zone lists such as
 * _zonasMuneco, _zonasRejilla, _zonasBolsa and _zonasCasillasMochila, so answers depend on those
 * lists matching the current drawing. Other handlers scroll the touch bag list, move and resize
 * the mock-up backpack, and answer taps on group invitation and group panel zones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Grupos;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente;

public partial class Principal
{
    /// <summary>Agarra lo del casillero indicado: una pieza equipada (para quitársela)
    /// o un elemento de la rejilla (para arrastrarlo).</summary>
    private bool Agarrar(Vector2 punto)
    {
        // Doll slots are tested before grid items, and the first zone that contains the point
        // decides the outcome.
        foreach (var (zona, ranura) in _zonasMuneco)
        {
            if (!zona.HasPoint(punto))
            {
                continue;
            }

            // An empty slot still consumes the press by returning true, so nothing underneath gets
            // picked up.
            if (!_conexion.Equipado.TryGetValue(ranura, out var pieza) || pieza == null)
            {
                return true;
            }

            // Pressing an equipped piece asks the connection to unequip it at once; no drag is
            // started.
            _conexion.Desequipar(ranura);
            return true;
        }

        foreach (var (zona, elemento) in _zonasRejilla)
        {
            if (!zona.HasPoint(punto))
            {
                continue;
            }

            // A grid pick starts a drag and records the instance id and position that Soltar later
            // uses to compute a reorder. The doll-source and list flags are cleared so a stale
            // value from an earlier gesture is not reused.
            _arrastre.Agarrar(elemento.Linea, zona, punto);
            _arrastreDesde = null;
            _arrastreDeLaLista = false;
            _arrastreInstanciaId = elemento.InstanciaId;
            _arrastrePosicion = elemento.Posicion;
            return true;
        }

        // False tells the caller that the point hit no doll slot or grid item.
        return false;
    }

    private IReadOnlyList<ElementoContenedor> ElementosRaiz()
    {
        // Container 0 is treated as the root backpack; until it arrives the list is empty instead
        // of failing.
        return _conexion.Contenedores.TryGetValue(0L, out var raiz)
            ? raiz.Elementos
            : [] ;
    }

    /// <summary>Casillas que caben hoy en la mochila según el nivel.</summary>
    private int CasillasAbiertasMochila => ReglasMochila.Capacidad(_conexion.Nivel);

    /// <summary>
    /// Líneas de la mochila visible, sin monedas.
    /// </summary>
    internal IReadOnlyList<ElementoContenedor> FilasBolsa()
    {
        // Without a root container, rows are built from the flat bag with instance id 0, position
        // 0 and no classes. Soltar requires an id above 0 to reorder or drop on the world, so
        // these rows can be clicked but not moved.
        if (!_conexion.Contenedores.TryGetValue(0L, out var raiz))
        {
            return Interfaz.CasillasMochila.SinMoneda(_conexion.Bolsa)
                .Select(linea => new ElementoContenedor(0L, linea, 0, Array.Empty<ClaseObjeto>()))
                .ToArray();
        }
        // Coins are filtered out by object id so they never take a visible row.
        return raiz.Elementos.Where(e => !Monedero.EsMoneda(e.Linea.ObjetoId)).ToArray();
    }

    /// <summary>Registra la zona de una casilla de la bolsa con su línea, su instancia
    /// y su posición.</summary>
    internal void RegistrarZonaBolsa(Rect2 zona, ElementoContenedor elemento)
    {
        // Each entry keeps the zone together with the line, instance and position;
        // PuntoEnFilaBolsaTactil reads only the zone.
        _zonasBolsa.Add((zona, elemento.Linea, elemento.InstanciaId, elemento.Posicion));
    }

    /// <summary>
    /// Atiende la entrada mientras hay algo cogido: lo mueve con el dedo o el ratón
    /// que lo arrastra, lo suelta al levantarlo y lo cancela con Escape o el botón derecho.
    /// </summary>
    internal bool AtenderArrastre(InputEvent evento)
    {
        // When nothing is held, returns false so other handlers can see the event.
        if (!_arrastre.HayAlgo)
        {
            return false;
        }

        // Once a finger owns the drag, only events with that finger's index move or drop the item;
        // other fingers are swallowed. Events not matched in this switch, such as keys, fall
        // through to the switch below, so Escape still cancels a finger drag.
        if (_dedoArrastre is { } dedo)
        {
            switch (evento)
            {
            case InputEventScreenDrag arrastre:
                if (arrastre.Index != dedo)
                {
                    return true;
                }

                _arrastre.Mover(arrastre.Position);
                Redibujar();
                return true;
            case InputEventScreenTouch soltar:
                // Presses and other fingers are ignored; only the owning finger lifting ends the
                // drag.
                if (soltar.Index != dedo || soltar.Pressed)
                {
                    return true;
                }

                // A touch canceled by the system, or released over the interactions panel, cancels
                // the drag instead of dropping the item.
                if (soltar.Canceled || _panelInteracciones?.RecibePuntero(soltar.Position) == true)
                {
                    CancelarArrastre();
                }
                else
                {
                    Soltar(soltar.Position);
                }

                Redibujar();
                return true;
            case InputEventMouseMotion or InputEventMouseButton:
                // Mientras un dedo arrastra, el ratón no mueve ni suelta lo cogido.
                return true;
            }
        }

        // Reached with no owning finger, or by events that fell through: the mouse drives the drag
        // here.
        switch (evento)
        {
        case InputEventMouseMotion movimiento:
            _arrastre.Mover(movimiento.Position);
            Redibujar();
            return true;
        // Only releasing the left button drops; other button releases fall to default and return
        // false.
        case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } soltarRaton:
            if (_panelInteracciones?.RecibePuntero(soltarRaton.Position) == true)
            {
                CancelarArrastre();
            }
            else
            {
                Soltar(soltarRaton.Position);
            }

            Redibujar();
            return true;
        // Touch events are swallowed while the mouse holds the item, so a stray touch cannot move
        // or drop it.
        case InputEventScreenDrag or InputEventScreenTouch:
            return true;
        // Escape or a right-button press cancels from either input path.
        case InputEventKey { Pressed: true, Keycode: Key.Escape }:
        case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right }:
            CancelarArrastre();
            Redibujar();
            return true;
        default:
            return false;
        }
    }

    private void CancelarArrastre()
    {
        // Id 0 and position -1 are the idle values that Soltar and the backpack drop checks treat
        // as "nothing tracked".
        _arrastre.Cancelar();
        _dedoArrastre = null;
        _arrastreDesde = null;
        _arrastreDeLaLista = false;
        _arrastreInstanciaId = 0L;
        _arrastrePosicion = -1;
    }

    internal void RegistrarDedoArrastre(InputEvent evento)
    {
        if (!_arrastre.HayAlgo)
        {
            return;
        }

        // Only a touch press sets an owning finger; any other event clears it so the drag follows
        // the mouse. Nothing changes while no item is held.
        _dedoArrastre = (evento as InputEventScreenTouch)?.Pressed == true
            ? ((InputEventScreenTouch)evento).Index
            : null;
    }

    private void CancelarDesplazamientoBolsaTactil()
    {
        // The scroll offset _desplazamientoBolsaTactil is left untouched, so the list stays where
        // the gesture left it.
        _dedoDesplazamientoBolsaTactil = null;
        _inicioDesplazamientoBolsaTactil = Vector2.Zero;
        _ultimoDesplazamientoBolsaTactil = Vector2.Zero;
        _desplazandoBolsaTactil = false;
    }

    internal Rect2 RectInventarioBolsaTactil()
    {
        // The touch bag layout is measured from the current canvas size and converted into a Godot
        // rectangle.
        var plano = DisposicionTactil.MedirBolsa(new TamanoTactil(RectLienzo.Size.X, RectLienzo.Size.Y));
        var inventario = plano.Inventario;
        return new Rect2(inventario.X, inventario.Y, inventario.Ancho, inventario.Alto);
    }

    private static float MaximoDesplazamientoBolsaTactil(Rect2 inventario, int filas)
    {
        // Rows start 88 px below the inventory top when the inventory is at most 200 px tall,
        // otherwise 66 px; the bottom keeps a 34 px margin and 4 px more are left off the visible
        // height. Example: top 100 and height 400 give desde 166, hasta 466 and 296 px of visible
        // content.
        float desde = inventario.Position.Y + (inventario.Size.Y <= 200f ? 88f : 66f);
        float hasta = inventario.End.Y - 34f;
        float contenido = Math.Max(0f, hasta - 4f - desde);
        // Rows minus one times the step is the span from the first row to the last. The offset can
        // grow only by the part that exceeds the visible height, and is 0 when everything fits.
        float total = Math.Max(0f, filas - 1) * PasoFilaBolsaTactil;
        return Math.Max(0f, total - contenido);
    }

    private bool PuntoEnFilaBolsaTactil(Vector2 punto)
    {
        // True when the point lies in any registered bag row, so rows keep their own taps.
        foreach (var (zona, _, _, _) in _zonasBolsa)
        {
            if (zona.HasPoint(punto))
            {
                return true;
            }
        }

        return false;
    }

    private bool PuntoEnAccionBolsaTactil(Vector2 punto)
    {
        // Same check for action buttons, which also keep their own taps.
        foreach (var (zona, _) in _zonasAccion)
        {
            if (zona.HasPoint(punto))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Desplaza la lista de la bolsa táctil arrastrando el dedo (o el ratón)
    /// sobre el inventario, fuera de filas y acciones, una vez pasado un umbral.</summary>
    internal bool AtenderDesplazamientoBolsaTactil(InputEvent evento)
    {
        // Only applies in touch mode with the bag open and a world surface present; otherwise
        // returns false so the event passes on.
        if (!EsTactil || !_conexion.BolsaAbierta || _superficieMundo == null)
        {
            return false;
        }

        // The maximum is recomputed on every event, so it follows the current row count and canvas
        // size.
        var inventario = RectInventarioBolsaTactil();
        var filas = FilasBolsa().Count;
        var maximo = MaximoDesplazamientoBolsaTactil(inventario, filas);

        switch (evento)
        {
        case InputEventScreenTouch toque when toque.Pressed:
            // A scroll candidate starts only on empty inventory area; presses on rows or actions
            // return false and reach their own handlers.
            if (!inventario.HasPoint(toque.Position) ||
                PuntoEnFilaBolsaTactil(toque.Position) ||
                PuntoEnAccionBolsaTactil(toque.Position))
            {
                return false;
            }

            _dedoDesplazamientoBolsaTactil = toque.Index;
            _inicioDesplazamientoBolsaTactil = toque.Position;
            _ultimoDesplazamientoBolsaTactil = toque.Position;
            _desplazandoBolsaTactil = false;
            return true;

        // Only the finger that started the gesture scrolls. Moves shorter than the threshold are
        // consumed without scrolling so a shaky tap does not scroll. Once the threshold is passed,
        // the flag stays set until release.
        case InputEventScreenDrag { Index: var dedo } arrastre when dedo == _dedoDesplazamientoBolsaTactil:
            if (!_desplazandoBolsaTactil &&
                arrastre.Position.DistanceTo(_inicioDesplazamientoBolsaTactil) <
                    UmbralDesplazamientoBolsaTactil)
            {
                return true;
            }

            _desplazandoBolsaTactil = true;
            // Moving the finger down lowers the offset, clamped to 0..maximo. Example: offset 50
            // with the finger going from y 300 to 320 gives 50 - 20 = 30.
            _desplazamientoBolsaTactil = Math.Clamp(
                _desplazamientoBolsaTactil - (arrastre.Position.Y - _ultimoDesplazamientoBolsaTactil.Y),
                0f,
                maximo);
            _ultimoDesplazamientoBolsaTactil = arrastre.Position;
            Redibujar();
            return true;

        // Lifting the owning finger ends the gesture and keeps the offset.
        case InputEventScreenTouch soltar when !soltar.Pressed && soltar.Index == _dedoDesplazamientoBolsaTactil:
            CancelarDesplazamientoBolsaTactil();
            return true;

        case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } clic:
            if (!inventario.HasPoint(clic.Position) ||
                PuntoEnFilaBolsaTactil(clic.Position) ||
                PuntoEnAccionBolsaTactil(clic.Position))
            {
                return false;
            }

            // -1 marks the mouse as the owner, so the motion and release cases below only react to
            // a scroll that a mouse press started.
            _dedoDesplazamientoBolsaTactil = -1;
            _inicioDesplazamientoBolsaTactil = clic.Position;
            _ultimoDesplazamientoBolsaTactil = clic.Position;
            _desplazandoBolsaTactil = false;
            return true;

        // Same threshold and clamping as the finger drag, driven by mouse motion.
        case InputEventMouseMotion movimiento when _dedoDesplazamientoBolsaTactil == -1:
            if (!_desplazandoBolsaTactil &&
                movimiento.Position.DistanceTo(_inicioDesplazamientoBolsaTactil) <
                    UmbralDesplazamientoBolsaTactil)
            {
                return true;
            }

            _desplazandoBolsaTactil = true;
            _desplazamientoBolsaTactil = Math.Clamp(
                _desplazamientoBolsaTactil - (movimiento.Position.Y - _ultimoDesplazamientoBolsaTactil.Y),
                0f,
                maximo);
            _ultimoDesplazamientoBolsaTactil = movimiento.Position;
            Redibujar();
            return true;

        // Releasing the left button ends a mouse-started scroll.
        case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }
            when _dedoDesplazamientoBolsaTactil == -1:
            CancelarDesplazamientoBolsaTactil();
            return true;

        default:
            return false;
        }
    }

    /// <summary>
    /// Mueve o redimensiona la mochila con los mismos controles que la maqueta dibuja
    /// y mide. Los gestos modifican a medida que avanzan y la maqueta se redibuja;
    /// al soltar se guardan la posición y la cantidad de filas.
    /// </summary>
    internal bool AtenderInteraccionMochila(InputEvent evento)
    {
        // Only the desktop mock-up HUD outside fixture mode has a movable backpack.
        if (EsTactil || _modoFixture || !HudDeMaqueta)
        {
            return false;
        }

        switch (evento)
        {
        case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } pulsado:
            // Ignored when the backpack is closed or an item is held, so the item drag takes
            // priority.
            if (!_mochilaAbierta || _arrastre.HayAlgo)
            {
                return false;
            }

            var maquetaMochila = DisposicionMarea();
            // The resize handle is tested before the title, so a press where the two overlap
            // resizes.
            if (maquetaMochila.TiradorMochila.HasPoint(pulsado.Position))
            {
                _redimensionandoMochila = true;
                // The frame position and top at press time are kept: rows are counted from that
                // top, and that position is re-normalized after each size change.
                _posicionMochilaAlRedimensionar = maquetaMochila.Mochila.Marco.Position;
                _arribaMochilaAlRedimensionar = maquetaMochila.Mochila.Marco.Position.Y;
                // El paso de una fila se mide en dos maquetas con 1 y 2 filas: su
                // diferencia es el alto que añade cada fila, sin repetir aquí la
                // fórmula del alto (cabeza, pie, fila y huecos del colocado).
                var unaFila = DisposicionMaqueta.Medir(RectLienzo.Size, 1, null);
                var dosFilas = DisposicionMaqueta.Medir(RectLienzo.Size, 2, null);
                _altoMochilaUnaFila = unaFila.Mochila.Marco.Size.Y;
                // Example: if one row gives a 120 px frame and two rows give 160 px, each added
                // row is worth 40 px.
                _pasoAltoMochila = dosFilas.Mochila.Marco.Size.Y - _altoMochilaUnaFila;
                return true;
            }

            // Only the draggable title strip starts a move; other presses return false.
            if (!maquetaMochila.TituloArrastrableMochila.HasPoint(pulsado.Position))
            {
                return false;
            }

            _moviendoMochila = true;
            // The grip offset keeps the same point of the frame under the cursor while moving.
            _agarreMochila = pulsado.Position - maquetaMochila.Mochila.Marco.Position;
            return true;

        // Releasing the left button ends either gesture; an unrelated release returns false.
        case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }:
            if (!_moviendoMochila && !_redimensionandoMochila)
            {
                return false;
            }

            _moviendoMochila = false;
            _redimensionandoMochila = false;
            // Las preferencias se graban al soltar y no en cada fotograma del gesto.
            GuardarPreferenciasHud();
            return true;

        // Escape stops the gesture without saving. Values already applied stay in the fields but
        // are not written to preferences here.
        case InputEventKey { Pressed: true, Keycode: Key.Escape }
            when _moviendoMochila || _redimensionandoMochila:
            _moviendoMochila = false;
            _redimensionandoMochila = false;
            return true;

        case InputEventMouseMotion movimiento:
            // Un movimiento sin el botón izquierdo pulsado significa que el soltar
            // se perdió: el gesto termina aquí.
            if ((movimiento.ButtonMask & MouseButtonMask.Left) == 0)
            {
                _moviendoMochila = false;
                _redimensionandoMochila = false;
                return false;
            }

            var lienzo = RectLienzo.Size;
            if (_moviendoMochila)
            {
                var mochila = DisposicionMarea().Mochila;
                // The new top-left is normalized against the canvas and frame size before being
                // stored.
                _posicionNormalizadaMochila = DisposicionMaqueta.NormalizarPosicionMochila(
                    movimiento.Position - _agarreMochila,
                    lienzo,
                    mochila.Marco.Size);
                Redibujar();
                return true;
            }

            if (!_redimensionandoMochila)
            {
                return false;
            }

            // The row count comes from the distance between the pointer and the frame top at press
            // time. Motions that keep the same count are consumed without remeasuring.
            var filas = DisposicionMaqueta.FilasParaAltoMochila(
                movimiento.Position.Y - _arribaMochilaAlRedimensionar,
                _altoMochilaUnaFila,
                _pasoAltoMochila);
            if (filas == _filasMochila)
            {
                return true;
            }

            _filasMochila = filas;
            // The layout is remeasured for the new row count, and the press-time position is
            // normalized against the new size.
            var maquetaRedimensionada = DisposicionMaqueta.Medir(lienzo, _filasMochila, null);
            var tamanoMochila = maquetaRedimensionada.Mochila.Marco.Size;
            _posicionNormalizadaMochila = DisposicionMaqueta.NormalizarPosicionMochila(
                _posicionMochilaAlRedimensionar,
                lienzo,
                tamanoMochila);
            Redibujar();
            return true;

        default:
            return false;
        }
    }

    private void Soltar(Vector2 punto)
    {
        // All drag fields are copied first because they are cleared before the drop is resolved. A
        // false EsArrastreDeVerdad means the press was a click, handled in the branch further
        // down.
        var eraArrastre = _arrastre.EsArrastreDeVerdad;
        var desdeMuneco = _arrastreDesde;
        var deLaLista = _arrastreDeLaLista;
        var idArrastrado = _arrastreInstanciaId;
        var posicionArrastrada = _arrastrePosicion;
        RanuraEquipo? sobreMuneco = null;
        MotivoEquipo motivo = MotivoEquipo.Permitido;
        // Doll slots are only considered for a real drag. PuedeSoltar checks the held item against
        // the slot and the player's level.
        if (eraArrastre)
        {
            foreach (var (zona, ranura) in _zonasMuneco)
            {
                if (!zona.HasPoint(punto))
                {
                    continue;
                }

                sobreMuneco = ranura;
                motivo = _arrastre.PuedeSoltar(ranura, _conexion.Nivel);
                break;
            }
        }

        int? sobreMochila = null;
        // Backpack cells are checked only when the point is not over a doll slot.
        if (eraArrastre && sobreMuneco == null)
        {
            foreach (var (zona, casilla) in _zonasCasillasMochila)
            {
                if (!zona.HasPoint(punto))
                {
                    continue;
                }

                sobreMochila = casilla;
                break;
            }
        }

        // State is cleared before calling Soltar, so every return below leaves the drag idle.
        _arrastreDesde = null;
        _arrastreDeLaLista = false;
        _dedoArrastre = null;
        _arrastreInstanciaId = 0L;
        _arrastrePosicion = -1;
        var soltada = _arrastre.Soltar();
        // If _arrastre reports nothing dropped, no action is taken.
        if (soltada == null)
        {
            return;
        }

        if (!eraArrastre)
        {
            // A click on a piece that came from a doll slot unequips it.
            if (desdeMuneco is { } soltoPieza)
            {
                _conexion.Desequipar(soltoPieza);
                return;
            }

            if (deLaLista)
            {
                // Sin arrastre, el clic sobre la lista elige la pieza (y la equipa si
                // aún no lo está); volver a pulsarla la deselecciona.
                if (_conexion.PiezaElegida == soltada.PiezaId)
                {
                    _conexion.PiezaElegida = 0L;
                    return;
                }

                if (soltada.Equipados == 0L && soltada.Ranura is { } llevarla)
                {
                    _conexion.Equipar(llevarla, soltada.ObjetoId, soltada.PiezaId);
                }

                _conexion.PiezaElegida = soltada.PiezaId;
                return;
            }

            // Clic sobre un objeto que se lleva puesto y del que quedan unidades
            // libres: se equipa de inmediato.
            if (soltada.Ranura is { } llevando &&
                VistaBolsa.Libres(soltada) > 0L)
            {
                _conexion.Equipar(llevando, soltada.ObjetoId, soltada.PiezaId);
                return;
            }

            // Cualquier otro clic abre la bolsa y pide el inventario.
            _conexion.BolsaAbierta = true;
            _conexion.PedirInventario();
            return;
        }

        if (sobreMuneco is { } destino)
        {
            // Dropping a piece back onto the slot it came from does nothing.
            if (desdeMuneco != null && destino == desdeMuneco)
            {
                return;
            }

            if (motivo == MotivoEquipo.Permitido)
            {
                _conexion.Equipar(destino, soltada.ObjetoId, soltada.PiezaId);
            }
            else
            {
                // Each refusal reason maps to a localized text key, and any other reason falls
                // back to "no_lo_tienes". The notice is stored with the visual time it was raised.
                var aviso = motivo switch
                {
                    MotivoEquipo.NoSeLleva => Tr("equipo.error.no_se_lleva"),
                    MotivoEquipo.RanuraEquivocada => Tr("equipo.error.ranura_equivocada"),
                    MotivoEquipo.NivelInsuficiente => Tr("equipo.error.nivel_insuficiente"),
                    MotivoEquipo.YaEquipado => Tr("equipo.error.ya_equipado"),
                    _ => Tr("equipo.error.no_lo_tienes"),
                };
                _avisoEquipo = (aviso, AhoraVisualMs());
            }

            return;
        }

        // Reordering needs an instance id, so rows built from the flat bag (id 0) skip this
        // branch.
        if (sobreMochila is { } casillaDestino && idArrastrado > 0L)
        {
            // A piece dragged from the doll is unequipped before the reorder request.
            if (desdeMuneco is { } soltador)
            {
                _conexion.Desequipar(soltador);
            }

            // A reorder is sent only when the helper returns a position and it differs from where
            // the item started.
            if (CasillasMochila.PosicionParaSoltar(
                    CasillasMochila.EnOrden(ElementosRaiz()),
                    casillaDestino,
                    CasillasAbiertasMochila,
                    idArrastrado) is { } posicionSoltura &&
                posicionSoltura != posicionArrastrada)
            {
                _conexion.ReordenarObjetoContenedor(
                    idArrastrado,
                    0L,
                    posicionSoltura);
            }

            return;
        }

        // Dropping on a world tile requires an instance id and at least one free unit, and offers
        // every free unit as the quantity.
        if (idArrastrado > 0L &&
            CasillaMundoEn(punto) is { } casillaMundo &&
            VistaBolsa.Libres(soltada) > 0L)
        {
            _panelInteracciones.PrepararAccionDirecta();
            _conexion.Interactuar(new PeticionInteraccion(
                AccionInteraccion.Soltar,
                ObjetivoInteraccion.ParaObjetoInventario(idArrastrado),
                ObjetivoInteraccion.ParaCasilla(casillaMundo),
                VistaBolsa.Libres(soltada)));
            return;
        }

        // A piece from the doll dropped anywhere else is simply unequipped.
        if (desdeMuneco is { } desequipar)
        {
            _conexion.Desequipar(desequipar);
        }
    }

    private Posicion? CasillaMundoEn(Vector2 punto)
    {
        var mapa = _conexion.Mapa;
        // Returns null with no map or when the point lies outside the world view.
        if (mapa is null || !EsPuntoDelMundo(punto))
        {
            return null;
        }

        // Points over the mock-up backpack frame or the open bag panel are not world tiles.
        if (!EsTactil && HudDeMaqueta &&
            DisposicionMarea().Mochila.Marco.HasPoint(punto))
        {
            return null;
        }

        if (_conexion.BolsaAbierta && RectPanelBolsa().HasPoint(punto))
        {
            return null;
        }

        var origenMapa = OrigenDelMapa(AhoraVisualMs());
        // Floor sends negative fractions to the lower tile. Example: with Casilla 32, an offset of
        // (70, -10) gives (2.19, -0.31) and tile (2, -1), not (2, 0).
        var casillaExacta = (AlMundo(punto) - origenMapa) / Casilla;
        var posicion = new Posicion(
            Mathf.FloorToInt(casillaExacta.X),
            Mathf.FloorToInt(casillaExacta.Y),
            mapa.Piso);
        // Tiles outside the map on the current floor return null.
        if (!mapa.Contiene(posicion))
        {
            return null;
        }

        return posicion;
    }

    private bool PunteroSobreSuperposicion(Vector2 punto)
    {
        // True when any overlay layer contains the point.
        foreach (var capa in _superposiciones)
        {
            if (capa.Contiene(punto))
            {
                return true;
            }
        }

        return false;
    }

    private bool TocarInvitacion(Vector2 punto)
    {
        // With no pending invitation, nothing here reacts.
        if (_conexion.Invitacion == null)
        {
            return false;
        }

        if (_zonaAceptar is { } aceptar && aceptar.HasPoint(punto))
        {
            _conexion.AceptarGrupo();
            return true;
        }

        if (_zonaRechazar is { } rechazar && rechazar.HasPoint(punto))
        {
            _conexion.RechazarGrupo();
            return true;
        }

        return false;
    }

    private bool TocarGrupo(Vector2 punto)
    {
        // The loot-rule zone cycles to the next operative rule, and only while the player is in a
        // group.
        if (_zonaRegla is { } zona && zona.HasPoint(punto) &&
            _conexion.Grupo is { } grupo)
        {
            _conexion.CambiarReglaBotin(ReglasGrupo.SiguienteReglaBotinOperativa(
                grupo.Regla));
            return true;
        }

        foreach (var (expulsar, miembro) in _zonasGrupo)
        {
            if (!expulsar.HasPoint(punto))
            {
                continue;
            }

            // The player's own row consumes the tap but never expels the player.
            if (miembro != _conexion.MiId)
            {
                _conexion.ExpulsarDelGrupo(miembro);
            }

            return true;
        }

        return false;
    }
}
