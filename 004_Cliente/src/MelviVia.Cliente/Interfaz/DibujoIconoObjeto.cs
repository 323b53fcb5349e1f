using System.Diagnostics.CodeAnalysis;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Centraliza el único criterio visual de tamaño para inventario, botín, suelo y
/// encargos: solo reduce la imagen original, jamás la eleva por encima de sus
/// píxeles reales.
/// </summary>
internal static class DibujoIconoObjeto
{
    /// <summary>
    /// Only converts between Rect2 and RectanguloHud so the sizing rule stays in
    /// CalculadorAccesosPanelHud. The result may be smaller than area.
    /// </summary>
    internal static Rect2 Encajar(Rect2 area, Texture2D textura)
    {
        RectanguloHud r = CalculadorAccesosPanelHud.EncajarIconoObjeto(
            new RectanguloHud(area.Position.X, area.Position.Y, area.Size.X, area.Size.Y),
            textura.GetWidth(),
            textura.GetHeight());
        return new Rect2(r.X, r.Y, r.Ancho, r.Alto);
    }

    /// <summary>
    /// Mismo criterio para los icónicos tendidos en el mapa. La caja ya nace al
    /// tamaño exacto del icono que reemplaza, así que <see cref="Encajar"/> los
    /// dejaría intactos; aquí sí pueden crecer hasta su escala canónica.
    /// </summary>
    internal static Rect2 EncajarEnSuelo(Rect2 area, Texture2D textura)
    {
        RectanguloHud r = CalculadorAccesosPanelHud.EncajarIconoObjetoSuelo(
            new RectanguloHud(area.Position.X, area.Position.Y, area.Size.X, area.Size.Y),
            textura.GetWidth(),
            textura.GetHeight());
        return new Rect2(r.X, r.Y, r.Ancho, r.Alto);
    }

    /// <summary>
    /// Dibuja el icono en <paramref name="area"/> sin deformarlo.
    /// </summary>
    /// <param name="equipado">Encaja con el criterio del equipo en lugar del
    /// criterio general de objeto.</param>
    internal static void Dibujar(CanvasItem lienzo, Texture2D textura, Rect2 area, Color tinte, bool equipado = false)
    {
        // Both rules receive the texture's real pixel size. equipado only picks which rule
        // applies.
        RectanguloHud r = equipado
            ? CalculadorAccesosPanelHud.EncajarIconoObjetoEquipado(
                new RectanguloHud(area.Position.X, area.Position.Y, area.Size.X, area.Size.Y),
                textura.GetWidth(),
                textura.GetHeight())
            : CalculadorAccesosPanelHud.EncajarIconoObjeto(
                new RectanguloHud(area.Position.X, area.Position.Y, area.Size.X, area.Size.Y),
                textura.GetWidth(),
                textura.GetHeight());
        Rect2 destino = new Rect2(r.X, r.Y, r.Ancho, r.Alto);
        // The fitted box can come back empty, and then nothing is drawn.
        if (destino.Size.X <= 0f || destino.Size.Y <= 0f)
        {
            return;
        }
        // With tile false the texture stretches to destino, so the aspect is kept only because
        // destino was fitted first.
        lienzo.DrawTextureRect(textura, destino, tile: false, tinte);
    }

    /// <summary>
    /// Unlike Dibujar, this goes through EncajarEnSuelo, so the icon may grow past its pixel size.
    /// </summary>
    internal static void DibujarEnSuelo(CanvasItem lienzo, Texture2D textura, Rect2 area, Color tinte)
    {
        Rect2 destino = EncajarEnSuelo(area, textura);
        if (destino.Size.X <= 0f || destino.Size.Y <= 0f)
        {
            return;
        }
        lienzo.DrawTextureRect(textura, destino, tile: false, tinte);
    }
}
