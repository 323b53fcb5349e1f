// Sustituto del motor Godot: Control (anclas y márgenes, tamaño mínimo, tema, foco, filtro de ratón, escala alrededor
// del pivote, reparto de _GuiInput y búsqueda del control bajo el puntero). La colocación es aproximada: basta para el
// hit-testing.
namespace Godot;

public partial class Control : CanvasItem
{
    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName Resized = "resized";
        public static readonly StringName GuiInput = "gui_input";
        public static readonly StringName FocusEntered = "focus_entered";
        public static readonly StringName FocusExited = "focus_exited";
        public static readonly StringName MinimumSizeChanged = "minimum_size_changed";
    }

    public const long NotificationResized = 40;
    public const long NotificationFocusEnter = 43;
    public const long NotificationFocusExit = 44;

    public delegate void GuiInputEventHandler(InputEvent @event);
    public event Action? Resized;
    public event GuiInputEventHandler? GuiInput;
    public event Action? FocusEntered;
    public event Action? FocusExited;
    public event Action? MinimumSizeChanged;

    // Bordes en el orden de Side: izquierda, arriba, derecha, abajo.
    private readonly float[] _anclas = new float[4];
    private readonly float[] _margenes = new float[4];
    private Vector2 _posicion;
    private Vector2 _tamano;
    private Vector2 _minimoPropio;
    private readonly Dictionary<string, object> _sobreescrituras = new();

    public Control() { }

    public FocusModeEnum FocusMode { get; set; }
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public float SizeFlagsStretchRatio { get; set; } = 1f;
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public string TooltipText { get; set; } = "";
    public bool ClipContents { get; set; }
    public Vector2 PivotOffset { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public NodePath FocusNext { get; set; } = new();
    public NodePath FocusPrevious { get; set; } = new();
    public Theme? Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";

    public Vector2 CustomMinimumSize
    {
        get => _minimoPropio;
        set { if (_minimoPropio == value) return; _minimoPropio = value; UpdateMinimumSize(); }
    }

    public float AnchorLeft { get => _anclas[0]; set => SetAnchor(Side.Left, value); }
    public float AnchorTop { get => _anclas[1]; set => SetAnchor(Side.Top, value); }
    public float AnchorRight { get => _anclas[2]; set => SetAnchor(Side.Right, value); }
    public float AnchorBottom { get => _anclas[3]; set => SetAnchor(Side.Bottom, value); }
    public float OffsetLeft { get => _margenes[0]; set => SetOffset(Side.Left, value); }
    public float OffsetTop { get => _margenes[1]; set => SetOffset(Side.Top, value); }
    public float OffsetRight { get => _margenes[2]; set => SetOffset(Side.Right, value); }
    public float OffsetBottom { get => _margenes[3]; set => SetOffset(Side.Bottom, value); }

    public void SetOffset(Side side, float offset) { _margenes[(int)side] = offset; Recalcular(); }
    /// <summary>
    /// pushOppositeAnchor is ignored in this stub. Godot moves the opposite anchor along when the
    /// new anchor would cross it.
    /// </summary>
    public void SetAnchor(Side side, float anchor, bool keepOffset = false, bool pushOppositeAnchor = true)
    {
        var area = AreaPadre();
        int i = (int)side;
        float eje = i % 2 == 0 ? area.X : area.Y;
        float borde = _anclas[i] * eje + _margenes[i];
        _anclas[i] = anchor;
        if (!keepOffset) _margenes[i] = borde - anchor * eje;
        Recalcular();
    }

    public Vector2 Position
    {
        get => _posicion;
        set => SetPosition(value);
    }
    /// <summary>
    /// keepOffsets is ignored in this stub, so the anchors stay and the offsets always change. In
    /// Godot, true keeps the offsets and moves the anchors instead.
    /// </summary>
    public void SetPosition(Vector2 position, bool keepOffsets = false)
    {
        var area = AreaPadre();
        var tam = _tamano;
        _margenes[0] = position.X - _anclas[0] * area.X;
        _margenes[1] = position.Y - _anclas[1] * area.Y;
        _margenes[2] = position.X + tam.X - _anclas[2] * area.X;
        _margenes[3] = position.Y + tam.Y - _anclas[3] * area.Y;
        Recalcular();
    }
    public Vector2 Size
    {
        get => _tamano;
        set => SetSize(value);
    }
    /// <summary>
    /// keepOffsets is ignored here as in SetPosition, and only the right and bottom offsets change.
    /// </summary>
    public void SetSize(Vector2 size, bool keepOffsets = false)
    {
        var area = AreaPadre();
        _margenes[2] = _posicion.X + size.X - _anclas[2] * area.X;
        _margenes[3] = _posicion.Y + size.Y - _anclas[3] * area.Y;
        Recalcular();
    }
    public Vector2 GlobalPosition
    {
        get => PosicionGlobalLienzo;
        set => Position = GetParent() is Control c ? c.DelLienzo(value) : value - (GetParent() is CanvasItem ci ? ci.PosicionGlobalLienzo : Vector2.Zero);
    }
    internal override Vector2 PosicionGlobalLienzo => AlLienzo(Vector2.Zero);
    /// <summary>Un punto del control en el lienzo: como en el motor, cada control escala lo suyo (y a sus hijos)
    /// alrededor de su pivote.</summary>
    internal Vector2 AlLienzo(Vector2 local)
    {
        var p = _posicion + PivotOffset + (local - PivotOffset) * Scale;
        for (var n = GetParent(); n != null; n = n.GetParent())
        {
            if (n is Control c) return c.AlLienzo(p);
            if (n is Node2D n2) return p + n2.PosicionGlobalLienzo;
            if (n is Window w && !w.EsRaiz) return p + w.Position;
            if (n is Viewport or CanvasLayer or not CanvasItem) break;
        }
        return p;
    }
    /// <summary>Un punto del lienzo en coordenadas del control.</summary>
    internal Vector2 DelLienzo(Vector2 punto) => (punto - GlobalPosition) / EscalaGlobal;
    private Vector2 EscalaGlobal => GetParent() is Control c ? c.EscalaGlobal * Scale : Scale;
    /// <summary>La vista más externa: las ventanas incrustadas comparten con ella el foco y el estado de la entrada.</summary>
    internal Viewport? VistaRaiz()
    {
        Viewport? v = null;
        for (Node? n = this; n != null; n = n.GetParent()) if (n is Viewport vp) { v = vp; if (vp is SubViewport) break; }
        return v;
    }
    public Vector2 GetSize() => _tamano;
    public Rect2 GetRect() => new(_posicion, _tamano);
    public Rect2 GetGlobalRect() => new(GlobalPosition, _tamano * EscalaGlobal);

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var (l, t, r, b) = AnclasDe(preset);
        SetAnchor(Side.Left, l, keepOffsets);
        SetAnchor(Side.Top, t, keepOffsets);
        SetAnchor(Side.Right, r, keepOffsets);
        SetAnchor(Side.Bottom, b, keepOffsets);
    }

    public void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        var (l, t, r, b) = AnclasDe(preset);
        var tam = _tamano;
        var min = GetCombinedMinimumSize();
        if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight) tam.X = min.X;
        if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth) tam.Y = min.Y;
        // Con las anclas del preset, el margen inicial y el final dependen solo de dónde ancla cada borde.
        static float Inicio(float ancla, float tam, int margen) => ancla == 0f ? margen : ancla == 1f ? -tam - margen : -tam / 2;
        static float Fin(float ancla, float tam, int margen) => ancla == 0f ? tam + margen : ancla == 1f ? -margen : tam / 2;
        _margenes[0] = Inicio(l, tam.X, margin);
        _margenes[1] = Inicio(t, tam.Y, margin);
        _margenes[2] = Fin(r, tam.X, margin);
        _margenes[3] = Fin(b, tam.Y, margin);
        Recalcular();
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset, true);
        SetOffsetsPreset(preset, resizeMode, margin);
    }

    private static (float, float, float, float) AnclasDe(LayoutPreset p) => p switch
    {
        LayoutPreset.TopLeft => (0, 0, 0, 0),
        LayoutPreset.TopRight => (1, 0, 1, 0),
        LayoutPreset.BottomLeft => (0, 1, 0, 1),
        LayoutPreset.BottomRight => (1, 1, 1, 1),
        LayoutPreset.CenterLeft => (0, 0.5f, 0, 0.5f),
        LayoutPreset.CenterTop => (0.5f, 0, 0.5f, 0),
        LayoutPreset.CenterRight => (1, 0.5f, 1, 0.5f),
        LayoutPreset.CenterBottom => (0.5f, 1, 0.5f, 1),
        LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
        LayoutPreset.LeftWide => (0, 0, 0, 1),
        LayoutPreset.TopWide => (0, 0, 1, 0),
        LayoutPreset.RightWide => (1, 0, 1, 1),
        LayoutPreset.BottomWide => (0, 1, 1, 1),
        LayoutPreset.VcenterWide => (0.5f, 0, 0.5f, 1),
        LayoutPreset.HcenterWide => (0, 0.5f, 1, 0.5f),
        _ => (0, 0, 1, 1),
    };

    // ---- Tamaño mínimo ----
    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, bool> MinimoSobrescrito = new();
    public Vector2 GetMinimumSize()
    {
        bool propio = MinimoSobrescrito.GetOrAdd(GetType(), t => t.GetMethod(nameof(_GetMinimumSize))!.DeclaringType != typeof(Control));
        return propio ? _GetMinimumSize() : MinimoNativo();
    }
    /// <summary>Tamaño mínimo propio de cada clase de control (aproximado a partir de la fuente y los estilos).</summary>
    internal virtual Vector2 MinimoNativo() => Vector2.Zero;
    public Vector2 GetCombinedMinimumSize()
    {
        if (Colocando && _paseMinimo == Pase) return _minimoGuardado;
        var m = GetMinimumSize().Max(_minimoPropio);
        if (Colocando) { _paseMinimo = Pase; _minimoGuardado = m; }
        return m;
    }
    // Durante una pasada de colocación el tamaño mínimo de cada control se calcula una sola vez.
    [ThreadStatic] private static bool Colocando;
    [ThreadStatic] private static int Pase;
    private int _paseMinimo = -1;
    private Vector2 _minimoGuardado;
    /// <summary>
    /// This stub emits minimum_size_changed at once and does not ask the parent container to sort
    /// again. In Godot the signal is emitted deferred, and a parent container queues a re-sort.
    /// </summary>
    public void UpdateMinimumSize()
    {
        MinimumSizeChanged?.Invoke();
        ReanudarEsperas(SignalName.MinimumSizeChanged, []);
    }

    // ---- Colocación ----
    private Vector2 AreaPadre()
    {
        var p = GetParent();
        if (p is Control c) return c._tamano;
        for (Node? n = p; n != null; n = n.GetParent())
            if (n is Viewport v) return v.TamanoVisible;
        return Vector2.Zero;
    }

    /// <summary>Vuelve a calcular el rectángulo a partir de anclas y márgenes (salvo dentro de un contenedor).</summary>
    private void Recalcular()
    {
        if (GetParent() is Container && Visible) { QueueRedraw(); return; }
        var area = AreaPadre();
        float izq = _anclas[0] * area.X + _margenes[0];
        float arr = _anclas[1] * area.Y + _margenes[1];
        float der = _anclas[2] * area.X + _margenes[2];
        float aba = _anclas[3] * area.Y + _margenes[3];
        var pos = new Vector2(izq, arr);
        var tam = new Vector2(der - izq, aba - arr);
        var min = GetCombinedMinimumSize();
        if (tam.X < min.X)
        {
            float d = min.X - tam.X;
            if (GrowHorizontal == GrowDirection.Begin) pos.X -= d; else if (GrowHorizontal == GrowDirection.Both) pos.X -= d / 2;
            tam.X = min.X;
        }
        if (tam.Y < min.Y)
        {
            float d = min.Y - tam.Y;
            if (GrowVertical == GrowDirection.Begin) pos.Y -= d; else if (GrowVertical == GrowDirection.Both) pos.Y -= d / 2;
            tam.Y = min.Y;
        }
        FijarRect(pos, tam);
    }

    /// <summary>Fija el rectángulo (lo usan los contenedores); avisa Resized si cambia el tamaño.</summary>
    internal void FijarRect(Vector2 pos, Vector2 tam)
    {
        bool cambia = tam != _tamano;
        bool mueve = pos != _posicion;
        _posicion = pos;
        _tamano = tam;
        if (GetParent() is Container)
        {
            var area = AreaPadre();
            _margenes[0] = pos.X - _anclas[0] * area.X; _margenes[1] = pos.Y - _anclas[1] * area.Y;
            _margenes[2] = pos.X + tam.X - _anclas[2] * area.X; _margenes[3] = pos.Y + tam.Y - _anclas[3] * area.Y;
        }
        if (cambia || mueve) ItemRectChangedInterno();
        if (cambia)
        {
            QueueRedraw();
            _Notification((int)NotificationResized);
            Resized?.Invoke();
            ReanudarEsperas(SignalName.Resized, []);
        }
    }
    /// <summary>
    /// The body is empty in this stub, so a moved or resized control emits no item_rect_changed,
    /// unlike Godot.
    /// </summary>
    private void ItemRectChangedInterno() { }

    internal override void AlEntrarArbol()
    {
        base.AlEntrarArbol();
        Recalcular();
    }
    internal override void AlSalirArbol()
    {
        var vista = VistaRaiz();
        if (vista?.Foco == this) vista.CambiarFoco(null);
    }
    internal override void AlCambiarVisibilidad()
    {
        if (Visible && IsInsideTree())
        {
            if (Colocando) Colocar(this);
            else { Pase++; Colocando = true; try { Colocar(this); } finally { Colocando = false; } }
        }
        if (!Visible) { var vista = VistaRaiz(); if (vista?.Foco != null && (vista.Foco == this || IsAncestorOf(vista.Foco))) vista.CambiarFoco(null); }
    }

    /// <summary>Recoloca todo el árbol: cada control según sus anclas y los contenedores a sus hijos.</summary>
    internal static void ColocarArbol(Node raiz)
    {
        Pase++;
        Colocando = true;
        try { foreach (var n in raiz.HijosTodos.ToList()) Colocar(n); }
        finally { Colocando = false; }
    }
    /// <summary>Los subárboles ocultos no se colocan (como los contenedores ocultos del motor, que no ordenan);
    /// se colocan al volverse visibles.</summary>
    private static void Colocar(Node n)
    {
        if (n is CanvasItem { Visible: false } || n is Window { Visible: false }) return;
        if (n is Control c)
        {
            if (n.GetParent() is not Container) c.Recalcular();
            if (c is Container cont && c.Visible) cont.Ordenar();
        }
        foreach (var h in n.HijosTodos.ToList()) Colocar(h);
    }

    // ---- Tema ----
    public void AddThemeColorOverride(StringName name, Color color) { _sobreescrituras["c:" + name] = color; QueueRedraw(); }
    public void AddThemeConstantOverride(StringName name, int constant) { _sobreescrituras["k:" + name] = constant; UpdateMinimumSize(); }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { _sobreescrituras["s:" + name] = fontSize; UpdateMinimumSize(); }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { _sobreescrituras["b:" + name] = stylebox; UpdateMinimumSize(); }

    // Durante una pasada de colocación cada búsqueda de tema de un control se resuelve una sola vez.
    private int _paseTema = -1;
    private Dictionary<string, object?>? _temaGuardado;

    private T? BuscarTema<T>(string clave, StringName? themeType, Func<Theme, string, string, T?> deTema) where T : class
    {
        if (_sobreescrituras.TryGetValue(clave, out var v)) return (T)v;
        if (!Colocando) return BuscarTemaHeredado(clave, themeType, deTema);
        if (_paseTema != Pase) { _paseTema = Pase; _temaGuardado?.Clear(); }
        _temaGuardado ??= new();
        var k = themeType is null || themeType.IsEmpty ? clave : clave + "|" + themeType;
        if (_temaGuardado.TryGetValue(k, out var g)) return (T?)g;
        var r = BuscarTemaHeredado(clave, themeType, deTema);
        _temaGuardado[k] = r;
        return r;
    }

    private T? BuscarTemaHeredado<T>(string clave, StringName? themeType, Func<Theme, string, string, T?> deTema) where T : class
    {
        var nombre = clave[2..];
        var tipos = TiposTema(themeType);
        for (Node? n = this; n != null; n = n.GetParent())
        {
            var tema = n is Control c ? c.Theme : n is Window w ? w.Theme : null;
            if (tema != null) foreach (var t in tipos) { var r = deTema(tema, nombre, t); if (r != null) return r; }
        }
        foreach (var t in tipos) { var r = deTema(ThemeDB.GetProjectTheme(), nombre, t); if (r != null) return r; }
        return null;
    }
    private static readonly Dictionary<Type, string[]> TiposPorClase = new();
    private List<string> TiposTema(StringName? themeType)
    {
        var tipos = new List<string>();
        if (themeType != null && !themeType.IsEmpty) tipos.Add(themeType);
        if (!ThemeTypeVariation.IsEmpty) tipos.Add(ThemeTypeVariation);
        string[]? clases;
        lock (TiposPorClase)
            if (!TiposPorClase.TryGetValue(GetType(), out clases))
            {
                var l = new List<string>();
                for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
                    if (t.Namespace == "Godot") l.Add(t.Name);
                l.Add("");
                TiposPorClase[GetType()] = clases = l.ToArray();
            }
        tipos.AddRange(clases);
        return tipos;
    }

    public int GetThemeConstant(StringName name, StringName? themeType = null) =>
        (BuscarTema<object>("k:" + name, themeType, (t, n, ty) => t.TieneConstante(n, ty) ? t.GetConstant(n, ty) : null) as int?)
        ?? Theme.ConstantePorDefecto(name);
    public int GetThemeFontSize(StringName name, StringName? themeType = null) =>
        (BuscarTema<object>("s:" + name, themeType, (t, n, ty) => t.TieneTamanoFuente(n, ty) ? t.GetFontSize(n, ty) : null) as int?)
        ?? ThemeDB.FallbackFontSize;
    public Font GetThemeFont(StringName name, StringName? themeType = null) =>
        BuscarTema("f:" + name, themeType, (t, n, ty) => t.TieneFuente(n, ty) ? t.GetFont(n, ty) : t.DefaultFont) ?? ThemeDB.FallbackFont;
    public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null) =>
        BuscarTema("b:" + name, themeType, (t, n, ty) => t.TieneStylebox(n, ty) ? t.GetStylebox(n, ty) : null) ?? Theme.EstiloPorDefecto(name);

    internal int TamanoFuente => GetThemeFontSize("font_size");
    /// <summary>Medida del texto tal como se muestra (los controles traducen su texto automáticamente).</summary>
    internal Vector2 Texto(string? texto) =>
        GetThemeFont("font").GetMultilineStringSize(string.IsNullOrEmpty(texto) ? "" : TranslationServer.Translate(texto), fontSize: TamanoFuente);
    internal Vector2 MargenesEstilo(string nombre) => GetThemeStylebox(nombre).GetMinimumSize();

    // ---- Foco ----
    public bool HasFocus() => VistaRaiz()?.Foco == this;
    /// <summary>
    /// This stub returns silently in both cases. Godot also refuses, but warns for FocusMode None
    /// and reports an error outside the tree.
    /// </summary>
    public void GrabFocus()
    {
        if (FocusMode == FocusModeEnum.None || !IsInsideTree()) return;
        VistaRaiz()?.CambiarFoco(this);
    }
    public void ReleaseFocus()
    {
        var vista = VistaRaiz();
        if (vista?.Foco == this) vista.CambiarFoco(null);
    }
    internal void AvisarFoco(bool entra)
    {
        _Notification((int)(entra ? NotificationFocusEnter : NotificationFocusExit));
        if (entra) FocusEntered?.Invoke(); else FocusExited?.Invoke();
        ReanudarEsperas(entra ? SignalName.FocusEntered : SignalName.FocusExited, []);
        QueueRedraw();
    }
    /// <summary>
    /// FocusNext and FocusPrevious are not consulted here, and only tree order among visible
    /// FocusModeEnum.All controls counts. Godot follows focus_next or focus_previous first when
    /// they are set.
    /// </summary>
    public Control FindNextValidFocus() => Enfocables(VistaRaiz()).SkipWhile(c => c != this).Skip(1).FirstOrDefault() ?? Enfocables(VistaRaiz()).FirstOrDefault() ?? this;
    public Control FindPrevValidFocus() => Enfocables(VistaRaiz()).TakeWhile(c => c != this).LastOrDefault() ?? Enfocables(VistaRaiz()).LastOrDefault() ?? this;
    private static IEnumerable<Control> Enfocables(Viewport? v) =>
        v == null ? [] : v.Recorrer(false).OfType<Control>().Where(c => c.FocusMode == FocusModeEnum.All && c.IsVisibleInTree());
    internal static void MoverFoco(Viewport v, Control desde, int sentido)
    {
        var destino = sentido > 0 ? desde.FindNextValidFocus() : desde.FindPrevValidFocus();
        destino.GrabFocus();
    }

    // ---- Entrada ----
    public virtual void _GuiInput(InputEvent @event) { }
    public virtual bool _HasPoint(Vector2 point) => new Rect2(Vector2.Zero, _tamano).HasPoint(point);
    public void AcceptEvent() => VistaRaiz()?.SetInputAsHandled();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, bool> PuntoSobrescrito = new();
    private bool TienePunto(Vector2 local)
    {
        bool propio = PuntoSobrescrito.GetOrAdd(GetType(), t => t.GetMethod(nameof(_HasPoint))!.DeclaringType != typeof(Control));
        return propio ? _HasPoint(local) : new Rect2(Vector2.Zero, _tamano).HasPoint(local);
    }

    /// <summary>Orden del motor: señal gui_input, _GuiInput del script y después el comportamiento propio del control.</summary>
    internal void LlamarGuiInput(InputEvent ev)
    {
        var vista = VistaRaiz();
        if (vista == null) return;
        Motor.Proteger(() => GuiInput?.Invoke(ev));
        if (vista.IsInputHandled() || !IsInsideTree()) return;
        Motor.Proteger(() => _GuiInput(ev));
        if (vista.IsInputHandled() || !IsInsideTree()) return;
        Motor.Proteger(() => EntradaPropia(ev));
    }
    /// <summary>Comportamiento propio de cada control ante la entrada (botones, campos de texto, listas…).</summary>
    internal virtual void EntradaPropia(InputEvent ev) { }

    /// <summary>Un evento de ratón o de dedo, del control bajo el punto hacia sus padres, en coordenadas de cada uno.</summary>
    internal static void EntregarRaton(Control destino, InputEvent ev, Viewport vista)
    {
        for (var c = destino; c != null && !vista.IsInputHandled(); c = c.GetParent() as Control)
        {
            if (c.MouseFilter == MouseFilterEnum.Ignore) continue;
            var local = ev.Duplicate();
            switch (local)
            {
                case InputEventMouse m: m.GlobalPosition = m.Position; m.Position = c.DelLienzo(m.Position); break;
                case InputEventScreenTouch t: t.Position = c.DelLienzo(t.Position); break;
                case InputEventScreenDrag d: d.Position = c.DelLienzo(d.Position); break;
            }
            c.LlamarGuiInput((InputEvent)local);
            if (c.MouseFilter == MouseFilterEnum.Stop) { vista.SetInputAsHandled(); break; }
        }
    }

    /// <summary>El control visible más alto bajo el punto cuyo filtro de ratón no es Ignore.</summary>
    internal static Control? BuscarEnPunto(Viewport vista, Vector2 punto)
    {
        Control? mejor = null;
        (int capa, int orden) mejorClave = (int.MinValue, -1);
        int orden = 0;
        void Visitar(Node n, int capa, Rect2? recorte)
        {
            if (n is CanvasItem ci && !ci.Visible) return;
            if (n is CanvasLayer cl) { if (!cl.Visible) return; capa = cl.Layer; }
            if (n is Window w && n != vista) { if (!w.Visible) return; capa = 1000 + orden; recorte = null; }
            if (n is Viewport && n != vista && n is not Window) return;
            if (n is Control c)
            {
                var r = c.GetGlobalRect();
                bool dentro = recorte?.HasPoint(punto) ?? true;
                if (dentro && c.MouseFilter != MouseFilterEnum.Ignore && c.TienePunto(c.DelLienzo(punto)))
                {
                    var clave = (capa, orden);
                    if (clave.CompareTo(mejorClave) >= 0) { mejor = c; mejorClave = clave; }
                }
                if (c.ClipContents || c is ScrollContainer) recorte = recorte is Rect2 rr ? rr.Intersection(r) : r;
            }
            orden++;
            foreach (var h in n.HijosTodos.ToList()) Visitar(h, capa, recorte);
        }
        foreach (var h in vista.HijosTodos.ToList()) Visitar(h, 0, null);
        return mejor;
    }

    /// <summary>Texto que muestra el control, para el volcado de pantalla.</summary>
    internal virtual string? TextoVolcado => null;
}
