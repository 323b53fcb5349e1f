using MelviVia.Cliente.Interfaz;

namespace MelviVia.Cliente.Render;

/// <summary>
/// El uso que una casilla recibe de las misiones: su punto y si en ella se examina.
/// </summary>
public sealed record UsoCasillaEncargo(PuntoMarca Punto, bool SeExamina);
