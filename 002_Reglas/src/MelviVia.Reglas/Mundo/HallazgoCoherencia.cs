namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Un hallazgo de coherencia: la regla que falla, la zona, la clave afectada
/// y el mensaje.
/// </summary>
public sealed record HallazgoCoherencia(string Regla, string ZonaId, string Clave, string Mensaje);
