/*
 * Compiles a zone's authored visual JSON into a validated PlanoVisualZona. Compilar first builds a
 * base plan with PlanoVisualZona.DesdeJsonAutor and resolves its stamps through the catalog's
 * legacy asset lookup. It then walks the optional "capas" list, sending each layer by its "tipo"
 * to a strict reader and then to a compiler. The compilers append props, lights, roofs and terrain
 * cells to lists shared by all layers, so layer ids and instance ids must be unique across the
 * whole map. Terrain can be taken from an earlier plan when catalog hash, version, biome and seed
 * all match. Failures surface as InvalidDataException, and final construction and validation
 * errors are wrapped with the map and layer id.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Compila las capas de autor de un mapa. Las piezas se resuelven contra el
/// catálogo de piezas visuales; los assets de los stamps sólo entran por su
/// manifiesto legacy.
/// </summary>
public static class CompiladorPlanoVisualZona
{
    /// <summary>
    /// Requires a lowercase letter followed by lowercase letters, digits or underscores; \A and \z
    /// anchor the whole string, so a trailing newline does not match. Instance ids reuse this
    /// pattern, and callers enforce the 64-character limit separately.
    /// </summary>
    private static readonly Regex IdCapaValido = new(@"\A[a-z][a-z0-9_]*\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// avisos receives warnings for historical references and may be null to skip them; terrenoDe
    /// offers a plan whose terrain may be reused; validadoAntes, when given, changes which
    /// validation the new plan must pass.
    /// </summary>
    public static PlanoVisualZona Compilar(
        JsonElement visual,
        MapaZona mapa,
        CatalogoPiezasVisuales catalogo,
        ICollection<AvisoReferenciaPiezaVisual>? avisos = null,
        PlanoVisualZona? terrenoDe = null,
        PlanoVisualZona? validadoAntes = null)
    {
        ArgumentNullException.ThrowIfNull(mapa);
        ArgumentNullException.ThrowIfNull(catalogo);
        // Read before parsing so the rewrap below can name a layer even when DesdeJsonAutor fails;
        // without a readable first layer id it falls back to the map id.
        var capaId = NombrePrimeraCapa(visual) ?? mapa.Id;
        PlanoVisualZona bases;
        // The filter only rewraps when the JSON has a "capas" property; without layers the
        // original InvalidDataException propagates unchanged.
        try { bases = PlanoVisualZona.DesdeJsonAutor(visual, mapa); }
        catch (InvalidDataException ex) when (visual.ValueKind == JsonValueKind.Object &&
            visual.TryGetProperty("capas", out _)) { throw new InvalidDataException(
            $"La capa '{capaId}' del mapa '{mapa.Id}' no produce un plano runtime valido: {ex.Message}", ex); }

        // Stamps are resolved before the layers are inspected, so both early returns and the
        // layered path carry catalog-resolved assets.
        var stamps = ResolverStamps(bases.Stamps, catalogo, mapa.Id, avisos);

        if (!visual.TryGetProperty("capas", out var capas))
            return PlanoConCatalogo(bases, stamps, catalogo, mapa);
        if (capas.ValueKind != JsonValueKind.Array) throw new InvalidDataException(
            $"El mapa '{mapa.Id}' requiere que visual.capas sea una lista.");
        // An empty list is treated the same as a missing one: the base plan is only re-targeted to
        // the catalog.
        if (capas.GetArrayLength() == 0)
            return PlanoConCatalogo(bases, stamps, catalogo, mapa);

        // Terrain is reused only when all four identity values match, with strings compared
        // ordinally; any mismatch recompiles terrain from the base plan and the terrain layers.
        bool heredaTerreno = terrenoDe is not null &&
            StringComparer.Ordinal.Equals(terrenoDe.CatalogoSha256, catalogo.HuellaSha256) &&
            terrenoDe.Version == bases.Version &&
            StringComparer.Ordinal.Equals(terrenoDe.Bioma, bases.Bioma) &&
            terrenoDe.Semilla == bases.Semilla;
        // Copies of the base lists: layer output is appended after the base elements, and bases
        // itself stays untouched.
        var props = bases.Props.ToList();
        var luces = bases.Luces.ToList();
        // When inheriting, the list starts empty and stays empty, because terrain layers are
        // skipped and the terrain comes from terrenoDe through ConElementos.
        var terreno = heredaTerreno ? [] : bases.Terreno.ToList();
        var tejados = bases.Tejados.ToList();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var instancias = new HashSet<string>(StringComparer.Ordinal);
        // Updated on each layer read; after the loop it holds the last layer's id, which is the
        // one named if final construction or validation fails.
        var capaActual = mapa.Id;

        foreach (var entrada in capas.EnumerateArray())
        {
            // Only id and tipo are read here; the type-specific reader then re-reads the whole
            // object with its own allowed and required fields.
            var (id, tipo) = LeerIdentidadCapa(entrada);
            capaActual = id;
            // HashSet.Add returns false for an id already seen, which catches the same layer id
            // appearing twice in one map.
            if (!ids.Add(id)) throw new InvalidDataException(
                $"La capa visual '{id}' esta duplicada en '{mapa.Id}'.");
            switch (tipo)
            {
                case "props":
                    CompilarColocaciones(LeerCapaProps(entrada),
                        mapa, catalogo, props, luces, instancias, avisos);
                    break;
                case "detalle":
                    var detalle = LeerCapaDetalle(entrada);
                    // Marks where this layer's props begin so MarcarTejado touches only them; for
                    // example, 5 earlier props and 3 new ones give indices 5 to 7.
                    int desde = props.Count;
                    CompilarColocaciones(detalle, mapa, catalogo,
                        props, luces, instancias, avisos);
                    if (detalle.Tejado is { } tejadoAutor)
                    {
                        MarcarTejado(detalle, tejadoAutor, mapa, props, desde);
                        // The roof is added only after MarcarTejado has checked every prop of the
                        // layer, so a rejected layer leaves no roof behind.
                        tejados.Add(tejadoAutor);
                    }
                    break;
                case "terreno":
                    // With inherited terrain the layer is not even read, so its contents go
                    // unchecked.
                    if (!heredaTerreno) CompilarTerreno(
                        LeerCapaTerreno(entrada, mapa), mapa, catalogo, terreno, avisos);
                    break;
                default:
                    throw new InvalidDataException($"Tipo de capa visual desconocido '{tipo}'.");
            }
        }

        try
        {
            if (heredaTerreno)
            {
                // The inherited plan is combined with this compilation's stamps, lights, props and
                // roofs, then validated against that same plan.
                var completo = terrenoDe!.ConElementos(stamps, luces, props, tejados);
                completo.ValidarParaEntregaFrenteA(mapa, terrenoDe);
                return completo;
            }
            var plano = new PlanoVisualZona(bases.Version, bases.Bioma, bases.Semilla, stamps,
                luces, props, catalogo.HuellaSha256, terreno, tejados, bases.Ambiente);
            // With no earlier plan the result gets standalone validation; otherwise it is
            // validated relative to validadoAntes.
            if (validadoAntes is null) plano.ValidarParaEntrega(mapa);
            else plano.ValidarParaEntregaFrenteA(mapa, validadoAntes);
            return plano;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException(
                $"La capa '{capaActual}' del mapa '{mapa.Id}' no cabe en el plano visual: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Path for maps without layers. For the Vacio catalog, matched by reference, the base plan is
    /// returned as is, matching ResolverStamps, which also leaves stamps untouched there. Otherwise
    /// the plan is rebuilt with the resolved stamps and the catalog hash. Validation errors become
    /// InvalidDataException.
    /// </summary>
    private static PlanoVisualZona PlanoConCatalogo(PlanoVisualZona basePlano,
        IReadOnlyList<StampVisual> stamps, CatalogoPiezasVisuales catalogo, MapaZona mapa)
    {
        try
        {
            var plano = ReferenceEquals(catalogo, CatalogoPiezasVisuales.Vacio)
                ? basePlano
                : new PlanoVisualZona(basePlano.Version, basePlano.Bioma, basePlano.Semilla,
                    stamps, basePlano.Luces, basePlano.Props, catalogo.HuellaSha256,
                    basePlano.Terreno, basePlano.Tejados, basePlano.Ambiente);
            plano.ValidarParaEntrega(mapa);
            return plano;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        { throw new InvalidDataException("El plano visual no cabe en el runtime: " + ex.Message, ex); }
    }

    /// <summary>
    /// Maps each stamp's legacy asset to the asset of the piece the catalog resolves, keeping order
    /// and every other stamp field. Retired or unknown assets become InvalidDataException naming
    /// the map, and historical resolutions are reported through avisos.
    /// </summary>
    private static IReadOnlyList<StampVisual> ResolverStamps(
        IReadOnlyList<StampVisual> stamps,
        CatalogoPiezasVisuales catalogo,
        string mapa,
        ICollection<AvisoReferenciaPiezaVisual>? avisos)
    {
        // With the Vacio catalog, matched by reference, the input list is returned unchanged and
        // no warnings are recorded.
        if (ReferenceEquals(catalogo, CatalogoPiezasVisuales.Vacio)) return stamps;
        var resueltos = new List<StampVisual>(stamps.Count);
        foreach (var stamp in stamps)
        {
            ResolucionCatalogoPiezaVisual resultado;
            try { resultado = catalogo.ResolverAssetLegacy(stamp.Asset); }
            catch (PiezaVisualRetiradaException ex) { throw new InvalidDataException(
                $"El mapa '{mapa}' usa el asset retirado '{stamp.Asset}' en un stamp.", ex); }
            catch (ReferenciaPiezaVisualDesconocidaException ex) { throw new InvalidDataException(
                $"El mapa '{mapa}' usa el asset desconocido '{stamp.Asset}' en un stamp.", ex); }
            RegistrarAviso(stamp.Asset, resultado, avisos);
            resueltos.Add(stamp with { Asset = resultado.Pieza.Asset });
        }
        // A fresh array wrapped read-only, so later changes to the working list cannot reach the
        // plan.
        return Array.AsReadOnly(resueltos.ToArray());
    }

    /// <summary>
    /// Reads just id and tipo and ignores other properties, since the type-specific reader checks
    /// those. Repeated names are detected by hand because JsonElement enumeration yields
    /// duplicates. Both fields must be strings, and the id must pass ValidarIdCapa.
    /// </summary>
    private static (string Id, string Tipo) LeerIdentidadCapa(JsonElement elemento)
    {
        if (elemento.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Cada capa de autor debe ser un objeto.");
        string? id = null, tipo = null;
        foreach (var propiedad in elemento.EnumerateObject())
        {
            if (propiedad.Name == "id") { if (id is not null) throw new InvalidDataException("Campo duplicado 'id' en capa de autor."); id = Texto(propiedad.Value, "id"); }
            else if (propiedad.Name == "tipo") { if (tipo is not null) throw new InvalidDataException("Campo duplicado 'tipo' en capa de autor."); tipo = Texto(propiedad.Value, "tipo"); }
        }
        if (id is null) throw new InvalidDataException("Falta 'id' en capa de autor.");
        if (tipo is null) throw new InvalidDataException("Falta 'tipo' en capa de autor.");
        ValidarIdCapa(id);
        return (id, tipo);
    }

    /// <summary>
    /// Allowed and required lists are identical, so a props layer has exactly these four fields and
    /// nothing else.
    /// </summary>
    private static CapaPropsAutor LeerCapaProps(JsonElement elemento)
    {
        var campos = ExigirObjeto(elemento, "capa de autor",
            ["id", "tipo", "capa", "elementos"], ["id", "tipo", "capa", "elementos"]);
        var id = Texto(campos["id"], "id");
        ValidarIdCapa(id);
        var tipo = Texto(campos["tipo"], "tipo");
        // Re-checked because this reader can also be reached with any element, not only one
        // already dispatched as "props".
        if (tipo != "props")
            throw new InvalidDataException($"Tipo de capa visual desconocido '{tipo}'.");
        var capa = CatalogoPiezasVisuales.LeerCapa(Texto(campos["capa"], "capa"));
        if (campos["elementos"].ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"Los elementos de la capa '{id}' deben ser una lista.");
        var elementos = new List<ColocacionPiezaAutor>();
        foreach (var entrada in campos["elementos"].EnumerateArray())
            elementos.Add(LeerColocacion(entrada, id));
        return new CapaPropsAutor(id, capa, Array.AsReadOnly(elementos.ToArray()));
    }

    /// <summary>
    /// Flags the props from index desde onward as roofed and requires each to sit inside the roof's
    /// building. A roof is allowed only on the volume layer and must have positive size and lie
    /// fully inside the map.
    /// </summary>
    private static void MarcarTejado(CapaDetalleAutor capa, TejadoVisual tejado, MapaZona mapa,
        List<PropVisual> props, int desde)
    {
        if (capa.Capa != CapaVisual.Volumen)
            throw new InvalidDataException($"El tejado '{capa.Id}' tiene que ir en la capa 'volumen'.");
        // The sums use long so large values cannot wrap; with int, X = int.MaxValue and Ancho = 1
        // would become negative and pass the bound test.
        if (tejado.X < 0 || tejado.Y < 0 || tejado.Ancho <= 0 || tejado.Alto <= 0 ||
            (long)tejado.X + tejado.Ancho > mapa.Ancho || (long)tejado.Y + tejado.Alto > mapa.Alto)
            throw new InvalidDataException($"El edificio del tejado '{capa.Id}' queda fuera del mapa '{mapa.Id}'.");
        for (int i = desde; i < props.Count; i++)
        {
            // The list slot is replaced before Cubre runs, so the check sees the prop with its
            // roof flag already set.
            props[i] = props[i] with { Tejado = true };
            if (!tejado.Cubre(props[i]))
                throw new InvalidDataException(
                    $"La pieza '{props[i].Instancia}' del tejado '{capa.Id}' apoya en " +
                    $"({props[i].X},{props[i].Y}), fuera de su edificio.");
        }
    }

    /// <summary>
    /// Same shape as a props layer plus an optional "tejado". The roof is parsed here but checked
    /// against the map and the props only later, in MarcarTejado.
    /// </summary>
    private static CapaDetalleAutor LeerCapaDetalle(JsonElement elemento)
    {
        var campos = ExigirObjeto(elemento, "capa de autor",
            ["id", "tipo", "capa", "elementos", "tejado"], ["id", "tipo", "capa", "elementos"]);
        var id = Texto(campos["id"], "id");
        ValidarIdCapa(id);
        if (Texto(campos["tipo"], "tipo") != "detalle")
            throw new InvalidDataException("Una capa detalle requiere tipo 'detalle'.");
        var capa = CatalogoPiezasVisuales.LeerCapa(Texto(campos["capa"], "capa"));
        if (campos["elementos"].ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"Los elementos de la capa '{id}' deben ser una lista.");
        var elementos = new List<ColocacionPiezaAutor>();
        foreach (var entrada in campos["elementos"].EnumerateArray())
            elementos.Add(LeerColocacion(entrada, id));

        TejadoVisual? tejado = null;
        if (campos.TryGetValue("tejado", out var tejadoJson))
        {
            // Exactly four entries, each an Int32 via Entero, read in the order x, y, ancho, alto.
            if (tejadoJson.ValueKind != JsonValueKind.Array || tejadoJson.GetArrayLength() != 4)
                throw new InvalidDataException($"El tejado de '{id}' debe ser [x, y, ancho, alto].");
            var valores = tejadoJson.EnumerateArray()
                .Select(e => Entero(e, "tejado")).ToArray();
            tejado = new TejadoVisual(valores[0], valores[1], valores[2], valores[3]);
        }
        return new CapaDetalleAutor(id, capa, elementos, tejado);
    }

    /// <summary>
    /// Reads a non-empty palette and a list of horizontal runs. Each run is [tipo, x, y] or [tipo,
    /// x, y, largo], where tipo indexes the palette and largo defaults to 1. Every run must start
    /// inside the map and stay within the row.
    /// </summary>
    private static CapaTerrenoAutor LeerCapaTerreno(JsonElement elemento, MapaZona mapa)
    {
        var campos = ExigirObjeto(elemento, "capa de autor",
            ["id", "tipo", "paleta", "tramos"], ["id", "tipo", "paleta", "tramos"]);
        var id = Texto(campos["id"], "id");
        ValidarIdCapa(id);
        if (Texto(campos["tipo"], "tipo") != "terreno")
            throw new InvalidDataException("Una capa terreno requiere tipo 'terreno'.");
        if (campos["paleta"].ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"La paleta de terreno '{id}' debe ser una lista.");
        var paleta = campos["paleta"].EnumerateArray()
            .Select(e => LeerEntradaPaleta(e, id)).ToArray();
        if (paleta.Length == 0)
            throw new InvalidDataException($"La paleta de terreno '{id}' no puede estar vacia.");
        if (campos["tramos"].ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"Los tramos de terreno '{id}' deben ser una lista.");
        var tramos = new List<TramoTerrenoAutor>();
        foreach (var entrada in campos["tramos"].EnumerateArray())
        {
            if (entrada.ValueKind != JsonValueKind.Array ||
                entrada.GetArrayLength() is < 3 or > 4)
                throw new InvalidDataException($"Cada tramo de '{id}' debe ser [tipo, x, y] o [tipo, x, y, largo].");
            var v = entrada.EnumerateArray().Select(e => Entero(e, "tramo")).ToArray();
            // A three-value run covers a single cell, so [0, 3, 2] paints only (3,2).
            int tipo = v[0], x = v[1], y = v[2], largo = v.Length == 4 ? v[3] : 1;
            if (tipo < 0 || tipo >= paleta.Length)
                throw new InvalidDataException($"Indice de paleta {tipo} fuera de rango en '{id}'.");
            // largo > Ancho - x rejects runs past the right edge; with Ancho 10 and x 7, largo may
            // be at most 3, covering cells 7, 8 and 9. Ancho - x cannot overflow because x is
            // already inside [0, Ancho).
            if (x < 0 || x >= mapa.Ancho || y < 0 || y >= mapa.Alto ||
                largo <= 0 || largo > mapa.Ancho - x)
                throw new InvalidDataException($"El tramo de '{id}' queda fuera del mapa.");
            tramos.Add(new TramoTerrenoAutor(tipo, x, y, largo));
        }
        return new CapaTerrenoAutor(id, paleta, tramos);
    }

    /// <summary>
    /// All three fields are required. Rotation is limited to 0..3 quarter turns here; the variant
    /// is range-checked later, in CompilarTerreno, against the resolved piece.
    /// </summary>
    private static EntradaPaletaTerrenoAutor LeerEntradaPaleta(JsonElement elemento, string capa)
    {
        var campos = ExigirObjeto(elemento, $"paleta de '{capa}'",
            ["pieza", "variante", "rotacionCuartos"], ["pieza", "variante", "rotacionCuartos"]);
        var pieza = Texto(campos["pieza"], "pieza");
        if (!CatalogoPiezasVisuales.EsReferencia(pieza))
            throw new InvalidDataException($"Id de pieza visual invalido '{pieza}' en '{capa}'.");
        var rotacion = Entero(campos["rotacionCuartos"], "rotacionCuartos");
        if (rotacion is < 0 or > 3) throw new InvalidDataException($"Rotacion fuera de 0..3 en '{capa}'.");
        return new EntradaPaletaTerrenoAutor(pieza, Entero(campos["variante"], "variante"), rotacion);
    }

    private static void ValidarIdCapa(string id)
    {
        // The length test runs before the regex, so ids longer than 64 characters fail even when
        // they match the pattern.
        if (id.Length > 64 || !IdCapaValido.IsMatch(id))
            throw new InvalidDataException($"Id de capa visual invalido '{id}'.");
    }

    /// <summary>
    /// Only instancia, pieza, x and y are required; variante and rotation default to 0, and luz and
    /// protegido default to false. Coordinates are floats and may fall between cells.
    /// </summary>
    private static ColocacionPiezaAutor LeerColocacion(JsonElement elemento, string capa)
    {
        var campos = ExigirObjeto(elemento, $"elemento de '{capa}'",
            ["instancia", "pieza", "x", "y", "variante", "luz", "protegido", "rotacionCuartos", "celdaSuperficie"],
            ["instancia", "pieza", "x", "y"]);
        var instancia = Texto(campos["instancia"], "instancia");
        if (instancia.Length > 64 || !IdCapaValido.IsMatch(instancia))
            throw new InvalidDataException($"Id de instancia visual invalido '{instancia}' en '{capa}'.");
        var pieza = Texto(campos["pieza"], "pieza");
        if (!CatalogoPiezasVisuales.EsReferencia(pieza))
            throw new InvalidDataException($"Id de pieza visual invalido '{pieza}' en '{capa}'.");
        float x = Numero(campos["x"], "x"), y = Numero(campos["y"], "y");
        if (!float.IsFinite(x) || !float.IsFinite(y))
            throw new InvalidDataException($"La pieza '{pieza}' requiere coordenadas finitas en '{capa}'.");
        var variante = campos.TryGetValue("variante", out var v) ? Entero(v, "variante") : 0;
        // The && short-circuits, so Booleano runs only when the field exists and an absent field
        // means false.
        var luz = campos.TryGetValue("luz", out var l) && Booleano(l, "luz");
        var protegido = campos.TryGetValue("protegido", out var p) && Booleano(p, "protegido");
        var rotacion = campos.TryGetValue("rotacionCuartos", out var rotacionJson)
            ? Entero(rotacionJson, "rotacionCuartos") : 0;
        if (rotacion is < 0 or > 3)
            throw new InvalidDataException($"La pieza '{pieza}' declara rotacion fuera de 0..3 en '{capa}'.");
        (int X, int Y)? celdaSuperficie = null;
        if (campos.TryGetValue("celdaSuperficie", out var celda))
        {
            if (celda.ValueKind != JsonValueKind.Array || celda.GetArrayLength() != 2)
                throw new InvalidDataException($"La celda del canto '{instancia}' requiere [x, y].");
            // Entero requires each component to be an Int32; the match against the placement's
            // position happens in CompilarColocaciones.
            celdaSuperficie = (Entero(celda[0], "celdaSuperficie.x"), Entero(celda[1], "celdaSuperficie.y"));
        }
        return new ColocacionPiezaAutor(instancia, pieza, x, y, variante, luz, protegido,
            rotacion, celdaSuperficie);
    }

    /// <summary>
    /// Adapts a props layer to the shared compiler below.
    /// </summary>
    private static void CompilarColocaciones(CapaPropsAutor capa, MapaZona mapa,
        CatalogoPiezasVisuales catalogo, List<PropVisual> props, List<LuzVisual> luces,
        HashSet<string> instancias, ICollection<AvisoReferenciaPiezaVisual>? avisos)
        => CompilarColocaciones(capa.Id, capa.Capa, capa.Elementos, mapa, catalogo,
            props, luces, instancias, avisos);

    /// <summary>
    /// Adapts a detail layer to the same shared compiler; its optional roof is handled by the
    /// caller.
    /// </summary>
    private static void CompilarColocaciones(CapaDetalleAutor capa, MapaZona mapa,
        CatalogoPiezasVisuales catalogo, List<PropVisual> props, List<LuzVisual> luces,
        HashSet<string> instancias, ICollection<AvisoReferenciaPiezaVisual>? avisos)
        => CompilarColocaciones(capa.Id, capa.Capa, capa.Elementos, mapa, catalogo,
            props, luces, instancias, avisos);

    /// <summary>
    /// For each placement, in order: reserve its instance id in the map-wide set, resolve the
    /// piece, resolve geometry for its rotation, validate the placement, check any explicit surface
    /// cell, then append a prop and, when requested, a light. The first failure stops compilation
    /// with InvalidDataException.
    /// </summary>
    private static void CompilarColocaciones(string id, CapaVisual capa,
        IReadOnlyList<ColocacionPiezaAutor> colocaciones, MapaZona mapa,
        CatalogoPiezasVisuales catalogo,
        List<PropVisual> props,
        List<LuzVisual> luces,
        HashSet<string> instancias,
        ICollection<AvisoReferenciaPiezaVisual>? avisos)
    {
        foreach (var colocacion in colocaciones)
        {
            if (!instancias.Add(colocacion.Instancia))
                throw new InvalidDataException(
                    $"La instancia visual '{colocacion.Instancia}' esta duplicada en '{mapa.Id}'.");
            var pieza = ResolverPieza(catalogo, colocacion.Pieza, id, mapa.Id, avisos);
            var geometria = GeometriaPiezaVisualResolver.Resolver(pieza, colocacion.RotacionCuartos);
            ValidarColocacion(id, capa, colocacion, pieza, geometria, mapa);
            if (colocacion.CeldaSuperficie is { } celda)
            {
                // Explicit cells are allowed only on decal layers with "terrenos" pieces, and the
                // float position must equal cell plus rule anchor exactly; with cell (4,2) and
                // anchor (0.5,0.5), the placement must be at (4.5,2.5).
                if (capa != CapaVisual.Decal || pieza.Categoria != "terrenos" ||
                    celda.X < 0 || celda.X >= mapa.Ancho ||
                    celda.Y < 0 || celda.Y >= mapa.Alto ||
                    colocacion.X != celda.X + geometria.AnclaCeldaReglaX ||
                    colocacion.Y != celda.Y + geometria.AnclaCeldaReglaY)
                    throw new InvalidDataException(
                        $"La celda explicita del canto '{colocacion.Instancia}' no coincide con su posicion.");
            }
            // The roof flag starts false; MarcarTejado sets it afterwards for detail layers that
            // declare a roof.
            props.Add(new PropVisual(pieza.Uid, pieza.Asset, pieza.Banco,
                capa, colocacion.X, colocacion.Y, geometria.Ancho, geometria.Alto,
                geometria.AnclaPiesX, geometria.AnclaPiesY, colocacion.Variante,
                geometria.RotacionCuartos, colocacion.Instancia, id, false));
            if (colocacion.Luz)
            {
                // A light request needs a light in the piece geometry. The light is placed at the
                // placement position plus the geometry's Dx and Dy offset.
                if (geometria.Luz is null) throw new InvalidDataException(
                    $"La pieza '{pieza.Slug}' en la capa '{id}' solicita luz pero no la declara.");
                luces.Add(new LuzVisual(colocacion.X + geometria.Luz.Dx,
                    colocacion.Y + geometria.Luz.Dy, geometria.Luz.Radio,
                    geometria.Luz.Color, geometria.Luz.Energia));
            }
        }
    }

    /// <summary>
    /// Appends one cell for each position covered by the layer's runs. An occupancy grid, stored
    /// row by row, is seeded from cells already in the list, so new cells may not overlap the base
    /// terrain, earlier terrain layers, or each other. Each palette index is resolved and checked
    /// once, then cached with X and Y set to 0.
    /// </summary>
    private static void CompilarTerreno(CapaTerrenoAutor capa, MapaZona mapa,
        CatalogoPiezasVisuales catalogo, List<CeldaTerrenoVisual> terreno,
        ICollection<AvisoReferenciaPiezaVisual>? avisos)
    {
        var definiciones = new Dictionary<int, CeldaTerrenoVisual>();
        var ocupadas = new bool[mapa.Ancho * mapa.Alto];
        foreach (var existente in terreno)
            if (existente.X >= 0 && existente.X < mapa.Ancho &&
                existente.Y >= 0 && existente.Y < mapa.Alto)
                ocupadas[existente.Y * mapa.Ancho + existente.X] = true;
        // Reserves room for every run's length at once; the sum is an upper bound, since
        // overlapping cells throw before they are added.
        terreno.EnsureCapacity(terreno.Count + capa.Tramos.Sum(t => t.Largo));
        foreach (var tramo in capa.Tramos)
        {
            if (!definiciones.TryGetValue(tramo.Tipo, out var celda))
            {
                var entrada = capa.Paleta[tramo.Tipo];
                var pieza = ResolverPieza(catalogo, entrada.Pieza, capa.Id, mapa.Id, avisos);
                if (!pieza.Capas.Contains(CapaVisual.Decal)) throw new InvalidDataException(
                    $"La pieza '{pieza.Slug}' no admite la capa 'decal' requerida por terreno.");
                if (entrada.Variante < 0 || entrada.Variante >= pieza.Variantes)
                    throw new InvalidDataException($"La pieza '{pieza.Slug}' declara variante fuera de rango.");
                // A piece without RotacionesPermitidas accepts only rotation 0.
                var rotaciones = pieza.RotacionesPermitidas ?? new HashSet<int> { 0 };
                if (!rotaciones.Contains(entrada.RotacionCuartos))
                    throw new InvalidDataException(
                        $"La pieza '{pieza.Slug}' no permite rotacion {entrada.RotacionCuartos}.");
                var geometria = GeometriaPiezaVisualResolver.Resolver(pieza, entrada.RotacionCuartos);
                // Terrain cells are single tiles, so the rotated geometry must measure 1x1.
                if (geometria.Ancho != 1 || geometria.Alto != 1)
                    throw new InvalidDataException($"La pieza '{pieza.Slug}' de terreno debe medir 1x1.");
                definiciones[tramo.Tipo] = celda = new CeldaTerrenoVisual(
                    pieza.Uid, pieza.Asset, pieza.Banco, 0, 0,
                    entrada.Variante, pieza.Transicion, entrada.RotacionCuartos);
            }
            for (int dx = 0; dx < tramo.Largo; dx++)
            {
                int x = tramo.X + dx;
                // A ref to the array slot lets the mark below be written in place; the index is y
                // * Ancho + x, so with Ancho 10 cell (3,2) uses slot 23.
                ref bool ocupada = ref ocupadas[tramo.Y * mapa.Ancho + x];
                if (ocupada) throw new InvalidDataException(
                    $"La celda de terreno ({x},{tramo.Y}) esta duplicada en '{capa.Id}'.");
                ocupada = true;
                terreno.Add(celda with { X = x, Y = tramo.Y });
            }
        }
    }

    /// <summary>
    /// Resolves a piece reference and turns the catalog's retired and unknown exceptions into
    /// InvalidDataException naming the layer and the map. Historical resolutions are passed to
    /// RegistrarAviso.
    /// </summary>
    private static PiezaVisualCatalogo ResolverPieza(
        CatalogoPiezasVisuales catalogo, string pieza, string capa, string mapa,
        ICollection<AvisoReferenciaPiezaVisual>? avisos)
    {
        try
        {
            var resultado = catalogo.ResolverReferencia(pieza);
            RegistrarAviso(pieza, resultado, avisos);
            return resultado.Pieza;
        }
        catch (PiezaVisualRetiradaException ex)
        { throw new InvalidDataException($"La capa '{capa}' del mapa '{mapa}' usa la pieza retirada '{pieza}'.", ex); }
        catch (ReferenciaPiezaVisualDesconocidaException ex)
        { throw new InvalidDataException($"La capa '{capa}' del mapa '{mapa}' usa la pieza ausente '{pieza}'.", ex); }
    }

    /// <summary>
    /// Records a warning only for historical resolutions and only when a collection was given. The
    /// Contains check keeps repeats out to the extent the collection treats equal warnings as
    /// equal.
    /// </summary>
    private static void RegistrarAviso(
        string referencia,
        ResolucionCatalogoPiezaVisual resolucion,
        ICollection<AvisoReferenciaPiezaVisual>? avisos)
    {
        if (!resolucion.Historica || avisos is null) return;
        var aviso = new AvisoReferenciaPiezaVisual(referencia, resolucion.Pieza.Uid, resolucion.Origen);
        if (!avisos.Contains(aviso)) avisos.Add(aviso);
    }

    /// <summary>
    /// Checks that the piece allows the layer, that the variant is within range, and that its
    /// silhouette intersects the map. Pieces with a blocked footprint must also sit on whole cells
    /// whose footprint cells are '#' on the map's floor.
    /// </summary>
    private static void ValidarColocacion(string idCapa, CapaVisual capa,
        ColocacionPiezaAutor colocacion, PiezaVisualCatalogo pieza,
        GeometriaPiezaVisual geometria, MapaZona mapa)
    {
        if (!pieza.Capas.Contains(capa))
            throw new InvalidDataException(
                $"La pieza '{pieza.Slug}' no admite la capa '{CatalogoPiezasVisuales.CapaToken(capa)}' en '{idCapa}'.");
        if (colocacion.Variante < 0 || colocacion.Variante >= pieza.Variantes)
            throw new InvalidDataException(
                $"La pieza '{pieza.Slug}' declara variante {colocacion.Variante} fuera de 0..{pieza.Variantes - 1}.");

        // La silueta puede caer en subcelda, pero tiene que intersectar el mapa.
        float izquierda = colocacion.X - geometria.AnclaPiesX;
        float superior = colocacion.Y - geometria.AnclaPiesY;
        float derecha = izquierda + geometria.Ancho;
        float inferior = superior + geometria.Alto;
        // The inequalities are strict, so touching an edge counts as outside: a piece 2 wide with
        // foot anchor 0 passes at X = -1 (right edge 1) and fails at X = -2 (right edge 0).
        if (!float.IsFinite(izquierda) || !float.IsFinite(superior) ||
            !float.IsFinite(derecha) || !float.IsFinite(inferior) ||
            derecha <= 0 || inferior <= 0 || izquierda >= mapa.Ancho || superior >= mapa.Alto)
            throw new InvalidDataException(
                $"La pieza '{pieza.Slug}' en ({colocacion.X},{colocacion.Y}) no intersecta el mapa '{mapa.Id}'.");

        // Pieces without blocked cells end here; only blocking pieces need an integral base.
        if (geometria.HuellaBloqueada.Count == 0) return;
        // El offset se valida en su continuo y sólo entonces pasa al tipo
        // entero del mapa.
        float baseXReal = colocacion.X - geometria.AnclaCeldaReglaX;
        float baseYReal = colocacion.Y - geometria.AnclaCeldaReglaY;
        // Comparing with MathF.Truncate rejects fractional bases, so 3.5 fails while 3.0 passes.
        if (!float.IsFinite(baseXReal) || !float.IsFinite(baseYReal) ||
            baseXReal != MathF.Truncate(baseXReal) || baseYReal != MathF.Truncate(baseYReal))
            throw new InvalidDataException(
                $"La pieza bloqueante '{pieza.Slug}' no cae sobre una celda integral ({baseXReal},{baseYReal}).");
        int baseX, baseY;
        // Inside checked, a float outside the int range throws OverflowException instead of
        // producing an undefined value.
        try { baseX = checked((int)baseXReal); baseY = checked((int)baseYReal); }
        catch (OverflowException ex) { throw new InvalidDataException(
            $"La base integral de '{pieza.Slug}' no cabe en int ({baseXReal},{baseYReal}).", ex); }
        foreach (var (ox, oy) in geometria.HuellaBloqueada)
        {
            int x, y;
            // Offsets are added with overflow checks before the bounds test, so a wrapped sum
            // cannot land back inside the map.
            try { x = checked(baseX + ox); y = checked(baseY + oy); }
            catch (OverflowException ex) { throw new InvalidDataException(
                $"La huella de '{pieza.Slug}' desborda desde ({baseX},{baseY}).", ex); }
            if (x < 0 || y < 0 || x >= mapa.Ancho || y >= mapa.Alto ||
                mapa.CasillaEn(new Posicion(x, y, mapa.Piso)) != '#')
                throw new InvalidDataException(
                    $"La pieza bloqueante '{pieza.Slug}' requiere una celda bloqueada valida en ({x},{y}).");
        }
    }

    /// <summary>
    /// Requires an object and returns its fields keyed ordinally. Any name not in permitidos is
    /// rejected, a repeated name fails through TryAdd, and every name in requeridos must be
    /// present. Names are compared case-sensitively.
    /// </summary>
    private static Dictionary<string, JsonElement> ExigirObjeto(JsonElement elemento,
        string contexto, string[] permitidos, string[] requeridos)
    {
        if (elemento.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"Cada {contexto} debe ser un objeto.");
        var campos = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var propiedad in elemento.EnumerateObject())
        {
            if (!permitidos.Contains(propiedad.Name))
                throw new InvalidDataException($"Campo desconocido '{propiedad.Name}' en {contexto}.");
            if (!campos.TryAdd(propiedad.Name, propiedad.Value))
                throw new InvalidDataException($"Campo duplicado '{propiedad.Name}' en {contexto}.");
        }
        foreach (var campo in requeridos)
            if (!campos.ContainsKey(campo))
                throw new InvalidDataException($"Falta '{campo}' en {contexto}.");
        return campos;
    }

    /// <summary>
    /// Lenient by design: it never throws, returning the id of the first object entry whose id is a
    /// string, or null. Compilar uses it only for an error message.
    /// </summary>
    private static string? NombrePrimeraCapa(JsonElement visual)
    {
        if (visual.ValueKind != JsonValueKind.Object ||
            !visual.TryGetProperty("capas", out var capas) ||
            capas.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var entrada in capas.EnumerateArray())
            if (entrada.ValueKind == JsonValueKind.Object &&
                entrada.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                return id.GetString();
        return null;
    }

    /// <summary>
    /// Only JSON strings are accepted; GetString returns a non-null value for that kind.
    /// </summary>
    private static string Texto(JsonElement e, string campo) =>
        e.ValueKind == JsonValueKind.String ? e.GetString()!
            : throw new InvalidDataException($"'{campo}' debe ser texto.");
    /// <summary>
    /// Accepts JSON numbers that TryGetSingle can read; callers still check finiteness where it
    /// matters.
    /// </summary>
    private static float Numero(JsonElement e, string campo) =>
        e.ValueKind == JsonValueKind.Number && e.TryGetSingle(out var v)
            ? v : throw new InvalidDataException($"'{campo}' debe ser un numero representable.");
    /// <summary>
    /// Rejects fractional numbers such as 1.5 and values outside the Int32 range.
    /// </summary>
    private static int Entero(JsonElement e, string campo) =>
        e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v)
            ? v : throw new InvalidDataException($"'{campo}' debe ser entero.");
    /// <summary>
    /// Only true and false literals are accepted, so strings such as "true" fail.
    /// </summary>
    private static bool Booleano(JsonElement e, string campo) =>
        e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean()
            : throw new InvalidDataException($"'{campo}' debe ser booleano.");
}
