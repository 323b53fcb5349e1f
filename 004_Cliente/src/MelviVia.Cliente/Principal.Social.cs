/*
 * Draws the chat and social overlays onto a shared canvas: the per-player social menu, the privacy
 * notice, the group panel and the group invitation. Each Dibujar method first resets the hit
 * rectangles it owns, then draws and refills them. It returns a CapaEntrada made of its box, a tap
 * handler and a visibility predicate, or null when nothing is showing. The Tocar handlers test
 * taps against the rectangles from the most recent draw, forward actions to _conexion, and usually
 * close the social menu by clearing _menuSobre. The file also opens and closes the chat input,
 * places it above the hotbar, and queues redraws of every drawing surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;
using MelviVia.VisualGodot;
using Control = Godot.Control;
using Vector2 = Godot.Vector2;

namespace MelviVia.Cliente;

public partial class Principal : Control
{
    /// <summary>
    /// Tests the same zones TocarChat reacts to, the channel button, the write button and each
    /// player-name zone, but only reports a hit and changes no state.
    /// </summary>
    private bool ControlDelChat(Vector2 punto)
    {
        if (_zonaCanal is { } canal && canal.HasPoint(punto))
            return true;
        if (_zonaEscribir is { } escribir && escribir.HasPoint(punto))
            return true;
        foreach (var (zona, _) in _zonasJugador)
            if (zona.HasPoint(punto))
                return true;
        return false;
    }

    private CapaEntrada? DibujarMenuSocial()
    {
        // The zones are cleared before the early return, so rectangles left from an earlier frame
        // cannot be hit once the menu is gone.
        _zonasDenuncia.Clear();
        _zonaBloquear = null;
        _zonaPrivado = null;
        _zonaAmistad = null;
        _zonaCerrarMenu = null;
        if (_menuSobre is not var (idSocial, nombreSocial))
            return null;
        var fuente = ThemeDB.FallbackFont;
        var motivos = Enum.GetValues<MotivoDenuncia>();
        // The height is 126 px for the name, the three action rows and the report label, plus 20
        // px per report reason, plus 8 px padding. With 5 reasons it is 126 + 100 + 8 = 234.
        int alto = 126 + motivos.Length * 20 + 8;
        // The panel sits at x = 16 and ends 160 px above the bottom. Its top is clamped to at
        // least 8. For example, Size.Y = 600 and alto = 234 give y = 206.
        var pos = new Rect2(16f, Math.Max(8f, Size.Y - alto - 160f), 214f, alto);
        _lienzo.DrawRect(pos, new Color(0.07f, 0.08f, 0.11f, 0.97f));
        _lienzo.DrawRect(pos, new Color(0.45f, 0.48f, 0.55f, 1f), false, 1f);
        _lienzo.DrawString(fuente, pos.Position + new Vector2(10f, 21f), nombreSocial,
            fontSize: 15, modulate: new Color(0.95f, 0.95f, 0.92f));
        _zonaCerrarMenu = new Rect2(pos.End.X - 28f, pos.Position.Y + 4f, 24f, 24f);
        _lienzo.DrawString(fuente, _zonaCerrarMenu.Value.Position + new Vector2(8f, 18f), "X",
            fontSize: 15, modulate: new Color(0.7f, 0.7f, 0.7f));
        // The label and colour of the block row follow the current blocked state, so one row
        // serves both to block and to unblock.
        bool bloqueada = _conexion.EstaBloqueada(idSocial);
        _zonaPrivado = new Rect2(pos.Position.X + 8f, pos.Position.Y + 30f, 198f, 22f);
        _lienzo.DrawRect(_zonaPrivado.Value, new Color(0.14f, 0.16f, 0.2f, 0.9f));
        _lienzo.DrawString(fuente, _zonaPrivado.Value.Position + new Vector2(8f, 16f),
            Tr("social.accion.privado"), fontSize: 14, modulate: ColorPrivado);
        _zonaAmistad = new Rect2(pos.Position.X + 8f, pos.Position.Y + 54f, 198f, 22f);
        _lienzo.DrawRect(_zonaAmistad.Value, new Color(0.14f, 0.16f, 0.2f, 0.9f));
        _lienzo.DrawString(fuente, _zonaAmistad.Value.Position + new Vector2(8f, 16f),
            Tr("social.accion.solicitar"), fontSize: 14, modulate: new Color(0.74f, 0.86f, 0.98f));
        _zonaBloquear = new Rect2(pos.Position.X + 8f, pos.Position.Y + 78f, 198f, 22f);
        _lienzo.DrawRect(_zonaBloquear.Value, new Color(0.14f, 0.16f, 0.2f, 0.9f));
        _lienzo.DrawString(fuente, _zonaBloquear.Value.Position + new Vector2(8f, 16f),
            Tr(bloqueada ? "cliente.social.desbloquear" : "cliente.social.bloquear"),
            fontSize: 14, modulate: bloqueada ? new Color(0.7f, 0.9f, 0.7f) : new Color(0.95f, 0.75f, 0.7f));
        _lienzo.DrawString(fuente, pos.Position + new Vector2(10f, 118f),
            Tr("cliente.social.denunciar"), fontSize: 12, modulate: new Color(0.6f, 0.62f, 0.66f));
        // Report rows start at 124 and step 20 px, which matches the 20 px per reason counted in
        // alto. Each row is 19 px tall, so neighbouring rows do not overlap.
        float y = pos.Position.Y + 124f;
        foreach (var motivo in motivos)
        {
            var zonaDenuncia = new Rect2(pos.Position.X + 8f, y, 198f, 19f);
            _zonasDenuncia.Add((zonaDenuncia, motivo));
            _lienzo.DrawString(fuente, zonaDenuncia.Position + new Vector2(10f, 14f), "- " + Tr(ClavesCliente.MotivoDenuncia(motivo)),
                fontSize: 13, modulate: new Color(0.85f, 0.86f, 0.88f));
            y += 20f;
        }
        // The visibility predicate is constantly true. The layer disappears when a later draw
        // returns null because _menuSobre was cleared.
        return new CapaEntrada(pos, TocarMenuSocial, () => true);
    }

    private bool TocarMenuSocial(Vector2 punto)
    {
        // Closing is tested first because it needs no target player.
        if (_zonaCerrarMenu is { } cerrar && cerrar.HasPoint(punto))
        {
            _menuSobre = null;
            return true;
        }
        // Without a target the remaining zones have no player to act on, so the tap is reported as
        // not handled.
        if (_menuSobre is not var (idSocial, nombreSocial))
            return false;
        if (_zonaPrivado is { } privado && privado.HasPoint(punto))
        {
            // Choosing private chat makes this player the recipient and opens the text input
            // straight away.
            _conexion.ElegirPrivado(idSocial, nombreSocial);
            _menuSobre = null;
            AbrirEntrada();
            return true;
        }
        if (_zonaAmistad is { } amistad && amistad.HasPoint(punto))
        {
            _conexion.SolicitarAmistad(idSocial);
            _menuSobre = null;
            return true;
        }
        if (_zonaBloquear is { } bloq && bloq.HasPoint(punto))
        {
            // The blocked state is read again at tap time rather than taken from the label drawn
            // earlier.
            if (_conexion.EstaBloqueada(idSocial))
                _conexion.Desbloquear(idSocial);
            else
                _conexion.Bloquear(idSocial);
            _menuSobre = null;
            return true;
        }
        // Report reasons are checked last, and the first zone containing the point decides the
        // reason sent.
        foreach (var (zona, motivo) in _zonasDenuncia)
        {
            if (zona.HasPoint(punto))
            {
                _conexion.Denunciar(idSocial, motivo);
                _menuSobre = null;
                return true;
            }
        }
        return false;
    }

    private bool TocarChat(Vector2 punto)
    {
        if (_zonaCanal is { } canal && canal.HasPoint(punto))
        {
            // The channel wraps modulo Sistema's integer value. If Sistema were 3, channel 2 would
            // become (2 + 1) % 3 = 0. While on Sistema itself it would become (3 + 1) % 3 = 1.
            var canales = (int)CanalChat.Sistema; // los de jugadores: Sistema, el último, no entra en el ciclo
            _conexion.CanalActivo = (CanalChat)((((int)_conexion.CanalActivo) + 1) % canales);
            return true;
        }
        if (_zonaEscribir is { } escribir && escribir.HasPoint(punto))
        {
            AbrirEntrada();
            return true;
        }
        foreach (var (zona, id) in _zonasJugador)
        {
            if (!zona.HasPoint(punto))
                continue;
            // Tapping your own name consumes the tap but opens no menu.
            if (id == _conexion.MiId)
                return true;
            // The menu title comes from the most recent message heard from this player. With no
            // such message it falls back to an empty name.
            _menuSobre = (id, _conexion.Oidos.LastOrDefault(o => o.Quien == id)?.Nombre ?? "");
            return true;
        }
        return false;
    }

    private CapaEntrada? DibujarPrivacidad()
    {
        if (!_privacidadAbierta)
            return null;
        var fuente = ThemeDB.FallbackFont;
        var pos = new Rect2(Size.X / 2 - 260f, Size.Y / 2 - 90f, 520f, 180f);
        _lienzo.DrawRect(pos, new Color(0.06f, 0.07f, 0.1f, 0.97f));
        _lienzo.DrawRect(pos, new Color(0.45f, 0.48f, 0.55f, 1f), false, 1f);
        _lienzo.DrawString(fuente, pos.Position + new Vector2(20f, 34f),
            Tr("cliente.privacidad.titulo"), fontSize: 18, modulate: new Color(0.95f, 0.95f, 0.92f));
        // Wrapped summary lines start 66 px into the box and step 20 px each. The link text goes
        // 14 px below the baseline of the last line.
        float y = 66f;
        foreach (var linea in Envolver(Tr("cliente.privacidad.resumen"), 62))
        {
            _lienzo.DrawString(fuente, pos.Position + new Vector2(20f, y), linea,
                fontSize: 14, modulate: new Color(0.82f, 0.84f, 0.87f));
            y += 20f;
        }
        _lienzo.DrawString(fuente, pos.Position + new Vector2(20f, y + 14f),
            Tr("cliente.privacidad.enlace"), fontSize: 13, modulate: new Color(0.55f, 0.75f, 0.92f));
        // The handler returns false, so taps inside the box are not reported as handled. The layer
        // stays while _privacidadAbierta is true.
        return new CapaEntrada(pos, _ => false, () => _privacidadAbierta);
    }

    /// <summary>
    /// Greedy word wrap that measures characters, not pixels, and splits only on single spaces. The
    /// +1 counts the joining space. For example, with ancho 10, "aa bbb cccc dd" gives "aa bbb"
    /// because adding cccc would need 6 + 4 + 1 = 11, then "cccc dd". A word longer than ancho is
    /// never split.
    /// </summary>
    private static List<string> Envolver(string texto, int ancho)
    {
        var lineas = new List<string>();
        string actual = "";
        foreach (var palabra in texto.Split(' '))
        {
            if (actual.Length + palabra.Length + 1 > ancho)
            {
                lineas.Add(actual);
                actual = palabra;
            }
            else
                actual = actual.Length == 0 ? palabra : actual + " " + palabra;
        }
        if (actual.Length > 0)
            lineas.Add(actual);
        return lineas;
    }

    /// <summary>
    /// Marks chat as open, shows the input and focuses it. On non-touch devices inside the scene
    /// tree, it also places the input 52 px above the hotbar.
    /// </summary>
    internal void AbrirEntrada()
    {
        _conexion.ChatAbierto = true;
        _entrada.Visible = true;
        _entrada.GrabFocus();
        if (!EsTactil && IsInsideTree())
        {
            var hb = Activa().Hotbar;
            float ex = MargenIzq + 16f;
            // Top-left anchors are set first so that the absolute Position and Size below take
            // effect as given.
            _entrada.SetAnchorsPreset(LayoutPreset.TopLeft);
            _entrada.Position = new Vector2(ex, hb.Position.Y - 52f);
            // The width runs from the left inset to the hotbar's right edge, with a minimum of 240
            // px.
            _entrada.Size = new Vector2(Math.Max(240f, hb.End.X - ex), 36f);
        }
    }

    /// <summary>
    /// Reverses AbrirEntrada: clears the open flag, hides the input and releases focus.
    /// </summary>
    private void CerrarEntrada()
    {
        _conexion.ChatAbierto = false;
        _entrada.Visible = false;
        _entrada.ReleaseFocus();
    }

    private CapaEntrada? DibujarGrupo(long idPropio)
    {
        if (!_conexion.GrupoAbierto)
            return null;
        var fuente = ThemeDB.FallbackFont;
        float ancho = RectLienzo.Size.X;
        // The box is 288 × 276 px and sits 300 px from the right edge of the game area, 120 px
        // from the top.
        var caja = new Rect2(new Vector2(ancho - 300f, 120f), new Vector2(288f, 276f));
        TemaCristal.Marco(_lienzo, caja, true);
        // The layer is built before the content so that both the no-group branch and the full
        // branch return the same layer.
        var capaGrupo = new CapaEntrada(caja, TocarGrupo, () => _conexion.GrupoAbierto);
        // The horizontal inset reuses the value UmbralDesplazamientoBolsaTactil.
        float x = caja.Position.X + UmbralDesplazamientoBolsaTactil;
        float y = caja.Position.Y + 22f;
        _zonasGrupo.Clear();
        _zonaRegla = null;
        var grupo = _conexion.Grupo;
        if (grupo == null)
        {
            _lienzo.DrawString(fuente, new Vector2(x, y), Tr("grupo.titulo") + ": " + Tr("grupo.sin_grupo"),
                fontSize: 15, modulate: new Color(0.55f, 0.58f, 0.62f, 1f));
            _lienzo.DrawString(fuente, new Vector2(x, y + 26), Tr("grupo.ayuda_invitar"),
                fontSize: 12, modulate: new Color(0.5f, 0.54f, 0.6f, 1f));
            return capaGrupo;
        }
        // Any rule value not listed falls back to the necesidad_codicia text key.
        string regla = grupo.Regla switch
        {
            MelviVia.Reglas.Grupos.ReglaBotin.Turnos => "grupo.regla.turnos",
            MelviVia.Reglas.Grupos.ReglaBotin.Asignacion => "grupo.regla.asignacion",
            MelviVia.Reglas.Grupos.ReglaBotin.Libre => "grupo.regla.libre",
            _ => "grupo.regla.necesidad_codicia"
        };
        // The member count is shown against a fixed limit of 6.
        _lienzo.DrawString(fuente, new Vector2(x, y),
            $"{Tr("grupo.titulo")} {grupo.Miembros.Count}/{6}",
            fontSize: 15, modulate: new Color(0.8f, 0.85f, 0.9f));
        y += 24f;
        var zonaRegla = new Rect2(x - 4f, y - 14f, caja.Size.X - 16f, 20f);
        _lienzo.DrawString(fuente, new Vector2(x, y), grupo.EncuentroActivo ? "⊘ " + Tr(regla) : Tr(regla),
            fontSize: 14, modulate: grupo.EncuentroActivo
                ? new Color(0.58f, 0.52f, 0.45f)
                : new Color(0.85f, 0.8f, 0.55f));
        // During an active encounter the rule line is dimmed, prefixed with ⊘ and given no tap
        // zone, so it cannot be tapped.
        if (!grupo.EncuentroActivo)
            _zonaRegla = zonaRegla;
        y += 28f;
        foreach (var miembro in grupo.Miembros)
        {
            string prefijo = miembro.Lidera ? "★ " : miembro.EsTurno ? "▸ " : "  ";
            _lienzo.DrawString(fuente, new Vector2(x, y),
                prefijo + miembro.Nombre, fontSize: 14,
                modulate: miembro.EntidadId == idPropio
                    ? new Color(0.55f, 0.8f, 1f)
                    : new Color(0.78f, 0.82f, 0.86f));
            var aporte = miembro.Aporte;
            var componentes = new List<string>();
            // Only non-zero contributions are listed. Dano 120 and Apoyo 5 give "D120 A5", and all
            // zeros give a dash.
            if (aporte.Dano > 0)
                componentes.Add($"D{aporte.Dano}");
            if (aporte.Curacion > 0)
                componentes.Add($"C{aporte.Curacion}");
            if (aporte.Proteccion > 0)
                componentes.Add($"P{aporte.Proteccion}");
            if (aporte.Control > 0)
                componentes.Add($"K{aporte.Control}");
            if (aporte.Apoyo > 0)
                componentes.Add($"A{aporte.Apoyo}");
            _lienzo.DrawString(fuente, new Vector2(x + 14f, y + 15f),
                componentes.Count == 0 ? "—" : string.Join(" ", componentes),
                fontSize: 12, modulate: new Color(0.6f, 0.68f, 0.62f, 1f));
            // Each member's tap zone covers both the name line and the contribution line: it
            // starts 14 px above the baseline and is 32 px tall. Rows are 34 px apart.
            _zonasGrupo.Add((new Rect2(x - 4f, y - 14f, caja.Size.X - 16f, 32f), miembro.EntidadId));
            y += 34f;
        }
        // The shortcut hint is pinned 12 px above the bottom of the box, whatever the member
        // count.
        _lienzo.DrawString(fuente, new Vector2(x, caja.Position.Y + caja.Size.Y - 12f),
            Tr("grupo.ayuda_atajos"), fontSize: 11, modulate: new Color(0.5f, 0.54f, 0.6f, 1f));
        return capaGrupo;
    }

    private CapaEntrada? DibujarInvitacion(Vector2 origen)
    {
        _zonaAceptar = null;
        _zonaRechazar = null;
        // Only the leader's name from the pending invitation is used. Without an invitation, both
        // button zones stay null.
        if (_conexion.Invitacion is not var (_, nombreLider))
            return null;
        var fuente = ThemeDB.FallbackFont;
        var centro = RectLienzo.Size / 2f;
        // The 380 × 104 box is centred on the game area: it is shifted 190 px left and 60 px up
        // from the centre.
        var caja = new Rect2(centro + new Vector2(-190f, -60f), new Vector2(380f, 104f));
        _lienzo.DrawRect(caja, new Color(0.08f, 0.09f, 0.12f, 0.96f));
        _lienzo.DrawRect(caja, new Color(0.7f, 0.66f, 0.45f), false, 2f);
        _lienzo.DrawString(fuente, caja.Position + new Vector2(16f, 30f),
            $"{nombreLider} {Tr("grupo.invitado")}", fontSize: 15, modulate: new Color(0.9f, 0.88f, 0.72f));
        var zonaAceptar = new Rect2(caja.Position + new Vector2(16f, 52f), new Vector2(160f, 34f));
        var zonaRechazar = new Rect2(caja.Position + new Vector2(196f, 52f), new Vector2(160f, 34f));
        // Both buttons are drawn from one tuple list with the same border and text offset. Only
        // the zone, label and fill colour differ.
        foreach (var (zona, texto, color) in (IEnumerable<(Rect2, string, Color)>)
            [
                (zonaAceptar, "Aceptar", new Color(0.35f, 0.62f, 0.4f)),
                (zonaRechazar, "Rechazar", new Color(0.55f, 0.35f, 0.33f))
            ])
        {
            _lienzo.DrawRect(zona, color);
            _lienzo.DrawRect(zona, new Color(0.92f, 0.9f, 0.8f), false, 1f);
            _lienzo.DrawString(fuente, zona.Position + new Vector2(14f, 23f), texto,
                fontSize: 15, modulate: new Color(0.98f, 0.97f, 0.92f));
        }
        _zonaAceptar = zonaAceptar;
        _zonaRechazar = zonaRechazar;
        // The layer lasts until _conexion.Invitacion becomes null.
        return new CapaEntrada(caja, TocarInvitacion, () => _conexion.Invitacion != null);
    }
    internal Control _lienzo
    {
        // The canvas is owned by the brush. Reading or setting it goes through _pincel, which
        // draws onto the same control.
        get => _pincel.Lienzo; set => _pincel.Lienzo = value;
    }

    /// <summary>
    /// The brush is created on first access and then reused.
    /// </summary>
    internal PincelCliente _pincel => _pincelCreado ??= new PincelCliente();

    private void SombraElipse(Vector2 centro, float ancho, Color? tinte = null) =>
        _pincel.SombraElipse(centro, ancho, tinte);
    // Tamaño del lienzo lógico del mundo.
    private Vector2 TamanoLienzo => _superficieMundo.Size;

    // Rectángulo en pantalla del área del juego: con contenedor propio es la
    // pantalla entera; si no, el rectángulo del lienzo del mundo.
    private Rect2 RectLienzo => _contenedorMundo != null
        ? new Rect2(Vector2.Zero, Size)
        : _superficieMundo.GetRect();

    /// <summary>
    /// Queues a redraw on each surface. The null-conditional calls skip surfaces that do not exist,
    /// but entries in _superposiciones are called without a null check.
    /// </summary>
    internal void Redibujar()
    {
        _superficieFondo?.QueueRedraw();
        _superficieMundo?.QueueRedraw();
        _superficieEfectos?.QueueRedraw();
        _superficieHud?.QueueRedraw();
        foreach (var superposicion in _superposiciones)
            superposicion.QueueRedraw();
        _superficieBurbujas?.QueueRedraw();
        _superficieSuperior?.QueueRedraw();
        _superficieAvisoSobrePanel?.QueueRedraw();
    }

    // En el HUD de maqueta, el aviso de una acción se dibuja en su propia capa
    // sobre el panel que esté abierto.
    private void DibujarAvisoSobrePanel(CanvasItem nodo)
    {
        // Draws only when the mock HUD is active, a HUD panel is open and the current frame has
        // state. Otherwise it returns without drawing.
        if (!HudDeMaqueta || _panelesHud is not { HayPanelAbierto: true } ||
            EstadoDelFotograma() is not { } estado)
            return;
        HudMaqueta.DibujarAvisoAccion(
            nodo, ThemeDB.FallbackFont, DisposicionMarea(), FotoDelHud(estado.AhoraMs));
    }

    internal MelviVia.Reglas.Arte.AparienciaPersonaje? VistaPreviaApariencia { get; set; }

    // Abre el diario en la pestaña pedida; repetido sobre la que ya se ve, conmuta.
    private void AlternarDiario(int pestana)
    {
        // In any other case, including when the diary shows a different tab, AbrirDiario switches
        // to the requested tab.
        if (_panelDiario.IsVisibleInTree() && _panelDiario._pestanas.CurrentTab == pestana)
        {
            _panelesHud.Alternar(TipoPanelHud.Diario);
            return;
        }
        AbrirDiario(pestana);
    }
}
