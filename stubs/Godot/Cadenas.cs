// Sustituto del motor Godot: StringExtensions de GodotSharp 4.4.1 (solo los métodos que usa el cliente).
using System.Text;

namespace Godot;

public static class StringExtensions
{
    /// <summary>Deshace las secuencias de escape de C (\n, \t, \", \\…), como String.c_unescape del motor.</summary>
    public static string CUnescape(this string instance)
    {
        var sb = new StringBuilder(instance.Length);
        for (int i = 0; i < instance.Length; i++)
        {
            char c = instance[i];
            if (c != '\\' || i + 1 >= instance.Length) { sb.Append(c); continue; }
            char s = instance[++i];
            sb.Append(s switch
            {
                'a' => '\a', 'b' => '\b', 'f' => '\f', 'n' => '\n', 'r' => '\r', 't' => '\t', 'v' => '\v',
                '\'' => '\'', '"' => '"', '?' => '?', '\\' => '\\',
                _ => (char)0,
            });
            if (sb[^1] == (char)0) { sb.Length--; sb.Append('\\').Append(s); }
        }
        return sb.ToString();
    }

}
