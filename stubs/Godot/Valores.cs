// Sustituto del motor Godot: tipos de valor de GodotSharp 4.4.1 (Vector2, Vector2I, Rect2, Rect2I, Color, Colors, Mathf)
// con su comportamiento real (redondeo al par, Rect2.HasPoint semiabierto, colores hexadecimales).
using System.Globalization;

namespace Godot;

public static class Mathf
{
    public const float Tau = MathF.PI * 2f;
    public const float Pi = MathF.PI;
    public const float Epsilon = 1e-06f;
    public const float E = MathF.E;
    public const float NaN = float.NaN;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static double Exp(double s) => Math.Exp(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int FloorToInt(double s) => (int)Math.Floor(s);
    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = Epsilon * Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return Abs(a - b) < tolerance;
    }
    public static bool IsEqualApprox(double a, double b)
    {
        if (a == b) return true;
        double tolerance = Epsilon * Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return Abs(a - b) < tolerance;
    }
    public static bool IsEqualApprox(float a, float b, float tolerance) => a == b || Abs(a - b) < tolerance;
    public static bool IsEqualApprox(double a, double b, double tolerance) => a == b || Abs(a - b) < tolerance;
    public static bool IsZeroApprox(float s) => Abs(s) < Epsilon;
    public static bool IsZeroApprox(double s) => Abs(s) < Epsilon;
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
    public static double LinearToDb(double linear) => Math.Log(linear) * 8.685889638065037;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
    public static float Round(float s) => MathF.Round(s);
    public static double Round(double s) => Math.Round(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static int RoundToInt(double s) => (int)Math.Round(s);
    public static int Sign(int s) => s == 0 ? 0 : s < 0 ? -1 : 1;
    public static int Sign(float s) => s == 0 ? 0 : s < 0 ? -1 : 1;
    public static int Sign(double s) => s == 0 ? 0 : s < 0 ? -1 : 1;
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);

    public float this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set { if (index == 0) X = value; else if (index == 1) Y = value; else throw new ArgumentOutOfRangeException(nameof(index)); }
    }

    public readonly Vector2 Abs() => new(Math.Abs(X), Math.Abs(Y));
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
    public readonly Vector2 Clamp(float min, float max) => new(Mathf.Clamp(X, min, max), Mathf.Clamp(Y, min, max));
    public readonly float Cross(Vector2 with) => X * with.Y - Y * with.X;
    public readonly float DistanceSquaredTo(Vector2 to) => (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y);
    public readonly float DistanceTo(Vector2 to) => MathF.Sqrt(DistanceSquaredTo(to));
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
    public readonly bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);
    public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y);
    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
    public readonly Vector2 Max(Vector2 with) => new(Math.Max(X, with.X), Math.Max(Y, with.Y));
    public readonly Vector2 Max(float with) => new(Math.Max(X, with), Math.Max(Y, with));
    public readonly Vector2 Min(Vector2 with) => new(Math.Min(X, with.X), Math.Min(Y, with.Y));
    public readonly Vector2 Min(float with) => new(Math.Min(X, with), Math.Min(Y, with));
    public readonly Vector2 Normalized() { float l = LengthSquared(); if (l == 0) return Zero; l = MathF.Sqrt(l); return new(X / l, Y / l); }
    public readonly Vector2 Orthogonal() => new(Y, -X);
    public readonly Vector2 Rotated(float angle) { float s = MathF.Sin(angle), c = MathF.Cos(angle); return new(X * c - Y * s, X * s + Y * c); }
    public readonly Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));
    public readonly Vector2 Sign() => new(Mathf.Sign(X), Mathf.Sign(Y));
    public readonly Vector2 Snapped(Vector2 step) => new(step.X != 0 ? MathF.Floor(X / step.X + 0.5f) * step.X : X, step.Y != 0 ? MathF.Floor(Y / step.Y + 0.5f) * step.Y : Y);
    public readonly Vector2 Snapped(float step) => Snapped(new Vector2(step, step));

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static Vector2 operator %(Vector2 vec, float divisor) => new(vec.X % divisor, vec.Y % divisor);
    public static Vector2 operator %(Vector2 vec, Vector2 divisorv) => new(vec.X % divisorv.X, vec.Y % divisorv.Y);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
    public static bool operator <(Vector2 left, Vector2 right) => left.X == right.X ? left.Y < right.Y : left.X < right.X;
    public static bool operator >(Vector2 left, Vector2 right) => left.X == right.X ? left.Y > right.Y : left.X > right.X;
    public static bool operator <=(Vector2 left, Vector2 right) => left.X == right.X ? left.Y <= right.Y : left.X < right.X;
    public static bool operator >=(Vector2 left, Vector2 right) => left.X == right.X ? left.Y >= right.Y : left.X > right.X;

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
    public readonly string ToString(string? format) => $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static Vector2I Zero => new(0, 0);
    public static Vector2I One => new(1, 1);
    public static Vector2I Up => new(0, -1);
    public static Vector2I Down => new(0, 1);
    public static Vector2I Left => new(-1, 0);
    public static Vector2I Right => new(1, 0);

    public readonly Vector2I Abs() => new(Math.Abs(X), Math.Abs(Y));
    public readonly Vector2I Clamp(Vector2I min, Vector2I max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
    public readonly Vector2I Clamp(int min, int max) => new(Mathf.Clamp(X, min, max), Mathf.Clamp(Y, min, max));
    public readonly int DistanceSquaredTo(Vector2I to) => (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y);
    public readonly float DistanceTo(Vector2I to) => MathF.Sqrt(DistanceSquaredTo(to));
    public readonly Vector2I Max(Vector2I with) => new(Math.Max(X, with.X), Math.Max(Y, with.Y));
    public readonly Vector2I Min(Vector2I with) => new(Math.Min(X, with.X), Math.Min(Y, with.Y));

    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2I operator -(Vector2I vec) => new(-vec.X, -vec.Y);
    public static Vector2I operator *(Vector2I vec, int scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2I operator *(int scale, Vector2I vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2I operator *(Vector2I left, Vector2I right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2I operator /(Vector2I vec, Vector2I divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static Vector2I operator %(Vector2I vec, int divisor) => new(vec.X % divisor, vec.Y % divisor);
    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
    public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2 : IEquatable<Rect2>
{
    private Vector2 _position;
    private Vector2 _size;

    public Rect2(Vector2 position, Vector2 size) { _position = position; _size = size; }
    public Rect2(Vector2 position, float width, float height) : this(position, new Vector2(width, height)) { }
    public Rect2(float x, float y, Vector2 size) : this(new Vector2(x, y), size) { }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 Position { readonly get => _position; set => _position = value; }
    public Vector2 Size { readonly get => _size; set => _size = value; }
    public Vector2 End { readonly get => _position + _size; set => _size = value - _position; }
    public readonly float Area => _size.X * _size.Y;

    public readonly Rect2 Abs() => new(new Vector2(Math.Min(_position.X, End.X), Math.Min(_position.Y, End.Y)), _size.Abs());
    public readonly Vector2 GetCenter() => _position + _size * 0.5f;
    public readonly Rect2 Grow(float by) => new(_position.X - by, _position.Y - by, _size.X + by * 2, _size.Y + by * 2);
    public readonly bool HasArea() => _size.X > 0f && _size.Y > 0f;
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= _position.X && point.Y >= _position.Y && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;
    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
            return !(_position.X > b._position.X + b._size.X || _position.X + _size.X < b._position.X
                || _position.Y > b._position.Y + b._size.Y || _position.Y + _size.Y < b._position.Y);
        return !(_position.X >= b._position.X + b._size.X || _position.X + _size.X <= b._position.X
            || _position.Y >= b._position.Y + b._size.Y || _position.Y + _size.Y <= b._position.Y);
    }
    public readonly Rect2 Expand(Vector2 to)
    {
        var begin = _position.Min(to); var end = End.Max(to);
        return new Rect2(begin, end - begin);
    }
    public readonly Rect2 Intersection(Rect2 b)
    {
        if (!Intersects(b)) return new Rect2();
        var begin = _position.Max(b._position); var end = End.Min(b.End);
        return new Rect2(begin, end - begin);
    }
    public readonly bool IsEqualApprox(Rect2 other) => _position.IsEqualApprox(other._position) && _size.IsEqualApprox(other._size);

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);
    public readonly bool Equals(Rect2 other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"[P: {_position}, S: {_size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    private Vector2I _position;
    private Vector2I _size;

    public Rect2I(Vector2I position, Vector2I size) { _position = position; _size = size; }
    public Rect2I(Vector2I position, int width, int height) : this(position, new Vector2I(width, height)) { }
    public Rect2I(int x, int y, Vector2I size) : this(new Vector2I(x, y), size) { }
    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }

    public Vector2I Position { readonly get => _position; set => _position = value; }
    public Vector2I Size { readonly get => _size; set => _size = value; }
    public Vector2I End { readonly get => _position + _size; set => _size = value - _position; }
    public readonly int Area => _size.X * _size.Y;

    public readonly bool HasArea() => _size.X > 0 && _size.Y > 0;
    public readonly bool HasPoint(Vector2I point) =>
        point.X >= _position.X && point.Y >= _position.Y && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;
    public readonly Vector2I GetCenter() => _position + _size / 2;
    public readonly Rect2I Grow(int by) => new(_position.X - by, _position.Y - by, _size.X + by * 2, _size.Y + by * 2);
    public readonly bool Intersects(Rect2I b) =>
        !(_position.X >= b._position.X + b._size.X || _position.X + _size.X <= b._position.X
          || _position.Y >= b._position.Y + b._size.Y || _position.Y + _size.Y <= b._position.Y);

    public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
    public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);
    public static implicit operator Rect2(Rect2I value) => new(value._position, value._size);
    public static explicit operator Rect2I(Rect2 value) => new((Vector2I)value.Position, (Vector2I)value.Size);
    public readonly bool Equals(Rect2I other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object? obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"[P: {_position}, S: {_size}]";
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }
    public Color(uint rgba)
    {
        A = (rgba & 0xFF) / 255f; rgba >>= 8;
        B = (rgba & 0xFF) / 255f; rgba >>= 8;
        G = (rgba & 0xFF) / 255f; rgba >>= 8;
        R = (rgba & 0xFF) / 255f;
    }
    public Color(ulong rgba)
    {
        A = (rgba & 0xFFFF) / 65535f; rgba >>= 16;
        B = (rgba & 0xFFFF) / 65535f; rgba >>= 16;
        G = (rgba & 0xFFFF) / 65535f; rgba >>= 16;
        R = (rgba & 0xFFFF) / 65535f;
    }
    public Color(string code) { this = FromString(code); }
    public Color(string code, float alpha) { this = FromString(code); A = alpha; }

    /// <summary>
    /// This stub exposes only R8 and A8, while Godot's Color also has G8 and B8.
    /// </summary>
    public int R8 { readonly get => (int)MathF.Round(R * 255f); set => R = value / 255f; }
    public int A8 { readonly get => (int)MathF.Round(A * 255f); set => A = value / 255f; }
    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public readonly Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);
    public readonly Color Lerp(Color to, float weight) => new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));
    public readonly bool IsEqualApprox(Color other) => Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G) && Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);

    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (!TryFromHtml(rgba, out var c)) throw new ArgumentOutOfRangeException(nameof(rgba), $"Color HTML no válido: {rgba.ToString()}");
        return c;
    }

    private static bool TryFromHtml(ReadOnlySpan<char> rgba, out Color c)
    {
        c = default;
        if (rgba.Length > 0 && rgba[0] == '#') rgba = rgba[1..];
        bool corto = rgba.Length is 3 or 4;
        if (rgba.Length is not (3 or 4 or 6 or 8)) return false;
        foreach (var ch in rgba) if (!Uri.IsHexDigit(ch)) return false;
        float Canal(ReadOnlySpan<char> s, int i) => corto
            ? Convert.ToInt32(new string(s[i], 2), 16) / 255f
            : Convert.ToInt32(s.Slice(i * 2, 2).ToString(), 16) / 255f;
        int n = corto ? rgba.Length : rgba.Length / 2;
        c = new Color(Canal(rgba, 0), Canal(rgba, 1), Canal(rgba, 2), n == 4 ? Canal(rgba, 3) : 1f);
        return true;
    }

    private static Color FromString(string code)
    {
        if (TryFromHtml(code, out var c)) return c;
        // Only spaces and underscores are stripped before the name lookup here, unlike Godot,
        // which also strips hyphens, apostrophes and dots, so a name such as "dark-gray" throws in
        // this stub but resolves in Godot.
        var nombre = code.Replace(" ", "").Replace("_", "");
        // Names are looked up case-insensitively among the public static properties of Colors, so
        // only the few colors defined below are found, whereas Godot's own table covers its whole
        // set of named colors.
        var p = typeof(Colors).GetProperty(nombre, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
        if (p != null) return (Color)p.GetValue(null)!;
        throw new ArgumentOutOfRangeException(nameof(code), $"Color no válido: {code}");
    }

    public static Color operator +(Color left, Color right) => new(left.R + right.R, left.G + right.G, left.B + right.B, left.A + right.A);
    public static Color operator -(Color left, Color right) => new(left.R - right.R, left.G - right.G, left.B - right.B, left.A - right.A);
    public static Color operator -(Color color) => new(1f - color.R, 1f - color.G, 1f - color.B, 1f - color.A);
    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator *(float scale, Color color) => color * scale;
    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
    public static Color operator /(Color color, float scale) => new(color.R / scale, color.G / scale, color.B / scale, color.A / scale);
    public static Color operator /(Color left, Color right) => new(left.R / right.R, left.G / right.G, left.B / right.B, left.A / right.A);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => FormattableString.Invariant($"({R}, {G}, {B}, {A})");
}

/// <summary>Colores con nombre (solo los que usa el cliente y los básicos).</summary>
public static class Colors
{
    public static Color Black => new(0f, 0f, 0f);
    public static Color White => new(1f, 1f, 1f);
    public static Color Transparent => new(1f, 1f, 1f, 0f);
    public static Color Red => new(1f, 0f, 0f);
    public static Color Green => new(0f, 1f, 0f);
    public static Color Blue => new(0f, 0f, 1f);
    public static Color Yellow => new(1f, 1f, 0f);
    public static Color Gray => new(0.745098f, 0.745098f, 0.745098f);
    public static Color DarkGray => new(0.662745f, 0.662745f, 0.662745f);
    public static Color Orange => new(1f, 0.647059f, 0f);
    public static Color Cyan => new(0f, 1f, 1f);
    public static Color Magenta => new(1f, 0f, 1f);
}
