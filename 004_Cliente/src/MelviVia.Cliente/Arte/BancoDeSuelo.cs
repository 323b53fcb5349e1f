using System.Text.RegularExpressions;
using Godot;
using SysMath = System.Math;

namespace MelviVia.Cliente.Arte;

/// <summary>Acceso memoizado a las hojas de suelo y adorno. Mantiene el patrón del resto del cliente: cargar por
/// <see cref="ResourceLoader"/> y memoizar por tipo de texel — no por casilla, que es
/// lo que abarata un mapa grande.</summary>
/// <remarks>Las superficies antiguas cargaban <c>res://Arte/suelo/&lt;tipo&gt;.png</c> y sus JSON. Esas rutas ya
/// no son la fuente canónica. El contrato normal usa un objetivo comprimido por recurso y política de muestreo;
/// el atlas antiguo queda únicamente como compatibilidad efímera hacia un cierre explícito.</remarks>
public sealed class BancoDeSuelo
{
    /// <summary>
    /// Keyed by sheet name. A missing sheet is memoized as null, so disk is not checked again for
    /// it.
    /// </summary>
    private readonly Dictionary<string, HojaSuelo> _hojas = new();

    public const int Lado = 32;

    private const int MsPorDefecto = 500;
    private static readonly Regex AssetValido = new(@"\A[a-z0-9_]+\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>La hoja de un tipo de terreno, o <see langword="null"/> si el tipo no tiene hoja (los muros y el abismo
    /// nunca llegan a aquí: la envolvente se encarga de su posición — "la envolvente es la que decide").</summary>
    public HojaSuelo De(char terreno)
    {
        var nombre = NombreTerreno(terreno);
        return nombre is null ? null : Cargar(nombre);
    }

    /// <summary>La hoja del adorno de una casilla de mapa cruda, o <see langword="null"/> si no hay adorno en ella.</summary>
    public HojaSuelo AdornoDe(char cruda)
    {
        var nombre = NombreAdorno(cruda);
        return nombre is null ? null : Cargar(nombre);
    }

    public HojaSuelo Orilla() => Cargar("orilla");
    public HojaSuelo Linde() => Cargar("linde");

    /// <summary>Alimentador explícito para las piezas legacy, sin fallback.</summary>
    public HojaSuelo DePiezaLegacy(string asset)
    {
        // The null or empty check comes first because IsMatch does not take null.
        if (string.IsNullOrEmpty(asset) || !AssetValido.IsMatch(asset))
            throw new ArgumentException($"El asset legacy '{asset}' debe cumplir ^[a-z0-9_]+$.", nameof(asset));
        return Cargar(asset);
    }

    private HojaSuelo Cargar(string nombre)
    {
        if (_hojas.TryGetValue(nombre, out var memo)) return memo;
        var hoja = CargarDeDisco(nombre);
        _hojas[nombre] = hoja;
        return hoja;
    }

    /// <summary>El nombre de la hoja de un tipo de terreno: determinista y puro (el cliente no decide reglas, pero el
    /// mapeo es presentación y vive junto a su camarada <see cref="NombreAdorno"/> para no divergir).</summary>
    private static string NombreTerreno(char terreno) => terreno switch
    {
        '.' => "suelo",
        '#' => "bloqueado",
        '~' => "agua",
        'c' => "camino",
        _ => null,
    };

    /// <summary>El nombre de la hoja de un adorno de mapa crudo; <see langword="null"/> si la casilla no tiene adorno
    /// reconocido: la casilla queda del suelo de debajo.</summary>
    private static string NombreAdorno(char cruda) => cruda switch
    {
        'A' => "arbol",
        'm' => "matorral",
        'r' => "roca_suelta",
        'f' => "flores",
        't' => "antorcha",
        'b' => "barril",
        _ => null,
    };

    /// <summary>El <c>variante</c> determinista de una casilla: una función pura del nivel y la casilla — la misma
    /// casilla pinta siempre la misma variante, en cualquier cliente y en cualquier CI. Es el <c>(x·a + y·b) mod variantes</c>,
    /// con unos multiplicadores primos grandes para que los saltos de línea no se alineen.</summary>
    public static int Variante(int x, int y, int variantes)
    {
        // One or fewer variants always gives row 0, which also avoids a modulo by zero or a
        // negative count.
        if (variantes <= 1) return 0;
        unchecked
        {
            // Products wrap under unchecked. The cast to uint keeps the result in [0, variantes).
            // Example: x=1, y=0, variantes=4 gives 73856093 % 4 = 1.
            return (int)(((uint)((x * 73856093) ^ (y * 19349663))) % (uint)variantes);
        }
    }

    /// <summary>El <see cref="Rect2"/> de origen de un fotograma de una casilla dentro de su hoja (recorte por región)
    /// en el instante <paramref name="ahoraMs"/>. La animación es una función pura del reloj del render: con un solo
    /// fotograma o sin <c>ms</c> la hoja es "estática" y siempre se toma el primero; con varios, el fotograma sale
    /// de <c>ahoraMs / ms</c> módulo el número de fotogramas de la tira. La fila la da la variante de esa casilla.</summary>
    public static Rect2 Recorte(HojaSuelo hoja, int variante, ulong ahoraMs)
    {
        ArgumentNullException.ThrowIfNull(hoja);
        if (variante < 0 || variante >= hoja.Variantes)
            throw new ArgumentOutOfRangeException(nameof(variante), variante, $"La variante debe quedar entre 0 y {hoja.Variantes - 1}.");
        // The Ms > 0 guard avoids a division by zero. Example: Ms=500, 3 frames, ahoraMs=1200
        // gives 1200/500=2 and 2%3=2, so x = 2·AnchoCelda.
        var fotograma = hoja.Fotogramas > 1 && hoja.Ms > 0
            ? (int)((ahoraMs / (ulong)hoja.Ms) % (ulong)hoja.Fotogramas)
            : 0;
        return new Rect2(fotograma * hoja.AnchoCelda, variante * hoja.AltoCelda, hoja.AnchoCelda, hoja.AltoCelda);
    }

    /// <summary>Carga una hoja: primero el objetivo canónico del mapa; si no existe, el PNG antiguo con su JSON
    /// opcional, derivando de su geometría los fotogramas y las variantes. Sin PNG devuelve <see langword="null"/>.</summary>
    private static HojaSuelo CargarDeDisco(string nombre)
    {
        // Only these four terrain names have a canonical target. Adornments, orilla, linde and
        // legacy pieces go straight to the old atlas.
        var canonica = nombre switch
        {
            "suelo" => "albor_grass",
            "bloqueado" => "albor_mountain_rock",
            "agua" => "albor_canal_water",
            "camino" => "albor_cobblestone",
            _ => null,
        };

        if (canonica is not null)
        {
            var canonicaPng = $"res://Arte/mapa/{canonica}.png";
            if (ResourceLoader.Exists(canonicaPng) &&
                ResourceLoader.Load<Texture2D>(canonicaPng, cacheMode: ResourceLoader.CacheMode.Reuse) is { } direccionable)
            {
                // A canonical sheet is a single 64-pixel cell, so Recorte always yields (0, 0, 64,
                // 64) for it.
                return new HojaSuelo
                {
                    Textura = direccionable,
                    AnchoCelda = 64,
                    AltoCelda = 64,
                    PorCasilla = 64,
                    Fotogramas = 1,
                    Variantes = 1,
                    Ms = 0,
                };
            }
        }

        var png = $"res://Arte/suelo/{nombre}.png";
        if (!ResourceLoader.Exists(png)) return null;
        var textura = ResourceLoader.Load<Texture2D>(png, cacheMode: ResourceLoader.CacheMode.Reuse);
        if (textura is null) return null;
        var ms = MsPorDefecto;
        var ancho = Lado;
        var alto = Lado;
        var porCasilla = Lado;
        var json = $"res://Arte/suelo/{nombre}.json";
        // The JSON is optional, and an empty dictionary keeps the defaults of 500 ms and 32-pixel
        // cells.
        if (Godot.FileAccess.FileExists(json) && Json.ParseString(Godot.FileAccess.GetFileAsString(json)).AsGodotDictionary() is { Count: > 0 } datos)
        {
            if (datos.TryGetValue("ms", out var m)) ms = m.AsInt32();
            if (datos.TryGetValue("ancho", out var a)) ancho = a.AsInt32();
            if (datos.TryGetValue("alto", out var h)) alto = h.AsInt32();
            if (datos.TryGetValue("porCasilla", out var c)) porCasilla = c.AsInt32();
        }

        return new HojaSuelo
        {
            Textura = textura,
            AnchoCelda = ancho,
            AltoCelda = alto,
            PorCasilla = SysMath.Max(1, porCasilla),
            Fotogramas = SysMath.Max(1, textura.GetWidth() / ancho),
            Variantes = SysMath.Max(1, textura.GetHeight() / alto),
            Ms = ms,
        };
    }
}
