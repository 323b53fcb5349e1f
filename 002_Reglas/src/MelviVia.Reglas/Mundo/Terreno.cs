using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

    /// <summary>
    /// Capa de suelo del mapa de autor: "terreno" [[Pieza, Variante, Rotacion], ...] + "tramos"
    /// [[Tipo, X, Y]|[Tipo, X, Y, Largo]] — Largo>1 = el mismo tile de terreno repetido a lo largo de esa
    /// dirección (Tipo=0 horizontal, 1 vertical, 2 diagonal) en esa celda de paleta; Largo=1 con 3 elementos.
    /// Ojo: el campo del fichero se llama "terreno", pero es el SUELO. NO es relieve para choque.
    /// </summary>
    public sealed record EntradaPaletaTerrenoAutor(string Pieza, int Variante, int RotacionCuartos = 0);

    /// <summary>
    /// Largo counts cells from (X, Y) in the direction given by Tipo. The default of 1 is a single
    /// cell, and AJson writes that case as a 3-element array.
    /// </summary>
    public readonly record struct TramoTerrenoAutor(int Tipo, int X, int Y, int Largo = 1);

    public sealed record CapaTerrenoAutor
    {
        public string Id { get; }
        public IReadOnlyList<EntradaPaletaTerrenoAutor> Paleta { get; }
        public IReadOnlyList<TramoTerrenoAutor> Tramos { get; }

        public CapaTerrenoAutor(string id, IReadOnlyList<EntradaPaletaTerrenoAutor> paleta, IReadOnlyList<TramoTerrenoAutor> tramos)
        {
            Id = id;
            // Both lists are copied into new arrays, so later changes to the caller's lists never
            // reach this layer. A null list throws at construction.
            Paleta = Array.AsReadOnly((paleta ?? throw new ArgumentNullException(nameof(paleta))).ToArray());
            Tramos = Array.AsReadOnly((tramos ?? throw new ArgumentNullException(nameof(tramos))).ToArray());
        }

        /// <summary>Comprime una rejilla ya materializada (tupla Pieza/Variante/Rotacion + (X,Y) por celda).</summary>
        public static CapaTerrenoAutor Comprimir(
            string id,
            IEnumerable<(EntradaPaletaTerrenoAutor Entrada, int X, int Y)> celdas)
        {
            // The palette and the runs come back as a pair and go straight to the constructor,
            // which copies them again.
            var (paleta, tramos) = CompresionTerreno.Comprimir(celdas);
            return new CapaTerrenoAutor(id, paleta, tramos);
        }

        /// <summary>Bytes canónicos del fichero, para sustituir contenido en memoria. Array de 3 elementos
        /// para el tramo unitario y de 4 con largo>1.</summary>
        public string AJson()
            => JsonSerializer.Serialize(new
            {
                id = Id,
                tipo = "terreno",
                terreno = Paleta.Select(p => new { pieza = p.Pieza, variante = p.Variante, rotacionCuartos = p.RotacionCuartos }),
                tramos = Tramos.Select(t => t.Largo == 1 ? new[] { t.Tipo, t.X, t.Y } : new[] { t.Tipo, t.X, t.Y, t.Largo }),
            });
    }
