/*
 * Draws the player's bag panel on the shared canvas. On desktop it shows a grid of slots under the
 * doll, the weight bar and the purse, with a row-based scroll bar and help text. On touch screens
 * it shows a text list that scrolls by pixels. Both paths empty and refill _zonasBolsa and
 * _zonasAccion, so those hit zones only ever describe the most recently drawn frame. Scroll state
 * (_primeraFilaBolsa in rows, _desplazamientoBolsaTactil in pixels) is clamped during each draw.
 * Small helpers build the labels: name with upgrade, numeric key tag, wear percentage and stat
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Controles;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using Godot;
using MelviVia.Cliente.Interfaz;

namespace MelviVia.Cliente;

/// <summary>
/// Panel de la bolsa y el equipo del jugador: el muñeco con lo que lleva puesto,
/// el peso, el monedero y las casillas de la bolsa, con sus estadísticas, su
/// mejora y su durabilidad. La bolsa puede ser mayor de lo que cabe en pantalla
/// y se recorre por filas; en pantallas táctiles se muestra como una lista que
/// se desplaza con el dedo.
/// </summary>
public partial class Principal
{
    /// <summary>
    /// When the bag is closed, the touch scroll offset is reset and any drag in progress is
    /// cancelled, so reopening starts at the top. On touch screens the whole drawing goes to
    /// DibujarBolsaTactil instead.
    /// </summary>
    internal void DibujarBolsa(ulong ahoraMs)
    {
        var fuente = ThemeDB.FallbackFont;
        if (!_conexion.BolsaAbierta)
        {
            _desplazamientoBolsaTactil = 0;
            CancelarDesplazamientoBolsaTactil();
            return;
        }
        if (EsTactil)
        {
            DibujarBolsaTactil();
            return;
        }
        var panel = RectPanelBolsa();

        _lienzo.DrawRect(panel, new Color(0.06f, 0.07f, 0.09f, 1f), true, -1f);
        _lienzo.DrawRect(panel, new Color(0.35f, 0.42f, 0.5f, 1f), false, 1f);
        // The inner margin comes from UmbralDesplazamientoBolsaTactil, and the same value is added
        // again further down as the gap below the bag title.
        float x = panel.Position.X + UmbralDesplazamientoBolsaTactil;
        float y = panel.Position.Y + UmbralDesplazamientoBolsaTactil;
        // Zones are rebuilt from scratch each frame, and only slots actually drawn get one, so
        // scrolled-out entries cannot be hit.
        _zonasBolsa.Clear();

        // El muñeco con sus huecos: es lo primero que se mira al abrir la pestaña.
        // En la maqueta se guarda hasta recoger las prendas.
        if (!HudDeMaqueta || EquipoRecogido)
        {
            // The y that DibujarMuneco returns is where the rest of the layout continues below the
            // doll.
            y = DibujarMuneco(new Rect2(x, y, panel.Size.X - 24, 0), ahoraMs);
        }
        else
        {
            _lienzo.DrawString(fuente, new Vector2(x, y + 16), Tr("equipo.titulo.bolsa"),
                HorizontalAlignment.Left, -1, 17, new Color(0.75f, 0.8f, 0.86f, 1f));
            y += 30;
        }

        // Peso que lleva encima.
        var barraPeso = new Rect2(new Vector2(x, y), new Vector2(panel.Size.X - 24, 10));
        _lienzo.DrawRect(barraPeso, new Color(0.13f, 0.14f, 0.17f, 1f), true, -1f);
        var relleno = barraPeso;
        // A zero capacity gives an empty bar instead of dividing by zero. Overload is clamped, so
        // Peso 450 with Capacidad 300 gives 1.5, which becomes 1 and a full bar, coloured orange
        // when Sobrecargado.
        float fraccion = _conexion.Capacidad > 0
            ? Math.Clamp((float)_conexion.Peso / _conexion.Capacidad, 0f, 1f)
            : 0f;
        relleno.Size = new Vector2(barraPeso.Size.X * fraccion, barraPeso.Size.Y);
        _lienzo.DrawRect(relleno,
            _conexion.Sobrecargado ? new Color(0.9f, 0.45f, 0.3f, 1f) : new Color(0.4f, 0.65f, 0.85f, 1f),
            true, -1f);
        y += 20;
        // Weight and capacity are integers in tenths, so 125 and 300 are shown as 12.5 and 30.
        string textoPeso = string.Format(Tr("equipo.formato.peso"),
            _conexion.Peso / 10.0, _conexion.Capacidad / 10.0)
            + (_conexion.Sobrecargado ? "  " + Tr("equipo.estado.sobrecargado") : "");
        _lienzo.DrawString(fuente, new Vector2(x, y), textoPeso, HorizontalAlignment.Left, -1, 13,
            _conexion.Sobrecargado ? new Color(0.95f, 0.6f, 0.45f, 1f) : new Color(0.65f, 0.7f, 0.76f, 1f));
        y += 18;

        // Monedero y bolsa.
        _lienzo.DrawString(fuente, new Vector2(x, y),
            string.Format(Tr("equipo.formato.monedero"),
                Monedero.Texto(Monedero.Saldo(_conexion.Bolsa), CultureInfo.CurrentCulture)),
            HorizontalAlignment.Left, -1, 13, new Color(0.95f, 0.84f, 0.52f, 1f));
        if (!HudDeMaqueta || EquipoRecogido)
        {
            y += 26;
            _lienzo.DrawString(fuente, new Vector2(x, y), Tr("equipo.titulo.bolsa"),
                HorizontalAlignment.Left, -1, 15, new Color(0.75f, 0.8f, 0.86f, 1f));
        }
        else
        {
            y += 8;
        }
        y += UmbralDesplazamientoBolsaTactil;

        const int cuerpoAyuda = 13;
        float anchoAyuda = panel.Size.X - 24;
        // The help text changes once a piece is chosen, and it is wrapped to at most two lines
        // measured at the help body size.
        var ayuda = PartirTextoPorAncho.Partir(
            _conexion.PiezaElegida == 0 ? Tr("equipo.ayuda.bolsa") : Tr("equipo.ayuda.pieza_elegida"),
            anchoAyuda,
            t => fuente.GetStringSize(t, HorizontalAlignment.Left, -1, cuerpoAyuda).X, 2);
        // Una segunda línea para los atajos del panel.
        var ayudaTeclas = PartirTextoPorAncho.Partir(Tr("equipo.atajos.bolsa"), anchoAyuda,
            t => fuente.GetStringSize(t, HorizontalAlignment.Left, -1, cuerpoAyuda).X, 1);
        // Height reserved at the bottom is 16 px per help line plus 10, plus 36 for the action
        // buttons when a piece is chosen. For example, two help lines, one shortcut line and a
        // chosen piece give 16*3+10+36 = 94.
        int altoAyuda = 16 * (ayuda.Count + ayudaTeclas.Count) + 10
            + (_conexion.PiezaElegida != 0 ? 36 : 0);
        // Slot side is floored to whole pixels, and slots are separated by 6 px gaps in both
        // directions.
        float ladoCasilla = Mathf.Floor((anchoAyuda - 24) / ColumnasBolsa);
        var zona = FilasBolsa();
        // The grid ends above the help area and leaves 44 px for the one or two summary lines of
        // the highlighted item.
        float listaBolsaBottom = panel.Position.Y + panel.Size.Y - altoAyuda - 44;
        float listaBolsaTop = y;
        int columnas = ColumnasBolsa;
        // Ceiling division, so 13 entries in 5 columns take 3 rows.
        int filasTotales = (zona.Count + columnas - 1) / columnas;
        // The +6 makes up for the last row needing no trailing gap. With 200 px of room and 40 px
        // slots this gives (206)/46 = 4 rows, and it never gives fewer than 1.
        int filasVisibles = Math.Max(1, (int)((listaBolsaBottom - listaBolsaTop + 6) / (ladoCasilla + 6)));
        // Keeps the first visible row within range so the last page cannot scroll past the end.
        // With 3 rows and 4 visible, it is forced to 0.
        _primeraFilaBolsa = Math.Clamp(_primeraFilaBolsa, 0, Math.Max(0, filasTotales - filasVisibles));
        var mouse = _lienzo.GetLocalMousePosition();
        ElementoContenedor? enFoco = null;
        ElementoContenedor? apuntado = null;
        // Key numbers count only carried items in bag order, including those scrolled out of view,
        // so an item's key does not change as the grid scrolls.
        int tecla = 1;

        for (int i = 0; i < zona.Count; i++)
        {
            var elemento = zona[i];
            var l = elemento.Linea;
            int posicion = VistaBolsa.SeLleva(l) ? tecla++ : 0;
            // The chosen piece is recorded before the visibility check, so its summary can still
            // show when its slot is off screen.
            if (l.PiezaId != 0 && l.PiezaId == _conexion.PiezaElegida)
            {
                apuntado = elemento;
            }
            // Rows outside the visible window are skipped only after the key counter and the
            // chosen piece have been updated.
            int filaRelativa = i / ColumnasBolsa - _primeraFilaBolsa;
            if (filaRelativa < 0 || filaRelativa >= filasVisibles)
            {
                continue;
            }
            var r = new Rect2(x + (i % ColumnasBolsa) * (ladoCasilla + 6), listaBolsaTop + filaRelativa * (ladoCasilla + 6), ladoCasilla, ladoCasilla);
            TemaCristal.Ranura(_lienzo, r);
            // El icono del artículo lleva encima la cifra de la pila; lo que se
            // lleva encima muestra además su tecla.
            var iconoBolsa = _iconosBolsa.De(l.ObjetoId);
            if (iconoBolsa != null)
            {
                DibujoIconoObjeto.Dibujar(_lienzo, iconoBolsa, r,
                    VistaBolsa.Rota(l) ? new Color(1f, 0.62f, 0.58f, 0.7f) : Colors.White);
            }
            HudMaqueta.CifraPila(_lienzo, fuente, r, l.Cantidad);
            if (posicion > 0)
            {
                // TeclaDePieza can return no key for a position, and then the slot shows no
                // number.
                int? teclaPieza = MelviVia.Reglas.Controles.AtajosNumericos.TeclaDePieza(posicion);
                if (teclaPieza is int numeroTecla)
                {
                    var posicionTexto = r.Position + new Vector2(5, 15);
                    _lienzo.DrawStringOutline(fuente, posicionTexto, numeroTecla.ToString(),
                        HorizontalAlignment.Left, -1, 13, 3, new Color(0.03f, 0.03f, 0.04f, 0.9f));
                    _lienzo.DrawString(fuente, posicionTexto, numeroTecla.ToString(),
                        HorizontalAlignment.Left, -1, 13, new Color(0.88f, 0.85f, 0.62f, 1f));
                }
            }
            // Border priority is chosen piece first, then broken, then equipped. Any other slot
            // gets no border.
            Color? filo = elemento.Linea.PiezaId != 0 && elemento.Linea.PiezaId == _conexion.PiezaElegida
                ? FiloElegida
                : VistaBolsa.Rota(l) ? FiloRota
                : l.Equipados > 0 ? FiloPuesta : null;
            if (filo is Color borde)
            {
                _lienzo.DrawRect(r.Grow(-1f), borde, false, 2f);
            }
            RegistrarZonaBolsa(r, elemento);

            if (r.HasPoint(mouse))
            {
                enFoco = elemento;
            }
        }
        // At least one row is always counted, so the summary sits just under the last shown row
        // even when the bag is empty. It is placed 18 px below that row to leave room for the
        // baseline.
        int filasMostradas = Math.Clamp(filasTotales - _primeraFilaBolsa, 1, filasVisibles);
        float zonaBolsaBottom = Math.Min(listaBolsaBottom, listaBolsaTop + filasMostradas * (ladoCasilla + 6)) + 18;
        // A hovered slot takes precedence over the chosen piece for the summary.
        var destacado = enFoco ?? apuntado;
        if (destacado is not null)
        {
            var linea = destacado.Linea;
            string resumenBolsa =
                $"{Etiqueta(linea.ObjetoId, linea.Mejora)} ×{linea.Cantidad}"
                + (linea.Equipados > 0 ? Tr("equipo.estado.puesto") : "")
                + (VistaBolsa.Vinculada(linea) ? " ⚯" : "");
            var lineasBolsa = PartirTextoPorAncho.Partir(resumenBolsa, anchoAyuda,
                t => fuente.GetStringSize(t, HorizontalAlignment.Left, -1, cuerpoAyuda).X, 1);
            // Only the first wrapped line is drawn. The full string is used if wrapping returned
            // nothing.
            _lienzo.DrawString(fuente, new Vector2(x, zonaBolsaBottom), lineasBolsa.Count > 0 ? lineasBolsa[0] : resumenBolsa,
                HorizontalAlignment.Left, anchoAyuda, cuerpoAyuda + 1,
                VistaBolsa.Rota(linea) ? new Color(0.85f, 0.55f, 0.5f, 1f) : new Color(0.85f, 0.88f, 0.92f, 1f));
            if (VistaBolsa.SeLleva(linea))
            {
                // Trim removes the double space when stats or wear are empty.
                string segundaLineaBolsa = (Resumen(linea.Estadisticas) + "  " + Desgaste(linea.Durabilidad, linea.DurabilidadMaxima)).Trim();
                var seleccion = PartirTextoPorAncho.Partir(segundaLineaBolsa, anchoAyuda,
                    t => fuente.GetStringSize(t, HorizontalAlignment.Left, -1, cuerpoAyuda - 1).X, 1);
                _lienzo.DrawString(fuente, new Vector2(x, zonaBolsaBottom + 17), seleccion.Count > 0 ? seleccion[0] : segundaLineaBolsa,
                    HorizontalAlignment.Left, anchoAyuda, cuerpoAyuda, new Color(0.65f, 0.72f, 0.78f, 1f));
            }
        }
        else if (zona.Count == 0)
        {
            _lienzo.DrawString(fuente, new Vector2(x, listaBolsaTop + 16), Tr("contenedor.estado.vacio"),
                HorizontalAlignment.Left, anchoAyuda, cuerpoAyuda, new Color(0.48f, 0.51f, 0.56f, 1f));
        }
        // The scroll bar only appears when there are more rows than fit.
        if (filasTotales > filasVisibles)
        {
            var barraBolsa = new Rect2(panel.End.X - 7, listaBolsaTop, 3, Math.Max(1, filasVisibles * (ladoCasilla + 6) - 6));
            // Thumb height is proportional to the visible share of rows, with a minimum of 10 px.
            float alturaDesplazador = Math.Max(10, barraBolsa.Size.Y * filasVisibles / filasTotales);
            float recorrido = barraBolsa.Size.Y - alturaDesplazador;
            // The thumb moves along the free track in proportion to the first row over the last
            // possible first row. For example, with 10 rows, 4 visible and the first row at 3, it
            // sits 3/6 of the way down. Max(1, …) guards against dividing by zero.
            float posicionDesplazador = barraBolsa.Position.Y + recorrido * _primeraFilaBolsa / Math.Max(1, filasTotales - filasVisibles);
            _lienzo.DrawRect(barraBolsa, new Color(0.12f, 0.13f, 0.16f, 1f), true, -1f);
            _lienzo.DrawRect(new Rect2(barraBolsa.Position.X, posicionDesplazador, barraBolsa.Size.X, alturaDesplazador),
                new Color(0.62f, 0.52f, 0.3f, 1f), true, -1f);
        }

        // Action zones are cleared every frame, so the buttons stop responding as soon as no piece
        // is chosen.
        _zonasAccion.Clear();
        // Las acciones del oficio para la pieza elegida.
        if (_conexion.PiezaElegida != 0)
        {
            // Each button pairs a protocol message type with its label, and the type is what gets
            // stored in the hit zone.
            var acciones = new (TipoMensaje, string)[]
            {
                (TipoMensaje.Reparar, Tr("equipo.accion.reparar")),
                (TipoMensaje.Mejorar, Tr("equipo.accion.mejorar")),
                (TipoMensaje.Restaurar, Tr("equipo.accion.restaurar"))
            };
            float anchoBoton = (panel.Size.X - 30) / 3;
            int altoBoton = 26;
            // The buttons sit at the top of the 36 px reserved inside altoAyuda.
            float yBoton = panel.Position.Y + panel.Size.Y - altoAyuda + 4;
            for (int i = 0; i < acciones.Length; i++)
            {
                var boton = new Rect2(x + i * (anchoBoton + 3), yBoton, anchoBoton, altoBoton);
                _lienzo.DrawRect(boton, new Color(0.15f, 0.17f, 0.21f, 1f), true, -1f);
                _lienzo.DrawRect(boton, new Color(0.55f, 0.52f, 0.38f, 1f), false, 1f);
                _lienzo.DrawString(fuente, new Vector2(boton.Position.X + 8, boton.Position.Y + 18), acciones[i].Item2,
                    HorizontalAlignment.Left, -1, 13, new Color(0.88f, 0.85f, 0.62f, 1f));
                _zonasAccion.Add((boton, acciones[i].Item1));
            }
        }
        // Help lines are bottom-aligned. The last line lands 10 px above the panel's bottom, and
        // each earlier line is 16 px higher.
        float baseAyuda = panel.Position.Y + panel.Size.Y - 10 - 16 * (ayuda.Count + ayudaTeclas.Count - 1);
        foreach (var frag in ayuda)
        {
            _lienzo.DrawString(fuente, new Vector2(x, baseAyuda), frag,
                HorizontalAlignment.Left, anchoAyuda, cuerpoAyuda - 1,
                _conexion.PiezaElegida == 0 ? new Color(0.5f, 0.54f, 0.6f, 1f) : new Color(0.85f, 0.8f, 0.55f, 1f));
            baseAyuda += 16;
        }
        foreach (var frag in ayudaTeclas)
        {
            _lienzo.DrawString(fuente, new Vector2(x, baseAyuda), frag,
                HorizontalAlignment.Left, anchoAyuda, cuerpoAyuda - 1, new Color(0.5f, 0.54f, 0.6f, 1f));
        }
    }

    /// <summary>
    /// Layout boxes for the doll and the inventory come from DisposicionTactil.MedirBolsa, sized
    /// from the canvas. The list scrolls by pixels in _desplazamientoBolsaTactil, in steps of
    /// PasoFilaBolsaTactil per entry.
    /// </summary>
    internal void DibujarBolsaTactil()
    {
        static Rect2 Rect(CajaTactil caja) => new(caja.X, caja.Y, caja.Ancho, caja.Alto);
        var lienzo = RectLienzo.Size;
        var plano = DisposicionTactil.MedirBolsa(new TamanoTactil(lienzo.X, lienzo.Y));
        var panel = RectPanelBolsa();
        var equipo = Rect(plano.Equipo);
        var inventario = Rect(plano.Inventario);
        var fuente = ThemeDB.FallbackFont;

        // La superficie grande es un panel; dentro aparecen el muñeco y la bolsa
        // sin fondos transparentes ni lecturas superpuestas.
        _lienzo.DrawRect(panel, new Color(0.035f, 0.04f, 0.05f, 0.97f), true, -1f);
        _lienzo.DrawRect(panel, new Color(0.48f, 0.39f, 0.24f, 1f), false, 1f);
        // Both zone lists are cleared here because the touch path returns without going through
        // the desktop clearing.
        _zonasBolsa.Clear();
        _zonasAccion.Clear();
        DibujarMunecoTactil(equipo);

        var barra = new Rect2(inventario.Position, new Vector2(inventario.Size.X, 8));
        _lienzo.DrawRect(barra, new Color(0.13f, 0.14f, 0.17f, 1f), true, -1f);
        float fraccion = _conexion.Capacidad > 0
            ? Math.Clamp((float)_conexion.Peso / _conexion.Capacidad, 0, 1) : 0;
        _lienzo.DrawRect(new Rect2(barra.Position, new Vector2(barra.Size.X * fraccion, barra.Size.Y)),
            _conexion.Sobrecargado ? new Color(0.9f, 0.45f, 0.3f, 1f) : new Color(0.4f, 0.65f, 0.85f, 1f),
            true, -1f);
        string pesoTactil = string.Format(Tr("equipo.formato.peso"), _conexion.Peso / 10.0, _conexion.Capacidad / 10.0);
        _lienzo.DrawString(fuente, inventario.Position + new Vector2(0, 24), pesoTactil,
            HorizontalAlignment.Left, inventario.Size.X, 12,
            _conexion.Sobrecargado ? new Color(0.95f, 0.6f, 0.45f, 1f) : new Color(0.65f, 0.7f, 0.76f, 1f));
        _lienzo.DrawString(fuente, inventario.Position + new Vector2(0, 46), Tr("equipo.titulo.bolsa"),
            HorizontalAlignment.Left, inventario.Size.X, 14, new Color(0.79f, 0.74f, 0.58f, 1f));

        var zona = FilasBolsa();
        // The list starts 88 px below the box top when the box is 200 px or shorter, and 66 px
        // below otherwise.
        float y = inventario.Position.Y + (inventario.Size.Y <= 200f ? 88f : 66f);
        float inferior = inventario.End.Y - 34;
        float desplazamientoMaximo = MaximoDesplazamientoBolsaTactil(inventario, zona.Count);
        // The pixel offset is clamped against the maximum computed for the current entry count, so
        // a shrinking bag pulls the list back into range.
        _desplazamientoBolsaTactil = Math.Clamp(_desplazamientoBolsaTactil, 0f, desplazamientoMaximo);
        float yFila = y - _desplazamientoBolsaTactil;
        // Starts at 1 like the desktop counter, so each carried item gets the same key on both
        // layouts.
        int lineasConsumo = 1;
        foreach (var elemento in zona)
        {
            var l = elemento.Linea;
            // Rows scrolled above the top are skipped whole, but carried ones still advance the
            // key counter.
            if (yFila < y)
            {
                yFila += PasoFilaBolsaTactil;
                if (VistaBolsa.SeLleva(l))
                {
                    lineasConsumo++;
                }
                continue;
            }
            // Drawing stops once a row would fall within 4 px of the bottom limit.
            if (yFila > inferior - 4)
            {
                break;
            }
            string texto = $"{Etiqueta(l.ObjetoId, l.Mejora)} ×{l.Cantidad}";
            if (l.Equipados > 0)
            {
                texto += Tr("equipo.estado.puesto");
            }
            if (VistaBolsa.Vinculada(l))
            {
                texto += " ⚯";
            }
            if (VistaBolsa.SeLleva(l))
            {
                // Carried items also get their key tag, stat summary and wear on the same line.
                texto = $"{RotuloTecla(lineasConsumo)}{texto}  {Resumen(l.Estadisticas)}  "
                    + Desgaste(l.Durabilidad, l.DurabilidadMaxima);
            }
            var color = VistaBolsa.Rota(l) ? new Color(0.62f, 0.45f, 0.42f, 1f)
                : l.Equipados > 0 ? new Color(0.85f, 0.9f, 0.7f, 1f) : new Color(0.72f, 0.76f, 0.8f, 1f);
            _lienzo.DrawString(fuente, new Vector2(inventario.Position.X, yFila), texto,
                HorizontalAlignment.Left, inventario.Size.X, 12, color);
            // The hit zone starts 14 px above the text baseline and is one row step tall.
            RegistrarZonaBolsa(new Rect2(inventario.Position.X, yFila - 14, inventario.Size.X, PasoFilaBolsaTactil), elemento);
            if (VistaBolsa.SeLleva(l))
            {
                lineasConsumo++;
            }
            yFila += PasoFilaBolsaTactil;
        }
        if (desplazamientoMaximo > 0)
        {
            var barraBolsa = new Rect2(inventario.End.X - 5, y, 3, Math.Max(1, inferior - y));
            float alturaBarraBolsa = Math.Max(1, inferior - y);
            // Thumb height is the visible height over the total list height (entries times row
            // step), with a minimum of 10 px.
            float alturaDesplazador = Math.Max(10f, barraBolsa.Size.Y * alturaBarraBolsa / (zona.Count * PasoFilaBolsaTactil));
            float recorrido = Math.Max(0, barraBolsa.Size.Y - alturaDesplazador);
            // Thumb position is the free track scaled by how far the list is scrolled relative to
            // the maximum scroll.
            float posicion = barraBolsa.Position.Y + recorrido * (_desplazamientoBolsaTactil / desplazamientoMaximo);
            _lienzo.DrawRect(barraBolsa, new Color(0.12f, 0.13f, 0.16f, 1f), true, -1f);
            _lienzo.DrawRect(new Rect2(barraBolsa.Position.X, posicion, barraBolsa.Size.X, alturaDesplazador),
                new Color(0.62f, 0.52f, 0.3f, 1f), true, -1f);
        }
        if (FilasBolsa().Count == 0)
        {
            // With no entries the loop never runs, so the message is drawn where the first row
            // would go.
            _lienzo.DrawString(fuente, new Vector2(inventario.Position.X, yFila), Tr("contenedor.estado.vacio"),
                HorizontalAlignment.Left, inventario.Size.X, 12, new Color(0.48f, 0.51f, 0.56f, 1f));
        }

        // With a chosen piece, the bottom of the inventory box holds the three action buttons.
        // Otherwise it holds a one-line touch hint.
        if (_conexion.PiezaElegida != 0)
        {
            var acciones = new (TipoMensaje Tipo, string Rotulo)[]
            {
                (TipoMensaje.Reparar, Tr("equipo.accion.reparar")),
                (TipoMensaje.Mejorar, Tr("equipo.accion.mejorar")),
                (TipoMensaje.Restaurar, Tr("equipo.accion.restaurar"))
            };
            float ancho = (inventario.Size.X - 6) / 3;
            for (int i = 0; i < acciones.Length; i++)
            {
                var boton = new Rect2(inventario.Position.X + i * (ancho + 3), inventario.End.Y - 26, ancho, 24);
                _lienzo.DrawRect(boton, new Color(0.15f, 0.17f, 0.21f, 1f), true, -1f);
                _lienzo.DrawRect(boton, new Color(0.55f, 0.52f, 0.38f, 1f), false, 1f);
                _lienzo.DrawString(fuente, boton.Position + new Vector2(6, 17), acciones[i].Rotulo,
                    HorizontalAlignment.Left, boton.Size.X - 12, 11, new Color(0.88f, 0.85f, 0.62f, 1f));
                _zonasAccion.Add((boton, acciones[i].Tipo));
            }
        }
        else
        {
            _lienzo.DrawString(fuente, new Vector2(inventario.Position.X, inventario.End.Y - 5),
                Tr("equipo.ayuda.bolsa_tactil"), HorizontalAlignment.Left, inventario.Size.X, 11,
                new Color(0.5f, 0.54f, 0.6f, 1f));
        }
    }

    /// <summary>
    /// The name is looked up through the translation key built from the object id, and a positive
    /// upgrade adds a suffix: level 3 shows "Name +3".
    /// </summary>
    private string Etiqueta(string objetoId, int mejora)
    {
        string nombre = Tr("objeto." + objetoId + ".nombre");
        return mejora > 0 ? $"{nombre} +{mejora}" : nombre;
    }

    /// <summary>
    /// Gives "[n] " when the position maps to a key, and an empty string otherwise.
    /// </summary>
    private static string RotuloTecla(int posicion) =>
        MelviVia.Reglas.Controles.AtajosNumericos.TeclaDePieza(posicion) is int numeroTecla
            ? $"[{numeroTecla}] " : "";

    /// <summary>Cuánto le queda a la prenda, en tanto por ciento; rota, el
    /// letrero de rota. Una prenda sin máximo de desgaste no dice nada.</summary>
    private string Desgaste(int durabilidad, int maxima)
    {
        // With no maximum there is nothing to report, so an empty string is returned.
        if (maxima <= 0)
        {
            return "";
        }
        // Zero or less shows the broken label. Otherwise the fraction is scaled by 100 and
        // truncated, so 0.749 shows 74%.
        return durabilidad <= 0
            ? Tr("equipo.estado.rota")
            : $"· {(int)(ReglasDurabilidad.Fraccion(durabilidad, maxima) * 100d)}%";
    }

    /// <summary>
    /// Tries font sizes from maximo downwards and returns the first that fits the width. If none
    /// above minimo fits, minimo is returned without being measured.
    /// </summary>
    private static int CuerpoQueCabe(Font fuente, string texto, float ancho, int maximo = 13, int minimo = 9)
    {
        for (int cuerpo = maximo; cuerpo > minimo; cuerpo--)
        {
            if (fuente.GetStringSize(texto, HorizontalAlignment.Left, -1, cuerpo).X <= ancho)
            {
                return cuerpo;
            }
        }
        return minimo;
    }

    /// <summary>
    /// Only stats above zero are listed, joined by single spaces. An item with none yields an empty
    /// string.
    /// </summary>
    private string Resumen(AtributosEquipo a)
    {
        var trozos = new List<string>();
        if (a.Dano > 0)
        {
            trozos.Add(string.Format(Tr("equipo.estadistica.dano"), a.Dano));
        }

        if (a.Armadura > 0)
        {
            trozos.Add(string.Format(Tr("equipo.estadistica.armadura"), a.Armadura));
        }

        if (a.Vida > 0)
        {
            trozos.Add(string.Format(Tr("equipo.estadistica.vida"), a.Vida));
        }

        if (a.Recurso > 0)
        {
            trozos.Add(string.Format(Tr("equipo.estadistica.recurso"), a.Recurso));
        }

        return trozos.Count == 0 ? "" : string.Join(" ", trozos);
    }

}
