// Sustituto del motor Godot: eventos de entrada (teclado, ratón, táctil) de GodotSharp 4.4.1.
namespace Godot;

public partial class InputEvent : Resource
{
    public bool IsCanceled() => this is InputEventScreenTouch { Canceled: true } or InputEventMouseButton { Canceled: true };
}

public partial class InputEventFromWindow : InputEvent
{
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool AltPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
    public long Unicode { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool Canceled { get; set; }
    public bool DoubleClick { get; set; }
    public float Factor { get; set; } = 1f;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public partial class InputEventScreenTouch : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }
    public bool Canceled { get; set; }
}

public partial class InputEventScreenDrag : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Relative { get; set; }
}

