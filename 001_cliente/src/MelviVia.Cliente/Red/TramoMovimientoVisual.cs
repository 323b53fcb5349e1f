using System;
using System.Numerics;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Interpola el último paso aprobado.
/// Cada tramo parte de la posición visible en ese instante, así que no acumula desfases.
/// </summary>
public sealed class TramoMovimientoVisual
{
    private Vector2 _origen;

    private Vector2 _destino;

    private ulong _desde;

    /// <summary>
    /// Starts at 1 so that Progreso never divides by zero before the first Iniciar.
    /// </summary>
    private long _duracion = 1;

    /// <summary>Tramos iniciados; se conserva en reposo.</summary>
    public int Pasos { get; private set; }

    /// <summary>Fracción recorrida del tramo actual, de cero a uno.</summary>
    public float Progreso(ulong ahora) =>
        Math.Clamp((ahora >= _desde ? ahora - _desde : 0UL) / (float)_duracion, 0f, 1f);

    /// <summary>Indica si el destino todavía no se ha mostrado por completo.</summary>
    public bool EstaActivo(ulong ahora) => _origen != _destino && ahora >= _desde && ahora - _desde < (ulong)_duracion;

    /// <summary>Centro visual interpolado en coordenadas de casillas.</summary>
    public Vector2 En(ulong ahora) => Vector2.Lerp(_origen, _destino, Progreso(ahora));

    /// <summary>Descarta el paso actual y deja la posición fija en la casilla indicada.</summary>
    public void Fijar(float x, float y) => _origen = _destino = new Vector2(x, y);

    /// <summary>Comienza un tramo; <see cref="Pasos"/> aumenta para reiniciar zancada.</summary>
    public void Iniciar(float x, float y, ulong ahora, long duracion)
    {
        // A zero or negative duration would break the division in Progreso.
        if (duracion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(duracion));
        }

        // Starts from the currently drawn point, so an interrupted step continues from there
        // instead of snapping.
        _origen = En(ahora);
        _destino = new Vector2(x, y);
        _desde = ahora;
        _duracion = duracion;
        Pasos++;
    }
}
