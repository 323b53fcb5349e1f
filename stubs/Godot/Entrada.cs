// Sustituto del motor Godot: eventos de entrada (teclado, ratón, táctil) de GodotSharp 4.4.1.
namespace Godot;

public partial class InputEvent : Resource
{
    public int Device { get; set; }
    public virtual bool IsPressed() => false;
    public bool IsReleased() => !IsPressed() && this is InputEventKey or InputEventMouseButton or InputEventScreenTouch;
    public virtual bool IsEcho() => false;
    public bool IsCanceled() => this is InputEventScreenTouch { Canceled: true } or InputEventMouseButton { Canceled: true };
    public bool IsAction(StringName action, bool exactMatch = false) => false;
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => false;
    public bool IsActionReleased(StringName action, bool exactMatch = false) => false;
    public bool IsActionType() => false;
    public virtual string AsText() => GetType().Name;
}

public partial class InputEventFromWindow : InputEvent
{
    public long WindowId { get; set; }
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool AltPressed { get; set; }
    public bool MetaPressed { get; set; }
    public bool CommandOrControlAutoremap { get; set; }
    public bool IsCommandOrControlPressed() => CtrlPressed || MetaPressed;
    public KeyModifierMask GetModifiersMask() =>
        (ShiftPressed ? KeyModifierMask.MaskShift : 0) | (CtrlPressed ? KeyModifierMask.MaskCtrl : 0) | (AltPressed ? KeyModifierMask.MaskAlt : 0) | (MetaPressed ? KeyModifierMask.MaskMeta : 0);
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
    public long Unicode { get; set; }
    public KeyLocation Location { get; set; }
    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;
    public override string AsText() => (ShiftPressed ? "Shift+" : "") + (CtrlPressed ? "Ctrl+" : "") + Keycode;
    public string AsTextKeycode() => Keycode.ToString();
    public Key GetKeycodeWithModifiers() => Keycode | (Key)(long)GetModifiersMask();
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
    public Vector2 GetPosition() => Position;
    public Vector2 GetGlobalPosition() => GlobalPosition;
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool Canceled { get; set; }
    public bool DoubleClick { get; set; }
    public float Factor { get; set; } = 1f;
    public bool IsDoubleClick() => DoubleClick;
    public override bool IsPressed() => Pressed;
    public override string AsText() => $"{ButtonIndex} {(Pressed ? "pressed" : "released")} {Position}";
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
    public Vector2 ScreenRelative { get; set; }
    public Vector2 Velocity { get; set; }
    public Vector2 ScreenVelocity { get; set; }
    public float Pressure { get; set; }
    public Vector2 Tilt { get; set; }
    public bool PenInverted { get; set; }
}

public partial class InputEventScreenTouch : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }
    public bool Canceled { get; set; }
    public bool DoubleTap { get; set; }
    public override bool IsPressed() => Pressed;
}

public partial class InputEventScreenDrag : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Relative { get; set; }
    public Vector2 ScreenRelative { get; set; }
    public Vector2 Velocity { get; set; }
    public Vector2 ScreenVelocity { get; set; }
    public float Pressure { get; set; }
    public Vector2 Tilt { get; set; }
    public bool PenInverted { get; set; }
}

public partial class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1f;
    public override bool IsPressed() => Pressed;
}
