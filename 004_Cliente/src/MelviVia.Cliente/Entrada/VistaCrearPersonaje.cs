/*
 * Builds a character-creation form as a Godot control tree in code, then fills it for each
 * vocation. Abrir resets the name and origin, loads the vocation's sprite sheet from the bank and,
 * when that sheet has pieces, creates a customisation model from which the piece and colour-swatch
 * buttons are rebuilt. Each edit to the name or origin runs Validar, which enables the create
 * button only when the name passes the rules, an origin is selected and the view is not busy.
 * Solicitar raises CrearSolicitado with the name, vocation, chosen origin and either the model's
 * appearance or the default one. ActualizarTextos rewrites every translated text and keeps the
 * selected origin when called again.
 */
using System;
using System.Collections.Generic;
using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Interfaz;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Entrada;

/// <summary>Alta de un personaje propio: una vocación, un origen cultural y un nombre.</summary>
internal partial class VistaCrearPersonaje : Control
{
    /// <summary>Lado de las muestras de color, en píxeles lógicos.</summary>
    private const float LadoMuestra = 48f;

    /// <summary>
    /// These labels are created empty in the constructor; their text is always assigned by
    /// ActualizarTextos through _tr.
    /// </summary>
    private readonly Label _titulo, _vocacionEtiqueta, _vocacion, _vocacionDescripcion,
        _origenEtiqueta, _origenDescripcion, _origenNota;
    private readonly VBoxContainer _aspecto;
    private readonly Label _aspectoEtiqueta;
    private readonly HFlowContainer _piezas, _muestras;
    private readonly Label _nombreEtiqueta;
    private readonly LineEdit _nombre;
    private readonly OptionButton _origen;
    private readonly Label _estado;
    private readonly Button _crear, _cancelar;
    private readonly Func<string, string> _tr;
    private readonly BancoDeSprites _sprites;
    /// <summary>
    /// Kept in the same order as the sheet's pieces, so index i of this list is piece i;
    /// ActualizarTextos relies on that to relabel them.
    /// </summary>
    private readonly List<Button> _botonesPieza = [];
    /// <summary>
    /// Each swatch is paired with its colour so MarcarMuestras can highlight the one equal to the
    /// chosen piece's current colour.
    /// </summary>
    private readonly List<(Button Boton, int Color)> _botonesMuestra = [];
    /// <summary>
    /// Holds the enum's default value until Abrir runs, and the constructor's ActualizarTextos
    /// already reads it.
    /// </summary>
    private Vocacion _vocacionActual;

    /// <summary>
    /// Both stay null when the bank gives no sheet; _modelo is also null when the sheet has no
    /// pieces, so a non-null _modelo means a sheet with pieces.
    /// </summary>
    private HojaSprites? _hoja;
    private ModeloPersonalizar? _modelo;
    /// <summary>
    /// Index into the sheet's pieces and into the model's Serie and Colores; Abrir resets it to the
    /// first piece.
    /// </summary>
    private int _piezaElegida;
    /// <summary>
    /// Swatches built while a request is in flight read this flag so they start disabled too.
    /// </summary>
    private bool _ocupada;

    /// <summary>La petición de alta.</summary>
    internal event Action<PeticionCrearPersonaje>? CrearSolicitado;

    /// <summary>Volver atrás sin crear nada.</summary>
    internal event Action? CancelarSolicitado;

    /// <summary>
    /// The whole tree is built once here; visible texts are filled at the end by ActualizarTextos,
    /// so the constructor only sets layout and wiring.
    /// </summary>
    internal VistaCrearPersonaje(Func<string, string> traducir, BancoDeSprites sprites)
    {
        _tr = traducir;
        _sprites = sprites;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        EstiloEntrada.PonerFondo(this);
        var tarjeta = EstiloEntrada.PanelDesplazable(this, 520f, true);
        var caja = new VBoxContainer();
        caja.AddThemeConstantOverride("separation", 10);
        tarjeta.AddChild(caja);
        _titulo = EstiloEntrada.Etiqueta(string.Empty, 28, EstiloEntrada.Acento);
        _titulo.HorizontalAlignment = HorizontalAlignment.Center;
        caja.AddChild(_titulo);
        var ficha = new HBoxContainer();
        ficha.AddThemeConstantOverride("separation", 14);
        caja.AddChild(ficha);
        // El visor se aparta del ratón para que las muestras de color sigan recibiendo los clics.
        var retrato = new RetratoPersonaje(
            () => _hoja,
            () => _modelo?.Apariencia,
            () => Direccion.Sur,
            sprites, true)
        {
            CustomMinimumSize = new Vector2(104, 136),
            MouseFilter = MouseFilterEnum.Ignore,
            TextureFilter = TextureFilterEnum.Linear
        };
        // The portrait gets lambdas instead of values, so it always draws the current _hoja and
        // the model's current appearance facing south, even after Abrir replaces them.
        ficha.AddChild(retrato);
        var datos = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        datos.AddThemeConstantOverride("separation", 4);
        ficha.AddChild(datos);
        _vocacionEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Apagado);
        datos.AddChild(_vocacionEtiqueta);
        _vocacion = EstiloEntrada.Etiqueta(string.Empty, 21, EstiloEntrada.Texto);
        datos.AddChild(_vocacion);
        _vocacionDescripcion = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Texto);
        datos.AddChild(_vocacionDescripcion);
        _origenEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Apagado);
        caja.AddChild(_origenEtiqueta);
        _origen = EstiloEntrada.Opciones();
        // Changing the origin refreshes its description and revalidates, because the create button
        // also depends on an origin being selected.
        _origen.ItemSelected += _ =>
        {
            DescribirOrigen();
            Validar();
        };
        caja.AddChild(_origen);
        _origenDescripcion = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Texto);
        caja.AddChild(_origenDescripcion);
        _origenNota = EstiloEntrada.Etiqueta(string.Empty, 13, EstiloEntrada.Apagado);
        caja.AddChild(_origenNota);

        // El aspecto se elige en el mismo alta, no en una pantalla aparte.
        _aspecto = new VBoxContainer { Visible = false };
        _aspecto.AddThemeConstantOverride("separation", 8);
        caja.AddChild(_aspecto);
        _aspectoEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Apagado);
        _aspecto.AddChild(_aspectoEtiqueta);
        _piezas = new HFlowContainer();
        _piezas.AddThemeConstantOverride("h_separation", 6);
        _piezas.AddThemeConstantOverride("v_separation", 6);
        _aspecto.AddChild(_piezas);
        _muestras = new HFlowContainer();
        _muestras.AddThemeConstantOverride("h_separation", 6);
        _muestras.AddThemeConstantOverride("v_separation", 6);
        _aspecto.AddChild(_muestras);
        _nombreEtiqueta = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Apagado);
        caja.AddChild(_nombreEtiqueta);
        _nombre = EstiloEntrada.Campo(string.Empty, false);
        // Typed text is capped at the rule's maximum length before Comprobar ever sees it.
        _nombre.MaxLength = ReglasNombre.LongitudMaxima;
        _nombre.TextChanged += _ => Validar();
        // Pressing Enter goes through the same Solicitar as the button, which checks
        // _crear.Disabled first, so Enter cannot skip validation.
        _nombre.TextSubmitted += _ => Solicitar();
        caja.AddChild(_nombre);
        _estado = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Error);
        _estado.CustomMinimumSize = new Vector2(0, 24);
        caja.AddChild(_estado);
        var fila = new HBoxContainer();
        fila.AddThemeConstantOverride("separation", 10);
        caja.AddChild(fila);
        _cancelar = EstiloEntrada.Boton(string.Empty, false, 18);
        // Cancel only raises the event; the fields are cleared the next time Abrir runs.
        _cancelar.Pressed += () => CancelarSolicitado?.Invoke();
        fila.AddChild(_cancelar);
        _crear = EstiloEntrada.Boton(string.Empty, true, 18);
        _crear.Pressed += Solicitar;
        fila.AddChild(_crear);
        ActualizarTextos();
    }

    /// <summary>Abre el formulario para una vocación nueva, con todo en blanco. Su hoja de sprites se
    /// toma del banco, y la personalización que ofrece es la de esa misma hoja; sin piezas no hay
    /// casillas.</summary>
    internal void Abrir(Vocacion vocacion)
    {
        _vocacionActual = vocacion;
        _nombre.Clear();
        _origen.Select(0);
        // The sheet and model must be replaced before ConstruirAspecto and ActualizarTextos, which
        // both read them.
        _hoja = _sprites.De(FormasPersonaje.De(vocacion));
        // The model is seeded with the sheet's series colours only when the sheet has at least one
        // piece; for example, a sheet with three pieces gives a model, three piece buttons and the
        // swatches of piece 0.
        _modelo = _hoja is { Piezas.Count: > 0 } h ? new ModeloPersonalizar(h.ColoresSerie) : null;
        _piezaElegida = 0;
        ConstruirAspecto();
        ActualizarTextos();
        // Validar runs last, so a freshly opened form with an empty name has the create button
        // disabled and no message.
        Validar();
    }

    /// <summary>Lo que tiene el foco tras abrir, para comprobarlo de forma automática.</summary>
    internal Control FocoFixture => _nombre;

    /// <summary>Si el rechazo se ve: el aviso debajo del campo y el nombre que se intentó, intacto.</summary>
    internal bool RechazoVisibleParaFixture => _nombre.Text == "Ascua"
        && _estado.Text == _tr("personaje.error.nombre_en_uso");

    internal void PrepararRechazoParaFixture()
    {
        _nombre.Text = "Ascua";
        // Not busy plus the rejection key leaves the name in place and the status showing that
        // key, which is the state RechazoVisibleParaFixture checks.
        EstablecerOcupada(false, "personaje.error.nombre_en_uso");
    }

    /// <summary>Mientras la alta está en vuelo no se puede escribir ni cambiar. El mensaje, si lo hay,
    /// no se descarta: puede haber llegado ya mientras el botón seguía bloqueado.</summary>
    internal void EstablecerOcupada(bool ocupada, string? errorClave = null)
    {
        _ocupada = ocupada;
        _nombre.Editable = !ocupada;
        _origen.Disabled = ocupada;
        _cancelar.Disabled = ocupada;
        // Only buttons that already exist are toggled here; swatches created later take the flag
        // from _ocupada.
        foreach (var b in _botonesPieza) b.Disabled = ocupada;
        foreach (var (boton, _) in _botonesMuestra) boton.Disabled = ocupada;
        // Validar rewrites _estado, so it must run before the error is written; otherwise the
        // server's message would be erased. With a valid name and ocupada false, Validar enables
        // create and clears the status, then the rejection text is shown.
        Validar();
        if (!string.IsNullOrWhiteSpace(errorClave)) _estado.Text = _tr(errorClave);
        if (ocupada) _crear.Disabled = true;
    }

    internal void ActualizarTextos()
    {
        _titulo.Text = _tr("entrada.crear.titulo");
        _vocacionEtiqueta.Text = _tr("entrada.crear.vocacion");
        _origenEtiqueta.Text = _tr("entrada.crear.origen");
        _origenNota.Text = _tr("entrada.crear.origen_nota");
        _aspectoEtiqueta.Text = _tr("entrada.crear.aspecto");
        _nombreEtiqueta.Text = _tr("entrada.crear.nombre");
        _nombre.PlaceholderText = _tr("entrada.crear.nombre");
        _crear.Text = _tr("entrada.crear.accion");
        _cancelar.Text = _tr("entrada.crear.cancelar");
        _vocacion.Text = _tr(EtiquetasEntrada.Clave(_vocacionActual));
        _vocacionDescripcion.Text = _tr(EtiquetasEntrada.Descripcion(_vocacionActual));
        // The selection is saved before the list is rebuilt; a selection of -1 becomes 0.
        var elegido = Mathf.Max(0, _origen.Selected);
        _origen.Clear();
        foreach (var origen in ReglasPersonajesCuenta.Origenes)
            _origen.AddItem(_tr(EtiquetasEntrada.Clave(origen)));
        // The saved index is clamped to the new item count; for example, index 2 with four origins
        // reselects 2.
        _origen.Select(Mathf.Min(elegido, _origen.ItemCount - 1));
        DescribirOrigen();
        // Piece buttons are relabelled by index, bounded by both counts in case the list and the
        // sheet differ in length.
        if (_hoja is { } hoja)
            for (var i = 0; i < _botonesPieza.Count && i < hoja.Piezas.Count; i++)
                _botonesPieza[i].Text = _tr(ClavesPersonalizar.Pieza(hoja.Piezas[i]));
    }

    private void DescribirOrigen()
    {
        var idx = _origen.Selected;
        // A selection of -1 or one outside the origin list gives an empty description.
        _origenDescripcion.Text = idx >= 0 && idx < ReglasPersonajesCuenta.Origenes.Count
            ? _tr(EtiquetasEntrada.Descripcion(ReglasPersonajesCuenta.Origenes[idx]))
            : string.Empty;
    }

    /// <summary>Las casillas salen de la hoja de la vocación, una por pieza, y no se muestra nada
    /// cuando no hay personalización.</summary>
    private void ConstruirAspecto()
    {
        // QueueFree only frees the old nodes later, so the list is cleared at once to keep later
        // code touching only the new buttons.
        foreach (var n in _piezas.GetChildren()) n.QueueFree();
        _botonesPieza.Clear();
        _aspecto.Visible = _modelo is not null;
        // Without a model the block stays hidden, but ConstruirMuestras still runs to remove any
        // swatches left from the previous vocation.
        if (_modelo is null || _hoja is not { } hoja) { ConstruirMuestras(); return; }
        // The shared ButtonGroup makes the toggle buttons exclusive, so exactly one piece appears
        // pressed.
        var grupo = new ButtonGroup();
        for (var i = 0; i < hoja.Piezas.Count; i++)
        {
            // A per-iteration copy of i, because a for loop shares one variable and every handler
            // would otherwise see the final count.
            var pieza = i;
            var b = EstiloEntrada.Boton(_tr(ClavesPersonalizar.Pieza(hoja.Piezas[i])), false, 18);
            b.ToggleMode = true;
            b.ButtonGroup = grupo;
            b.AutowrapMode = TextServer.AutowrapMode.Off;
            b.SizeFlagsHorizontal = SizeFlags.Fill;
            b.CustomMinimumSize = new Vector2(104, LadoMuestra);
            b.ButtonPressed = i == _piezaElegida;
            b.AddThemeStyleboxOverride("pressed", EstiloEntrada.Caja(new Color("173e53"), EstiloEntrada.Acento, 2, 6));
            // Picking a piece only rebuilds the swatches; the piece buttons stay as they are.
            b.Pressed += () => { _piezaElegida = pieza; ConstruirMuestras(); };
            _piezas.AddChild(b);
            _botonesPieza.Add(b);
        }
        ConstruirMuestras();
    }

    /// <summary>Una muestra por color admitido en la pieza elegida, nunca un desplegable de valores.</summary>
    private void ConstruirMuestras()
    {
        foreach (var n in _muestras.GetChildren()) n.QueueFree();
        _botonesMuestra.Clear();
        // Besides the missing model or sheet, an index past the sheet's pieces leaves the swatch
        // row empty.
        if (_modelo is null || _hoja is not { } hoja || _piezaElegida >= hoja.Piezas.Count) return;
        var pieza = _piezaElegida;
        // The allowed colours come from the palette for that piece and its series colour, one
        // square button per colour.
        foreach (var color in PaletaPersonalizar.Para(hoja.Piezas[pieza], _modelo.Serie[pieza]))
        {
            var c = color;
            var b = new Button { CustomMinimumSize = new Vector2(LadoMuestra, LadoMuestra), FocusMode = FocusModeEnum.All };
            b.Disabled = _ocupada;
            // Changing the colour updates the model, which the portrait reads through its lambda,
            // then re-highlights the swatches.
            b.Pressed += () => { _modelo.Cambiar(pieza, c); MarcarMuestras(); };
            _muestras.AddChild(b);
            _botonesMuestra.Add((b, color));
        }
        MarcarMuestras();
    }

    private void MarcarMuestras()
    {
        if (_modelo is null) return;
        foreach (var (boton, color) in _botonesMuestra)
            MuestrasColor.Marcar(boton, color, color == _modelo.Colores[_piezaElegida]);
    }

    private void Validar()
    {
        var estado = ReglasNombre.Comprobar(_nombre.Text);
        // Create is disabled while busy, when the name fails the rules, or when no origin is
        // selected.
        _crear.Disabled = _ocupada || !estado.Valido || _origen.Selected < 0;
        // The message is hidden while the field is empty, so an untouched form shows no error; any
        // non-empty name that Comprobar rejects shows its translated reason.
        _estado.Text = _nombre.Text.Length == 0 || estado.Valido
            ? string.Empty
            : _tr(estado.MotivoClave!);
    }

    private void Solicitar()
    {
        var origen = _origen.Selected;
        // Checks again so Enter, or an origin index outside the list, cannot send a request the
        // button would not allow.
        if (_crear.Disabled || origen < 0 || origen >= ReglasPersonajesCuenta.Origenes.Count) return;
        // When there is no model, the request carries the default appearance instead of null.
        CrearSolicitado?.Invoke(new PeticionCrearPersonaje(
            _nombre.Text, _vocacionActual, ReglasPersonajesCuenta.Origenes[origen])
        {
            Apariencia = _modelo?.Apariencia ?? AparienciaPersonaje.DeSerie
        });
    }
}
