/*
 * Checks a zone's chunk descriptors against its width, height and floor, collecting readable
 * problem messages instead of throwing. Descriptors are first indexed by coordinate while their
 * ids and hashes are checked. The expected grid is then walked for missing chunks, wrong sizes and
 * schema versions that differ between neighbours. Finally the cross-chunk references are checked
 * for stable ids, owners and destinations. An empty list means nothing was found.
 */
namespace MelviVia.Reglas.Mundo;

public static class ValidadorChunksMapa
{
    public static IReadOnlyList<string> Validar(
        string zonaId,
        int ancho,
        int alto,
        sbyte piso,
        IEnumerable<DescriptorChunkMapa> descriptores,
        IEnumerable<ReferenciaChunkMapa>? referencias = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zonaId);
        ArgumentNullException.ThrowIfNull(descriptores);

        List<string> problemas = [];
        List<DescriptorChunkMapa> lista = descriptores.ToList();
        Dictionary<CoordenadaChunk, DescriptorChunkMapa> porCoordenada = new();

        foreach (DescriptorChunkMapa chunk in lista)
        {
            // On a duplicate coordinate the first descriptor wins; later ones are reported and
            // skipped, so their id and hash go unchecked.
            if (!porCoordenada.TryAdd(chunk.Coordenada, chunk))
            {
                problemas.Add($"El chunk {chunk.Coordenada} esta duplicado.");
                continue;
            }

            string identidad = chunk.Coordenada.Identificador(zonaId);
            if (!StringComparer.Ordinal.Equals(chunk.Id, identidad))
                problemas.Add($"El chunk {chunk.Coordenada} usa el id '{chunk.Id}' y se esperaba '{identidad}'.");

            // A SHA-256 digest written in hex is 64 characters, and Uri.IsHexDigit accepts both
            // letter cases.
            if (chunk.Hash.Length != 64 || chunk.Hash.Any(c => !Uri.IsHexDigit(c)))
                problemas.Add($"El chunk '{chunk.Id}' no posee un SHA-256 valido.");
        }

        // Ceiling division: with a side of 32, a width of 70 gives (70 + 31) / 32 = 3 columns, the
        // last one partial.
        int cantidadX = (ancho + ChunkMapa.Lado - 1) / ChunkMapa.Lado;
        int cantidadY = (alto  + ChunkMapa.Lado - 1) / ChunkMapa.Lado;
        // Only the given floor is expected; descriptors on other floors are neither required nor
        // flagged.
        for (int y = 0; y < cantidadY; y++)
        for (int x = 0; x < cantidadX; x++)
        {
            CoordenadaChunk coordenada = new(x, y, piso);
            if (!porCoordenada.TryGetValue(coordenada, out DescriptorChunkMapa? actual))
            {
                problemas.Add($"Falta el chunk '{coordenada.Identificador(zonaId)}'; la rejilla quedaria discontinua.");
                continue;
            }

            // Edge chunks are clipped: continuing the example, column 2 must be min(32, 70 - 64) =
            // 6 wide.
            int ancho_esperado = Math.Min(ChunkMapa.Lado, ancho - x * ChunkMapa.Lado);
            int alto_esperado  = Math.Min(ChunkMapa.Lado,  alto  - y * ChunkMapa.Lado);
            if (actual.Ancho != ancho_esperado || actual.Alto != alto_esperado)
                problemas.Add($"El chunk '{actual.Id}' mide {actual.Ancho}x{actual.Alto} y se esperaba {ancho_esperado}x{alto_esperado}.");

            // El derecho y el inferior ya cubren cada frontera una vez en la
            // rejilla; mirar izquierda y arriba informaria el mismo par dos
            // veces.
            foreach (CoordenadaChunk vecino in new[] { new CoordenadaChunk(x + 1, y, piso), new CoordenadaChunk(x, y + 1, piso) })
            {
                if (porCoordenada.TryGetValue(vecino, out DescriptorChunkMapa? descriptorVecino)
                    && descriptorVecino.VersionEsquema != actual.VersionEsquema)
                    problemas.Add($"Los chunks vecinos '{actual.Id}' y '{descriptorVecino.Id}' mezclan versiones de esquema {actual.VersionEsquema} y {descriptorVecino.VersionEsquema}.");
            }
        }

        HashSet<string> estables = new(StringComparer.Ordinal);
        // With no references passed, this step checks nothing.
        foreach (ReferenciaChunkMapa referencia in referencias ?? Array.Empty<ReferenciaChunkMapa>())
        {
            // A blank id is never added to the set, so repeated blank ids are not also reported as
            // duplicates.
            if (string.IsNullOrWhiteSpace(referencia.IdEstable))
                problemas.Add("Una referencia entre chunks no posee identificador estable.");
            else if (!estables.Add(referencia.IdEstable))
                problemas.Add($"La referencia estable '{referencia.IdEstable}' esta duplicada.");

            // Owner and destination are looked up among the descriptors of every floor, not just
            // the checked grid.
            if (!porCoordenada.ContainsKey(referencia.Propietario))
                problemas.Add($"La referencia '{referencia.IdEstable}' tiene un propietario que no existe: {referencia.Propietario}.");
            if (!porCoordenada.ContainsKey(referencia.Destino))
                problemas.Add($"La referencia '{referencia.IdEstable}' cruza hacia un chunk inexistente: {referencia.Destino}.");
        }

        return problemas;
    }
}
