namespace MelviVia.Cliente.Controles;

/// <summary>Punto tactil.</summary>
internal readonly record struct PuntoTactil(float X, float Y);

/// <summary>Tamano tactil.</summary>
internal readonly record struct TamanoTactil(float Ancho, float Alto);

/// <summary>
/// Posicion y escala de un control tactil.
/// </summary>
internal readonly record struct EstadoControlTactil(
    PuntoTactil Posicion,
    float Escala);
