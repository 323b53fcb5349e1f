using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

/// <summary>Celda de tile proyectada en un estrato con su clave de atlas.</summary>
public sealed record CeldaTileProyectada(EstratoTile Estrato, int X, int Y, ClaveAtlasTile Clave);
