using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Arte;

/// <summary>
/// Las hojas de sprites del personaje y de las criaturas: el banco da, para una forma o un
/// nombre, la hoja y el recorte que la pinta.
///
/// <para>
/// Las hojas se cargan la primera vez que alguien las pide y se quedan. La caché guarda también
/// los <c>null</c> de las formas sin hoja.
/// </para>
/// </summary>
public sealed class BancoDeSprites
{
    public const string Carpeta = "res://Arte";

    /// <summary>La escala con que se dibuja una hoja que no se pudo reducir al tamaño del mundo.</summary>
    public const float EscalaActores = 0.8f;

    /// <summary>Las casillas por celda que declara una hoja ya reducida al tamaño del mundo.</summary>
    public const int DensidadPantalla = 96;

    /// <summary>Las hojas ya pintadas, por hoja y apariencia — el personaje y cada criatura.</summary>
    readonly CacheTenidos<(HojaSprites, AparienciaPersonaje), (Image?, CanvasItem.TextureFilterEnum), Texture2D?> _tenidas;

    public BancoDeSprites()
    {
        _tenidas = new CacheTenidos<(HojaSprites, AparienciaPersonaje), (Image?, CanvasItem.TextureFilterEnum), Texture2D?>(
            16,
            clave => Tenir(clave.Item1, clave.Item2),
            Materializar);
    }

    /// <summary>
    /// Tinting is skipped when the sheet has no piece mask or when the appearance keeps every
    /// colour of the series, so the shared base texture is returned.
    /// </summary>
    public Texture2D? TexturaPara(HojaSprites hoja, AparienciaPersonaje apariencia)
    {
        if (hoja.Tenido is null || !ColoresTenido.CambiaAlgo(hoja.ColoresSerie, apariencia))
            return hoja.Textura;
        // The cache can yield null when the tinted image could not be built or reduced; the
        // untinted sheet is drawn instead.
        return _tenidas.Pedir((hoja, apariencia)) ?? hoja.Textura;
    }

    static Task<(Image? Imagen, CanvasItem.TextureFilterEnum Filtro)> Tenir(HojaSprites hoja, AparienciaPersonaje apariencia)
    {
        // Never null here: TexturaPara only reaches the cache after checking Tenido.
        DatosTenidoHoja tenido = hoja.Tenido!;
        if (tenido.Datos() is not { } datos)
            return Task.FromResult<(Image?, CanvasItem.TextureFilterEnum)>((null, tenido.Filtro));
        int[] elegidos = ColoresTenido.Elegidos(hoja.ColoresSerie, apariencia);
        // Everything the worker needs is copied into locals first, so the task body reads nothing
        // from the sheet.
        int[] serie = hoja.ColoresSerie.ToArray();
        var filtro = tenido.Filtro;
        int anchoCasilla = tenido.Ancho, alturaCasilla = tenido.Alto;
        float escala = tenido.Escala;
        return Task.Run(() =>
        {
            // The source pixels are shared by every appearance, so each tint works on its own
            // copy.
            byte[] píxeles = (byte[])datos.Pixeles.Clone();
            TenidoPiezas.Tenir(píxeles, datos.Mascara, serie, elegidos);
            var reducida = ReducirImagen(Image.CreateFromData(datos.Ancho, datos.Alto, false, Image.Format.Rgba8, píxeles),
                anchoCasilla, alturaCasilla, escala);
            return ((Image?)reducida?.Imagen, filtro);
        });
    }

    static Texture2D? Materializar((Image? Imagen, CanvasItem.TextureFilterEnum Filtro) tenida) =>
        tenida.Imagen is null ? null : new CanvasTexture { DiffuseTexture = ImageTexture.CreateFromImage(tenida.Imagen), TextureFilter = tenida.Filtro };

    readonly Dictionary<string, HojaSprites> _hojas = new Dictionary<string, HojaSprites>();

    /// <summary>La hoja de una forma. <c>null</c> en las sin hoja.</summary>
    public HojaSprites? De(FormaCriatura forma)
    {
        if (!FormasPersonaje.EsPersonaje(forma)) return DePorNombre(forma.ToString().ToLowerInvariant());
        string? nombre = FormasPersonaje.Hoja(forma);
        // A character form falls back from its own sheet to "personaje_hd", then to "personaje";
        // null only if none of the three loads.
        return (nombre is null ? null : DePorNombre(nombre)) ?? DePorNombre("personaje_hd") ?? DePorNombre("personaje");
    }

    public HojaSprites? DePorNombre(string nombre)
    {
        if (_hojas.TryGetValue(nombre, out HojaSprites? ya)) return ya;
        HojaSprites? hoja = Cargar(nombre);
        // A missing sheet is cached as null too, so its files are not looked up again.
        _hojas[nombre] = hoja;
        return hoja;
    }

    /// <summary>
    /// La hoja de un slot. Un slot que no exista lanza <see cref="ArgumentException"/>.
    /// </summary>
    public HojaSprites? DeSlot(string slot) => slot switch
    {
        "personaje_armadura" => DePorNombre("personaje_armadura_azul") ?? DePorNombre("personaje_armadura"),
        "orco" => DePorNombre("orco_guerrero") ?? DePorNombre("orco"),
        "lobo" => DePorNombre("lobo"),
        _ => throw new ArgumentException($"Slot de sprite desconocido: '{slot}'.", nameof(slot)),
    };

    /// <summary>Cuántas formas tienen hoja y cuántas hay en total.</summary>
    public (int Con, int Total) Cobertura()
    {
        int total = 0, con = 0;
        foreach (FormaCriatura forma in Enum.GetValues<FormaCriatura>())
        {
            total++;
            // Counting goes through De, which loads and keeps every sheet not loaded yet.
            if (De(forma) is not null) con++;
        }
        return (con, total);
    }

    static HojaSprites? Cargar(string nombre)
    {
        string png = $"{Carpeta}/{nombre}.png", json = $"{Carpeta}/{nombre}.json";
        if (!ResourceLoader.Exists(png)) return null;
        if (ResourceLoader.Load<Texture2D>(png) is not Texture2D original) return null;
        // Filtro de la hoja según la política de muestreo de los sprites animados.
        var filtro = PoliticaMuestreoSprites.Resolver(ClaseTexturaCliente.SpriteAnimado) switch
        {
            MuestreoTextura.VecinoMasCercano => CanvasItem.TextureFilterEnum.Nearest,
            _ => CanvasItem.TextureFilterEnum.Linear,
        };
        var textura = new CanvasTexture { TextureFilter = filtro };
        var estados = new Dictionary<EstadoAnimacion, (int Fila, int Fotogramas, int Ms)>
        {
            // Quieto is always present because JSON states can replace it but never remove it;
            // Recorte relies on this.
            [EstadoAnimacion.Quieto] = (0, 1, 0),
            [EstadoAnimacion.Andando] = (4, 4, 140),
        };
        int ancho = 32, alto = 32, porCasilla = 32;
        float despX = 0f, despY = 0f, sombraAncho = 0f;
        float? sombraY = null;
        int direcciones = 4;
        float escala = 1f;
        double pasosPorCasilla = SecuenciaAnimacion.ZancadasSinMedir;
        var iniciales = new Dictionary<EstadoAnimacion, int>();
        var serie = new List<string>();
        var coloresSerie = new List<int>();
        if (Godot.FileAccess.FileExists(json))
        {
            var raiz = Json.ParseString(Godot.FileAccess.GetFileAsString(json));
            if (raiz.AsGodotDictionary() is { Count: > 0 } datos)
            {
                if (datos.TryGetValue("ancho", out var a)) ancho = a.AsInt32();
                if (datos.TryGetValue("alto", out var h)) alto = h.AsInt32();
                if (datos.TryGetValue("porCasilla", out var pc)) porCasilla = pc.AsInt32();
                if (datos.TryGetValue("desplazamientoX", out var dx)) despX = (float)dx.AsDouble();
                if (datos.TryGetValue("desplazamientoY", out var dy)) despY = (float)dy.AsDouble();
                if (datos.TryGetValue("sombraDesplazamientoY", out var sy)) sombraY = (float)sy.AsDouble();
                if (datos.TryGetValue("sombraAncho", out var sa)) sombraAncho = (float)sa.AsDouble();
                if (datos.TryGetValue("escalaVisual", out var ev)) escala = (float)ev.AsDouble();
                // Any value of 8 or more becomes 8, and anything else becomes 4.
                if (datos.TryGetValue("direcciones", out var di)) direcciones = di.AsInt32() >= 8 ? 8 : 4;
                if (datos.TryGetValue("pasosPorCasilla", out var pp)) pasosPorCasilla = Math.Clamp(pp.AsDouble(), 1, 8);
                if (datos.TryGetValue("piezas", out var piezas))
                    foreach (var pieza in piezas.AsGodotArray())
                    {
                        var p = pieza.AsGodotDictionary();
                        if (p is null || !p.TryGetValue("id", out var id) || !p.TryGetValue("color", out var color)) continue;
                        string hex = color.AsString();
                        // Only "#RRGGBB" is accepted. Pieces past MaximoPiezas are skipped, and
                        // serie and coloresSerie grow together, so they stay index-aligned.
                        if (hex is null || hex.Length != 7 || hex[0] != '#' ||
                            !int.TryParse(hex[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb)
                            || serie.Count >= AparienciaPersonaje.MaximoPiezas) continue;
                        serie.Add(id.AsString());
                        coloresSerie.Add(rgb);
                    }
                if (datos.TryGetValue("estados", out var estadosJson))
                {
                    var estadosDict = estadosJson.AsGodotDictionary();
                    if (estadosDict is not null)
                        foreach (var (clave, valor) in estadosDict)
                            if (Enum.TryParse<EstadoAnimacion>(clave.AsString(), ignoreCase: true, out var estado))
                            {
                                var datosEstado = valor.AsGodotDictionary();
                                if (datosEstado is null) continue;
                                // Missing fields default to row 0, 1 frame and 120 ms; a listed
                                // state replaces the built-in entry whole.
                                estados[estado] = (datosEstado.TryGetValue("fila", out var f) ? f.AsInt32() : 0,
                                                   datosEstado.TryGetValue("fotogramas", out var n) ? n.AsInt32() : 1,
                                                   datosEstado.TryGetValue("ms", out var m) ? m.AsInt32() : 120);
                                iniciales[estado] = datosEstado.TryGetValue("columna", out var c) ? Math.Max(0, c.AsInt32()) : 0;
                            }
                }
            }
        }
        // This keeps the division below from dividing by zero on a bad or negative value.
        porCasilla = Math.Max(1, porCasilla);
        // La escala de la hoja: el mundo pinta cada casilla del cuerpo a 76,8/porCasilla px.
        escala = float.IsFinite(escala) && escala > 0 ? Math.Clamp(escala, 0.25f, 4f) : 1f;
        // For example, porCasilla 32 gives 2.4, and with escalaVisual 1 a 32×32 cell is reduced to
        // 77×77.
        float escalaHoja = 76.8f / porCasilla;
        float escalaDibujo = escalaHoja * escala;
        // La máscara de piezas, si la hoja declara piezas y la trae.
        DatosTenidoHoja? tenidoHoja = null;
        string piezasPng = $"{Carpeta}/{nombre}.piezas.png";
        if (serie.Count > 0 && Godot.ResourceLoader.Exists(piezasPng) &&
            Godot.ResourceLoader.Load<Texture2D>(piezasPng) is { } mascara)
            tenidoHoja = new DatosTenidoHoja(original, mascara, ancho, alto, escalaDibujo, textura.TextureFilter);
        if (Reducir(original, ancho, alto, escalaDibujo) is { } reducida)
        {
            // Ya bajó la escala una vez: la textura se reemplaza sin volver a escalarla al dibujar.
            (textura.DiffuseTexture, ancho, alto) = reducida;
            porCasilla = DensidadPantalla;
            escala = 1f;
            despX *= escalaHoja;
            despY *= escalaHoja;
            // A null shadow offset stays null through the multiplication.
            sombraY *= escalaHoja;
            sombraAncho *= escalaHoja;
        }
        else
        {
            // La escala queda en la hoja: el mundo la dibuja a EscalaActores.
            tenidoHoja = null;
            textura.DiffuseTexture = original;
            escala *= EscalaActores;
            despX *= EscalaActores;
            despY *= EscalaActores;
            sombraY *= EscalaActores;
            sombraAncho *= EscalaActores;
        }
        return new HojaSprites
        {
            Textura = textura,
            Ancho = ancho,
            Alto = alto,
            PorCasilla = porCasilla,
            DesplazamientoX = despX,
            DesplazamientoY = despY,
            SombraDesplazamientoY = sombraY,
            SombraAncho = Math.Max(0, sombraAncho),
            EscalaVisual = escala,
            Direcciones = direcciones,
            PasosPorCasilla = pasosPorCasilla,
            Piezas = serie,
            ColoresSerie = coloresSerie,
            Tenido = tenidoHoja,
            Estados = estados,
            ColumnasIniciales = iniciales,
        };
    }

    /// <summary>
    /// Escala una hoja con <c>ancho × alto</c> por casilla a <paramref name="escala"/>. La
    /// reducción es por casilla, sin mezclar una casilla con su vecina; la hoja sigue siendo un
    /// solo recurso. Devuelve la textura y el tamaño nuevo de cada casilla.
    /// </summary>
    static (Texture2D Imagen, int AnchoPorCasilla, int AltoPorCasilla)? Reducir(Texture2D original, int ancho, int alto, float escala)
    {
        int destino = Math.Max(1, (int)MathF.Round(ancho * escala));
        int destinoAlto = Math.Max(1, (int)MathF.Round(alto * escala));
        // When the rounded size does not change, the original texture is returned as is.
        if (destino == ancho && destinoAlto == alto) return (original, ancho, alto);

        Image? origen = original.GetImage();
        if (origen is null || origen.IsEmpty()) return null;
        // Pixel work needs uncompressed data; if decompression fails, the sheet is drawn
        // unreduced.
        if (origen.IsCompressed() && origen.Decompress() != Godot.Error.Ok) return null;
        if (ReducirImagen(origen, ancho, alto, escala) is not { } reducida) return null;
        return (ImageTexture.CreateFromImage(reducida.Imagen), reducida.Ancho, reducida.Alto);
    }

    static (Image Imagen, int Ancho, int Alto)? ReducirImagen(Image imagen, int ancho, int alto, float escala)
    {
        int destino = Math.Max(1, (int)MathF.Round(ancho * escala));
        int destinoAlto = Math.Max(1, (int)MathF.Round(alto * escala));
        imagen.Convert(Image.Format.Rgba8);
        // Premultiplying keeps the colour of fully transparent pixels from bleeding into the edges
        // during the Lanczos resize; the loop below undoes it.
        imagen.PremultiplyAlpha();
        // Pixels past the last whole cell are dropped, and a sheet smaller than one cell yields
        // null.
        int columnas = imagen.GetWidth() / ancho, filas = imagen.GetHeight() / alto;
        if (columnas < 1 || filas < 1) return null;
        var salida = Image.CreateEmpty(columnas * destino, filas * destinoAlto, false, Image.Format.Rgba8);
        for (int fila = 0; fila < filas; fila++)
            for (int columna = 0; columna < columnas; columna++)
            {
                Image casilla = imagen.GetRegion(new Rect2I(columna * ancho, fila * alto, ancho, alto));
                // Invisible cells are left empty in the output and not resized.
                if (casilla.IsInvisible()) continue;
                // Each cell is resized on its own, so no neighbour bleeds across the cell border.
                casilla.Resize(destino, destinoAlto, Image.Interpolation.Lanczos);
                salida.BlitRect(casilla, new Rect2I(0, 0, destino, destinoAlto), new Vector2I(columna * destino, fila * destinoAlto));
            }
        byte[] datos_ = salida.GetData();
        for (int i = 0; i < datos_.Length; i += 4)
        {
            byte alfa = datos_[i + 3];
            if (alfa == 0 || alfa == 255) continue;
            // This undoes the premultiply. For example, alpha 128 with a channel of 64 gives
            // 64·255/128 = 127.
            for (int c = 0; c < 3; c++) datos_[i + c] = (byte)Math.Min(255, datos_[i + c] * 255 / alfa);
        }
        salida.SetData(salida.GetWidth(), salida.GetHeight(), false, Image.Format.Rgba8, datos_);
        return (salida, destino, destinoAlto);
    }

    /// <summary>
    /// El recorte de la hoja a pintar para un estado, mirando a donde está mirando la criatura
    /// y al milisegundo que es ahora. Un estado que la hoja no tenga se pinta en reposo.
    /// </summary>
    public static Rect2 Recorte(HojaSprites hoja, EstadoAnimacion estado, Direccion mirando, ulong ahoraMs)
    {
        if (!hoja.Estados.TryGetValue(estado, out var secuencia))
        {
            estado = EstadoAnimacion.Quieto;
            // Quieto is always present in a sheet built by Cargar.
            secuencia = hoja.Estados[estado];
        }
        int columna = SecuenciaAnimacion.Fotograma(ahoraMs, secuencia.Fotogramas, secuencia.Ms, estado is EstadoAnimacion.Quieto or EstadoAnimacion.Andando)
            + hoja.ColumnasIniciales.GetValueOrDefault(estado);
        return new Rect2(columna * hoja.Ancho,
            (secuencia.Fila + SecuenciaAnimacion.FilaDireccion(mirando, hoja.Direcciones)) * hoja.Alto,
            hoja.Ancho, hoja.Alto);
    }
}
