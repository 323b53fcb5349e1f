/*
 * Names four tile layers, each stored as one byte from 0 to 3.
 */
namespace MelviVia.Reglas.Arte;

public enum EstratoTile : byte
{
    Terreno = 0,
    Detalle = 1,
    Frente = 2,
    Base = 3,
}
