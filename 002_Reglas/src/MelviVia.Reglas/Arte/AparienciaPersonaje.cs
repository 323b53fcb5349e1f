using MelviVia.Reglas.Protocolo;

namespace MelviVia.Reglas.Arte;

// Lo que separa a un personaje de otro: hasta 8 piezas de color, cada una con
// su color de 24 bits. Sin piezas es la apariencia DE SERIE.
// En el protocolo cabe en 1 byte de cuenta + 4 bytes por pieza (pieza, R, G, B).
public sealed class AparienciaPersonaje : IEquatable<AparienciaPersonaje>
{
    public const int MaximoPiezas = 8;
    /// <summary>
    /// 1 count byte plus 4 bytes for each of the 8 pieces: 1 + 4 * 8 = 33.
    /// </summary>
    public const int MaximoBytes = 33;

    // 0 <= Pieza <= 7, sin repetidas; Rgb en 24 bits. Dos copias con las mismas
    // piezas en distinto orden son la misma identidad (el constructor ordena).
    public IReadOnlyList<ColorPieza> Piezas { get; }

    public AparienciaPersonaje(IReadOnlyList<ColorPieza> piezas)
    {
        if (!EsValida(piezas))
            throw new ArgumentException(
                "Apariencia no válida: como mucho 8 piezas 0…7 sin repetir y colores de 24 bits.", nameof(piezas));
        // Sorting by piece gives one order per set of pieces, and Equals, GetHashCode and the byte
        // form all rely on that order.
        Piezas = [.. piezas.OrderBy(p => p.Pieza)];
    }

    public bool EsDeSerie => Piezas.Count == 0;

    public static bool EsValida(IReadOnlyList<ColorPieza> piezas)
    {
        if (piezas.Count > MaximoPiezas) return false;
        Span<bool> visto = stackalloc bool[MaximoPiezas];
        foreach (var cp in piezas)
        {
            // Pieza is a byte, so only the upper bound needs checking; the flags catch repeated
            // pieces.
            if (cp.Pieza >= MaximoPiezas || cp.Rgb is < 0 or > 0xFFFFFF || visto[cp.Pieza])
                return false;
            visto[cp.Pieza] = true;
        }
        return true;
    }

    // El color que esta apariencia pone en la pieza dada; null = sus colores no la
    // tocan.
    public int? ColorDe(int pieza)
    {
        foreach (var cp in Piezas)
            if (cp.Pieza == pieza) return cp.Rgb;
        return null;
    }

    public void Escribir(EscritorBinario m)
    {
        m.EscribirByte((byte)Piezas.Count);
        foreach (var cp in Piezas)
        {
            m.EscribirByte(cp.Pieza);
            // Colour bytes are big-endian R, G, B: 0x12AB34 is written as 0x12, 0xAB, 0x34.
            m.EscribirByte((byte)(cp.Rgb >> 16));
            m.EscribirByte((byte)(cp.Rgb >> 8));
            m.EscribirByte((byte)cp.Rgb);
        }
    }

    // Una pieza >= 8 o repetida es forma ilegal.
    public static AparienciaPersonaje Leer(ref LectorBinario l)
    {
        byte n = l.LeerByte();
        // The length check rejects a short buffer before allocating the array or reading past the
        // end.
        if (n > MaximoPiezas || n * 4 > l.Restantes)
            throw new ProtocoloMalFormadoException($"apariencia: {n} pieza(s); se admiten hasta {MaximoPiezas}.");
        var piezas = new ColorPieza[n];
        for (int i = 0; i < n; i++)
            piezas[i] = new ColorPieza(l.LeerByte(), l.LeerByte() << 16 | l.LeerByte() << 8 | l.LeerByte());
        if (!EsValida(piezas)) throw new ProtocoloMalFormadoException("apariencia: piezas fuera de rango o repetidas.");
        // A zero count returns the shared instance instead of building a new one.
        return n == 0 ? DeSerie : new AparienciaPersonaje(piezas);
    }

    // La forma en bytes: misma que Escribir/Leer. DE SERIE es un solo byte 0.
    public byte[] ABytes()
    {
        var r = new byte[1 + 4 * Piezas.Count];
        r[0] = (byte)Piezas.Count;                       // nunca revienta: como mucho MaximoPiezas
        for (int i = 0; i < Piezas.Count; i++)
        {
            r[1 + 4 * i] = Piezas[i].Pieza;
            r[2 + 4 * i] = (byte)(Piezas[i].Rgb >> 16);
            r[3 + 4 * i] = (byte)(Piezas[i].Rgb >> 8);
            r[4 + 4 * i] = (byte)Piezas[i].Rgb;
        }
        return r;
    }

    // null en De serie, ABytes en las demás.
    public byte[]? ABytesONulo() => EsDeSerie ? null : ABytes();

    // Inversa: null, vacío, forma irreconocible o bytes sobrantes al final
    // = DE SERIE (entrada de usuario, no se revienta).
    public static AparienciaPersonaje DeBytes(byte[]? datos)
    {
        if (datos is not { Length: > 0 }) return DeSerie;
        try
        {
            var l = new LectorBinario(datos);
            var forma = Leer(ref l);
            // Trailing bytes mean the input is not exactly one appearance, so it falls back to the
            // default.
            return l.Restantes == 0 ? forma : DeSerie;
        }
        catch (ProtocoloMalFormadoException)
        {
            return DeSerie;
        }
    }

    // Identidad por contenido: como las piezas van ordenadas, igualdad y hash
    // no dependen del orden de entrada.
    public bool Equals(AparienciaPersonaje? otra)
        => otra is not null && Piezas.SequenceEqual(otra.Piezas);

    public override bool Equals(object? obj) => Equals(obj as AparienciaPersonaje);

    public override int GetHashCode()
    {
        var hc = new HashCode();
        foreach (var cp in Piezas) hc.Add(cp);
        return hc.ToHashCode();
    }

    // La apariencia de serie: sin piezas.
    public static AparienciaPersonaje DeSerie { get; } = new([]);
}
