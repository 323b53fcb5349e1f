/*
 * Builds and maintains a Godot HUD panel showing the local player's name, level, combat state,
 * health, stamina, experience, carry load and four equipment bonuses. Configurar stores the server
 * connection and translator, builds a fixed-size design surface of absolutely placed controls, and
 * subscribes to resize and world-change events. Each refresh passes the connection's raw fields
 * through ModeloPanelEstado.Proyectar to get a snapshot, then writes that snapshot into labels and
 * progress bars. While the snapshot reports status or attributes as unavailable, overlay labels
 * cover those sections with a syncing message. The surface is scaled uniformly and centered to fit
 * whatever size the panel is given.
 */
using System;
using System.Globalization;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Objetos;

namespace MelviVia.Cliente.Interfaz;

public partial class PanelEstado : Control, IPanelHud
{
    /// <summary>
    /// Shared with PanelAmigos; every coordinate passed to Ubicar is in this design space, and
    /// AjustarEscala maps it onto the real panel size.
    /// </summary>
    internal static readonly Vector2 TamanoDiseno = PanelAmigos.TamanoDiseno;

    /// <summary>
    /// Hex colors; eight-digit values such as FondoPanel carry an alpha channel.
    /// </summary>
    private static readonly Color Marfil = new("e3eff7"), MarfilTenue = new("afc2cf"), Bronce = new("688594");
    private static readonly Color FondoPanel = new("0c141bef"), BordePanel = new("4d697d");
    private static readonly Color Verde = new("368c30"), Rojo = new("a62c23"), Azul = new("2462a4"), Oro = new("a66b13"), Cian = new("31889f");

    private ConexionServidor _conexion;
    private Func<string, string> _tr;
    private Control _superficie;
    private Label _nombre, _nivel, _combate, _sinEstado, _sinAtributos;
    private FilaBarra _vida, _vigor, _experiencia, _carga;
    /// <summary>
    /// Indexed 0–3 as damage, armor, equipment health, equipment resource, matching the key order
    /// in Construir and the writes in Actualizar.
    /// </summary>
    private readonly Label[] _valoresAtributos = new Label[4];

    /// <summary>
    /// Only raised by the close button; the panel does not hide itself, so the listener decides
    /// what closing means.
    /// </summary>
    public event Action CierreSolicitado;

    /// <summary>
    /// Construir must run before AjustarEscala and Actualizar, because both return early while
    /// _superficie or _nombre are still null. The root ignores the mouse so clicks outside the
    /// scaled surface pass through, while the surface itself stops them.
    /// </summary>
    public void Configurar(ConexionServidor conexion, Func<string, string> traducir)
    {
        _conexion = conexion;
        _tr = traducir;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        Construir();
        Resized += AjustarEscala;
        // Paired with the unsubscription in _ExitTree.
        _conexion.MundoCambio += Actualizar;
        AjustarEscala();
        // Refreshes on translation, since level and combat text are formatted from translated
        // templates inside Actualizar rather than bound per label.
        this.ConTraduccion(_ => Actualizar());
    }

    /// <summary>
    /// Detaches from the connection so its world-change event stops calling this node; the null
    /// check covers a panel that was never configured.
    /// </summary>
    public override void _ExitTree()
    {
        if (_conexion != null)
            _conexion.MundoCambio -= Actualizar;
    }

    /// <summary>
    /// Needed because refreshes that arrive while the panel is hidden are skipped by
    /// DebeActualizar.
    /// </summary>
    public void AbrirDesdeHud()
    {
        Actualizar();
    }

    private void Construir()
    {
        _superficie = new Control { Size = TamanoDiseno, MouseFilter = MouseFilterEnum.Stop };
        AddChild(_superficie);
        TextureRect marco = new() { Texture = Cargar("res://Arte/interfaz/social_marco_autorizado.png"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore };
        Ubicar(marco, 0, 0, TamanoDiseno.X, TamanoDiseno.Y);
        _superficie.AddChild(marco);
        Label titulo = EtiquetaTraducida("panel_estado.titulo", 18, Marfil); Ubicar(titulo, 22, 13, 360, 27); _superficie.AddChild(titulo);
        TextureButton cerrar = BotonTextura("res://Arte/interfaz/social_boton_cerrar.png"); cerrar.ConTraduccion(control => control.TooltipText = _tr("social.accion.cerrar")); Ubicar(cerrar, 704, 12, 26, 27); cerrar.Pressed += () => CierreSolicitado?.Invoke(); _superficie.AddChild(cerrar);
        // Three backgrounds: header strip, core-stats column and bonus column.
        AgregarPanel(18, 51, 702, 55); AgregarPanel(18, 114, 425, 318); AgregarPanel(451, 114, 269, 318);
        _nombre = Etiqueta("", 18, Marfil); Ubicar(_nombre, 32, 57, 410, 27); _superficie.AddChild(_nombre);
        _nivel = Etiqueta("", 11, MarfilTenue); Ubicar(_nivel, 32, 82, 240, 18); _superficie.AddChild(_nivel);
        _combate = Etiqueta("", 11, Verde); _combate.HorizontalAlignment = HorizontalAlignment.Right; Ubicar(_combate, 480, 66, 222, 23); _superficie.AddChild(_combate);
        AgregarTituloSeccion("panel_estado.nucleo", 32, 121, 395);
        _vida = AgregarFilaBarra("panel_estado.vida", 32, 151, Rojo);
        _vigor = AgregarFilaBarra("panel_estado.vigor", 32, 207, Azul);
        _experiencia = AgregarFilaBarra("panel_estado.experiencia", 32, 263, Oro);
        _carga = AgregarFilaBarra("panel_estado.carga", 32, 319, Verde);
        // Covers the four bar rows (y 151 to 368) and is shown only while the snapshot has no
        // status.
        _sinEstado = EtiquetaTraducida("panel_estado.sincronizando", 12, MarfilTenue); _sinEstado.HorizontalAlignment = HorizontalAlignment.Center; _sinEstado.VerticalAlignment = VerticalAlignment.Center; _sinEstado.AddThemeStyleboxOverride("normal", Caja(new Color("090a0af2"), BordePanel, 1, 3)); Ubicar(_sinEstado, 31, 151, 399, 217); _superficie.AddChild(_sinEstado);
        AgregarTituloSeccion("panel_estado.bonificaciones", 465, 121, 241);
        string[] claves = ["panel_estado.dano", "panel_estado.armadura", "panel_estado.vida_equipo", "panel_estado.recurso_equipo"];
        for (int i = 0; i < claves.Length; i++)
        {
            // Rows land at y 158, 207, 256 and 305; a separator sits 35 below every row except the
            // last.
            int y = 158 + (i * 49);
            Label etiqueta = EtiquetaTraducida(claves[i], 11, MarfilTenue); Ubicar(etiqueta, 466, y, 158, 25); _superficie.AddChild(etiqueta);
            Label valor = Etiqueta("0", 13, Marfil); valor.HorizontalAlignment = HorizontalAlignment.Right; Ubicar(valor, 625, y, 79, 25); _superficie.AddChild(valor); _valoresAtributos[i] = valor;
            if (i < claves.Length - 1) AgregarSeparador(466, y + 35, 238);
        }
        Label aviso = EtiquetaTraducida("panel_estado.fuente_equipo", 9, MarfilTenue); aviso.VerticalAlignment = VerticalAlignment.Bottom; Ubicar(aviso, 466, 365, 238, 50); _superficie.AddChild(aviso);
        // Same overlay pattern as _sinEstado, covering the bonus column while attributes are
        // unavailable.
        _sinAtributos = EtiquetaTraducida("panel_estado.sincronizando", 12, MarfilTenue); _sinAtributos.HorizontalAlignment = HorizontalAlignment.Center; _sinAtributos.VerticalAlignment = VerticalAlignment.Center; _sinAtributos.AddThemeStyleboxOverride("normal", Caja(new Color("090a0af2"), BordePanel, 1, 3)); Ubicar(_sinAtributos, 464, 151, 243, 217); _superficie.AddChild(_sinAtributos);
    }

    /// <summary>
    /// Places a label, a right-aligned value in the next 228 px, and a 398 px bar 25 px below. The
    /// callers space rows 56 px apart (151, 207, 263, 319). The bar range is 0–1, so Mostrar can
    /// assign a fraction directly.
    /// </summary>
    private FilaBarra AgregarFilaBarra(string clave, float x, float y, Color color)
    {
        Label etiqueta = EtiquetaTraducida(clave, 11, MarfilTenue); Ubicar(etiqueta, x, y, 170, 21); _superficie.AddChild(etiqueta);
        Label valor = Etiqueta("", 11, Marfil); valor.HorizontalAlignment = HorizontalAlignment.Right; Ubicar(valor, x + 170, y, 228, 21); _superficie.AddChild(valor);
        ProgressBar barra = new() { MinValue = 0, MaxValue = 1, Value = 0, ShowPercentage = false, MouseFilter = MouseFilterEnum.Ignore };
        barra.AddThemeStyleboxOverride("background", CajaBarra(new Color("080909"), new Color("423a2d")));
        barra.AddThemeStyleboxOverride("fill", CajaBarra(color, color));
        Ubicar(barra, x, y + 25, 398, 11); _superficie.AddChild(barra);
        return new FilaBarra(valor, barra);
    }

    /// <summary>
    /// Refresh when visible, or when not in the scene tree at all. A hidden panel inside the tree
    /// skips the work until AbrirDesdeHud.
    /// </summary>
    internal static bool DebeActualizar(bool visible, bool dentroDelArbol) => visible || !dentroDelArbol;

    private void Actualizar()
    {
        if (!DebeActualizar(Visible, IsInsideTree())) return;
        // Guards against events arriving before Configurar has built the controls.
        if (_conexion == null || _nombre == null) return;
        var foto = ModeloPanelEstado.Proyectar(
            new EntradaPanelEstado(
                _conexion.MiNombre,
                _conexion.Nivel,
                _conexion.Vida,
                _conexion.VidaMaxima,
                _conexion.Vigor,
                _conexion.VigorMaximo,
                _conexion.Experiencia,
                _conexion.Peso,
                _conexion.Capacidad,
                _conexion.EnCombate,
                _conexion.AtributosDelEquipo,
                _conexion.EstadoPropioRecibido,
                _conexion.AtributosPropiosRecibidos));
        _nombre.Text = foto.Nombre;
        // The level is shown if either status or attributes have arrived; only when both are
        // missing does it read as syncing.
        _nivel.Text = foto.EstadoDisponible || foto.AtributosDisponibles
            ? string.Format(CultureInfo.CurrentCulture, _tr("panel_estado.nivel"), foto.Nivel)
            : _tr("panel_estado.sincronizando");
        _combate.Text = foto.EstadoDisponible ? _tr(foto.EnCombate ? "panel_estado.en_combate" : "panel_estado.fuera_combate") : _tr("panel_estado.sincronizando");
        // Red in combat, green out of combat, and the muted tone while status is unknown.
        _combate.AddThemeColorOverride("font_color", foto.EstadoDisponible ? (foto.EnCombate ? Rojo : Verde) : MarfilTenue);
        _sinEstado.Visible = !foto.EstadoDisponible;
        Mostrar(_vida, foto.Vida, FormatoEntero(foto.Vida));
        Mostrar(_vigor, foto.Vigor, FormatoEntero(foto.Vigor));
        // At the maximum level the row shows total XP and a max-level note instead of an in-level
        // fraction. For example, below the maximum under en-US it reads "1,200 / 3,000 · 45,200
        // XP".
        string formatoExperiencia = foto.Nivel >= ReglasProgreso.NivelMaximo
            ? Formato(foto.ExperienciaTotal) + " XP · " + _tr("panel_estado.nivel_maximo")
            : $"{Formato(foto.ExperienciaEnNivel.Actual)} / {Formato(foto.ExperienciaEnNivel.Maximo)} · {Formato(foto.ExperienciaTotal)} XP";
        Mostrar(_experiencia, foto.ExperienciaEnNivel, formatoExperiencia);
        // Weight and capacity are in tenths. For example, Actual 125 and Maximo 300 display as
        // "12.5 / 30.0", with the decimal mark following the current culture.
        if (foto.AtributosDisponibles)
            Mostrar(_carga, foto.Carga, $"{foto.Carga.Actual / 10d:0.0} / {foto.Carga.Maximo / 10d:0.0}");
        else
        {
            _carga.Valor.Text = _tr("panel_estado.sincronizando");
            // Empties the bar so a stale load fraction is not left under the syncing text.
            _carga.Barra.Value = 0;
        }
        _sinAtributos.Visible = !foto.AtributosDisponibles;
        // Written even when attributes are unavailable; the _sinAtributos overlay hides them in
        // that case.
        _valoresAtributos[0].Text = ConSigno(foto.Atributos.Dano);
        _valoresAtributos[1].Text = ConSigno(foto.Atributos.Armadura);
        _valoresAtributos[2].Text = ConSigno(foto.Atributos.Vida);
        _valoresAtributos[3].Text = ConSigno(foto.Atributos.Recurso);
    }

    private static void Mostrar(FilaBarra fila, BarraPanelEstado valor, string texto)
    {
        fila.Valor.Text = texto;
        fila.Barra.Value = valor.Fraccion;
    }
    private static string FormatoEntero(BarraPanelEstado valor) => Formato(valor.Actual) + " / " + Formato(valor.Maximo);
    /// <summary>
    /// N0 gives group separators and no decimals, e.g. 12345 becomes "12,345" under en-US.
    /// </summary>
    private static string Formato(long valor) => valor.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Only positive values get an explicit plus: 5 gives "+5", while 0 and -3 stay "0" and "-3".
    /// </summary>
    private static string ConSigno(int valor) => valor > 0 ? "+" + valor : valor.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Picks the smaller axis ratio so the whole design fits without distortion. For example, a
    /// panel twice the design width at the same height gets escala 1, and the leftover width is
    /// split equally on both sides. Offsets are rounded to whole pixels.
    /// </summary>
    private void AjustarEscala()
    {
        // Skips zero or negative sizes, which would otherwise yield a zero or negative scale.
        if (_superficie == null || Size.X <= 0 || Size.Y <= 0) return;
        float escala = Mathf.Min(Size.X / TamanoDiseno.X, Size.Y / TamanoDiseno.Y);
        _superficie.Scale = Vector2.One * escala;
        _superficie.Position = new Vector2(Mathf.Round((Size.X - TamanoDiseno.X * escala) / 2f), Mathf.Round((Size.Y - TamanoDiseno.Y * escala) / 2f));
    }

    private void AgregarPanel(float x, float y, float ancho, float alto)
    {
        PanelContainer panel = new() { MouseFilter = MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", Caja(FondoPanel, BordePanel, 1, 3));
        Ubicar(panel, x, y, ancho, alto); _superficie.AddChild(panel);
    }
    private void AgregarTituloSeccion(string clave, float x, float y, float ancho)
    {
        Label l = EtiquetaTraducida(clave, 12, Marfil); Ubicar(l, x, y, ancho, 22); _superficie.AddChild(l); AgregarSeparador(x, y + 24, ancho);
    }
    private void AgregarSeparador(float x, float y, float ancho)
    {
        ColorRect l = new() { Color = BordePanel, MouseFilter = MouseFilterEnum.Ignore }; Ubicar(l, x, y, ancho, 1); _superficie.AddChild(l);
    }

    /// <summary>
    /// Fails immediately with the path if a required texture is missing, rather than showing an
    /// empty frame or button.
    /// </summary>
    private static Texture2D Cargar(string ruta) => GD.Load<Texture2D>(ruta) ?? throw new InvalidOperationException("Falta el recurso obligatorio: " + ruta);
    private static TextureButton BotonTextura(string ruta) => new()
    {
        TextureNormal = Cargar(ruta),
        IgnoreTextureSize = true,
        StretchMode = TextureButton.StretchModeEnum.Scale,
        FocusMode = FocusModeEnum.All
    };
    /// <summary>
    /// Starts empty; ConTraduccion supplies the text from the key through _tr.
    /// </summary>
    private Label EtiquetaTraducida(string clave, int tamano, Color color) => Etiqueta(string.Empty, tamano, color).ConTraduccion(control => control.Text = _tr(clave));

    private static Label Etiqueta(string texto, int tamano, Color color)
    {
        // Clipping keeps long names and values inside their fixed design-space boxes.
        Label l = new() { Text = texto, VerticalAlignment = VerticalAlignment.Center, ClipText = true, MouseFilter = MouseFilterEnum.Ignore };
        l.AddThemeFontSizeOverride("font_size", tamano); l.AddThemeColorOverride("font_color", color); return l;
    }
    private static StyleBoxFlat Caja(Color fondo, Color borde, int ancho, int radio) => new()
    {
        BgColor = fondo, BorderColor = borde, BorderWidthLeft = ancho, BorderWidthTop = ancho, BorderWidthRight = ancho, BorderWidthBottom = ancho,
        CornerRadiusTopLeft = radio, CornerRadiusTopRight = radio, CornerRadiusBottomLeft = radio, CornerRadiusBottomRight = radio,
        ContentMarginLeft = 5, ContentMarginRight = 5, ContentMarginTop = 2, ContentMarginBottom = 2
    };
    private static StyleBoxFlat CajaBarra(Color fondo, Color borde) => new()
    {
        BgColor = fondo, BorderColor = borde, BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
        CornerRadiusTopLeft = 1, CornerRadiusTopRight = 1, CornerRadiusBottomLeft = 1, CornerRadiusBottomRight = 1
    };
    /// <summary>
    /// Top-left anchors make Position and Size plain offsets in design coordinates, so the
    /// surface's scale applies uniformly.
    /// </summary>
    private static void Ubicar(Control control, float x, float y, float ancho, float alto)
    {
        control.SetAnchorsPreset(LayoutPreset.TopLeft);
        control.Position = new Vector2(x, y);
        control.Size = new Vector2(ancho, alto);
    }
    /// <summary>
    /// Pairs a row's value label with its bar so Mostrar can update both together.
    /// </summary>
    private sealed record FilaBarra(Label Valor, ProgressBar Barra);
}
