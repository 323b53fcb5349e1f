/*
 * Shows the housing screen of the HUD: a tabbed Godot panel with four tabs (summary, interior,
 * permissions and deposit) that reads state cached on ConexionServidor and sends typed housing
 * requests back through it. Configurar must run first, because it stores the connection and
 * translator, builds every control and subscribes to ViviendaCambio and ContenedoresCambio. Each
 * such event runs Actualizar, which copies the cached collections into the parallel _filas lists,
 * redraws each ItemList from them, and keeps the current selections by id.
 * ActualizarDisponibilidad runs last and enables or disables buttons. For placement, it also asks
 * the shared ReglasVivienda rules whether the edited position collides with what is already
 * placed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Reglas;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Vivienda;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Panel del dominio de vivienda. Consume resúmenes, fichas e interiores y envía
/// operaciones tipadas.
/// </summary>
public partial class PanelVivienda : Control, IPanelHud
{
    /// <summary>
    /// Minimum height of every button, entry, spin box and option built here, so each stays a
    /// usable touch target. InterioresPanelHud.Configurar also receives it.
    /// </summary>
    private const int AlturaTactil = 48;
    private const int TamanoTexto = 16;
    /// <summary>
    /// Holds the ids behind the items of _sujeto in the same order, so option index i means
    /// _idsSujeto[i]. Only RellenarOpciones writes it, and it keeps both in step; _idsColocacion
    /// plays the same role for _colocacionPermiso.
    /// </summary>
    private readonly List<long> _idsSujeto = [];
    private readonly List<long> _idsColocacion = [];
    /// <summary>
    /// Snapshots copied from the connection on each refresh: row i of the matching ItemList shows
    /// element i. When a snapshot is empty, the list still shows one non-selectable placeholder
    /// row, which is why every selection handler checks the index against the snapshot count with
    /// Valido.
    /// </summary>
    private readonly List<VistaVivienda> _filasPropias = [];
    private readonly List<VistaViviendaPublica> _filasSedes = [];
    private readonly List<ElementoContenedor> _filasBolsa = [];
    private readonly List<VistaColocacionVivienda> _filasColocaciones = [];
    private readonly List<VistaColocacionHuerfanaVivienda> _filasHuerfanas = [];
    private readonly List<VistaPermisoVivienda> _filasPermisos = [];
    private readonly List<VistaExistenciaDepositoVivienda> _filasDeposito = [];

    /// <summary>
    /// Set by Configurar and Construir; any member used before Configurar finds these still null.
    /// </summary>
    private ConexionServidor _conexion = null!;
    private global::System.Func<string, string> _tr = null!;
    internal PanelContainer _panel = null!;
    private Label _resultado = null!;
    private LineEdit _motivo = null!;
    internal ItemList _propias = null!, _sedes = null!;
    private SpinBox _gremioId = null!;
    private Label _ficha = null!;
    internal Label _pago = null!;
    private LineEdit _plantilla = null!, _puerta = null!;
    internal Button _entrar = null!;
    private Button _salir = null!, _pagar = null!;
    internal Button _renunciar = null!;
    private Label _interiorResumen = null!;
    internal ItemList _bolsa = null!;
    private ItemList _colocaciones = null!, _huerfanas = null!;
    private Label _huerfanaDetalle = null!;
    private OptionButton _categoria = null!;
    private LineEdit _zona = null!;
    private SpinBox _x = null!, _y = null!, _ocupacion = null!, _cantidad = null!;
    private CheckBox _bloquea = null!, _luz = null!;
    private Label _anticipacion = null!;
    internal Button _colocar = null!;
    private Button _mover = null!, _recoger = null!;
    private ItemList _permisos = null!;
    internal OptionButton _tipoSujeto = null!, _sujeto = null!, _alcance = null!, _colocacionPermiso = null!;
    private LineEdit _zonaPermiso = null!;
    private OptionButton _accionPermiso = null!;
    internal Button _conceder = null!;
    private Button _revocar = null!;
    private Label _depositoDestino = null!;
    private ItemList _deposito = null!;
    private SpinBox _cantidadDeposito = null!;
    private Button _recuperar = null!;
    /// <summary>
    /// Selected ids, where 0 means nothing is selected. Refreshes reset each one to 0 once its row
    /// no longer exists, and the action buttons are enabled from these values.
    /// </summary>
    internal long _viviendaSeleccionada;
    internal long _instanciaSeleccionada;
    private long _colocacionSeleccionada;
    /// <summary>
    /// True when the selected placement came from the orphan list. Mover then stays disabled, and
    /// AnticiparColision no longer leaves that placement out.
    /// </summary>
    private bool _colocacionEsHuerfana;
    private long _permisoSeleccionado;
    private long _depositoSeleccionado;
    /// <summary>
    /// Guard against re-entry, so a refresh that raises events calling back into Actualizar does
    /// not start a second, nested rebuild.
    /// </summary>
    private bool _actualizando;

    public event System.Action? CierreSolicitado;

    public void Configurar(ConexionServidor conexion, global::System.Func<string, string> traducir)
    {
        _conexion = conexion;
        _tr = traducir;
        // The root ignores the mouse, so clicks outside the panel pass through to whatever lies
        // beneath; the inner _panel uses Stop and takes clicks over its own area.
        MouseFilter = MouseFilterEnum.Ignore;
        // Builds the controls before subscribing, because Actualizar writes into them and would
        // meet null fields if an event came first.
        Construir();
        _conexion.ViviendaCambio += Actualizar;
        _conexion.ContenedoresCambio += Actualizar;
        // Registers a translation callback on the panel itself that reruns Actualizar, since every
        // list row is formatted with _tr at the time it is added.
        TextosLocalizados.ConTraduccion(this, _ => Actualizar());
    }

    public override void _ExitTree()
    {
        // A panel removed before Configurar never subscribed, so there is nothing to detach.
        if (_conexion is null) return;
        _conexion.ViviendaCambio -= Actualizar;
        _conexion.ContenedoresCambio -= Actualizar;
    }

    private void Construir()
    {
        _panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, Visible = true };
        _panel.AddThemeStyleboxOverride("panel", EstiloPanel());
        AddChild(_panel);
        _panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var margen = new MarginContainer();
        foreach (var lado in (string[])["left", "top", "right", "bottom"])
            margen.AddThemeConstantOverride("margin_" + lado, 12);
        _panel.AddChild(margen);
        var raiz = new VBoxContainer();
        raiz.AddThemeConstantOverride("separation", 8);
        margen.AddChild(raiz);

        var encabezado = Rejilla(raiz, 3);
        encabezado.AddChild(Etiqueta("vivienda.titulo"));
        _resultado = TextoLargo("vivienda.estado.sin_respuesta");
        encabezado.AddChild(_resultado);
        encabezado.AddChild(Boton("vivienda.accion.cerrar", Cerrar));
        // The reason row is built but hidden. MotivoActual still reads _motivo, so each request
        // carries the default reason text set just below; that text is assigned once, since the
        // entry's translation callback only sets the placeholder.
        var motivo = Rejilla(raiz, 2);
        motivo.AddChild(Etiqueta("vivienda.campo.motivo"));
        _motivo = Entrada("vivienda.campo.motivo");
        // Limits the reason to the length MensajesVivienda allows for housing messages.
        _motivo.MaxLength = MensajesVivienda.MaximoMotivo;
        _motivo.Text = _tr("vivienda.motivo.predeterminado");
        motivo.AddChild(_motivo);
        motivo.Visible = false;

        var pestanas = new TabContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        pestanas.AddThemeFontSizeOverride("font_size", TamanoTexto);
        raiz.AddChild(pestanas);
        ConstruirResumen(Pagina(pestanas, "vivienda.seccion.resumen"));
        ConstruirInterior(Pagina(pestanas, "vivienda.seccion.interior"));
        ConstruirPermisos(Pagina(pestanas, "vivienda.seccion.permisos"));
        ConstruirDeposito(Pagina(pestanas, "vivienda.seccion.deposito"));
        InterioresPanelHud.Configurar(this, _panel, pestanas, AlturaTactil);
    }

    private void ConstruirResumen(VBoxContainer pagina)
    {
        var lista = Rejilla(pagina, 2);
        lista.AddChild(Etiqueta("vivienda.seccion.propias"));
        lista.AddChild(Boton("vivienda.accion.actualizar", () =>
        {
            _conexion.PedirViviendasPropias();
            // Guild houses are requested only while the spin box holds a positive guild id; the
            // cast to long drops any fraction.
            if ((long)_gremioId.Value > 0) _conexion.PedirViviendasGremio((long)_gremioId.Value);
        }));
        _propias = Lista(pagina, 150);
        // Valido keeps a click on the "no houses" placeholder row from indexing past
        // _filasPropias.
        _propias.ItemSelected += i =>
        {
            if (Valido(i, _filasPropias.Count)) SeleccionarVivienda(_filasPropias[(int)i].Id);
        };

        var gremio = Rejilla(pagina, 3);
        gremio.AddChild(Etiqueta("vivienda.campo.gremio_id"));
        // Upper bound 9e15 stays below 2^53, so every whole value in range is exact as a double
        // and survives the cast to long.
        _gremioId = Numero(1, 9e15);
        gremio.AddChild(_gremioId);
        gremio.AddChild(Boton("vivienda.accion.consultar_sedes",
            () => _conexion.PedirViviendasGremio((long)_gremioId.Value)));
        // Hidden row: the guild id is filled by AbrirDesdeHud from the connection, and the guild
        // buttons read it through _gremioId.
        gremio.Visible = false;
        _sedes = Lista(pagina, 150);
        _sedes.ItemSelected += i =>
        {
            if (Valido(i, _filasSedes.Count)) SeleccionarVivienda(_filasSedes[(int)i].Id);
        };
        _ficha = TextoLargo("vivienda.estado.sin_ficha");
        pagina.AddChild(_ficha);
        _pago = TextoLargo("vivienda.estado.sin_pago");
        pagina.AddChild(_pago);

        var acciones = Rejilla(pagina, 4);
        // Entrar, Pagar and Renunciar act on _viviendaSeleccionada. ActualizarDisponibilidad keeps
        // them disabled until that id is found in the own or guild lists.
        _entrar = Boton("vivienda.accion.entrar",
            () => _conexion.EntrarVivienda(_viviendaSeleccionada, MotivoActual()));
        _salir = Boton("vivienda.accion.salir", _conexion.SalirVivienda);
        _pagar = Boton("vivienda.accion.pagar",
            () => _conexion.PagarVivienda(_viviendaSeleccionada, MotivoActual()));
        _renunciar = Boton("vivienda.accion.renunciar",
            () => _conexion.RenunciarVivienda(_viviendaSeleccionada, MotivoActual()));
        acciones.AddChild(_entrar);
        acciones.AddChild(_salir);
        acciones.AddChild(_pagar);
        acciones.AddChild(_renunciar);

        var adquisicion = Rejilla(pagina, 2);
        adquisicion.AddChild(Etiqueta("vivienda.campo.plantilla"));
        _plantilla = Entrada("vivienda.campo.plantilla");
        _plantilla.MaxLength = 128;
        adquisicion.AddChild(_plantilla);
        adquisicion.AddChild(Etiqueta("vivienda.campo.puerta"));
        _puerta = Entrada("vivienda.campo.puerta");
        _puerta.MaxLength = 128;
        adquisicion.AddChild(_puerta);

        var adquisiciones = Rejilla(pagina, 3);
        adquisiciones.AddChild(Boton("vivienda.accion.adquirir_personal",
            () => _conexion.AdquirirViviendaPersonal(_plantilla.Text, _puerta.Text, MotivoActual())));
        adquisiciones.AddChild(Boton("vivienda.accion.adquirir_sede",
            () => _conexion.AdquirirSedeVivienda((long)_gremioId.Value, _plantilla.Text, _puerta.Text,
                MotivoActual())));
        adquisiciones.AddChild(Boton("vivienda.accion.adquirir_singular",
            _conexion.AdquirirViviendaSingular));
    }

    private void ConstruirInterior(VBoxContainer pagina)
    {
        var barra = Rejilla(pagina, 2);
        // Expands so the interior summary takes the width left over by the refresh button.
        _interiorResumen = Etiqueta("vivienda.estado.sin_interior", expandir: true);
        barra.AddChild(_interiorResumen);
        barra.AddChild(Boton("vivienda.accion.actualizar_interior", () =>
        {
            if (_viviendaSeleccionada > 0) _conexion.PedirInteriorVivienda(_viviendaSeleccionada);
        }));

        pagina.AddChild(Etiqueta("vivienda.seccion.bolsa"));
        _bolsa = Lista(pagina, 120);
        // Picking a bag item makes it the only target: any placement or orphan selection is
        // cleared. If the row is real, the quantity spin box is capped to the item's free units.
        // For example, with 3 free units and quantity 10, MaxValue becomes 3 and Value 3.
        // Math.Max(1, …) keeps MaxValue at or above the spin box minimum of 1 even when nothing is
        // free.
        _bolsa.ItemSelected += i =>
        {
            // A placeholder row leaves the instance at 0, so Colocar stays disabled.
            _instanciaSeleccionada = Valido(i, _filasBolsa.Count) ? _filasBolsa[(int)i].InstanciaId : 0;
            _colocacionSeleccionada = 0;
            _colocacionEsHuerfana = false;
            _colocaciones.DeselectAll();
            _huerfanas.DeselectAll();
            _huerfanaDetalle.Text = _tr("vivienda.estado.sin_huerfana");
            if (_instanciaSeleccionada > 0)
            {
                _cantidad.MaxValue = Math.Max(
                    1, Red.VistaBolsa.Libres(_filasBolsa[(int)i].Linea));
                _cantidad.Value = Math.Min(_cantidad.Value, _cantidad.MaxValue);
            }
            ActualizarDisponibilidad();
        };

        pagina.AddChild(Etiqueta("vivienda.seccion.colocaciones"));
        _colocaciones = Lista(pagina, 120);
        // Selecting a placed item drops the bag selection, so Colocar and Mover never compete for
        // the same edit fields.
        _colocaciones.ItemSelected += i =>
        {
            if (!Valido(i, _filasColocaciones.Count)) return;
            _instanciaSeleccionada = 0;
            _bolsa.DeselectAll();
            CargarColocacion(_filasColocaciones[(int)i], false);
        };
        pagina.AddChild(Etiqueta("vivienda.seccion.huerfanas"));
        _huerfanas = Lista(pagina, 120);
        // An orphan is loaded into the same editor as a normal placement but flagged, and the line
        // below shows the translated reason it became an orphan.
        _huerfanas.ItemSelected += i =>
        {
            if (!Valido(i, _filasHuerfanas.Count)) return;
            var huerfana = _filasHuerfanas[(int)i];
            _instanciaSeleccionada = 0;
            _bolsa.DeselectAll();
            CargarColocacion(huerfana.Colocacion, true);
            _huerfanaDetalle.Text = string.Format(CultureInfo.CurrentCulture,
                _tr("vivienda.formato.huerfana_detalle"),
                _tr(ClavesViviendaCliente.ClaveMotivo(huerfana.Motivo)));
        };
        _huerfanaDetalle = TextoLargo("vivienda.estado.sin_huerfana");
        pagina.AddChild(_huerfanaDetalle);

        var coordenadas = Rejilla(pagina, 4);
        coordenadas.AddChild(Etiqueta("vivienda.campo.categoria"));
        // The selected index is cast straight back to the enum by CategoriaElegida. This mapping
        // holds only while the enum's values run 0, 1, 2… in declaration order.
        _categoria = Opcion<CategoriaColocacionVivienda>("vivienda.categoria");
        // Category, zone, position, occupancy and blocking each rerun ActualizarDisponibilidad, so
        // the collision hint and the Colocar and Mover states follow every edit. Quantity has no
        // such handler.
        _categoria.ItemSelected += _ => ActualizarDisponibilidad();
        coordenadas.AddChild(_categoria);
        coordenadas.AddChild(Etiqueta("vivienda.campo.zona"));
        _zona = Entrada("vivienda.campo.zona");
        _zona.MaxLength = 128;
        _zona.TextChanged += _ => ActualizarDisponibilidad();
        coordenadas.AddChild(_zona);
        coordenadas.AddChild(Etiqueta("vivienda.campo.x"));
        // Coordinates are cast to int for the request and for the rule check; the range fits well
        // inside int.
        _x = Numero(0, 1_000_000);
        _x.ValueChanged += _ => ActualizarDisponibilidad();
        coordenadas.AddChild(_x);
        coordenadas.AddChild(Etiqueta("vivienda.campo.y"));
        _y = Numero(0, 1_000_000);
        _y.ValueChanged += _ => ActualizarDisponibilidad();
        coordenadas.AddChild(_y);
        coordenadas.AddChild(Etiqueta("vivienda.campo.ocupacion"));
        _ocupacion = Numero(1, 1_000_000);
        _ocupacion.ValueChanged += _ => ActualizarDisponibilidad();
        coordenadas.AddChild(_ocupacion);
        coordenadas.AddChild(Etiqueta("vivienda.campo.cantidad"));
        _cantidad = Numero(1, 1_000_000_000);
        coordenadas.AddChild(_cantidad);
        _bloquea = Casilla("vivienda.campo.bloquea");
        _bloquea.Toggled += _ => ActualizarDisponibilidad();
        _luz = Casilla("vivienda.campo.luz");
        coordenadas.AddChild(_bloquea);
        coordenadas.AddChild(_luz);

        // Starts with the "the server decides" text; ActualizarDisponibilidad swaps it for the
        // collision text when the client-side check predicts a collision.
        _anticipacion = TextoLargo("vivienda.anticipacion.servidor");
        pagina.AddChild(_anticipacion);
        var accionesInterior = Rejilla(pagina, 3);
        _colocar = Boton("vivienda.accion.colocar", Colocar);
        _mover = Boton("vivienda.accion.mover", Mover);
        _recoger = Boton("vivienda.accion.recoger", Recoger);
        accionesInterior.AddChild(_colocar);
        accionesInterior.AddChild(_mover);
        accionesInterior.AddChild(_recoger);
    }

    private void ConstruirPermisos(VBoxContainer pagina)
    {
        var cabecera = Rejilla(pagina, 2);
        cabecera.AddChild(Etiqueta("vivienda.seccion.permisos"));
        cabecera.AddChild(Boton("vivienda.accion.actualizar", () =>
        {
            if (_viviendaSeleccionada > 0) _conexion.PedirPermisosVivienda(_viviendaSeleccionada);
        }));

        _permisos = Lista(pagina, 150);
        // Loads an existing permission into the editor. Subject type index 0 means character and 1
        // means guild, matching the order in which _tipoSujeto's items were added. Scope and
        // action are cast to option indexes under the same enum-order rule as the category.
        // RellenarSujetos and RellenarColocaciones get the stored ids, so those ids appear even
        // when they are not among the known names.
        _permisos.ItemSelected += i =>
        {
            if (!Valido(i, _filasPermisos.Count)) return;
            var permiso = _filasPermisos[(int)i];
            _permisoSeleccionado = permiso.Id;
            _tipoSujeto.Select(permiso.SujetoGremioId is null ? 0 : 1);
            RellenarSujetos(permiso.SujetoGremioId ?? permiso.SujetoPersonajeId);
            _alcance.Select((int)permiso.Alcance);
            _zonaPermiso.Text = permiso.ZonaId ?? string.Empty;
            RellenarColocaciones(permiso.ColocacionId);
            _accionPermiso.Select((int)permiso.Accion);
            ActualizarDisponibilidad();
        };

        var editor = Rejilla(pagina, 2);
        editor.AddChild(Etiqueta("vivienda.campo.tipo_sujeto"));
        _tipoSujeto = Opcion("vivienda.sujeto.personaje", "vivienda.sujeto.gremio");
        // Switching between character and guild rebuilds the subject choices with no preferred id,
        // so the first entry of the new kind is selected.
        _tipoSujeto.ItemSelected += _ =>
        {
            RellenarSujetos(null);
            ActualizarDisponibilidad();
        };
        editor.AddChild(_tipoSujeto);
        editor.AddChild(Etiqueta("vivienda.campo.sujeto_id"));
        // The bounded option keeps long names from widening the panel.
        _sujeto = OpcionAcotada();
        _sujeto.ItemSelected += _ => ActualizarDisponibilidad();
        editor.AddChild(_sujeto);
        editor.AddChild(Etiqueta("vivienda.campo.alcance"));
        _alcance = Opcion<AlcancePermisoViviendaProtocolo>("vivienda.alcance");
        _alcance.ItemSelected += _ => ActualizarDisponibilidad();
        editor.AddChild(_alcance);
        editor.AddChild(Etiqueta("vivienda.campo.zona"));
        _zonaPermiso = Entrada("vivienda.campo.zona");
        _zonaPermiso.MaxLength = 128;
        editor.AddChild(_zonaPermiso);
        editor.AddChild(Etiqueta("vivienda.campo.colocacion_id"));
        _colocacionPermiso = OpcionAcotada();
        _colocacionPermiso.ItemSelected += _ => ActualizarDisponibilidad();
        editor.AddChild(_colocacionPermiso);
        editor.AddChild(Etiqueta("vivienda.campo.accion_permiso"));
        _accionPermiso = Opcion<AccionPermisoViviendaProtocolo>("vivienda.permiso");
        editor.AddChild(_accionPermiso);

        var acciones = Rejilla(pagina, 2);
        _conceder = Boton("vivienda.accion.conceder", () => GestionarPermiso(AccionGestionPermisoVivienda.Conceder));
        _revocar = Boton("vivienda.accion.revocar", () => GestionarPermiso(AccionGestionPermisoVivienda.Revocar));
        acciones.AddChild(_conceder);
        acciones.AddChild(_revocar);
    }

    private void ConstruirDeposito(VBoxContainer pagina)
    {
        var barra = Rejilla(pagina, 3);
        barra.AddChild(Boton("vivienda.accion.deposito_personal", _conexion.PedirDepositoPersonalVivienda));
        barra.AddChild(Boton("vivienda.accion.deposito_gremio",
            () => _conexion.PedirDepositoGremioVivienda((long)_gremioId.Value)));
        barra.AddChild(Boton("vivienda.accion.actualizar", ActualizarDeposito));
        _depositoDestino = Etiqueta("vivienda.deposito.personal");
        pagina.AddChild(_depositoDestino);
        _deposito = Lista(pagina, 150);
        // Same pattern as the bag: a real row caps the recovery quantity to that row's Cantidad,
        // with a floor of 1.
        _deposito.ItemSelected += i =>
        {
            _depositoSeleccionado = Valido(i, _filasDeposito.Count) ? _filasDeposito[(int)i].Id : 0;
            if (_depositoSeleccionado > 0)
            {
                _cantidadDeposito.MaxValue = Math.Max(1, _filasDeposito[(int)i].Cantidad);
                _cantidadDeposito.Value = Math.Min(_cantidadDeposito.Value, _cantidadDeposito.MaxValue);
            }
            ActualizarDisponibilidad();
        };
        var recuperacion = Rejilla(pagina, 2);
        _cantidadDeposito = Numero(1, 1_000_000_000);
        recuperacion.AddChild(_cantidadDeposito);
        _recuperar = Boton("vivienda.accion.recuperar", () =>
        {
            if (_depositoSeleccionado > 0)
                _conexion.RecuperarDepositoVivienda(_depositoSeleccionado,
                    (long)_cantidadDeposito.Value, MotivoActual());
        });
        recuperacion.AddChild(_recuperar);
        // Wrapped in its own translation callback, because TextoLargo only sets the text once at
        // creation.
        var aviso = TextosLocalizados.ConTraduccion(TextoLargo("vivienda.deposito.solo_perdida"),
            control => control.Text = _tr("vivienda.deposito.solo_perdida"));
        pagina.AddChild(aviso);
    }

    /// <summary>
    /// Called when the HUD opens the panel. It asks for fresh copies of everything the tabs show;
    /// the replies come back through the connection's change events into Actualizar.
    /// </summary>
    public void AbrirDesdeHud()
    {
        _conexion.PedirViviendasPropias();
        _conexion.PedirDepositoPersonalVivienda();
        _conexion.PedirInventario();
        // Container 0 is the one ActualizarInterior reads as the bag.
        _conexion.PedirContenedor(0);
        // With a known guild, it fills the hidden guild field without firing ValueChanged and
        // fetches that guild's houses. Otherwise it asks for the player's own guild.
        if (_conexion.GremioId > 0)
        {
            _gremioId.SetValueNoSignal(_conexion.GremioId);
            _conexion.PedirViviendasGremio(_conexion.GremioId);
        }
        else _conexion.PedirGremioPropio();
        if (_viviendaSeleccionada > 0) _conexion.PedirFichaVivienda(_viviendaSeleccionada);
    }

    private void Cerrar() => CierreSolicitado?.Invoke();
    private string MotivoActual() => _motivo.Text;

    /// <summary>
    /// Requests the house's ficha, then redraws every tab from what is already cached. Until a
    /// reply replaces the cached ficha, payment and interior, those views show their empty texts,
    /// because they only display data whose house id matches the new selection.
    /// </summary>
    internal void SeleccionarVivienda(long viviendaId)
    {
        _viviendaSeleccionada = viviendaId;
        _conexion.PedirFichaVivienda(_viviendaSeleccionada);
        ActualizarFichaYPago();
        ActualizarInterior();
        ActualizarPermisos();
        ActualizarDisponibilidad();
    }

    private void Colocar()
    {
        // Repeats the enable conditions, so the request is never sent while the button logic says
        // it should not be.
        if (_instanciaSeleccionada <= 0 || _viviendaSeleccionada <= 0 || _colocar.Disabled) return;
        _conexion.ColocarEnVivienda(_viviendaSeleccionada, _instanciaSeleccionada, (long)_cantidad.Value,
            CategoriaElegida(), ZonaElegida(), (int)_x.Value, (int)_y.Value, (int)_ocupacion.Value,
            _bloquea.ButtonPressed, _luz.ButtonPressed, MotivoActual());
    }

    private void Mover()
    {
        if (_colocacionSeleccionada <= 0 || _mover.Disabled) return;
        _conexion.MoverEnVivienda(_viviendaSeleccionada, _colocacionSeleccionada, CategoriaElegida(),
            ZonaElegida(), (int)_x.Value, (int)_y.Value, (int)_ocupacion.Value, _bloquea.ButtonPressed,
            _luz.ButtonPressed, MotivoActual());
    }

    private void Recoger()
    {
        // Picking up works for normal and orphan placements alike, and uses the quantity spin box,
        // which CargarColocacion capped to the placement's amount.
        if (_colocacionSeleccionada > 0)
            _conexion.RecogerDeVivienda(_colocacionSeleccionada, (long)_cantidad.Value, MotivoActual());
    }

    /// <summary>
    /// Revoking with a listed permission selected sends that row's exact subject, scope, zone,
    /// placement and action. Granting, or revoking with no row selected, builds the request from
    /// the editor instead. In that case it returns silently with no subject, or with Colocacion
    /// scope and no placement.
    /// </summary>
    private void GestionarPermiso(AccionGestionPermisoVivienda gestion)
    {
        if (_viviendaSeleccionada <= 0) return;
        SolicitudPermisoViviendaProtocolo solicitud;
        var elegido = _filasPermisos.FirstOrDefault(p => p.Id == _permisoSeleccionado);
        if (gestion == AccionGestionPermisoVivienda.Revocar && elegido is not null)
            solicitud = new(elegido.SujetoPersonajeId, elegido.SujetoGremioId, elegido.Alcance,
                elegido.ZonaId, elegido.ColocacionId, elegido.Accion);
        else
        {
            var alcance = (AlcancePermisoViviendaProtocolo)(byte)_alcance.Selected;
            if (Elegido(_sujeto, _idsSujeto) is not { } sujeto) return;
            var colocacion = Elegido(_colocacionPermiso, _idsColocacion);
            if (alcance == AlcancePermisoViviendaProtocolo.Colocacion && colocacion is null) return;
            // Only one subject field is filled, chosen by subject type. Zone goes out only for
            // Area scope, with blank text sent as null, and the placement id only for Colocacion
            // scope.
            solicitud = new(_tipoSujeto.Selected == 0 ? sujeto : null,
                _tipoSujeto.Selected == 1 ? sujeto : null, alcance,
                alcance == AlcancePermisoViviendaProtocolo.Area ? VacioANulo(_zonaPermiso.Text) : null,
                alcance == AlcancePermisoViviendaProtocolo.Colocacion ? colocacion : null,
                (AccionPermisoViviendaProtocolo)(byte)_accionPermiso.Selected);
        }
        _conexion.GestionarPermisoVivienda(gestion, _viviendaSeleccionada, solicitud, MotivoActual());
    }

    /// <summary>
    /// Refreshes whichever deposit, personal or guild, the connection reports as the one last
    /// loaded.
    /// </summary>
    private void ActualizarDeposito()
    {
        if (_conexion.DepositoEsGremio) _conexion.PedirDepositoGremioVivienda(_conexion.DepositoGremioId);
        else _conexion.PedirDepositoPersonalVivienda();
    }

    /// <summary>
    /// Copies a placement into the editor. The selection id and orphan flag are set first, because
    /// setting the spin box values raises ValueChanged and runs ActualizarDisponibilidad before
    /// this method's own final call. Occupancy and quantity are floored at 1 to match the spin box
    /// minimums.
    /// </summary>
    private void CargarColocacion(VistaColocacionVivienda c, bool huerfana)
    {
        _colocacionSeleccionada = c.Id;
        _colocacionEsHuerfana = huerfana;
        _categoria.Select((int)c.Categoria);
        _zona.Text = c.ZonaId;
        _x.Value = c.PosX;
        _y.Value = c.PosY;
        _ocupacion.Value = Math.Max(1, c.OcupacionCasilla);
        _bloquea.ButtonPressed = c.BloqueaPaso;
        _luz.ButtonPressed = c.EmiteLuz;
        _cantidad.MaxValue = Math.Max(1, c.Cantidad);
        _cantidad.Value = Math.Min(_cantidad.Value, _cantidad.MaxValue);
        ActualizarDisponibilidad();
    }

    /// <summary>
    /// Order matters: ActualizarViviendas may reset _viviendaSeleccionada to 0, and the ficha,
    /// interior and permission steps filter by that id. ActualizarDisponibilidad reads every
    /// refreshed snapshot, so it comes last. The finally block clears the guard even if a step
    /// throws.
    /// </summary>
    private void Actualizar()
    {
        if (_actualizando) return;
        _actualizando = true;
        try
        {
            ActualizarResultado();
            ActualizarViviendas();
            ActualizarFichaYPago();
            ActualizarInterior();
            ActualizarPermisos();
            ActualizarDepositoVista();
            ActualizarDisponibilidad();
        }
        finally { _actualizando = false; }
    }

    /// <summary>
    /// A full result shows operation and reason together. Without one, only a last reason other
    /// than Permitida is shown, and otherwise the line is cleared.
    /// </summary>
    private void ActualizarResultado()
    {
        if (_conexion.UltimoResultadoVivienda is { } resultado)
            _resultado.Text = string.Format(CultureInfo.CurrentCulture,
                _tr("vivienda.formato.resultado"),
                _tr(ClavesViviendaCliente.Operacion(resultado.Operacion)),
                _tr(ClavesViviendaCliente.ClaveMotivo(resultado.Motivo)));
        else _resultado.Text = _conexion.UltimoMotivoVivienda is { } motivo
            and not MotivoOperacionVivienda.Permitida
            ? _tr(ClavesViviendaCliente.ClaveMotivo(motivo)) : string.Empty;
    }

    /// <summary>
    /// Rebuilds both house lists and reselects the row whose id still matches. If the selected
    /// house is in neither list any more, the selection drops to 0, which disables the house
    /// actions.
    /// </summary>
    private void ActualizarViviendas()
    {
        _filasPropias.Clear();
        _filasPropias.AddRange(_conexion.ViviendasPropias);
        _propias.Clear();
        foreach (var vivienda in _filasPropias)
            _propias.AddItem(string.Format(CultureInfo.CurrentCulture,
                _tr("vivienda.formato.vivienda"), vivienda.Id, vivienda.PlantillaId, vivienda.PuertaId,
                _tr("vivienda.estado_pago." + NombreEnum(vivienda.EstadoCumplimiento))));
        Rematar(_propias, _filasPropias.Count, "vivienda.estado.sin_propias",
            _filasPropias.FindIndex(v => v.Id == _viviendaSeleccionada));

        _filasSedes.Clear();
        _filasSedes.AddRange(_conexion.ViviendasGremio);
        _sedes.Clear();
        foreach (var sede in _filasSedes)
            _sedes.AddItem(string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.sede"),
                sede.Id, sede.PlantillaId, sede.PuertaId, sede.NombrePropietario));
        Rematar(_sedes, _filasSedes.Count, "vivienda.estado.sin_sedes",
            _filasSedes.FindIndex(v => v.Id == _viviendaSeleccionada));
        if (_filasPropias.All(v => v.Id != _viviendaSeleccionada) &&
            _filasSedes.All(v => v.Id != _viviendaSeleccionada)) _viviendaSeleccionada = 0;
    }

    /// <summary>
    /// An empty list gets one non-selectable placeholder row. A FindIndex result of -1 means the
    /// selected id is not present, so nothing is selected.
    /// </summary>
    private void Rematar(ItemList lista, int cantidad, string vacia, int indice)
    {
        if (cantidad == 0) lista.AddItem(_tr(vacia), selectable: false);
        if (indice >= 0) lista.Select(indice, true);
    }

    /// <summary>
    /// The ficha and payment state are shown only when their house id equals the selection, so a
    /// reply for a house the user has since left is not shown against the new one.
    /// </summary>
    private void ActualizarFichaYPago()
    {
        var ficha = _conexion.FichaVivienda;
        _ficha.Text = ficha is not null && ficha.Id == _viviendaSeleccionada
            ? string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.ficha"),
                ficha.Id, ficha.PlantillaId, ficha.PuertaId, ficha.NombrePropietario,
                _tr("vivienda.uso." + NombreEnum(ficha.Uso)),
                _tr("vivienda.tipo." + NombreEnum(ficha.Tipo)))
            : _tr("vivienda.estado.sin_ficha");

        if (_conexion.EstadoPagoVivienda is not { } pago || pago.ViviendaId != _viviendaSeleccionada)
        {
            _pago.Text = _tr("vivienda.estado.sin_pago");
            return;
        }
        // Timestamps are shown in local time: "f" gives the full date with short time, and "g" the
        // short date and time. A missing date shows the "not applicable" or "no notice" text.
        string hasta = pago.MantenimientoPagadoHasta?.ToLocalTime().ToString("f", CultureInfo.CurrentCulture)
            ?? _tr("vivienda.valor.no_aplica"), aviso = pago.IncumplimientoDesde?.ToLocalTime()
            .ToString("f", CultureInfo.CurrentCulture) ?? _tr("vivienda.valor.no_aplica"),
            ultimo = pago.UltimoAvisoEn?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            ?? _tr("vivienda.valor.sin_aviso");
        string plazo = FormatearTiempoRestante(pago.MantenimientoPagadoHasta);
        _pago.Text = string.Format(CultureInfo.CurrentCulture,
            _tr("vivienda.pago." + NombreEnum(pago.EstadoCumplimiento)), hasta, aviso, ultimo,
            pago.AvisosEmitidos, plazo);
        // A date before which no consequence applies is appended on its own line under the payment
        // text.
        if (pago.ConsecuenciaNoAntesDe is { } consecuencia)
            _pago.Text += "\n" + string.Format(CultureInfo.CurrentCulture,
                _tr("vivienda.aviso.consecuencia"), consecuencia.ToLocalTime().ToString("f", CultureInfo.CurrentCulture));
    }

    private void ActualizarInterior()
    {
        // The cached interior is used only if it belongs to the selected house; otherwise the
        // summary and placement lists are emptied.
        var interior = _conexion.InteriorVivienda is { } actual && actual.ViviendaId == _viviendaSeleccionada
            ? actual : null;
        // Width is the longest map row and height the row count. For example, rows "###" and
        // "#####" give width 5 and height 2; an empty map gives 0 and 0.
        _interiorResumen.Text = interior is null ? _tr("vivienda.estado.sin_interior")
            : string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.interior"), interior.ViviendaId,
                interior.PlantillaId, interior.Piso, interior.SalidaSegura.X, interior.SalidaSegura.Y,
                interior.Mapa.Count == 0 ? 0 : interior.Mapa.Max(f => f.Length), interior.Mapa.Count,
                interior.Entrada.X, interior.Entrada.Y);

        _filasBolsa.Clear();
        // The bag is container 0 from the connection's cache; if it is not loaded, the bag list is
        // simply empty.
        if (_conexion.Contenedores.TryGetValue(0, out var bolsa))
            _filasBolsa.AddRange(bolsa.Elementos);
        _bolsa.Clear();
        foreach (var e in _filasBolsa)
            _bolsa.AddItem(string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.bolsa"),
                NombreObjeto(e.Linea.ObjetoId), Red.VistaBolsa.Libres(e.Linea), e.InstanciaId));
        if (_filasBolsa.Count == 0) _bolsa.AddItem(_tr("vivienda.estado.sin_objetos"), selectable: false);
        // Keeps the chosen bag instance selected across refreshes, or clears it once that instance
        // is gone.
        var indiceBolsa = _filasBolsa.FindIndex(e => e.InstanciaId == _instanciaSeleccionada);
        if (indiceBolsa < 0) _instanciaSeleccionada = 0;
        else _bolsa.Select(indiceBolsa, true);

        _filasColocaciones.Clear();
        if (interior is not null) _filasColocaciones.AddRange(interior.Colocaciones);
        _colocaciones.Clear();
        foreach (var c in _filasColocaciones)
            _colocaciones.AddItem(FormatoColocacion(c));
        if (_filasColocaciones.Count == 0)
            _colocaciones.AddItem(_tr("vivienda.estado.sin_colocaciones"), selectable: false);
        _filasHuerfanas.Clear();
        if (interior is not null) _filasHuerfanas.AddRange(interior.ColocacionesHuerfanas);
        _huerfanas.Clear();
        foreach (var huerfana in _filasHuerfanas)
            _huerfanas.AddItem(string.Format(CultureInfo.CurrentCulture,
                _tr("vivienda.formato.huerfana"), NombreObjeto(huerfana.Colocacion.ObjetoId),
                huerfana.Colocacion.Cantidad, _tr(ClavesViviendaCliente.ClaveMotivo(huerfana.Motivo))));
        if (_filasHuerfanas.Count == 0)
            _huerfanas.AddItem(_tr("vivienda.estado.sin_huerfanas"), selectable: false);
        // A placement stays selected only while its id is still in the normal or orphan list.
        // Otherwise the selection, the orphan flag and the orphan detail are reset together.
        if (_filasColocaciones.All(c => c.Id != _colocacionSeleccionada)
            && _filasHuerfanas.All(h => h.Colocacion.Id != _colocacionSeleccionada))
        {
            _colocacionSeleccionada = 0;
            _colocacionEsHuerfana = false;
            _huerfanaDetalle.Text = _tr("vivienda.estado.sin_huerfana");
        }
    }

    /// <summary>
    /// First rebuilds the subject and placement options, keeping the current choice, since guild,
    /// friend or placement data may have changed. It then lists only permissions of the selected
    /// house. A subject shows a known guild or member or friend name when available, or else a
    /// formatted id.
    /// </summary>
    private void ActualizarPermisos()
    {
        RellenarSujetos(Elegido(_sujeto, _idsSujeto));
        RellenarColocaciones(Elegido(_colocacionPermiso, _idsColocacion));
        _filasPermisos.Clear();
        _filasPermisos.AddRange(_conexion.PermisosVivienda.Where(p => p.ViviendaId == _viviendaSeleccionada));
        _permisos.Clear();
        foreach (var p in _filasPermisos)
        {
            string sujeto = p.SujetoGremioId is { } g ? NombreGremio(g) ??
                    string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.sujeto_gremio"), g)
                : NombrePersonaje(p.SujetoPersonajeId.GetValueOrDefault()) ??
                    string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.sujeto_personaje"),
                        p.SujetoPersonajeId.GetValueOrDefault());
            _permisos.AddItem(string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.permiso"),
                sujeto, _tr("vivienda.alcance." + NombreEnum(p.Alcance)),
                _tr("vivienda.permiso." + NombreEnum(p.Accion)), p.Id));
        }
        if (_filasPermisos.Count == 0) _permisos.AddItem(_tr("vivienda.estado.sin_permisos"), selectable: false);
        if (_filasPermisos.All(p => p.Id != _permisoSeleccionado)) _permisoSeleccionado = 0;
    }

    /// <summary>
    /// The heading follows the connection's flag for whether the loaded deposit belongs to the
    /// guild. Each row shows item, amount, source house and the local time of the loss.
    /// </summary>
    private void ActualizarDepositoVista()
    {
        _depositoDestino.Text = _tr(_conexion.DepositoEsGremio ? "vivienda.deposito.gremio" : "vivienda.deposito.personal");
        _filasDeposito.Clear();
        _filasDeposito.AddRange(_conexion.DepositoVivienda);
        _deposito.Clear();
        foreach (var e in _filasDeposito)
            _deposito.AddItem(string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.deposito"),
                NombreObjeto(e.ObjetoId), e.Cantidad, e.ViviendaOrigenId,
                e.PerdidoEn.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)));
        if (_filasDeposito.Count == 0) _deposito.AddItem(_tr("vivienda.estado.deposito_vacio"), selectable: false);
        if (_filasDeposito.All(e => e.Id != _depositoSeleccionado)) _depositoSeleccionado = 0;
    }

    private void ActualizarDisponibilidad()
    {
        // A house counts as actionable only when the selected id is in the own or guild lists. A
        // stale id that survived elsewhere still leaves Entrar, Pagar, Renunciar, Conceder and
        // Revocar disabled.
        bool vivienda = _viviendaSeleccionada > 0 &&
            (_filasPropias.Any(v => v.Id == _viviendaSeleccionada) ||
             _filasSedes.Any(v => v.Id == _viviendaSeleccionada));
        _entrar.Disabled = !vivienda || _conexion.DentroVivienda;
        _salir.Disabled = !_conexion.DentroVivienda;
        _pagar.Disabled = !vivienda;
        _renunciar.Disabled = !vivienda;
        // Two checks: false keeps every placement, which fits a new item from the bag. True leaves
        // the selected normal placement out, so moving it onto cells it already covers is not
        // counted as hitting itself.
        bool colision = AnticiparColision(false);
        bool colisionMovimiento = AnticiparColision(true);
        // Conserva la clave prevalente por objetivo: al recolocar se amplía
        // únicamente el espacio seleccionado, mientras una ocupación nueva continúa
        // explicando la disponibilidad por la instancia en posesión.
        bool colisionObjetivo = _instanciaSeleccionada > 0 ? colision : colisionMovimiento;
        _anticipacion.Text = _tr(colisionObjetivo
            ? "vivienda.anticipacion.colision" : "vivienda.anticipacion.servidor");
        // Placing or moving needs the player to be inside this very house, with its interior
        // loaded, so the cells being checked are the real ones.
        bool interior = _conexion.DentroVivienda && _conexion.ViviendaHabitadaId == _viviendaSeleccionada
            && _conexion.InteriorVivienda?.ViviendaId == _viviendaSeleccionada;
        _colocar.Disabled = !interior || _instanciaSeleccionada <= 0 || colision;
        _mover.Disabled = !interior || _colocacionSeleccionada <= 0 || _colocacionEsHuerfana ||
            colisionMovimiento;
        // Recoger needs only a selected placement, orphan or not, and does not depend on being
        // inside.
        _recoger.Disabled = _colocacionSeleccionada <= 0;
        _conceder.Disabled = !vivienda || !PermisoCompleto();
        _revocar.Disabled = !vivienda || _permisoSeleccionado <= 0;
        _recuperar.Disabled = _depositoSeleccionado <= 0;
    }

    /// <summary>
    /// Anticipa en el cliente una casilla ocupada con la regla de vivienda; solo sirve
    /// para desactivar una acción, no sustituye la validación del servidor.
    /// </summary>
    /// <param name="movimiento"><c>true</c> excluye la colocación seleccionada, salvo si es huérfana.</param>
    private bool AnticiparColision(bool movimiento)
    {
        // With movimiento true and a normal placement selected, that placement is left out of the
        // occupied set; in every other case all placements count.
        var interior = _conexion.InteriorVivienda is { } actual && actual.ViviendaId == _viviendaSeleccionada
            ? actual : null;
        if (interior is null) return false;
        var ocupadas = interior.Colocaciones
            .Where(c => !movimiento || c.Id != _colocacionSeleccionada || _colocacionEsHuerfana)
            .Select(ComoRegla)
            .ToList();
        // Builds a minimal template whose only cells are those already covered plus the proposed
        // one. Every zone accepts all categories with capacity int.MaxValue, and the proposed cell
        // carries the chosen zone. Only the Colision result of ValidarColocacion is reported as a
        // collision; any other result counts as none.
        var casilla = new CasillaVivienda((int)_x.Value, (int)_y.Value);
        var bloqueadas = new HashSet<CasillaVivienda>(ocupadas.SelectMany(c => c.Huella)
            .Select(h => h.Casilla)) { casilla };
        var categorias = Enum.GetValues<CategoriaColocacionVivienda>().ToHashSet();
        var zonas = bloqueadas.ToDictionary(c => c, c => new ZonaCasillaVivienda(
            c == casilla ? ZonaElegida() ?? string.Empty : string.Empty, int.MaxValue, categorias));
        var plantilla = new PlantillaColocacionVivienda(bloqueadas, zonas, int.MaxValue, int.MaxValue);
        var propuesta = new ColocacionVivienda("__anticipacion_cliente__", CategoriaElegida(),
            [new OcupacionCasillaVivienda(casilla, (int)_ocupacion.Value, _bloquea.ButtonPressed,
                ZonaElegida() ?? string.Empty)], _luz.ButtonPressed);
        return ReglasVivienda.ValidarColocacion(plantilla, ocupadas, propuesta)
            is MotivoColocacionVivienda.Colision;
    }

    /// <summary>
    /// Turns a server placement view into a rule placement covering the single cell at PosX and
    /// PosY. The numeric id is written with the invariant culture.
    /// </summary>
    private static ColocacionVivienda ComoRegla(VistaColocacionVivienda c) => new(
        c.Id.ToString(CultureInfo.InvariantCulture), c.Categoria,
        [new OcupacionCasillaVivienda(new(c.PosX, c.PosY), c.OcupacionCasilla,
            c.BloqueaPaso, c.ZonaId)], c.EmiteLuz);
    /// <summary>
    /// An option with nothing selected reports -1; Math.Max maps that to the first category value.
    /// </summary>
    private CategoriaColocacionVivienda CategoriaElegida() =>
        (CategoriaColocacionVivienda)Math.Max(0, _categoria.Selected);
    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is trimmed. For example, "  sala "
    /// becomes "sala".
    /// </summary>
    private string? ZonaElegida() => VacioANulo(_zona.Text);
    // Conceder pide un sujeto elegido y, si el alcance es una colocación, la colocación.
    private bool PermisoCompleto() => Elegido(_sujeto, _idsSujeto) is not null
        && ((AlcancePermisoViviendaProtocolo)(byte)_alcance.Selected != AlcancePermisoViviendaProtocolo.Colocacion
            || Elegido(_colocacionPermiso, _idsColocacion) is not null);
    private static string? VacioANulo(string valor) =>
        string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();

    /// <summary>
    /// Item names are looked up under the translation key "objeto.&lt;id&gt;.nombre".
    /// </summary>
    private string NombreObjeto(string objetoId) => _tr("objeto." + objetoId + ".nombre");

    /// <summary>
    /// In guild mode the only choice is the player's own guild from FichaGremio. In character mode,
    /// guild members and friends with a non-zero id are merged. Ids that are not positive are
    /// dropped. Duplicates keep their first entry, so a member's name wins over the same friend's.
    /// The list is sorted by name, ignoring case in the current culture. A requested id not found
    /// is added last, labelled with its formatted number.
    /// </summary>
    internal void RellenarSujetos(long? elegir)
    {
        var sujetos = new List<(long Id, string Nombre)>();
        if (_tipoSujeto.Selected == 1)
        {
            var gremio = _conexion.FichaGremio;
            if (gremio is not null) sujetos.Add((gremio.Id, gremio.Nombre));
        }
        else
        {
            foreach (var miembro in _conexion.FichaGremio?.Miembros ?? [])
                sujetos.Add((miembro.PersonajeId, miembro.NombrePersonaje));
            foreach (var amigo in _conexion.Social.Amigos)
                if (amigo.PersonajeId != 0) sujetos.Add((amigo.PersonajeId, amigo.Nombre));
        }
        var lista = sujetos.Where(s => s.Id > 0).DistinctBy(s => s.Id)
            .OrderBy(s => s.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (elegir is { } id && lista.All(s => s.Id != id))
            lista.Add((id, string.Format(CultureInfo.CurrentCulture,
                _tr(_tipoSujeto.Selected == 1 ? "vivienda.formato.sujeto_gremio"
                    : "vivienda.formato.sujeto_personaje"), id)));
        RellenarOpciones(_sujeto, _idsSujeto, lista, elegir, "vivienda.sujeto.nadie");
    }

    /// <summary>
    /// Choices are the placements of the loaded interior, labelled like the placement list. A
    /// requested id that is no longer present is kept as a numbered entry, so an existing
    /// permission still shows its target.
    /// </summary>
    private void RellenarColocaciones(long? elegir)
    {
        var lista = _filasColocaciones.Select(c => (c.Id, FormatoColocacion(c))).ToList();
        if (elegir is { } id && lista.All(c => c.Id != id))
            lista.Add((id, string.Format(CultureInfo.CurrentCulture,
                _tr("vivienda.formato.colocacion_numero"), id)));
        RellenarOpciones(_colocacionPermiso, _idsColocacion, lista, elegir,
            "vivienda.estado.sin_colocaciones");
    }

    /// <summary>
    /// Mantiene índices e identificadores juntos y conserva la selección mientras el
    /// conjunto lógico no cambie. Agregar un sujeto recibido por evento no pierde una
    /// edición en curso; cambiar de vivienda, sujeto o superficie sí refresca el catálogo.
    /// </summary>
    private void RellenarOpciones(OptionButton opcion, List<long> ids,
        IReadOnlyList<(long Id, string Texto)> lista, long? elegir, string vacia)
    {
        // When the same ids and texts are already shown in the same order, only the selection is
        // moved to the requested id. A user's choice therefore survives a refresh that changes
        // nothing. For example, ids [4, 9] with identical labels and elegir 9 selects index 1
        // without clearing.
        bool mismas = lista.Count > 0 && ids.Count == lista.Count &&
            lista.Select((c, i) => c.Id == ids[i] && opcion.GetItemText(i) == c.Texto).All(x => x);
        // The empty placeholder is already shown, so rebuilding would change nothing.
        if (lista.Count == 0 && ids.Count == 0 && opcion.ItemCount == 1 && opcion.IsItemDisabled(0))
            return;
        if (mismas)
        {
            if (elegir is { } actual)
            {
                int indice = ids.IndexOf(actual);
                if (indice >= 0 && indice != opcion.Selected) opcion.Select(indice);
            }
            return;
        }
        opcion.Clear();
        ids.Clear();
        foreach (var (id, texto) in lista)
        {
            opcion.AddItem(texto);
            ids.Add(id);
        }
        if (lista.Count == 0)
        {
            opcion.AddItem(_tr(vacia));
            opcion.SetItemDisabled(0, true);
            // With only the disabled placeholder, nothing stays selected, so Elegido returns null
            // and Conceder remains disabled.
            opcion.Select(-1);
            return;
        }
        int indiceElegido = elegir is { } e ? ids.IndexOf(e) : -1;
        // If the requested id is missing or none was given, the first entry is selected.
        opcion.Select(indiceElegido >= 0 ? indiceElegido : 0);
    }

    /// <summary>
    /// Maps the selected index back to its id. It returns null for no selection, and for the
    /// placeholder row, because the id list is then empty.
    /// </summary>
    private static long? Elegido(OptionButton opcion, List<long> ids) =>
        opcion.Selected >= 0 && opcion.Selected < ids.Count ? ids[opcion.Selected] : null;

    private string? NombreGremio(long gremioId) =>
        _conexion.FichaGremio is { } gremio && gremio.Id == gremioId ? gremio.Nombre : null;

    /// <summary>
    /// Guild members are searched before friends; id 0 never has a name.
    /// </summary>
    private string? NombrePersonaje(long personajeId)
    {
        if (personajeId == 0) return null;
        var miembro = _conexion.FichaGremio?.Miembros.FirstOrDefault(m => m.PersonajeId == personajeId);
        if (miembro is not null) return miembro.NombrePersonaje;
        return _conexion.Social.Amigos.FirstOrDefault(a => a.PersonajeId == personajeId)?.Nombre;
    }

    private string FormatoColocacion(VistaColocacionVivienda c) => string.Format(CultureInfo.CurrentCulture,
        _tr("vivienda.formato.colocacion"), NombreObjeto(c.ObjetoId), c.Cantidad, c.PosX, c.PosY, c.ZonaId, c.Id);

    /// <summary>
    /// Counts down from now to the paid-until time. For example, 2 days and 5 hours left shows days
    /// 2 and hours 5, and 40 minutes left shows hours 0 and minutes 40. Under one minute the count
    /// is raised to 1, so a still-valid payment never reads as zero minutes. No time left shows the
    /// expired text.
    /// </summary>
    private string FormatearTiempoRestante(DateTimeOffset? pagadoHasta)
    {
        if (pagadoHasta is null) return _tr("vivienda.valor.no_aplica");
        var restante = pagadoHasta.Value - DateTimeOffset.Now;
        if (restante <= TimeSpan.Zero) return _tr("vivienda.valor.vencido");
        return restante.TotalDays >= 1
            ? string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.dias_horas"),
                (int)restante.TotalDays, restante.Hours)
            : string.Format(CultureInfo.CurrentCulture, _tr("vivienda.formato.horas_minutos"),
                (int)restante.TotalHours, Math.Max(1, restante.Minutes));
    }

    /// <summary>
    /// Builds translation key fragments from enum names in lower case. For example,
    /// AlcancePermisoViviendaProtocolo.Area gives "area", as in "vivienda.alcance.area".
    /// </summary>
    private static string NombreEnum<T>(T valor) where T : struct, Enum => valor.ToString().ToLowerInvariant();
    /// <summary>
    /// ItemList indexes arrive as long; this rejects negative values and placeholder rows beyond
    /// the snapshot.
    /// </summary>
    private static bool Valido(long indice, int cantidad) => indice >= 0 && indice < cantidad;

    /// <summary>
    /// Each tab is a scroll container named with the translated title. The translation callback
    /// re-sets the title by the tab's index, because the name given here is set only once.
    /// </summary>
    private VBoxContainer Pagina(TabContainer pestanas, string titulo)
    {
        var scroll = new ScrollContainer
        {
            Name = _tr(titulo),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        pestanas.AddChild(scroll);
        TextosLocalizados.ConTraduccion(scroll, _ => pestanas.SetTabTitle(scroll.GetIndex(), _tr(titulo)));
        var raiz = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        raiz.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(raiz);
        return raiz;
    }

    private GridContainer Rejilla(Container padre, int columnas)
    {
        var rejilla = new GridContainer { Columns = columnas, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rejilla.AddThemeConstantOverride("h_separation", 8);
        rejilla.AddThemeConstantOverride("v_separation", 8);
        padre.AddChild(rejilla);
        return rejilla;
    }

    /// <summary>
    /// The label's text comes from the translation callback, not from a fixed string. Expanding
    /// labels fill the row; the others shrink to their text.
    /// </summary>
    private Label Etiqueta(string clave, bool expandir = false)
    {
        var control = TextosLocalizados.ConTraduccion(
            new Label { SizeFlagsHorizontal = expandir ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin },
            texto => texto.Text = _tr(clave));
        control.AddThemeFontSizeOverride("font_size", TamanoTexto);
        return control;
    }
    /// <summary>
    /// The text is translated once at creation; labels that change later have their text
    /// overwritten by the refresh methods.
    /// </summary>
    private Label TextoLargo(string clave) => EtiquetasPanelHud.TextoLargo(_tr(clave), TamanoTexto);

    /// <summary>
    /// The action is attached to Pressed; the button text comes from the translation callback.
    /// </summary>
    private Button Boton(string clave, System.Action accion)
    {
        var control = TextosLocalizados.ConTraduccion(new Button
        {
            CustomMinimumSize = new Vector2(0, AlturaTactil),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        }, texto => texto.Text = _tr(clave));
        control.AddThemeFontSizeOverride("font_size", TamanoTexto);
        control.Pressed += accion;
        return control;
    }

    /// <summary>
    /// The key is shown as translated placeholder text; Text itself is left for the user.
    /// </summary>
    private LineEdit Entrada(string clave)
    {
        var control = TextosLocalizados.ConTraduccion(new LineEdit
        {
            CustomMinimumSize = new Vector2(0, AlturaTactil),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        }, texto => texto.PlaceholderText = _tr(clave));
        control.AddThemeFontSizeOverride("font_size", TamanoTexto);
        return control;
    }

    private CheckBox Casilla(string clave)
    {
        var control = TextosLocalizados.ConTraduccion(new CheckBox
        {
            CustomMinimumSize = new Vector2(0, AlturaTactil),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        }, texto => texto.Text = _tr(clave));
        control.AddThemeFontSizeOverride("font_size", TamanoTexto);
        return control;
    }

    /// <summary>
    /// Whole-number spin box starting at its minimum. AllowGreater and AllowLesser are false, so
    /// values are kept inside the range.
    /// </summary>
    private static SpinBox Numero(double minimo, double maximo)
    {
        var numero = new SpinBox
        {
            MinValue = minimo,
            MaxValue = maximo,
            Step = 1,
            Value = minimo,
            AllowGreater = false,
            AllowLesser = false,
            CustomMinimumSize = new Vector2(0, AlturaTactil),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        numero.AddThemeFontSizeOverride("font_size", TamanoTexto);
        return numero;
    }
    /// <summary>
    /// Items are added in key order, which gives _tipoSujeto its index 0 for character and 1 for
    /// guild, as the checks elsewhere in the panel expect.
    /// </summary>
    private OptionButton Opcion(params string[] claves)
    {
        var opcion = OpcionBase();
        foreach (string clave in claves)
            TextosLocalizados.AgregarOpcionTraducida(opcion, () => _tr(clave));
        return opcion;
    }

    /// <summary>
    /// One item per enum value in Enum.GetValues order, with labels from
    /// "&lt;prefix&gt;.&lt;lower-case name&gt;".
    /// </summary>
    private OptionButton Opcion<T>(string prefijo) where T : struct, Enum
    {
        var opcion = OpcionBase();
        foreach (T valor in Enum.GetValues<T>())
            TextosLocalizados.AgregarOpcionTraducida(opcion, () => _tr(prefijo + "." + NombreEnum(valor)));
        return opcion;
    }

    private static OptionButton OpcionAcotada()
    {
        var opcion = OpcionBase();
        // El texto seleccionado queda contenido; los desplegados conservan la
        // descripción completa pero no amplían el contenedor del panel del HUD.
        opcion.FitToLongestItem = false;
        opcion.ClipText = true;
        opcion.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        return opcion;
    }

    private static OptionButton OpcionBase()
    {
        var opcion = new OptionButton
        {
            CustomMinimumSize = new Vector2(0, AlturaTactil),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        opcion.AddThemeFontSizeOverride("font_size", TamanoTexto);
        return opcion;
    }

    private static ItemList Lista(Container padre, int alto = 150)
    {
        var lista = new ItemList
        {
            CustomMinimumSize = new Vector2(0, alto),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        lista.AddThemeFontSizeOverride("font_size", TamanoTexto);
        padre.AddChild(lista);
        return lista;
    }

    /// <summary>
    /// Panel background and border colours come from TemaCristal, with a 2-pixel border and 5-pixel
    /// rounded corners.
    /// </summary>
    private static StyleBoxFlat EstiloPanel() => new()
    {
        BgColor = TemaCristal.Fondo, BorderColor = TemaCristal.Plata,
        BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
        CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5,
        CornerRadiusBottomRight = 5
    };
}
