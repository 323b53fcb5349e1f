using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Interacciones;

/// <summary>Tipos de destino que puede solicitar un iniciador autoritativo.</summary>
public enum TipoObjetivoInteraccion : byte
{
    /// <summary>No hay ningún destino seleccionado.</summary>
    Ninguno = 0,
    /// <summary>Identifica una entidad por su identificador.</summary>
    Entidad = 1,
    /// <summary>Identifica una casilla concreta.</summary>
    Casilla = 2,
    /// <summary>Identifica un objeto concreto del inventario por su instancia.</summary>
    ObjetoInventario = 3
}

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
