/*
 * Builds and drives a scaled overlay that lists the player's social contacts under five tabs:
 * friends, received requests, blocked accounts, recent whisperers and guild members. Configurar
 * builds every control once on a fixed 738×451 design surface and subscribes to the connection's
 * social and guild change events. Each change runs Actualizar, which rebuilds the current tab's
 * rows from connection state, filters, sorts and pages them, then repaints the tabs, side filters,
 * table and detail card. Clicking a row only changes the selection and repaints. The detail
 * buttons and dialogs send requests through the connection, whose change events later bring the
 * new state back through Actualizar.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

using MelviVia.Cliente.Red;
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;
using MelviVia.VisualGodot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Panel superpuesto del directorio social.</summary>
public partial class PanelAmigos : Control, IPanelHud
{
    /// <summary>
    /// Rows shown per page. The table creates exactly this many reusable row buttons, and every
    /// paging calculation in the panel divides by this value.
    /// </summary>
    internal const int FilasPorPagina = 7;
    /// <summary>
    /// All positions passed to Ubicar are in this design space. AjustarEscala then scales the whole
    /// surface uniformly to fit the control's real size.
    /// </summary>
    internal static readonly Vector2 TamanoDiseno = new(738, 451);

    /// <summary>
    /// Tab identity. The tab buttons are built in this same order and converted with
    /// (Pestana)indice, so reordering members would make the buttons open a different tab.
    /// </summary>
    private enum Pestana
    {
        Amigos,
        Solicitudes,
        Bloqueados,
        Recientes,
        Gremio
    }

    /// <summary>
    /// One display row, whatever tab it came from. Guild rows carry CuentaId 0 and are identified
    /// by PersonajeId instead. Origen records which tab built the row and drives the status text,
    /// the row actions and whether the note is editable.
    /// </summary>
    private sealed record FilaDirectorio(
        long CuentaId,
        long PersonajeId,
        string Nombre,
        int Nivel,
        string Vocacion,
        bool EnLinea,
        ActividadSocial Actividad,
        long UltimaConexionUnixMs,
        string Gremio,
        string Ubicacion,
        string Nota,
        Pestana Origen,
        long SolicitadaEnUnixMs = 0);

    /// <summary>
    /// Assigned in Configurar. Most methods dereference it with !, so they are only valid after
    /// configuration.
    /// </summary>
    private ConexionServidor? _conexion;
    /// <summary>
    /// Translation lookup from a key to display text. It is also assigned in Configurar.
    /// </summary>
    private Func<string, string> _tr = null!;

    private Control? _superficie;
    private LineEdit? _buscar;
    private OptionButton? _filtro;
    private OptionButton? _orden;
    /// <summary>
    /// Indexed by (int)Pestana, so element i is the button for the tab with that enum value.
    /// </summary>
    private readonly Button[] _pestanas = new Button[5];
    private Label? _insigniaSolicitudes;
    /// <summary>
    /// Side filter buttons whose index is cast to FiltroPresenciaAmigos, in the same order as the
    /// entries of the _filtro dropdown.
    /// </summary>
    private readonly Button[] _filtrosLaterales = new Button[5];
    private readonly TextureRect[] _puntosFiltro = new TextureRect[5];
    /// <summary>
    /// Fixed pool of row buttons that is reused on every page. Rows past the current count are
    /// hidden, never removed.
    /// </summary>
    internal readonly Button[] _botonesFila = new Button[FilasPorPagina];
    private readonly TextureRect[] _escudosFila = new TextureRect[FilasPorPagina];
    private readonly TextureRect[] _puntosEstadoFila = new TextureRect[FilasPorPagina];
    private readonly Label[] _nombresFila = new Label[FilasPorPagina];
    private readonly Label[] _nivelesFila = new Label[FilasPorPagina];
    private readonly Label[] _vocacionesFila = new Label[FilasPorPagina];
    private readonly Label[] _estadosFila = new Label[FilasPorPagina];
    private readonly Label[] _ultimosFila = new Label[FilasPorPagina];
    private readonly TextureButton[] _chatsFila = new TextureButton[FilasPorPagina];
    private readonly TextureButton[] _correosFila = new TextureButton[FilasPorPagina];
    private readonly TextureButton[] _masFila = new TextureButton[FilasPorPagina];
    private Label? _sinResultados;
    private Label? _pie;
    private TextureButton? _anterior;
    private TextureButton? _siguiente;
    private Label? _paginaEtiqueta;
    private Button? _otraPagina;
    private TextureRect? _insigniaDetalle;
    private Label? _nombreDetalle;
    private Label? _vocacionDetalle;
    private Label? _nivelDetalle;
    private Label? _estadoDetalle;
    private Label? _gremioDetalle;
    private Label? _ubicacionDetalle;
    internal LineEdit? _nota;
    internal Button? _accionPrimaria;
    private Button? _accionSecundaria;
    private Button? _accionTerciaria;
    internal Button? _accionPeligrosa;
    private ConfirmationDialog? _dialogoAnadir;
    private LineEdit? _nombreAnadir;
    internal ConfirmationDialog? _dialogoQuitar;

    /// <summary>
    /// Tab, filter, sort and page state. These values persist between refreshes and are read by
    /// every rebuild.
    /// </summary>
    private Pestana _pestanaActual;
    private FiltroPresenciaAmigos _filtroActual;
    private OrdenAmigos _ordenActual;
    private int _pagina;
    /// <summary>
    /// The selection is held as an account id, with a character id used when the account id is 0
    /// (guild rows). SeleccionActual and PintarTabla match rows with this same rule.
    /// </summary>
    private long _seleccionCuenta;
    private long _seleccionPersonaje;
    /// <summary>
    /// Row data for each visible button slot, rewritten by PintarTabla. Empty slots hold null,
    /// which SeleccionarFila and AbrirPrivado both reject.
    /// </summary>
    private readonly FilaDirectorio[] _datosFila = new FilaDirectorio[FilasPorPagina];
    /// <summary>
    /// Holds the current page of rows after ConstruirFilas finishes. During the build it
    /// temporarily holds the whole unpaged collection.
    /// </summary>
    private readonly List<FilaDirectorio> _filasActuales = [];
    /// <summary>
    /// The note value as last received for the selected friend. A note box that differs from it
    /// counts as an unsaved draft.
    /// </summary>
    private string _notaConfirmada = "";
    /// <summary>
    /// Unsent note text per friend account, so switching rows does not lose typing. Entries are
    /// dropped once the friend leaves the list or the draft matches the stored note.
    /// </summary>
    private readonly Dictionary<long, string> _borradoresNota = [];
    /// <summary>
    /// Account whose note the box is currently editing, or 0 when the selected row is not from the
    /// friends tab.
    /// </summary>
    private long _notaCuenta;
    /// <summary>
    /// Friend awaiting removal confirmation. PintarDetalle clears it and hides the dialog if that
    /// friend disappears first.
    /// </summary>
    private long _cuentaQuitar;
    /// <summary>
    /// Last counts for the five side filters. The button translation callbacks read this array, so
    /// it must be replaced before their text is rebuilt.
    /// </summary>
    private int[] _contadoresFiltros = new int[5];
    /// <summary>
    /// Countdown in seconds to the next polling refresh on the tabs that have no change event of
    /// their own.
    /// </summary>
    private double _hastaRefresco;
    /// <summary>
    /// Re-entrancy guard. While a refresh runs, nested refresh calls return at once and GuardarNota
    /// does nothing.
    /// </summary>
    private bool _actualizando;

    public event Action? CierreSolicitado;

    public event Action? MensajePrivadoSolicitado;

    /// <summary>
    /// Must run once before the panel is used. It builds the controls first, so the Actualizar
    /// calls made by the subscriptions and by ConTraduccion already find _superficie set.
    /// </summary>
    public void Configurar(ConexionServidor conexion, Func<string, string> traducir)
    {
        _conexion = conexion;
        _tr = traducir;
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = true;
        Construir();
        // Rescales the design surface whenever the control is resized. The explicit call below
        // applies the current size.
        Resized += AjustarEscala;
        // Social and guild changes both trigger a full rebuild of the current tab.
        _conexion.SocialCambio += Actualizar;
        _conexion.GremioCambio += Actualizar;
        AjustarEscala();
        this.ConTraduccion(_ => Actualizar());
    }

    /// <summary>
    /// Unsubscribes from the connection events. If Configurar never ran there is nothing to detach.
    /// </summary>
    public override void _ExitTree()
    {
        if (_conexion is null) return;
        _conexion.SocialCambio -= Actualizar;
        _conexion.GremioCambio -= Actualizar;
    }

    /// <summary>
    /// Recent and guild tabs are rebuilt on a 0.75 second timer while the panel is visible, because
    /// their data is read directly from connection state. Other tabs rely only on the change
    /// events.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible || _pestanaActual is not (Pestana.Recientes or Pestana.Gremio)) return;
        _hastaRefresco -= delta;
        if (_hastaRefresco > 0) return;
        // Re-arms the timer before refreshing. The first tick after switching to a polled tab
        // refreshes immediately if the countdown is already at or below zero.
        _hastaRefresco = 0.75;
        Actualizar();
    }

    /// <summary>
    /// Asks the server for fresh friend data, and guild data when the player is in a guild, then
    /// repaints at once with whatever the connection already holds. The replies arrive later
    /// through the change events.
    /// </summary>
    public void AbrirDesdeHud()
    {
        _conexion!.PedirAmigos();
        if (_conexion.GremioId > 0) _conexion.PedirGremio(_conexion.GremioId);
        Actualizar();
    }

    /// <summary>
    /// Builds the static frame, title, add and close buttons, the five tabs and the request badge,
    /// then delegates to the section builders. Every control is a child of _superficie so that one
    /// scale applies to all of them.
    /// </summary>
    private void Construir()
    {
        _superficie = new Control { Size = TamanoDiseno, MouseFilter = MouseFilterEnum.Stop };
        AddChild(_superficie);

        var marco = new TextureRect
        {
            Texture = Cargar("res://Arte/interfaz/social_marco_autorizado.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        Ubicar(marco, 0, 0, TamanoDiseno.X, TamanoDiseno.Y);
        _superficie.AddChild(marco);
        // Three background panels that frame the filter column, the table and the detail card.
        AgregarPanel(14, 84, 151, 324);
        AgregarPanel(168, 84, 399, 324);
        AgregarPanel(573, 84, 157, 324);

        var icono = Imagen("res://Arte/interfaz/social_icono_amigos.png");
        Ubicar(icono, 18, 13, 29, 25);
        _superficie.AddChild(icono);
        var titulo = EtiquetaTraducida("social.accion.abrir", 18, Marfil);
        Ubicar(titulo, 52, 14, 260, 26);
        _superficie.AddChild(titulo);

        // Leading spaces in the label leave room for the icon added as a child at x=6.
        var agregar = Boton("", 12).ConTraduccion((Button control) =>
            control.Text = $"   {_tr("social.directorio.anadir")}");
        Ubicar(agregar, 611, 13, 84, 25);
        agregar.Pressed += AbrirDialogoAnadir;
        _superficie.AddChild(agregar);
        var iconoAgregar = Imagen("res://Arte/interfaz/social_icono_anadir.png");
        Ubicar(iconoAgregar, 6, 4, 13, 14);
        agregar.AddChild(iconoAgregar);

        var cerrar = BotonTextura("res://Arte/interfaz/social_boton_cerrar.png")
            .ConTraduccion((TextureButton control) =>
                control.TooltipText = _tr("social.accion.cerrar"));
        Ubicar(cerrar, 704, 12, 26, 27);
        cerrar.Pressed += () => CierreSolicitado?.Invoke();
        _superficie.AddChild(cerrar);

        string[] etiquetas = ["social.directorio.lista", "social.directorio.solicitudes", "social.directorio.bloqueados",
            "social.directorio.recientes", "social.directorio.gremio"];
        (float X, float Ancho)[] secciones = [(22, 112), (138, 112), (254, 103), (361, 102), (467, 101)];
        // Tab button i opens tab (Pestana)i. The local copy of i gives each lambda its own index
        // instead of the shared loop variable.
        for (var i = 0; i < _pestanas.Length; i++)
        {
            var indice = i;
            var boton = BotonTraducido(etiquetas[i], 11);
            Ubicar(boton, secciones[i].X, 51, secciones[i].Ancho, 27);
            boton.Pressed += () => CambiarPestana((Pestana)indice);
            _superficie.AddChild(boton);
            _pestanas[i] = boton;
        }
        // Badge over the requests tab that shows how many requests have been received. Actualizar
        // sets its text on every refresh.
        _insigniaSolicitudes = Etiqueta("0", 10, Marfil);
        _insigniaSolicitudes.HorizontalAlignment = HorizontalAlignment.Center;
        _insigniaSolicitudes.AddThemeStyleboxOverride("normal",
            Caja(new Color("231e19"), Bronce, 1, 8));
        Ubicar(_insigniaSolicitudes, 230, 56, 16, 16);
        _superficie.AddChild(_insigniaSolicitudes);

        ConstruirFiltros();
        ConstruirTabla();
        ConstruirDetalle();
        ConstruirDialogos();
    }

    /// <summary>
    /// Builds the search box, the presence and sort dropdowns, and five side buttons that mirror
    /// the presence dropdown.
    /// </summary>
    private void ConstruirFiltros()
    {
        _buscar = new LineEdit { MaxLength = 80, ClearButtonEnabled = true }.ConTraduccion((LineEdit control) =>
            control.PlaceholderText = _tr("social.directorio.buscar"));
        EstilizarEntrada(_buscar, 10);
        Ubicar(_buscar, 22, 93, 134, 22);
        // Any edit to the search text returns to the first page before rebuilding.
        _buscar.TextChanged += _ => { _pagina = 0; Actualizar(); };
        _superficie!.AddChild(_buscar);
        var lupa = BotonTextura("res://Arte/interfaz/social_icono_buscar.png");
        lupa.FocusMode = FocusModeEnum.None;
        lupa.ConTraduccion((TextureButton control) =>
            control.TooltipText = _tr("social.directorio.buscar"));
        lupa.Pressed += () => _buscar.GrabFocus();
        Ubicar(lupa, 138, 97, 14, 14);
        _superficie.AddChild(lupa);

        AgregarTexto("social.directorio.filtro", 22, 128, 38, 21, 10, MarfilTenue);
        _filtro = Opcion(10);
        string[] filtros = ["social.directorio.todos", "social.directorio.conectados",
            "social.directorio.desconectados", "social.directorio.ocupados", "social.directorio.ausentes"];
        foreach (var clave in filtros)
            _filtro.AgregarOpcionTraducida(() => _tr(clave));
        Ubicar(_filtro, 61, 126, 95, 23);
        _filtro.ItemSelected += indice =>
        {
            // Dropdown item index is cast directly to the filter enum, so the item order above
            // must follow the enum order. Changing the filter resets paging.
            _filtroActual = (FiltroPresenciaAmigos)(int)indice;
            _pagina = 0;
            Actualizar();
        };
        _superficie.AddChild(_filtro);

        AgregarTexto("social.directorio.orden", 22, 158, 40, 21, 10, MarfilTenue);
        _orden = Opcion(10);
        // Item order must match OrdenAmigos, because the selected index is cast to that enum.
        string[] ordenes = ["social.directorio.nombre", "social.directorio.nivel",
            "social.directorio.estado", "social.directorio.ultima_conexion"];
        foreach (var clave in ordenes)
            _orden.AgregarOpcionTraducida(() => _tr(clave));
        Ubicar(_orden, 61, 156, 95, 23);
        _orden.ItemSelected += indice =>
        {
            _ordenActual = (OrdenAmigos)(int)indice;
            _pagina = 0;
            Actualizar();
        };
        _superficie.AddChild(_orden);

        string[] categorias = ["social.directorio.todos", "social.directorio.conectados",
            "social.directorio.desconectados", "social.directorio.ocupados", "social.directorio.ausentes"];
        // Dot image per side filter. The busy and away entries share the orange dot.
        string[] puntos = ["res://Arte/interfaz/social_estado_todos.png", "res://Arte/interfaz/social_estado_verde.png",
            "res://Arte/interfaz/social_estado_gris.png", "res://Arte/interfaz/social_estado_naranja.png",
            "res://Arte/interfaz/social_estado_naranja.png"];
        for (var i = 0; i < _filtrosLaterales.Length; i++)
        {
            var indice = i;
            // Label text includes the count stored in _contadoresFiltros for this index, so it
            // stays correct when the language changes and the callback rebuilds it.
            var boton = Boton("", 10, true).ConTraduccion((Button control) =>
                control.Text = $"    {_tr(categorias[indice])} ({_contadoresFiltros[indice]})");
            Ubicar(boton, 22, 193 + (27 * i), 134, 25);
            // A side button sets the same filter as the dropdown and selects the matching dropdown
            // item, keeping both controls in agreement.
            boton.Pressed += () =>
            {
                _filtroActual = (FiltroPresenciaAmigos)indice;
                _filtro.Select(indice);
                _pagina = 0;
                Actualizar();
            };
            _superficie.AddChild(boton);
            _filtrosLaterales[i] = boton;
            var punto = Imagen(puntos[i]);
            Ubicar(punto, 5, 8, 8, 8);
            boton.AddChild(punto);
            _puntosFiltro[i] = punto;
        }
    }

    /// <summary>
    /// Builds the column headers, the pooled row buttons with their child labels and action icons,
    /// the empty-results label and the pager.
    /// </summary>
    private void ConstruirTabla()
    {
        AgregarTexto("social.directorio.jugador", 187, 92, 120, 20, 10, MarfilTenue);
        AgregarTexto("social.directorio.nivel", 312, 92, 46, 20, 10, MarfilTenue);
        AgregarTexto("social.directorio.estado", 367, 92, 59, 20, 10, MarfilTenue);
        AgregarTexto("social.directorio.ultima_conexion", 426, 92, 58, 20, 9, MarfilTenue);
        AgregarTexto("social.directorio.acciones", 489, 92, 70, 20, 10, MarfilTenue);
        for (var i = 0; i < FilasPorPagina; i++)
        {
            var indice = i;
            // Rows are stacked 41 units apart from y=113. For example, row 6 sits at 113+246=359,
            // inside the 324-high table panel that starts at 84.
            var y = 113 + (i * 41);
            var fila = Boton("", 10, true);
            fila.ClipContents = true;
            Ubicar(fila, 170, y, 395, 40);
            fila.Pressed += () => SeleccionarFila(indice);
            _superficie!.AddChild(fila);
            _botonesFila[i] = fila;
            // Initial badge taken by slot index. This needs RutasInsignias to hold at least
            // FilasPorPagina entries. PintarTabla replaces it with the badge derived from each
            // row's id.
            var escudo = Imagen(RutasInsignias[i]);
            Ubicar(escudo, 17, 4, 23, 32);
            fila.AddChild(escudo);
            _escudosFila[i] = escudo;
            var punto = Imagen("res://Arte/interfaz/social_estado_gris.png");
            Ubicar(punto, 3, 16, 8, 8);
            fila.AddChild(punto);
            _puntosEstadoFila[i] = punto;
            _nombresFila[i] = Etiqueta("", 11, Marfil);
            Ubicar(_nombresFila[i], 48, 5, 91, 17);
            fila.AddChild(_nombresFila[i]);
            _vocacionesFila[i] = Etiqueta("", 9, MarfilTenue);

            Ubicar(_vocacionesFila[i], 144, 23, 66, 13);
            _vocacionesFila[i].HorizontalAlignment = HorizontalAlignment.Center;
            fila.AddChild(_vocacionesFila[i]);
            _nivelesFila[i] = Etiqueta("", 11, Marfil);
            Ubicar(_nivelesFila[i], 140, 5, 38, 17);
            _nivelesFila[i].HorizontalAlignment = HorizontalAlignment.Center;
            fila.AddChild(_nivelesFila[i]);
            _estadosFila[i] = Etiqueta("", 10, Gris);
            Ubicar(_estadosFila[i], 194, 9, 61, 20);
            fila.AddChild(_estadosFila[i]);
            _ultimosFila[i] = Etiqueta("", 10, MarfilTenue);
            Ubicar(_ultimosFila[i], 255, 9, 58, 20);
            _ultimosFila[i].HorizontalAlignment = HorizontalAlignment.Center;
            fila.AddChild(_ultimosFila[i]);
            // Both the chat icon and the mail icon open a private message to the row's account.
            // The "more" icon only selects the row.
            _chatsFila[i] = AccionFila(fila, "res://Arte/interfaz/social_accion_chat.png", 317,
                "social.directorio.privado_ayuda", () => AbrirPrivado(indice));
            _correosFila[i] = AccionFila(fila, "res://Arte/interfaz/social_accion_correo.png", 342,
                "social.directorio.correo_ayuda", () => AbrirPrivado(indice));
            _masFila[i] = AccionFila(fila, "res://Arte/interfaz/social_accion_mas.png", 367,
                "social.directorio.mas_ayuda", () => SeleccionarFila(indice));
        }
        // Shown instead of rows when the current page is empty.
        _sinResultados = EtiquetaTraducida("social.directorio.sin_resultados", 11, MarfilTenue);
        _sinResultados.HorizontalAlignment = HorizontalAlignment.Center;
        _sinResultados.VerticalAlignment = VerticalAlignment.Center;
        Ubicar(_sinResultados, 180, 170, 375, 80);
        _superficie!.AddChild(_sinResultados);
        _pie = Etiqueta("", 10, MarfilTenue);
        Ubicar(_pie, 17, 416, 250, 24);
        _superficie.AddChild(_pie);
        _anterior = BotonTextura("res://Arte/interfaz/social_pagina_anterior.png")
            .ConTraduccion((TextureButton control) =>
                control.TooltipText = _tr("social.directorio.pagina_anterior"));
        Ubicar(_anterior, 474, 417, 23, 23);
        // The pager buttons change the page index without clamping. The rebuild clamps it, and
        // ActualizarPie disables whichever button would leave the valid range.
        _anterior.Pressed += () => { _pagina--; Actualizar(); };
        _superficie.AddChild(_anterior);
        _paginaEtiqueta = Etiqueta("1", 11, Marfil);
        _paginaEtiqueta.HorizontalAlignment = HorizontalAlignment.Center;
        _paginaEtiqueta.AddThemeStyleboxOverride("normal", Caja(new Color("0b0b0b"), Bronce, 1, 2));
        Ubicar(_paginaEtiqueta, 499, 418, 19, 21);
        _superficie.AddChild(_paginaEtiqueta);
        // A second page-number button next to the current-page label. ActualizarPie sets its text
        // to another page number and moves it.
        _otraPagina = Boton("", 11);
        _otraPagina.AddThemeStyleboxOverride("normal", Caja(Colors.Transparent, Colors.Transparent, 0, 0));
        _otraPagina.Pressed += () =>
        {
            // Jumps to the page number shown on the button. The index is 1-based here and 0-based
            // in _pagina, and non-numeric text is ignored.
            if (!int.TryParse(_otraPagina.Text, out var pagina)) return;
            _pagina = Math.Max(0, pagina - 1);
            Actualizar();
        };
        Ubicar(_otraPagina, 520, 418, 19, 21);
        _superficie.AddChild(_otraPagina);
        _siguiente = BotonTextura("res://Arte/interfaz/social_pagina_siguiente.png")
            .ConTraduccion((TextureButton control) =>
                control.TooltipText = _tr("social.directorio.pagina_siguiente"));
        Ubicar(_siguiente, 543, 417, 23, 23);
        _siguiente.Pressed += () => { _pagina++; Actualizar(); };
        _superficie.AddChild(_siguiente);
    }

    /// <summary>
    /// Builds the detail card for the selected row: badge, name, vocation, level, status, guild,
    /// location, an editable note and four action buttons. Their captions and enabled state are set
    /// later by ConfigurarAcciones.
    /// </summary>
    private void ConstruirDetalle()
    {
        _insigniaDetalle = Imagen("res://Arte/interfaz/social_insignia_ficha.png");
        Ubicar(_insigniaDetalle, 586, 93, 35, 42);
        _superficie!.AddChild(_insigniaDetalle);
        _nombreDetalle = Etiqueta("", 13, Marfil);
        Ubicar(_nombreDetalle, 625, 93, 98, 22);
        _superficie.AddChild(_nombreDetalle);
        _vocacionDetalle = Etiqueta("", 9, MarfilTenue);
        Ubicar(_vocacionDetalle, 625, 115, 98, 16);
        _superficie.AddChild(_vocacionDetalle);
        _nivelDetalle = Etiqueta("", 10, Marfil);
        Ubicar(_nivelDetalle, 625, 132, 98, 18);
        _superficie.AddChild(_nivelDetalle);
        AgregarSeparador(586, 153, 132);
        AgregarTexto("social.directorio.estado", 586, 160, 55, 18, 9, MarfilTenue);
        _estadoDetalle = Etiqueta("—", 9, Gris);
        _estadoDetalle.HorizontalAlignment = HorizontalAlignment.Right;
        Ubicar(_estadoDetalle, 644, 160, 75, 18);
        _superficie.AddChild(_estadoDetalle);
        AgregarTexto("social.directorio.gremio_etiqueta", 586, 182, 55, 18, 9, MarfilTenue);
        _gremioDetalle = Etiqueta("—", 9, new Color("2b75b6"));
        _gremioDetalle.HorizontalAlignment = HorizontalAlignment.Right;
        Ubicar(_gremioDetalle, 631, 182, 88, 18);
        _superficie.AddChild(_gremioDetalle);
        AgregarTexto("social.directorio.ubicacion", 586, 204, 55, 18, 9, MarfilTenue);
        _ubicacionDetalle = Etiqueta("—", 9, Marfil);
        _ubicacionDetalle.HorizontalAlignment = HorizontalAlignment.Right;
        Ubicar(_ubicacionDetalle, 631, 204, 88, 18);
        _superficie.AddChild(_ubicacionDetalle);
        AgregarTexto("social.directorio.nota", 586, 226, 55, 18, 9, MarfilTenue);
        // Note editing is saved when focus leaves the box or Enter is pressed. Both paths go
        // through GuardarNota, which skips unchanged text.
        _nota = new LineEdit { MaxLength = 160 }.ConTraduccion((LineEdit control) =>
            control.PlaceholderText = _tr("social.directorio.nota_placeholder"));
        EstilizarEntrada(_nota, 9);
        Ubicar(_nota, 586, 246, 133, 34);
        _nota.FocusExited += GuardarNota;
        _nota.TextSubmitted += _ => GuardarNota();
        _superficie.AddChild(_nota);
        // Buttons are stacked 29 units apart. Only the last one gets the danger styling.
        _accionPrimaria = AccionDetalle(297);
        _accionSecundaria = AccionDetalle(326);
        _accionTerciaria = AccionDetalle(355);
        _accionPeligrosa = AccionDetalle(384, true);
        _accionPrimaria.Pressed += AccionPrimaria;
        _accionSecundaria.Pressed += AccionSecundaria;
        _accionTerciaria.Pressed += AccionTerciaria;
        _accionPeligrosa.Pressed += AccionPeligrosa;
    }

    /// <summary>
    /// Builds the modal dialogs for adding a friend by name and for confirming a friend's removal.
    /// </summary>
    private void ConstruirDialogos()
    {
        _dialogoAnadir = new ConfirmationDialog { Exclusive = true }.ConTraduccion((ConfirmationDialog control) =>
        {
            control.Title = _tr("social.directorio.anadir");
            control.OkButtonText = _tr("social.accion.solicitar");
            control.CancelButtonText = _tr("entrada.crear.cancelar");
        });
        // Length limit comes from the shared name rules. ConfirmarAnadir checks the minimum as
        // well.
        _nombreAnadir = new LineEdit { MaxLength = ReglasNombre.LongitudMaxima }.ConTraduccion((LineEdit control) =>
            control.PlaceholderText = _tr("social.directorio.dialogo_nombre"));
        EstilizarEntrada(_nombreAnadir, 12);
        _dialogoAnadir.AddChild(_nombreAnadir);
        // Confirming the add dialog sends a request by name. The removal dialog confirms the
        // account stored in _cuentaQuitar.
        _dialogoAnadir.Confirmed += ConfirmarAnadir;
        _superficie!.AddChild(_dialogoAnadir);
        _dialogoQuitar = new ConfirmationDialog { Exclusive = true }.ConTraduccion((ConfirmationDialog control) =>
        {
            control.Title = _tr("social.directorio.quitar");
            control.OkButtonText = _tr("social.accion.quitar");
            control.CancelButtonText = _tr("entrada.crear.cancelar");
        });
        _dialogoQuitar.Confirmed += ConfirmarQuitar;
        _superficie.AddChild(_dialogoQuitar);
    }

    /// <summary>
    /// Full refresh: request badge, rows for the current tab, then tabs, filters, table and detail.
    /// The guard stops event handlers fired by these steps from starting a nested refresh.
    /// </summary>
    private void Actualizar()
    {
        if (_actualizando || _superficie is null) return;
        _actualizando = true;
        try
        {
            _insigniaSolicitudes!.Text = _conexion!.Social.SolicitudesRecibidas.Count
                .ToString(System.Globalization.CultureInfo.CurrentCulture);
            // Must run before the paint steps, because they all read _filasActuales, the counters
            // and the selection it settles.
            ConstruirFilas();
            PintarPestanas();
            PintarFiltros();
            PintarTabla();
            PintarDetalle();
        }
        finally
        {
            _actualizando = false;
        }
    }

    /// <summary>
    /// Fills _filasActuales with the current page of the active tab and updates the counters and
    /// footer. It then makes sure the selection points to a row on that page.
    /// </summary>
    private void ConstruirFilas()
    {
        _filasActuales.Clear();
        switch (_pestanaActual)
        {
            case Pestana.Amigos:
                // Friends use the shared projection, which applies search, presence filter, sort
                // and paging. The panel adopts its returned page index, so an out-of-range page
                // comes back as whatever index the projection chose.
                var pagina = ModeloPanelAmigos.Proyectar(_conexion!.Social.Amigos, _buscar!.Text,
                    _filtroActual, _ordenActual, _pagina, FilasPorPagina,
                    amigo => UbicacionVisible(amigo));
                _pagina = pagina.Pagina;
                _filasActuales.AddRange(pagina.Filas.Select(FilaDeAmigo));
                ActualizarContadores(pagina.Contadores.Todos, pagina.Contadores.EnLinea,
                    pagina.Contadores.Desconectados, pagina.Contadores.Ocupados,
                    pagina.Contadores.Ausentes);
                ActualizarPie(pagina.Filas.Count, pagina.Contadores.Todos, pagina.Paginas);
                break;
            // Requests become rows with only account, name and request time. The request time also
            // fills the last-connection column so that sorting by last connection orders requests
            // by age.
            case Pestana.Solicitudes:
                _filasActuales.AddRange(_conexion!.Social.SolicitudesRecibidas
                    .Select(s => new FilaDirectorio(s.CuentaId, 0, s.Nombre, 0, "", false,
                        ActividadSocial.Oculta, s.SolicitadaEnUnixMs, "", "", "", Pestana.Solicitudes,
                        s.SolicitadaEnUnixMs)));
                PrepararColeccionSimple();
                break;
            case Pestana.Bloqueados:
                // Blocked accounts take their name from the friend list, then from the last heard
                // message, and finally fall back to "#" plus the id. Blocked friends keep their
                // full data but are tagged with the blocked origin.
                foreach (var cuentaId in _conexion!.Bloqueados)
                {
                    var amigo = _conexion.Social.Amigos.FirstOrDefault(a => a.CuentaId == cuentaId);
                    var nombre = amigo?.Nombre ?? NombreReciente(cuentaId) ?? $"#{cuentaId}";
                    _filasActuales.Add((amigo is null ? new FilaDirectorio(cuentaId, 0, nombre, 0, "", false,
                        ActividadSocial.Oculta, 0, "", "", "", Pestana.Bloqueados) : FilaDeAmigo(amigo) with { Origen = Pestana.Bloqueados }));
                }
                PrepararColeccionSimple();
                break;
            case Pestana.Recientes:
                // Recent contacts are the senders of heard messages, excluding the player and
                // entries with no sender. There is one row per sender built from their last
                // message. Senders are listed by their first appearance in Oidos, reversed.
                foreach (var mensaje in _conexion!.Oidos.Where(m =>
                    m.Quien > 0 && m.Quien != _conexion.MiId).GroupBy(m => m.Quien)
                    .Select(g => g.Last()).Reverse())
                {
                    var amigo = _conexion.Social.Amigos.FirstOrDefault(a => a.CuentaId == mensaje.Quien);
                    // Known friends reuse their friend data. Others are marked online when they
                    // appear in Otras, with Disponible activity and the message time as last
                    // connection.
                    _filasActuales.Add(amigo is not null
                        ? FilaDeAmigo(amigo) with { Origen = Pestana.Recientes }
                        : new FilaDirectorio(mensaje.Quien, 0, mensaje.Nombre, 0, "",
                            _conexion.Otras.ContainsKey(mensaje.Quien), ActividadSocial.Disponible,
                            mensaje.Momento.ToUnixTimeMilliseconds(), "", "", "", Pestana.Recientes));
                }
                PrepararColeccionSimple();
                break;
            case Pestana.Gremio:
                // Guild rows exist only once the guild record has arrived. The rank name travels
                // in the vocation field and the guild name in the guild field.
                if (_conexion!.FichaGremio is { } ficha)
                    _filasActuales.AddRange(ficha.Miembros.Select(m => new FilaDirectorio(
                        0, m.PersonajeId, m.NombrePersonaje, 0, m.NombreRango, false,
                        ActividadSocial.Oculta, 0, ficha.Nombre, "", "", Pestana.Gremio)));
                PrepararColeccionSimple();
                break;
        }
        // If no row on the page matches the current selection, the first row becomes selected. On
        // an empty page this is true as well, and both ids reset to 0.
        if (_filasActuales.All(f => (_seleccionCuenta > 0 && f.CuentaId != _seleccionCuenta)
            || (_seleccionCuenta == 0 && f.PersonajeId != _seleccionPersonaje)))
        {
            var primera = _filasActuales.FirstOrDefault();
            _seleccionCuenta = primera?.CuentaId ?? 0;
            _seleccionPersonaje = primera?.PersonajeId ?? 0;
        }
    }

    /// <summary>
    /// Shared paging for every tab except friends. The rows in _filasActuales are filtered by
    /// search text, sorted, clamped to a valid page and cut down to that page. Counters come from
    /// the filtered rows, except the total, which counts everything before filtering.
    /// </summary>
    private void PrepararColeccionSimple()
    {
        var todos = _filasActuales.Count;
        var filtro = _buscar!.Text.Trim();
        IEnumerable<FilaDirectorio> filtradas = _filasActuales;
        if (filtro.Length > 0)
            filtradas = filtradas.Where(f => new[] { f.Nombre, f.Vocacion, f.Gremio, f.Ubicacion }
                .Any(s => s.Contains(filtro, StringComparison.OrdinalIgnoreCase)));
        // The sort follows the selected order. The default order is name, case-insensitive, while
        // the level and status orders break ties with an ordinal name comparison.
        filtradas = _ordenActual switch
        {
            OrdenAmigos.Nivel => filtradas.OrderByDescending(f => f.Nivel).ThenBy(f => f.Nombre),
            OrdenAmigos.UltimaConexion => filtradas.OrderByDescending(f => f.UltimaConexionUnixMs),
            OrdenAmigos.Estado => filtradas.OrderBy(f => f.EnLinea ? 0 : 1).ThenBy(f => f.Nombre),
            _ => filtradas.OrderBy(f => f.Nombre, StringComparer.OrdinalIgnoreCase)
        };
        var resultados = filtradas.ToArray();
        // There is always at least one page. For example, 15 rows make ceil(15/7)=3 pages, _pagina
        // is clamped to 0..2, and page 2 shows only row 14.
        var paginas = Math.Max(1, (int)Math.Ceiling(resultados.Length / (double)FilasPorPagina));
        _pagina = Math.Clamp(_pagina, 0, paginas - 1);
        _filasActuales.Clear();
        _filasActuales.AddRange(resultados.Skip(_pagina * FilasPorPagina).Take(FilasPorPagina));
        // Busy counts rows in combat, and away counts online rows whose activity is Oculta,
        // matching how EstadoVisible labels them.
        ActualizarContadores(todos,
            resultados.Count(f => f.EnLinea),
            resultados.Count(f => !f.EnLinea),
            resultados.Count(f => f.Actividad == ActividadSocial.EnCombate),
            resultados.Count(f => f.EnLinea && f.Actividad == ActividadSocial.Oculta));
        ActualizarPie(_filasActuales.Count, todos, paginas);
    }

    /// <summary>
    /// Copies the current page into the pooled row controls and hides unused slots. The selected
    /// row is highlighted with the same account-then-character rule as SeleccionActual.
    /// </summary>
    private void PintarTabla()
    {
        for (var i = 0; i < FilasPorPagina; i++)
        {
            var existe = i < _filasActuales.Count;
            var fila = existe ? _filasActuales[i] : null;
            // Empty slots store null so that clicks on hidden rows are rejected by the index
            // handlers.
            _datosFila[i] = fila!;
            _botonesFila[i].Visible = existe;
            if (!existe) continue;
            var seleccionada = fila!.CuentaId > 0
                ? fila.CuentaId == _seleccionCuenta
                : fila.PersonajeId > 0 && fila.PersonajeId == _seleccionPersonaje;
            AplicarEstadoFila(_botonesFila[i], seleccionada);
            _escudosFila[i].Texture = Cargar(RutaInsignia(fila!));
            _puntosEstadoFila[i].Texture = Cargar(RutaPuntoEstado(fila!));
            _nombresFila[i].Text = fila!.Nombre;
            _nivelesFila[i].Text = fila.Nivel > 0 ? fila.Nivel.ToString(System.Globalization.CultureInfo.CurrentCulture) : "—";
            _vocacionesFila[i].Text = VocacionVisible(fila.Vocacion);
            _estadosFila[i].Text = EstadoVisible(fila);
            _estadosFila[i].AddThemeColorOverride("font_color", ColorEstado(fila));
            _ultimosFila[i].Text = UltimaConexionVisible(fila.UltimaConexionUnixMs);
            // Chat and mail need a real account and are turned off for blocked rows and guild
            // rows, which carry no account id.
            var privado = fila.CuentaId > 0 && fila.Origen != Pestana.Bloqueados;
            _chatsFila[i].Disabled = !privado;
            _correosFila[i].Disabled = !privado;
        }
        _sinResultados!.Visible = _filasActuales.Count == 0;
    }

    /// <summary>
    /// Saves the draft of the note being left, prunes drafts and any pending removal for accounts
    /// that are no longer friends, then fills the card for the selected row. It ends by configuring
    /// the action buttons.
    /// </summary>
    private void PintarDetalle()
    {
        // Runs before _notaCuenta is replaced below, so the text in the box is stored against the
        // friend it was typed for.
        if (_notaCuenta > 0
            && _conexion!.Social.Amigos.Any(a => a.CuentaId == _notaCuenta))
        {
            if (_nota!.Text != _notaConfirmada) _borradoresNota[_notaCuenta] = _nota.Text;
            else _borradoresNota.Remove(_notaCuenta);
        }
        foreach (var id in _borradoresNota.Keys.ToArray())
            if (!_conexion!.Social.Amigos.Any(a => a.CuentaId == id)) _borradoresNota.Remove(id);
        // If the friend awaiting removal is gone, the open confirmation would act on nothing, so
        // it is cleared and hidden.
        if (_cuentaQuitar > 0 && !_conexion!.Social.Amigos.Any(a => a.CuentaId == _cuentaQuitar))
        {
            _cuentaQuitar = 0;
            _dialogoQuitar!.Hide();
        }
        var fila = SeleccionActual();
        _insigniaDetalle!.Visible = fila is not null;
        if (fila is not null) _insigniaDetalle.Texture = Cargar(RutaInsignia(fila));
        _nombreDetalle!.Text = fila?.Nombre ?? "—";
        _vocacionDetalle!.Text = fila is null ? "" : VocacionVisible(fila.Vocacion);
        // Level line appears only for rows with a level above 0. A null row compares false here
        // and also gets an empty line.
        _nivelDetalle!.Text = fila?.Nivel > 0 ? string.Format(
            System.Globalization.CultureInfo.CurrentCulture, "{0} {1}", _tr("social.directorio.nivel"), fila.Nivel) : "";
        _estadoDetalle!.Text = fila is null ? "—" : EstadoVisible(fila);
        _estadoDetalle.AddThemeColorOverride("font_color", fila is null ? Gris : ColorEstado(fila));
        _gremioDetalle!.Text = string.IsNullOrWhiteSpace(fila?.Gremio) ? "—" : fila.Gremio;
        _ubicacionDetalle!.Text = string.IsNullOrWhiteSpace(fila?.Ubicacion) ? "—" : fila.Ubicacion;
        // Notes can be edited only for rows from the friends tab. Blocked or recent friends show
        // their note read-only.
        _nota!.Editable = fila?.Origen == Pestana.Amigos;
        _notaCuenta = fila is not null && fila.Origen == Pestana.Amigos ? fila.CuentaId : 0;
        _notaConfirmada = fila?.Nota ?? "";
        // A stored draft equal to the confirmed note is no longer a draft. The box then shows the
        // remaining draft, or the confirmed note when there is none.
        if (_borradoresNota.GetValueOrDefault(_notaCuenta) == _notaConfirmada)
            _borradoresNota.Remove(_notaCuenta);
        _nota.Text = _borradoresNota.GetValueOrDefault(_notaCuenta, _notaConfirmada);
        ConfigurarAcciones(fila);
    }

    /// <summary>
    /// First shows and enables all four buttons when a row is selected and hides them all when none
    /// is. Each origin then sets its captions and disables or hides buttons. The handlers below
    /// dispatch on the same origins.
    /// </summary>
    private void ConfigurarAcciones(FilaDirectorio? fila)
    {
        Button[] botones = [_accionPrimaria!, _accionSecundaria!, _accionTerciaria!, _accionPeligrosa!];
        foreach (var boton in botones)
        {
            boton.Visible = fila is not null;
            boton.Disabled = fila is null;
        }
        if (fila is null) return;
        switch (fila.Origen)
        {
            case Pestana.Amigos:
                _accionPrimaria!.Text = _tr("social.directorio.mensaje");
                _accionPrimaria.Disabled = fila.CuentaId <= 0;
                _accionSecundaria!.Text = _tr("social.directorio.visitar");
                _accionSecundaria.Disabled = !_conexion!.Otras.ContainsKey(fila.CuentaId);
                _accionTerciaria!.Text = _tr("social.directorio.invitar_grupo");
                _accionTerciaria.Disabled = !fila.EnLinea;
                _accionPeligrosa!.Text = _tr("social.directorio.quitar");
                break;
            case Pestana.Solicitudes:
                _accionPrimaria!.Text = _tr("social.directorio.aceptar");
                _accionSecundaria!.Text = _tr("social.directorio.rechazar");
                _accionTerciaria!.Text = _tr("social.directorio.mensaje");
                _accionPeligrosa!.Text = _tr("cliente.social.bloquear");
                break;
            case Pestana.Bloqueados:
                _accionPrimaria!.Text = _tr("social.directorio.desbloquear");
                // Blocked rows offer only unblocking.
                _accionSecundaria!.Visible = _accionTerciaria!.Visible = _accionPeligrosa!.Visible = false;
                break;
            case Pestana.Recientes:
                _accionPrimaria!.Text = _tr("social.directorio.mensaje");
                _accionSecundaria!.Text = _tr("social.directorio.visitar");
                _accionSecundaria.Disabled = !_conexion!.Otras.ContainsKey(fila.CuentaId);
                _accionTerciaria!.Text = _tr("social.directorio.solicitar");
                _accionPeligrosa!.Text = _tr("cliente.social.bloquear");
                break;
            // Guild rows fall here. A private message is offered only to rows with an account id,
            // which guild rows do not have.
            default:
                _accionPrimaria!.Text = _tr("social.directorio.mensaje");
                _accionPrimaria.Disabled = fila.CuentaId <= 0;
                _accionSecundaria!.Visible = _accionTerciaria!.Visible = _accionPeligrosa!.Visible = false;
                break;
        }
    }

    /// <summary>
    /// Highlights the active tab by restyling every tab button on each refresh.
    /// </summary>
    private void PintarPestanas()
    {
        for (var i = 0; i < _pestanas.Length; i++)
        {
            var activa = i == (int)_pestanaActual;
            _pestanas[i].AddThemeStyleboxOverride("normal", activa
                ? Caja(new Color("1c1915"), new Color("b69256"), 1, 3)
                : Caja(new Color("0c0d0d"), new Color("514734"), 1, 3));
            _pestanas[i].AddThemeColorOverride("font_color", activa ? Marfil : MarfilTenue);
        }
    }

    /// <summary>
    /// Highlights only the side button that matches the current presence filter.
    /// </summary>
    private void PintarFiltros()
    {
        for (var i = 0; i < _filtrosLaterales.Length; i++)
        {
            var activo = i == (int)_filtroActual;
            _filtrosLaterales[i].AddThemeStyleboxOverride("normal", activo
                ? Caja(new Color("27221b"), new Color("4b4132"), 1, 3)
                : Caja(Colors.Transparent, Colors.Transparent, 0, 0));
        }
    }

    /// <summary>
    /// Stores the counts so translation callbacks can reuse them, then rewrites the five side
    /// labels. The argument order must match the button order.
    /// </summary>
    private void ActualizarContadores(int todos, int enLinea, int fuera, int ocupados, int ausentes)
    {
        int[] conteos = [todos, enLinea, fuera, ocupados, ausentes];
        _contadoresFiltros = conteos;
        string[] claves = ["social.directorio.todos", "social.directorio.conectados",
            "social.directorio.desconectados", "social.directorio.ocupados", "social.directorio.ausentes"];
        for (var i = 0; i < conteos.Length; i++)
            _filtrosLaterales[i].Text = $"    {_tr(claves[i])} ({conteos[i]})";
    }

    /// <summary>
    /// Updates the "showing X of Y" text and the pager. The current-page label and the other page
    /// button swap places depending on whether the first page is shown.
    /// </summary>
    private void ActualizarPie(int mostradas, int total, int paginas)
    {
        _pie!.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            _tr("social.directorio.mostrando"), mostradas, total);
        _paginaEtiqueta!.Text = (_pagina + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
        _otraPagina!.Visible = paginas > 1;
        if (paginas > 1)
        {
            var primera = _pagina == 0;
            // With pages=3 on the first page, label "1" sits at 499 and the button offers "2" at
            // 520. On page index 2 the label "3" moves to 520 and the button offers "2" at 499.
            _paginaEtiqueta.Position = new Vector2(primera ? 499 : 520, 418);
            _otraPagina.Position = new Vector2(primera ? 520 : 499, 418);
            _otraPagina.Text = (primera ? 2 : _pagina).ToString(
                System.Globalization.CultureInfo.CurrentCulture);
        }
        // Arrows are disabled and dimmed to 35% alpha at either end of the range.
        _anterior!.Disabled = _pagina <= 0;
        _siguiente!.Disabled = _pagina >= paginas - 1;
        _anterior.Modulate = _anterior.Disabled ? new Color(1, 1, 1, 0.35f) : Colors.White;
        _siguiente.Modulate = _siguiente.Disabled ? new Color(1, 1, 1, 0.35f) : Colors.White;
    }

    /// <summary>
    /// Selecting a row repaints only the table and the detail card. The rows are not rebuilt, so
    /// the page and counters stay as they are.
    /// </summary>
    internal void SeleccionarFila(int indice)
    {
        if (indice < 0 || indice >= _datosFila.Length || _datosFila[indice] is not { } fila) return;
        _seleccionCuenta = fila.CuentaId;
        _seleccionPersonaje = fila.PersonajeId;
        PintarTabla();
        PintarDetalle();
    }

    /// <summary>
    /// Switching tab resets paging and selection. Opening the guild tab asks for fresh guild data
    /// when the player has a guild.
    /// </summary>
    private void CambiarPestana(Pestana pestana)
    {
        _pestanaActual = pestana;
        _pagina = 0;
        _seleccionCuenta = 0;
        _seleccionPersonaje = 0;
        if (pestana == Pestana.Gremio && _conexion!.GremioId > 0)
            _conexion.PedirGremio(_conexion.GremioId);
        Actualizar();
    }

    /// <summary>
    /// Opens a private chat for a table slot. Null or out-of-range slots are ignored.
    /// </summary>
    private void AbrirPrivado(int indice)
    {
        if (indice < 0 || indice >= _datosFila.Length || _datosFila[indice] is not { } fila) return;
        AbrirPrivado(fila);
    }

    /// <summary>
    /// Rows without an account id cannot receive private messages. The panel asks to be closed
    /// before announcing the private message.
    /// </summary>
    private void AbrirPrivado(FilaDirectorio fila)
    {
        if (fila.CuentaId <= 0) return;
        _conexion!.ElegirPrivado(fila.CuentaId, fila.Nombre);
        CierreSolicitado?.Invoke();
        MensajePrivadoSolicitado?.Invoke();
    }

    /// <summary>
    /// For requests it accepts, for blocked rows it unblocks, and for every other origin it opens a
    /// private message. These match the captions set by ConfigurarAcciones.
    /// </summary>
    private void AccionPrimaria()
    {
        if (SeleccionActual() is not { } fila) return;
        switch (fila.Origen)
        {
            case Pestana.Solicitudes: _conexion!.AceptarAmistad(fila.CuentaId); break;
            case Pestana.Bloqueados: _conexion!.Desbloquear(fila.CuentaId); break;
            default: AbrirPrivado(fila); break;
        }
    }

    /// <summary>
    /// For requests it rejects. Otherwise it targets the account when it is present in Otras and
    /// closes the panel, and it does nothing when the account is absent.
    /// </summary>
    private void AccionSecundaria()
    {
        if (SeleccionActual() is not { } fila) return;
        if (fila.Origen == Pestana.Solicitudes)
        {
            _conexion!.RechazarSolicitudAmistad(fila.CuentaId);
            return;
        }
        if (_conexion!.Otras.ContainsKey(fila.CuentaId))
        {
            _conexion.FijarObjetivo(fila.CuentaId);
            CierreSolicitado?.Invoke();
        }
    }

    /// <summary>
    /// Friends get a group invite, requests get a private message, and recent contacts get a friend
    /// request. Other origins do nothing.
    /// </summary>
    private void AccionTerciaria()
    {
        if (SeleccionActual() is not { } fila) return;
        if (fila.Origen == Pestana.Amigos) _conexion!.InvitarAlGrupo(fila.CuentaId);
        else if (fila.Origen == Pestana.Solicitudes) AbrirPrivado(fila);
        else if (fila.Origen == Pestana.Recientes) _conexion!.SolicitarAmistad(fila.CuentaId);
    }

    /// <summary>
    /// Removing a friend first asks for confirmation. Requests and recent contacts are blocked
    /// immediately, and other origins do nothing.
    /// </summary>
    private void AccionPeligrosa()
    {
        if (SeleccionActual() is not { } fila) return;
        switch (fila.Origen)
        {
            case Pestana.Amigos:
                _cuentaQuitar = fila.CuentaId;
                _dialogoQuitar!.DialogText = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture, _tr("social.directorio.confirmar_quitar"), fila.Nombre);
                // The dialog text includes the friend's name through the translated format string.
                _dialogoQuitar.PopupCentered(new Vector2I(390, 140));
                break;
            case Pestana.Solicitudes:
            case Pestana.Recientes:
                _conexion!.Bloquear(fila.CuentaId);
                break;
        }
    }

    /// <summary>
    /// Reads and clears the pending account first, so a repeated confirm cannot act twice. It sends
    /// the removal only if that account is still a friend.
    /// </summary>
    private void ConfirmarQuitar()
    {
        var cuenta = _cuentaQuitar;
        _cuentaQuitar = 0;
        if (cuenta > 0 && _conexion!.Social.Amigos.Any(a => a.CuentaId == cuenta))
            _conexion.QuitarAmigo(cuenta);
    }

    /// <summary>
    /// Clears the previous name and focuses the input each time the dialog opens.
    /// </summary>
    private void AbrirDialogoAnadir()
    {
        _nombreAnadir!.Text = "";
        _dialogoAnadir!.PopupCentered(new Vector2I(390, 150));
        _nombreAnadir.GrabFocus();
    }

    private void ConfirmarAnadir()
    {
        var nombre = _nombreAnadir!.Text.Trim();
        // Names outside the shared length bounds are dropped without feedback or a request.
        if (nombre.Length is < ReglasNombre.LongitudMinima or > ReglasNombre.LongitudMaxima) return;
        _conexion!.SolicitarAmistadPorNombre(nombre);
    }

    /// <summary>
    /// Sends the trimmed note for the friend being edited. It does nothing during a refresh, with
    /// no friend selected, or once that account is no longer a friend.
    /// </summary>
    private void GuardarNota()
    {
        if (_actualizando || _notaCuenta <= 0
            || !_conexion!.Social.Amigos.Any(a => a.CuentaId == _notaCuenta)) return;
        var nota = _nota!.Text.Trim();
        // Unchanged text sends nothing.
        if (nota == _notaConfirmada) return;
        // The sent value is kept as a draft until the updated friend data returns it as the
        // confirmed note. PintarDetalle then discards the matching draft.
        _borradoresNota[_notaCuenta] = nota;
        _conexion.ActualizarNotaAmigo(_notaCuenta, nota);
    }

    /// <summary>
    /// Searches only the current page. A selection that points elsewhere yields null, which hides
    /// the detail card and the action buttons.
    /// </summary>
    private FilaDirectorio? SeleccionActual() => _filasActuales.FirstOrDefault(f =>
        _seleccionCuenta > 0 ? f.CuentaId == _seleccionCuenta
        : _seleccionPersonaje > 0 && f.PersonajeId == _seleccionPersonaje);

    /// <summary>
    /// Turns friend data into a row tagged with the friends origin. The location key is translated
    /// when the row is built.
    /// </summary>
    private FilaDirectorio FilaDeAmigo(VistaAmigo amigo) => new(amigo.CuentaId, amigo.PersonajeId,
        amigo.Nombre, amigo.Nivel, amigo.Vocacion, amigo.EnLinea, amigo.Actividad,
        amigo.UltimaConexionUnixMs, amigo.GremioNombre, UbicacionVisible(amigo), amigo.Nota,
        Pestana.Amigos);

    /// <summary>
    /// An empty location key gives an empty location, which the detail card shows as "—".
    /// </summary>
    private string UbicacionVisible(VistaAmigo amigo) =>
        amigo.UbicacionClave.Length > 0 ? _tr(amigo.UbicacionClave) : "";

    /// <summary>
    /// Uses the name from the last heard message of that account, or null when none was heard.
    /// </summary>
    private string? NombreReciente(long cuentaId) =>
        _conexion!.Oidos.LastOrDefault(m => m.Quien == cuentaId)?.Nombre;

    /// <summary>
    /// Requests and blocked rows show their tab name instead of presence. Online rows show busy
    /// when in combat, away when Oculta, and online otherwise.
    /// </summary>
    private string EstadoVisible(FilaDirectorio fila)
    {
        if (fila.Origen == Pestana.Solicitudes) return _tr("social.directorio.solicitudes");
        if (fila.Origen == Pestana.Bloqueados) return _tr("social.directorio.bloqueados");
        if (!fila.EnLinea) return _tr("social.directorio.desconectados");
        return fila.Actividad switch
        {
            ActividadSocial.Oculta => _tr("social.directorio.ausentes"),
            ActividadSocial.EnCombate => _tr("social.directorio.ocupados"),
            _ => _tr("social.directorio.conectados")
        };
    }

    /// <summary>
    /// Gray for blocked or offline rows, orange for busy or away, and green otherwise. This matches
    /// the dot chosen by RutaPuntoEstado.
    /// </summary>
    private static Color ColorEstado(FilaDirectorio fila) =>
        fila.Origen == Pestana.Bloqueados || !fila.EnLinea ? Gris
        : fila.Actividad is ActividadSocial.EnCombate or ActividadSocial.Oculta ? Naranja : Verde;

    private static string RutaPuntoEstado(FilaDirectorio fila) =>
        fila.Origen == Pestana.Bloqueados || !fila.EnLinea ? "res://Arte/interfaz/social_estado_gris.png"
        : fila.Actividad is ActividadSocial.EnCombate or ActividadSocial.Oculta
            ? "res://Arte/interfaz/social_estado_naranja.png" : "res://Arte/interfaz/social_estado_verde.png";

    /// <summary>
    /// Picks a stable badge from the account id, or from the character id for guild rows. For
    /// example, id 10 gives 10 % 7 = 3, the gray badge.
    /// </summary>
    private static string RutaInsignia(FilaDirectorio fila)
    {
        var semilla = fila.CuentaId > 0 ? fila.CuentaId : fila.PersonajeId;
        // The unsigned cast keeps the modulo result non-negative, so the index stays inside the
        // array.
        return RutasInsignias[(int)((ulong)semilla % (ulong)RutasInsignias.Length)];
    }

    /// <summary>
    /// Formats the time since the last connection, using local time against the stored Unix
    /// milliseconds.
    /// </summary>
    private string UltimaConexionVisible(long unixMs)
    {
        if (unixMs <= 0) return "—";
        var tiempo = DateTimeOffset.Now - DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        // Zero, missing, or under an hour shows "—". For example, 5 hours shows as 5 hours, and 30
        // hours truncates to 1 day.
        if (tiempo.TotalHours < 1) return "—";
        return tiempo.TotalDays < 1
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _tr("social.directorio.hace_horas"), Math.Max(1, (int)tiempo.TotalHours))
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _tr("social.directorio.hace_dias"), Math.Max(1, (int)tiempo.TotalDays));
    }

    /// <summary>
    /// Translates the four known vocation keys. Any other text, such as a guild rank name, is shown
    /// as it is.
    /// </summary>
    private string VocacionVisible(string vocacion) => vocacion switch
    {
        "combatiente" => _tr("vocacion.combatiente.nombre"),
        "explorador" => _tr("vocacion.explorador.nombre"),
        "arcanista" => _tr("vocacion.arcanista.nombre"),
        "custodio" => _tr("vocacion.custodio.nombre"),
        _ => vocacion
    };

    /// <summary>
    /// Scales the design surface uniformly to the smaller ratio and centers it. For example, a
    /// 1476×1000 control gives scale 2, x offset 0 and y offset round((1000−902)/2)=49.
    /// </summary>
    private void AjustarEscala()
    {
        if (_superficie is null || Size.X <= 0 || Size.Y <= 0) return;
        var escala = Mathf.Min(Size.X / TamanoDiseno.X, Size.Y / TamanoDiseno.Y);
        _superficie.Scale = Vector2.One * escala;
        _superficie.Position = new Vector2(
            Mathf.Round((Size.X - TamanoDiseno.X * escala) / 2f),
            Mathf.Round((Size.Y - TamanoDiseno.Y * escala) / 2f));
    }

    /// <summary>
    /// Background panel that ignores the mouse so the controls drawn over it still receive clicks.
    /// </summary>
    private void AgregarPanel(float x, float y, float ancho, float alto)
    {
        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", Caja(new Color("0c141beF"), new Color("4d697d"), 1, 3));
        Ubicar(panel, x, y, ancho, alto);
        _superficie!.AddChild(panel);
    }

    private void AgregarSeparador(float x, float y, float ancho)
    {
        var linea = new ColorRect { Color = new Color("4d697d"), MouseFilter = MouseFilterEnum.Ignore };
        Ubicar(linea, x, y, ancho, 1);
        _superficie!.AddChild(linea);
    }

    private void AgregarTexto(string clave, float x, float y, float ancho, float alto, int tamano, Color color)
    {
        var etiqueta = EtiquetaTraducida(clave, tamano, color);
        Ubicar(etiqueta, x, y, ancho, alto);
        _superficie!.AddChild(etiqueta);
    }

    /// <summary>
    /// Detail action button with a blank caption, which ConfigurarAcciones fills in for the
    /// selected row's origin.
    /// </summary>
    private Button AccionDetalle(float y, bool peligrosa = false)
    {
        var boton = Boton("", 10);
        if (peligrosa) AplicarBotonPeligroso(boton);
        Ubicar(boton, 585, y, 135, 23);
        _superficie!.AddChild(boton);
        return boton;
    }

    /// <summary>
    /// Small icon button placed at x inside a table row, with a translated tooltip and a click
    /// action.
    /// </summary>
    private TextureButton AccionFila(Control padre, string ruta, float x, string ayudaClave, Action accion)
    {
        var boton = BotonTextura(ruta).ConTraduccion((TextureButton control) =>
            control.TooltipText = _tr(ayudaClave));
        Ubicar(boton, x, 8, 23, 24);
        boton.Pressed += accion;
        padre.AddChild(boton);
        return boton;
    }

    /// <summary>
    /// Every panel texture is required. A missing resource throws with its path instead of leaving
    /// a blank control.
    /// </summary>
    private static Texture2D Cargar(string ruta) => GD.Load<Texture2D>(ruta) is { } textura
        ? textura : throw new InvalidOperationException("Falta el recurso social obligatorio: " + ruta);

    /// <summary>
    /// Non-interactive image that scales to its rectangle and keeps its aspect ratio.
    /// </summary>
    private static TextureRect Imagen(string ruta) => new()
    {
        Texture = Cargar(ruta), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore
    };

    private static TextureButton BotonTextura(string ruta) => new()
    {
        TextureNormal = Cargar(ruta), IgnoreTextureSize = true,
        StretchMode = TextureButton.StretchModeEnum.Scale, FocusMode = FocusModeEnum.All
    };

    private Label EtiquetaTraducida(string clave, int tamano, Color color) =>
        Etiqueta(string.Empty, tamano, color).ConTraduccion((Label control) =>
            control.Text = _tr(clave));

    private Button BotonTraducido(string clave, int tamano, bool izquierda = false) =>
        Boton(string.Empty, tamano, izquierda).ConTraduccion((Button control) =>
            control.Text = _tr(clave));

    /// <summary>
    /// Single-line, clipped, vertically centered label that lets clicks pass through.
    /// </summary>
    private static Label Etiqueta(string texto, int tamano, Color color)
    {
        var etiqueta = new Label { Text = texto, VerticalAlignment = VerticalAlignment.Center,
            ClipText = true, MouseFilter = MouseFilterEnum.Ignore };
        etiqueta.AddThemeFontSizeOverride("font_size", tamano);
        etiqueta.AddThemeColorOverride("font_color", color);
        return etiqueta;
    }

    /// <summary>
    /// Shared button style for the normal, hover, pressed, focus and disabled states. The left
    /// alignment is used for the row and side-filter buttons.
    /// </summary>
    private static Button Boton(string texto, int tamano, bool izquierda = false)
    {
        var boton = new Button { Text = texto, Alignment = izquierda
            ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            FocusMode = FocusModeEnum.All, ClipText = true };
        boton.AddThemeFontSizeOverride("font_size", tamano);
        boton.AddThemeColorOverride("font_color", Marfil);
        boton.AddThemeColorOverride("font_hover_color", new Color("f0ddb1"));
        boton.AddThemeColorOverride("font_pressed_color", new Color("fff0c8"));
        boton.AddThemeColorOverride("font_disabled_color", new Color("6f695c"));
        boton.AddThemeStyleboxOverride("normal", Caja(new Color("0c141b"), new Color("544733"), 1, 3));
        boton.AddThemeStyleboxOverride("hover", Caja(new Color("1d1914"), new Color("a27e47"), 1, 3));
        boton.AddThemeStyleboxOverride("pressed", Caja(new Color("2c2116"), new Color("c69a56"), 1, 3));
        boton.AddThemeStyleboxOverride("focus", Caja(Colors.Transparent, new Color("d6b06b"), 1, 3));
        boton.AddThemeStyleboxOverride("disabled", Caja(new Color("090a0a"), new Color("332d24"), 1, 3));
        return boton;
    }

    /// <summary>
    /// Dropdown that does not widen itself to its longest item, so the laid-out width is kept.
    /// </summary>
    private static OptionButton Opcion(int tamano)
    {
        var opcion = new OptionButton { FocusMode = FocusModeEnum.All, FitToLongestItem = false };
        opcion.AddThemeFontSizeOverride("font_size", tamano);
        opcion.AddThemeColorOverride("font_color", Marfil);
        opcion.AddThemeStyleboxOverride("normal", Caja(Fondo, new Color("544733"), 1, 3));
        opcion.AddThemeStyleboxOverride("hover", Caja(FondoElevado, new Color("a27e47"), 1, 3));
        return opcion;
    }

    private static void EstilizarEntrada(LineEdit entrada, int tamano)
    {
        entrada.AddThemeFontSizeOverride("font_size", tamano);
        entrada.AddThemeColorOverride("font_color", Marfil);
        entrada.AddThemeColorOverride("font_placeholder_color", new Color("9babb6"));
        entrada.AddThemeColorOverride("caret_color", new Color("d5af68"));
        entrada.AddThemeStyleboxOverride("normal", Caja(Fondo, new Color("4c4233"), 1, 3));
        entrada.AddThemeStyleboxOverride("focus", Caja(new Color("10100f"), new Color("b78c4e"), 1, 3));
        entrada.AddThemeConstantOverride("minimum_character_width", 1);
    }

    /// <summary>
    /// Only the normal style changes, so the hover and pressed styles from Boton still apply to
    /// selected rows.
    /// </summary>
    private static void AplicarEstadoFila(Button boton, bool seleccionada)
    {
        boton.AddThemeStyleboxOverride("normal", seleccionada
            ? Caja(new Color("211b14"), new Color("8e6d3f"), 1, 1)
            : Caja(new Color("090a0a"), new Color("2b2924"), 1, 1));
    }

    private static void AplicarBotonPeligroso(Button boton)
    {
        boton.AddThemeColorOverride("font_color", new Color("d3b29b"));
        boton.AddThemeStyleboxOverride("normal", Caja(new Color("260604"), new Color("71301f"), 1, 3));
        boton.AddThemeStyleboxOverride("hover", Caja(new Color("3b0905"), new Color("aa4b2d"), 1, 3));
        boton.AddThemeStyleboxOverride("pressed", Caja(new Color("190302"), new Color("d66e42"), 1, 3));
    }

    /// <summary>
    /// Flat style box with uniform border width and corner radius, and fixed content margins of 5
    /// horizontally and 2 vertically.
    /// </summary>
    private static StyleBoxFlat Caja(Color fondo, Color borde, int ancho = 1, int radio = 2) => new()
    {
        BgColor = fondo, BorderColor = borde, BorderWidthLeft = ancho, BorderWidthTop = ancho,
        BorderWidthRight = ancho, BorderWidthBottom = ancho,
        CornerRadiusTopLeft = radio, CornerRadiusTopRight = radio,
        CornerRadiusBottomLeft = radio, CornerRadiusBottomRight = radio,
        ContentMarginLeft = 5, ContentMarginRight = 5, ContentMarginTop = 2, ContentMarginBottom = 2
    };

    /// <summary>
    /// Anchors to the top-left of the parent, then sets an absolute position and size in design
    /// units.
    /// </summary>
    private static void Ubicar(Control control, float x, float y, float ancho, float alto)
    {
        control.SetAnchorsPreset(LayoutPreset.TopLeft);
        control.Position = new Vector2(x, y);
        control.Size = new Vector2(ancho, alto);
    }

    /// <summary>
    /// Badge pool indexed by slot in ConstruirTabla and by id modulo length in RutaInsignia. It
    /// must hold at least FilasPorPagina entries.
    /// </summary>
    private static readonly string[] RutasInsignias =
    [
        "res://Arte/interfaz/social_insignia_azul.png",
        "res://Arte/interfaz/social_insignia_roja.png",
        "res://Arte/interfaz/social_insignia_violeta.png",
        "res://Arte/interfaz/social_insignia_gris.png",
        "res://Arte/interfaz/social_insignia_plata.png",
        "res://Arte/interfaz/social_insignia_sombra.png",
        "res://Arte/interfaz/social_insignia_bronce.png"
    ];
    /// <summary>
    /// Palette shared by labels, buttons, status text and badges across the panel.
    /// </summary>
    private static readonly Color Marfil = new("e3eff7");
    private static readonly Color MarfilTenue = new("afc2cf");
    private static readonly Color Bronce = new("688594");
    private static readonly Color Fondo = new("0c141b");
    private static readonly Color FondoElevado = new("14212b");
    private static readonly Color Verde = new("249330");
    private static readonly Color Naranja = new("d67b16");
    private static readonly Color Gris = new("a2abb1");
}
