using MelviVia.Reglas.Objetos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Objeto guardado en un contenedor.</summary>
public sealed record ElementoContenedor(
    long InstanciaId,
    LineaInventario Linea,
    int Capacidad,
    IReadOnlyList<ClaseObjeto> ClasesAdmitidas)
{
    /// <summary>
    /// A capacity of 0 or less means the item holds nothing and is treated as a plain object, not a
    /// container. ClasesAdmitidas and Posicion still travel unchanged.
    /// </summary>
    public bool EsContenedor => Capacidad > 0;
    /// <summary>Orden manual dentro del contenedor; <c>-1</c> si no tiene.</summary>
    public int Posicion { get; init; } = -1;
}

/// <summary>Contenedor abierto: qué objeto es, qué cabe dentro y qué guarda.</summary>
public sealed record VistaContenedor(
    long ContenedorId,
    string ObjetoId,
    int Capacidad,
    IReadOnlyList<ClaseObjeto> ClasesAdmitidas,
    IReadOnlyList<ElementoContenedor> Elementos);

/// <summary>Petición de mover una cantidad de un objeto a un contenedor.</summary>
public sealed record PeticionMovimientoContenedor(
    long InstanciaId, long ContenedorDestinoId, long Cantidad);

/// <summary>Confirmación de un movimiento entre contenedores.</summary>
public sealed record ConfirmacionMovimientoContenedor(long ContenedorOrigenId, long ContenedorDestinoId);

/// <summary>Petición de llevar un objeto a otra posición del orden manual de su contenedor.</summary>
public sealed record PeticionReordenamientoContenedor(
    long InstanciaId, long ContenedorId, int PosicionDestino);
