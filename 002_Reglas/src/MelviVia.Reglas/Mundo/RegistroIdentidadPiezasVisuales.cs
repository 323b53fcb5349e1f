/*
 * Builds a read-only registry of visual-piece identities by replaying a JSONL event log, then
 * resolves reference tokens against it. DesdeJsonl decodes the file strictly as UTF-8 and passes
 * the text to DesdeTexto. DesdeTexto checks the line format and applies each event in order to a
 * mutable per-uid state plus a shared map of token owners. Congelar then freezes that state into
 * lookup indexes by uid, current slug or asset, and earlier slug or asset. The two Resolver
 * methods search those indexes in a fixed priority order and throw when a token is unknown or
 * belongs to a retired piece.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Instances come only from DesdeJsonl or DesdeTexto, and every index is frozen. A loaded registry
/// therefore never changes, and a new log needs a new load.
/// </summary>
public sealed class RegistroIdentidadPiezasVisuales
{
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline cannot slip through as it could
    /// with $. A match is "pz_" followed by exactly 16 lowercase hex digits. Uppercase digits or 15
    /// digits fail.
    /// </summary>
    private static readonly Regex PatronUid = new(
        @"\Apz_[0-9a-f]{16}\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Called only from Congelar, which builds every index from the same replayed state.
    /// </summary>
    private RegistroIdentidadPiezasVisuales(
        FrozenDictionary<string, IdentidadPiezaVisual> porUid,
        FrozenDictionary<string, IdentidadPiezaVisual> porSlugVigente,
        FrozenDictionary<string, IdentidadPiezaVisual> porAssetVigente,
        FrozenDictionary<string, IdentidadPiezaVisual> porSlugHistorico,
        FrozenDictionary<string, IdentidadPiezaVisual> porAssetHistorico,
        FrozenDictionary<string, string> tokensReservados,
        int ultimaSecuencia)
    {
        PorUid = porUid;
        PorSlugVigente = porSlugVigente;
        PorAssetVigente = porAssetVigente;
        PorSlugHistorico = porSlugHistorico;
        PorAssetHistorico = porAssetHistorico;
        TokensReservados = tokensReservados;
        UltimaSecuencia = ultimaSecuencia;
    }

    /// <summary>
    /// Holds every uid ever assigned, including retired pieces, so a lookup by uid can still report
    /// a retirement.
    /// </summary>
    public FrozenDictionary<string, IdentidadPiezaVisual> PorUid { get; }

    /// <summary>
    /// Holds only non-retired pieces. A retired piece's slug is found only through
    /// TokensReservados.
    /// </summary>
    public FrozenDictionary<string, IdentidadPiezaVisual> PorSlugVigente { get; }

    public FrozenDictionary<string, IdentidadPiezaVisual> PorAssetVigente { get; }

    /// <summary>
    /// Maps each earlier slug of a non-retired piece to that piece, excluding its current slug.
    /// </summary>
    public FrozenDictionary<string, IdentidadPiezaVisual> PorSlugHistorico { get; }

    public FrozenDictionary<string, IdentidadPiezaVisual> PorAssetHistorico { get; }

    /// <summary>
    /// Maps each reserved slug or asset to the uid that owns it. Tokens of retired pieces stay here
    /// unless their retire event set liberaAlias.
    /// </summary>
    public FrozenDictionary<string, string> TokensReservados { get; }

    /// <summary>
    /// Equals the number of event lines, because each seq must match its line number. Empty text
    /// gives 0.
    /// </summary>
    public int UltimaSecuencia { get; }

    /// <summary>
    /// The decoder throws on invalid bytes instead of inserting replacement characters. That
    /// failure is rethrown as InvalidDataException naming the path.
    /// </summary>
    public static RegistroIdentidadPiezasVisuales DesdeJsonl(string ruta)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        byte[] bytes = File.ReadAllBytes(ruta);
        string texto;
        try
        {
            texto = utf8.GetString(bytes);
        }
        catch (DecoderFallbackException excepcion)
        {
            throw new InvalidDataException($"{ruta} no es UTF-8 valido: {excepcion.Message}", excepcion);
        }
        return DesdeTexto(texto, ruta);
    }

    /// <summary>
    /// The whole load fails on the first bad line. Partial changes to the working dictionaries are
    /// therefore never visible. ruta is used only in error messages.
    /// </summary>
    public static RegistroIdentidadPiezasVisuales DesdeTexto(string texto, string ruta = "<paquete>")
    {
        ArgumentNullException.ThrowIfNull(texto);
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        // Any CR anywhere is rejected. CRLF files would otherwise leave a trailing '\r' on every
        // JSON line.
        if (texto.Contains('\r', StringComparison.Ordinal))
        {
            throw new InvalidDataException($"{ruta} debe usar exclusivamente finales LF.");
        }
        if (texto.Length > 0 && texto[^1] != '\n')
        {
            throw new InvalidDataException($"{ruta} debe terminar cada evento con LF.");
        }
        var piezas = new Dictionary<string, PiezaMutable>(StringComparer.Ordinal);
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        string[] lineas = texto.Length == 0 ? [] : texto[..^1].Split('\n');
        for (int indice = 0; indice < lineas.Length; indice++)
        {
            // This 1-based number is both the error-message prefix and the seq value the event
            // must carry.
            int numero = indice + 1;
            string linea = lineas[indice];
            if (linea.Length == 0)
            {
                throw Error(numero, "linea JSONL vacia");
            }
            ReproducirEvento(linea, numero, piezas, tokens);
        }
        return Congelar(piezas, tokens, lineas.Length);
    }

    /// <summary>
    /// Lookup order is uid, current slug, current asset, earlier slug, then earlier asset, and the
    /// first hit wins. Tokens can never start with pz_, so a uid cannot collide with a slug or
    /// asset.
    /// </summary>
    public ResolucionReferenciaPiezaVisual ResolverReferencia(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        if (PorUid.TryGetValue(token, out IdentidadPiezaVisual? porUid))
        {
            if (porUid.Retirada)
            {
                throw new PiezaVisualRetiradaException(porUid);
            }
            return new ResolucionReferenciaPiezaVisual(porUid, OrigenReferenciaPiezaVisual.Uid);
        }
        foreach ((FrozenDictionary<string, IdentidadPiezaVisual> indice, OrigenReferenciaPiezaVisual origen) in new[]
        {
            (PorSlugVigente, OrigenReferenciaPiezaVisual.SlugVigente),
            (PorAssetVigente, OrigenReferenciaPiezaVisual.AssetVigente),
            (PorSlugHistorico, OrigenReferenciaPiezaVisual.SlugHistorico),
            (PorAssetHistorico, OrigenReferenciaPiezaVisual.AssetHistorico)
        })
        {
            if (indice.TryGetValue(token, out IdentidadPiezaVisual? pieza))
            {
                return new ResolucionReferenciaPiezaVisual(pieza, origen);
            }
        }
        // The slug and asset indexes skip retired pieces. A token still reserved by a retired
        // piece therefore lands here and is reported as retired, not unknown. A token released
        // with liberaAlias reaches the unknown-reference exception instead.
        if (TokensReservados.TryGetValue(token, out string? uidReservado))
        {
            // Every owner uid in TokensReservados was assigned before it reserved anything, so
            // this indexer finds it.
            IdentidadPiezaVisual pieza = PorUid[uidReservado];
            if (pieza.Retirada)
            {
                throw new PiezaVisualRetiradaException(pieza);
            }
        }
        throw new ReferenciaPiezaVisualDesconocidaException(token);
    }

    /// <summary>
    /// Only asset indexes are searched, never uids or slugs. A slug passed here is reported as
    /// unknown even if it is live.
    /// </summary>
    public ResolucionReferenciaPiezaVisual ResolverAssetLegacy(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        if (PorAssetVigente.TryGetValue(token, out IdentidadPiezaVisual? piezaVigente))
        {
            return new ResolucionReferenciaPiezaVisual(
                piezaVigente,
                OrigenReferenciaPiezaVisual.AssetVigente);
        }
        if (PorAssetHistorico.TryGetValue(token, out IdentidadPiezaVisual? piezaHistorica))
        {
            return new ResolucionReferenciaPiezaVisual(
                piezaHistorica,
                OrigenReferenciaPiezaVisual.AssetHistorico);
        }
        if (TokensReservados.TryGetValue(token, out string? uidReservado))
        {
            IdentidadPiezaVisual piezaReservada = PorUid[uidReservado];
            // A retired piece is reported only when the token was one of its assets, current or
            // earlier. Reserved slugs of a retired piece fall through to the unknown-reference
            // exception.
            if ((StringComparer.Ordinal.Equals(token, piezaReservada.Asset)
                || piezaReservada.AssetsHistoricos.Contains(token))
                && piezaReservada.Retirada)
            {
                throw new PiezaVisualRetiradaException(piezaReservada);
            }
        }
        throw new ReferenciaPiezaVisualDesconocidaException(token);
    }

    /// <summary>
    /// Converts InvalidOperationException or FormatException from JSON access into a line-tagged
    /// InvalidDataException. InvalidDataException thrown inside is neither type and passes through
    /// unchanged.
    /// </summary>
    private static void ReproducirEvento(
        string linea,
        int numero,
        Dictionary<string, PiezaMutable> piezas,
        Dictionary<string, string> tokens)
    {
        try
        {
            ReproducirEventoInterno(linea, numero, piezas, tokens);
        }
        catch (Exception excepcion) when (excepcion is InvalidOperationException or FormatException)
        {
            throw Error(
                numero,
                "JSON invalido al materializar nombre de propiedad o valor de texto",
                excepcion);
        }
    }

    private static void ReproducirEventoInterno(
        string linea,
        int numero,
        Dictionary<string, PiezaMutable> piezas,
        Dictionary<string, string> tokens)
    {
        JsonDocument documento;
        try
        {
            // Lines must be strict JSON: no comments, no trailing commas, and nesting no deeper
            // than 8 levels.
            documento = JsonDocument.Parse(
                linea,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 8
                });
        }
        catch (JsonException excepcion)
        {
            throw Error(numero, $"JSON invalido: {excepcion.Message}", excepcion);
        }
        using JsonDocument _ = documento;
        if (documento.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw Error(numero, "cada linea debe contener un objeto JSON");
        }
        Dictionary<string, JsonElement> evento = LeerObjeto(documento.RootElement, numero);
        // Only format version 1 is accepted. For example, 2 or 1.0 is rejected.
        ExigirEnteroExacto(evento, "version", numero, 1);
        int secuencia = LeerEnteroExacto(evento, "seq", numero);
        // Rejects any gap, reordering or duplicate in the log. The third line must carry seq 3.
        if (secuencia != numero)
        {
            throw Error(numero, $"seq {secuencia}; esperado {numero}");
        }
        string tipo = LeerTexto(evento, "evento", numero);
        if (tipo is not "assign" and not "rename" and not "asset" and not "retire" and not "restore")
        {
            throw Error(numero, $"evento desconocido: '{tipo}'");
        }
        // These four keys are common to every event. Each branch adds its own keys, and
        // ExigirClaves then demands that exact set, so any extra key is an error.
        string[] claves = ["version", "seq", "evento", "uid"];
        if (tipo == "assign")
        {
            ExigirClaves(evento, [.. claves, "slug", "asset"], numero);
            string uid = LeerUid(evento, "uid", numero);
            string slug = LeerToken(evento, "slug", numero);
            string asset = LeerToken(evento, "asset", numero);
            // A uid can be assigned only once, even after it has been retired.
            if (piezas.ContainsKey(uid))
            {
                throw Error(numero, $"uid reasignado: {uid}");
            }
            // A piece may use the same string as both slug and asset, because Reservar accepts a
            // token already owned by the same uid.
            Reservar(tokens, slug, uid, numero);
            Reservar(tokens, asset, uid, numero);
            piezas.Add(uid, new PiezaMutable(uid, slug, asset));
            return;
        }
        if (tipo == "rename")
        {
            ExigirClaves(evento, [.. claves, "slug"], numero);
            string uid = LeerUid(evento, "uid", numero);
            PiezaMutable pieza = PiezaActiva(piezas, uid, numero);
            string nuevo = LeerToken(evento, "slug", numero);
            if (StringComparer.Ordinal.Equals(nuevo, pieza.Slug))
            {
                throw Error(numero, $"rename no-op para {uid}");
            }
            // The reservation runs before any mutation, so a conflict leaves the piece untouched.
            Reservar(tokens, nuevo, uid, numero);
            pieza.SlugsHistoricos.Add(pieza.Slug);
            // Renaming back to an earlier slug moves it out of the history. For example, a→b→a
            // leaves the history as {b} and the current slug a.
            pieza.SlugsHistoricos.Remove(nuevo);
            pieza.Slug = nuevo;
            return;
        }
        if (tipo == "asset")
        {
            ExigirClaves(evento, [.. claves, "asset"], numero);
            string uid = LeerUid(evento, "uid", numero);
            PiezaMutable pieza = PiezaActiva(piezas, uid, numero);
            string nuevo = LeerToken(evento, "asset", numero);
            if (StringComparer.Ordinal.Equals(nuevo, pieza.Asset))
            {
                throw Error(numero, $"asset no-op para {uid}");
            }
            // Same reserve-then-move pattern as rename, applied to the asset name and its history.
            Reservar(tokens, nuevo, uid, numero);
            pieza.AssetsHistoricos.Add(pieza.Asset);
            pieza.AssetsHistoricos.Remove(nuevo);
            pieza.Asset = nuevo;
            return;
        }
        if (tipo == "restore")
        {
            ExigirClaves(evento, claves, numero);
            string uid = LeerUid(evento, "uid", numero);
            if (!piezas.TryGetValue(uid, out PiezaMutable? pieza))
            {
                throw Error(numero, $"la identidad {uid} no existe");
            }
            if (!pieza.Retirada)
            {
                throw Error(numero, $"la identidad {uid} no esta retirada");
            }
            // A piece retired with a replacement cannot be restored.
            if (pieza.Reemplazo is not null)
            {
                throw Error(numero, $"la identidad {uid} fue sustituida por {pieza.Reemplazo}");
            }
            // Restore does not re-reserve anything. It requires that the current slug and asset
            // are still owned by this uid. If liberaAlias released them, or another piece reserved
            // them afterwards, the restore fails.
            foreach (string token in new[] { pieza.Slug, pieza.Asset })
            {
                bool reservado = tokens.TryGetValue(token, out string? poseedor);
                if (!reservado || !StringComparer.Ordinal.Equals(poseedor, uid))
                {
                    throw Error(
                        numero,
                        $"el nombre '{token}' ya no esta reservado por {uid}{(reservado ? $" sino por {poseedor}" : string.Empty)}");
                }
            }
            pieza.Retirada = false;
            pieza.Reemplazo = null;
            return;
        }
        // The key set is built from the optional keys actually present, so reemplazo and
        // liberaAlias may be omitted. Any other extra key still fails.
        var claveCompleta = new List<string>(claves);
        if (evento.ContainsKey("reemplazo"))
        {
            claveCompleta.Add("reemplazo");
        }
        if (evento.ContainsKey("liberaAlias"))
        {
            claveCompleta.Add("liberaAlias");
        }
        ExigirClaves(evento, [.. claveCompleta], numero);
        string uidRetiro = LeerUid(evento, "uid", numero);
        PiezaMutable retirada = PiezaActiva(piezas, uidRetiro, numero);
        // liberaAlias must be a JSON boolean, so "true" as a string is rejected. When it is
        // absent, the aliases stay reserved.
        bool liberaAlias = evento.TryGetValue("liberaAlias", out JsonElement liberaAliasElemento)
            ? liberaAliasElemento.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw Error(numero, "liberaAlias debe ser true o false")
            }
            : false;
        string? reemplazo = null;
        if (evento.ContainsKey("reemplazo"))
        {
            // The replacement must be another assigned, non-retired uid. Its message nests
            // PiezaActiva's, e.g. "Linea 7: reemplazo invalido: Linea 7: uid no asignado: …".
            reemplazo = LeerUid(evento, "reemplazo", numero);
            if (StringComparer.Ordinal.Equals(reemplazo, uidRetiro))
            {
                throw Error(numero, "el reemplazo no puede ser la misma identidad");
            }
            try
            {
                PiezaActiva(piezas, reemplazo, numero);
            }
            catch (InvalidDataException excepcion)
            {
                throw Error(numero, $"reemplazo invalido: {excepcion.Message}", excepcion);
            }
        }
        // The piece keeps its slug, asset and histories after retirement. The uid index can then
        // still report it as retired.
        retirada.Retirada = true;
        retirada.Reemplazo = reemplazo;
        if (!liberaAlias)
        {
            return;
        }
        // Releases every slug and asset the piece has ever held, but only tokens it still owns.
        // Other pieces may then reserve them in later events.
        foreach (string token in retirada.SlugsHistoricos
            .Concat(retirada.AssetsHistoricos)
            .Append(retirada.Slug)
            .Append(retirada.Asset))
        {
            if (tokens.TryGetValue(token, out string? poseedor)
                && StringComparer.Ordinal.Equals(poseedor, uidRetiro))
            {
                tokens.Remove(token);
            }
        }
    }

    /// <summary>
    /// Turns each mutable piece into an IdentidadPiezaVisual with frozen history sets. The slug and
    /// asset indexes use only non-retired pieces. Reservar gives each token a single owner, so
    /// non-retired pieces never share a current slug or asset.
    /// </summary>
    private static RegistroIdentidadPiezasVisuales Congelar(
        Dictionary<string, PiezaMutable> piezasMutables,
        Dictionary<string, string> tokens,
        int ultimaSecuencia)
    {
        var historial = piezasMutables.ToDictionary(par => par.Key, par => new IdentidadPiezaVisual(
            par.Value.Uid,
            par.Value.Slug,
            par.Value.Asset,
            par.Value.SlugsHistoricos.ToFrozenSet(StringComparer.Ordinal),
            par.Value.AssetsHistoricos.ToFrozenSet(StringComparer.Ordinal),
            par.Value.Retirada,
            par.Value.Reemplazo), StringComparer.Ordinal);
        IdentidadPiezaVisual[] vigentes = [.. historial.Values.Where(pieza => !pieza.Retirada)];
        // Each piece's own current slug is filtered out, so an earlier slug never shadows it in
        // the historical index.
        FrozenDictionary<string, IdentidadPiezaVisual> alias = vigentes
            .SelectMany(pieza => pieza.SlugsHistoricos
                .Where(@alias => @alias != pieza.Slug)
                .Select(@alias => (@alias, pieza)))
            .ToFrozenDictionary(par => par.alias, par => par.pieza, StringComparer.Ordinal);
        FrozenDictionary<string, IdentidadPiezaVisual> assetsHistoricos = vigentes
            .SelectMany(pieza => pieza.AssetsHistoricos
                .Where(@alias => @alias != pieza.Asset)
                .Select(@alias => (@alias, pieza)))
            .ToFrozenDictionary(par => par.@alias, par => par.pieza, StringComparer.Ordinal);
        return new RegistroIdentidadPiezasVisuales(
            historial.ToFrozenDictionary(par => par.Key, par => par.Value, StringComparer.Ordinal),
            vigentes.ToFrozenDictionary(pieza => pieza.Slug, StringComparer.Ordinal),
            vigentes.ToFrozenDictionary(pieza => pieza.Asset, StringComparer.Ordinal),
            alias,
            assetsHistoricos,
            tokens.ToFrozenDictionary(StringComparer.Ordinal),
            ultimaSecuencia);
    }

    /// <summary>
    /// JsonDocument itself allows repeated property names. Collecting them here makes a duplicate
    /// key an error instead of a silent pick of one value.
    /// </summary>
    private static Dictionary<string, JsonElement> LeerObjeto(JsonElement raiz, int numero)
    {
        var resultado = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (JsonProperty propiedad in raiz.EnumerateObject())
        {
            if (!resultado.TryAdd(propiedad.Name, propiedad.Value))
            {
                throw Error(numero, $"clave JSON repetida: {propiedad.Name}");
            }
        }
        return resultado;
    }

    /// <summary>
    /// Compares key sets exactly with ordinal comparison. An assign line without asset but with
    /// "extra" reports faltan=[asset], sobran=[extra].
    /// </summary>
    private static void ExigirClaves(
        Dictionary<string, JsonElement> evento,
        IReadOnlyCollection<string> esperadas,
        int numero)
    {
        var requeridas = esperadas.ToHashSet(StringComparer.Ordinal);
        var actuales = evento.Keys.ToHashSet(StringComparer.Ordinal);
        if (actuales.SetEquals(requeridas))
        {
            return;
        }
        IEnumerable<string> falta = requeridas.Except(evento.Keys, StringComparer.Ordinal);
        IEnumerable<string> sobra = evento.Keys.Except(requeridas, StringComparer.Ordinal);
        throw Error(numero, $"claves invalidas; faltan=[{string.Join(',', falta)}], sobran=[{string.Join(',', sobra)}]");
    }

    /// <summary>
    /// The raw JSON text is parsed with only a leading sign allowed. 1.0, 1e0 and values outside
    /// the int range all fail, while -3 parses.
    /// </summary>
    private static int LeerEnteroExacto(Dictionary<string, JsonElement> evento, string campo, int numero)
    {
        if (!evento.TryGetValue(campo, out JsonElement valor)
            || valor.ValueKind != JsonValueKind.Number
            || !int.TryParse(valor.GetRawText(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int entero))
        {
            throw Error(numero, $"{campo} debe ser entero");
        }
        return entero;
    }

    private static void ExigirEnteroExacto(
        Dictionary<string, JsonElement> evento,
        string campo,
        int numero,
        int esperado)
    {
        int entero = LeerEnteroExacto(evento, campo, numero);
        if (entero != esperado)
        {
            throw Error(numero, $"{campo} debe ser el entero {esperado}");
        }
    }

    /// <summary>
    /// A String-kind value can still fail to decode on invalid surrogate escapes. That failure is
    /// rethrown as a line-tagged error.
    /// </summary>
    private static string LeerTexto(Dictionary<string, JsonElement> evento, string campo, int numero)
    {
        if (!evento.TryGetValue(campo, out JsonElement valor) || valor.ValueKind != JsonValueKind.String)
        {
            throw Error(numero, $"{campo} debe ser texto");
        }
        try
        {
            return valor.GetString() ?? throw Error(numero, $"{campo} debe ser texto");
        }
        catch (Exception excepcion) when (excepcion is InvalidOperationException or FormatException)
        {
            throw Error(
                numero,
                $"{campo} contiene texto JSON con surrogate invalido",
                excepcion);
        }
    }

    /// <summary>
    /// The error text shows the pattern with ^ and $, but the check itself uses the anchored regex.
    /// </summary>
    private static string LeerUid(Dictionary<string, JsonElement> evento, string campo, int numero)
    {
        string valor = LeerTexto(evento, campo, numero);
        if (!PatronUid.IsMatch(valor))
        {
            throw Error(numero, $"{campo} no cumple ^pz_[0-9a-f]{{16}}$");
        }
        return valor;
    }

    /// <summary>
    /// Rejects an empty value, leading or trailing whitespace, the pz_ prefix reserved for uids,
    /// and characters below U+0020. The filename-character check applies only when the field is
    /// named "asset", which covers both assign and asset events.
    /// </summary>
    private static string LeerToken(Dictionary<string, JsonElement> evento, string campo, int numero)
    {
        string valor = LeerTexto(evento, campo, numero);
        if (valor.Length == 0 || valor.Trim() != valor)
        {
            throw Error(numero, $"{campo} debe ser una cadena no vacia sin espacios externos");
        }
        if (valor.StartsWith("pz_", StringComparison.Ordinal))
        {
            throw Error(numero, $"{campo} usa el prefijo pz_ reservado");
        }
        if (valor.Any(caracter => caracter < 0x20))
        {
            throw Error(numero, $"{campo} contiene caracteres de control");
        }
        if (campo == "asset" && valor.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
        {
            throw Error(numero, "asset contiene un caracter no portable de nombre de archivo");
        }
        return valor;
    }

    /// <summary>
    /// This call is idempotent for the owning uid. It throws only when another uid already holds
    /// the token.
    /// </summary>
    private static void Reservar(
        Dictionary<string, string> tokens,
        string token,
        string uid,
        int numero)
    {
        if (tokens.TryGetValue(token, out string? existente) && !StringComparer.Ordinal.Equals(existente, uid))
        {
            throw Error(numero, $"alias '{token}' reservado por {existente}");
        }
        tokens[token] = uid;
    }

    /// <summary>
    /// Used by every event except assign and restore. The uid must exist and must not be retired.
    /// </summary>
    private static PiezaMutable PiezaActiva(
        Dictionary<string, PiezaMutable> piezas,
        string uid,
        int numero)
    {
        if (!piezas.TryGetValue(uid, out PiezaMutable? pieza))
        {
            throw Error(numero, $"uid no asignado: {uid}");
        }
        if (pieza.Retirada)
        {
            throw Error(numero, $"la identidad {uid} esta retirada");
        }
        return pieza;
    }

    /// <summary>
    /// Prefixes each message with the 1-based line number, e.g. "Linea 4: seq 5; esperado 4".
    /// </summary>
    private static InvalidDataException Error(int numero, string mensaje, Exception? inner = null) =>
        new($"Linea {numero}: {mensaje}", inner);

    /// <summary>
    /// Working state for one uid, used only while replaying events. Congelar copies it into the
    /// frozen IdentidadPiezaVisual.
    /// </summary>
    private sealed class PiezaMutable
    {
        public PiezaMutable(string uid, string slug, string asset)
        {
            Uid = uid;
            Slug = slug;
            Asset = asset;
            SlugsHistoricos = new HashSet<string>(StringComparer.Ordinal);
            AssetsHistoricos = new HashSet<string>(StringComparer.Ordinal);
        }

        public string Uid { get; }

        public string Slug { get; set; }

        public string Asset { get; set; }

        public HashSet<string> SlugsHistoricos { get; }

        public HashSet<string> AssetsHistoricos { get; }

        public bool Retirada { get; set; }

        /// <summary>
        /// Set only by a retire event. A non-null value blocks a later restore.
        /// </summary>
        public string? Reemplazo { get; set; }
    }
}
