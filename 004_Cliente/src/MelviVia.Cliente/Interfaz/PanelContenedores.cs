/*
 * A Godot HUD panel that shows a vertical, scrollable stack of windows, one per container the
 * client has asked for or that the connection allows it to show. Each window lets the user open
 * nested containers, request actions on an item, or move part of a stack into another open
 * container. `Configurar` must run before anything else: it stores the connection and translator,
 * builds the scroll band, and subscribes to the connection's change and reset events. On each
 * change event, missing windows are created and existing ones repainted from the connection's
 * container views. Then every window's destination list is rebuilt from the open windows plus the
 * root (id 0).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Reglas;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz;

public partial class PanelContenedores : Control, IPanelHud
{
    private ConexionServidor _conexion = null!;
    /// <summary>
    /// Translator from a text key to display text. It is reused by every label and by the
    /// translation callback, so it must be set before `Construir` or `CrearVentana` run.
    /// </summary>
    private Func<string, string> _tr = null!;
    private ScrollContainer _banda = null!;
    private VBoxContainer _ventanas = null!;
    /// <summary>
    /// Windows keyed by container id, where 0 is the root. The keys also decide which destinations
    /// every window offers.
    /// </summary>
    internal readonly Dictionary<long, Ventana> _abiertas = new();
    /// <summary>
    /// Ids the user asked to open or that the connection allows. An id can sit here before its view
    /// arrives. Only `Cerrar` and `ReiniciarVentanas` remove entries.
    /// </summary>
    private readonly HashSet<long> _solicitadas = new();

    /// <summary>
    /// Widgets and client-side state of one container window. `Elementos` mirrors the list rows,
    /// and `Destinos` mirrors the destination dropdown items.
    /// </summary>
    internal sealed class Ventana
    {
        public required PanelContainer Panel { get; init; }
        public required Label Titulo { get; init; }
        public required Label Estado { get; init; }
        public required ItemList Lista { get; init; }
        public required Button Abrir { get; init; }
        public required Button Acciones { get; init; }
        public required OptionButton Destino { get; init; }
        public required SpinBox Cantidad { get; init; }
        public required Button Mover { get; init; }
        public List<ElementoContenedor> Elementos { get; } = [];
        /// <summary>
        /// Index i of the `Destino` dropdown maps to `Destinos[i]`. The disabled placeholder item
        /// shown when there is no destination has no entry here.
        /// </summary>
        public List<long> Destinos { get; } = [];
        /// <summary>
        /// -1 means nothing is selected. This gates the open, actions and move buttons.
        /// </summary>
        public int Seleccion { get; set; } = -1;
    }

    public event Action<long>? InteraccionSolicitada;
    public event Action? CierreSolicitado;

    public void Configurar(ConexionServidor conexion, Func<string, string> traducir)
    {
        _conexion = conexion;
        _tr = traducir;
        // Los contenedores abiertos coexisten con los movimientos de terreno y ataque.
        MouseFilter = MouseFilterEnum.Ignore;
        Construir();
        _conexion.ContenedoresCambio += Actualizar;
        _conexion.ContenedoresReiniciados += ReiniciarVentanas;
        // `Pintar` resets the selection and quantity, so both are saved and restored.
        // `Seleccionar` runs first to raise `MaxValue` back to the item's quantity. Otherwise the
        // saved quantity would be clamped to 1.
        this.ConTraduccion(_ =>
        {
            foreach (var (id, ventana) in _abiertas)
                if (_conexion.Contenedores.TryGetValue(id, out var vista))
                {
                    var seleccion = ventana.Seleccion;
                    var cantidad = ventana.Cantidad.Value;
                    Pintar(ventana, vista);
                    if (seleccion >= 0 && seleccion < ventana.Elementos.Count)
                    {
                        ventana.Lista.Select(seleccion, true);
                        Seleccionar(id, seleccion);
                        ventana.Cantidad.Value = cantidad;
                    }
                }
            // Rebuilds the dropdowns so destination names are translated again.
            ActualizarDestinos();
        });
    }

    public override void _ExitTree()
    {
        // Guards the case where the node leaves the tree without `Configurar` having run.
        if (_conexion != null)
        {
            _conexion.ContenedoresCambio -= Actualizar;
            _conexion.ContenedoresReiniciados -= ReiniciarVentanas;
        }
    }


    private void Construir()
    {
        _banda = new ScrollContainer
        {
            // El usuario no necesita una barra horizontal para recorrer las ventanas.
            // El desplazamiento con rueda sigue disponible como respaldo si la banda crece.
            MouseFilter = MouseFilterEnum.Stop,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            Visible = true,
        };
        AddChild(_banda);
        _banda.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _ventanas = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _ventanas.AddThemeConstantOverride("separation", 10);
        _banda.AddChild(_ventanas);
    }

    // El menú del HUD pide la raíz; los contenedores anidados se añaden desde la
    // sincronización general.
    public void AbrirDesdeHud() => Abrir(0);

    internal void Abrir(long contenedorId)
    {
        _solicitadas.Add(contenedorId);
        // The root is requested directly. A nested container is opened through an Open interaction
        // on its inventory object, with quantity 1.
        if (contenedorId == 0) _conexion.PedirContenedor(contenedorId);
        else _conexion.Interactuar(new PeticionInteraccion(AccionInteraccion.Abrir,
            ObjetivoInteraccion.ParaObjetoInventario(contenedorId), ObjetivoInteraccion.Ninguno, 1, 0, null));
        // If a view for the id is already cached, the window is painted now instead of waiting for
        // the next change event.
        if (_conexion.Contenedores.ContainsKey(contenedorId)) Actualizar();
    }

    // Añade los contenedores que la conexión permite mostrar y pinta sus ventanas.
    private void Actualizar()
    {
        foreach (long id in _conexion.Contenedores.Keys)
            if (_conexion.VentanaContenedorPermitida(id)) _solicitadas.Add(id);

        // Requested ids with no view yet are skipped here and picked up by a later change event.
        foreach (long id in _solicitadas.ToList())
            if (_conexion.Contenedores.TryGetValue(id, out var vista))
            {
                // Reuses the existing window so only new containers add panels.
                var ventana = _abiertas.GetValueOrDefault(id) ?? CrearVentana(id);
                Pintar(ventana, vista);
            }
        ActualizarDestinos();
    }

    private Ventana CrearVentana(long id)
    {
        // A minimum height of 260 keeps each window readable when several are stacked in the band.
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0, 260),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        panel.AddThemeStyleboxOverride("panel", EstiloPanel());
        _ventanas.AddChild(panel);
        var margen = new MarginContainer();
        margen.AddThemeConstantOverride("margin_left", 10);
        margen.AddThemeConstantOverride("margin_top", 10);
        margen.AddThemeConstantOverride("margin_right", 10);
        margen.AddThemeConstantOverride("margin_bottom", 10);
        panel.AddChild(margen);
        var contenido = new VBoxContainer();
        contenido.AddThemeConstantOverride("separation", 6);
        margen.AddChild(contenido);
        var cabecera = new HBoxContainer();
        contenido.AddChild(cabecera);
        var titulo = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        cabecera.AddChild(titulo);
        var cerrar = new Button().ConTraduccion(control => control.Text = _tr("contenedor.accion.cerrar"));
        cerrar.Pressed += () => Cerrar(id);
        cabecera.AddChild(cerrar);
        var estado = EtiquetasPanelHud.TextoLargo(string.Empty, 16);
        contenido.AddChild(estado);
        var lista = new ItemList
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SelectMode = ItemList.SelectModeEnum.Single,
            CustomMinimumSize = new Vector2(0, 160),
        };
        contenido.AddChild(lista);
        var abrir = new Button { Disabled = true }.ConTraduccion(control => control.Text = _tr("contenedor.accion.abrir_contenido"));
        contenido.AddChild(abrir);
        var acciones = new Button { Disabled = true }.ConTraduccion(control => control.Text = _tr("interaccion.accion.acciones_objeto"));
        contenido.AddChild(acciones);
        var destino = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        contenido.AddChild(new Label().ConTraduccion(control => control.Text = _tr("contenedor.campo.destino")));
        contenido.AddChild(destino);
        var fila = new HBoxContainer();
        contenido.AddChild(fila);
        var cantidad = new SpinBox { MinValue = 1, MaxValue = 1, Value = 1, Step = 1, AllowGreater = false, AllowLesser = false, SizeFlagsHorizontal = SizeFlags.ExpandFill }
            .ConTraduccion(control => control.TooltipText = _tr("contenedor.campo.cantidad"));
        fila.AddChild(cantidad);
        var mover = new Button { Disabled = true }.ConTraduccion(control => control.Text = _tr("contenedor.accion.mover"));
        fila.AddChild(mover);
        var ventana = new Ventana
        {
            Panel = panel,
            Titulo = titulo,
            Estado = estado,
            Lista = lista,
            Abrir = abrir,
            Acciones = acciones,
            Destino = destino,
            Cantidad = cantidad,
            Mover = mover,
        };
        // Registered before the signal handlers are wired. The handlers look the window up by id,
        // so signals from a window already closed find nothing and return.
        _abiertas[id] = ventana;
        lista.ItemSelected += indice => Seleccionar(id, (int)indice);
        // Activating a row (for example by double-click) opens it directly, without selecting it
        // first.
        lista.ItemActivated += indice => AbrirSeleccionado(id, (int)indice);
        abrir.Pressed += () => AbrirSeleccionado(id, ventana.Seleccion);
        acciones.Pressed += () => InteractuarSeleccionado(id);
        mover.Pressed += () => MoverSeleccionado(id);
        return ventana;
    }

    private void Pintar(Ventana ventana, VistaContenedor vista)
    {
        // The root has a fixed title. Other containers are titled by their object's translated
        // name.
        ventana.Titulo.Text = vista.ContenedorId == 0
            ? _tr("contenedor.raiz")
            : _tr("objeto." + vista.ObjetoId + ".nombre");
        // With no admitted classes the container takes anything. Otherwise the classes' category
        // names are joined with the culture list separator, for example "weapon, key" when the
        // separator is a comma.
        var especializacion = vista.ClasesAdmitidas.Count == 0
            ? _tr("contenedor.estado.sin_restriccion")
            : string.Format(CultureInfo.CurrentCulture, _tr("contenedor.formato.especializacion"),
                string.Join(CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ",
                    vista.ClasesAdmitidas.Select(c => _tr(ClaveCategoria(c)))));
        // The root window omits the used/capacity figures and shows only the specialization.
        ventana.Estado.Text = vista.ContenedorId == 0
            ? especializacion
            : string.Format(CultureInfo.CurrentCulture, _tr("contenedor.formato.capacidad"),
                vista.Elementos.Count, vista.Capacidad, especializacion);
        ventana.Elementos.Clear();
        ventana.Elementos.AddRange(vista.Elementos);
        ventana.Lista.Clear();
        foreach (var elemento in vista.Elementos)
        {
            var indicador = elemento.EsContenedor ? _tr("contenedor.indicador.contenedor") : string.Empty;
            ventana.Lista.AddItem(string.Format(CultureInfo.CurrentCulture, _tr("contenedor.formato.elemento"),
                _tr("objeto." + elemento.Linea.ObjetoId + ".nombre"), elemento.Linea.Cantidad, indicador));
        }
        // The placeholder row is not selectable and has no entry in `Elementos`, so the index
        // guards reject it.
        if (vista.Elementos.Count == 0) ventana.Lista.AddItem(_tr("contenedor.estado.vacio"), null, false);
        // A repaint can reorder or remove items, so the previous selection is dropped and every
        // action button is disabled.
        ventana.Seleccion = -1;
        ventana.Abrir.Disabled = true;
        ventana.Acciones.Disabled = true;
        ventana.Mover.Disabled = true;
        ventana.Cantidad.MaxValue = 1;
        ventana.Cantidad.Value = 1;
    }

    internal void Seleccionar(long id, int indice)
    {
        // Ignores unknown windows and out-of-range indices, including the empty-container
        // placeholder.
        if (!_abiertas.TryGetValue(id, out var ventana) || indice < 0 || indice >= ventana.Elementos.Count) return;
        ventana.Seleccion = indice;
        var elemento = ventana.Elementos[indice];
        ventana.Abrir.Disabled = !elemento.EsContenedor;
        ventana.Acciones.Disabled = false;
        // Moving needs at least one destination, not just a selection.
        ventana.Mover.Disabled = ventana.Destinos.Count == 0;
        // `Math.Max(1, …)` keeps the spin range at least 1. For example, a stack of 5 with the
        // spinner at 8 clamps the value to 5.
        ventana.Cantidad.MaxValue = Math.Max(1, elemento.Linea.Cantidad);
        if (ventana.Cantidad.Value > ventana.Cantidad.MaxValue) ventana.Cantidad.Value = ventana.Cantidad.MaxValue;
    }

    // Solo pregunta si el objeto es un contenedor; el servidor conserva la autoridad final.
    private void AbrirSeleccionado(long id, int indice)
    {
        if (!_abiertas.TryGetValue(id, out var ventana) || indice < 0 || indice >= ventana.Elementos.Count) return;
        var elemento = ventana.Elementos[indice];
        if (elemento.EsContenedor) Abrir(elemento.InstanciaId);
    }

    private void MoverSeleccionado(long id)
    {
        // Needs a valid item selection and a valid destination index, since `Destinos` parallels
        // the dropdown items.
        if (!_abiertas.TryGetValue(id, out var ventana) || ventana.Seleccion < 0 || ventana.Seleccion >= ventana.Elementos.Count || ventana.Destino.Selected < 0 || ventana.Destino.Selected >= ventana.Destinos.Count)
            return;
        var elemento = ventana.Elementos[ventana.Seleccion];
        var contenedorId = ventana.Destinos[ventana.Destino.Selected];
        // The spinner's double value is cast to a whole quantity.
        _conexion.MoverObjetoContenedor(elemento.InstanciaId, contenedorId, (long)ventana.Cantidad.Value);
    }

    private void InteractuarSeleccionado(long id)
    {
        // The item's instance id is raised as an event, so the host decides which interaction menu
        // to show.
        if (_abiertas.TryGetValue(id, out var ventana) && ventana.Seleccion >= 0 && ventana.Seleccion < ventana.Elementos.Count)
            InteraccionSolicitada?.Invoke(ventana.Elementos[ventana.Seleccion].InstanciaId);
    }

    // Cada ventana conserva la raíz como destino alcanzable.
    private void ActualizarDestinos()
    {
        foreach (var (id, ventana) in _abiertas)
        {
            // Remembers the selected destination id so it can be re-selected after the rebuild. -1
            // stands for none.
            var actual = ventana.Destino.Selected >= 0 && ventana.Destino.Selected < ventana.Destinos.Count ? ventana.Destinos[ventana.Destino.Selected] : -1L;
            ventana.Destinos.Clear();
            ventana.Destino.Clear();
            // The root is always offered, even if its window is not open. For example, with
            // windows 7 and 12 open, window 7 offers [0, 12] and window 12 offers [0, 7].
            foreach (long destino in _abiertas.Keys.Append(0L).Distinct().Order())
            {
                if (destino == id) continue;
                ventana.Destinos.Add(destino);
                var vistaDestino = _conexion.Contenedores.GetValueOrDefault(destino);
                ventana.Destino.AddItem(destino == 0 ? _tr("contenedor.raiz") : _tr("objeto." + vistaDestino?.ObjetoId + ".nombre"), -1);
            }
            var indice = ventana.Destinos.IndexOf(actual);
            // If the previous destination is gone, `IndexOf` returns -1 and the first entry (the
            // root, when present) is selected.
            if (ventana.Destino.ItemCount > 0) ventana.Destino.Select(Math.Max(0, indice));
            else
            {
                // Reached only by the root window when no other window is open. A disabled hint
                // item is shown, and `Destinos` stays empty so the move button stays disabled.
                ventana.Destino.AddItem(_tr("contenedor.destino.abrir_otro"), -1);
                ventana.Destino.SetItemDisabled(0, true);
                ventana.Destino.Select(0);
            }
            ventana.Mover.Disabled = ventana.Seleccion < 0 || ventana.Destinos.Count == 0;
        }
    }

    // Una desconexión invalida identificadores y destinos anteriores.
    private void ReiniciarVentanas()
    {
        foreach (var ventana in _abiertas.Values)
        {
            // Hidden at once because `QueueFree` only frees the node at the end of the frame.
            ventana.Panel.Hide();
            ventana.Panel.QueueFree();
        }
        _abiertas.Clear();
        _solicitadas.Clear();
        // Lets the host close the panel, since no window remains.
        CierreSolicitado?.Invoke();
    }

    internal void Cerrar(long id)
    {
        // Unknown ids return without calling the server.
        if (!_abiertas.Remove(id, out var ventana)) return;
        _conexion.CerrarContenedor(id);
        _solicitadas.Remove(id);
        ventana.Panel.QueueFree();
        // The other windows lose this container as a destination.
        ActualizarDestinos();
        if (_abiertas.Count == 0) CierreSolicitado?.Invoke();
    }

    private static StyleBoxFlat EstiloPanel() => new()
    {
        BgColor = TemaCristal.Fondo,
        BorderColor = TemaCristal.Plata,
        BorderWidthLeft = 2,
        BorderWidthTop = 2,
        BorderWidthRight = 2,
        BorderWidthBottom = 2,
        CornerRadiusTopLeft = 5,
        CornerRadiusTopRight = 5,
        CornerRadiusBottomLeft = 5,
        CornerRadiusBottomRight = 5,
    };

    /// <summary>
    /// Maps a class to the category key shown in the specialization text. The five wearable classes
    /// share the armor key, and any class not listed falls back to the material key.
    /// </summary>
    private static string ClaveCategoria(ClaseObjeto clase) => clase switch
    {
        ClaseObjeto.Moneda => "contenedor.categoria.moneda",
        ClaseObjeto.Consumible => "contenedor.categoria.consumible",
        ClaseObjeto.Arma => "contenedor.categoria.arma",
        ClaseObjeto.Armadura or ClaseObjeto.Casco or ClaseObjeto.Pantalones or ClaseObjeto.Botas or ClaseObjeto.Escudo => "contenedor.categoria.armadura",
        ClaseObjeto.Llave => "contenedor.categoria.llave",
        _ => "contenedor.categoria.material",
    };
}
