/*
 * Keeps one DisposicionMaqueta.Medir result and returns it while viewport, backpack rows and
 * normalized backpack position match the previous call; any difference remeasures and replaces it.
 */
using Godot;

namespace MelviVia.Cliente.Interfaz;

internal sealed class CacheDisposicionMaqueta
{
    /// <summary>
    /// Without this flag, default fields would match a first call with zero inputs and a null
    /// position.
    /// </summary>
    private bool _tieneValor;
    private Vector2 _viewport;
    private int _filasMochila;
    private Vector2? _posicionNormalizadaMochila;
    private DisposicionMaqueta _valor = default!;

    internal DisposicionMaqueta Obtener(Vector2 viewport, int filasMochila, Vector2? posicionNormalizadaMochila)
    {
        if (_tieneValor && _viewport == viewport && _filasMochila == filasMochila && _posicionNormalizadaMochila == posicionNormalizadaMochila)
            return _valor;
        _valor = DisposicionMaqueta.Medir(viewport, filasMochila, posicionNormalizadaMochila);
        _viewport = viewport;
        _filasMochila = filasMochila;
        _posicionNormalizadaMochila = posicionNormalizadaMochila;
        _tieneValor = true;
        return _valor;
    }
}
