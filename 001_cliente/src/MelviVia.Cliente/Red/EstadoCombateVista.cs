using MelviVia.Reglas.Combate;

namespace MelviVia.Cliente.Red;

/// <summary>Estado alterado con su instante de caducidad en el reloj monótono local.</summary>
public sealed class EstadoCombateVista
{
    /// <summary>
    /// Kept apart from ExpiraEnMs, which is what drawing uses; null when no value is stored.
    /// </summary>
    internal long? VenceServidorMs { get; init; }

    /// <summary>Identificador estable de la entidad afectada dentro de la sesión vigente.</summary>
    public required long ObjetivoId { get; init; }

    /// <summary>Efecto que corresponde al código visible.</summary>
    public required TipoEstadoCombate Tipo { get; init; }

    /// <summary>Intensidad comunicada por el servidor; por ejemplo, el daño adicional de una abrasión.</summary>
    public required int Intensidad { get; init; }

    /// <summary>Contador visible de acumulaciones sin predecir promoción a otro tipo.</summary>
    public required int Acumulaciones { get; init; }

    /// <summary>Último instante en que se dibuja.</summary>
    public required ulong ExpiraEnMs { get; init; }

    /// <summary>Milisegundos restantes saturados en el rango de un entero.</summary>
    public int RestanteMs(ulong ahoraMs) =>
        (int)System.Math.Clamp((double)ExpiraEnMs - ahoraMs, 0d, int.MaxValue);
}
