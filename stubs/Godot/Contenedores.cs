// Sustituto del motor Godot: contenedores (cajas, rejilla, márgenes, panel, desplazamiento, centro, flujo, pestañas).
// Colocan a sus hijos con el reparto de Godot de forma aproximada (mínimos, separaciones, Expand/Fill/Shrink).
namespace Godot;

public partial class Container : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName PreSortChildren = "pre_sort_children";
        public static readonly StringName SortChildren = "sort_children";
    }
    public const long NotificationPreSortChildren = 50;
    public const long NotificationSortChildren = 51;
    public event Action? PreSortChildren;
    public event Action? SortChildren;

    public Container() { MouseFilter = MouseFilterEnum.Pass; }


    internal IEnumerable<Control> Hijos() => GetChildren().OfType<Control>().Where(c => c.Visible && !c.TopLevel);

    /// <summary>Coloca un hijo dentro de un rectángulo según sus banderas de tamaño (como fit_child_in_rect).</summary>
    public void FitChildInRect(Control child, Rect2 rect)
    {
        var min = child.GetCombinedMinimumSize();
        var pos = rect.Position;
        var tam = rect.Size;
        if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0)
        {
            tam.X = Math.Min(min.X, rect.Size.X);
            if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) pos.X += rect.Size.X - tam.X;
            else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) pos.X += MathF.Floor((rect.Size.X - tam.X) / 2);
        }
        if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0)
        {
            tam.Y = Math.Min(min.Y, rect.Size.Y);
            if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) pos.Y += rect.Size.Y - tam.Y;
            else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) pos.Y += MathF.Floor((rect.Size.Y - tam.Y) / 2);
        }
        // This stub leaves the child's Scale as it was, unlike Godot, whose fit_child_in_rect also
        // resets the child's rotation and scale to identity after placing it.
        child.FijarRect(pos, tam.Max(min));
    }

    internal void Ordenar()
    {
        PreSortChildren?.Invoke();
        _Notification((int)NotificationPreSortChildren);
        Colocar();
        _Notification((int)NotificationSortChildren);
        SortChildren?.Invoke();
    }

    internal virtual void Colocar() { }
    internal override Vector2 MinimoNativo()
    {
        var m = Vector2.Zero;
        foreach (var c in Hijos()) m = m.Max(c.GetCombinedMinimumSize());
        return m;
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode { Begin = 0, Center = 1, End = 2 }
    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }
    internal virtual bool EsVertical => Vertical;

    internal override Vector2 MinimoNativo()
    {
        int sep = GetThemeConstant("separation");
        float eje = 0, cruz = 0; int n = 0;
        foreach (var c in Hijos())
        {
            var m = c.GetCombinedMinimumSize();
            eje += EsVertical ? m.Y : m.X;
            cruz = Math.Max(cruz, EsVertical ? m.X : m.Y);
            n++;
        }
        if (n > 1) eje += sep * (n - 1);
        return EsVertical ? new Vector2(cruz, eje) : new Vector2(eje, cruz);
    }

    internal override void Colocar()
    {
        var hijos = Hijos().ToList();
        if (hijos.Count == 0) return;
        int sep = GetThemeConstant("separation");
        float disponible = EsVertical ? Size.Y : Size.X;
        float cruz = EsVertical ? Size.X : Size.Y;
        var mins = hijos.Select(c => EsVertical ? c.GetCombinedMinimumSize().Y : c.GetCombinedMinimumSize().X).ToList();
        float total = mins.Sum() + sep * (hijos.Count - 1);
        var expanden = hijos.Select(c => ((EsVertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToList();
        float extra = Math.Max(0, disponible - total);
        float razones = hijos.Where((c, i) => expanden[i]).Sum(c => c.SizeFlagsStretchRatio);
        float inicio = 0;
        if (razones == 0)
            inicio = Alignment switch { AlignmentMode.Center => MathF.Floor(extra / 2), AlignmentMode.End => extra, _ => 0 };
        float p = inicio;
        for (int i = 0; i < hijos.Count; i++)
        {
            // Each expanding child here gets its minimum plus a ratio share of only the extra
            // space. Godot instead divides the expanding children's minimums plus the extra space
            // among them by ratio, and a child whose share is below its minimum keeps that minimum
            // and drops out. Two expanding children with minimums 100 and 0 in 300 pixels get 200
            // and 100 here, but 150 each in Godot.
            float largo = mins[i] + (expanden[i] && razones > 0 ? extra * hijos[i].SizeFlagsStretchRatio / razones : 0);
            largo = MathF.Floor(largo);
            var rect = EsVertical ? new Rect2(0, p, cruz, largo) : new Rect2(p, 0, largo, cruz);
            FitChildInRect(hijos[i], rect);
            p += largo + sep;
        }
    }
}

public partial class HBoxContainer : BoxContainer { internal override bool EsVertical => false; }
public partial class VBoxContainer : BoxContainer { internal override bool EsVertical => true; }

public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;

    private (List<float> anchos, List<float> altos, List<Control> hijos) Medidas()
    {
        var hijos = Hijos().ToList();
        int cols = Math.Max(1, Columns);
        int filas = (hijos.Count + cols - 1) / cols;
        var anchos = Enumerable.Repeat(0f, cols).ToList();
        var altos = Enumerable.Repeat(0f, filas).ToList();
        for (int i = 0; i < hijos.Count; i++)
        {
            var m = hijos[i].GetCombinedMinimumSize();
            anchos[i % cols] = Math.Max(anchos[i % cols], m.X);
            altos[i / cols] = Math.Max(altos[i / cols], m.Y);
        }
        return (anchos, altos, hijos);
    }

    internal override Vector2 MinimoNativo()
    {
        var (anchos, altos, hijos) = Medidas();
        if (hijos.Count == 0) return Vector2.Zero;
        int usadas = Math.Min(anchos.Count, hijos.Count);
        return new Vector2(anchos.Take(usadas).Sum() + GetThemeConstant("h_separation") * (usadas - 1),
            altos.Sum() + GetThemeConstant("v_separation") * (altos.Count - 1));
    }

    internal override void Colocar()
    {
        var (anchos, altos, hijos) = Medidas();
        if (hijos.Count == 0) return;
        int cols = anchos.Count;
        int hs = GetThemeConstant("h_separation"), vs = GetThemeConstant("v_separation");
        var colExp = Enumerable.Range(0, cols).Where(c => hijos.Where((h, i) => i % cols == c).Any(h => (h.SizeFlagsHorizontal & SizeFlags.Expand) != 0)).ToList();
        var filExp = Enumerable.Range(0, altos.Count).Where(f => hijos.Where((h, i) => i / cols == f).Any(h => (h.SizeFlagsVertical & SizeFlags.Expand) != 0)).ToList();
        float extraX = Math.Max(0, Size.X - (anchos.Sum() + hs * (cols - 1)));
        float extraY = Math.Max(0, Size.Y - (altos.Sum() + vs * (altos.Count - 1)));
        // Each expanding column or row gets its minimum plus an equal part of the extra. Godot
        // instead shares out the expanding columns' total space evenly. With minimums 100 and 0 in
        // 300 pixels, this stub gives 200 and 100, where Godot gives 150 each.
        foreach (var c in colExp) anchos[c] += extraX / colExp.Count;
        foreach (var f in filExp) altos[f] += extraY / filExp.Count;
        for (int i = 0; i < hijos.Count; i++)
        {
            int c = i % cols, f = i / cols;
            float x = anchos.Take(c).Sum() + hs * c;
            float y = altos.Take(f).Sum() + vs * f;
            FitChildInRect(hijos[i], new Rect2(x, y, anchos[c], altos[f]));
        }
    }
}

public partial class MarginContainer : Container
{
    private (int l, int t, int r, int b) Margenes() =>
        (GetThemeConstant("margin_left"), GetThemeConstant("margin_top"), GetThemeConstant("margin_right"), GetThemeConstant("margin_bottom"));
    internal override Vector2 MinimoNativo()
    {
        var (l, t, r, b) = Margenes();
        return base.MinimoNativo() + new Vector2(l + r, t + b);
    }
    internal override void Colocar()
    {
        var (l, t, r, b) = Margenes();
        foreach (var c in Hijos()) FitChildInRect(c, new Rect2(l, t, Size.X - l - r, Size.Y - t - b));
    }
}

public partial class PanelContainer : Container
{
    public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; }
    internal override Vector2 MinimoNativo() => base.MinimoNativo() + MargenesEstilo("panel");
    internal override void Colocar()
    {
        var e = GetThemeStylebox("panel");
        foreach (var c in Hijos())
            FitChildInRect(c, new Rect2(e.GetMargin(Side.Left), e.GetMargin(Side.Top), Size.X - e.GetMinimumSize().X, Size.Y - e.GetMinimumSize().Y));
    }
}


public partial class FlowContainer : Container
{
    public enum AlignmentMode { Begin = 0, Center = 1, End = 2 }
    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }
    internal override Vector2 MinimoNativo()
    {
        var m = Vector2.Zero;
        foreach (var c in Hijos()) m = m.Max(c.GetCombinedMinimumSize());
        var filas = Filas();
        if (filas.Count > 1) m.Y = filas.Sum(f => f.alto) + GetThemeConstant("v_separation") * (filas.Count - 1);
        return m;
    }
    private List<(List<Control> hijos, float alto)> Filas()
    {
        var filas = new List<(List<Control>, float)>();
        int hs = GetThemeConstant("h_separation");
        var fila = new List<Control>(); float x = 0, alto = 0;
        foreach (var c in Hijos())
        {
            var m = c.GetCombinedMinimumSize();
            if (fila.Count > 0 && x + m.X > Size.X) { filas.Add((fila, alto)); fila = new(); x = 0; alto = 0; }
            fila.Add(c); x += m.X + hs; alto = Math.Max(alto, m.Y);
        }
        if (fila.Count > 0) filas.Add((fila, alto));
        return filas;
    }
    /// <summary>
    /// In this stub, Vertical, Alignment and the children's Expand flags take no part in layout,
    /// and every line is laid out left to right from the start. In Godot, a vertical flow fills
    /// columns, and each line is aligned and its expanding children stretched.
    /// </summary>
    internal override void Colocar()
    {
        int hs = GetThemeConstant("h_separation"), vs = GetThemeConstant("v_separation");
        float y = 0;
        foreach (var (hijos, alto) in Filas())
        {
            float x = 0;
            foreach (var c in hijos) { var m = c.GetCombinedMinimumSize(); FitChildInRect(c, new Rect2(x, y, m.X, alto)); x += m.X + hs; }
            y += alto + vs;
        }
    }
}

public partial class HFlowContainer : FlowContainer { }

public partial class ScrollContainer : Container
{
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
    public bool FollowFocus { get; set; }
    private int _h, _v;
    private readonly VScrollBar _barraV = new();
    private readonly HScrollBar _barraH = new();

    public ScrollContainer() { ClipContents = true; MouseFilter = MouseFilterEnum.Stop; }

    /// <summary>
    /// This stub only clamps the value below zero here, and the upper limit waits for the next
    /// Colocar; Godot clamps at once to the scroll bar's range.
    /// </summary>
    public int ScrollHorizontal { get => _h; set { _h = Math.Max(0, value); _barraH.Value = _h; } }
    public int ScrollVertical { get => _v; set { _v = Math.Max(0, value); _barraV.Value = _v; } }
    public VScrollBar GetVScrollBar() => _barraV;

    internal override Vector2 MinimoNativo()
    {
        var m = base.MinimoNativo();
        if (HorizontalScrollMode != ScrollMode.Disabled) m.X = 0;
        if (VerticalScrollMode != ScrollMode.Disabled) m.Y = 0;
        return m + MargenesEstilo("panel");
    }

    /// <summary>
    /// Unlike Godot, this stub takes no room from the child for visible scroll bars.
    /// </summary>
    internal override void Colocar()
    {
        foreach (var c in Hijos())
        {
            var m = c.GetCombinedMinimumSize();
            var tam = Size;
            if (HorizontalScrollMode != ScrollMode.Disabled) tam.X = Math.Max(tam.X, m.X);
            if (VerticalScrollMode != ScrollMode.Disabled) tam.Y = Math.Max(tam.Y, m.Y);
            _barraV.MaxValue = tam.Y; _barraV.Page = Size.Y;
            _barraH.MaxValue = tam.X; _barraH.Page = Size.X;
            _v = (int)Math.Clamp(_v, 0, Math.Max(0, tam.Y - Size.Y));
            _h = (int)Math.Clamp(_h, 0, Math.Max(0, tam.X - Size.X));
            FitChildInRect(c, new Rect2(-_h, -_v, tam.X, tam.Y));
        }
    }

    public void EnsureControlVisible(Control control)
    {
        var r = control.GetGlobalRect();
        var propio = GetGlobalRect();
        if (r.Position.Y < propio.Position.Y) ScrollVertical -= (int)(propio.Position.Y - r.Position.Y);
        else if (r.End.Y > propio.End.Y) ScrollVertical += (int)(r.End.Y - propio.End.Y);
        if (r.Position.X < propio.Position.X) ScrollHorizontal -= (int)(propio.Position.X - r.Position.X);
        else if (r.End.X > propio.End.X) ScrollHorizontal += (int)(r.End.X - propio.End.X);
    }

    internal override void EntradaPropia(InputEvent ev)
    {
        if (ev is InputEventMouseButton { Pressed: true } mb)
        {
            // This stub scrolls a fixed 40 pixels per wheel notch and only vertically. Godot
            // scrolls by an eighth of the page times the event factor, and scrolls horizontally
            // while Shift is held.
            if (mb.ButtonIndex == MouseButton.WheelDown) { ScrollVertical += 40; AcceptEvent(); }
            else if (mb.ButtonIndex == MouseButton.WheelUp) { ScrollVertical -= 40; AcceptEvent(); }
        }
    }
}

public partial class TabContainer : Container
{
    public new class SignalName : Container.SignalName
    {
        public static readonly StringName TabChanged = "tab_changed";
        public static readonly StringName TabSelected = "tab_selected";
    }
    public delegate void TabChangedEventHandler(long tab);
    public delegate void TabSelectedEventHandler(long tab);
    public event TabChangedEventHandler? TabChanged;
    public event TabSelectedEventHandler? TabSelected;

    private int _actual;
    private readonly Dictionary<Control, string> _titulos = new();

    public TabContainer() { MouseFilter = MouseFilterEnum.Stop; }

    public bool TabsVisible { get; set; } = true;
    public int GetTabCount() => Pestanas().Count;
    private List<Control> Pestanas() => GetChildren().OfType<Control>().Where(c => !c.TopLevel).ToList();
    public int CurrentTab
    {
        get => _actual;
        set
        {
            var p = Pestanas();
            if (value < 0 || value >= p.Count) return;
            bool cambia = value != _actual;
            _actual = value;
            AplicarVisibilidad();
            TabSelected?.Invoke(value);
            if (cambia) TabChanged?.Invoke(value);
        }
    }
    public Control GetCurrentTabControl() => Pestanas().ElementAtOrDefault(_actual)!;
    public Control GetTabControl(int tabIdx) => Pestanas().ElementAtOrDefault(tabIdx)!;
    public void SetTabTitle(int tabIdx, string title) { var c = GetTabControl(tabIdx); if (c != null) _titulos[c] = title; }
    public string GetTabTitle(int tabIdx) { var c = GetTabControl(tabIdx); return c == null ? "" : _titulos.TryGetValue(c, out var t) ? t : c.Name; }

    internal override void HijoAnadido(Node node) => AplicarVisibilidad();
    internal override void HijoQuitado(Node node) { if (_actual >= Pestanas().Count) _actual = Math.Max(0, Pestanas().Count - 1); AplicarVisibilidad(); }
    private void AplicarVisibilidad()
    {
        var p = Pestanas();
        for (int i = 0; i < p.Count; i++) p[i].Visible = i == _actual;
    }

    private float AltoBarra => TabsVisible ? GetThemeFont("font").GetHeight(TamanoFuente) + 8 : 0;

    internal override Vector2 MinimoNativo()
    {
        var m = Vector2.Zero;
        foreach (var c in Pestanas()) m = m.Max(c.GetCombinedMinimumSize());
        return m + new Vector2(0, AltoBarra) + MargenesEstilo("panel");
    }

    internal override void Colocar()
    {
        var e = GetThemeStylebox("panel");
        var c = GetCurrentTabControl();
        if (c != null)
            FitChildInRect(c, new Rect2(e.GetMargin(Side.Left), AltoBarra + e.GetMargin(Side.Top), Size.X - e.GetMinimumSize().X, Size.Y - AltoBarra - e.GetMinimumSize().Y));
    }

    internal override void EntradaPropia(InputEvent ev)
    {
        if (ev is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb || mb.Position.Y > AltoBarra) return;
        var fuente = GetThemeFont("font");
        float x = 0;
        var p = Pestanas();
        for (int i = 0; i < p.Count; i++)
        {
            x += fuente.GetStringSize(GetTabTitle(i), fontSize: TamanoFuente).X + 24;
            if (mb.Position.X < x) { CurrentTab = i; AcceptEvent(); return; }
        }
    }

    internal override string? TextoVolcado => string.Join(" | ", Enumerable.Range(0, GetTabCount()).Select(i => (i == _actual ? "*" : "") + GetTabTitle(i)));
}
