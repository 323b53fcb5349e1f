/*
 * Describes what an interaction aims at as one value whose Tipo says which field counts: an entity
 * or inventory-instance Id, or a tile Posicion. Each factory sets the unused field to 0 or
 * default.
 */
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Interacciones;

/// <summary>Destino de una interacción: entidad, casilla u objeto de inventario.</summary>
public readonly record struct ObjetivoInteraccion(TipoObjetivoInteraccion Tipo, long Id, Posicion Posicion)
{
    public static ObjetivoInteraccion Ninguno =>
        new(TipoObjetivoInteraccion.Ninguno, 0, default);

    public static ObjetivoInteraccion ParaEntidad(long id) =>
        new(TipoObjetivoInteraccion.Entidad, id, default);

    public static ObjetivoInteraccion ParaCasilla(Posicion posicion) =>
        new(TipoObjetivoInteraccion.Casilla, 0, posicion);

    public static ObjetivoInteraccion ParaObjetoInventario(long instanciaId) =>
        new(TipoObjetivoInteraccion.ObjetoInventario, instanciaId, default);
}
