using Godot;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Pinta las sombras de los adornos legacy según <see cref="PoliticaSombraLegacy"/>: la corta
/// 4 px sobre los pies y la larga desplazada un 35% de la casilla a la derecha y 4 px hacia
/// abajo. La usa <see cref="RenderAdornosLegacy"/> al pintar cada adorno.
/// </summary>
internal static class DibujoSombraLegacy
{
    /// <param name="asset">Nombre del asset del adorno (la política decide corta/larga).</param>
    /// <param name="pies">Punto base del pintado: centro del borde inferior de la casilla.</param>
    /// <param name="casilla">Lado de la casilla en píxeles de lienzo virtual.</param>
    /// <param name="dibujarSombra">
    /// Pintado del disco de sombra, con el color opcional; null = color por defecto.
    /// </param>
    internal static void Dibujar(
        string asset,
        Vector2 pies,
        float casilla,
        System.Action<Vector2, float, Color?> dibujarSombra)
    {
        // Names are matched exactly, so an unknown or differently cased asset draws no shadow at
        // all.
        var sombra = PoliticaSombraLegacy.DeAsset(asset);
        // The short shadow is drawn first, so the long one paints over it. With a 32 px cell the
        // short size is 36.8 for the tree and 24 for the rest.
        if (sombra.Corta)
        {
            // La corta va pegada a la base (4 px sobre los pies); la del árbol es más ancha.
            dibujarSombra(new Vector2(pies.X, pies.Y - 4f), asset == "arbol" ? casilla * 1.15f : casilla * 0.75f, null);
        }

        if (sombra.Larga)
        {
            // With a 32 px cell the long shadow sits 11.2 px right of and 4 px below the feet,
            // with size 54.4 and white at 0.45 alpha.
            dibujarSombra(
                new Vector2(pies.X + casilla * 0.35f, pies.Y + 4f),
                casilla * 1.7f,
                new Color(1f, 1f, 1f, 0.45f));
        }
    }
}
