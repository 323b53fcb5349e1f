using MelviVia.Cliente.Render;
using MelviVia.Reglas.Combate;

namespace MelviVia.Cliente.Red;

/// <summary>Aviso de un ataque anunciado que impacta en <see cref="ImpactaEnMs"/> del reloj local.</summary>
public sealed class TelegrafiaVista
{
    /// <summary>
    /// Optional expiry on the server clock alongside ImpactaEnMs. Progreso example: impact at 5000,
    /// duration 2000, now 4500 gives 0.75.
    /// </summary>
    internal long? VenceServidorMs { get; init; }

    /// <summary>Aviso decodificado.</summary>
    public required Telegrafia Aviso { get; init; }

    /// <summary>Instante local en que impacta.</summary>
    public required ulong ImpactaEnMs { get; init; }

    /// <summary>Indica si el aviso es una onda de hielo.</summary>
    public bool OndaHielo { get; init; }

    /// <summary>Efecto con el que se dibuja el aviso.</summary>
    public EfectoTelegrafia Efecto { get; init; }

    /// <summary>Indica si el aviso sólo se muestra dentro del campo de visión.</summary>
    public bool RespetaVision { get; init; }

    /// <summary>Fracción transcurrida del aviso entre 0 y 1; sin duración válida es completa.</summary>
    public float Progreso(ulong ahoraMs, int duracionMs) =>
        duracionMs > 0
            ? System.Math.Clamp(1f - ((float)ImpactaEnMs - (float)ahoraMs) / duracionMs, 0f, 1f)
            : 1f;
}
