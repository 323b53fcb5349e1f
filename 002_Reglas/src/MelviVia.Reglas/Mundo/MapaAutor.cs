/*
 * Converts a grid of single-character cells to a compact form and back. Comprimir validates the
 * rows, picks a fill character and passes every other cell to CompresionTerreno, which returns a
 * palette and runs. AJson writes these as JSON. Expandir accepts that JSON or a plain list of
 * rows; for the compact form it fills the grid with relleno and then writes each run over it.
 */
using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

/// <summary>Codificador pequeño para mapas JSON.</summary>
public sealed class MapaAutor
{
    /// <summary>
    /// The valid map characters; their order settles ties when the fill character is chosen.
    /// </summary>
    private const string Alfabeto = ".#~Amrfctb";
    private readonly IReadOnlyList<char> _paleta;
    private readonly IReadOnlyList<TramoTerrenoAutor> _tramos;
    private MapaAutor(int ancho, int alto, char relleno, IReadOnlyList<char> paleta, IReadOnlyList<TramoTerrenoAutor> tramos) { Ancho = ancho; Alto = alto; Relleno = relleno; _paleta = paleta; _tramos = tramos; }
    public int Ancho { get; }
    public int Alto { get; }
    public char Relleno { get; }

    public static MapaAutor Comprimir(IEnumerable<string> filas)
    {
        var rejilla = filas.ToArray();
        ValidarFilas(rejilla);
        var cuentas = Alfabeto.ToDictionary(c => c, _ => 0);
        foreach (var fila in rejilla)
            for (var x = 0; x < fila.Length; x++)
                if (x == 0 || fila[x] != fila[x - 1]) cuentas[fila[x]]++;
        // MaxBy keeps the first maximum, so on equal counts the character earlier in Alfabeto
        // wins.
        var relleno = Alfabeto.MaxBy(c => cuentas[c]);
        var (paleta, tramos) = CompresionTerreno.Comprimir(
            rejilla.SelectMany((f, y) => f.Index().Where(p => p.Item != relleno).Select(p => (p.Item, p.Index, y))));
        // Validation guarantees every row has the first row's width.
        return new(rejilla[0].Length, rejilla.Length, relleno, paleta, tramos);
    }

    public string AJson() => JsonSerializer.Serialize(new
    {
        ancho = Ancho,
        alto = Alto,
        relleno = Relleno.ToString(),
        tramos = _tramos.Select(t => t.Largo == 1 ? new object[] { _paleta[t.Tipo].ToString(), t.X, t.Y } : new object[] { _paleta[t.Tipo].ToString(), t.X, t.Y, t.Largo })
    });

    /// <summary>
    /// Las filas del mapa desde su JSON: el objeto que escribe <see cref="AJson"/>
    /// (ancho, alto, relleno y tramos [c, x, y] o [c, x, y, largo]) o, en mapas
    /// antiguos, la lista de filas tal cual.
    /// </summary>
    public static string[] Expandir(JsonElement mapa)
    {
        if (mapa.ValueKind == JsonValueKind.Array)
        {
            var filas = mapa.EnumerateArray().Select(f => f.GetString()!).ToArray();
            ValidarFilas(filas);
            return filas;
        }
        int ancho = mapa.GetProperty("ancho").GetInt32(), alto = mapa.GetProperty("alto").GetInt32();
        ValidarDimensiones(ancho, alto);
        // Every row starts fully filled with relleno; where runs overlap, the last one written
        // wins.
        var rejilla = Enumerable.Range(0, alto).Select(_ => Enumerable.Repeat(LeerCaracter(mapa.GetProperty("relleno")), ancho).ToArray()).ToArray();
        foreach (var tramo in mapa.GetProperty("tramos").EnumerateArray())
        {
            int x = tramo[1].GetInt32(), y = tramo[2].GetInt32(), largo = tramo.GetArrayLength() == 4 ? tramo[3].GetInt32() : 1;
            // Comparing largo with ancho - x avoids overflowing x + largo; with ancho 10, x 8 and
            // largo 3 the run is rejected.
            if (y < 0 || y >= alto || x < 0 || largo < 1 || largo > ancho - x) throw new InvalidDataException($"El tramo ({x},{y}) x{largo} queda fuera del mapa {ancho}x{alto}.");
            Array.Fill(rejilla[y], LeerCaracter(tramo[0]), x, largo);
        }
        return rejilla.Select(f => new string(f)).ToArray();
    }

    private static char LeerCaracter(JsonElement elemento)
    {
        var texto = elemento.GetString();
        if (texto is null || texto.Length != 1 || !Alfabeto.Contains(texto[0])) throw new InvalidDataException("Caracter de mapa fuera del alfabeto .#~Amrfctb.");
        return texto[0];
    }

    private static void ValidarDimensiones(int ancho, int alto)
    {
        if (ancho is < 1 or > MapaZona.LadoMaximo || alto is < 1 or > MapaZona.LadoMaximo) throw new InvalidDataException("El mapa debe medir entre 1 y 2048 por lado.");
    }

    private static void ValidarFilas(string[] filas)
    {
        // An empty list or a null first row gives width 0, which fails the dimension check before
        // any row is inspected.
        ValidarDimensiones(filas.Length == 0 ? 0 : filas[0]?.Length ?? 0, filas.Length);
        if (filas.Any(f => f is null || f.Length != filas[0].Length || f.Any(c => !Alfabeto.Contains(c)))) throw new InvalidDataException("Las filas del mapa deben tener igual anchura y caracteres validos.");
    }
}
