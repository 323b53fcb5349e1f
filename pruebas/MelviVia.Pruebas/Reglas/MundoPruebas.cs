/*
 * Tests the world rules: movement on a character grid, the round trip of compressed author maps,
 * and the visual piece catalogue built from an identity log plus piece JSON. They also cover the
 * collision rows composed from a zone, the visual plan and its tile projection against an atlas
 * manifest, and the coherence reading with step distances. The fixtures are constants: Identidad,
 * the two pieces, the 4x3 meadow Zona and the manifest builder. Each test builds its own catalogue
 * through Catalogo(), so no mutable state is shared between tests.
 */
using System.Text.Json;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Pruebas.Reglas;

/// <summary>El mundo de 002: movimiento, mapa de autor, catálogo de piezas, plano visual, coherencia y atlas.</summary>
public class MundoPruebas
{
    /// <summary>
    /// Uid of the grass piece. Zone JSON refers to it by its slug "hierba", and the identity log
    /// maps that slug to this uid.
    /// </summary>
    private const string Hierba = "pz_0000000000000001";
    private const string Barril = "pz_0000000000000002";

    /// <summary>
    /// JSON Lines event log. Events 1 to 3 assign uids to slugs and assets, and event 4 retires the
    /// third uid. That is why both the slug "farol" and its uid must fail with
    /// PiezaVisualRetiradaException in the resolution test.
    /// </summary>
    private const string Identidad =
        """{"version":1,"seq":1,"evento":"assign","uid":"pz_0000000000000001","slug":"hierba","asset":"hierba_base"}""" + "\n" +
        """{"version":1,"seq":2,"evento":"assign","uid":"pz_0000000000000002","slug":"barril","asset":"barril_roble"}""" + "\n" +
        """{"version":1,"seq":3,"evento":"assign","uid":"pz_0000000000000003","slug":"farol","asset":"farol_viejo"}""" + "\n" +
        """{"version":1,"seq":4,"evento":"retire","uid":"pz_0000000000000003"}""" + "\n";

    /// <summary>
    /// Grass sits on the decal layer with an empty blocked footprint, so painting the whole meadow
    /// with it blocks no cell.
    /// </summary>
    private const string PiezaHierba =
        """{"uid":"pz_0000000000000001","banco":"stamp","ancho":1,"alto":1,"anclaPiesX":0.5,"anclaPiesY":1,"anclaCeldaReglaX":0.5,"anclaCeldaReglaY":1,"capas":["decal"],"variantes":1,"huellaBloqueada":[],"categoria":"terrenos","familia":"hierba"}""";

    /// <summary>
    /// Barrel on the volumen layer with footprint [[0,0]], which blocks its own cell. This is what
    /// turns cell (2,1) into '#' when collision is composed.
    /// </summary>
    private const string PiezaBarril =
        """{"uid":"pz_0000000000000002","banco":"stamp","ancho":1,"alto":1,"anclaPiesX":0.5,"anclaPiesY":1,"anclaCeldaReglaX":0.5,"anclaCeldaReglaY":1,"capas":["volumen"],"variantes":1,"huellaBloqueada":[[0,0]]}""";

    /// <summary>
    /// Hierba first, then barril; the hash test swaps this order to show the signature does not
    /// depend on it.
    /// </summary>
    private static readonly string[] Piezas = [PiezaHierba, PiezaBarril];

    // Una pradera de 4x3 con un barril que bloquea la casilla (2,1).
    private const string Zona = """
        {"id":"prado","piso":0,"nivelEntrada":1,"entrada":{"x":0,"y":0},
         "mapa":{"ancho":4,"alto":3,"relleno":".","tramos":[]},
         "visual":{"version":1,"bioma":"prado","semilla":7,"capas":[
           {"id":"suelo","tipo":"terreno","paleta":[{"pieza":"hierba","variante":0,"rotacionCuartos":0}],
            "tramos":[[0,0,0,4],[0,0,1,4],[0,0,2,4]]},
           {"id":"objetos","tipo":"props","capa":"volumen","elementos":[{"instancia":"barril_1","pieza":"barril","x":2.5,"y":2}]}]}}
        """;

    /// <summary>
    /// The identity log goes in as a JSON string, because Serialize escapes its quotes and
    /// newlines. The piece objects are spliced raw into the array, and the $$ raw string keeps
    /// single braces as literal JSON.
    /// </summary>
    private static string Paquete(params string[] piezas) =>
        $$"""{"version":1,"identidad":{{JsonSerializer.Serialize(Identidad)}},"piezas":[{{string.Join(',', piezas)}}]}""";

    /// <summary>
    /// Built fresh on every call, so comparisons of HuellaSha256 between calls show the hash
    /// depends only on content.
    /// </summary>
    private static CatalogoPiezasVisuales Catalogo() => CatalogoPiezasVisuales.DesdePaquete(Paquete(Piezas));

    /// <summary>
    /// Rows are indexed by y and characters by x, with Norte lowering y. (1,1) Norte hits the '#'
    /// at (1,0), and (0,1) Oeste reaches x = -1. (0,0) Sureste lands on the free (1,1) but is
    /// refused because the side cell (1,0) is blocked. From (2,1), Noroeste targets the blocked
    /// (1,0) itself, which reports TerrenoBloqueado even though its side cells are free.
    /// </summary>
    [Theory]
    [InlineData(1, 1, Direccion.Este, ReglasMovimiento.Resultado.Permitido)]
    [InlineData(1, 1, Direccion.Norte, ReglasMovimiento.Resultado.TerrenoBloqueado)]
    [InlineData(0, 1, Direccion.Oeste, ReglasMovimiento.Resultado.FueraDelMapa)]
    [InlineData(2, 1, Direccion.Noroeste, ReglasMovimiento.Resultado.TerrenoBloqueado)]
    [InlineData(0, 0, Direccion.Sureste, ReglasMovimiento.Resultado.EsquinaInvalida)]
    public void El_movimiento_respeta_terreno_bordes_y_esquinas(int x, int y, Direccion direccion, ReglasMovimiento.Resultado esperado)
    {
        var mapa = new MapaZona("m", 0, [".#..", "....", "#..."]);
        Assert.Equal(esperado, ReglasMovimiento.Comprobar(mapa, new Posicion(x, y), direccion));
    }

    [Fact]
    public void El_mapa_de_autor_se_expande_como_se_comprimio()
    {
        // Rows mix four characters, so runs of several different values must survive Comprimir and
        // Expandir.
        string[] filas = ["..#.", ".~~.", "cc.A"];
        using var json = JsonDocument.Parse(MapaAutor.Comprimir(filas).AJson());
        Assert.Equal(filas, MapaAutor.Expandir(json.RootElement));
        // Expandir also accepts a plain array of rows and returns them unchanged.
        using var lista = JsonDocument.Parse("""["..#.",".~~."]""");
        Assert.Equal(new[] { "..#.", ".~~." }, MapaAutor.Expandir(lista.RootElement));
    }

    [Fact]
    public void Un_tramo_fuera_del_mapa_no_se_expande()
    {
        // Read like the visual layer's runs (value, x, y, length), this run starts at x=1 and
        // needs two cells. In a map two wide it would reach x=2, past the edge.
        using var json = JsonDocument.Parse("""{"ancho":2,"alto":1,"relleno":".","tramos":[["#",1,0,2]]}""");
        Assert.Throws<InvalidDataException>(() => MapaAutor.Expandir(json.RootElement));
    }

    [Fact]
    public void La_zona_se_compone_compila_y_proyecta_contra_el_catalogo_y_el_atlas()
    {
        var catalogo = Catalogo();
        using var zona = JsonDocument.Parse(Zona);
        var visual = zona.RootElement.GetProperty("visual");
        // The author map is all '.', and Componer adds the barrel's footprint. Its feet at (2.5,
        // 2), with feet anchor (0.5, 1), fall in cell (2,1), giving "..#." as the middle row.
        var filas = ComposicionColisionZona.Componer(MapaAutor.Expandir(zona.RootElement.GetProperty("mapa")), visual, catalogo);
        Assert.Equal(new[] { "....", "..#.", "...." }, filas);

        var plano = CompiladorPlanoVisualZona.Compilar(visual, new MapaZona("prado", 0, filas), catalogo);
        // 12 = 4x3: the three terrain runs of length 4 cover every cell once.
        Assert.Equal(12, plano.Terreno.Count);
        // The slug "hierba" in the palette resolves to the grass uid and to asset hierba_base from
        // the first identity event.
        Assert.All(plano.Terreno, c => Assert.Equal((Hierba, "hierba_base"), (c.Pieza, c.Asset)));
        var barril = Assert.Single(plano.Props);
        Assert.Equal((Barril, CapaVisual.Volumen), (barril.Pieza, barril.Capa));
        // The plan carries the catalogue hash, and the manifest below is built with that same
        // hash.
        Assert.Equal(catalogo.HuellaSha256, plano.CatalogoSha256);

        // A single frame with 0 ms is accepted, unlike two frames at 0 ms in the rejection theory.
        var atlas = ManifiestoAtlasTile.DesdeJson(Manifiesto(catalogo.HuellaSha256, "[[0,0]]", 0));
        // (3,2) falls in chunk (0,0) of 32 cells, so the whole 4x3 zone is projected.
        var proyeccion = ProyectorTileHibrido.Proyectar(plano, catalogo, atlas, CoordenadaChunk.Desde(new Posicion(3, 2)));
        Assert.Equal(12, proyeccion.Celdas.Count);
        Assert.All(proyeccion.Celdas, c => Assert.Equal((EstratoTile.Terreno, new ClaveAtlasTile(Hierba, 0, 0)), (c.Estrato, c.Clave)));
        // The barrel is the only prop, index 0. It is listed among IndicesPropsLibres rather than
        // as one of the 12 tile cells, which are all terrain.
        Assert.Equal(new[] { 0 }, proyeccion.IndicesPropsLibres);
        Assert.Equal(new RegionAtlasTile(0, 0), atlas.Resolver(new ClaveAtlasTile(Hierba, 0, 0)).Fotogramas[0]);
    }

    [Fact]
    public void La_coherencia_lee_materiales_cubiertas_y_piezas()
    {
        using var zona = JsonDocument.Parse(Zona);
        var leida = ZonaParaCoherencia.Leer(zona.RootElement, Catalogo());
        Assert.All(leida.Terreno, material => Assert.Equal("hierba", material));
        Assert.False(leida.Transitable(2, 1));
        // Covered cells are a flat array of width 4, so index i is cell (i % 4, i / 4). Only i =
        // 6, that is (2,1), is covered.
        Assert.Equal(new[] { (2, 1) }, Enumerable.Range(0, 12).Where(i => leida.Cubiertas[i]).Select(i => (i % 4, i / 4)));
        var pieza = Assert.Single(leida.Piezas);
        // The feet at (2.5, 2) become cell (2,1). ConHuella follows from the barrel's non-empty
        // footprint.
        Assert.Equal(("barril_1", 2, 1, true, true, false), (pieza.Instancia, pieza.PieX, pieza.PieY, pieza.Volumen, pieza.ConHuella, pieza.EsMuro));
    }

    [Fact]
    public void Los_pasos_desde_la_llegada_rodean_lo_bloqueado_como_anda_el_jugador()
    {
        using var zona = JsonDocument.Parse(Zona);
        var pasos = CoherenciaZona.PasosDesde(ZonaParaCoherencia.Leer(zona.RootElement, Catalogo()), [(0, 0)]);
        // Distances use the index y*4+x. (1,1) takes 1 diagonal step and the blocked (2,1) stays
        // at int.MaxValue. (3,1) needs 4 steps, not 3: the diagonal from (2,0) to (3,1) has the
        // blocked (2,1) as a side cell, so the path must go through (3,0), as in the movement
        // corner rule.
        Assert.Equal((1, int.MaxValue, 4), (pasos[1 * 4 + 1], pasos[1 * 4 + 2], pasos[1 * 4 + 3]));
    }

    [Fact]
    public void La_carpeta_y_el_paquete_del_mismo_catalogo_firman_igual()
    {
        // A temporary folder with the same identity log and piece files; it is deleted in the
        // finally block even when an assertion fails.
        var carpeta = Directory.CreateTempSubdirectory("piezas_");
        try
        {
            File.WriteAllText(Path.Combine(carpeta.FullName, "identidad.jsonl"), Identidad);
            Directory.CreateDirectory(Path.Combine(carpeta.FullName, "piezas"));
            for (var i = 0; i < Piezas.Length; i++)
                File.WriteAllText(Path.Combine(carpeta.FullName, "piezas", $"p{i}.json"), Piezas[i]);
            var desdeCarpeta = CatalogoPiezasVisuales.DesdeDirectorio(
                Path.Combine(carpeta.FullName, "piezas"), Path.Combine(carpeta.FullName, "identidad.jsonl"));
            Assert.Equal(Catalogo().HuellaSha256, desdeCarpeta.HuellaSha256);
            // Reversing the piece order keeps the hash, and dropping the barrel changes it.
            Assert.Equal(Catalogo().HuellaSha256, CatalogoPiezasVisuales.DesdePaquete(Paquete(Piezas[1], Piezas[0])).HuellaSha256);
            Assert.NotEqual(Catalogo().HuellaSha256, CatalogoPiezasVisuales.DesdePaquete(Paquete(Piezas[0])).HuellaSha256);
        }
        finally
        {
            carpeta.Delete(recursive: true);
        }
    }

    [Theory]
    [InlineData("desconocida", typeof(ReferenciaPiezaVisualDesconocidaException))]
    [InlineData("farol", typeof(PiezaVisualRetiradaException))]
    [InlineData("pz_0000000000000003", typeof(PiezaVisualRetiradaException))]
    public void Una_referencia_desconocida_o_retirada_no_se_resuelve(string referencia, Type excepcion)
    {
        Assert.Throws(excepcion, () => Catalogo().Resolver(referencia));
        // IntentarPorUid reports false for all three references, both unknown and retired, without
        // throwing.
        Assert.False(Catalogo().IntentarPorUid(referencia, out _));
    }

    [Fact]
    public void Una_pieza_ausente_tumba_la_compilacion_de_la_capa()
    {
        // Only the prop element names "barril", so only the object layer refers to a missing
        // piece. The map passed already has the blocked cell, because Componer is not called here.
        using var zona = JsonDocument.Parse(Zona.Replace("\"pieza\":\"barril\"", "\"pieza\":\"tonel\""));
        var error = Assert.Throws<InvalidDataException>(() => CompiladorPlanoVisualZona.Compilar(
            zona.RootElement.GetProperty("visual"), new MapaZona("prado", 0, ["....", "..#.", "...."]), Catalogo()));
        Assert.Contains("tonel", error.Message);
    }

    /// <summary>
    /// The cases are a complete piece with an empty identity log, an unknown version, an unexpected
    /// top-level property, and a piece with only its uid.
    /// </summary>
    [Theory]
    [InlineData("""{"version":1,"identidad":"","piezas":[""" + PiezaHierba + "]}")]
    [InlineData("""{"version":2,"identidad":"","piezas":[]}""")]
    [InlineData("""{"version":1,"identidad":"","piezas":[],"extra":1}""")]
    [InlineData("""{"version":1,"identidad":"","piezas":[{"uid":"pz_0000000000000001"}]}""")]
    public void Un_paquete_invalido_se_rechaza(string paquete)
    {
        Assert.Throws<InvalidDataException>(() => CatalogoPiezasVisuales.DesdePaquete(paquete));
    }

    [Fact]
    public void Los_tokens_de_capa_van_y_vuelven()
    {
        Assert.Equal("frente", CatalogoPiezasVisuales.CapaToken(CapaVisual.Frente));
        Assert.Equal(CapaVisual.Frente, CatalogoPiezasVisuales.LeerCapa("frente"));
        Assert.Equal("suelo_legacy", CatalogoPiezasVisuales.BancoToken(BancoPiezaVisual.SueloLegacy));
        Assert.Equal(TransicionTerrenoVisual.CaminoLegacy, CatalogoPiezasVisuales.LeerTransicion("camino_legacy"));
        // Reading layer tokens is case-sensitive: "Frente" is refused although "frente" is read.
        Assert.Throws<InvalidDataException>(() => CatalogoPiezasVisuales.LeerCapa("Frente"));
    }

    /// <summary>
    /// Chunks are 32 cells and the index rounds down. x = -1 gives chunk -1 with origin -32, y = 33
    /// gives 1, and -32 gives -1. The floor (piso) 1 is kept in the coordinate.
    /// </summary>
    [Theory]
    [InlineData(-1, 33, -1, 1)]
    [InlineData(31, -32, 0, -1)]
    [InlineData(64, 0, 2, 0)]
    public void El_chunk_de_una_posicion_redondea_hacia_abajo(int x, int y, int chunkX, int chunkY)
    {
        var chunk = CoordenadaChunk.Desde(new Posicion(x, y, 1));
        Assert.Equal(new CoordenadaChunk(chunkX, chunkY, 1), chunk);
        Assert.Equal((chunkX * 32, chunkY * 32), (chunk.OrigenX, chunk.OrigenY));
    }

    [Theory]
    [InlineData("[[0,0],[2,0]]", 100)]
    [InlineData("[[0,0],[1,0]]", 0)]
    [InlineData("[[0,0]]", 50)]
    public void El_manifiesto_rechaza_animaciones_mal_formadas(string fotogramas, int ms)
    {
        // The refused cases are frames [0,0] then [2,0], which skip column 1; two frames at 0 ms;
        // and a single frame with a nonzero ms.
        Assert.Throws<InvalidDataException>(() => ManifiestoAtlasTile.DesdeJson(Manifiesto(new string('a', 64), fotogramas, ms)));
    }

    [Fact]
    public void El_manifiesto_no_resuelve_una_clave_que_no_tiene()
    {
        var atlas = ManifiestoAtlasTile.DesdeJson(Manifiesto(new string('a', 64), "[[0,0],[1,0]]", 120));
        Assert.Equal(2, atlas.Resolver(new ClaveAtlasTile(Hierba, 0, 0)).Fotogramas.Count);
        // The manifest only has variant 0, so variant 1 throws KeyNotFoundException instead of
        // falling back.
        Assert.Throws<KeyNotFoundException>(() => atlas.Resolver(new ClaveAtlasTile(Hierba, 1, 0)));
    }

    [Fact]
    public void Cada_vocacion_tiene_su_forma_y_su_hoja()
    {
        Assert.Equal(FormaCriatura.PersonajeCombatiente, FormasPersonaje.De(Vocacion.Combatiente));
        Assert.Equal("personaje_combatiente", FormasPersonaje.Hoja(FormaCriatura.PersonajeCombatiente));
        Assert.True(FormasPersonaje.EsPersonaje(FormaCriatura.PersonajeCombatiente) && FormasPersonaje.EsPersonaje(FormaCriatura.Personaje));
        Assert.False(FormasPersonaje.EsPersonaje(FormaCriatura.NpcTenderoAlbor) || FormasPersonaje.EsPersonaje(FormaCriatura.Lobo));
        Assert.True(FormasNpc.EsNpc(FormaCriatura.NpcTenderoAlbor) && !FormasNpc.EsNpc(FormaCriatura.JefeDragon));
    }

    /// <summary>
    /// A 4x1 atlas of 64-pixel tiles with one entry for grass, variant 0 and rotation 0. The
    /// catalogue hash, frames and ms come from the caller.
    /// </summary>
    private static string Manifiesto(string catalogoSha256, string fotogramas, int ms) => $$"""
        {"version":1,"tilePx":64,"imagen":"atlas.png","imagenSha256":"{{new string('b', 64)}}",
         "catalogoSha256":"{{catalogoSha256}}","columnas":4,"filas":1,
         "entradas":[{"pieza":"{{Hierba}}","variante":0,"rotacionCuartos":0,"fotogramas":{{fotogramas}},"ms":{{ms}}}]}
        """;
}
