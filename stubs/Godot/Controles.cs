// Sustituto del motor Godot: controles de la interfaz (etiquetas, botones, campos de texto, listas, desplegables,
// rangos, paneles, texturas y diálogos) con su estado y su respuesta a la entrada; sin dibujo.
namespace Godot;

public partial class Label : Control
{
    private string _texto = "";
    public Label() { MouseFilter = MouseFilterEnum.Ignore; }
    public string Text { get => _texto; set { if (_texto == value) return; _texto = value ?? ""; UpdateMinimumSize(); QueueRedraw(); } }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public bool ClipText { get; set; }
    public LabelSettings? LabelSettings { get; set; }

    internal override Vector2 MinimoNativo()
    {
        var fuente = GetThemeFont("font");
        float alto = fuente.GetHeight(TamanoFuente);
        if (AutowrapMode != TextServer.AutowrapMode.Off)
        {
            float ancho = Size.X > 0 ? Size.X : 1;
            int lineas = Math.Max(1, (int)Math.Ceiling(fuente.GetStringSize(_texto, fontSize: TamanoFuente).X / ancho) + _texto.Count(c => c == '\n'));
            return new Vector2(1, alto * lineas) + MargenesEstilo("normal");
        }
        var t = _texto.Length == 0 ? new Vector2(0, alto) : Texto(_texto);
        if (ClipText || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming) t.X = 1;
        return t + MargenesEstilo("normal");
    }
    internal override string? TextoVolcado => _texto;
}

public partial class LabelSettings : Resource
{
    public Font? Font { get; set; }
}

public partial class ButtonGroup : Resource
{
    public delegate void PressedEventHandler(BaseButton button);
    public event PressedEventHandler? Pressed;
    internal readonly List<BaseButton> Botones = new();
    public bool AllowUnpress { get; set; }
    internal void AvisarPulsado(BaseButton b) => Pressed?.Invoke(b);
}

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
        public static readonly StringName ButtonDown = "button_down";
        public static readonly StringName ButtonUp = "button_up";
    }
    public delegate void ToggledEventHandler(bool toggledOn);
    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;
    public event Action? ButtonDown;
    public event Action? ButtonUp;

    private bool _pulsado;
    private bool _apretando;
    private ButtonGroup? _grupo;

    public BaseButton() { FocusMode = FocusModeEnum.All; }

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.Release;
    public MouseButtonMask ButtonMask { get; set; } = MouseButtonMask.Left;
    public Shortcut? Shortcut { get; set; }
    public ButtonGroup? ButtonGroup
    {
        get => _grupo;
        set { _grupo?.Botones.Remove(this); _grupo = value; _grupo?.Botones.Add(this); }
    }
    public bool ButtonPressed
    {
        get => _pulsado;
        set
        {
            if (!ToggleMode || _pulsado == value) return;
            _pulsado = value;
            if (value) DespulsarGrupo();
            QueueRedraw();
            Toggled?.Invoke(value);
            _Toggled(value);
            ReanudarEsperas(SignalName.Toggled, [value]);
        }
    }
    public void SetPressedNoSignal(bool pressed)
    {
        if (!ToggleMode || _pulsado == pressed) return;
        _pulsado = pressed;
        QueueRedraw();
    }

    public virtual void _Pressed() { }
    public virtual void _Toggled(bool toggledOn) { }

    private void DespulsarGrupo()
    {
        if (_grupo == null) return;
        foreach (var b in _grupo.Botones.ToList()) if (b != this && b._pulsado) b.ButtonPressed = false;
    }

    /// <summary>Lo que hace un clic completo sobre el botón: cambia el estado si es conmutable y emite Pressed.</summary>
    internal void Accionar()
    {
        if (Disabled) return;
        if (ToggleMode)
        {
            if (_pulsado && _grupo != null && !_grupo.AllowUnpress) return;
            _pulsado = !_pulsado;
            if (_pulsado) DespulsarGrupo();
            _grupo?.AvisarPulsado(this);
            QueueRedraw();
            _Toggled(_pulsado);
            Toggled?.Invoke(_pulsado);
            ReanudarEsperas(SignalName.Toggled, [_pulsado]);
        }
        _Pressed();
        Pressed?.Invoke();
        ReanudarEsperas(SignalName.Pressed, []);
        AlAccionar();
    }
    internal virtual void AlAccionar() { }

    /// <summary>
    /// Only the left mouse button, and the hard-coded Enter, keypad Enter and Space keys, trigger
    /// the button here. ButtonMask and Shortcut are never read, unlike Godot, where button_mask
    /// chooses which mouse buttons count and an assigned shortcut also presses the button.
    /// </summary>
    internal override void EntradaPropia(InputEvent ev)
    {
        if (Disabled) return;
        switch (ev)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb:
                if (mb.Pressed)
                {
                    _apretando = true; ButtonDown?.Invoke();
                    if (ActionMode == ActionModeEnum.Press) Accionar();
                }
                else if (_apretando)
                {
                    _apretando = false; ButtonUp?.Invoke();
                    if (ActionMode == ActionModeEnum.Release && _HasPointNativo(mb.Position)) Accionar();
                }
                AcceptEvent();
                break;
            case InputEventKey { Pressed: true, Echo: false } k when k.Keycode is Key.Enter or Key.KpEnter or Key.Space:
                Accionar();
                AcceptEvent();
                break;
        }
    }
    private bool _HasPointNativo(Vector2 p) => new Rect2(Vector2.Zero, Size).HasPoint(p);
}

public partial class Shortcut : Resource { }

public partial class Button : BaseButton
{
    private string _texto = "";
    public string Text { get => _texto; set { if (_texto == value) return; _texto = value ?? ""; UpdateMinimumSize(); QueueRedraw(); } }
    public Texture2D? Icon { get; set; }
    public bool Flat { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public Button() { }
    internal override Vector2 MinimoNativo()
    {
        var t = Texto(_texto);
        if (_texto.Length == 0) t = new Vector2(0, GetThemeFont("font").GetHeight(TamanoFuente));
        if (ClipText || AutowrapMode != TextServer.AutowrapMode.Off || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming) t.X = 0;
        if (Icon != null) t.X += Icon.GetWidth() + (_texto.Length > 0 ? GetThemeConstant("h_separation") : 0);
        return t + MargenesEstilo("normal");
    }
    internal override string? TextoVolcado => _texto;
}

public partial class CheckBox : Button
{
    public CheckBox() { ToggleMode = true; Alignment = HorizontalAlignment.Left; }
    internal override Vector2 MinimoNativo() => base.MinimoNativo() + new Vector2(16 + GetThemeConstant("h_separation"), 0);
    internal override string? TextoVolcado => (ButtonPressed ? "[x] " : "[ ] ") + Text;
}

public partial class CheckButton : Button
{
    public CheckButton() { ToggleMode = true; Alignment = HorizontalAlignment.Left; }
    internal override Vector2 MinimoNativo() => base.MinimoNativo() + new Vector2(38 + GetThemeConstant("h_separation"), 0);
    internal override string? TextoVolcado => (ButtonPressed ? "[on] " : "[off] ") + Text;
}

public partial class LinkButton : BaseButton
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Pressing the button never opens this Uri in this stub, unlike Godot, where a LinkButton with
    /// a uri opens it through the operating system when pressed.
    /// </summary>
    public string Uri { get; set; } = "";
    public LinkButton() { FocusMode = FocusModeEnum.All; }
    internal override Vector2 MinimoNativo() => Texto(Text);
    internal override string? TextoVolcado => Text;
}

public partial class TextureButton : BaseButton
{
    public Texture2D? TextureNormal { get; set; }
    public bool IgnoreTextureSize { get; set; }
    public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.KeepCentered;
    internal override Vector2 MinimoNativo() => IgnoreTextureSize || TextureNormal == null ? Vector2.Zero : TextureNormal.GetSize();
}

public partial class MenuButton : Button
{
    private readonly PopupMenu _menu = new();
    public MenuButton() { FocusMode = FocusModeEnum.None; AddChild(_menu, false, InternalMode.Front); }
    public PopupMenu GetPopup() => _menu;
    internal override void AlAccionar() => _menu.AbrirBajo(this);
}

public partial class OptionButton : Button
{
    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }
    public delegate void ItemSelectedEventHandler(long index);
    public event ItemSelectedEventHandler? ItemSelected;

    private readonly PopupMenu _menu = new();
    private int _seleccionado = -1;

    public OptionButton() { Alignment = HorizontalAlignment.Left; AddChild(_menu, false, InternalMode.Front); _menu.AlElegir = Elegir; }

    public bool FitToLongestItem { get; set; } = true;
    public bool AllowReselect { get; set; }
    public int ItemCount { get => _menu.ItemCount; set => _menu.ItemCount = value; }
    public int Selected { get => _seleccionado; set => Select(value); }
    public PopupMenu GetPopup() => _menu;

    public void AddItem(string label, int id = -1)
    {
        _menu.AddItem(label, id);
        if (_seleccionado < 0) Select(0);
        UpdateMinimumSize();
    }
    public void AddSeparator(string text = "") => _menu.AddSeparator(text);
    public void Clear() { _menu.Clear(); _seleccionado = -1; Text = ""; }
    public void Select(int idx)
    {
        if (idx < -1 || idx >= _menu.ItemCount) return;
        _seleccionado = idx;
        Text = idx < 0 ? "" : _menu.GetItemText(idx);
    }
    public string GetItemText(int idx) => _menu.GetItemText(idx);
    public void SetItemText(int idx, string text) { _menu.SetItemText(idx, text); if (idx == _seleccionado) Text = text; }
    public int GetItemId(int idx) => _menu.GetItemId(idx);
    public void SetItemId(int idx, int id) => _menu.SetItemId(idx, id);
    public int GetItemIndex(int id) => _menu.GetItemIndex(id);
    public Variant GetItemMetadata(int idx) => _menu.GetItemMetadata(idx);
    public void SetItemMetadata(int idx, Variant metadata) => _menu.SetItemMetadata(idx, metadata);
    public void SetItemDisabled(int idx, bool disabled) => _menu.SetItemDisabled(idx, disabled);
    public bool IsItemDisabled(int idx) => _menu.IsItemDisabled(idx);

    internal override void AlAccionar() { _menu.SetFocusedItem(_seleccionado); _menu.AbrirBajo(this); }

    private void Elegir(int idx)
    {
        if (idx == _seleccionado && !AllowReselect) return;
        Select(idx);
        ItemSelected?.Invoke(idx);
        ReanudarEsperas(SignalName.ItemSelected, [idx]);
    }

    internal override Vector2 MinimoNativo()
    {
        var b = base.MinimoNativo();
        if (FitToLongestItem)
            for (int i = 0; i < _menu.ItemCount; i++) b.X = Math.Max(b.X, Texto(_menu.GetItemText(i)).X + MargenesEstilo("normal").X);
        return b + new Vector2(16 + GetThemeConstant("h_separation"), 0);
    }
}

public partial class Popup : Window
{
    public event Action? PopupHide;
    public Popup() { Visible = false; Transient = true; }
    internal void Cerrar() { Visible = false; PopupHide?.Invoke(); }
}

/// <summary>Menú emergente: sus elementos se apilan en filas de una línea y un clic en una fila la elige.</summary>
public partial class PopupMenu : Popup
{
    public delegate void IdPressedEventHandler(long id);
    public delegate void IndexPressedEventHandler(long index);
    public event IdPressedEventHandler? IdPressed;
    public event IndexPressedEventHandler? IndexPressed;

    private sealed class Elemento { public string Texto = ""; public int Id; public bool Desactivado; public bool Separador; public Variant Meta; }
    private readonly List<Elemento> _elementos = new();
    private int _enfocado = -1;
    internal Action<int>? AlElegir;
    private readonly MenuPopupArea _area;

    private Control? _focoPrevio;

    public PopupMenu()
    {
        _area = new MenuPopupArea(this);
        AddChild(_area, false, InternalMode.Front);
        // Como la ventana emergente del motor, el menú abierto toma el teclado y al cerrarse lo devuelve.
        VisibilityChanged += () =>
        {
            if (Visible) { _focoPrevio = GuiGetFocusOwner(); _area.GrabFocus(); }
            else if (_focoPrevio is { } previo && previo.IsVisibleInTree()) previo.GrabFocus();
        };
    }

    public bool HideOnItemSelection { get; set; } = true;
    public int ItemCount
    {
        get => _elementos.Count;
        set { while (_elementos.Count > value) _elementos.RemoveAt(_elementos.Count - 1); while (_elementos.Count < value) _elementos.Add(new Elemento { Id = _elementos.Count }); }
    }
    /// <summary>
    /// The accel argument is ignored in this stub, so the item gets no keyboard accelerator, unlike
    /// Godot, which registers it for the item.
    /// </summary>
    public void AddItem(string label, int id = -1, Key accel = Key.None) => _elementos.Add(new Elemento { Texto = label, Id = id < 0 ? _elementos.Count : id });
    public void AddSeparator(string label = "", int id = -1) => _elementos.Add(new Elemento { Texto = label, Id = id, Separador = true });
    public void Clear(bool freeSubmenus = false) { _elementos.Clear(); _enfocado = -1; }
    public string GetItemText(int index) => index >= 0 && index < _elementos.Count ? _elementos[index].Texto : "";
    public void SetItemText(int index, string text) { if (index >= 0 && index < _elementos.Count) _elementos[index].Texto = text; }
    public int GetItemId(int index) => index >= 0 && index < _elementos.Count ? _elementos[index].Id : -1;
    public void SetItemId(int index, int id) { if (index >= 0 && index < _elementos.Count) _elementos[index].Id = id; }
    public int GetItemIndex(int id) => _elementos.FindIndex(e => e.Id == id);
    public void SetItemDisabled(int index, bool disabled) { if (index >= 0 && index < _elementos.Count) _elementos[index].Desactivado = disabled; }
    public bool IsItemDisabled(int index) => index >= 0 && index < _elementos.Count && _elementos[index].Desactivado;
    public Variant GetItemMetadata(int index) => index >= 0 && index < _elementos.Count ? _elementos[index].Meta : default;
    public void SetItemMetadata(int index, Variant metadata) { if (index >= 0 && index < _elementos.Count) _elementos[index].Meta = metadata; }
    public int GetFocusedItem() => _enfocado;
    public void SetFocusedItem(int index) => _enfocado = index >= -1 && index < _elementos.Count ? index : -1;

    internal float AltoFila => ThemeDB.FallbackFont.GetHeight(ThemeDB.FallbackFontSize) + 4;

    internal void AbrirBajo(Control c)
    {
        var r = c.GetGlobalRect();
        float ancho = Math.Max(r.Size.X, _elementos.Select(e => ThemeDB.FallbackFont.GetStringSize(e.Texto).X + 24).DefaultIfEmpty(0).Max());
        Popup(new Rect2I((int)r.Position.X, (int)r.End.Y, (int)ancho, (int)(AltoFila * _elementos.Count + 8)));
    }

    internal void Elegir(int i)
    {
        if (i < 0 || i >= _elementos.Count || _elementos[i].Desactivado || _elementos[i].Separador) return;
        if (HideOnItemSelection) Cerrar();
        AlElegir?.Invoke(i);
        IdPressed?.Invoke(_elementos[i].Id);
        IndexPressed?.Invoke(i);
    }

    internal void Teclas(InputEventKey k)
    {
        if (!k.Pressed) return;
        switch (k.Keycode)
        {
            // Up and Down move exactly one row in this stub and can land on separators and
            // disabled rows. Godot's PopupMenu skips those rows during keyboard navigation.
            case Key.Down: _enfocado = Math.Min(_elementos.Count - 1, _enfocado + 1); break;
            case Key.Up: _enfocado = Math.Max(0, _enfocado - 1); break;
            case Key.Enter or Key.KpEnter or Key.Space: Elegir(_enfocado); break;
            case Key.Escape: Cerrar(); break;
        }
    }

    internal IEnumerable<string> TextosVolcado() => _elementos.Select((e, i) => (i == _enfocado ? "> " : "  ") + (e.Separador ? "----" : e.Texto));

    /// <summary>Superficie de clic del menú (el menú es una ventana; sus filas se eligen aquí).</summary>
    private sealed partial class MenuPopupArea : Control
    {
        private readonly PopupMenu _menu;
        public MenuPopupArea(PopupMenu menu) { _menu = menu; FocusMode = FocusModeEnum.All; SetAnchorsPreset(LayoutPreset.FullRect); }
        internal override void EntradaPropia(InputEvent ev)
        {
            if (ev is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } mb) { _menu.Elegir((int)((mb.Position.Y - 4) / _menu.AltoFila)); AcceptEvent(); }
            else if (ev is InputEventKey k) { _menu.Teclas(k); AcceptEvent(); }
        }
        internal override string? TextoVolcado => string.Join(" / ", _menu.TextosVolcado());
    }
}

public partial class AcceptDialog : Window
{
    public delegate void CustomActionEventHandler(StringName action);
    public event Action? Confirmed;
    public event Action? Canceled;
    public event CustomActionEventHandler? CustomAction;

    private readonly Label _etiqueta = new() { Name = "Texto" };
    private readonly HBoxContainer _botones = new() { Name = "Botones" };
    private readonly Button _ok = new() { Name = "Ok", Text = "OK" };
    private readonly VBoxContainer _caja = new();

    public AcceptDialog()
    {
        Visible = false;
        Exclusive = true;
        Transient = true;
        _caja.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.Minsize, 8);
        _etiqueta.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _botones.Alignment = BoxContainer.AlignmentMode.Center;
        _caja.AddChild(_etiqueta);
        _caja.AddChild(_botones);
        _botones.AddChild(_ok);
        AddChild(_caja, false, InternalMode.Front);
        _ok.Pressed += () => { if (DialogHideOnOk) Hide(); _Ok(); Confirmed?.Invoke(); };
        CloseRequested += () => { Hide(); Canceled?.Invoke(); };
    }
    private void _Ok() { }

    public string DialogText { get => _etiqueta.Text; set => _etiqueta.Text = value; }
    public bool DialogHideOnOk { get; set; } = true;
    public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }
    public Button AddButton(string text, bool right = false, string action = "")
    {
        var b = new Button { Text = text };
        _botones.AddChild(b);
        if (!right) _botones.MoveChild(b, 0);
        if (action.Length > 0) b.Pressed += () => CustomAction?.Invoke(action);
        return b;
    }
    public Button AddCancelButton(string name)
    {
        var b = AddButton(name, false);
        b.Pressed += () => { Hide(); Canceled?.Invoke(); };
        return b;
    }

    public override Vector2 _GetContentsMinimumSize() => _caja.GetCombinedMinimumSize() + new Vector2(16, 16);
}

public partial class ConfirmationDialog : AcceptDialog
{
    private readonly Button _cancelar;
    public ConfirmationDialog() { _cancelar = AddCancelButton("Cancel"); _cancelar.Name = "Cancelar"; }
    public string CancelButtonText { get => _cancelar.Text; set => _cancelar.Text = value; }
}

public partial class Button
{
    internal void EmitirPulsado() => Accionar();
}

public partial class LineEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSubmitted = "text_submitted";
        public static readonly StringName TextChangeRejected = "text_change_rejected";
    }
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);
    public delegate void TextChangeRejectedEventHandler(string rejectedSubstring);
    public event TextChangedEventHandler? TextChanged;
    public event TextSubmittedEventHandler? TextSubmitted;
    public event TextChangeRejectedEventHandler? TextChangeRejected;

    private string _texto = "";
    private int _cursor;

    public LineEdit() { FocusMode = FocusModeEnum.All; }

    public string Text
    {
        get => _texto;
        set { _texto = Recortar(value ?? ""); _cursor = Math.Min(_cursor, _texto.Length); QueueRedraw(); }
    }
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool Editable { get; set; } = true;
    public bool Secret { get; set; }
    public bool ClearButtonEnabled { get; set; }
    public HorizontalAlignment Alignment { get; set; }
    public int CaretColumn { get => _cursor; set => _cursor = Math.Clamp(value, 0, _texto.Length); }
    public void Clear() { _texto = ""; _cursor = 0; TextChanged?.Invoke(_texto); }

    private string Recortar(string s) => MaxLength > 0 && s.Length > MaxLength ? s[..MaxLength] : s;

    /// <summary>Escribe en el cursor como al teclear: respeta Editable y MaxLength y emite TextChanged.</summary>
    public void InsertTextAtCaret(string text)
    {
        if (!Editable) return;
        var nuevo = _texto.Insert(_cursor, text);
        if (MaxLength > 0 && nuevo.Length > MaxLength)
        {
            TextChangeRejected?.Invoke(nuevo[MaxLength..]);
            nuevo = nuevo[..MaxLength];
        }
        _cursor = Math.Min(nuevo.Length, _cursor + text.Length);
        if (nuevo == _texto) return;
        _texto = nuevo;
        QueueRedraw();
        TextChanged?.Invoke(_texto);
        ReanudarEsperas(SignalName.TextChanged, [_texto]);
    }
    public void DeleteCharAtCaret()
    {
        if (!Editable || _cursor >= _texto.Length) return;
        _texto = _texto.Remove(_cursor, 1);
        TextChanged?.Invoke(_texto);
    }

    internal override void EntradaPropia(InputEvent ev)
    {
        if (ev is not InputEventKey { Pressed: true } k || !HasFocus()) return;
        switch (k.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                TextSubmitted?.Invoke(_texto);
                ReanudarEsperas(SignalName.TextSubmitted, [_texto]);
                AcceptEvent();
                return;
            case Key.Backspace:
                if (Editable && _cursor > 0) { _texto = _texto.Remove(_cursor - 1, 1); _cursor--; TextChanged?.Invoke(_texto); }
                AcceptEvent();
                return;
            case Key.Delete: DeleteCharAtCaret(); AcceptEvent(); return;
            case Key.Left: _cursor = Math.Max(0, _cursor - 1); AcceptEvent(); return;
            case Key.Right: _cursor = Math.Min(_texto.Length, _cursor + 1); AcceptEvent(); return;
            case Key.Home: _cursor = 0; AcceptEvent(); return;
            case Key.End: _cursor = _texto.Length; AcceptEvent(); return;
        }
        if (k.Unicode >= 32 && !k.CtrlPressed && !k.AltPressed) { InsertTextAtCaret(char.ConvertFromUtf32((int)k.Unicode)); AcceptEvent(); }
    }

    internal override Vector2 MinimoNativo()
    {
        var f = GetThemeFont("font");
        return new Vector2(f.GetStringSize("M", fontSize: TamanoFuente).X * 4, f.GetHeight(TamanoFuente)) + MargenesEstilo("normal");
    }
    internal override string? TextoVolcado => _texto.Length > 0 ? (Secret ? new string('*', _texto.Length) : _texto) : $"({PlaceholderText})";
}

public partial class TextEdit : Control
{
    public event Action? TextChanged;
    private string _texto = "";
    public TextEdit() { FocusMode = FocusModeEnum.All; }
    public string Text { get => _texto; set { _texto = value ?? ""; QueueRedraw(); } }
    public string PlaceholderText { get; set; } = "";
    public bool Editable { get; set; } = true;
    public void Clear() { _texto = ""; TextChanged?.Invoke(); }
    /// <summary>
    /// The text is always appended at the end here, and both caretIndex and any caret position are
    /// ignored, unlike Godot, where TextEdit inserts at the caret.
    /// </summary>
    public void InsertTextAtCaret(string text, int caretIndex = -1) { if (!Editable) return; _texto += text; TextChanged?.Invoke(); }
    /// <summary>
    /// Editing in this stub works only at the end of the text: Backspace always removes the last
    /// character, whatever the caret position. Only Enter inserts a newline; keypad Enter is not
    /// handled, unlike Godot's caret-based editing.
    /// </summary>
    internal override void EntradaPropia(InputEvent ev)
    {
        if (ev is not InputEventKey { Pressed: true } k || !HasFocus() || !Editable) return;
        if (k.Keycode == Key.Enter) { InsertTextAtCaret("\n"); AcceptEvent(); }
        else if (k.Keycode == Key.Backspace && _texto.Length > 0) { _texto = _texto[..^1]; TextChanged?.Invoke(); AcceptEvent(); }
        else if (k.Unicode >= 32) { InsertTextAtCaret(char.ConvertFromUtf32((int)k.Unicode)); AcceptEvent(); }
    }
    internal override string? TextoVolcado => _texto;
}

public partial class ItemList : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
        public static readonly StringName ItemActivated = "item_activated";
        public static readonly StringName ItemClicked = "item_clicked";
    }
    public delegate void ItemSelectedEventHandler(long index);
    public delegate void ItemActivatedEventHandler(long index);
    public delegate void ItemClickedEventHandler(long index, Vector2 atPosition, long mouseButtonIndex);
    public delegate void EmptyClickedEventHandler(Vector2 atPosition, long mouseButtonIndex);
    public event ItemSelectedEventHandler? ItemSelected;
    public event ItemActivatedEventHandler? ItemActivated;
    public event ItemClickedEventHandler? ItemClicked;
    public event EmptyClickedEventHandler? EmptyClicked;

    private sealed class Elemento { public string Texto = ""; public bool Seleccionable = true; public bool Seleccionado; public bool Desactivado; public Variant Meta; public string Ayuda = ""; public Texture2D? Icono; }
    private readonly List<Elemento> _elementos = new();
    private int _actual = -1;
    private ulong _ultimoClic;
    private int _ultimoIndice = -1;
    private float _desplazamiento;

    public ItemList() { FocusMode = FocusModeEnum.All; ClipContents = true; }

    public SelectModeEnum SelectMode { get; set; }
    public bool AllowReselect { get; set; }
    public bool AllowRmbSelect { get; set; }
    public bool AutoHeight { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; } = TextServer.OverrunBehavior.TrimEllipsis;
    public int ItemCount
    {
        get => _elementos.Count;
        set { while (_elementos.Count > value) _elementos.RemoveAt(_elementos.Count - 1); while (_elementos.Count < value) _elementos.Add(new Elemento()); }
    }

    public int AddItem(string text, Texture2D? icon = null, bool selectable = true)
    {
        _elementos.Add(new Elemento { Texto = text, Seleccionable = selectable, Icono = icon });
        UpdateMinimumSize(); QueueRedraw();
        return _elementos.Count - 1;
    }
    public void Clear() { _elementos.Clear(); _actual = -1; QueueRedraw(); }
    private bool Valido(int idx) => idx >= 0 && idx < _elementos.Count;
    public string GetItemText(int idx) => Valido(idx) ? _elementos[idx].Texto : "";
    public void SetItemText(int idx, string text) { if (Valido(idx)) _elementos[idx].Texto = text; }
    public Variant GetItemMetadata(int idx) => Valido(idx) ? _elementos[idx].Meta : default;
    public void SetItemMetadata(int idx, Variant metadata) { if (Valido(idx)) _elementos[idx].Meta = metadata; }
    public void SetItemDisabled(int idx, bool disabled) { if (Valido(idx)) _elementos[idx].Desactivado = disabled; }
    public bool IsItemDisabled(int idx) => Valido(idx) && _elementos[idx].Desactivado;
    public void Select(int idx, bool single = true)
    {
        if (!Valido(idx)) return;
        if (single || SelectMode == SelectModeEnum.Single) foreach (var e in _elementos) e.Seleccionado = false;
        _elementos[idx].Seleccionado = true;
        _actual = idx;
        QueueRedraw();
    }
    public void DeselectAll() { foreach (var e in _elementos) e.Seleccionado = false; QueueRedraw(); }
    public int[] GetSelectedItems() => _elementos.Select((e, i) => (e, i)).Where(x => x.e.Seleccionado).Select(x => x.i).ToArray();
    public void EnsureCurrentIsVisible()
    {
        if (_actual < 0) return;
        float y = _actual * AltoFila;
        if (y < _desplazamiento) _desplazamiento = y;
        else if (y + AltoFila > _desplazamiento + Size.Y) _desplazamiento = y + AltoFila - Size.Y;
    }
    /// <summary>
    /// This stub returns a new, detached scrollbar on every call, unlike Godot, which returns the
    /// list's own internal scrollbar, so changes made to the result have no effect on the list.
    /// </summary>
    public VScrollBar GetVScrollBar() => new();

    private float AltoFila => GetThemeFont("font").GetHeight(TamanoFuente) + GetThemeConstant("v_separation");
    public int GetItemAtPosition(Vector2 position, bool exact = false)
    {
        int i = (int)MathF.Floor((position.Y - GetThemeStylebox("panel").GetMargin(Side.Top) + _desplazamiento) / AltoFila);
        return Valido(i) ? i : exact ? -1 : Math.Clamp(i, -1, _elementos.Count - 1);
    }

    internal override Vector2 MinimoNativo()
    {
        var m = MargenesEstilo("panel");
        if (AutoHeight) m.Y += _elementos.Count * AltoFila;
        return m;
    }

    private void Elegir(int i, bool activar)
    {
        if (!Valido(i) || !_elementos[i].Seleccionable || _elementos[i].Desactivado) return;
        bool ya = _elementos[i].Seleccionado;
        // In Multi mode a click adds the item to the selection and ignores Ctrl and Shift here. In
        // Godot, a plain click in Multi mode selects only that item, and the modifiers extend the
        // selection.
        Select(i, SelectMode == SelectModeEnum.Single);
        if (!ya || AllowReselect) { ItemSelected?.Invoke(i); ReanudarEsperas(SignalName.ItemSelected, [i]); }
        if (activar) { ItemActivated?.Invoke(i); ReanudarEsperas(SignalName.ItemActivated, [i]); }
    }

    internal override void EntradaPropia(InputEvent ev)
    {
        switch (ev)
        {
            case InputEventMouseButton { Pressed: true } mb when mb.ButtonIndex is MouseButton.Left or MouseButton.Right:
            {
                int i = GetItemAtPosition(mb.Position, true);
                if (i < 0) { EmptyClicked?.Invoke(mb.Position, (long)mb.ButtonIndex); AcceptEvent(); return; }
                if (mb.ButtonIndex == MouseButton.Right && !AllowRmbSelect) { ItemClicked?.Invoke(i, mb.Position, (long)mb.ButtonIndex); AcceptEvent(); return; }
                ulong ahora = Time.GetTicksMsec();
                bool doble = mb.DoubleClick || (i == _ultimoIndice && ahora - _ultimoClic < 400);
                _ultimoClic = ahora; _ultimoIndice = i;
                Elegir(i, doble);
                ItemClicked?.Invoke(i, mb.Position, (long)mb.ButtonIndex);
                AcceptEvent();
                break;
            }
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown }:
                _desplazamiento = Math.Min(Math.Max(0, _elementos.Count * AltoFila - Size.Y), _desplazamiento + AltoFila * 3); AcceptEvent(); break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp }:
                _desplazamiento = Math.Max(0, _desplazamiento - AltoFila * 3); AcceptEvent(); break;
            case InputEventKey { Pressed: true } k when HasFocus():
                if (k.Keycode == Key.Down && _actual + 1 < _elementos.Count) { Elegir(_actual + 1, false); AcceptEvent(); }
                else if (k.Keycode == Key.Up && _actual > 0) { Elegir(_actual - 1, false); AcceptEvent(); }
                else if (k.Keycode is Key.Enter or Key.KpEnter && Valido(_actual)) { ItemActivated?.Invoke(_actual); AcceptEvent(); }
                break;
        }
    }

    internal IEnumerable<string> TextosVolcado() => _elementos.Select((e, i) => (e.Seleccionado ? "* " : "  ") + e.Texto);
    internal override string? TextoVolcado => null;
}

public partial class Range : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
        public static readonly StringName Changed = "changed";
    }
    public delegate void ValueChangedEventHandler(double value);
    public event ValueChangedEventHandler? ValueChanged;
    public event Action? Changed;

    private double _valor, _min, _max = 100, _paso = 1, _pagina;

    public double MinValue { get => _min; set { _min = value; Ajustar(); Changed?.Invoke(); } }
    public double MaxValue { get => _max; set { _max = value; Ajustar(); Changed?.Invoke(); } }
    public double Step { get => _paso; set { _paso = value; Changed?.Invoke(); } }
    public double Page { get => _pagina; set { _pagina = value; Ajustar(); Changed?.Invoke(); } }
    public bool AllowGreater { get; set; }
    public bool AllowLesser { get; set; }
    public bool Rounded { get; set; }
    public double Ratio
    {
        get => _max == _min ? 1 : (_valor - _min) / (_max - _min);
        set => Value = _min + (_max - _min) * value;
    }
    public double Value
    {
        get => _valor;
        set
        {
            double v = Limitar(value);
            if (v == _valor) return;
            _valor = v;
            QueueRedraw();
            ValueChanged?.Invoke(_valor);
            _ValueChanged(_valor);
            ReanudarEsperas(SignalName.ValueChanged, [_valor]);
        }
    }
    public virtual void _ValueChanged(double newValue) { }
    public void SetValueNoSignal(double value) { _valor = Limitar(value); QueueRedraw(); }
    public double GetValue() => _valor;

    private double Limitar(double v)
    {
        if (_paso > 0) v = Math.Round((v - _min) / _paso) * _paso + _min;
        if (Rounded) v = Math.Round(v);
        if (!AllowGreater && v > _max - _pagina) v = _max - _pagina;
        if (!AllowLesser && v < _min) v = _min;
        return v;
    }
    private void Ajustar() { _valor = Limitar(_valor); }
    internal override string? TextoVolcado => _valor.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public partial class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
    public ProgressBar() { MouseFilter = MouseFilterEnum.Stop; }
    internal override Vector2 MinimoNativo() =>
        MargenesEstilo("background").Max(new Vector2(0, ShowPercentage ? GetThemeFont("font").GetHeight(TamanoFuente) : 0));
}

public partial class Slider : Range
{
    public delegate void DragEndedEventHandler(bool valueChanged);
    public event Action? DragStarted;
    public event DragEndedEventHandler? DragEnded;
    public bool Editable { get; set; } = true;
    public bool Scrollable { get; set; } = true;
    private bool _arrastrando;
    private double _alEmpezar;
    internal virtual bool EsVertical => false;
    public Slider() { FocusMode = FocusModeEnum.All; }

    internal override void EntradaPropia(InputEvent ev)
    {
        if (!Editable) return;
        double RatioEn(Vector2 p) => EsVertical ? 1 - Math.Clamp(p.Y / Math.Max(1, Size.Y), 0, 1) : Math.Clamp(p.X / Math.Max(1, Size.X), 0, 1);
        switch (ev)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb:
                if (mb.Pressed) { _arrastrando = true; _alEmpezar = Value; DragStarted?.Invoke(); Ratio = RatioEn(mb.Position); }
                else if (_arrastrando) { _arrastrando = false; DragEnded?.Invoke(_alEmpezar != Value); }
                AcceptEvent();
                break;
            case InputEventMouseMotion mm when _arrastrando:
                Ratio = RatioEn(mm.Position); AcceptEvent(); break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp } when Scrollable:
                Value += Step > 0 ? Step : (MaxValue - MinValue) / 16; AcceptEvent(); break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown } when Scrollable:
                Value -= Step > 0 ? Step : (MaxValue - MinValue) / 16; AcceptEvent(); break;
            case InputEventKey { Pressed: true } k when HasFocus():
                if (k.Keycode is Key.Right or Key.Up) { Value += Step > 0 ? Step : (MaxValue - MinValue) / 16; AcceptEvent(); }
                else if (k.Keycode is Key.Left or Key.Down) { Value -= Step > 0 ? Step : (MaxValue - MinValue) / 16; AcceptEvent(); }
                break;
        }
    }
    internal override Vector2 MinimoNativo() => EsVertical ? new Vector2(16, 0) : new Vector2(0, 16);
}

public partial class HSlider : Slider { }

public partial class ScrollBar : Range
{
    public ScrollBar() { Step = 0; }
}
public partial class VScrollBar : ScrollBar { }
public partial class HScrollBar : ScrollBar { }

public partial class SpinBox : Range
{
    private readonly LineEdit _campo = new();
    public SpinBox() { AddChild(_campo, false, InternalMode.Front); _campo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); _campo.TextSubmitted += t => { if (double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) Value = v; }; ValueChanged += v => _campo.Text = Formato(v); _campo.Text = Formato(Value); }
    public bool Editable { get => _campo.Editable; set => _campo.Editable = value; }
    /// <summary>
    /// Setting Prefix or Suffix does not rewrite the field here; the text is only reformatted on
    /// the next value change. Godot updates the shown text at once.
    /// </summary>
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; }
    private string Formato(double v) => (Prefix.Length > 0 ? Prefix + " " : "") + v.ToString(System.Globalization.CultureInfo.InvariantCulture) + (Suffix.Length > 0 ? " " + Suffix : "");
    internal override Vector2 MinimoNativo() => _campo.GetCombinedMinimumSize() + new Vector2(16, 0);
    /// <summary>
    /// Only the mouse wheel changes the value in this stub. Godot's SpinBox also steps on clicks on
    /// its up and down arrows and on the up and down keys.
    /// </summary>
    internal override void EntradaPropia(InputEvent ev)
    {
        if (ev is InputEventMouseButton { Pressed: true } mb && Editable)
        {
            if (mb.ButtonIndex == MouseButton.WheelUp) { Value += Step; AcceptEvent(); }
            else if (mb.ButtonIndex == MouseButton.WheelDown) { Value -= Step; AcceptEvent(); }
        }
    }
}

public partial class LineEdit
{
    internal void EmitirEnviado() => TextSubmitted?.Invoke(_texto);
}

public partial class Separator : Control
{
    public Separator() { MouseFilter = MouseFilterEnum.Ignore; }
}
public partial class HSeparator : Separator { internal override Vector2 MinimoNativo() => new(0, GetThemeConstant("separation")); }

public partial class Panel : Control
{
    public Panel() { MouseFilter = MouseFilterEnum.Stop; }
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}


public partial class TextureRect : Control
{
    private Texture2D? _textura;
    public TextureRect() { MouseFilter = MouseFilterEnum.Pass; }
    public Texture2D? Texture { get => _textura; set { _textura = value; UpdateMinimumSize(); QueueRedraw(); } }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
    internal override Vector2 MinimoNativo() => _textura == null || ExpandMode != ExpandModeEnum.KeepSize ? Vector2.Zero : _textura.GetSize();
}


