using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Entrada de clic de un overlay (diálogo, chat ampliado). <see cref="Tocar"/>
/// la consume si el clic cae en su área. Mientras <see cref="Viva"/> es falso,
/// la capa no filtra nada.
/// 
/// <paramref name="Fondo"/> es el rectángulo visual de la capa, en coordenadas
/// globales del visor. <paramref name="Controles"/> admite las capas cuyas zonas
/// reales no forman un único rectángulo. Sólo se consulta cuando la capa no tiene
/// <paramref name="Fondo"/>; las capas con <paramref name="Fondo"/> ignoran su
/// delegado.
/// </summary>
internal readonly record struct CapaEntrada(
  Rect2? Fondo,
  System.Func<Vector2, bool> Tocar,
  System.Func<bool> Viva,
  System.Func<Vector2, bool>? Controles = null)
{
  public bool Contiene(Vector2 punto)
  {
    // A layer that is not alive never captures, whatever its rectangle or delegate would answer.
    if (!Viva())
      return false;
    // Without a background the delegate decides; with neither, the click always passes through.
    if (Fondo is not Rect2 fondo)
      return Controles?.Invoke(punto) ?? false;
    return fondo.HasPoint(punto);
  }
}
