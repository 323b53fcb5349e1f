using System.Text;

namespace MelviVia.Reglas.Social;

/// <summary>Reglas del texto de chat, idénticas en el cliente y el servidor.</summary>
public static class ReglasChat
{
    public const int LongitudMaxima = 200;

    /// <summary>
    /// Forma canónica del texto: NFC, sin caracteres de control, los blancos seguidos
    /// reducidos a un espacio, sin blancos alrededor y cortado a <see cref="LongitudMaxima"/>.
    /// </summary>
    public static string Normalizar(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        foreach (var c in texto.Normalize(NormalizationForm.FormC))
        {
            if (char.IsWhiteSpace(c))
            {
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            }
            else if (!char.IsControl(c)) sb.Append(c);
        }
        var limpio = sb.ToString().TrimEnd();
        if (limpio.Length <= LongitudMaxima) return limpio;
        // No se parte un par sustituto al cortar.
        var corte = char.IsHighSurrogate(limpio[LongitudMaxima - 1]) ? LongitudMaxima - 1 : LongitudMaxima;
        return limpio[..corte].TrimEnd();
    }
}
