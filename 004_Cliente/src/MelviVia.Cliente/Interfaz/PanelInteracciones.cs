/*
 * Hosts four floating panels for acting on the world: an action menu, an examination panel that
 * doubles as NPC dialogue, a confirmation for risky actions and a prompt for picking a second
 * target. Configurar must run first, with the node already in the tree: it builds the panels and
 * subscribes to viewport resizes and to the connection's change and reset events, which _ExitTree
 * unsubscribes. Clicks go out through ConexionServidor (Examinar, Interactuar, Equipar,
 * ConfirmarInteraccion). Actualizar reacts to the connection's latest exam, acknowledgement and
 * result, showing an exam only when its id matches the one this panel requested. Flags such as
 * _conversando, _accionNpcPendiente and _reabrirTrasRechazo carry state from a click to the
 * server's answer, and _Process closes panels when the player walks away and keeps dialogue
 * buttons in step with range.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz
{
    public partial class PanelInteracciones : Control
    {
        /// <summary>
        /// Assigned only in Configurar; _ExitTree checks it for null to know whether anything was
        /// subscribed.
        /// </summary>
        private ConexionServidor _conexion = null!;
        /// <summary>
        /// Translation function: takes a text key and returns the text in the current language.
        /// </summary>
        private System.Func<string, string> _tr = null!;
        internal PanelContainer _menu = null!;
        private ScrollContainer _desplazamientoMenu = null!;
        private VBoxContainer _accionesMenu = null!;
        /// <summary>
        /// The screen point Mostrar asked for. AjustarMenuAlViewport clamps from this point on
        /// every resize, so the menu returns toward the requested spot when the window grows again.
        /// </summary>
        private Vector2 _posicionMenuSolicitada;
        private Label _resultado = null!;
        private Button _botonEquipar = null!;
        /// <summary>
        /// One button per AccionInteraccion value, filled in Construir. AplicarOpciones only
        /// toggles their visibility and never adds or removes them.
        /// </summary>
        private readonly Dictionary<AccionInteraccion, Button> _botonesAccion = new();
        /// <summary>
        /// The inventory line the equip button acts on; null hides that button.
        /// </summary>
        private LineaInventario? _equipable;
        internal PanelContainer _examen = null!;
        internal Label _tituloExamen = null!;
        internal Label _lineasExamen = null!;
        internal PanelContainer _confirmacion = null!;
        internal PanelContainer _apuntar = null!;
        private Label _mensajeConfirmacion = null!;
        internal CheckBox _comprendo = null!;
        internal Button _confirmar = null!;
        /// <summary>
        /// Token of the last acknowledgement put on screen, so repeated change events don't reset
        /// the checkbox for the same acknowledgement.
        /// </summary>
        private string _tokenMostrado = string.Empty;
        /// <summary>
        /// Target of the open menu or dialogue. Every request sent from the buttons uses it.
        /// </summary>
        internal ObjetivoInteraccion _objetivo;
        /// <summary>
        /// Compared by reference in Actualizar, so an exam object already on screen is not rebuilt.
        /// </summary>
        private VistaExamen? _examenMostrado;
        private ResultadoInteraccion? _resultadoMostrado;
        /// <summary>
        /// Set when an action hides the menu. If the server rejects that action, Actualizar shows
        /// the menu again; any result clears the flag.
        /// </summary>
        private bool _reabrirTrasRechazo;
        /// <summary>
        /// True during a dialogue: set by HablarCon, and by the examine button when the target is a
        /// tile. The continue, trade and quest buttons act only while it holds.
        /// </summary>
        private bool _conversando;
        /// <summary>
        /// True between sending a dialogue or quest request and receiving its result. It blocks
        /// duplicate sends and makes HablarCon wait.
        /// </summary>
        private bool _accionNpcPendiente;
        internal Button _accionNpc = null!;
        internal Button _accionTienda = null!;
        private bool _encargoAceptar;
        internal VBoxContainer _accionesEncargo = null!;
        /// <summary>
        /// Kept index-aligned with the Button children of _accionesEncargo; RefrescarBotonEncargo
        /// pairs them by position.
        /// </summary>
        private IReadOnlyList<BotonEncargo> _botonesEncargo = System.Array.Empty<BotonEncargo>();
        /// <summary>
        /// Distance to the target when the menu or dialogue opened. _Process passes it to
        /// AlcanceInteraccion.SeAlejo.
        /// </summary>
        int _distanciaAlAbrir;
        /// <summary>
        /// Id returned by the last Examinar call. 0 means no exam is awaited, so any exam that
        /// arrives later is ignored.
        /// </summary>
        internal long _solicitudExamen;
        /// <summary>
        /// True while any of the four panels is showing.
        /// </summary>
        public bool MenuVisible => _menu.Visible || _examen.Visible || _confirmacion.Visible || _apuntar.Visible;
        public bool EsperandoCasilla => _conexion.Interacciones.EsperandoCasilla;
        public bool EsperandoObjetivo => _conexion.Interacciones.ObjetoApuntado is not null;
        // Las ventanitas de acciones, examen, confirmación y apuntado, en coordenadas
        // globales del árbol, para que el cursor no pase al juego de detrás.
        public bool RecibePuntero(Vector2 punto)
        {
            // The panels are tested in order and the first one that accepts the point ends the
            // search.
            PanelContainer[] paneles = { _menu, _examen, _confirmacion, _apuntar };
            foreach (var panel in paneles)
            {
                Rect2 rect = panel.GetGlobalRect();
                // Each panel's visibility in the tree and its global rectangle go to the shared
                // menu policy, which decides whether the point belongs to it.
                if (PoliticaMenuContextual.RecibePuntero(panel.IsVisibleInTree(), new RectanguloHud(
                        rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y), punto.X, punto.Y))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Needs the node in the tree, because it reads GetViewport. The panels are built before
        /// the event subscriptions, so the handlers always find their controls.
        /// </summary>
        public void Configurar(ConexionServidor conexion, System.Func<string, string> traducir)
        {
            _conexion = conexion;
            _tr = traducir;
            // The full-screen root ignores the mouse so clicks fall through to the game. Only the
            // panels, each built with MouseFilter Stop, capture input.
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            Construir();
            GetViewport().SizeChanged += AjustarMenuAlViewport;
            _conexion.InteraccionCambio += Actualizar;
            _conexion.Interacciones.Reiniciado += Reiniciar;
            // Al cambiar el idioma se rearman el examen, la confirmación y el resultado.
            TextosLocalizados.ConTraduccion(this, _ =>
            {
                if (_examenMostrado != null) _lineasExamen.Text = CuerpoDelExamen(_examenMostrado);
                if (_conexion.ConfirmacionInteraccion != null)
                    _mensajeConfirmacion.Text = _tr(_conexion.ConfirmacionInteraccion.MensajeClave);
                if (_resultadoMostrado != null) _resultado.Text = _tr(_resultadoMostrado.MensajeClave);
            });
        }

        public override void _ExitTree()
        {
            // If Configurar never ran, nothing was subscribed and there is nothing to remove.
            if (_conexion == null) return;
            GetViewport().SizeChanged -= AjustarMenuAlViewport;
            _conexion.InteraccionCambio -= Actualizar;
            _conexion.Interacciones.Reiniciado -= Reiniciar;
        }

        /// <summary>
        /// Opens the action menu at a screen point. A target that is an NPC in the list of seen
        /// entities is sent to HablarCon instead.
        /// </summary>
        public void Mostrar(ObjetivoInteraccion objetivo, Vector2 posicionPantalla)
        {
            // Hablar al NPC es un gesto: va el diálogo --el examen con sus casillas--,
            // no la ventanita de acciones.
            if (objetivo.Tipo == TipoObjetivoInteraccion.Entidad &&
                _conexion.Otras.TryGetValue(objetivo.Id, out var entidad) &&
                FormasNpc.EsNpc(entidad.Forma))
            {
                HablarCon(objetivo);
                return;
            }
            // CerrarMenu also hides the exam, confirmation and targeting panels, and sets
            // _solicitudExamen to 0 so a late exam answer no longer shows.
            CerrarMenu();
            _conversando = false;
            _accionNpc.Visible = false;
            PonerBotonesEncargo(System.Array.Empty<BotonEncargo>());
            _accionTienda.Visible = false;
            _objetivo = objetivo;
            // Measured now so _Process can tell when the player has walked away from this target.
            _distanciaAlAbrir = DistanciaAlObjetivo();
            AplicarOpciones(objetivo);
            _resultado.Text = string.Empty;
            _resultado.Visible = false;
            _posicionMenuSolicitada = posicionPantalla;
            _menu.Visible = true;
            // Layout runs after the menu becomes visible, and the list then scrolls back to the
            // top for the new target.
            AjustarMenuAlViewport();
            _desplazamientoMenu.ScrollVertical = 0;
        }
        // Las acciones que admite el objeto y si el jugador puede equiparse con él.
        private void AplicarOpciones(ObjetivoInteraccion objetivo)
        {
            // Las opciones de un objeto del inventario dependen de si es una bolsa:
            // el objetivo lo lleva el elemento mismo, y la vista del contenedor
            // dice si la bolsa está abierta.
            var pieza = objetivo.Tipo == TipoObjetivoInteraccion.ObjetoInventario
                ? _conexion.Contenedores.Values.SelectMany(c => c.Elementos)
                    .FirstOrDefault(e => e.InstanciaId == objetivo.Id)
                : null;
            // default(ObjetoDelMenu) stands for a target that is not an inventory item or is not
            // found in any container. Otherwise the record holds three flags: whether the item is
            // a container, whether its own container view is open, and what VistaBolsa.SeLleva
            // reports for its line.
            var ficha = pieza == null
                ? default(ObjetoDelMenu)
                : new ObjetoDelMenu(pieza.EsContenedor, _conexion.Contenedores.ContainsKey(pieza.InstanciaId),
                    VistaBolsa.SeLleva(pieza.Linea));
            OpcionesMenu opciones = PoliticaMenuContextual.Opciones(objetivo.Tipo, ficha);
            foreach ((AccionInteraccion accion, Button boton) in _botonesAccion)
                boton.Visible = opciones.Acciones.Contains(accion);
            // The equip button appears only when the policy allows equipping and the item was
            // actually found.
            _equipable = opciones.Equipar ? pieza?.Linea : null;
            _botonEquipar.Visible = _equipable != null;
        }
        // La ventanita de acciones cabe en la ventana entera; si no cabe, se encoge
        // y da alto a su lista con barra.
        private void AjustarMenuAlViewport()
        {
            // Keeps an 8-pixel margin on each side. Example: on a 1280×720 viewport, 1264×1248 is
            // available before the menu must shrink.
            Vector2 disponible = GetViewportRect().Size - Vector2.One * 16f;
            float relleno = _menu.GetThemeStylebox("panel").GetMinimumSize().Y;
            // The width is at least 240 but never more than the available space. The height is the
            // list's minimum height plus the panel's vertical padding, capped at the available
            // height. Example: content of 900 plus 20 padding on a 720-high window gives 704, and
            // the scroll bar takes over.
            _menu.Size = new Vector2(
                Mathf.Min(Mathf.Max(240f, _menu.GetCombinedMinimumSize().X), Mathf.Max(1f, disponible.X)),
                Mathf.Min(_accionesMenu.GetCombinedMinimumSize().Y + relleno,
                    Mathf.Max(1f, disponible.Y)));
            // Example: a 240-wide menu on a 1280 window leaves libre.X = 1032, so a requested X of
            // 1200 is pulled back to 1032. Math.Max(8, …) keeps the upper bound from dropping
            // below the lower one when the menu fills the screen.
            Vector2 libre = GetViewportRect().Size - _menu.Size - Vector2.One * 8f;
            _menu.Position = new Vector2(Mathf.Clamp(_posicionMenuSolicitada.X, 8f, Mathf.Max(8f, libre.X)),
                Mathf.Clamp(_posicionMenuSolicitada.Y, 8f, Mathf.Max(8f, libre.Y)));
            // Deferred so the container has finished laying out before the focused button is
            // scrolled into view.
            Callable.From(MantenerFocoMenu).CallDeferred();
        }

        private void MantenerFocoMenu()
        {
            // Only a focused button inside the action list is scrolled into view; focus elsewhere
            // is left alone.
            if (!_menu.Visible) return;
            Control dueñoFoco = GetViewport().GuiGetFocusOwner();
            if (dueñoFoco != null && _accionesMenu.IsAncestorOf(dueñoFoco))
                _desplazamientoMenu.EnsureControlVisible(dueñoFoco);
        }

        // El examen se coloca sobre el hueco que dejan los paneles de alrededor;
        // un hueco demasiado pequeño se ignora.
        public void ColocarDialogo(Rect2 hueco)
        {
            // A gap smaller than 240×200 keeps the previous placement.
            if (hueco.Size.X < 240f || hueco.Size.Y < 200f) return;
            // The exam is built anchored to the right edge. Setting all anchors to zero makes
            // Position and Size absolute, so they follow the gap exactly.
            if (_examen.AnchorLeft != 0f || _examen.AnchorRight != 0f || _examen.AnchorTop != 0f
                || _examen.AnchorBottom != 0f)
                _examen.AnchorLeft = _examen.AnchorRight = _examen.AnchorTop = _examen.AnchorBottom = 0f;
            // Each value is written only when it differs, so calls with the same gap change
            // nothing.
            if (_examen.Position != hueco.Position) _examen.Position = hueco.Position;
            if (_examen.Size != hueco.Size) _examen.Size = hueco.Size;
        }
        // Abre la ventanita de acciones de un objeto del inventario, hacia el centro de la pantalla.
        public void MostrarObjeto(long instanciaId)
        {
            // Shifts the centre left by half the 240-pixel minimum menu width.
            // AjustarMenuAlViewport still clamps the final position.
            Vector2 punto = GetViewportRect().Size / 2f - new Vector2(120f, 200f);
            Mostrar(ObjetivoInteraccion.ParaObjetoInventario(instanciaId), punto);
        }

        /// <summary>
        /// Closes every panel and drops any pending exam, dialogue request and targeting gesture.
        /// _objetivo and the shown exam and result are kept.
        /// </summary>
        public void CerrarMenu()
        {
            _conexion.Interacciones.CerrarContexto();
            _solicitudExamen = 0;
            _conversando = false;
            _accionNpcPendiente = false;
            _menu.Visible = false;
            _examen.Visible = false;
            _confirmacion.Visible = false;
            _reabrirTrasRechazo = false;
            CancelarAccionApuntada();
        }
        // Antes de una acción directa sobre el juego se pliegan las ventanitas.
        public void PrepararAccionDirecta()
        {
            // After this, a rejection of an earlier action will not reopen the menu, because
            // _reabrirTrasRechazo ends up false.
            CerrarMenu();
            _reabrirTrasRechazo = false;
            _menu.Visible = false;
            _confirmacion.Visible = false;
            CancelarAccionApuntada();
        }

        public void CancelarAccionApuntada()
        {
            // The gesture state is cleared before the prompt is hidden, so ElegirObjetivo no
            // longer has a pending action to complete.
            _conexion.Interacciones.CancelarApuntado();
            _apuntar.Visible = false;
        }

        // La elección del segundo objetivo --un objeto, un personaje, una casilla--
        // cierra el gesto y envía la acción elegida. Sin gesto pendiente, no se usa.
        public bool ElegirObjetivo(ObjetivoInteraccion objetivo)
        {
            // Returns null when no targeting gesture is pending. The false result tells the caller
            // the choice was not used.
            PeticionInteraccion? peticion = _conexion.Interacciones.ElegirObjetivo(objetivo);
            if (peticion == null) return false;
            _apuntar.Visible = false;
            _conexion.Interactuar(peticion);
            return true;
        }

        private void Construir()
        {
            // The 240-pixel minimum width matches the lower bound applied in
            // AjustarMenuAlViewport.
            _menu = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(240f, 0f) };
            _menu.AddThemeStyleboxOverride("panel", EstiloPanel());
            AddChild(_menu);
            _desplazamientoMenu = new ScrollContainer
            {
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                VerticalScrollMode = ScrollContainer.ScrollMode.Auto, FollowFocus = true
            };
            _menu.AddChild(_desplazamientoMenu);
            // Both the menu and its list re-fit whenever their minimum size changes, for example
            // when translated button texts change length.
            _menu.MinimumSizeChanged += AjustarMenuAlViewport;
            // When the scroll bar's range changes, a deferred call brings the focused button back
            // into view.
            _desplazamientoMenu.GetVScrollBar().Changed +=
                () => Callable.From(MantenerFocoMenu).CallDeferred();
            var panelAcciones = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _accionesMenu = panelAcciones;
            panelAcciones.AddThemeConstantOverride("separation", 4);
            _desplazamientoMenu.AddChild(panelAcciones);
            panelAcciones.MinimumSizeChanged += AjustarMenuAlViewport;
            panelAcciones.AddChild(Boton("interaccion.accion.examinar", () =>
            {
                // Examining a tile counts as a dialogue, so a tile's exam can offer the continue
                // and quest buttons. Any other target leaves dialogue off.
                _conversando = _objetivo.Tipo == TipoObjetivoInteraccion.Casilla;
                _solicitudExamen = _conexion.Examinar(_objetivo);
                // Only the menu is hidden. The context stays open, and the exam panel appears when
                // Actualizar receives the exam with the returned id.
                _menu.Visible = false;
            }));
            _botonEquipar = Boton("interaccion.accion.equipar", () =>
            {
                // Nothing is sent when the line has no slot, but the menu closes either way.
                if (_equipable is { Ranura: { } ranura })
                    _conexion.Equipar(ranura, _equipable.ObjetoId, _equipable.PiezaId);
                CerrarMenu();
            });
            panelAcciones.AddChild(_botonEquipar);
            // One button per enum value, in enum order. AplicarOpciones decides later which ones
            // show.
            foreach (AccionInteraccion accion in System.Enum.GetValues<AccionInteraccion>())
            {
                Button boton = Boton(ClaveAccion(accion), () => Actuar(accion));
                _botonesAccion[accion] = boton;
                panelAcciones.AddChild(boton);
            }
            // Shows the translated message of the latest result. Mostrar clears and hides it for
            // each new target.
            _resultado = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(220f, 42f) };
            panelAcciones.AddChild(_resultado);
            panelAcciones.AddChild(Boton("interaccion.accion.cerrar", CerrarMenu));
            ConstruirExamen();
            ConstruirConfirmacion();
            ConstruirApuntar();
        }

        private void ConstruirExamen()
        {
            // By default it sits against the right edge, spans 12% to 88% of the height and is 352
            // pixels wide. ColocarDialogo can replace this with absolute placement.
            _examen = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Stop,
                AnchorLeft = 1f, AnchorRight = 1f, AnchorTop = 0.12f, AnchorBottom = 0.88f, OffsetLeft = -370f, OffsetRight = -18f };
            _examen.AddThemeStyleboxOverride("panel", EstiloPanel());
            AddChild(_examen);
            var panel = new VBoxContainer();
            panel.AddThemeConstantOverride("separation", 8);
            _examen.AddChild(panel);
            _tituloExamen = new Label { HorizontalAlignment = HorizontalAlignment.Center,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart }
                .ConTraduccion(control => control.Text = TituloDelExamen());
            panel.AddChild(_tituloExamen);
            var desplazamiento = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
            panel.AddChild(desplazamiento);
            _lineasExamen = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            desplazamiento.AddChild(_lineasExamen);
            // The continue button sends a plain Usar on the target. It stays disabled until the
            // result clears _accionNpcPendiente and RefrescarBotonEncargo re-enables it according
            // to range.
            _accionNpc = Boton("npc.encargo.continuar", () =>
            {
                if (!_conversando || _accionNpcPendiente) return;   // un doble clic no son dos envíos
                _accionNpcPendiente = true;
                _accionNpc.Disabled = true;
                _conexion.Interactuar(new PeticionInteraccion(AccionInteraccion.Usar,
                    _objetivo, ObjetivoInteraccion.Ninguno, Cantidad: 1));
            });
            _accionNpc.Visible = false;
            // Order in the panel: quest buttons, the continue button, the trade button, then
            // close.
            _accionesEncargo = new VBoxContainer { Visible = false };
            _accionesEncargo.AddThemeConstantOverride("separation", 6);
            panel.AddChild(_accionesEncargo);
            panel.AddChild(_accionNpc);
            // The trade button does not set _accionNpcPendiente. It sends the request and closes
            // every panel at once.
            _accionTienda = Boton("tienda.accion.comerciar", () =>   // el diálogo de la tienda
            {
                if (!_conversando || _accionTienda.Disabled) return;   // aún muy lejos
                _conexion.Interactuar(new PeticionInteraccion(AccionInteraccion.Usar,
                    _objetivo, ObjetivoInteraccion.Ninguno, Cantidad: 1));
                CerrarMenu();
            });
            _accionTienda.Visible = false;
            panel.AddChild(_accionTienda);
            panel.AddChild(Boton("interaccion.accion.cerrar", CerrarMenu));
        }

        /// <summary>
        /// Starts a dialogue by requesting an exam of the target; the panel opens once Actualizar
        /// receives the answer with that id.
        /// </summary>
        public void HablarCon(ObjetivoInteraccion objetivo)
        {
            if (_accionNpcPendiente) return;   // una respuesta a medio procesar: se aguarda
            CerrarMenu();
            _objetivo = objetivo;
            _distanciaAlAbrir = DistanciaAlObjetivo();
            _conversando = true;
            _accionNpc.Visible = false;
            PonerBotonesEncargo(System.Array.Empty<BotonEncargo>());
            _accionTienda.Visible = false;
            // Marking the connection's current exam and result as already shown makes Actualizar
            // skip those stale objects. Only a new exam with the matching id, or a new result,
            // appears.
            _examenMostrado = _conexion.UltimoExamen;
            _resultadoMostrado = _conexion.UltimaInteraccion;
            _solicitudExamen = _conexion.Examinar(objetivo);
        }
        // La confirmación de una acción arriesgada, centrada: se marca «Comprendo» antes de confirmar.
        private void ConstruirConfirmacion()
        {
            // A 440×270 box centred on the screen.
            _confirmacion = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Stop,
                AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
                OffsetLeft = -220f, OffsetRight = 220f, OffsetTop = -135f, OffsetBottom = 135f };
            _confirmacion.AddThemeStyleboxOverride("panel", EstiloPanel());
            AddChild(_confirmacion);
            var panel = new VBoxContainer();
            panel.AddThemeConstantOverride("separation", 12);
            _confirmacion.AddChild(panel);
            _mensajeConfirmacion = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsVertical = SizeFlags.ExpandFill };
            panel.AddChild(_mensajeConfirmacion);
            _comprendo = new CheckBox { CustomMinimumSize = new Vector2(0f, 48f) }
                .ConTraduccion(control => control.Text = _tr("interaccion.confirmacion.comprendo"));
            // The confirm button stays enabled only while the box is ticked.
            _comprendo.Toggled += marcada => _confirmar.Disabled = !marcada;
            panel.AddChild(_comprendo);
            var botones = new HBoxContainer();
            botones.AddThemeConstantOverride("separation", 8);
            panel.AddChild(botones);
            botones.AddChild(Boton("interaccion.confirmacion.cancelar", CerrarMenu));
            _confirmar = Boton("interaccion.confirmacion.confirmar", Confirmar);
            _confirmar.Disabled = true;
            botones.AddChild(_confirmar);
        }

        private void ConstruirApuntar()
        {
            // A 480×108 strip centred at the bottom, 18 pixels above the edge.
            _apuntar = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Stop,
                AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 1f, AnchorBottom = 1f,
                OffsetLeft = -240f, OffsetRight = 240f, OffsetTop = -126f, OffsetBottom = -18f };
            _apuntar.AddThemeStyleboxOverride("panel", EstiloPanel());
            AddChild(_apuntar);
            var panel = new VBoxContainer();
            panel.AddThemeConstantOverride("separation", 8);
            _apuntar.AddChild(panel);
            panel.AddChild(new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, HorizontalAlignment = HorizontalAlignment.Center }
                .ConTraduccion(control => control.Text = _tr("interaccion.apuntar.seleccionar")));
            panel.AddChild(Boton("interaccion.confirmacion.cancelar", CancelarAccionApuntada));
        }
        /// <summary>
        /// The label is translated again on each language change, and each press runs the given
        /// action.
        /// </summary>
        private Button Boton(string clave, System.Action accion)
        {
            var boton = new Button { CustomMinimumSize = new Vector2(220f, 44f), SizeFlagsHorizontal = SizeFlags.ExpandFill }
                .ConTraduccion(control => control.Text = _tr(clave));
            boton.Pressed += accion;
            return boton;
        }

        private void Actuar(AccionInteraccion accion)
        {
            // Las dos acciones apuntadas piden un segundo objetivo: se pliega la ventanita mientras.
            if (accion is AccionInteraccion.UsarConObjetivo or AccionInteraccion.Soltar)
            {
                // Rather than sending now, the action is stored in the targeting state.
                // ElegirObjetivo sends it once the second target is chosen, and the menu comes
                // back if that request is rejected.
                _reabrirTrasRechazo = true;
                _conexion.Interacciones.Apuntar(_objetivo, accion);
                _apuntar.Visible = true;
                _menu.Visible = false;
            }
            else
            {
                _reabrirTrasRechazo = true;
                // Actions without a second target go out at once, with no second target and
                // quantity 1.
                _conexion.Interactuar(new PeticionInteraccion(accion, _objetivo, ObjetivoInteraccion.Ninguno, 1));
                _menu.Visible = false;
            }
        }
        private void Confirmar()
        {
            // Does nothing unless the box is ticked, the state still holds the confirmation as
            // current, and the connection has an acknowledgement whose token can be sent back.
            if (!_comprendo.ButtonPressed || !_conexion.Interacciones.ConfirmacionVigente ||
                _conexion.ConfirmacionInteraccion is not { } acuse) return;
            _conexion.ConfirmarInteraccion(acuse.Token);
            _confirmacion.Visible = false;
            // Unticked and disabled again, so the next acknowledgement has to be ticked anew.
            _comprendo.ButtonPressed = false;
            _confirmar.Disabled = true;
        }

        /// <summary>
        /// Runs on the interaction state's reset event and returns every panel and remembered value
        /// to empty.
        /// </summary>
        private void Reiniciar()
        {
            CerrarMenu();
            _objetivo = ObjetivoInteraccion.Ninguno;
            _examenMostrado = null;
            _resultadoMostrado = null;
            // Clearing the token lets an acknowledgement with the same token show again after the
            // reset.
            _tokenMostrado = string.Empty;
            _resultado.Text = string.Empty;
            // With no exam remembered, the title falls back to the generic key.
            _tituloExamen.Text = TituloDelExamen();
            _lineasExamen.Text = string.Empty;
            _mensajeConfirmacion.Text = string.Empty;
            _comprendo.ButtonPressed = false;
            _confirmar.Disabled = true;
        }

        /// <summary>
        /// Runs on each change event from the connection. Three independent blocks handle the exam,
        /// the acknowledgement and the result, and each compares against what is already shown so
        /// repeated events redo nothing.
        /// </summary>
        private void Actualizar()
        {
            // Se muestra solo el examen de la petición propia.
            if (_conexion.UltimoExamen is { } examen && _solicitudExamen > 0 &&
                _conexion.IdUltimoExamen == _solicitudExamen && !ReferenceEquals(examen, _examenMostrado))
            {
                _examenMostrado = examen;
                _tituloExamen.Text = TituloDelExamen();
                _lineasExamen.Text = CuerpoDelExamen(examen);
                _examen.Visible = true;
                // Un botón por cada misión que ofrece este NPC.
                PonerBotonesEncargo(_conversando && examen.Tipo == TipoObjetivoInteraccion.Entidad
                    ? BotonesDelNpc() : System.Array.Empty<BotonEncargo>());
                // The continue button shows only in a dialogue without per-quest buttons, on an
                // entity or tile exam that has an accept or deliver line.
                _accionNpc.Visible = _conversando && _botonesEncargo.Count == 0 &&
                    examen.Tipo is TipoObjetivoInteraccion.Entidad or TipoObjetivoInteraccion.Casilla
                    && examen.Lineas.Any(l => l.FormatoClave is "mision.aceptar" or "mision.entregar");
                // When PrimeraAccionEsAceptar gives null, it is treated as false.
                _encargoAceptar = AlcanceInteraccion.PrimeraAccionEsAceptar(
                    examen.Lineas.Select(l => l.FormatoClave)) ?? false;
                _accionTienda.Visible = _conversando && examen.Tipo == TipoObjetivoInteraccion.Entidad
                    && examen.Lineas.Any(l => l.FormatoClave == "tienda.comerciar");
                // Runs after all visibility is set, so texts and enabled states match the player's
                // current range.
                RefrescarBotonEncargo();   // el estado del botón, con el jugador donde está
            }
            // El acuse arriesgado: el token se muestra una sola vez, y el botón de
            // confirmar solo se habilita tras volver a marcar "Comprendo".
            if (_conexion.ConfirmacionInteraccion is { } acuse && _conexion.Interacciones.ConfirmacionVigente &&
                acuse.Token != _tokenMostrado)
            {
                // Remembering the token makes the reset of the checkbox and button below happen
                // once per acknowledgement.
                _tokenMostrado = acuse.Token;
                _mensajeConfirmacion.Text = _tr(acuse.MensajeClave);
                _comprendo.ButtonPressed = false;
                _confirmar.Disabled = true;
                _confirmacion.Visible = true;
            }
            // El cliente es una vista: solo muestra el resultado de su petición.
            if (_conexion.UltimaInteraccion is { } resultado && _conexion.Interacciones.ResultadoVigente &&
                !ReferenceEquals(resultado, _resultadoMostrado))
            {
                _resultadoMostrado = resultado;
                _resultado.Text = _tr(resultado.MensajeClave);
                _resultado.Visible = true;
                // El resultado de una acción pedida al NPC: aceptada, se vuelve a
                // examinar; rechazada, el motivo va delante del examen.
                if (_conversando && _accionNpcPendiente)
                {
                    _accionNpcPendiente = false;
                    RefrescarBotonEncargo();   // los botones vuelven a habilitarse
                    if (resultado.Aceptada)
                    {
                        // The new exam id replaces the old one, so the first block redraws the
                        // dialogue when the answer arrives.
                        _solicitudExamen = _conexion.Examinar(_objetivo);
                    }
                    else
                    {
                        // Example: a rejection message "Too far" is shown as "Too far", a blank
                        // line, then the last exam body.
                        _lineasExamen.Text = _examenMostrado is { } ultimo
                            ? _tr(resultado.MensajeClave) + System.Environment.NewLine
                                + System.Environment.NewLine + CuerpoDelExamen(ultimo)
                            : _tr(resultado.MensajeClave);
                    }
                }
                // Una acción rechazada reabre la ventanita que se plegó al pedirla.
                if (!resultado.Aceptada && _reabrirTrasRechazo) _menu.Visible = true;
                // Cleared for every new result, accepted or not.
                _reabrirTrasRechazo = false;
            }
        }
        // Los botones de encargo del NPC examinado, según las misiones que otorga.
        private IReadOnlyList<BotonEncargo> BotonesDelNpc()
        {
            // If the entity is no longer in the list of seen entities, no quest buttons are shown.
            if (!_conexion.Otras.TryGetValue(_objetivo.Id, out var vista))
                return System.Array.Empty<BotonEncargo>();
            // The NPC is found by its displayed name in the packaged NPC list. An unknown name
            // gives no buttons.
            NpcCliente? npc = NpcsEmpaquetados.DeNombre(vista.Nombre);
            // Quest definitions are reduced to (id, giver id) pairs and matched against the
            // player's missions and the ones they may accept.
            return npc == null ? System.Array.Empty<BotonEncargo>() :
                BotonesEncargo.Para(npc.Id,
                    RenderEncargosAlbor.Definiciones.Select(d => (d.Id, d.OtorganteId)),
                    _conexion.Misiones, _conexion.MisionesAceptables);
        }

        private void PonerBotonesEncargo(IReadOnlyList<BotonEncargo> botones)
        {
            // Los botones llegan con cada examen; se renuevan solo si han cambiado.
            if (botones.SequenceEqual(_botonesEncargo) && _accionesEncargo.GetChildCount() == botones.Count) return;
            _botonesEncargo = botones;
            foreach (Node viejo in _accionesEncargo.GetChildren())
            {
                // RemoveChild comes before QueueFree because freeing is deferred; this way the old
                // buttons stop counting as children right away.
                _accionesEncargo.RemoveChild(viejo);
                viejo.QueueFree();
            }
            foreach (BotonEncargo encargo in botones)
            {
                // Created without text; RefrescarBotonEncargo writes each button's label and
                // enabled state.
                var boton = new Button
                {
                    CustomMinimumSize = new Vector2(220f, 44f),
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                };
                // Each button's handler captures its own quest entry.
                boton.Pressed += () => UsarEncargo(encargo);
                _accionesEncargo.AddChild(boton);
            }
            _accionesEncargo.Visible = botones.Count > 0;
        }

        private void UsarEncargo(BotonEncargo encargo)
        {
            // Disables every quest button at once, then sends a Usar carrying the chosen mission's
            // id.
            if (!_conversando || _accionNpcPendiente) return;   // una doble pulsación no son dos envíos
            _accionNpcPendiente = true;
            foreach (Node viejo in _accionesEncargo.GetChildren())
                if (viejo is Button viejoBoton) viejoBoton.Disabled = true;
            _conexion.Interactuar(new PeticionInteraccion(AccionInteraccion.Usar,
                _objetivo, ObjetivoInteraccion.Ninguno, Cantidad: 1, MisionId: encargo.MisionId));
        }
        // Cierra las ventanitas si el jugador se ha alejado del objetivo.
        public override void _Process(double delta)
        {
            // Only entity and tile targets can go out of range; inventory items never close the
            // panels this way.
            bool ampliado = _objetivo.Tipo is TipoObjetivoInteraccion.Entidad
                or TipoObjetivoInteraccion.Casilla;
            // Compares the current distance with the one measured on opening. When SeAlejo reports
            // the player has moved away, every panel closes.
            if (ampliado && (_menu.Visible || _examen.Visible) &&
                AlcanceInteraccion.SeAlejo(_distanciaAlAbrir, _conexion.MiPosicion, PosicionDelObjetivo()))
            {
                CerrarMenu();
                return;
            }
            // En un diálogo, el estado de los botones sigue a la distancia del jugador.
            if (_conversando && (_accionNpc.Visible || _accionTienda.Visible || _accionesEncargo.Visible) &&
                !_accionNpcPendiente) RefrescarBotonEncargo();
        }

        // La posición del objetivo: la suya propia si es una casilla, o la de la entidad vista.
        private Posicion? PosicionDelObjetivo()
        {
            if (_objetivo.Tipo is TipoObjetivoInteraccion.Casilla)
                return _objetivo.Posicion;
            // Null when the entity is not in the list of seen entities, which DistanciaAlObjetivo
            // turns into 0.
            return _conexion.Otras.TryGetValue(_objetivo.Id, out var entidad) ? entidad.Posicion : null;
        }

        private int DistanciaAlObjetivo()
        {
            if (PosicionDelObjetivo() is not { } posicion) return 0;
            return _conexion.MiPosicion.DistanciaEn(posicion);
        }

        // Los textos y el estado de los botones del diálogo según si el jugador
        // está al alcance del objetivo.
        private void RefrescarBotonEncargo()
        {
            // One range check feeds the continue, trade and quest buttons alike.
            bool alAlcance = AlcanceInteraccion.AlcanzaAccion(
                _conexion.MiPosicion, PosicionDelObjetivo());
            (string claveAccion, bool habilitado) =
                AlcanceInteraccion.BotonEncargo(_encargoAceptar, alAlcance);
            string textoAccion = _tr(claveAccion);
            if (_accionNpc.Text != textoAccion) _accionNpc.Text = textoAccion;
            // Writes only when the state is wrong. Example: habilitado true while Disabled is true
            // are equal, so Disabled becomes false.
            if (_accionNpc.Disabled == habilitado) _accionNpc.Disabled = !habilitado;
            (string claveTienda, bool habilitadoTienda) =
                AlcanceInteraccion.BotonComerciar(alAlcance);
            string textoTienda = _tr(claveTienda);
            if (_accionTienda.Text != textoTienda) _accionTienda.Text = textoTienda;
            if (_accionTienda.Disabled == habilitadoTienda) _accionTienda.Disabled = !habilitadoTienda;
            // Una fila por misión, con su nombre y habilitada solo al alcance.
            for (int indice = 0; indice < _botonesEncargo.Count && indice < _accionesEncargo.GetChildCount(); indice++)
            {
                if (_accionesEncargo.GetChild(indice) is not Button boton) continue;
                (string clave, bool posible) =
                    AlcanceInteraccion.BotonDeEncargo(_botonesEncargo[indice].Entregar, alAlcance);
                // The translated key is a format string, and the translated mission name fills its
                // first placeholder.
                string texto = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _tr(clave), _tr(_botonesEncargo[indice].NombreClave));
                if (boton.Text != texto) boton.Text = texto;
                // A pending request keeps every quest button disabled even when the player is in
                // range.
                bool nuevo = !posible || _accionNpcPendiente;
                if (boton.Disabled != nuevo) boton.Disabled = nuevo;
            }
        }

        private string TituloDelExamen()
        {
            // The title comes from the presented exam; when there is none, or it has no title, the
            // generic key is used.
            string clave = _examenMostrado == null ? "interaccion.titulo" : Presentar(_examenMostrado).Titulo ?? "interaccion.titulo";
            return _tr(clave);
        }

        // El cuerpo del examen, un renglón por línea, en el idioma actual.
        private string CuerpoDelExamen(VistaExamen examen)
            => string.Join(System.Environment.NewLine, Presentar(examen).Lineas.Select(Formatear));

        private (string? Titulo, IReadOnlyList<LineaExamen> Lineas) Presentar(VistaExamen examen)
        {
            // The NPC name is used only when the current target is an entity that is an NPC.
            string? nombreNpc = _objetivo.Tipo == TipoObjetivoInteraccion.Entidad
                && _conexion.Otras.TryGetValue(_objetivo.Id, out var persona)
                && FormasNpc.EsNpc(persona.Forma) ? persona.Nombre : null;
            // The board name is looked up only for a tile target while a map is loaded, using the
            // map id and the tile's coordinates and floor.
            string? nombreTablon = _conexion.Mapa is { } mapa && _objetivo.Tipo == TipoObjetivoInteraccion.Casilla
                ? RenderEncargosAlbor.NombreDeTablon(new PuntoMarca(
                    mapa.Id, _objetivo.Posicion.X, _objetivo.Posicion.Y, _objetivo.Posicion.Piso))
                : null;
            return PresentacionExamen.Partir(examen, nombreNpc, nombreTablon);
        }

        private string Formatear(LineaExamen linea)
        {
            // Each argument is turned into text by its type: a translation key is translated, user
            // text passes through unchanged, and anything else is a number written in the current
            // culture.
            var argumentos = linea.Argumentos.Select<ArgumentoExamen, object>(argumento => argumento.Tipo switch
            {
                TipoArgumentoExamen.ClaveTraduccion => _tr(argumento.Texto!),       // una clave, en el idioma del jugador
                TipoArgumentoExamen.TextoUsuario => argumento.Texto!,            // texto libre: se pinta tal cual
                _ => argumento.Numero
                    .ToString(System.Globalization.CultureInfo.CurrentCulture)   // un número, en la cultura del jugador
            }).ToArray();
            // The line's own key, once translated, is the format string, and the arguments fill
            // its placeholders by position.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, _tr(linea.FormatoClave), argumentos);
        }

        /// <summary>
        /// Any action not listed, Soltar included, gets the drop key.
        /// </summary>
        private static string ClaveAccion(AccionInteraccion accion) => accion switch
        {
            AccionInteraccion.Usar => "interaccion.accion.usar",
            AccionInteraccion.UsarConObjetivo => "interaccion.accion.usar_con_objetivo",
            AccionInteraccion.Abrir => "interaccion.accion.abrir",
            AccionInteraccion.Cerrar => "interaccion.accion.cerrar",
            AccionInteraccion.Recoger => "interaccion.accion.recoger",
            AccionInteraccion.Mover => "interaccion.accion.mover",
            _ => "interaccion.accion.soltar"
        };
        /// <summary>
        /// Returns a new style object on each call, with a 2-pixel border and 5-pixel corners.
        /// </summary>
        private static StyleBoxFlat EstiloPanel()
        {
            // El marco de los paneles, con los colores del tema.
            var caja = new StyleBoxFlat { BgColor = TemaCristal.Fondo, BorderColor = TemaCristal.Plata,
                BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
                CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5 };
            // These top and bottom content margins are part of the panel's minimum size that
            // AjustarMenuAlViewport adds to the list height.
            caja.ContentMarginLeft = 10f;
            caja.ContentMarginTop = 10f;
            caja.ContentMarginRight = 10f;
            caja.ContentMarginBottom = 10f;
            return caja;
        }
    }
}
