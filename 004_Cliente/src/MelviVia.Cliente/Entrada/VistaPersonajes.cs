/*
 * Builds the login-scene page that shows one button per vocation in
 * ReglasPersonajesCuenta.Vocaciones. Each button holds either a saved character's summary or,
 * where SePuedeCrear allows it, an empty slot for creating one. Mostrar rebuilds the whole grid
 * from a snapshot and keeps that snapshot so ActualizarTextos can rebuild it after the texts
 * change. The buttons only raise events: selection by id, empty slot by vocation, password change
 * and logout. The owner reacts to those events and can lock the page through EstablecerOcupada.
 * The column count is recomputed from the control's width on every resize and every rebuild.
 */
using System;
using System.Linq;
using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Interfaz;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// Selección y creación de personajes dentro de la misma escena de entrada.
/// </summary>
partial class VistaPersonajes : Control
{
    /// <summary>
    /// Right offset of each portrait under left-wide anchoring, so with the 12-pixel left offset
    /// the portrait spans from x=12 to x=112 inside its button.
    /// </summary>
    private const int AnchoRetrato = 112;

    private readonly Func<string, string> _tr;
    private readonly BancoDeSprites _sprites;
    private readonly Label _titulo;
    private readonly Label _subtitulo;
    private readonly Label _estado;
    private readonly GridContainer _ranuras;
    internal readonly Button _cambiarContrasena;
    internal readonly Button _cerrarSesion;
    /// <summary>
    /// Snapshot last passed to Mostrar; null until then, and while it is null ActualizarTextos only
    /// refreshes the fixed labels.
    /// </summary>
    private InstantaneaPersonajes? _instantanea;

    internal event Action<long>? SeleccionSolicitada;

    internal event Action<Vocacion>? RanuraVaciaSolicitada;

    internal event Action? CambioContrasenaSolicitado;

    internal event Action? CierreSesionSolicitado;

    /// <summary>
    /// Decides whether an empty slot for a vocation is shown at all; occupied slots ignore it, and
    /// the default shows every vocation.
    /// </summary>
    internal Func<Vocacion, bool> SePuedeCrear { get; set; } = _ => true;

    internal VistaPersonajes(Func<string, string> traducir, BancoDeSprites sprites)
    {
        _tr = traducir;
        _sprites = sprites;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        EstiloEntrada.PonerFondo(this);

        var pagina = EstiloEntrada.PanelDesplazable(this, 0, margenTapa: false);
        var raiz = new VBoxContainer();
        raiz.AddThemeConstantOverride("separation", 12);
        pagina.AddChild(raiz);

        _titulo = EstiloEntrada.Etiqueta(string.Empty, 32, EstiloEntrada.Acento);
        _titulo.HorizontalAlignment = HorizontalAlignment.Center;
        raiz.AddChild(_titulo);
        _subtitulo = EstiloEntrada.Etiqueta(string.Empty, 16, EstiloEntrada.Apagado);
        _subtitulo.HorizontalAlignment = HorizontalAlignment.Center;
        raiz.AddChild(_subtitulo);
        _estado = EstiloEntrada.Etiqueta(string.Empty, 14, EstiloEntrada.Error);
        _estado.HorizontalAlignment = HorizontalAlignment.Center;
        _estado.CustomMinimumSize = new Vector2(0, 22);
        raiz.AddChild(_estado);

        _ranuras = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        _ranuras.AddThemeConstantOverride("h_separation", 14);
        _ranuras.AddThemeConstantOverride("v_separation", 14);
        raiz.AddChild(_ranuras);

        _cambiarContrasena = EstiloEntrada.Boton(string.Empty, false, 18);
        _cambiarContrasena.Pressed += () => CambioContrasenaSolicitado?.Invoke();
        raiz.AddChild(_cambiarContrasena);
        _cerrarSesion = EstiloEntrada.Boton(string.Empty, false, 18);
        _cerrarSesion.Pressed += () =>
        {
            // The event is raised only while the button is enabled, so EstablecerOcupada(true)
            // also silences logout.
            if (!_cerrarSesion.Disabled)
                CierreSesionSolicitado?.Invoke();
        };
        raiz.AddChild(_cerrarSesion);
        // Keeps the one-or-two column layout in step with every size change.
        Resized += () => Adaptar(Size.X);
        ActualizarTextos();
    }

    internal void ActualizarTextos()
    {
        _titulo.Text = _tr("entrada.personajes.titulo");
        _subtitulo.Text = _tr("entrada.personajes.subtitulo");
        _cambiarContrasena.Text = _tr("entrada.contrasena.abrir");
        _cerrarSesion.Text = _tr("entrada.personajes.cerrar_sesion");
        if (_instantanea != null)
            Mostrar(_instantanea, _estado.Text);
    }

    internal void Mostrar(InstantaneaPersonajes instantanea, string? errorClave = null)
    {
        _instantanea = instantanea;
        // A null, empty or whitespace key clears the status line; any other key is passed through
        // the translator.
        _estado.Text = string.IsNullOrWhiteSpace(errorClave) ? string.Empty : _tr(errorClave);
        // QueueFree defers deletion of the previous buttons to the end of the frame rather than
        // removing them at once.
        foreach (Node hijo in _ranuras.GetChildren())
            hijo.QueueFree();

        foreach (Vocacion vocacion in ReglasPersonajesCuenta.Vocaciones)
        {
            // FirstOrDefault means at most one character is shown per vocation, namely the first
            // match in the list.
            ResumenPersonajeCuenta? personaje = instantanea.Personajes.FirstOrDefault(p => p.Vocacion == vocacion);
            // An empty slot is skipped when creation for that vocation is not allowed, so the grid
            // can hold fewer buttons than there are vocations.
            if (personaje == null && !SePuedeCrear(vocacion))
                continue;
            string texto = personaje == null ? TextoVacio(vocacion) : TextoOcupado(personaje);
            // The flag argument is true for the button whose character id equals
            // instantanea.RecienCreadoId.
            Button boton = EstiloEntrada.Boton(texto, personaje?.Id == instantanea.RecienCreadoId, 126);
            boton.CustomMinimumSize = new Vector2(0, 160);
            boton.Alignment = HorizontalAlignment.Left;
            boton.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            HojaSprites hoja = _sprites.De(FormasPersonaje.De(vocacion));
            // Empty slots draw the default appearance, which is dimmed below to 45% alpha.
            AparienciaPersonaje apariencia = personaje?.Apariencia ?? AparienciaPersonaje.DeSerie;
            var retrato = new RetratoPersonaje(() => hoja, () => apariencia, () => Direccion.Sur, _sprites, ajustarAlDibujo: true)
            {
                MouseFilter = MouseFilterEnum.Ignore,
                TextureFilter = CanvasItem.TextureFilterEnum.Linear,
                // Una ranura vacía enseña a la clase atenuada; una ocupada, al personaje.
                Modulate = personaje == null ? new Color(1, 1, 1, 0.45f) : Colors.White,
            };
            boton.AddChild(retrato);
            // Left-wide anchoring stretches the portrait over the button's full height; the top
            // and bottom offsets of 12 and -12 then inset it by 12 pixels.
            retrato.SetAnchorsAndOffsetsPreset(LayoutPreset.LeftWide);
            retrato.OffsetLeft = 12;
            retrato.OffsetRight = AnchoRetrato;
            retrato.OffsetTop = 12;
            retrato.OffsetBottom = -12;
            if (personaje == null)
                boton.Pressed += () => RanuraVaciaSolicitada?.Invoke(vocacion);
            else
            {
                // The id is copied into a local so the handler captures that value rather than the
                // loop variable.
                long id = personaje.Id;
                boton.Pressed += () => SeleccionSolicitada?.Invoke(id);
            }
            _ranuras.AddChild(boton);
        }
        Adaptar(Size.X);
    }

    internal void EstablecerOcupada(bool ocupada)
    {
        // Only Button children are toggled; passing false re-enables every slot and both lower
        // buttons.
        foreach (Node hijo in _ranuras.GetChildren())
            if (hijo is Button boton) boton.Disabled = ocupada;
        _cambiarContrasena.Disabled = ocupada;
        _cerrarSesion.Disabled = ocupada;
    }

    /// <summary>En pantallas estrechas las ranuras se apilan en una columna sola.</summary>
    internal void Adaptar(float ancho) => _ranuras.Columns = ancho < 760 ? 1 : 2;

    /// <summary>
    /// Counts the grid's children, which are the slot buttons built by Mostrar.
    /// </summary>
    internal int RanurasFixture => _ranuras.GetChildCount();

    /// <summary>Primera ranura de la lista, o nada si no hay ninguna.</summary>
    internal Control? FocoFixture
        => _ranuras.GetChildCount() > 0 ? _ranuras.GetChild<Control>(0) : null;

    private string TextoVacio(Vocacion vocacion)
        => _tr(EtiquetasEntrada.Clave(vocacion)) + "\n" + _tr(EtiquetasEntrada.Descripcion(vocacion))
            + "\n+  " + _tr("entrada.personajes.ranura_vacia");

    private string TextoOcupado(ResumenPersonajeCuenta personaje)
    {
        // A timestamp of zero or less shows the "never" text; otherwise the seconds are converted
        // to local time and formatted with the current culture's short "g" pattern.
        string ultima = personaje.UltimaConexionUnixSegundos > 0
            ? DateTimeOffset.FromUnixTimeSeconds(personaje.UltimaConexionUnixSegundos).ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
            : _tr("entrada.personajes.nunca");
        // Yields four lines: the name, then vocation and origin, then the formatted level, then
        // the last connection.
        return $"{personaje.Nombre}\n{_tr(EtiquetasEntrada.Clave(personaje.Vocacion))}, {_tr(EtiquetasEntrada.Clave(personaje.Origen))}\n"
            + string.Format(_tr("entrada.personajes.nivel"), personaje.Nivel)
            + "\n" + string.Format(_tr("entrada.personajes.ultima_conexion"), ultima);
    }
}
