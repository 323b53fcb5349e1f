using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>Causa transportable por la frontera Godot.</summary>
public sealed class FalloAtlasTileCliente : Exception
{
    /// <param name="recurso">Ruta o dato bajo prueba.</param>
    /// <param name="motivo">Motivo canónico de reserva visible.</param>
    /// <param name="mensaje">Descripción útil del error.</param>
    /// <param name="causa">Excepción de infraestructura.</param>
    public FalloAtlasTileCliente(
        string recurso,
        MotivoFallbackAtlas motivo,
        string mensaje,
        Exception? causa = null)
        : base(mensaje, causa)
    {
        Recurso = recurso;
        Motivo = motivo;
    }

    /// <summary>Recurso o dato bajo prueba.</summary>
    public string Recurso { get; }

    /// <summary>Motivo de reserva visible.</summary>
    public MotivoFallbackAtlas Motivo { get; }
}

/// <summary>Cache local de avisos de fallback por ejecución.</summary>
public sealed class RegistroAvisosAtlasTile
{
    /// <summary>
    /// Keyed on resource and reason together, so the same resource failing for another reason warns
    /// again; entries are never removed while the instance lives.
    /// </summary>
    private readonly HashSet<(string Recurso, MotivoFallbackAtlas Motivo)> _vistos = [];

    /// <summary>Número de avisos distintos emitidos.</summary>
    public int Emitidos => _vistos.Count;

    /// <summary>Indica si corresponde emitir el aviso.</summary>
    /// <param name="recurso">Ruta canónica o etiqueta del dato.</param>
    /// <param name="motivo">Motivo que reserva el tile.</param>
    /// <returns>Verdadero la primera vez y falso en repeticiones.</returns>
    public bool EsPrimeraVez(
        string recurso,
        MotivoFallbackAtlas motivo)
    {
        // Rejects null before it can become part of a tuple key.
        ArgumentNullException.ThrowIfNull(recurso);
        // Add returns false when the pair is already present, which is what silences repeats.
        return _vistos.Add((recurso, motivo));
    }
}

/// <summary>Conjunto validado listo para intercambio atómico.</summary>
/// <param name="Manifiesto">Manifiesto validado.</param>
/// <param name="BytesImagen">PNG autorizado por el manifiesto.</param>
/// <param name="Catalogo">Catálogo validado contra el mismo manifiesto.</param>
public sealed record RecursosAtlasTileValidados(
    ManifiestoAtlasTile Manifiesto,
    byte[] BytesImagen,
    CatalogoPiezasVisuales Catalogo);
