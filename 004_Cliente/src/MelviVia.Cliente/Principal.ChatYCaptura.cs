/*
 * Draws several world-overlay elements of the client: the recent-loot notice, chat bubbles over
 * actors, and the chat, either the full panel or the fading recent lines above the hotbar. Also
 * holds the knockback and motion-sampling helpers used when placing actors. For visual fixture
 * captures it arms FramePostDraw and window-close handlers, waits for the fixture actors to be
 * painted, prints one JSON metadata line per view (actor ROIs plus a HUD mask), and moves to the
 * next view when an advance file appears. The handler flags keep every event subscription single
 * and let teardown run more than once.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelviVia.Cliente.Arranque;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Cliente.Visual;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente;

public partial class Principal : Control
{
    /// <summary>El botín recibido hace poco: un título y una línea por objeto, que se desvanece
    /// al acercarse el momento en que desaparece.</summary>
    private void DibujarBotin(ulong ahoraMs)
    {
        // With no recent loot nothing is drawn.
        if (_conexion.BotinReciente.Count == 0)
            return;
        var font = ThemeDB.FallbackFont;
        // En el móvil el aviso queda abajo a la derecha del lienzo. Escritorio: sobre la hotbar,
        // al borde derecho del mundo y a la izquierda de los accesos del panel.
        float techo = RectLienzo.Size.Y;
        float derecha = RectLienzo.Size.X;
        // On desktop the notice ends at the world's right edge above the hotbar; when the
        // panel-access buttons are visible and start above that ceiling, the right edge moves to
        // 10 px left of them.
        if (!EsTactil)
        {
            var diseno = Activa();
            derecha = diseno.Mundo.End.X;
            techo = diseno.Hotbar.Position.Y;
            if (_botonesPanelHud is { Visible: true })
            {
                var medidas = DisposicionHud.Medir(RectLienzo.Size);
                var pBotones = medidas.AccesosPanel.Size.X > 0 ? medidas.AccesosPanel : new Rect2();
                if (pBotones != new Rect2() && pBotones.Position.Y < techo)
                    derecha = Math.Min(derecha, pBotones.Position.X - 10f);
            }
        }
        var respaldo = new Color(0.03f, 0.03f, 0.04f, 0.85f);
        // The title sits one 20 px row above the list. With 3 entries and techo 600 the title is
        // at y 520 and the lines at 540, 560 and 580, so the last entry is the lowest.
        var tituloPos = new Vector2(derecha - 260f, techo - 20f - _conexion.BotinReciente.Count * 20);
        _lienzo.DrawStringOutline(font, tituloPos,
            Tr("encuentro.botin.recibido"), HorizontalAlignment.Left, -1, 14, 3, respaldo);
        _lienzo.DrawString(font, tituloPos,
            Tr("encuentro.botin.recibido"), HorizontalAlignment.Left, -1, 14, new Color(0.75f, 0.8f, 0.85f));
        for (int i = 0; i < _conexion.BotinReciente.Count; i++)
        {
            var botin = _conexion.BotinReciente[i];
            // Fully opaque until 3000 ms remain, then linear down to 0. For example, 1500 ms left
            // gives 1500/6000*2 = 0.5, and a past deadline gives 0.
            float alfa = botin.DesapareceEnMs <= ahoraMs
                ? 0f
                : MathF.Min(1f, (float)(botin.DesapareceEnMs - ahoraMs) / 6000f * 2f);
            var pos = new Vector2(derecha - 250f, techo - 20f - (_conexion.BotinReciente.Count - 1 - i) * 20);
            _lienzo.DrawStringOutline(font, pos,
                botin.Texto, HorizontalAlignment.Left, -1, 15, 3, new Color(respaldo.R, respaldo.G, respaldo.B, respaldo.A * alfa));
            _lienzo.DrawString(font, pos,
                botin.Texto, HorizontalAlignment.Left, -1, 15, new Color(0.95f, 0.9f, 0.6f, alfa));
        }
    }

    /// <summary>El empuje de una víctima golpeada: su magnitud la da la política del destello
    /// según el tiempo desde el daño, y su dirección va del golpeador hacia la víctima.</summary>
    private static Vector2 Retroceso(Posicion victima, Posicion desde, ulong danoMs, ulong ahoraMs)
    {
        float retroceso = PoliticaDestelloGolpe.Retroceso(ahoraMs, danoMs);
        if (retroceso <= 0f)
            return Vector2.Zero;
        // Only the signs of the offsets are used, so the direction is one of eight. Normalizing
        // gives diagonals the same magnitude, and the same tile yields no push.
        var dir = new Vector2(Math.Sign(victima.X - desde.X), Math.Sign(victima.Y - desde.Y));
        return dir == Vector2.Zero ? Vector2.Zero : dir.Normalized() * retroceso;
    }

    /// <summary>La posición visual de un actor dentro de su tramo de movimiento en el instante
    /// dado.</summary>
    private static Vector2 Deslizada(TramoMovimientoVisual movimiento, ulong ahoraMs)
    {
        var p = movimiento.En(ahoraMs);
        return new Vector2(p.X, p.Y);
    }

    /// <summary>
    /// Turns a screen rectangle into an integer pixel ROI for an actor. Returns null for a
    /// non-positive client size or for a rectangle that is non-finite or has no size.
    /// </summary>
    internal static RoiCapturaActor? RoiActorCaptura(long id, Rect2 destino, Vector2I cliente)
    {
        if (cliente.X <= 0 || cliente.Y <= 0 ||
            !float.IsFinite(destino.Position.X) || !float.IsFinite(destino.Position.Y) ||
            !float.IsFinite(destino.Size.X) || !float.IsFinite(destino.Size.Y) ||
            destino.Size.X <= 0 || destino.Size.Y <= 0)
        {
            return null;
        }
        var final = destino.End;
        // Recorta al píxel del cuadro: una ROI que sale de la ventana queda en sus bordes.
        int x0 = Math.Clamp((int)MathF.Floor(destino.Position.X), 0, cliente.X);
        int y0 = Math.Clamp((int)MathF.Floor(destino.Position.Y), 0, cliente.Y);
        int x1 = Math.Clamp((int)MathF.Ceiling(final.X), 0, cliente.X);
        int y1 = Math.Clamp((int)MathF.Ceiling(final.Y), 0, cliente.Y);
        // After clamping, an empty ROI is null. For example, X from -3.5 to 10.2 in a client 100
        // px wide gives x0 0 and x1 11.
        return x0 >= x1 || y0 >= y1 ? null : new RoiCapturaActor(id, x0, y0, x1, y1);
    }

    /// <summary>
    /// Reduces the opaque HUD pieces to three limits, written as x_lt, x_gte and y_gte. For
    /// example, with a client 1672 wide, a piece at X 0–200 gives maloEnX 200, one at 1500–1672
    /// gives buenoEnX 1500, and one crossing the centre at Y 850 gives maloEnY 850.
    /// </summary>
    internal static (int MaloEnX, int BuenoEnX, int MaloEnY) MascaraHudCaptura(
        IReadOnlyList<Rect2> hudOpaco, Vector2I cliente)
    {
        // Una pieza que cruza el eje central debe estar en la mitad de abajo y fija el suelo;
        // las demás recortan el mundo por la izquierda o por la derecha.
        float eje = cliente.X / 2f;
        int maloEnX = 0;
        int buenoEnX = cliente.X;
        int maloEnY = cliente.Y;
        foreach (var pieza in hudOpaco)
        {
            // Pieces with no area do not restrict anything.
            if (!pieza.HasArea())
                continue;
            if (pieza.Position.X < eje && pieza.End.X > eje)
            {
                if (pieza.Position.Y < cliente.Y / 2f)
                    throw new InvalidOperationException(
                        $"Una pieza del HUD cruza el eje del mundo por arriba: {pieza}.");
                maloEnY = Math.Min(maloEnY, (int)MathF.Floor(pieza.Position.Y));
            }
            else if (pieza.End.X <= eje)
            {
                maloEnX = Math.Max(maloEnX, (int)MathF.Ceiling(pieza.End.X));
            }
            else
            {
                buenoEnX = Math.Min(buenoEnX, (int)MathF.Floor(pieza.Position.X));
            }
        }
        // If the left and right limits meet or the floor reaches the top, no world band is left to
        // compare and an exception is thrown.
        return maloEnX >= buenoEnX || maloEnY <= 0
            ? throw new InvalidOperationException($"El HUD no deja banda de mundo que comparar.")
            : (maloEnX, buenoEnX, maloEnY);
    }

    /// <summary>
    /// Builds the JSON metadata for a capture. The player's ROI goes first, then the other actors
    /// in ascending id, and each one must belong to the profile's entities. Any missing, foreign or
    /// out-of-bounds ROI, a wrong client size or a missing profile throws an exception.
    /// </summary>
    internal static string MetadataCapturaFixture(
        string fixtureId,
        IReadOnlyDictionary<long, RoiCapturaActor> rois,
        Vector2I cliente,
        bool auditoriaHud = false,
        PerfilCapturaFixture perfil = null)
    {
        RoiCapturaActor Exigir(IReadOnlyDictionary<long, RoiCapturaActor> fuente, long id,
            Vector2I limite)
        {
            // An ROI is rejected when it is missing, carries another id, is empty, or reaches
            // outside the client size.
            if (!fuente.TryGetValue(id, out var roi) || roi.Id != id) throw new InvalidOperationException(
                $"ROI de actor {id} invalido.");
            if (roi.X0 < 0 || roi.X0 >= roi.X1 || roi.X1 > limite.X || roi.Y0 < 0 ||
                roi.Y0 >= roi.Y1 || roi.Y1 > limite.Y) throw new InvalidOperationException(
                    $"ROI de actor {id} invalido.");
            return roi;
        }
        // Invariant culture keeps the numbers independent of the device's culture settings.
        static string Json(RoiCapturaActor roi) => string.Create(CultureInfo.InvariantCulture,
            $"{{\"id\":{roi.Id},\"x0\":{roi.X0},\"y0\":{roi.Y0},\"x1\":{roi.X1},\"y1\":{roi.Y1}}}");

        // Outside audit mode only exactly 1672x941 is accepted; in audit mode any size from
        // 1024–3840 by 576–2160 is.
        if (!auditoriaHud && cliente != new Vector2I(1672, 941))
        {
            throw new InvalidOperationException("La metadata requiere el cliente 1672x941 exacto.");
        }
        if (auditoriaHud &&
            (cliente.X < 1024 ||
             cliente.X > 3840 ||
             cliente.Y < 576 ||
             cliente.Y > 2160))
        {
            throw new InvalidOperationException(
                "La metadata de auditoria recibio un cliente fuera de rango.");
        }
        if (perfil == null) throw new InvalidOperationException("El fixture '" + fixtureId + "' no tiene perfil de metadata de captura.");
        var actores = new List<string> { Json(Exigir(rois, perfil.JugadorId, cliente)) };
        // The player is skipped because it is already first, and the ordering keeps the output
        // stable between runs.
        foreach (long id in rois.Keys.Where(id => id != perfil.JugadorId).Order())
        {
            if (!perfil.Entidades.Contains(id))
            {
                throw new InvalidOperationException(
                    $"El actor {id} no pertenece al fixture '{fixtureId}'.");
            }
            actores.Add(Json(Exigir(rois, id, cliente)));
        }
        var (malo, bueno, suelo) = MascaraHudCaptura(perfil.HudOpaco, cliente);
        return $"{{\"version\":1,\"width\":{cliente.X},\"height\":{cliente.Y}," +
            $"\"hud_mask\":{{\"x_lt\":{malo},\"x_gte\":{bueno},\"y_gte\":{suelo}}}," +
            $"\"actor_rois\":[{string.Join(',', actores)}]}}";
    }

    /// <summary>
    /// Returns null without a fixture and throws without the maqueta desktop HUD. The opaque pieces
    /// are those covering the world, plus the backpack frame while it is open.
    /// </summary>
    private PerfilCapturaFixture PerfilCapturaDeLaFixture()
    {
        FixtureVisual fixture = _fixtureVisual;
        if (fixture == null) return null;
        var hud = Activa().Maqueta ?? throw new InvalidOperationException(
            "La captura de una fixture exige el HUD de escritorio de la maqueta.");
        List<Rect2> piezas = [.. hud.TapanElMundo];
        if (_mochilaAbierta) piezas.Add(hud.Mochila.Marco);
        return new PerfilCapturaFixture(
            fixture.Jugador.Id,
            fixture.Entidades.Select(entidad => entidad.Id).ToHashSet(),
            piezas);
    }

    private bool ActoresDeCapturaPintados()
    {
        FixtureVisual fixture = _fixtureVisual;
        // The actors count as painted once the player's ROI has been recorded.
        return fixture != null && _roisCapturaFixture.ContainsKey(fixture.Jugador.Id);
    }

    private void ArmarCapturaFixture()
    {
        // The flag makes arming happen only once per capture request.
        if (!_solicitudFixture.Captura || _framePostDrawCapturaConectado)
            return;
        // With auto-quit off, closing the window goes through AlCerrarCapturaFixture, which
        // unsubscribes before quitting.
        GetTree().AutoAcceptQuit = false;
        GetWindow().CloseRequested += AlCerrarCapturaFixture;
        _cierreCapturaConectado = true;
        RenderingServer.FramePostDraw += AlFramePostDrawCaptura;
        _framePostDrawCapturaConectado = true;
    }

    /// <summary>
    /// Waits for the file "{avance}.{n}" for the next view. When it exists, moves the fixture to
    /// that view's coordinates and resets the post-draw counter. It marks the current draw
    /// generation as handled, so metadata is printed only after a new generation is drawn.
    /// </summary>
    private void AvanzarVistaCaptura()
    {
        if (!_esperandoAvanceCaptura || _solicitudFixture.Vistas is not { } vistas ||
            _solicitudFixture.AvanceCaptura is not { } avance)
        {
            return;
        }
        int siguiente = _vistaCaptura + 1;
        // With no file yet, it returns and keeps waiting.
        if (!System.IO.File.Exists($"{avance}.{siguiente}"))
            return;
        _esperandoAvanceCaptura = false;
        _vistaCaptura = siguiente;
        _conexion.ReubicarFixture(vistas[siguiente].X, vistas[siguiente].Y);
        _postDrawCaptura = 0;
        _generacionPostDrawCaptura = _generacionDibujoCaptura;
        RenderingServer.FramePostDraw += AlFramePostDrawCaptura;
        _framePostDrawCapturaConectado = true;
    }

    /// <summary>Al segundo fotograma dibujado de una generación de dibujo nueva (el primero ya está en pantalla) con los actores de la fixture
    /// pintados, imprime la metadata de la captura y deja la vista a la espera del siguiente avance.</summary>
    private void AlFramePostDrawCaptura()
    {
        // Skips frames of an already handled generation or without painted actors, and counts
        // post-draws until the second one.
        if (_generacionDibujoCaptura == _generacionPostDrawCaptura || !ActoresDeCapturaPintados() || ++_postDrawCaptura < 2)
            return;
        _generacionPostDrawCaptura = _generacionDibujoCaptura;
        // Unsubscribing here means each view prints its metadata only once.
        DesconectarFramePostDrawCaptura();
        try
        {
            var cliente = new Vector2I((int)TamanoLienzo.X, (int)TamanoLienzo.Y);
            GD.Print($"captura_fixture_metadata vista={_vistaCaptura} " + MetadataCapturaFixture(
                _fixtureVisualId ?? "", _roisCapturaFixture, cliente,
                _solicitudFixture.ResolucionAuditoriaHud is not null, PerfilCapturaDeLaFixture()));
            // The wait for the next advance starts only after a successful print.
            _esperandoAvanceCaptura = true;
        }
        catch (Exception excepcion)
        {
            GD.PushError($"Captura de la fixture '{_fixtureVisualId}' invalida: {excepcion.Message}");
            // Any invalid metadata reports the error and ends with exit code 1.
            GetTree().Quit(1);
        }
    }

    private void AlCerrarCapturaFixture()
    {
        if (!_solicitudFixture.Captura)
            return;
        DesconectarEventosCaptura();
        // Clearing Captura makes a repeated close request return early instead of quitting twice.
        _solicitudFixture = _solicitudFixture with { Captura = false };
        GetTree().Quit();
    }

    public override void _ExitTree()
    {
        _animacionMinotauroFixture?.Dispose();
        DesconectarEventosCaptura();
    }

    private void DesconectarEventosCaptura()
    {
        DesconectarFramePostDrawCaptura();
        // The connection flags make unsubscribing safe to repeat from both close and _ExitTree.
        if (!_cierreCapturaConectado)
            return;
        GetWindow().CloseRequested -= AlCerrarCapturaFixture;
        _cierreCapturaConectado = false;
    }

    private void DesconectarFramePostDrawCaptura()
    {
        if (!_framePostDrawCapturaConectado)
            return;
        RenderingServer.FramePostDraw -= AlFramePostDrawCaptura;
        _framePostDrawCapturaConectado = false;
    }

    /// <summary>
    /// Proximity, like any channel not listed, including Sistema, uses the proximity colour.
    /// </summary>
    private static Color ColorDe(CanalChat canal) => canal switch
    {
        CanalChat.General => ColorGeneral,
        CanalChat.Comercio => ColorComercio,
        CanalChat.Grupo => ColorGrupo,
        CanalChat.Privado => ColorPrivado,
        _ => ColorProximidad
    };

    private static string ClaveDe(CanalChat canal) => canal switch
    {
        CanalChat.General => "chat.canal.general",
        CanalChat.Comercio => "chat.canal.comercio",
        CanalChat.Grupo => "chat.canal.grupo",
        CanalChat.Privado => "chat.canal.privado",
        CanalChat.Sistema => "chat.canal.sistema",
        _ => "chat.canal.proximidad"
    };

    // ----- Burbujas, chat -----

    private void DibujarBurbujas(EstadoFotogramaMundo estado, Vector2 origen)
    {
        var fuente = ThemeDB.FallbackFont;
        ulong ahora = estado.AhoraMs;
        foreach (var burbuja in estado.Burbujas)
        {
            var actor = estado.ActorDe(burbuja.Id);
            if (actor == null) continue;
            // La burbuja se coloca sobre la casilla del actor (96 px) y se pasa a pantalla.
            var lineas = PartirTextoPorAncho.Partir(burbuja.Texto, 300,
                s => fuente.GetStringSize(s, HorizontalAlignment.Left, -1, 13).X,
                3);
            // Text is split into at most 3 lines of 300 px; text that yields no lines has no
            // bubble.
            if (lineas.Count == 0)
                continue;
            // The box is the widest line plus 14 px of padding.
            float ancho = lineas.Max(l => fuente.GetStringSize(l, HorizontalAlignment.Left, -1, 13).X) + 14;
            // The anchor is the top centre of the actor's tile.
            var baseMundo = ALaPantalla(origen + new Vector2(actor.X * Casilla + Casilla / 2, actor.Y * Casilla));
            float alto = 22 + 16 * (lineas.Count - 1);
            // The box sits 8 px above the anchor and is 22 px tall for one line plus 16 per extra
            // line, so 3 lines give 54.
            var caja = new Rect2(baseMundo.X - ancho / 2, baseMundo.Y - 8 - alto, ancho, alto);
            // Lo que le queda de vida a la burbuja: se desvanece en sus últimos 900 ms.
            ulong vida = burbuja.HastaMs > ahora ? burbuja.HastaMs - ahora : 0;
            // For example, 450 ms left gives alpha 0.5, and an expired bubble gives 0.
            float alfa = MathF.Min(1f, vida / (float)900);
            _lienzo.DrawRect(caja, new Color(0.05f, 0.06f, 0.08f, 0.85f * alfa), true);
            _lienzo.DrawRect(caja, new Color(0.35f, 0.38f, 0.42f, alfa), false, 1f);
            for (int i = 0; i < lineas.Count; i++)
                _lienzo.DrawString(fuente, caja.Position + new Vector2(7, 16 + 16 * i),
                    lineas[i], HorizontalAlignment.Left, -1, 13,
                    new Color(0.92f, 0.94f, 0.96f, alfa));
        }
    }

    /// <summary>
    /// Clears the tap zones on every call and returns an input layer only when the full chat panel
    /// is drawn.
    /// </summary>
    private CapaEntrada? DibujarChat(long idPropio)
    {
        _zonaCanal = null;
        _zonaEscribir = null;
        _zonasJugador.Clear();
        // Nothing is drawn outside the world, or on touch while the bag is open.
        if (!_conexion.EnMundo || (EsTactil && _conexion.BolsaAbierta))
            return null;
        // On desktop with the chat closed only the fading recent lines are shown.
        if (!EsTactil && !_conexion.ChatAbierto)
        {
            DibujarChatReciente(idPropio);
            return null;
        }
        var fuente = ThemeDB.FallbackFont;
        // En móvil el chat va al pie de la pantalla; en escritorio, sobre la hotbar. En ambos,
        // a la izquierda tras el margen del HUD.
        float x = MargenIzq + 16;
        float abajo = Size.Y - (_conexion.ChatAbierto ? 64 : 20)
            - (EsTactil ? 0 : Size.Y - Activa().Hotbar.Position.Y - 6);
        // Canal activo presentado: en los privados lleva el nombre del destinatario.
        string canal = _conexion.CanalActivo == CanalChat.Privado && _conexion.DestinatarioPrivadoNombre.Length > 0
            ? string.Format(Tr("chat.formato.canal_privado"), _conexion.DestinatarioPrivadoNombre)
            : Tr(ClaveDe(_conexion.CanalActivo));
        float anchoCanal = fuente.GetStringSize(canal, HorizontalAlignment.Left, -1, 14).X + 16;
        _zonaCanal = new Rect2(x, abajo - 22, anchoCanal, 22);
        _lienzo.DrawRect(_zonaCanal.Value, new Color(0.10f, 0.12f, 0.15f, 0.90f), true);
        _lienzo.DrawRect(_zonaCanal.Value, ColorDe(_conexion.CanalActivo) with { A = 0.7f }, false, 1f);
        _lienzo.DrawString(fuente, _zonaCanal.Value.Position + new Vector2(8, 16),
            canal, HorizontalAlignment.Left, -1, 14, ColorDe(_conexion.CanalActivo));
        // This point is reached with the chat closed only on touch, which adds a write button next
        // to the channel label.
        if (!_conexion.ChatAbierto)
        {
            _zonaEscribir = new Rect2(x + 4 + anchoCanal, abajo - 22, 104, 22);
            _lienzo.DrawRect(_zonaEscribir.Value, new Color(0.10f, 0.12f, 0.15f, 0.90f), true);
            _lienzo.DrawString(fuente, _zonaEscribir.Value.Position + new Vector2(10, 16),
                Tr("cliente.chat.escribir"), HorizontalAlignment.Left, -1, 14, new Color(0.75f, 0.78f, 0.82f));
        }
        // Los últimos seis mensajes, del más nuevo hacia arriba.
        float y = abajo - 30;
        // The newest message is drawn lowest, and each older one goes 18 px higher.
        foreach (var oido in Enumerable.Reverse(_conexion.Oidos).Take(6))
        {
            string linea = LineaDeChat(oido, idPropio);
            // Cada línea se corta al ancho libre: el de la pantalla en móvil, hasta el final de
            // la hotbar en escritorio.
            float libre = EsTactil
                ? Size.X - x - 16
                : Math.Max(240, Activa().Hotbar.End.X - x);
            var partida = PartirTextoPorAncho.Partir(linea, libre,
                s => fuente.GetStringSize(s, HorizontalAlignment.Left, -1, 14).X, 1);
            // Each message is cut to a single line.
            if (partida.Count > 0)
                linea = partida[0];
            _lienzo.DrawString(fuente, new Vector2(x, y), linea,
                HorizontalAlignment.Left, -1, 14, ColorDe(oido.Canal));
            // La zona que ocupa la línea dibujada, atada a su remitente.
            float anchoLinea = fuente.GetStringSize(linea, HorizontalAlignment.Left, -1, 14).X;
            // The line's rectangle is linked to its sender id so a tap on it can be resolved to
            // that player.
            _zonasJugador.Add((new Rect2(x - 2, y - 14, anchoLinea + 6, 18), oido.Quien));
            y -= 18;
        }
        return new CapaEntrada(null, TocarChat, () => true, ControlDelChat);
    }

    /// <summary>Una línea del chat con su notación: la hora del dispositivo y el remitente, y un
    /// privado lleva también a quién se lo dices o te lo dice.</summary>
    private string LineaDeChat(MensajeChatVista oido, long idPropio)
    {
        // "t" is the short time pattern of the current culture.
        string hora = oido.Momento.ToLocalTime().ToString("t");
        if (oido.Canal != CanalChat.Privado)
            return string.Format(Tr("chat.formato.mensaje"), hora,
                Tr(ClaveDe(oido.Canal)), oido.Nombre, oido.Texto);
        // A sent private shows the recipient's name and a received one shows the sender's.
        return string.Format(
            Tr(oido.Quien == idPropio ? "chat.formato.privado_enviado" : "chat.formato.privado_recibido"),
            hora, oido.Quien == idPropio ? oido.DestinatarioNombre : oido.Nombre, oido.Texto);
    }

    /// <summary>Con el chat cerrado, los mensajes recientes se ven sobre la hotbar con su
    /// notación y se desvanecen al final de su vida.</summary>
    private void DibujarChatReciente(long idPropio)
    {
        ulong ahora = Time.GetTicksMsec();
        // Keeps messages with a receive time younger than VidaChatRecienteMs and takes the last
        // four, newest first.
        var recientes = _conexion.Oidos
            .Where(o => o.RecibidoMs > 0 && ahora - o.RecibidoMs < VidaChatRecienteMs)
            .TakeLast(4).Reverse().ToList();
        if (recientes.Count == 0)
            return;
        var fuente = ThemeDB.FallbackFont;
        float x = MargenIzq + 16;
        float y = Activa().Hotbar.Position.Y - 16;
        // En el HUD de la maqueta, si hay un aviso en la banda, los mensajes quedan por encima
        // de su caja.
        if (HudDeMaqueta &&
            _conexion.AvisoEnBanda(ahora) is { } aviso &&
            HudMaqueta.CajaAvisoAccion(fuente, DisposicionMarea(), aviso.Item1, null, -1) is { } cajaAviso)
        {
            // The first line moves up to 8 px above the notice box when that is higher than the
            // hotbar position.
            y = Math.Min(y, cajaAviso.Item1.Position.Y - 8);
        }
        float libre = Math.Max(240, Activa().Hotbar.End.X - x);
        foreach (var oido in recientes)
        {
            // Fades during the last 2000 ms of its life; for example, 500 ms left gives alpha
            // 0.25.
            float alfa = Math.Clamp((VidaChatRecienteMs - (ahora - oido.RecibidoMs)) / 2000f, 0f, 1f);
            var partida = PartirTextoPorAncho.Partir(LineaDeChat(oido, idPropio), libre,
                s => fuente.GetStringSize(s, HorizontalAlignment.Left, -1, 14).X, 1);
            if (partida.Count == 0)
                continue;
            var pos = new Vector2(x, y);
            _lienzo.DrawStringOutline(fuente, pos, partida[0], HorizontalAlignment.Left, -1, 14, 3,
                new Color(0.03f, 0.03f, 0.04f, 0.8f * alfa));
            _lienzo.DrawString(fuente, pos, partida[0], HorizontalAlignment.Left, -1, 14,
                ColorDe(oido.Canal) with { A = alfa });
            y -= 18;
        }
    }
}
