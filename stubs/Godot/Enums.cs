// Sustituto del motor Godot: enumeraciones de GodotSharp 4.4.1 que usa el cliente, con los mismos nombres y números.

namespace Godot;

public enum Error : long { Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5, OutOfMemory = 6, FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10, FileAlreadyInUse = 11, FileCantOpen = 12, FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15, FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18, CantOpen = 19, CantCreate = 20, QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24, CantConnect = 25, CantResolve = 26, ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30, InvalidParameter = 31, AlreadyExists = 32, DoesNotExist = 33, DatabaseCantRead = 34, DatabaseCantWrite = 35, CompilationFailed = 36, MethodNotFound = 37, LinkFailed = 38, ScriptFailed = 39, CyclicLink = 40, InvalidDeclaration = 41, DuplicateSymbol = 42, ParseError = 43, Busy = 44, Skip = 45, Help = 46, Bug = 47, PrinterOnFire = 48 }
public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }
public enum VerticalAlignment : long { Top = 0, Center = 1, Bottom = 2, Fill = 3 }
public enum Key : long { None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310, Insert = 4194311, Delete = 4194312, Pause = 4194313, Print = 4194314, Sysreq = 4194315, Clear = 4194316, Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328, Capslock = 4194329, Numlock = 4194330, Scrolllock = 4194331, F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337, F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343, F13 = 4194344, F14 = 4194345, F15 = 4194346, F16 = 4194347, F17 = 4194348, F18 = 4194349, F19 = 4194350, F20 = 4194351, F21 = 4194352, F22 = 4194353, F23 = 4194354, F24 = 4194355, F25 = 4194356, F26 = 4194357, F27 = 4194358, F28 = 4194359, F29 = 4194360, F30 = 4194361, F31 = 4194362, F32 = 4194363, F33 = 4194364, F34 = 4194365, F35 = 4194366, KpMultiply = 4194433, KpDivide = 4194434, KpSubtract = 4194435, KpPeriod = 4194436, KpAdd = 4194437, Kp0 = 4194438, Kp1 = 4194439, Kp2 = 4194440, Kp3 = 4194441, Kp4 = 4194442, Kp5 = 4194443, Kp6 = 4194444, Kp7 = 4194445, Kp8 = 4194446, Kp9 = 4194447, Menu = 4194370, Hyper = 4194371, Help = 4194373, Back = 4194376, Forward = 4194377, Stop = 4194378, Refresh = 4194379, Volumedown = 4194380, Volumemute = 4194381, Volumeup = 4194382, Mediaplay = 4194388, Mediastop = 4194389, Mediaprevious = 4194390, Medianext = 4194391, Mediarecord = 4194392, Homepage = 4194393, Favorites = 4194394, Search = 4194395, Standby = 4194396, Openurl = 4194397, Launchmail = 4194398, Launchmedia = 4194399, Launch0 = 4194400, Launch1 = 4194401, Launch2 = 4194402, Launch3 = 4194403, Launch4 = 4194404, Launch5 = 4194405, Launch6 = 4194406, Launch7 = 4194407, Launch8 = 4194408, Launch9 = 4194409, Launcha = 4194410, Launchb = 4194411, Launchc = 4194412, Launchd = 4194413, Launche = 4194414, Launchf = 4194415, Globe = 4194416, Keyboard = 4194417, JisEisu = 4194418, JisKana = 4194419, Unknown = 8388607, Space = 32, Exclam = 33, Quotedbl = 34, Numbersign = 35, Dollar = 36, Percent = 37, Ampersand = 38, Apostrophe = 39, Parenleft = 40, Parenright = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57, Colon = 58, Semicolon = 59, Less = 60, Equal = 61, Greater = 62, Question = 63, At = 64, A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90, Bracketleft = 91, Backslash = 92, Bracketright = 93, Asciicircum = 94, Underscore = 95, Quoteleft = 96, Braceleft = 123, Bar = 124, Braceright = 125, Asciitilde = 126, Yen = 165, Section = 167 }
public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7, Xbutton1 = 8, Xbutton2 = 9 }
[Flags] public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4, MbXbutton1 = 128, MbXbutton2 = 256 }
public enum Side : long { Left = 0, Top = 1, Right = 2, Bottom = 3 }
public partial class AudioStreamPlayer
{
}
public partial class AudioStreamWav
{
    public enum LoopModeEnum : long { Disabled = 0, Forward = 1, Pingpong = 2, Backward = 3 }
    public enum FormatEnum : long { Format8Bits = 0, Format16Bits = 1, ImaAdpcm = 2, Qoa = 3 }
}
public partial class BaseButton
{
    public enum ActionModeEnum : long { Press = 0, Release = 1 }
}
public partial class CanvasItem
{
    public enum TextureFilterEnum : long { ParentNode = 0, Nearest = 1, Linear = 2, NearestWithMipmaps = 3, LinearWithMipmaps = 4, NearestWithMipmapsAnisotropic = 5, LinearWithMipmapsAnisotropic = 6, Max = 7 }
}
public partial class Control
{
    public enum CursorShape : long { Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8, Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14, Hsplit = 15, Help = 16 }
    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }
    public enum LayoutPreset : long { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6, CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15 }
    public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }
    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    [Flags] public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum GrowDirection : long { Begin = 0, End = 1, Both = 2 }
}
public static partial class DisplayServer
{
}
public partial class FileAccess
{
    public enum ModeFlags : long { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }
}
public partial class GradientTexture2D
{
    public enum FillEnum : long { Linear = 0, Radial = 1, Square = 2 }
    public enum RepeatEnum : long { None = 0, Repeat = 1, Mirror = 2 }
}
public partial class Image
{
    public enum Format : long { L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5, Rgba4444 = 6, Rgb565 = 7, Rf = 8, Rgf = 9, Rgbf = 10, Rgbaf = 11, Rh = 12, Rgh = 13, Rgbh = 14, Rgbah = 15, Rgbe9995 = 16, Dxt1 = 17, Dxt3 = 18, Dxt5 = 19, RgtcR = 20, RgtcRg = 21, BptcRgba = 22, BptcRgbf = 23, BptcRgbfu = 24, Etc = 25, Etc2R11 = 26, Etc2R11S = 27, Etc2Rg11 = 28, Etc2Rg11S = 29, Etc2Rgb8 = 30, Etc2Rgba8 = 31, Etc2Rgb8A1 = 32, Etc2RaAsRg = 33, Dxt5RaAsRg = 34, Astc4X4 = 35, Astc4X4Hdr = 36, Astc8X8 = 37, Astc8X8Hdr = 38, Max = 39 }
    public enum Interpolation : long { Nearest = 0, Bilinear = 1, Cubic = 2, Trilinear = 3, Lanczos = 4 }
}
public partial class ItemList
{
    public enum SelectModeEnum : long { Single = 0, Multi = 1, Toggle = 2 }
}
public partial class Light2D
{
    public enum BlendModeEnum : long { Add = 0, Sub = 1, Mix = 2 }
}
public partial class Node
{
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }
}
public static partial class ResourceLoader
{
    public enum CacheMode : long { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }
}
public partial class ScrollContainer
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }
}
public partial class SubViewport
{
    public enum ClearMode : long { Always = 0, Never = 1, Once = 2 }
    public enum UpdateMode : long { Disabled = 0, Once = 1, WhenVisible = 2, WhenParentVisible = 3, Always = 4 }
}
public partial class TextServer
{
    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, ConstrainEllipsis = 16, SkipLastLine = 32, SkipLastLineWithVisibleChars = 64, DoNotSkipSingleLine = 128 }
    public enum OverrunBehavior : long { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }
    public enum Direction : long { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }
    public enum Orientation : long { Horizontal = 0, Vertical = 1 }
    [Flags] public enum LineBreakFlag : long { None = 0, Mandatory = 1, WordBound = 2, GraphemeBound = 4, Adaptive = 8, TrimEdgeSpaces = 16, TrimIndent = 32 }
    public enum Hinting : long { None = 0, Light = 1, Normal = 2 }
}
public partial class TextureButton
{
    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }
}
public partial class TextureRect
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }
}
public partial struct Variant
{
    public enum Type : long { Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Rect2 = 7, Rect2I = 8, Vector3 = 9, Vector3I = 10, Transform2D = 11, Vector4 = 12, Vector4I = 13, Plane = 14, Quaternion = 15, Aabb = 16, Basis = 17, Transform3D = 18, Projection = 19, Color = 20, StringName = 21, NodePath = 22, Rid = 23, Object = 24, Callable = 25, Signal = 26, Dictionary = 27, Array = 28, PackedByteArray = 29, PackedInt32Array = 30, PackedInt64Array = 31, PackedFloat32Array = 32, PackedFloat64Array = 33, PackedStringArray = 34, PackedVector2Array = 35, PackedVector3Array = 36, PackedColorArray = 37, PackedVector4Array = 38, Max = 39 }
}
public partial class Viewport
{
    public enum DefaultCanvasItemTextureFilter : long { Nearest = 0, Linear = 1, LinearWithMipmaps = 2, NearestWithMipmaps = 3, Max = 4 }
    public enum Msaa : long { Disabled = 0, Msaa2X = 1, Msaa4X = 2, Msaa8X = 3, Max = 4 }
    public enum ScreenSpaceAAEnum : long { Disabled = 0, Fxaa = 1, Max = 2 }
}
public partial class WebSocketPeer
{
    public enum State : long { Connecting = 0, Open = 1, Closing = 2, Closed = 3 }
    public enum WriteMode : long { Text = 0, Binary = 1 }
}
public partial class Window
{
    public enum ModeEnum : long { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }
}
