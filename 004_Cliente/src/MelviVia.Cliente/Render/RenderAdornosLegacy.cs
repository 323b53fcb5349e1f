using Godot;
using MelviVia.Cliente.Arte;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Encolador de los adornos legacy del mapa (árbol, matorral, roca suelta, flores, antorcha,
/// barril): cada adorno entra en la cola de profundidad en el grupo AdornoLegacy, ordenado por
/// el borde inferior de su casilla y, a igualdad, por su índice. La hoja se resuelve con
/// BancoDeSuelo y se pinta centrada en horizontal y apoyada en el fondo de la casilla, con su
/// sombra detrás. Autoridad nula: solo decoración.
/// </summary>
public sealed class RenderAdornosLegacy
{
    private readonly CanvasItem _lienzo;
    private readonly BancoDeSuelo _suelo;
    private readonly float _casilla;
    private readonly System.Action<Vector2, float, Color?> _dibujarSombra;

    public RenderAdornosLegacy(
        CanvasItem lienzo,
        BancoDeSuelo suelo,
        float casilla,
        System.Action<Vector2, float, Color?> dibujarSombra)
    {
        _lienzo = lienzo ?? throw new System.ArgumentNullException(nameof(lienzo));
        _suelo = suelo ?? throw new System.ArgumentNullException(nameof(suelo));
        // Written as a negation so that NaN is rejected along with zero and negatives.
        if (!(casilla > 0f)) throw new System.ArgumentOutOfRangeException(nameof(casilla));
        _casilla = casilla;
        _dibujarSombra = dibujarSombra ?? throw new System.ArgumentNullException(nameof(dibujarSombra));
    }

    /// <summary>
    /// Encola los adornos legacy del rango de la rejilla, con el índice de fila mayor
    /// (fila × ancho + columna) como desempate.
    /// </summary>
    public void EncolarRango(
        EstadoFotogramaMundo estado,
        Rect2I rango,
        System.Collections.Generic.List<ElementoProfundidad> cola)
    {
        System.ArgumentNullException.ThrowIfNull(estado);
        System.ArgumentNullException.ThrowIfNull(cola);
        var rejilla = estado.Rejilla;
        var origen = new Vector2(estado.Origen.X, estado.Origen.Y);
        // Ends are exclusive, so a range of size zero on either axis queues nothing.
        int fin = rango.Position.Y + rango.Size.Y;
        int finCol = rango.Position.X + rango.Size.X;
        for (int y = rango.Position.Y; y < fin; y++)
        {
            for (int x = rango.Position.X; x < finCol; x++)
            {
                var celda = new Rect2(origen + (new Vector2(x, y) * _casilla),
                    new Vector2(_casilla, _casilla));
                // Computed in long so that large rows times the width cannot overflow int. For
                // example, width 100 at (3, 2) gives 203.
                EncolarCasilla(rejilla.AdornoEn(x, y), x, y, celda, estado.AhoraMs,
                    ((long)y * rejilla.Ancho) + x, cola);
            }
        }
    }

    /// <summary>
    /// Encola el adorno legacy de UNA casilla; <paramref name="ahoraMs"/> decide con qué
    /// fotograma de la hoja se dibuja.
    /// </summary>
    public void EncolarCasilla(
        char cruda,
        int x,
        int y,
        Rect2 celda,
        ulong ahoraMs,
        System.Collections.Generic.List<ElementoProfundidad> cola)
        => EncolarCasilla(cruda, x, y, celda, ahoraMs, ((long)y << 32) | (uint)x, cola);

    /// <summary>Variante interna con el índice de orden ya calculado.</summary>
    internal void EncolarCasilla(
        char cruda,
        int x,
        int y,
        Rect2 celda,
        ulong ahoraMs,
        long indiceFilaMayor,
        System.Collections.Generic.List<ElementoProfundidad> cola)
    {
        System.ArgumentNullException.ThrowIfNull(cola);
        string? asset = NombreAdorno(cruda);
        // Characters that are not adornments queue nothing, not even a shadow.
        if (asset == null)
        {
            return;
        }

        var hoja = _suelo.DePiezaLegacy(asset);
        // If the asset has no sheet, the whole adornment is skipped, shadow included.
        if (hoja == null)
        {
            return;
        }

        // Tamaño, destino y recorte se calculan al encolar, fuera del cierre.
        float escala = _casilla / hoja.PorCasilla;
        float anchoDestino = hoja.AnchoCelda * escala;
        float altoDestino = hoja.AltoCelda * escala;
        var destino = new Rect2(
            celda.Position + new Vector2((_casilla - anchoDestino) / 2f, _casilla - altoDestino),
            new Vector2(anchoDestino, altoDestino));
        var region = BancoDeSuelo.Recorte(hoja, BancoDeSuelo.Variante(x, y, hoja.Variantes), ahoraMs);
        var pies = new Vector2(celda.Position.X + (_casilla / 2f), celda.End.Y);

        // The bottom edge of the cell is the depth key. The index only breaks ties between
        // adornments on the same row.
        cola.Add(new ElementoProfundidad(celda.End.Y, GrupoProfundidad.AdornoLegacy, indiceFilaMayor, () =>
        {
            // La sombra va antes que la hoja para quedar detrás.
            DibujoSombraLegacy.Dibujar(asset, pies, _casilla, _dibujarSombra);
            _lienzo.DrawTextureRectRegion(hoja.Textura, destino, region);
        }));
    }

    /// <summary>
    /// Case-sensitive: 'a' or 'B' yield nothing.
    /// </summary>
    private static string? NombreAdorno(char cruda) => cruda switch
    {
        'A' => "arbol",
        'm' => "matorral",
        'r' => "roca_suelta",
        'f' => "flores",
        't' => "antorcha",
        'b' => "barril",
        _ => null,
    };
}
