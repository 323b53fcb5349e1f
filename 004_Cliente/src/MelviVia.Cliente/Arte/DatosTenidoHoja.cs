using Godot;

namespace MelviVia.Cliente.Arte;

/// <summary>La hoja original y su máscara de piezas; los bytes se leen la primera vez que se piden y se guardan.</summary>
internal sealed class DatosTenidoHoja
{
    (byte[] Pixeles, int Ancho, int Alto, byte[] Mascara)? _datos;

    public DatosTenidoHoja(Texture2D original, Texture2D mascara, int ancho, int alto, float escala, CanvasItem.TextureFilterEnum filtro)
    {
        Original = original;
        Mascara = mascara;
        Ancho = ancho;
        Alto = alto;
        Escala = escala;
        Filtro = filtro;
    }

    public Texture2D Original { get; }

    public Texture2D Mascara { get; }

    public int Ancho { get; }

    public int Alto { get; }

    public float Escala { get; }

    public CanvasItem.TextureFilterEnum Filtro { get; }

    /// <summary>Los píxeles RGBA de la hoja y la máscara de piezas; <c>null</c> si alguna imagen no se puede leer o no casan en tamaño.</summary>
    public (byte[] Pixeles, int Ancho, int Alto, byte[] Mascara)? Datos()
    {
        // Only a successful read is kept; a null result is not cached, so the next call reads the
        // images again.
        if (_datos is { } ya) return ya;
        Image? imagen = Original.GetImage();
        if (imagen is null || imagen.IsEmpty()) return null;
        Image? mascara = Mascara.GetImage();
        if (mascara is null || mascara.IsEmpty()) return null;
        // Compressed images are unpacked before Convert, and a failed unpack gives null.
        if (imagen.IsCompressed() && imagen.Decompress() != Error.Ok) return null;
        if (mascara.IsCompressed() && mascara.Decompress() != Error.Ok) return null;
        imagen.Convert(Image.Format.Rgba8);
        mascara.Convert(Image.Format.Rgba8);
        // The mask must match the sheet pixel for pixel; sizes are compared after both become
        // RGBA8.
        if (mascara.GetWidth() != imagen.GetWidth() || mascara.GetHeight() != imagen.GetHeight()) return null;
        // Both buffers are RGBA8 at 4 bytes per pixel, so a 64×32 sheet gives 8192 bytes.
        _datos = (imagen.GetData(), imagen.GetWidth(), imagen.GetHeight(), ColoresTenido.Mascara(mascara.GetData()));
        return _datos;
    }
}
