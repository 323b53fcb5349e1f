namespace MelviVia.Cliente.Controles;

/// <summary>
/// Decide si el personaje se mueve con el teclado, en función de dónde vayan a parar las teclas.
/// </summary>
public static class PoliticaMovimientoTeclado
{
    /// <param name="chatAbierto">El chat está desplegado (lo escribas o no).</param>
    /// <param name="panelAbierto">Hay un panel a pantalla completa (alquimia, forja, mesa de trueques…).</param>
    /// <param name="focoEditable">Algo tiene el foco y recibe texto: un cuadro del chat, un campo de búsqueda…</param>
    public static bool PuedeMover(bool chatAbierto, bool panelAbierto, bool focoEditable)
        => !chatAbierto && !panelAbierto && !focoEditable;
}
