/*
 * Builds and refreshes a Godot market terminal: a form for publishing buy or sell orders, and tabs
 * for the order book, the player's own orders and the trade history. The connection holds the
 * latest market view and raises MercadoCambio. Actualizar decides whether that view is new and
 * whether the query helper wants a different one first, and ActualizarVista rebuilds every list
 * from it. Player actions such as filtering, choosing an object or book row, publishing and
 * cancelling only send requests through the connection, and the lists change only when a new view
 * arrives. _Process pumps the query helper each frame, which may emit requests later. Configurar
 * must run before the panel is used, because every handler relies on the connection and translator
 * it stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Mercado;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Terminal de Mercado (12.6 de DISEÑO.md): objetos comerciables, precios
/// netos del 5% y posturas con caducidad. El servidor es la autoridad de todo.
/// </summary>
public partial class PanelMercado : Control, IPanelHud
{
    /// <summary>
    /// Kept parallel to the _objeto dropdown, so dropdown index i is the object id _objetos[i].
    /// </summary>
    private readonly List<string> _objetos = new();
    /// <summary>
    /// Distinct piece ids of free, unbound bag lines for the chosen object when selling, including
    /// 0 for plain stacks. The dropdown shows only the non-zero ones, so its indices map into that
    /// filtered sequence, not into this list.
    /// </summary>
    private readonly List<long> _piezas = new();
    /// <summary>
    /// Mirrors the _libro rows index by index. The non-selectable placeholder row shown when the
    /// book is empty is not stored here, so index checks against Count reject it.
    /// </summary>
    internal readonly List<VistaLineaMercado> _filasLibro = new();
    /// <summary>
    /// Mirrors the _propias rows index by index, with the same placeholder rule as the book.
    /// </summary>
    internal readonly List<VistaOrdenMercado> _ordenes = new();
    /// <summary>
    /// Keeps query state between frames. Avanzar, Recibir and Elegir return an object filter to
    /// request, or null when nothing should be sent.
    /// </summary>
    private readonly ConsultasLibroMercado _consultasLibro = new();

    private ConexionServidor _conexion;
    private Func<string, string> _tr;
    private PanelContainer _panel;
    internal LineEdit _filtro;
    internal OptionButton _tipo;
    internal OptionButton _objeto;
    private Label _tituloPieza;
    private OptionButton _pieza;
    internal SpinBox _cantidad;
    private SpinBox _precio;
    private Label _prevision;
    internal ItemList _libro;
    internal ItemList _propias;
    private ItemList _historial;
    internal Button _cancelar;
    private Button _publicar;
    /// <summary>
    /// Id of the own order picked for cancelling; 0 means none, and every full refresh resets it.
    /// </summary>
    internal long _ordenSeleccionada;
    /// <summary>
    /// Last view object processed. A new view is detected by reference identity, not by content.
    /// </summary>
    private VistaMercado _vistaRecibida;
    /// <summary>
    /// Filter object id of the view currently on screen. It is passed to the query helper so it can
    /// tell whether a request is still needed.
    /// </summary>
    private string _filtroMostrado;

    /// <summary>El jugador pide cerrar el terminal.</summary>
    public event Action CierreSolicitado;

    /// <summary>El jugador pide el taller de fabricación.</summary>
    public event Action FabricacionSolicitada;

    /// <summary>
    /// The order matters: the translator must be stored before Construir, which calls _tr.
    /// Actualizar runs right after subscribing so that a view already held by the connection is
    /// drawn. The translation hook redraws texts only, keeping the player's selections.
    /// </summary>
    public void Configurar(ConexionServidor conexion, Func<string, string> traducir)
    {
        _conexion = conexion;
        _tr = traducir;
        // The root ignores the mouse, while the inner panel below stops it, so only the panel area
        // captures clicks.
        MouseFilter = MouseFilterEnum.Ignore;
        Construir();
        _conexion.MercadoCambio += Actualizar;
        Actualizar();
        this.ConTraduccion(_ => ActualizarVista(soloTextos: true));
    }

    public override void _ExitTree()
    {
        // Unsubscribing stops the connection from calling into a freed node; the null check covers
        // a panel that was never configured.
        if (_conexion is not null)
        {
            _conexion.MercadoCambio -= Actualizar;
        }
    }

    public override void _Process(double delta)
    {
        // The helper receives the elapsed seconds and the shown filter. Here null means "send
        // nothing", unlike PedirMercado(null), which asks for the unfiltered market.
        string pedido = _consultasLibro.Avanzar(delta, _filtroMostrado);
        if (pedido is not null)
        {
            _conexion.PedirMercado(pedido);
        }
    }

    /// <summary>
    /// Builds the whole node tree once: a header, a search row, a two-column order form and three
    /// tabs. Each visible text is registered through ConTraduccion so language changes can rewrite
    /// it.
    /// </summary>
    private void Construir()
    {
        _panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, Visible = true };
        _panel.AddThemeStyleboxOverride("panel", EstiloPanel());
        AddChild(_panel);
        _panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        MarginContainer margen = new();
        margen.AddThemeConstantOverride("margin_left", 14);
        margen.AddThemeConstantOverride("margin_top", 12);
        margen.AddThemeConstantOverride("margin_right", 14);
        margen.AddThemeConstantOverride("margin_bottom", 12);
        _panel.AddChild(margen);

        ScrollContainer scroll = new()
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        margen.AddChild(scroll);

        VBoxContainer contenido = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        contenido.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(contenido);

        // La fabricación vive junto al Mercado (12.8): un objeto fruto de la
        // fabricación se publica aquí.
        HBoxContainer cabecera = new();
        contenido.AddChild(cabecera);
        // The craft button goes into contenido rather than cabecera, so it sits on its own row
        // below the header.
        Button fabricar = new Button { CustomMinimumSize = new Vector2(0, 44) }.ConTraduccion(b =>
            b.Text = _tr("fabricacion.titulo"));
        fabricar.Pressed += () => FabricacionSolicitada?.Invoke();
        contenido.AddChild(fabricar);
        cabecera.AddChild(new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill }.ConTraduccion(l =>
            l.Text = _tr("mercado.titulo")));
        Button cerrar = new Button().ConTraduccion(b => b.Text = _tr("mercado.accion.cerrar"));
        cerrar.Pressed += Cerrar;
        cabecera.AddChild(cerrar);

        HBoxContainer buscador = new();
        contenido.AddChild(buscador);
        _filtro = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill }.ConTraduccion(l =>
            l.PlaceholderText = _tr("mercado.campo.filtro"));
        // Pressing Enter in the field and pressing the refresh button run the same search.
        _filtro.TextSubmitted += _ => ConsultarFiltro();
        buscador.AddChild(_filtro);
        Button buscar = new Button().ConTraduccion(b => b.Text = _tr("mercado.accion.actualizar"));
        buscar.Pressed += ConsultarFiltro;
        buscador.AddChild(buscar);

        GridContainer formulario = new() { Columns = 2 };
        formulario.AddThemeConstantOverride("h_separation", 8);
        formulario.AddThemeConstantOverride("v_separation", 5);
        contenido.AddChild(formulario);

        formulario.AddChild(Etiqueta("mercado.campo.tipo"));
        _tipo = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // TipoElegido reads the selected index, not the item id, and treats it as a sale only when
        // it equals (int)TipoOrden.Venta. The option order here must therefore keep that index and
        // value in line.
        TextosLocalizados.AgregarOpcionTraducida(_tipo, () =>
            _tr("mercado.tipo.compra"), (int)TipoOrden.Compra);
        TextosLocalizados.AgregarOpcionTraducida(_tipo, () =>
            _tr("mercado.tipo.venta"), (int)TipoOrden.Venta);
        _tipo.ItemSelected += _ =>
        {
            ActualizarPiezas();
            ActualizarPrevision();
        };
        formulario.AddChild(_tipo);

        formulario.AddChild(Etiqueta("mercado.campo.objeto"));
        _objeto = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Choosing an object re-enables publishing, rebuilds the piece list for a sale, and asks
        // the server for that object's book.
        _objeto.ItemSelected += _ =>
        {
            _publicar.Disabled = ObjetoElegido() is null;
            ActualizarPiezas();
            ConsultarObjetoElegido();
        };
        formulario.AddChild(_objeto);

        _tituloPieza = Etiqueta("mercado.campo.pieza");
        formulario.AddChild(_tituloPieza);
        _pieza = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // La pieza fija el máximo de unidades que aún se pueden publicar (12.6).
        _pieza.ItemSelected += _ => ActualizarLimiteCantidad();
        formulario.AddChild(_pieza);

        formulario.AddChild(Etiqueta("mercado.campo.cantidad"));
        _cantidad = Numero();
        _cantidad.ValueChanged += _ => ActualizarPrevision();
        formulario.AddChild(_cantidad);

        formulario.AddChild(Etiqueta("mercado.campo.precio"));
        _precio = Numero();
        _precio.ValueChanged += _ => ActualizarPrevision();
        formulario.AddChild(_precio);

        _prevision = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        formulario.AddChild(_prevision);

        _publicar = new Button().ConTraduccion(b => b.Text = _tr("mercado.accion.publicar"));
        _publicar.Pressed += Publicar;
        formulario.AddChild(_publicar);

        TabContainer pestanas = new()
        {
            CustomMinimumSize = new Vector2(0, 190),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        contenido.AddChild(pestanas);

        _libro = CrearLista(pestanas, "mercado.seccion.libro");
        _libro.ItemSelected += ElegirFilaLibro;
        // The tab title comes from the node Name at build time. The translation hook then retitles
        // the tab by its index.
        VBoxContainer propias = new() { Name = _tr("mercado.seccion.ordenes_propias") };
        pestanas.AddChild(propias);
        propias.ConTraduccion(_ => pestanas.SetTabTitle(propias.GetIndex(),
            _tr("mercado.seccion.ordenes_propias")));
        _propias = new ItemList
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _propias.ItemSelected += ElegirOrden;
        propias.AddChild(_propias);
        _cancelar = new Button { Disabled = true }.ConTraduccion(b =>
            b.Text = _tr("mercado.accion.cancelar"));
        _cancelar.Pressed += CancelarSeleccionada;
        propias.AddChild(_cancelar);
        _historial = CrearLista(pestanas, "mercado.seccion.historial");
    }

    private ItemList CrearLista(TabContainer pestanas, string tituloClave)
    {
        ItemList lista = new()
        {
            Name = _tr(tituloClave),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        pestanas.AddChild(lista);
        // Titles are set by tab index, so this stays correct only while the list remains a direct
        // child of pestanas.
        lista.ConTraduccion(_ => pestanas.SetTabTitle(lista.GetIndex(), _tr(tituloClave)));
        return lista;
    }

    private Label Etiqueta(string clave) => new Label().ConTraduccion(l => l.Text = _tr(clave));

    /// <summary>
    /// Both spin boxes are clamped to the range 1 to 1,000,000,000 and refuse values outside it.
    /// ActualizarLimiteCantidad later narrows the quantity ceiling for sales.
    /// </summary>
    private static SpinBox Numero() => new()
    {
        MinValue = 1,
        MaxValue = 1_000_000_000,
        Step = 1,
        Value = 1,
        AllowGreater = false,
        AllowLesser = false,
        SizeFlagsHorizontal = SizeFlags.ExpandFill
    };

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
        CornerRadiusBottomRight = 5
    };

    /// <summary>
    /// IPanelHud: el HUD lo abre según su catálogo de paneles (.DISEÑO.md
    /// 23.17).
    /// </summary>
    public void AbrirDesdeHud() => _conexion.PedirMercado(null);

    private void Cerrar() => CierreSolicitado?.Invoke();

    private void ConsultarFiltro()
    {
        // Leading and trailing spaces are ignored. An empty search asks for the unfiltered market.
        string buscado = _filtro.Text.Trim();
        if (buscado.Length == 0)
        {
            _conexion.PedirMercado(null);
            return;
        }
        // Se busca por identificador interno o por el nombre traducido: el
        // jugador nunca escribe identificadores técnicos (10 de DISEÑO.md).
        string objeto = _conexion.Mercado?.ObjetosComerciables.FirstOrDefault(id =>
            id.Contains(buscado, StringComparison.OrdinalIgnoreCase)
            || _tr("objeto." + id + ".nombre")
                .Contains(buscado, StringComparison.CurrentCultureIgnoreCase));
        if (objeto is not null)
        {
            _conexion.PedirMercado(objeto);
        }
    }

    /// <summary>
    /// Al cambiar el objeto elegido se consulta su libro y sus operaciones
    /// antes de publicar (10.5 de DISEÑO.md).
    /// </summary>
    private void ConsultarObjetoElegido()
    {
        string objeto = ObjetoElegido();
        if (objeto is not null)
        {
            _conexion.PedirMercado(objeto);
        }
    }

    private void Actualizar()
    {
        // A null view clears the panel and resets the query helper. If the same view object is
        // raised again, it is only redrawn.
        VistaMercado vista = _conexion.Mercado;
        if (vista is null)
        {
            _vistaRecibida = null;
            _consultasLibro.Olvidar();
        }
        else if (!ReferenceEquals(vista, _vistaRecibida))
        {
            _vistaRecibida = vista;
            // For a new view, the helper may return another filter it still needs. That request is
            // sent and the redraw is skipped, so the previous content stays until the next answer
            // arrives.
            string respaldo = _consultasLibro.Recibir(vista.FiltroObjetoId);
            if (respaldo is not null)
            {
                _conexion.PedirMercado(respaldo);
                return;
            }
        }
        ActualizarVista(soloTextos: false);
    }

    /// <summary>Vuelca sobre los paneles la vista almacenada.</summary>
    internal void ActualizarVista(bool soloTextos)
    {
        VistaMercado vista = _conexion.Mercado;
        // Without a view everything is emptied. The fields the player typed into are reset only on
        // a full refresh, not on a language change.
        if (vista is null)
        {
            _filtroMostrado = null;
            _ordenSeleccionada = 0;
            _cancelar.Disabled = true;
            _objetos.Clear();
            _piezas.Clear();
            _filasLibro.Clear();
            _ordenes.Clear();
            _objeto.Clear();
            _pieza.Clear();
            _libro.Clear();
            _propias.Clear();
            _historial.Clear();
            _tituloPieza.Visible = false;
            _pieza.Visible = false;
            if (!soloTextos)
            {
                _filtro.Text = string.Empty;
                _cantidad.Value = 1;
                _precio.Value = 1;
            }
            _prevision.Text = string.Empty;
            return;
        }

        // Se recuerda la fila elegida: si la consulta pedida llega, prevalece
        // sobre el filtro del jugador; si el nivel se reparte distinto
        // (otro lote o fragmento) la lista baja al mismo nivel de precio en
        // vez de soltar la selección.
        VistaLineaMercado nivelElegido = NivelElegidoEnElLibro();
        // Selections are captured before the lists are cleared, because clearing drops them.
        int[] ordenesMarcadas = _propias.GetSelectedItems();
        int[] historialMarcado = _historial.GetSelectedItems();
        string objetoElegido = ObjetoElegido();

        _objetos.Clear();
        _objetos.AddRange(vista.ObjetosComerciables);
        _objeto.Clear();
        foreach (string id in _objetos)
        {
            _objeto.AddItem(_tr("objeto." + id + ".nombre"));
        }
        // The filter of the received view wins over the player's pick, except on a text-only
        // refresh. For example, if the player had index 2 chosen and the answer is filtered on the
        // object at index 5, index 5 is selected. If neither is found, the result is -1 and
        // nothing is selected.
        int indiceObjeto = objetoElegido is null ? -1 : _objetos.IndexOf(objetoElegido);
        int indiceFiltro = soloTextos || vista.FiltroObjetoId.Length == 0
            ? -1 : _objetos.IndexOf(vista.FiltroObjetoId);
        int prioritario = indiceFiltro >= 0 ? indiceFiltro : indiceObjeto;
        _objeto.Select(_objetos.Count > 0 ? prioritario : -1);
        // Abierto sin nada elegido el desplegable muestra qué le falta al
        // jugador en vez de un nombre interno (10 de DISEÑO.md).
        if (_objeto.Selected < 0)
        {
            _objeto.Text = _tr("mercado.estado.elige_objeto");
        }
        // Publishing stays disabled until an object is actually selected.
        _publicar.Disabled = ObjetoElegido() is null;

        _filasLibro.Clear();
        _filasLibro.AddRange(vista.Libro);
        _libro.Clear();
        foreach (VistaLineaMercado linea in _filasLibro)
        {
            // Format arguments are the object name, the side, the quantity, the unit price, and a
            // unique-piece suffix that is empty when PiezaId is 0.
            _libro.AddItem(string.Format(CultureInfo.CurrentCulture,
                _tr("mercado.formato.libro"),
                _tr("objeto." + linea.ObjetoId + ".nombre"),
                _tr(ClaveTipo(linea.Tipo)),
                linea.Cantidad,
                linea.PrecioUnitario,
                linea.PiezaId == 0 ? string.Empty : "· " + _tr("mercado.pieza.unica")));
        }
        if (_filasLibro.Count == 0)
        {
            // The placeholder text depends on whether the view was filtered: an empty whole market
            // differs from an empty book for one object.
            _libro.AddItem(_tr(vista.FiltroObjetoId.Length == 0
                ? "mercado.estado.mercado_vacio" : "mercado.estado.libro_vacio"), selectable: false);
        }
        if (nivelElegido is not null)
        {
            // The earlier row is found again by price level, ignoring quantity. A level whose
            // quantity changed after a trade therefore keeps its selection.
            int fila = _filasLibro.FindIndex(linea => MismoNivel(linea, nivelElegido));
            if (fila >= 0)
            {
                _libro.Select(fila);
                _libro.EnsureCurrentIsVisible();
            }
        }

        // The shown filter is updated only after the book is rebuilt, so the helper sees the
        // filter that matches what is on screen.
        _filtroMostrado = vista.FiltroObjetoId;
        _ordenes.Clear();
        _ordenes.AddRange(vista.OrdenesPropias);
        _propias.Clear();
        foreach (VistaOrdenMercado orden in _ordenes)
        {
            // Expiry arrives as Unix milliseconds and is shown in local time with the culture's
            // short date and time pattern.
            _propias.AddItem(string.Format(CultureInfo.CurrentCulture,
                _tr("mercado.formato.orden"),
                orden.Id,
                _tr("objeto." + orden.ObjetoId + ".nombre"),
                _tr(ClaveTipo(orden.Tipo)),
                orden.Restante,
                orden.Cantidad,
                orden.PrecioUnitario,
                _tr(ClaveEstado(orden.Estado)),
                DateTimeOffset.FromUnixTimeMilliseconds(orden.CaducaEnUnixMs).ToLocalTime()
                    .ToString("g", CultureInfo.CurrentCulture)));
        }
        if (_ordenes.Count == 0)
        {
            _propias.AddItem(_tr("mercado.estado.sin_ordenes"), selectable: false);
        }

        _historial.Clear();
        foreach (VistaOperacionMercado operacion in vista.Historial)
        {
            _historial.AddItem(string.Format(CultureInfo.CurrentCulture,
                _tr("mercado.formato.historial"),
                operacion.Id,
                _tr("objeto." + operacion.ObjetoId + ".nombre"),
                operacion.Cantidad,
                operacion.PrecioUnitario,
                operacion.Impuesto));
        }
        if (vista.Historial.Count == 0)
        {
            _historial.AddItem(_tr(vista.FiltroObjetoId.Length == 0
                ? "mercado.estado.selecciona_objeto" : "mercado.estado.sin_historial"), selectable: false);
        }

        // A text-only refresh rebuilds the lists from the same data, so the old indices still
        // point at the same rows and can be restored. A full refresh may reorder orders, so the
        // choice is dropped and cancelling is disabled.
        if (soloTextos)
        {
            foreach (int marcada in ordenesMarcadas)
            {
                _propias.Select(marcada, single: false);
            }
            foreach (int marcada in historialMarcado)
            {
                _historial.Select(marcada, single: false);
            }
        }
        else
        {
            _ordenSeleccionada = 0;
            _cancelar.Disabled = true;
        }
        // The pieces and the preview depend on the object that was just reselected, so they are
        // recomputed last.
        ActualizarPiezas();
        ActualizarPrevision();
    }

    /// <summary>
    /// Las piezas del objeto elegido, únicamente en una venta (12.6). Para una
    /// compra no acota nada la regla y el panel no despliega nada que no sirva.
    /// </summary>
    internal void ActualizarPiezas()
    {
        // The previous piece is remembered so a rebuild keeps it selected when it is still
        // available.
        long anterior = PiezaElegida();
        _piezas.Clear();
        _pieza.Clear();

        bool venta = TipoElegido() == TipoOrden.Venta;
        string objetoId = ObjetoElegido();
        if (venta && objetoId is not null)
        {
            // Only lines of the chosen object with free units that are not bound are offered.
            // Duplicates are skipped because several lines can share a piece id.
            foreach (LineaInventario linea in _conexion.Bolsa.Where(l =>
                l.ObjetoId == objetoId && VistaBolsa.Libres(l) > 0 && !VistaBolsa.Vinculada(l)))
            {
                if (!_piezas.Contains(linea.PiezaId))
                {
                    _piezas.Add(linea.PiezaId);
                }
            }
        }
        // The piece row shows only when at least one individual piece exists; plain stacks (id 0)
        // alone hide it.
        bool hayPiezas = venta && _piezas.Any(p => p != 0);
        _tituloPieza.Visible = hayPiezas;
        _pieza.Visible = hayPiezas;
        int orden = 0;
        foreach (long piezaId in _piezas.Where(p => p != 0))
        {
            _pieza.AddItem(DescribirPieza(piezaId, ++orden));
        }
        // The previous piece is looked up in the same non-zero sequence that fills the dropdown.
        // If it is gone, the index is -1 and Math.Max selects the first item.
        int indiceAnterior = _piezas.Where(p => p != 0).ToList().IndexOf(anterior);
        if (_pieza.ItemCount > 0)
        {
            _pieza.Select(Math.Max(0, indiceAnterior));
        }
        ActualizarLimiteCantidad();
    }

    private string DescribirPieza(long piezaId, int orden)
    {
        // A piece that is no longer in the bag gets a numbered generic label.
        LineaInventario linea = _conexion.Bolsa.FirstOrDefault(l => l.PiezaId == piezaId);
        if (linea is null)
        {
            return $"{orden}. {_tr("mercado.pieza.unica")}";
        }
        AtributosEquipo est = linea.Estadisticas;
        List<string> visible = new();
        // Only positive stats are listed. Durability is shown as a truncated percentage of the
        // value from ReglasDurabilidad.Fraccion, so 0.257 displays as 25%.
        if (est.Dano > 0)
        {
            visible.Add(string.Format(_tr("equipo.estadistica.dano"), est.Dano));
        }
        if (est.Armadura > 0)
        {
            visible.Add(string.Format(_tr("equipo.estadistica.armadura"), est.Armadura));
        }
        if (est.Vida > 0)
        {
            visible.Add(string.Format(_tr("equipo.estadistica.vida"), est.Vida));
        }
        if (est.Recurso > 0)
        {
            visible.Add(string.Format(_tr("equipo.estadistica.recurso"), est.Recurso));
        }
        if (linea.DurabilidadMaxima > 0)
        {
            visible.Add($"· {(int)(ReglasDurabilidad.Fraccion(linea.Durabilidad, linea.DurabilidadMaxima) * 100)}%");
        }
        return $"{orden}. {string.Join(" ", visible)}";
    }

    private void ActualizarLimiteCantidad()
    {
        string objetoId = ObjetoElegido();
        // For purchases, or with no object chosen, the default ceiling is restored.
        if (TipoElegido() != TipoOrden.Venta || objetoId is null)
        {
            _cantidad.MaxValue = 1_000_000_000;
            return;
        }
        long piezaId = PiezaElegida();
        // Free units are summed over unbound lines with the same object and piece id, so piece 0
        // adds up every plain stack. For example, stacks with 5 and 7 free units give a ceiling of
        // 12, and an entered 20 is lowered to 12.
        long libre = _conexion.Bolsa
            .Where(l => l.ObjetoId == objetoId && l.PiezaId == piezaId && !VistaBolsa.Vinculada(l))
            .Sum(l => VistaBolsa.Libres(l));
        // Siempre al menos 1 para que el campo siga siendo editable; el
        // servidor rechaza la publicación si no alcanza (12.6).
        _cantidad.MaxValue = Math.Max(1, libre);
        if (_cantidad.Value > _cantidad.MaxValue)
        {
            _cantidad.Value = _cantidad.MaxValue;
        }
    }

    private void ActualizarPrevision()
    {
        try
        {
            // The spin boxes hold doubles clamped to whole numbers, so the casts do not lose
            // anything.
            long cantidad = (long)_cantidad.Value;
            long precio = (long)_precio.Value;
            // A sale shows the tax percentage and the net payout. A purchase shows the deposit for
            // quantity times price.
            _prevision.Text = TipoElegido() == TipoOrden.Venta
                ? string.Format(CultureInfo.CurrentCulture,
                    _tr("mercado.formato.impuesto"),
                    ReglasMercado.PorcentajeImpuesto, ReglasMercado.CobroNeto(cantidad, precio))
                : string.Format(CultureInfo.CurrentCulture,
                    _tr("mercado.formato.deposito"),
                    ReglasMercado.DepositoDeCompra(cantidad, precio));
        }
        catch (OverflowException)
        {
            // El depósito o el cobro calculados no caben en un entero: se
            // avisa de que el importe queda fuera de rango.
            _prevision.Text = _tr("mercado.error.importe_fuera_de_rango");
        }
    }

    private void Publicar()
    {
        string objetoId = ObjetoElegido();
        if (objetoId is null)
        {
            return;
        }
        // The piece id is 0 for purchases and for plain stacks. Quantity and price are sent as
        // shown, without any local balance check.
        _conexion.PublicarOrdenMercado(
            TipoElegido(), objetoId, PiezaElegida(),
            (long)_cantidad.Value, (long)_precio.Value);
    }

    /// <summary>
    /// Elegir una línea del libro rellena la postura visible, sea cual sea el
    /// objeto del filtro que esté mostrándose.
    /// </summary>
    private void ElegirFilaLibro(long indice)
    {
        // This also rejects the placeholder row, which is never in _filasLibro.
        if (indice < 0 || indice >= _filasLibro.Count)
        {
            return;
        }
        VistaLineaMercado linea = _filasLibro[(int)indice];
        int indiceObjeto = _objetos.IndexOf(linea.ObjetoId);
        if (indiceObjeto < 0)
        {
            // Una línea de un objeto que este cliente ya no comercia: no se
            // rellena nada a medias sobre un objeto que no se está mirando.
            return;
        }
        // Selecting from code does not go through the ItemSelected handler here, so the pieces are
        // rebuilt explicitly on the next line.
        _objeto.Select(indiceObjeto);
        ActualizarPiezas();
        // The search field shows the translated name, so a later manual search matches the same
        // object.
        _filtro.Text = _tr("objeto." + linea.ObjetoId + ".nombre");
        // The helper compares the chosen object with the filter on screen and returns a filter
        // only when another request is needed.
        string pedido = _consultasLibro.Elegir(linea.ObjetoId, _filtroMostrado);
        if (pedido is not null)
        {
            _conexion.PedirMercado(pedido);
        }
    }

    /// <summary>La única fila del libro marcada, si la hay.</summary>
    private VistaLineaMercado NivelElegidoEnElLibro()
    {
        int[] marcadas = _libro.GetSelectedItems();
        // Only a single selected row inside the stored rows counts. An empty book, or a selected
        // placeholder, yields null.
        return marcadas.Length == 1 && marcadas[0] < _filasLibro.Count
            ? _filasLibro[marcadas[0]] : null;
    }

    /// <summary>
    /// Quantity is left out on purpose, so a level keeps matching after partial fills.
    /// </summary>
    private static bool MismoNivel(VistaLineaMercado a, VistaLineaMercado b) => a.ObjetoId == b.ObjetoId
        && a.Tipo == b.Tipo && a.PiezaId == b.PiezaId && a.PrecioUnitario == b.PrecioUnitario;

    /// <summary>El jugador elige una de sus órdenes.</summary>
    internal void ElegirOrden(long indice)
    {
        if (indice < 0 || indice >= _ordenes.Count)
        {
            return;
        }
        VistaOrdenMercado orden = _ordenes[(int)indice];
        _ordenSeleccionada = orden.Id;
        // Only orders that are still in force can be cancelled.
        _cancelar.Disabled = orden.Estado != EstadoOrdenMercado.Vigente;
    }

    private void CancelarSeleccionada()
    {
        // Id 0 means no order is chosen, so nothing is sent.
        if (_ordenSeleccionada > 0)
        {
            _conexion.CancelarOrdenMercado(_ordenSeleccionada);
        }
    }

    private TipoOrden TipoElegido() => _tipo.Selected == (int)TipoOrden.Venta
        ? TipoOrden.Venta : TipoOrden.Compra;

    /// <summary>El identificador interno del objeto elegido (12.6 de DISEÑO.md).</summary>
    private string ObjetoElegido()
    {
        // A selection of -1, or one past the current list, yields null, which disables publishing
        // elsewhere.
        return _objeto.Selected < 0 || _objeto.Selected >= _objetos.Count
            ? null : _objetos[_objeto.Selected];
    }

    private long PiezaElegida()
    {
        // Purchases and bags with only plain stacks always use piece 0.
        if (TipoElegido() != TipoOrden.Venta || !_piezas.Any(p => p != 0))
        {
            return 0;
        }
        // Uses the same non-zero filter as ActualizarPiezas, so the dropdown index lines up with
        // this list.
        List<long> conPieza = _piezas.Where(p => p != 0).ToList();
        return _pieza.Selected < 0 || _pieza.Selected >= conPieza.Count
            ? 0 : conPieza[_pieza.Selected];
    }

    private static string ClaveTipo(TipoOrden tipo) =>
        tipo == TipoOrden.Venta ? "mercado.tipo.venta" : "mercado.tipo.compra";

    /// <summary>
    /// Any state other than the three listed falls back to the expired text.
    /// </summary>
    private static string ClaveEstado(EstadoOrdenMercado estado) => estado switch
    {
        EstadoOrdenMercado.Vigente => "mercado.estado.vigente",
        EstadoOrdenMercado.Ejecutada => "mercado.estado.ejecutada",
        EstadoOrdenMercado.Cancelada => "mercado.estado.cancelada",
        _ => "mercado.estado.caducada"
    };
}
