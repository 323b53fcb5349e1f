// Sustituto del motor Godot: recursos (Image con sus operaciones de píxeles y PNG, texturas, fuentes con medidas
// aproximadas, estilos, Theme/ThemeDB, gradientes, TileSet y TileMapLayer, luces). Sin GPU: las texturas guardan la imagen.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using StbImageSharp;

namespace Godot;

public partial class Image : Resource
{

    private int _ancho, _alto;
    private Format _formato = Format.Rgba8;
    private byte[] _datos = [];
    private bool _mipmaps;

    public Image() { }

    /// <summary>
    /// Only six 8-bit formats are handled here. Any other format, including the float and
    /// compressed ones that Godot accepts, throws NotSupportedException from every method that
    /// sizes or reads pixels.
    /// </summary>
    private static int Bytes(Format f) => f switch
    {
        Format.L8 or Format.R8 => 1,
        Format.La8 or Format.Rg8 => 2,
        Format.Rgb8 => 3,
        Format.Rgba8 => 4,
        _ => throw new NotSupportedException($"Formato de imagen no admitido por el sustituto: {f}"),
    };

    public int GetWidth() => _ancho;
    public int GetHeight() => _alto;
    public Vector2I GetSize() => new(_ancho, _alto);
    public Format GetFormat() => _formato;
    public bool IsEmpty() => _ancho == 0 || _alto == 0;
    public bool IsCompressed() => false;
    public Error Decompress() => Error.Ok;
    public bool HasMipmaps() => _mipmaps;
    /// <summary>
    /// Only sets the flag. Unlike Godot, no smaller levels are computed, so GetData never includes
    /// mipmap bytes.
    /// </summary>
    public Error GenerateMipmaps(bool renormalize = false) { _mipmaps = true; return Error.Ok; }
    public byte[] GetData() => (byte[])_datos.Clone();

    public static Image Create(int width, int height, bool useMipmaps, Format format) => CreateEmpty(width, height, useMipmaps, format);
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var i = new Image();
        i.SetData(width, height, useMipmaps, format, new byte[width * height * Bytes(format)]);
        return i;
    }
    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var i = new Image();
        i.SetData(width, height, useMipmaps, format, data);
        return i;
    }
    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, ReadOnlySpan<byte> data) => CreateFromData(width, height, useMipmaps, format, data.ToArray());
    public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        // A short buffer throws ArgumentException, where Godot reports an error instead. A longer
        // one is cut to width × height × bytes per pixel rather than rejected.
        if (data.Length < width * height * Bytes(format)) throw new ArgumentException("Datos de imagen demasiado cortos.");
        _ancho = width; _alto = height; _formato = format; _mipmaps = useMipmaps;
        _datos = data[..(width * height * Bytes(format))];
    }
    public void SetData(int width, int height, bool useMipmaps, Format format, ReadOnlySpan<byte> data) => SetData(width, height, useMipmaps, format, data.ToArray());

    public Color GetPixel(int x, int y)
    {
        // There is no bounds check, here or in SetPixel, unlike Godot, which reports an index out
        // of range. An x past the width reads from the next row, and a pixel outside the buffer
        // throws IndexOutOfRangeException.
        int b = Bytes(_formato), o = (y * _ancho + x) * b;
        return _formato switch
        {
            Format.L8 => new Color(_datos[o] / 255f, _datos[o] / 255f, _datos[o] / 255f),
            Format.R8 => new Color(_datos[o] / 255f, 0, 0),
            Format.La8 => new Color(_datos[o] / 255f, _datos[o] / 255f, _datos[o] / 255f, _datos[o + 1] / 255f),
            Format.Rg8 => new Color(_datos[o] / 255f, _datos[o + 1] / 255f, 0),
            Format.Rgb8 => new Color(_datos[o] / 255f, _datos[o + 1] / 255f, _datos[o + 2] / 255f),
            _ => new Color(_datos[o] / 255f, _datos[o + 1] / 255f, _datos[o + 2] / 255f, _datos[o + 3] / 255f),
        };
    }
    private static byte B(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
    public void SetPixel(int x, int y, Color color)
    {
        int b = Bytes(_formato), o = (y * _ancho + x) * b;
        switch (_formato)
        {
            case Format.L8: _datos[o] = B(color.Luminance); break;
            case Format.R8: _datos[o] = B(color.R); break;
            case Format.La8: _datos[o] = B(color.Luminance); _datos[o + 1] = B(color.A); break;
            case Format.Rg8: _datos[o] = B(color.R); _datos[o + 1] = B(color.G); break;
            case Format.Rgb8: _datos[o] = B(color.R); _datos[o + 1] = B(color.G); _datos[o + 2] = B(color.B); break;
            default: _datos[o] = B(color.R); _datos[o + 1] = B(color.G); _datos[o + 2] = B(color.B); _datos[o + 3] = B(color.A); break;
        }
    }

    public void Fill(Color color) { for (int y = 0; y < _alto; y++) for (int x = 0; x < _ancho; x++) SetPixel(x, y, color); }

    public void Convert(Format format)
    {
        if (format == _formato) return;
        var otra = CreateEmpty(_ancho, _alto, _mipmaps, format);
        for (int y = 0; y < _alto; y++) for (int x = 0; x < _ancho; x++) otra.SetPixel(x, y, GetPixel(x, y));
        _formato = format; _datos = otra._datos;
    }

    private bool TieneAlfa => _formato is Format.La8 or Format.Rgba8;

    public Rect2I GetUsedRect()
    {
        if (!TieneAlfa) return new Rect2I(0, 0, _ancho, _alto);
        int minX = _ancho, minY = _alto, maxX = -1, maxY = -1;
        for (int y = 0; y < _alto; y++)
            for (int x = 0; x < _ancho; x++)
                if (GetPixel(x, y).A > 0)
                {
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                }
        return maxX < 0 ? new Rect2I(0, 0, 0, 0) : new Rect2I(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    public bool IsInvisible()
    {
        if (!TieneAlfa) return false;
        for (int y = 0; y < _alto; y++) for (int x = 0; x < _ancho; x++) if (GetPixel(x, y).A > 0) return false;
        return true;
    }

    public void PremultiplyAlpha()
    {
        if (!TieneAlfa) return;
        for (int y = 0; y < _alto; y++)
            for (int x = 0; x < _ancho; x++)
            {
                var c = GetPixel(x, y);
                SetPixel(x, y, new Color(c.R * c.A, c.G * c.A, c.B * c.A, c.A));
            }
    }

    public Image GetRegion(Rect2I region)
    {
        var r = CreateEmpty(region.Size.X, region.Size.Y, false, _formato);
        r.BlitRect(this, region, Vector2I.Zero);
        return r;
    }

    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        if (src._formato != _formato) { GD.PushError("BlitRect: los formatos no coinciden."); return; }
        int b = Bytes(_formato);
        for (int y = 0; y < srcRect.Size.Y; y++)
        {
            int sy = srcRect.Position.Y + y, dy = dst.Y + y;
            if (sy < 0 || sy >= src._alto || dy < 0 || dy >= _alto) continue;
            for (int x = 0; x < srcRect.Size.X; x++)
            {
                int sx = srcRect.Position.X + x, dx = dst.X + x;
                if (sx < 0 || sx >= src._ancho || dx < 0 || dx >= _ancho) continue;
                Buffer.BlockCopy(src._datos, (sy * src._ancho + sx) * b, _datos, (dy * _ancho + dx) * b, b);
            }
        }
    }


    /// <summary>Cambia de tamaño: vecino más cercano, bilineal o Lanczos (a = 3) por separado en cada eje.</summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        // A zero or negative size returns silently, without the error Godot reports.
        if (width <= 0 || height <= 0) return;
        int n = Bytes(_formato);
        var src = new float[_ancho * _alto * 4];
        for (int y = 0; y < _alto; y++) for (int x = 0; x < _ancho; x++)
        {
            var c = GetPixel(x, y); int o = (y * _ancho + x) * 4;
            src[o] = c.R * c.A; src[o + 1] = c.G * c.A; src[o + 2] = c.B * c.A; src[o + 3] = c.A;
        }
        Func<float, float> nucleo; float radio;
        switch (interpolation)
        {
            case Interpolation.Nearest: nucleo = _ => 1; radio = 0; break;
            // Cubic uses the same Lanczos kernel here, while Godot has a separate bicubic filter.
            // Any other mode, including trilinear, falls back to the bilinear tent below.
            case Interpolation.Lanczos or Interpolation.Cubic:
                radio = 3; nucleo = t => t == 0 ? 1 : Math.Abs(t) >= 3 ? 0 : 3 * MathF.Sin(MathF.PI * t) * MathF.Sin(MathF.PI * t / 3) / (MathF.PI * MathF.PI * t * t); break;
            default: radio = 1; nucleo = t => Math.Max(0, 1 - Math.Abs(t)); break;
        }
        var medio = Remuestrear(src, _ancho, _alto, width, true, nucleo, radio);
        var fin = Remuestrear(medio, width, _alto, height, false, nucleo, radio);
        var otra = CreateEmpty(width, height, false, _formato);
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            int o = (y * width + x) * 4; float a = Math.Clamp(fin[o + 3], 0, 1);
            otra.SetPixel(x, y, a <= 0 ? new Color(0, 0, 0, 0) : new Color(fin[o] / a, fin[o + 1] / a, fin[o + 2] / a, a));
        }
        _ancho = width; _alto = height; _datos = otra._datos;
        _ = n;
    }

    private static float[] Remuestrear(float[] src, int w, int h, int nuevo, bool horizontal, Func<float, float> nucleo, float radio)
    {
        int origen = horizontal ? w : h;
        int nw = horizontal ? nuevo : w, nh = horizontal ? h : nuevo;
        var dst = new float[nw * nh * 4];
        float escala = (float)origen / nuevo;
        float soporte = radio * Math.Max(1, escala);
        for (int i = 0; i < nuevo; i++)
        {
            float centro = (i + 0.5f) * escala - 0.5f;
            var pesos = new List<(int, float)>();
            if (radio == 0) pesos.Add((Math.Clamp((int)MathF.Floor((i + 0.5f) * escala), 0, origen - 1), 1));
            else
                for (int j = (int)MathF.Floor(centro - soporte); j <= (int)MathF.Ceiling(centro + soporte); j++)
                {
                    float p = nucleo((j - centro) / Math.Max(1, escala));
                    if (p != 0) pesos.Add((Math.Clamp(j, 0, origen - 1), p));
                }
            float suma = pesos.Sum(p => p.Item2);
            int otros = horizontal ? h : w;
            for (int k = 0; k < otros; k++)
                for (int c = 0; c < 4; c++)
                {
                    float v = 0;
                    foreach (var (j, p) in pesos) v += src[((horizontal ? k * w + j : j * w + k) * 4) + c] * p;
                    dst[((horizontal ? k * nw + i : i * nw + k) * 4) + c] = v / suma;
                }
        }
        return dst;
    }

    public Error LoadPngFromBuffer(byte[] buffer)
    {
        try
        {
            // StbImageSharp decodes every format it knows, so JPEG or BMP bytes also load here,
            // where Godot's PNG loader rejects them. Load goes through this same path whatever the
            // file extension.
            var r = ImageResult.FromMemory(buffer, StbImageSharp.ColorComponents.Default);
            var f = r.Comp switch { StbImageSharp.ColorComponents.Grey => Format.L8, StbImageSharp.ColorComponents.GreyAlpha => Format.La8, StbImageSharp.ColorComponents.RedGreenBlue => Format.Rgb8, _ => Format.Rgba8 };
            SetData(r.Width, r.Height, false, f, r.Data);
            return Error.Ok;
        }
        catch (Exception e) { GD.PushError($"No se pudo leer la imagen: {e.Message}"); return Error.FileCorrupt; }
    }
    public Error LoadPngFromBuffer(ReadOnlySpan<byte> buffer) => LoadPngFromBuffer(buffer.ToArray());

    public Error Load(string path)
    {
        var real = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(real)) return Error.FileNotFound;
        return LoadPngFromBuffer(File.ReadAllBytes(real));
    }

    public byte[] SavePngToBuffer()
    {
        var copia = (Image)MemberwiseClone();
        copia._datos = (byte[])_datos.Clone();
        copia.Convert(Format.Rgba8);
        // PNG RGBA de 8 bits sin filtro, con zlib rápido: el motor guarda las capturas a ritmo de fotograma.
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var cabecera = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(cabecera, _ancho);
        BinaryPrimitives.WriteInt32BigEndian(cabecera.AsSpan(4), _alto);
        cabecera[8] = 8; cabecera[9] = 6;
        TrozoPng(png, "IHDR", cabecera);
        using (var datos = new MemoryStream())
        {
            using (var z = new ZLibStream(datos, CompressionLevel.Fastest, true))
                for (int y = 0; y < _alto; y++) { z.WriteByte(0); z.Write(copia._datos, y * _ancho * 4, _ancho * 4); }
            TrozoPng(png, "IDAT", datos.ToArray());
        }
        TrozoPng(png, "IEND", []);
        return png.ToArray();
    }

    private static readonly uint[] TablaCrc = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static void TrozoPng(Stream png, string tipo, byte[] datos)
    {
        var cuerpo = new byte[4 + datos.Length];
        Encoding.ASCII.GetBytes(tipo, cuerpo);
        datos.CopyTo(cuerpo, 4);
        Span<byte> numero = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(numero, datos.Length);
        png.Write(numero);
        png.Write(cuerpo);
        uint crc = 0xFFFFFFFF;
        foreach (var b in cuerpo) crc = TablaCrc[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(numero, ~crc);
        png.Write(numero);
    }
    public Error SavePng(string path)
    {
        try
        {
            var real = ProjectSettings.GlobalizePath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(real))!);
            File.WriteAllBytes(real, SavePngToBuffer());
            return Error.Ok;
        }
        catch (Exception e) { GD.PushError($"No se pudo guardar {path}: {e.Message}"); return Error.CantCreate; }
    }
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    public virtual int _GetWidth() => 0;
    public virtual int _GetHeight() => 0;
    public virtual int GetWidth() => _GetWidth();
    public virtual int GetHeight() => _GetHeight();
    public Vector2 GetSize() => new(GetWidth(), GetHeight());
    public virtual Image GetImage() => null!;
}

public partial class ImageTexture : Texture2D
{
    private Image? _imagen;
    private Vector2I? _tamano;
    public ImageTexture() { }
    public static ImageTexture CreateFromImage(Image image)
    {
        var t = new ImageTexture();
        t.SetImage(image);
        return t;
    }
    public void SetImage(Image image) { _imagen = Copia(image); _tamano = null; }
    /// <summary>
    /// There is no check that the new image matches the old size and format, which Godot requires
    /// for Update.
    /// </summary>
    public void Update(Image image) => _imagen = Copia(image);
    public Image.Format GetFormat() => _imagen?.GetFormat() ?? Image.Format.Rgba8;
    private static Image Copia(Image i) => Image.CreateFromData(i.GetWidth(), i.GetHeight(), i.HasMipmaps(), i.GetFormat(), i.GetData());
    public override int GetWidth() => _tamano?.X ?? _imagen?.GetWidth() ?? 0;
    public override int GetHeight() => _tamano?.Y ?? _imagen?.GetHeight() ?? 0;
    public override Image GetImage() => _imagen == null ? null! : Copia(_imagen);
}


public partial class AtlasTexture : Texture2D
{
    public Texture2D? Atlas { get; set; }
    public Rect2 Region { get; set; }
    public Rect2 Margin { get; set; }
    public bool FilterClip { get; set; }
    public override int GetWidth() => (int)(Region.Size.X + Margin.Size.X);
    public override int GetHeight() => (int)(Region.Size.Y + Margin.Size.Y);
    public override Image GetImage() => Atlas?.GetImage()?.GetRegion((Rect2I)Region)!;
}

public partial class CanvasTexture : Texture2D
{
    public Texture2D? DiffuseTexture { get; set; }
    public CanvasItem.TextureFilterEnum TextureFilter { get; set; }
    public override int GetWidth() => DiffuseTexture?.GetWidth() ?? 1;
    public override int GetHeight() => DiffuseTexture?.GetHeight() ?? 1;
    public override Image GetImage() => DiffuseTexture?.GetImage()!;
}

public partial class Gradient : Resource
{
    private readonly List<(float offset, Color color)> _puntos = new() { (0f, Godot.Colors.Black), (1f, Godot.Colors.White) };
    public Color[] Colors { get => _puntos.Select(p => p.color).ToArray(); set { for (int i = 0; i < value.Length; i++) { if (i < _puntos.Count) _puntos[i] = (_puntos[i].offset, value[i]); else _puntos.Add((1f, value[i])); } } }
    public void AddPoint(float offset, Color color) { _puntos.Add((offset, color)); Ordenar(); }
    public void SetColor(int point, Color color) => _puntos[point] = (_puntos[point].offset, color);
    public void SetOffset(int point, float offset) { _puntos[point] = (offset, _puntos[point].color); Ordenar(); }
    private void Ordenar() { var o = _puntos.OrderBy(p => p.offset).ToList(); _puntos.Clear(); _puntos.AddRange(o); }
    public Color Sample(float offset)
    {
        if (_puntos.Count == 0) return new Color(0, 0, 0, 1);
        if (offset <= _puntos[0].offset) return _puntos[0].color;
        for (int i = 1; i < _puntos.Count; i++)
            if (offset <= _puntos[i].offset)
            {
                var (o0, c0) = _puntos[i - 1]; var (o1, c1) = _puntos[i];
                return c0.Lerp(c1, o1 == o0 ? 0 : (offset - o0) / (o1 - o0));
            }
        return _puntos[^1].color;
    }
}

public partial class GradientTexture2D : Texture2D
{
    public Gradient? Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    /// <summary>
    /// Repeat is stored but never read: t is clamped to 0–1 when sampling, so no repeated or
    /// mirrored pattern is drawn as Godot does.
    /// </summary>
    public RepeatEnum Repeat { get; set; }
    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
    public override Image GetImage()
    {
        var img = Image.CreateEmpty(Width, Height, false, Image.Format.Rgba8);
        var g = Gradient ?? new Gradient();
        var eje = FillTo - FillFrom;
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                var p = new Vector2((x + 0.5f) / Width, (y + 0.5f) / Height);
                float t = Fill switch
                {
                    FillEnum.Radial => eje.Length() == 0 ? 0 : (p - FillFrom).Length() / eje.Length(),
                    FillEnum.Square => eje.Length() == 0 ? 0 : Math.Max(Math.Abs((p - FillFrom).X), Math.Abs((p - FillFrom).Y)) / Math.Max(Math.Abs(eje.X), Math.Abs(eje.Y)),
                    _ => eje.LengthSquared() == 0 ? 0 : (p - FillFrom).Dot(eje) / eje.LengthSquared(),
                };
                img.SetPixel(x, y, g.Sample(Math.Clamp(t, 0, 1)));
            }
        return img;
    }
}

/// <summary>Fuente sin rasterizar: medidas aproximadas de una fuente proporcional (0,55 em por carácter).</summary>
public partial class Font : Resource
{
    public float GetHeight(int fontSize = 16) => MathF.Ceiling(fontSize * 1.4375f);
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        float w = MathF.Ceiling((text ?? "").Length * fontSize * 0.55f);
        if (width > 0 && alignment == HorizontalAlignment.Fill) w = width;
        return new Vector2(w, GetHeight(fontSize));
    }
    public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1, TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        // Lines break only at '\n'. Unlike Godot, text is not wrapped at width, which only caps
        // the returned width.
        var lineas = (text ?? "").Split('\n');
        if (maxLines > 0) lineas = lineas.Take(maxLines).ToArray();
        float ancho = lineas.Max(l => GetStringSize(l, fontSize: fontSize).X);
        return new Vector2(width > 0 ? Math.Min(width, ancho) : ancho, GetHeight(fontSize) * lineas.Length);
    }
}

public partial class FontFile : Font
{
    public byte[] Data { get; set; } = [];
    public int MsdfSize { get; set; } = 48;
    public bool MultichannelSignedDistanceField { get; set; }
    public bool GenerateMipmaps { get; set; }
    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
    public Error LoadDynamicFont(string path)
    {
        var real = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(real)) return Error.FileNotFound;
        Data = File.ReadAllBytes(real);
        return Error.Ok;
    }
    public byte[] GetData() => Data;
    public void SetData(byte[] data) => Data = data;
}

public partial class SystemFont : Font
{
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;

    public float GetContentMargin(Side margin) => margin switch { Side.Left => ContentMarginLeft, Side.Top => ContentMarginTop, Side.Right => ContentMarginRight, _ => ContentMarginBottom };
    /// <summary>El margen de contenido si se fijó; si no, el propio del estilo (bordes, márgenes de textura).</summary>
    public float GetMargin(Side margin) { float m = GetContentMargin(margin); return m >= 0 ? m : MargenEstilo(margin); }
    internal virtual float MargenEstilo(Side lado) => 0;
    public Vector2 GetMinimumSize() =>
        new Vector2(GetMargin(Side.Left) + GetMargin(Side.Right), GetMargin(Side.Top) + GetMargin(Side.Bottom)).Max(_GetMinimumSize());
    /// <summary>
    /// The body is empty, so nothing is drawn, unlike Godot.
    /// </summary>
    public void Draw(Rid canvasItem, Rect2 rect) { }
}

/// <summary>
/// The struct carries no identifier, so every Rid here is equal and refers to nothing.
/// </summary>
public readonly struct Rid { }

public partial class StyleBoxEmpty : StyleBox { }

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public bool DrawCenter { get; set; } = true;
    public bool AntiAliasing { get; set; } = true;
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public void SetBorderWidthAll(int width) { BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width; }
    public void SetCornerRadiusAll(int radius) { CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius; }
    internal override float MargenEstilo(Side lado) => lado switch { Side.Left => BorderWidthLeft, Side.Top => BorderWidthTop, Side.Right => BorderWidthRight, _ => BorderWidthBottom };
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new(0, 0, 0);
    public int Thickness { get; set; } = 1;
    public bool Vertical { get; set; }
    public override Vector2 _GetMinimumSize() => Vertical ? new Vector2(Thickness, 0) : new Vector2(0, Thickness);
}

public partial class StyleBoxTexture : StyleBox
{
    public Texture2D? Texture { get; set; }
    public Color ModulateColor { get; set; } = Colors.White;
    public bool DrawCenter { get; set; } = true;
    public float TextureMarginLeft { get; set; }
    public float TextureMarginTop { get; set; }
    public float TextureMarginRight { get; set; }
    public float TextureMarginBottom { get; set; }
    internal override float MargenEstilo(Side lado) => lado switch { Side.Left => TextureMarginLeft, Side.Top => TextureMarginTop, Side.Right => TextureMarginRight, _ => TextureMarginBottom };
}

public partial class Theme : Resource
{
    private readonly Dictionary<(char, string, string), object> _valores = new();
    public Font? DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    public void SetColor(StringName name, StringName themeType, Color color) => _valores[('c', name, themeType)] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => _valores[('k', name, themeType)] = constant;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _valores[('b', name, themeType)] = texture;
    /// <summary>
    /// A missing constant falls back to fixed values by name (4 for separations, 3 for
    /// line_spacing), where Godot's Theme gives 0. A missing stylebox likewise comes from the
    /// per-name defaults below rather than from ThemeDB's fallback stylebox.
    /// </summary>
    public int GetConstant(StringName name, StringName themeType) => _valores.TryGetValue(('k', name, themeType), out var v) ? (int)v : ConstantePorDefecto(name);
    public int GetFontSize(StringName name, StringName themeType) => _valores.TryGetValue(('s', name, themeType), out var v) ? (int)v : DefaultFontSize > 0 ? DefaultFontSize : ThemeDB.FallbackFontSize;
    public Font GetFont(StringName name, StringName themeType) => _valores.TryGetValue(('f', name, themeType), out var v) ? (Font)v : DefaultFont ?? ThemeDB.FallbackFont;
    public StyleBox GetStylebox(StringName name, StringName themeType) => _valores.TryGetValue(('b', name, themeType), out var v) ? (StyleBox)v : EstiloPorDefecto(name);
    public bool HasColor(StringName name, StringName themeType) => _valores.ContainsKey(('c', name, themeType));
    public bool HasConstant(StringName name, StringName themeType) => _valores.ContainsKey(('k', name, themeType));
    public bool HasFontSize(StringName name, StringName themeType) => _valores.ContainsKey(('s', name, themeType));
    public bool HasFont(StringName name, StringName themeType) => _valores.ContainsKey(('f', name, themeType));
    public bool HasStylebox(StringName name, StringName themeType) => _valores.ContainsKey(('b', name, themeType));

    internal bool TieneConstante(string n, string t) => HasConstant(n, t);
    internal bool TieneColor(string n, string t) => HasColor(n, t);
    internal bool TieneTamanoFuente(string n, string t) => HasFontSize(n, t) || (t == "" && n == "font_size" && DefaultFontSize > 0);
    internal bool TieneFuente(string n, string t) => HasFont(n, t);
    internal bool TieneStylebox(string n, string t) => HasStylebox(n, t);

    internal static int ConstantePorDefecto(string nombre) => nombre switch
    {
        "separation" or "h_separation" or "v_separation" => 4,
        "line_spacing" => 3,
        _ => 0,
    };
    internal static Color ColorPorDefecto(string nombre) => nombre switch
    {
        "font_color" => new Color(0.875f, 0.875f, 0.875f),
        "font_outline_color" => Colors.Black,
        _ => Colors.White,
    };
    private static readonly Dictionary<string, StyleBox> EstilosPorDefecto = new();
    internal static StyleBox EstiloPorDefecto(string nombre)
    {
        lock (EstilosPorDefecto)
            return EstilosPorDefecto.TryGetValue(nombre, out var e) ? e : EstilosPorDefecto[nombre] = CrearEstiloPorDefecto(nombre);
    }
    private static StyleBox CrearEstiloPorDefecto(string nombre) => nombre switch
    {
        "normal" or "pressed" or "hover" or "disabled" or "focus" or "read_only" => new StyleBoxEmpty { ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 4, ContentMarginBottom = 4 },
        _ => new StyleBoxEmpty(),
    };
}

public static partial class ThemeDB
{
    /// <summary>
    /// Both themes start empty, unlike Godot's default theme, which holds values for every control,
    /// so lookups here land on the fallbacks in Theme.
    /// </summary>
    private static readonly Theme Defecto = new();
    private static readonly Theme Proyecto = new();
    public static Font FallbackFont { get; set; } = new SystemFont();
    public static int FallbackFontSize { get; set; } = 16;
    public static Theme GetDefaultTheme() => Defecto;
    public static Theme GetProjectTheme() => Proyecto;
}

public partial class TileSetSource : Resource { }

public partial class TileSetAtlasSource : TileSetSource
{
    private readonly Dictionary<Vector2I, (Vector2I tam, int columnas, int cuadros, Dictionary<int, float> duraciones)> _tiles = new();
    public Texture2D? Texture { get; set; }
    public Vector2I TextureRegionSize { get; set; } = new(16, 16);
    public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) => _tiles[atlasCoords] = (size ?? Vector2I.One, 0, 1, new());
    public void SetTileAnimationColumns(Vector2I atlasCoords, int frameColumns) { if (_tiles.TryGetValue(atlasCoords, out var t)) _tiles[atlasCoords] = t with { columnas = frameColumns }; }
    public void SetTileAnimationFramesCount(Vector2I atlasCoords, int framesCount) { if (_tiles.TryGetValue(atlasCoords, out var t)) _tiles[atlasCoords] = t with { cuadros = framesCount }; }
    public void SetTileAnimationFrameDuration(Vector2I atlasCoords, int frameIndex, float duration) { if (_tiles.TryGetValue(atlasCoords, out var t)) t.duraciones[frameIndex] = duration; }
}

public partial class TileSet : Resource
{
    private readonly SortedDictionary<int, TileSetSource> _fuentes = new();
    public Vector2I TileSize { get; set; } = new(16, 16);
    public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
    {
        int id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : (_fuentes.Count == 0 ? 0 : _fuentes.Keys.Max() + 1);
        _fuentes[id] = source;
        return id;
    }
}

/// <summary>Capa de tiles: guarda sus celdas (fuente, coordenadas del atlas, alternativa).</summary>
public partial class TileMapLayer : Node2D
{
    private readonly Dictionary<Vector2I, (int fuente, Vector2I atlas, int alt)> _celdas = new();
    public TileSet? TileSet { get; set; }
    public bool CollisionEnabled { get; set; } = true;
    public bool NavigationEnabled { get; set; } = true;
    public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
    {
        var atlas = atlasCoords ?? new Vector2I(-1, -1);
        if (sourceId < 0 || atlas == new Vector2I(-1, -1) || alternativeTile < 0) _celdas.Remove(coords);
        else _celdas[coords] = (sourceId, atlas, alternativeTile);
        QueueRedraw();
    }
    public void EraseCell(Vector2I coords) { _celdas.Remove(coords); QueueRedraw(); }
    public void Clear() { _celdas.Clear(); QueueRedraw(); }
    public int GetCellSourceId(Vector2I coords) => _celdas.TryGetValue(coords, out var c) ? c.fuente : -1;
    public Rect2I GetUsedRect()
    {
        if (_celdas.Count == 0) return new Rect2I(0, 0, 0, 0);
        int x0 = _celdas.Keys.Min(c => c.X), y0 = _celdas.Keys.Min(c => c.Y), x1 = _celdas.Keys.Max(c => c.X), y1 = _celdas.Keys.Max(c => c.Y);
        return new Rect2I(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
    }
}

public partial class Light2D : Node2D
{
    public Color Color { get; set; } = Colors.White;
    public float Energy { get; set; } = 1;
    public BlendModeEnum BlendMode { get; set; }
    public bool ShadowEnabled { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0);
}

public partial class PointLight2D : Light2D
{
    public Texture2D? Texture { get; set; }
    public float TextureScale { get; set; } = 1;
    public float Height { get; set; }
}

public partial class CanvasModulate : Node2D
{
    public Color Color { get; set; } = Colors.White;
}

