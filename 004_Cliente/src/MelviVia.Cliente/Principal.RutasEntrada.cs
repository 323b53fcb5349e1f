/*
 * Routes every Godot input event for the main control through an ordered chain of small routes:
 * one pass runs before the GUI sees the event (_Input) and one runs after it (_UnhandledInput).
 * Each route returns Seguir when it does not apply, Soltar to end without marking the event
 * handled, or Consumir to end and have the viewport mark it handled. Later routes rely on
 * guarantees from earlier ones: the connection is non-null and in a world, the event has a touch
 * point, or the event is a fresh key press. Reordering the registrations in DeclararRutasEntrada
 * can therefore turn a harmless skip into a null dereference or an invalid cast.
 */
using System;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Interfaz;
using MelviVia.Reglas.Interacciones;

namespace MelviVia.Cliente;

public partial class Principal : Control
{
    // =======================================================
    // RUTAS DE ENTRADA EN ORDEN
    // -------------------------------------------------------
    // Cada método `RutaX(evento)` reproduce exactamente un
    // `return` de la lógica de `_Input` o `_UnhandledInput`.
    // Declaradas en el orden EXACTO del árbol if/else: antes
    // de la GUI primero, tras la GUI después.
    // =======================================================
    private EnrutadorEntrada<InputEvent> DeclararRutasEntrada() =>
        new EnrutadorEntrada<InputEvent>()
            .AntesDeLaGui("sin mundo",                                     RutaSinMundoAntesDeLaGui)
            .AntesDeLaGui("menú táctil abierto",                           RutaMenuTactilAbierto)
            .AntesDeLaGui("toque contextual",                              RutaToqueContextual)
            .AntesDeLaGui("arrastre",                                      RutaArrastre)
            .AntesDeLaGui("controles nativos",                             RutaControlesNativos)
            .AntesDeLaGui("estado de la barra",                            RutaEstadoDeLaBarra)
            .AntesDeLaGui("panel de primer nivel",                         RutaPanelDePrimerNivel)
            .AntesDeLaGui("superposiciones",                               RutaSuperposiciones)
            .AntesDeLaGui("mochila",                                       RutaMochila)
            .AntesDeLaGui("contenedor",                                    RutaContenedor)
            .AntesDeLaGui("desplazamiento de la bolsa táctil",             RutaDesplazamientoBolsaTactil)
            .AntesDeLaGui("rueda de la bolsa",                             RutaRuedaDeLaBolsa)
            .AntesDeLaGui("sin punto de toque",                            RutaSinPuntoDeToque)
            .AntesDeLaGui("invitación y grupo",                            RutaInvitacionYGrupo)
            .AntesDeLaGui("bolsa",                                         RutaBolsa)
            .AntesDeLaGui("agarrar",                                       RutaAgarrarPieza)
            .AntesDeLaGui("fondo de la bolsa",                             RutaFondoDeLaBolsa)
            .AntesDeLaGui("marco",                                         RutaMarco)
            .AntesDeLaGui("menú social y chat",                            RutaMenuSocialYChat)
            .AntesDeLaGui("mundo",                                         RutaMundo)

            // --- TRAS LA GUI ---
            .TrasLaGui("sin conexión",                                     RutaSinConexion)
            .TrasLaGui("sin mundo tras la GUI",                            RutaSinMundoTrasLaGui)
            .TrasLaGui("controles nativos tras la GUI",                    RutaControlesNativosTrasLaGui)
            .TrasLaGui("toque táctil",                                     RutaToqueTactil)
            .TrasLaGui("clic en el mundo",                                 RutaClicEnElMundo)
            .TrasLaGui("clic derecho",                                     RutaClicDerecho)
            .TrasLaGui("sólo teclas",                                      RutaSoloTeclas)
            .TrasLaGui("F6",                                               RutaMenuJuegoConF6)
            .TrasLaGui("Escape de la acción apuntada",                     RutaEscapeAccionApuntada)
            .TrasLaGui("teclado con panel abierto",                        RutaTecladoConPanelAbierto)
            .TrasLaGui("teclado del chat",                                 RutaTecladoDelChat)
            .TrasLaGui("atajos",                                           RutaAtajos);

    /// <summary>
    /// Only Consumir marks the event handled here. Soltar leaves it unhandled, so the GUI and
    /// _UnhandledInput can still receive it.
    /// </summary>
    public override void _Input(InputEvent evento)
    {
        if (this._rutasEntrada.Atender(MomentoEntrada.AntesDeLaGui, evento) == DecisionEntrada.Consumir) GetViewport().SetInputAsHandled();
    }

    // === _UnhandledInput: toques/clics sobre el mundo y atajos ===
    public override void _UnhandledInput(InputEvent evento)
    {
        // GetViewport is called only on Consumir, which is why RutaMenuJuegoConF6 avoids returning
        // Consumir once the node has left the tree.
        if (this._rutasEntrada.Atender(MomentoEntrada.TrasLaGui, evento) == DecisionEntrada.Consumir) GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// First route before the GUI. With no connection or outside a world, it cancels any drag and
    /// pending client input, deactivates the world and leaves the event unhandled. Later routes
    /// before the GUI dereference _conexion without a check only because this one runs first.
    /// </summary>
    private DecisionEntrada RutaSinMundoAntesDeLaGui(InputEvent evento)
    {
        if (this._conexion != null && this._conexion.EnMundo) return DecisionEntrada.Seguir;
        CancelarArrastre(); CancelarEntradaCliente(); DesactivarMundo(); return DecisionEntrada.Soltar;
    }

    /// <summary>
    /// While the touch menu is open, the chain ends without consuming the event. A null _tactil
    /// counts as closed.
    /// </summary>
    private DecisionEntrada RutaMenuTactilAbierto(InputEvent evento)
    {
        if (!(this._tactil?.MenuAbierto ?? false)) return DecisionEntrada.Seguir;
        return DecisionEntrada.Soltar;
    }

    /// <summary>
    /// This route only has side effects: it may cancel a pending contextual touch for this event,
    /// but it always passes on.
    /// </summary>
    private DecisionEntrada RutaToqueContextual(InputEvent evento)
    {
        CancelarToqueContextualSiProcede(evento); return DecisionEntrada.Seguir;
    }

    /// <summary>
    /// An event that AtenderArrastre takes is consumed here, ahead of every panel, bag and world
    /// route.
    /// </summary>
    private DecisionEntrada RutaArrastre(InputEvent evento)
    {
        if (!AtenderArrastre(evento)) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaControlesNativos(InputEvent evento)
    {
        // Only presses, from a mouse button or a screen touch, over the interactions or tactics
        // controls are left to the GUI. Releases and motion fall through to the routes below.
        if (!((evento is InputEventMouseButton evMouse && evMouse.Pressed) || (evento is InputEventScreenTouch evTouch && evTouch.Pressed)) || !(PunteroSobreInteracciones(evento) || PunteroSobreTacticas(evento))) return DecisionEntrada.Seguir;
        return DecisionEntrada.Soltar;
    }

    /// <summary>
    /// This route always passes on; it only updates hotbar state from the event.
    /// </summary>
    private DecisionEntrada RutaEstadoDeLaBarra(InputEvent evento)
    {
        ActualizarEstadoHotbar(evento); return DecisionEntrada.Seguir;
    }

    /// <summary>
    /// With a top-level panel open, the remaining routes before the GUI are skipped and the event
    /// is left to the GUI. The one exception is a desktop left press on the left rail that
    /// TocarMarco accepts, which is consumed.
    /// </summary>
    private DecisionEntrada RutaPanelDePrimerNivel(InputEvent evento)
    {
        if (!this._panelesHud.HayPanelAbierto) return DecisionEntrada.Seguir;
        if (!EsTactil && evento is InputEventMouseButton evMouse && evMouse.Pressed && evMouse.ButtonIndex == MouseButton.Left) { Vector2 posicion = PuntoDeToque(evento); if (Activa().RielIzquierdo.HasPoint(posicion) && TocarMarco(posicion)) return DecisionEntrada.Consumir; } return DecisionEntrada.Soltar;
    }

    /// <summary>
    /// A pressed mouse button over an overlay is left to the GUI; other event types skip this
    /// check.
    /// </summary>
    private DecisionEntrada RutaSuperposiciones(InputEvent evento)
    {
        if (!(evento is InputEventMouseButton evSuper && evSuper.Pressed && PunteroSobreSuperposicion(evSuper.Position))) return DecisionEntrada.Seguir;
        return DecisionEntrada.Soltar;
    }

    /// <summary>
    /// This route and the next two share one shape: a handler that returns true has taken the
    /// event, which is then consumed.
    /// </summary>
    private DecisionEntrada RutaMochila(InputEvent evento)
    {
        if (!AtenderInteraccionMochila(evento)) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaContenedor(InputEvent evento)
    {
        if (!AtenderRedimensionContenedor(evento)) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaDesplazamientoBolsaTactil(InputEvent evento)
    {
        if (!AtenderDesplazamientoBolsaTactil(evento)) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    /// <summary>
    /// Gatekeeper for every later route before the GUI, since they all read the point through
    /// PuntoDeToque. Events without a position end here unhandled, except a touch-mode left press
    /// inside the open bag panel, which is consumed.
    /// </summary>
    private DecisionEntrada RutaSinPuntoDeToque(InputEvent evento)
    {
        if (PosicionDeToque(evento).HasValue) return DecisionEntrada.Seguir;
        if (!(EsTactil && this._conexion.BolsaAbierta && evento is InputEventMouseButton evMacroBolsa && evMacroBolsa.Pressed && evMacroBolsa.ButtonIndex == MouseButton.Left && RectPanelBolsa().HasPoint(evMacroBolsa.Position)))
            return DecisionEntrada.Soltar;
        return DecisionEntrada.Consumir;
    }

    /// <summary>
    /// The nullable .Value throws when there is no position. The routes after RutaSinPuntoDeToque
    /// can call it because that route stops such events.
    /// </summary>
    private Vector2 PuntoDeToque(InputEvent evento) => PosicionDeToque(evento).Value;

    private DecisionEntrada RutaInvitacionYGrupo(InputEvent evento)
    {
        // The invitation is tried first. The group panel is tried only while it is open.
        Vector2 pt = PuntoDeToque(evento); if (!TocarInvitacion(pt) && (!this._conexion.GrupoAbierto || !TocarGrupo(pt))) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaBolsa(InputEvent evento)
    {
        if (!this._conexion.BolsaAbierta || !TocarBolsa(PuntoDeToque(evento))) return DecisionEntrada.Seguir;
        // The event's finger is registered for dragging before the event is consumed;
        // RutaAgarrarPieza does the same after a successful grab.
        RegistrarDedoArrastre(evento);
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaAgarrarPieza(InputEvent evento)
    {
        if (!Agarrar(PuntoDeToque(evento))) return DecisionEntrada.Seguir;
        RegistrarDedoArrastre(evento);
        return DecisionEntrada.Consumir;
    }

    /// <summary>
    /// Its place in DeclararRutasEntrada, between touch bag scrolling and the touch-point check,
    /// sets when it runs, not its place in this file. On desktop only, a wheel step over the open
    /// bag panel scrolls by one row.
    /// </summary>
    private DecisionEntrada RutaRuedaDeLaBolsa(InputEvent evento)
    {
        if (EsTactil || !this._conexion.BolsaAbierta || !(evento is InputEventMouseButton evRueda && evRueda.Pressed && (evRueda.ButtonIndex == MouseButton.WheelUp || evRueda.ButtonIndex == MouseButton.WheelDown)) || !RectPanelBolsa().HasPoint(evRueda.Position)) return DecisionEntrada.Seguir;
        // Wheel down adds a row and wheel up removes one, clamped at 0: from row 0, a wheel-up
        // step gives Math.Max(0, -1) = 0. No upper bound is applied here.
        this._primeraFilaBolsa = Math.Max(0, this._primeraFilaBolsa + (evRueda.ButtonIndex == MouseButton.WheelDown ? 1 : -1));
        Redibujar(); return DecisionEntrada.Consumir;
    }

    /// <summary>
    /// Reached only after the bag and grab routes failed. A point still inside the open bag panel
    /// is swallowed, so it cannot reach the frame, social menu or world routes below.
    /// </summary>
    private DecisionEntrada RutaFondoDeLaBolsa(InputEvent evento)
    {
        if (!this._conexion.BolsaAbierta || !RectPanelBolsa().HasPoint(PuntoDeToque(evento))) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaMarco(InputEvent evento)
    {
        // Frame and world hits are desktop only here; touch input reaches the world later through
        // RutaToqueTactil.
        if (EsTactil || !TocarMarco(PuntoDeToque(evento))) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaMenuSocialYChat(InputEvent evento)
    {
        // Tried on both desktop and touch, with the social menu checked before the chat.
        Vector2 pt = PuntoDeToque(evento); if (!TocarMenuSocial(pt) && !TocarChat(pt)) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaMundo(InputEvent evento)
    {
        if (EsTactil || !TocarMundo(PuntoDeToque(evento))) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    /// <summary>
    /// Handles desktop left presses on a tile target, outside fixture mode and with no chat or
    /// panel open. The property pattern also rejects a null target.
    /// </summary>
    private DecisionEntrada RutaClicEnElMundo(InputEvent evento)
    {
        if (EsTactil || this._modoFixture
            || !(evento is InputEventMouseButton evMundo && evMundo.Pressed && evMundo.ButtonIndex == MouseButton.Left)
            || this._conexion.ChatAbierto || this._panelesHud.HayPanelAbierto
            || !(ObjetivoContextualEn(evMundo.Position) is { Tipo: TipoObjetivoInteraccion.Casilla } objetivo))
            return DecisionEntrada.Seguir;
        // A tile click that ClicEnCasilla declines falls through to the right-click and key
        // routes.
        if (!ClicEnCasilla(objetivo)) return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    /// <summary>
    /// First route after the GUI; the following routes dereference _conexion without a null check.
    /// </summary>
    private DecisionEntrada RutaSinConexion(InputEvent evento)
    {
        if (this._conexion is { }) return DecisionEntrada.Seguir; return DecisionEntrada.Soltar;
    }

    private DecisionEntrada RutaSinMundoTrasLaGui(InputEvent evento)
    {
        // Unlike the route before the GUI, this one does not cancel a drag.
        if (this._conexion.EnMundo) return DecisionEntrada.Seguir;
        CancelarEntradaCliente(); DesactivarMundo(); return DecisionEntrada.Soltar;
    }

    private DecisionEntrada RutaControlesNativosTrasLaGui(InputEvent evento)
    {
        // Any event over the interactions or tactics controls is left alone here, not only presses
        // as in the check before the GUI.
        if (!(PunteroSobreInteracciones(evento) || PunteroSobreTacticas(evento))) return DecisionEntrada.Seguir;
        return DecisionEntrada.Soltar;
    }

    /// <summary>
    /// In touch mode, every screen touch and every left mouse button event, pressed or released,
    /// goes to AtenderToqueTactil and ends the chain unhandled.
    /// </summary>
    private DecisionEntrada RutaToqueTactil(InputEvent evento)
    {
        if (!EsTactil) return DecisionEntrada.Seguir;
        if (evento is InputEventScreenTouch touchUi) { AtenderToqueTactil(touchUi.Index, touchUi.Position, touchUi.Pressed); return DecisionEntrada.Soltar; }
        // Index -1 marks the mouse as the source; screen touch indices start at 0.
        if (evento is InputEventMouseButton mouseUi && mouseUi.ButtonIndex == MouseButton.Left)
            { AtenderToqueTactil(-1, mouseUi.Position, mouseUi.Pressed); return DecisionEntrada.Soltar; }
        return DecisionEntrada.Seguir;
    }

    /// <summary>
    /// A desktop right press that opens a context menu is consumed. If AbrirMenuContextual
    /// declines, the event falls to the key filter, where it ends.
    /// </summary>
    private DecisionEntrada RutaClicDerecho(InputEvent evento)
    {
        if (!(!EsTactil && evento is InputEventMouseButton evDerecho && evDerecho.Pressed && evDerecho.ButtonIndex == MouseButton.Right && AbrirMenuContextual(OrigenMenuContextual.ClicDerecho, evDerecho.Position)))
            return DecisionEntrada.Seguir;
        return DecisionEntrada.Consumir;
    }

    /// <summary>
    /// Filter for the rest of the chain: anything but a fresh key press (pressed and not an
    /// auto-repeat echo) ends here unhandled. This is what lets the routes below cast with Tecla.
    /// </summary>
    private DecisionEntrada RutaSoloTeclas(InputEvent evento)
    {
        if (!(evento is InputEventKey evTecla && evTecla.Pressed && !evTecla.Echo)) return DecisionEntrada.Soltar;
        return DecisionEntrada.Seguir;
    }

    /// <summary>
    /// A direct cast, which throws InvalidCastException for non-key events; RutaSoloTeclas keeps
    /// those out.
    /// </summary>
    private static InputEventKey Tecla(InputEvent evento) => (InputEventKey)evento;

    /// <summary>
    /// F6 toggles the game menu only when in a world and the menu exists. Otherwise F6 ends the
    /// chain unhandled.
    /// </summary>
    private DecisionEntrada RutaMenuJuegoConF6(InputEvent evento)
    {
        if (Tecla(evento).Keycode != Key.F6) return DecisionEntrada.Seguir;
        if (this._menuJuego == null || this._conexion == null || !this._conexion.EnMundo) return DecisionEntrada.Soltar;
        if (this._menuJuego.Visible) this._menuJuego.Cerrar(); else this._menuJuego.Abrir();
        // If this node is no longer in the tree after the toggle, Soltar avoids the GetViewport
        // call that Consumir triggers.
        if (!IsInsideTree()) return DecisionEntrada.Soltar;
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaEscapeAccionApuntada(InputEvent evento)
    {
        // Escape cancels an action that is waiting for a target, before the panel and chat routes
        // can see it.
        if (!(this._panelInteracciones.EsperandoObjetivo && Tecla(evento).Keycode == Key.Escape)) return DecisionEntrada.Seguir;
        this._panelInteracciones.CancelarAccionApuntada(); return DecisionEntrada.Consumir;
    }

    /// <summary>
    /// With a panel open, J, M and Escape go through PoliticaTecladoPanelAbierto, which also
    /// receives whether the diary panel is visible. Every other key maps to Otra.
    /// </summary>
    private DecisionEntrada RutaTecladoConPanelAbierto(InputEvent evento)
    {
        if (!this._panelesHud.HayPanelAbierto) return DecisionEntrada.Seguir;
        PoliticaTecladoPanelAbierto.TeclaPanel tecla = Tecla(evento).Keycode switch
        {
            Key.J => PoliticaTecladoPanelAbierto.TeclaPanel.Diario,
            Key.M => PoliticaTecladoPanelAbierto.TeclaPanel.Mapa,
            Key.Escape => PoliticaTecladoPanelAbierto.TeclaPanel.Escape,
            _ => PoliticaTecladoPanelAbierto.TeclaPanel.Otra
        };
        switch (PoliticaTecladoPanelAbierto.Decidir(tecla, this._panelDiario.IsVisibleInTree())) {
            case PoliticaTecladoPanelAbierto.Decision.CerrarPaneles: this._panelesHud.Cerrar(); break;
            case PoliticaTecladoPanelAbierto.Decision.AlternarMapa:
                AlternarDiario(PanelDiario.PestanaMapa); break;
            case PoliticaTecladoPanelAbierto.Decision.AlternarDiario:
                AlternarDiario(PanelDiario.PestanaDiario); break;
            // Any other decision ends the chain unhandled, so the chat and shortcut routes never
            // see keys while a panel is open.
            default: return DecisionEntrada.Soltar;
        }
        return DecisionEntrada.Consumir;
    }

    private DecisionEntrada RutaTecladoDelChat(InputEvent evento)
    {
        // While the chat is open, only Escape is handled, and it closes the entry. Other keys end
        // here unhandled, so shortcuts do not fire.
        if (!this._conexion.ChatAbierto) return DecisionEntrada.Seguir;
        if (Tecla(evento).Keycode != Key.Escape) return DecisionEntrada.Soltar;
        CerrarEntrada(); return DecisionEntrada.Consumir;
    }
}
