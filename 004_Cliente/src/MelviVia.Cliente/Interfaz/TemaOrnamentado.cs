/*
 * Loads a fixed set of HUD textures from one resource folder and builds an immutable theme that
 * draws HUD pieces onto a caller-supplied CanvasItem. Cargar is the only way to build an instance:
 * it fills a dictionary keyed by resource path and throws InvalidOperationException on the first
 * path that is missing or fails to load, so no partly loaded theme is ever built. The private
 * constructor reads each texture back by that same key, builds nine-slice style boxes, caches the
 * mean luminance of the metal textures and generates a procedural grain texture. Drawing then
 * happens in four ways: stretching whole textures, cutting fixed source regions out of atlases,
 * tiling, or delegating to TemaCristal. The legacy hotbar texture is optional, and the methods
 * that need it throw unless Cargar was asked to include it.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace MelviVia.Cliente.Interfaz;

public sealed class TemaOrnamentado
{
    /// <summary>
    /// Every path is built from this folder, and the constructor looks textures up by the exact
    /// path strings, so a path written here must match its entry in RutasRequeridas character for
    /// character.
    /// </summary>
    private const string Carpeta = "res://Arte/interfaz";
    internal const string RutaBotonCircular = $"{Carpeta}/boton_circular.png";
    internal const string RutaRanuraCuadrada = $"{Carpeta}/ranura_cuadrada.png";
    /// <summary>
    /// Used twice in CrearEstiloRanura: as the nine-slice margin on all four sides and as the left
    /// and right content margin.
    /// </summary>
    internal const float MargenTexturaRanura = 10f;
    internal const string RutaMarcoVentana = $"{Carpeta}/marco_ventana.png";
    internal const string RutaBarraTitulo = $"{Carpeta}/barra_titulo.png";
    internal const string RutaCubetaBarra = $"{Carpeta}/cubeta_barra.png";
    internal const string RutaRematePunta = $"{Carpeta}/remate_punta.png";
    internal const string RutaMetalMarco = $"{Carpeta}/metal_marco.png";
    internal const string RutaMetalCanto = $"{Carpeta}/metal_canto.png";
    internal const string RutaMetalHueco = $"{Carpeta}/metal_hueco.png";
    /// <summary>
    /// Deliberately absent from RutasRequeridas: it is only loaded when Cargar is called with
    /// incluirHotbarLegada set to true.
    /// </summary>
    internal const string RutaHotbarLegada = $"{Carpeta}/hotbar.png";
    internal const string RutaHotbarMareaMarcoCompleto = $"{Carpeta}/hotbar_marea_marco_completo.png";
    internal const string RutaHotbarMareaRanura = $"{Carpeta}/hotbar_marea_ranura.png";
    internal const string RutaHudIzquierdoMarea = $"{Carpeta}/hud_izquierdo_marea.png";
    internal const string RutaPanelEquipoMarea = $"{Carpeta}/panel_equipo_referencia.png";
    internal const string RutaBandejaUtilidadesReferencia = $"{Carpeta}/bandeja_utilidades_referencia.png";
    private const float AnchoBandejaCompacta = 110f;

    // Margen de nueve cortes del marco de ventana.
    internal const float MargenTexturaVentana = 16f;
    // Margen de nueve cortes de la barra de título.
    internal const float MargenTexturaTitulo = 24f;
    /// <summary>
    /// Nine-slice margin of the bar trough texture: 8 pixels on each side keep their size, and only
    /// the middle band stretches.
    /// </summary>
    internal const float MargenTexturaCubeta = 8f;
    private readonly Texture2D _estado;
    private readonly Texture2D _riel;
    private readonly Texture2D _panelDerecho;
    private readonly Texture2D _minimapa;
    private readonly Texture2D _equipoInventario;
    /// <summary>
    /// The only texture field that can be null, because the constructor fills it with TryGetValue
    /// instead of the indexer.
    /// </summary>
    private readonly Texture2D _hotbarLegada;
    private readonly Texture2D _utilidades;
    private readonly Texture2D _botonCircular;
    private readonly Texture2D _rematePunta;
    private readonly StyleBoxTexture _estiloVentana;
    private readonly StyleBoxTexture _estiloTitulo;
    private readonly StyleBoxTexture _estiloCubeta;
    private readonly StyleBoxTexture _estiloRanuraCelda;
    private readonly Texture2D _grano;
    // El metal del fondo.
    private readonly Texture2D _metalMarco;
    private readonly Texture2D _metalCanto;
    private readonly Texture2D _metalHueco;
    private readonly Texture2D _hotbarMareaMarcoCompleto;
    private readonly Texture2D _hotbarMareaRanura;
    private readonly Texture2D _hudIzquierdoMarea;
    private readonly Texture2D _panelEquipoMarea;
    private readonly Texture2D _bandejaUtilidadesReferencia;
    // La luminancia media de cada recurso de metal.
    private readonly float _luzMarco;
    private readonly float _luzCanto;
    private readonly float _luzHueco;
    /// <summary>
    /// Fraction of the casilla's smaller side left as an empty border around an equipment
    /// silhouette; for a 50x40 casilla that is 40 * 0.08 = 3.2 pixels per side.
    /// </summary>
    private const float AireSiluetaEquipo = 0.08f;
    /// <summary>
    /// Side of the square generated grain image, and also the tiling step in DibujarGrano, so each
    /// tile covers exactly one copy of the grain.
    /// </summary>
    private const int LadoGrano = 256;

    /// <summary>
    /// Expects every path in RutasRequeridas as a key; a missing key makes the indexer throw
    /// KeyNotFoundException, which is why instances come only from Cargar.
    /// </summary>
    private TemaOrnamentado(IReadOnlyDictionary<string, Texture2D> texturas)
    {
        _estado = texturas[$"{Carpeta}/estado.png"];
        _riel = texturas[$"{Carpeta}/riel_izquierdo.png"];
        _panelDerecho = texturas[$"{Carpeta}/panel_derecho.png"];
        _minimapa = texturas[$"{Carpeta}/minimapa.png"];
        _equipoInventario = texturas[$"{Carpeta}/equipo_inventario.png"];
        // Leaves _hotbarLegada null when the legacy hotbar was not requested; the methods that use
        // it check for that case.
        texturas.TryGetValue(RutaHotbarLegada, out _hotbarLegada);
        _utilidades = texturas[$"{Carpeta}/utilidades.png"];
        _botonCircular = texturas[RutaBotonCircular];
        _rematePunta = texturas[RutaRematePunta];
        _estiloVentana = NueveCortes(texturas[RutaMarcoVentana], MargenTexturaVentana);
        _estiloTitulo = NueveCortes(texturas[RutaBarraTitulo], MargenTexturaTitulo);
        // A multiplier below 1 on every channel darkens the title texture instead of drawing it at
        // its stored brightness.
        _estiloTitulo.ModulateColor = new Color(0.38f, 0.36f, 0.33f);
        _estiloCubeta = NueveCortes(texturas[RutaCubetaBarra], MargenTexturaCubeta);
        // The grain is generated in code, not loaded, so it is the one texture with no entry in
        // RutasRequeridas.
        _grano = GranoDeMaterial();
        _metalMarco = texturas[RutaMetalMarco];
        _metalCanto = texturas[RutaMetalCanto];
        _metalHueco = texturas[RutaMetalHueco];
        _hotbarMareaMarcoCompleto = texturas[RutaHotbarMareaMarcoCompleto];
        _hotbarMareaRanura = texturas[RutaHotbarMareaRanura];
        _hudIzquierdoMarea = texturas[RutaHudIzquierdoMarea];
        _panelEquipoMarea = texturas[RutaPanelEquipoMarea];
        _bandejaUtilidadesReferencia = texturas[RutaBandejaUtilidadesReferencia];
        // Luminance is measured once here, so the metal-drawing methods divide by a cached value
        // instead of reading pixels on every draw.
        _luzMarco = LuzMedia(_metalMarco);
        _luzCanto = LuzMedia(_metalCanto);
        _luzHueco = LuzMedia(_metalHueco);
        // La casilla vacía, recortada del atlas de equipo e inventario.
        var atlasVacío = new AtlasTexture { Atlas = _equipoInventario, Region = FuenteRanuraVacia, FilterClip = true };
        // The atlas region is 44x46, so 8-pixel corners leave a 28x30 middle that stretches to any
        // slot size.
        _estiloRanuraCelda = NueveCortes(atlasVacío, 8f);
        _estiloRanuraCelda.DrawCenter = false;  // queda sólo el borde del atlas
        _estiloRanuraCelda.ModulateColor = new Color(0.78f, 0.75f, 0.7f);
        _estiloVentana.ModulateColor = new Color(0.76f, 0.74f, 0.71f, 1f);
    }

    // Las esquinas quedan como están; los bordes se estiran.
    private static StyleBoxTexture NueveCortes(Texture2D textura, float margen) => new()
    {
        Texture = textura,
        TextureMarginLeft = margen,
        TextureMarginTop = margen,
        TextureMarginRight = margen,
        TextureMarginBottom = margen,
        DrawCenter = true,
    };

    /// <summary>
    /// Carga los recursos obligatorios del HUD; la hotbar legada sólo se exige si se pide.
    /// </summary>
    public static TemaOrnamentado Cargar(bool incluirHotbarLegada = false)
    {
        // Capacity is sized to the final count: all required paths, plus one if the legacy hotbar
        // is requested.
        var texturas = new Dictionary<string, Texture2D>(RutasRequeridas.Count + (incluirHotbarLegada ? 1 : 0));
        foreach (var ruta in RutasRequeridas)
        {
            // The existence check comes before loading so that a missing file and a file Godot
            // cannot load produce different messages.
            if (!ResourceLoader.Exists(ruta))
                throw new System.InvalidOperationException($"Falta el recurso obligatorio del HUD: {ruta}");
            var textura = GD.Load<Texture2D>(ruta)
                ?? throw new System.InvalidOperationException($"Godot no pudo cargar el recurso del HUD: {ruta}");
            texturas.Add(ruta, textura);
        }

        if (incluirHotbarLegada)
        {
            if (!ResourceLoader.Exists(RutaHotbarLegada))
                throw new System.InvalidOperationException($"Falta el recurso obligatorio del HUD: {RutaHotbarLegada}");
            var legada = GD.Load<Texture2D>(RutaHotbarLegada)
                ?? throw new System.InvalidOperationException($"Godot no pudo cargar el recurso del HUD: {RutaHotbarLegada}");
            texturas.Add(RutaHotbarLegada, legada);
        }

        // The dictionary now holds every key the constructor reads, plus the optional legacy
        // hotbar.
        return new TemaOrnamentado(texturas);
    }

    /// <summary>
    /// Static and independent of any instance, so it can be called without going through Cargar;
    /// each call builds a new StyleBoxTexture with the given tint.
    /// </summary>
    internal static StyleBoxTexture CrearEstiloRanura(Color tinte)
    {
        if (!ResourceLoader.Exists(RutaRanuraCuadrada))
            throw new System.InvalidOperationException("Falta el recurso obligatorio del HUD: res://Arte/interfaz/ranura_cuadrada.png");
        var textura = GD.Load<Texture2D>(RutaRanuraCuadrada)
            ?? throw new System.InvalidOperationException("Godot no pudo cargar el recurso del HUD: res://Arte/interfaz/ranura_cuadrada.png");
        return CrearEstiloRanura(textura, tinte);
    }

    /// <summary>
    /// The content is inset 10 pixels horizontally but only 4 pixels vertically, so text inside a
    /// slot gets more room in height than its frame margin.
    /// </summary>
    private static StyleBoxTexture CrearEstiloRanura(Texture2D textura, Color tinte) => new()
    {
        Texture = textura,
        ModulateColor = tinte,
        TextureMarginLeft = MargenTexturaRanura,
        TextureMarginTop = MargenTexturaRanura,
        TextureMarginRight = MargenTexturaRanura,
        TextureMarginBottom = MargenTexturaRanura,
        ContentMarginLeft = MargenTexturaRanura,
        ContentMarginRight = MargenTexturaRanura,
        ContentMarginTop = 4f,
        ContentMarginBottom = 4f,
        DrawCenter = true,
    };

    public void DibujarBotonCircular(CanvasItem lienzo, Rect2 zona) =>
        TemaCristal.BotonCircular(lienzo, zona);

    /// <summary>
    /// DrawTextureRect with tile set to false stretches the whole texture to the zone and does not
    /// keep the aspect ratio.
    /// </summary>
    public void DibujarMarcoCompletoHotbarMarea(CanvasItem lienzo, Rect2 zona)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        lienzo.DrawTextureRect(_hotbarMareaMarcoCompleto, zona, false);
    }

    public void DibujarRanuraHotbarMarea(CanvasItem lienzo, Rect2 zona)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        lienzo.DrawTextureRect(_hotbarMareaRanura, zona, false);
    }

    public void DibujarHudIzquierdoMarea(CanvasItem lienzo, Rect2 zona)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        lienzo.DrawTextureRect(_hudIzquierdoMarea, zona, false);
    }

    /// <summary>
    /// Dibuja UNA cavidad de equipo, recortada del panel de equipo por su índice y centrada
    /// en la casilla conservando su proporción.
    /// </summary>
    internal void DibujarSiluetaEquipoAprobada(CanvasItem lienzo, int cavidad, Rect2 casilla)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        // Casting to uint turns any negative index into a very large value, so one comparison
        // rejects both values below 0 and values of 9 or more.
        if ((uint)cavidad >= (uint)SiluetasEquipoAprobadas.Length)
            throw new System.ArgumentOutOfRangeException(nameof(cavidad));

        var origen = SiluetasEquipoAprobadas[cavidad];
        // Margen proporcional al lado menor de la casilla.
        var margenH = Mathf.Min(casilla.Size.X, casilla.Size.Y) * AireSiluetaEquipo;
        var area = casilla.Grow(-margenH);
        // A casilla so small that the margin uses it up draws nothing instead of a rectangle with
        // a negative size.
        if (area.Size.X <= 0f || area.Size.Y <= 0f) return;

        // Una sola escala para ambos ejes conserva la proporción de la silueta.
        var escala = Mathf.Min(area.Size.X / origen.Size.X, area.Size.Y / origen.Size.Y);
        var destino = origen.Size * escala;
        var destinoCentrado = new Rect2(area.GetCenter() - destino / 2f, destino);
        // Modulate components above 1 brighten the source texture beyond its stored colours.
        lienzo.DrawTextureRectRegion(_panelEquipoMarea, destinoCentrado, origen,
            new Color(1.65f, 1.72f, 1.78f));
    }

    /// <summary>
    /// Dibuja UNA cavidad de la pieza corporal según la política del indicador de equipo;
    /// no dibuja nada donde la política no da un parche.
    /// </summary>
    internal static void DibujarCavidadEquipo(CanvasItem lienzo, Texture2D piezaCorporal, int indice, Rect2 zona)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        System.ArgumentNullException.ThrowIfNull(piezaCorporal);
        // A null result from the policy means this index gets no patch, and the method returns
        // without drawing anything.
        if (PoliticaIndicadorEquipo.Calcular(
            indice,
            new RectanguloHud(zona.Position.X, zona.Position.Y, zona.Size.X, zona.Size.Y), ocupada: true) is not { } parche)
            return;

        lienzo.DrawTextureRectRegion(
            piezaCorporal,
            new Rect2(parche.Destino.X, parche.Destino.Y, parche.Destino.Ancho, parche.Destino.Alto),
            new Rect2(parche.Fuente.X, parche.Fuente.Y, parche.Fuente.Ancho, parche.Fuente.Alto));
    }

    // ---- El metal del fondo -------------------------------------------------------------
    // El color sale proporcionado de la luminancia media captada de cada textura.

    /// <summary>Luminancia media del recurso, en 0..1.</summary>
    private static float LuzMedia(Texture2D textura)
    {
        // If the texture's image cannot be read, 0.5 is returned as a middle value, so the tint
        // divisions stay finite.
        var imagen = textura.GetImage();
        if (imagen is null) return 0.5f;
        var suma = 0.0; var cuenta = 0;
        // Samples every fourth pixel on both axes, which reads about one pixel in sixteen.
        for (var y = 0; y < imagen.GetHeight(); y += 4)
            for (var x = 0; x < imagen.GetWidth(); x += 4)
            {
                var c = imagen.GetPixel(x, y);
                // Rec. 709 luma weights: green counts most and blue least.
                suma += 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B;
                cuenta++;
            }
        // The floor of 0.02 bounds the divisions in Estampar and DibujarPoligonoDeMetal: a
        // near-black texture scales the tint by at most 50.
        return cuenta == 0 ? 0.5f : Mathf.Max(0.02f, (float)(suma / cuenta));
    }

    private void Estampar(CanvasItem lienzo, Texture2D baldosa, float luz, Rect2 zona, Color objetivo)
    {
        // Zones smaller than one pixel on either axis are skipped.
        if (zona.Size.X < 1f || zona.Size.Y < 1f) return;
        // Modular por canal: la textura ya trae su media, así que el tinte se divide por ella.
        var tinte = new Color(objetivo.R / luz, objetivo.G / luz, objetivo.B / luz, objetivo.A);
        // The texture width serves as the tile step on both axes.
        var ancho = baldosa.GetWidth();
        for (var y = 0f; y < zona.Size.Y; y += ancho)
            for (var x = 0f; x < zona.Size.X; x += ancho)
            {
                // The last tile in each row or column is clipped to the remaining space; for
                // example, a 300-wide zone with 128-pixel tiles gets tiles 128, 128 and 44 wide.
                var trozo = new Vector2(
                    Mathf.Min(ancho, zona.Size.X - x),
                    Mathf.Min(ancho, zona.Size.Y - y));
                // The source region has the same size as the destination piece, so edge tiles are
                // cropped from the texture's corner instead of being squashed.
                lienzo.DrawTextureRectRegion(baldosa,
                    new Rect2(zona.Position + new Vector2(x, y), trozo),
                    new Rect2(Vector2.Zero, trozo),
                    tinte);
            }
    }

    /// <summary>
    /// Rellena un polígono con el metal del canto, tintado según su luminancia media.
    /// </summary>
    /// <param name="puntos">Los puntos en coordenadas de lienzo.</param>
    /// <param name="centro">Centro del lienzo: las coordenadas UV se miden desde él.</param>
    /// <param name="radio">Radio de la zona: las coordenadas UV cubren la textura una vez
    /// sobre el diámetro.</param>
    public void DibujarPoligonoDeMetal(CanvasItem lienzo, Vector2[] puntos, Vector2 centro, float radio, Color objetivo)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        System.ArgumentNullException.ThrowIfNull(puntos);
        // Fewer than three points cannot form a polygon, and a radius of zero would divide by zero
        // in the UV mapping.
        if (puntos.Length < 3 || radio <= 0f) return;

        var uv = new Vector2[puntos.Length];
        for (var i = 0; i < puntos.Length; i++)
            uv[i] = (puntos[i] - centro) / (radio * 2f) + new Vector2(0.5f, 0.5f);

        // Same luminance compensation as Estampar, using the cached luminance of the edge metal.
        var tinte = new Color(objetivo.R / _luzCanto, objetivo.G / _luzCanto,
            objetivo.B / _luzCanto, objetivo.A);
        lienzo.DrawColoredPolygon(puntos, tinte, uv, _metalCanto);
    }

    public void DibujarMetalMarco(CanvasItem lienzo, Rect2 zona, Color objetivo) =>
        TemaCristal.Superficie(lienzo, zona, 0.85f);

    public void DibujarMetalCanto(CanvasItem lienzo, Rect2 zona, Color objetivo)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        Estampar(lienzo, _metalCanto, _luzCanto, zona, objetivo);
    }

    public void DibujarMetalHueco(CanvasItem lienzo, Rect2 zona, Color objetivo) =>
        TemaCristal.Superficie(lienzo, zona, 0.42f);

    /// <summary>
    /// Grano de luz gris: tres canales sobre un valor común y un pequeño término propio por canal,
    /// para que no aparezca ningún patrón cromático.
    /// </summary>
    private static Texture2D GranoDeMaterial()
    {
        // A 256x256 RGBA8 image without mipmaps, filled pixel by pixel below.
        var imagen = Image.CreateEmpty(LadoGrano, LadoGrano, false, Image.Format.Rgba8);
        var azar = new System.Random(20260813); // semilla FIJA: el grano no cambia entre arranques
        for (var y = 0; y < LadoGrano; y++)
        for (var x = 0; x < LadoGrano; x++)
        {
            // One random value shared by all three channels of a pixel keeps them close together,
            // so the grain reads as grey.
            var comun = (float)azar.NextDouble();
            // Each call draws a fresh random value: 70% comes from the shared value and 30% is the
            // channel's own, and the result is scaled into the range 0 to 0.165.
            float Canal() => (0.7f * comun + 0.3f * (float)azar.NextDouble()) * 0.165f;
            // An alpha of 0.10 makes the grain a faint overlay on whatever is already drawn
            // beneath it.
            imagen.SetPixel(x, y, new Color(Canal(), Canal(), Canal(), 0.10f));
        }
        return ImageTexture.CreateFromImage(imagen);
    }

    /// <summary>
    /// El grano del vidrio, repetido en baldosas sobre la zona.
    /// </summary>
    public void DibujarGrano(CanvasItem lienzo, Rect2 zona)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        if (zona.Size.X < 1f || zona.Size.Y < 1f) return;
        // Tiles the grain in 256-pixel steps, clipping the last row and column like Estampar does.
        for (var y = 0f; y < zona.Size.Y; y += LadoGrano)
            for (var x = 0f; x < zona.Size.X; x += LadoGrano)
            {
                var trozo = new Vector2(
                    Mathf.Min(LadoGrano, zona.Size.X - x),
                    Mathf.Min(LadoGrano, zona.Size.Y - y));
                lienzo.DrawTextureRectRegion(
                    _grano,
                    new Rect2(zona.Position + new Vector2(x, y), trozo),
                    new Rect2(Vector2.Zero, trozo));
            }
    }

    public void DibujarVentana(CanvasItem lienzo, Rect2 zona) => TemaCristal.Marco(lienzo, zona, true);

    public void DibujarBarraTitulo(CanvasItem lienzo, Rect2 zona) => TemaCristal.Superficie(lienzo, zona, 0.75f);

    public void DibujarCubeta(CanvasItem lienzo, Rect2 zona) => TemaCristal.Ranura(lienzo, zona);

    /// <summary>
    /// La punta del remate, dibujada en la zona; hacia la izquierda se espeja en horizontal.
    /// </summary>
    public void DibujarRemate(CanvasItem lienzo, Rect2 zona, bool haciaIzquierda = false)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        // The source region starts as the whole texture.
        var region = new Rect2(Vector2.Zero, _rematePunta.GetSize());
        if (haciaIzquierda)
            region = new Rect2(new Vector2(region.End.X, region.Position.Y), new Vector2(-region.Size.X, region.Size.Y));
        lienzo.DrawTextureRectRegion(_rematePunta, zona, region);
    }

    public void DibujarRanura(CanvasItem lienzo, Rect2 zona, Color interior) => TemaCristal.Ranura(lienzo, zona);

    private static void Anillo(CanvasItem lienzo, Rect2 c, Color horizontal, Color vertical)
    {
        if (c.Size.X < 2f || c.Size.Y < 2f) return;
        lienzo.DrawRect(new Rect2(c.Position, new Vector2(c.Size.X, 1f)), horizontal);
        lienzo.DrawRect(new Rect2(new Vector2(c.Position.X, c.End.Y - 1f), new Vector2(c.Size.X, 1f)), horizontal);
        lienzo.DrawRect(new Rect2(c.Position, new Vector2(1f, c.Size.Y)), vertical);
        lienzo.DrawRect(new Rect2(new Vector2(c.End.X - 1f, c.Position.Y), new Vector2(1f, c.Size.Y)), vertical);
    }

    /// <remarks>
    /// Exige que la hotbar legada se haya cargado.
    /// </remarks>
    public void DibujarRanuraHotbar(CanvasItem lienzo, Rect2 zona)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        // Only the legacy hotbar can be absent, so this guard turns a null texture into an
        // exception that names the missing path.
        if (_hotbarLegada is null)
            throw new System.InvalidOperationException($"La hotbar legada no se cargó: {RutaHotbarLegada}");
        // Only the fixed 64x64 slot region is cut from the legacy hotbar texture and stretched to
        // the zone.
        lienzo.DrawTextureRectRegion(_hotbarLegada, zona, FuenteRanuraHotbar);
    }

    /// <summary>La casilla vacía en el atlas de equipo e inventario.</summary>
    internal static readonly Rect2 FuenteRanuraVacia = new(18f, 300f, 44f, 46f);
    /// <summary>La ranura en la textura de la hotbar legada.</summary>
    internal static readonly Rect2 FuenteRanuraHotbar = new(596f, 21f, 64f, 64f);
    /// <summary>El divisor en el atlas de equipo e inventario.</summary>
    internal static readonly Rect2 FuenteDivisor = new(14f, 216f, 192f, 24f);

    public void DibujarDivisor(CanvasItem lienzo, Rect2 zona)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        // Cuts the fixed divider region out of the equipment and inventory atlas and stretches it
        // to the zone.
        lienzo.DrawTextureRectRegion(_equipoInventario, zona, FuenteDivisor);
    }

    public void DibujarRegionEstado(CanvasItem lienzo, Rect2 destino, Rect2 fuente)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        // The caller chooses the source region, given in pixel coordinates of the status texture.
        lienzo.DrawTextureRectRegion(_estado, destino, fuente);
    }

    public void DibujarEstado(CanvasItem lienzo, DisposicionHud disposicion)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        System.ArgumentNullException.ThrowIfNull(disposicion);
        lienzo.DrawTextureRect(_estado, disposicion.Estado, false);
    }

    /// <summary>
    /// Layers are drawn in the order written, so any later layer that overlaps an earlier one
    /// covers it.
    /// </summary>
    public void DibujarBase(CanvasItem lienzo, DisposicionHud disposicion)
    {
        System.ArgumentNullException.ThrowIfNull(lienzo);
        System.ArgumentNullException.ThrowIfNull(disposicion);
        DibujarEstado(lienzo, disposicion);
        lienzo.DrawTextureRect(_riel, disposicion.RielIzquierdo, false);
        lienzo.DrawTextureRect(_panelDerecho, disposicion.PanelDerecho, false);
        lienzo.DrawTextureRect(_minimapa, disposicion.Minimapa, false);
        lienzo.DrawTextureRect(_equipoInventario, disposicion.EquipoInventario, false);
        // This check runs after the status, left rail, right panel, minimap and equipment layers
        // are already drawn, so the base is only complete when Cargar was called with the legacy
        // hotbar.
        if (_hotbarLegada is null)
            throw new System.InvalidOperationException($"La hotbar legada no se cargó: {RutaHotbarLegada}");
        lienzo.DrawTextureRect(_hotbarLegada, disposicion.Hotbar, false);
        lienzo.DrawTextureRect(_utilidades, disposicion.Utilidades, false);
    }

    /// <summary>
    /// The instance is thrown away; the call only surfaces any missing or unloadable resource as an
    /// exception before drawing starts.
    /// </summary>
    public static void Precargar(bool incluirHotbarLegada = false) => Cargar(incluirHotbarLegada);

    private static readonly Rect2 FuenteRemateBandeja = new(0f, 0f, 13f, 61f);
    private static readonly Rect2 FuenteUtilidadesDerechas = new(106f, 0f, 97f, 61f);

    /// <summary>
    /// Cargar walks this list in order, so the first missing entry here is the one named in the
    /// exception.
    /// </summary>
    public static IReadOnlyList<string> RutasRequeridas { get; } =
    [
        $"{Carpeta}/estado.png",
        $"{Carpeta}/riel_izquierdo.png",
        $"{Carpeta}/panel_derecho.png",
        $"{Carpeta}/minimapa.png",
        $"{Carpeta}/equipo_inventario.png",
        $"{Carpeta}/utilidades.png",
        $"{Carpeta}/boton_circular.png",
        $"{Carpeta}/ranura_cuadrada.png",
        $"{Carpeta}/marco_ventana.png",
        $"{Carpeta}/barra_titulo.png",
        $"{Carpeta}/cubeta_barra.png",
        $"{Carpeta}/remate_punta.png",
        $"{Carpeta}/metal_marco.png",
        $"{Carpeta}/metal_canto.png",
        $"{Carpeta}/metal_hueco.png",
        $"{Carpeta}/hotbar_marea_marco_completo.png",
        $"{Carpeta}/hotbar_marea_ranura.png",
        $"{Carpeta}/hud_izquierdo_marea.png",
        $"{Carpeta}/panel_equipo_referencia.png",
        $"{Carpeta}/bandeja_utilidades_referencia.png"
    ];

    /// <summary>
    /// Las nueve cavidades del panel de equipo, en orden de índice, como regiones de su textura.
    /// </summary>
    private static readonly Rect2[] SiluetasEquipoAprobadas =
    [
        new(35, 71, 34, 49),
        new(108, 31, 42, 61),
        new(27, 162, 48, 63),
        new(99, 125, 60, 71),
        new(184, 160, 54, 68),
        new(106, 231, 47, 73),
        new(187, 272, 44, 52),
        new(103, 336, 51, 62),
        new(191, 354, 35, 45)
    ];
}
