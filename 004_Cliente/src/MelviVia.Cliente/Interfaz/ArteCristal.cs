/*
 * Loads up to four painted interface textures on first use and draws them onto a CanvasItem: a
 * nine-slice frame with rounded corners, one cell of a 4×2 equipment sheet, an elliptical compass
 * disc and one cell of a 4×4 icon sheet. Each drawing method calls Cargar first and returns false
 * when its texture file is absent or the index is out of range, which lets the caller draw
 * something else instead. The textures live in static fields shared by every caller for the rest
 * of the process.
 */
using Godot;
namespace MelviVia.Cliente.Interfaz;

internal static class ArteCristal {
    private static readonly Color TinteMarco = new(0.91f, 0.87f, 0.85f);

    private static Texture2D? _marco;
    private static Texture2D? _iconos;
    private static Texture2D? _equipo;
    private static Texture2D? _brujula;
    private static bool _cargado;

    private static void Cargar() {
        if (_cargado) {
            return;
        }
        // The flag is set before loading, so a missing file is looked up only once and its texture
        // stays null afterwards.
        _cargado = true;
        _marco = Textura("cristal_marco_pintado");
        _iconos = Textura("cristal_iconos_pintados");
        _equipo = Textura("cristal_equipo_pintado", silueta: true);
        _brujula = Textura("cristal_brujula_pintada");
    }

    private static Texture2D? Textura(string nombre, bool silueta = false) {
        string ruta = "res://Arte/interfaz/" + nombre + ".png";
        if (!ResourceLoader.Exists(ruta)) {
            return null;
        }
        Texture2D textura = GD.Load<Texture2D>(ruta);
        if (silueta) {
            using Image imagen = textura.GetImage();
            // Silhouette mode turns the image into luminance plus alpha, dropping its colour.
            // Mipmaps are rebuilt because the new ImageTexture is later sampled with
            // LinearWithMipmaps.
            imagen.Convert(Image.Format.La8);
            imagen.GenerateMipmaps();
            textura = ImageTexture.CreateFromImage(imagen);
        }

        // The CanvasTexture wrapper carries the filter for each texture: plain Linear for the
        // frame, mipmapped filtering for the rest.
        return new CanvasTexture {
            DiffuseTexture = textura,
            TextureFilter = nombre == "cristal_marco_pintado"
                ? CanvasItem.TextureFilterEnum.Linear
                : CanvasItem.TextureFilterEnum.LinearWithMipmaps,
        };
    }

    internal static bool Marco(CanvasItem lienzo, Rect2 zona, bool centro) {
        Cargar();
        if (_marco is null) {
            return false;
        }
        // The border is 23% of the shorter side, capped at 12 px. A 40×30 zone gets min(12, 6.9) =
        // 6.9 px.
        float guardaMarco = Mathf.Min(12f, Mathf.Min(zona.Size.X, zona.Size.Y) * 0.23f);
        float[] xs = [
            zona.Position.X,
            zona.Position.X + guardaMarco,
            zona.End.X - guardaMarco,
            zona.End.X,
        ];
        float[] ys = [
            zona.Position.Y,
            zona.Position.Y + guardaMarco,
            zona.End.Y - guardaMarco,
            zona.End.Y,
        ];
        // Texel cut lines that split the frame image into three columns and three rows. Each
        // 80-texel border band is squeezed into the guard width.
        float[] u = [26f, 106f, 1148f, 1228f];
        float[] v = [26f, 106f, 1148f, 1228f];
        for (int y = 0; y < 3; y++) {
            for (int x = 0; x < 3; x++) {
                // When centro is false, only the middle cell (1,1) is skipped.
                if (!(centro || x != 1 || y != 1)) {
                    continue;
                }
                Rect2 destino = new(xs[x], ys[y], xs[x + 1] - xs[x], ys[y + 1] - ys[y]);
                Rect2 origen = new(u[x], v[y], u[x + 1] - u[x], v[y + 1] - v[y]);
                // The four corners are drawn as rounded polygons. Edges and centre are stretched
                // rectangles.
                if (x != 1 && y != 1) {
                    Esquina(lienzo, destino, origen, x == 2, y == 2);
                    continue;
                }
                lienzo.DrawTextureRectRegion(_marco, destino, origen, TinteMarco);
            }
        }
        return true;
    }

    /// <summary>
    /// Builds the corner shape in a unit square: three points on the inner sides, then nine points
    /// along a quarter arc of radius 0.8 centred at (0.8, 0.8). The arc runs from angle π to 3π/2,
    /// that is from (0, 0.8) to (0.8, 0), which rounds off the outer corner. The same local point
    /// drives both UV and position, so the image is clipped rather than distorted. X and Y are
    /// mirrored for the right and bottom corners.
    /// </summary>
    private static void Esquina(CanvasItem lienzo, Rect2 destino, Rect2 origen, bool derecha, bool abajo) {
        Vector2[] puntos = new Vector2[3 + 9];
        Vector2[] uvs = new Vector2[3 + 9];
        puntos[0] = new Vector2(1f, 0f);
        puntos[1] = new Vector2(1f, 1f);
        puntos[2] = new Vector2(0f, 1f);
        for (int i = 0; i < 9; i++) {
            puntos[3 + i] = new Vector2(0.8f, 0.8f)
                + Vector2.Right.Rotated(Mathf.Pi + i * Mathf.Pi / 16f) * 0.8f;
        }
        for (int i = 0; i < puntos.Length; i++) {
            Vector2 local = puntos[i];
            if (derecha) {
                local.X = 1f - local.X;
            }
            if (abajo) {
                local.Y = 1f - local.Y;
            }
            // UVs are normalised by the texture size. Esquina is called only from Marco after the
            // null check.
            uvs[i] = (origen.Position + local * origen.Size) / _marco!.GetSize();
            puntos[i] = destino.Position + local * destino.Size;
        }
        lienzo.DrawPolygon(puntos, new[] { TinteMarco }, uvs, _marco);
    }

    internal static bool Equipo(CanvasItem lienzo, int indice, Rect2 zona) {
        Cargar();
        // The sheet has 4 columns and 2 rows, so only indices 0–7 exist.
        if (_equipo is null || indice is < 0 or >= 8) {
            return false;
        }
        Vector2 celda = _equipo.GetSize() / new Vector2(4, 2);
        // The icon is a centred square 4 px smaller than the zone's shorter side. The source cell
        // is shrunk by 8% of its width on each edge. Index 5 maps to column 1, row 1.
        float lado = Mathf.Min(zona.Size.X, zona.Size.Y) - 4f;
        lienzo.DrawTextureRectRegion(
            _equipo,
            new Rect2(zona.GetCenter() - Vector2.One * lado / 2f, Vector2.One * lado),
            new Rect2(new Vector2(indice % 4, indice / 4) * celda, celda).Grow(-celda.X * 0.08f),
            new Color(0.58f, 0.58f, 0.58f, 1f));
        return true;
    }

    internal static bool Brujula(CanvasItem lienzo, Rect2 zona) {
        Cargar();
        if (_brujula is null) {
            return false;
        }
        // A 96-sided polygon approximates the ellipse inscribed in the zone. Each vertex samples
        // the texture in the same direction on a fixed texel ellipse, so that painted disc fills
        // the zone.
        const int divisiones = 96;
        Vector2[] puntos = new Vector2[divisiones];
        Vector2[] uvs = new Vector2[divisiones];
        for (int i = 0; i < divisiones; i++) {
            Vector2 dir = Vector2.Right.Rotated(i * Mathf.Tau / divisiones);
            puntos[i] = zona.GetCenter() + dir * zona.Size / 2f;
            uvs[i] = (new Vector2(623, 602) + dir * new Vector2(579, 567))
                / _brujula.GetSize();
        }
        lienzo.DrawPolygon(puntos, new[] { Colors.White }, uvs, _brujula);
        return true;
    }

    internal static bool Icono(CanvasItem lienzo, int indice, Rect2 zona) {
        Cargar();
        if (_iconos is null || indice is < 0 or >= 16) {
            return false;
        }
        // The sheet is a 4×4 grid, so index 6 is column 2, row 1. The cell is stretched over the
        // whole zone with no tint.
        Vector2 celda = _iconos.GetSize() / 4f;
        lienzo.DrawTextureRectRegion(
            _iconos,
            zona,
            new Rect2(new Vector2(indice % 4, indice / 4) * celda, celda));
        return true;
    }
}
