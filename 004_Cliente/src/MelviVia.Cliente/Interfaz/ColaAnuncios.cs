using System.Collections.Generic;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Un anuncio en el centro de la pantalla: un título grande y sus líneas de detalle.</summary>
public sealed record AnuncioCentral(string Titulo, IReadOnlyList<string> Lineas);

/// <summary>
/// Los anuncios centrales (nivel subido, encargo entregado), de uno en uno y por orden de llegada: cada uno se
/// ve un rato y se desvanece al final.
/// </summary>
public sealed class ColaAnuncios
{
    /// <summary>Lo que dura un anuncio a la vista.</summary>
    private const ulong DuracionMs = 4000UL;

    /// <summary>El tramo final en que el anuncio se desvanece.</summary>
    private const ulong DesvanecidoMs = 800UL;

    /// <summary>
    /// Anuncios wait here until the current one expires. _actual is the one on screen and _inicioMs
    /// is when it first appeared.
    /// </summary>
    private readonly Queue<AnuncioCentral> _pendientes = new();
    private AnuncioCentral? _actual;
    private ulong _inicioMs;

    /// <summary>Pone un anuncio a la cola.</summary>
    public void Anunciar(string titulo, IReadOnlyList<string> detalles) =>
        _pendientes.Enqueue(new AnuncioCentral(titulo, detalles));

    /// <summary>Olvida el anuncio a la vista y los pendientes.</summary>
    public void Olvidar()
    {
        _pendientes.Clear();
        _actual = null;
    }

    /// <summary>
    /// El anuncio a la vista en <paramref name="ahoraMs"/> y su opacidad al cerrarse (1 mientras se ve entero,
    /// bajando a 0 en el desvanecido); null si no hay ninguno.
    /// </summary>
    public (AnuncioCentral Anuncio, float ProgresoCierre)? Vigente(ulong ahoraMs)
    {
        // This is unsigned arithmetic: ahoraMs must not go back before _inicioMs, or the
        // difference wraps and the anuncio ends at once.
        if (_actual is not null && ahoraMs - _inicioMs >= DuracionMs)
            _actual = null;
        if (_actual is null)
        {
            if (!_pendientes.TryDequeue(out var siguiente))
                return null;
            _actual = siguiente;
            // Timing starts at the first query that shows the anuncio, not at Anunciar, so a
            // queued anuncio still gets its full 4000 ms.
            _inicioMs = ahoraMs;
        }
        var restante = DuracionMs - (ahoraMs - _inicioMs);
        // For example, 3600 ms in there are 400 ms left, which is inside the 800 ms fade, so the
        // opacity is 400 / 800 = 0.5.
        return (_actual, restante >= DesvanecidoMs ? 1f : restante / (float)DesvanecidoMs);
    }
}
