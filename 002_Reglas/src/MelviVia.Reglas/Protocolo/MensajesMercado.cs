/*
 * Builds and parses the binary market messages exchanged between client and server. Each builder
 * creates an EscritorBinario tagged with its TipoMensaje and writes fields in a fixed order, and
 * its Leer counterpart must read them back in exactly that order from a LectorBinario passed by
 * ref, so the read position carries over from one call to the next. On the reading side, object
 * ids are read with a length limit of 128, and row counts go through LeerCantidad, which throws
 * ProtocoloMalFormadoException when a count is out of range.
 */
using MelviVia.Reglas.Mercado;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Serializacion de los mensajes del mercado: peticiones del cliente, instantanea y confirmaciones.
/// </summary>
public static class MensajesMercado
{
    /// <summary>Techo de filas en la respuesta.</summary>
    private const int MaximoFilas = 5_000;

    /// <summary>Techo de longitud del id de un objeto.</summary>
    private const int MaximoObjetoId = 128;

    /// <summary>Pide la instantanea. Sin filtro pide la de todos los objetos.</summary>
    public static EscritorBinario Pedir(string? filtroObjetoId = null)
    {
        EscritorBinario escritor = new(TipoMensaje.PedirMercado, capacidadInicial: 64);
        // The filter is written even when it is null, so the message always has this one field
        // that LeerPeticion reads.
        escritor.EscribirCadena(filtroObjetoId);
        return escritor;
    }

    public static string LeerPeticion(ref LectorBinario lector) => lector.LeerCadena(MaximoObjetoId);

    public static EscritorBinario Publicar(PeticionOrdenMercado peticion)
    {
        // Field order on the wire is type byte, object id, piece, quantity and unit price, and
        // LeerPublicacion depends on it.
        EscritorBinario escritor = new(TipoMensaje.PublicarOrdenMercado, capacidadInicial: 64);
        // The enum travels as one byte. The reader turns it back with LeerEnum, passing a text
        // label that names the field.
        escritor.EscribirByte((byte)peticion.Tipo);
        escritor.EscribirCadena(peticion.ObjetoId);
        escritor.EscribirInt64(peticion.PiezaId);
        escritor.EscribirInt64(peticion.Cantidad);
        escritor.EscribirInt64(peticion.PrecioUnitario);
        return escritor;
    }

    /// <summary>
    /// C# evaluates arguments left to right, so the reads happen in wire order. The three Int64
    /// values go to the constructor positionally, as piece, quantity and price.
    /// </summary>
    public static PeticionOrdenMercado LeerPublicacion(ref LectorBinario lector) => new(
        lector.LeerEnum<TipoOrden>("tipo de una orden publicada"),
        lector.LeerCadena(MaximoObjetoId),
        lector.LeerInt64(),
        lector.LeerInt64(),
        lector.LeerInt64());

    public static EscritorBinario Cancelar(long ordenId)
    {
        EscritorBinario escritor = new(TipoMensaje.CancelarOrdenMercado, capacidadInicial: 64);
        escritor.EscribirInt64(ordenId);
        return escritor;
    }

    public static long LeerCancelacion(ref LectorBinario lector) => lector.LeerInt64();

    public static EscritorBinario Instantanea(VistaMercado vista)
    {
        // A larger starting capacity than the other messages, since the snapshot carries four
        // lists.
        EscritorBinario escritor = new(TipoMensaje.Mercado, capacidadInicial: 2048);
        escritor.EscribirCadena(vista.FiltroObjetoId);

        // Each section starts with its Int32 row count. The reader rejects counts above 5,000, so
        // each list must stay within that limit or the snapshot cannot be read back.
        escritor.EscribirInt32(vista.ObjetosComerciables.Count);
        foreach (string objeto in vista.ObjetosComerciables)
        {
            escritor.EscribirCadena(objeto);
        }

        escritor.EscribirInt32(vista.Libro.Count);
        foreach (VistaLineaMercado linea in vista.Libro)
        {
            escritor.EscribirCadena(linea.ObjetoId);
            escritor.EscribirByte((byte)linea.Tipo);
            escritor.EscribirInt64(linea.PiezaId);
            // Book lines write price before quantity, unlike Publicar, which writes quantity
            // first. The reader follows this order.
            escritor.EscribirInt64(linea.PrecioUnitario);
            escritor.EscribirInt64(linea.Cantidad);
            // Number of orders grouped into this book line, written as Int32 rather than Int64.
            escritor.EscribirInt32(linea.Ordenes);
        }

        escritor.EscribirInt32(vista.OrdenesPropias.Count);
        foreach (VistaOrdenMercado orden in vista.OrdenesPropias)
        {
            escritor.EscribirInt64(orden.Id);
            // Own orders carry two enums as bytes: the order type here and the state at the end.
            escritor.EscribirByte((byte)orden.Tipo);
            escritor.EscribirCadena(orden.ObjetoId);
            escritor.EscribirInt64(orden.PiezaId);
            escritor.EscribirInt64(orden.Cantidad);
            escritor.EscribirInt64(orden.Restante);
            escritor.EscribirInt64(orden.PrecioUnitario);
            escritor.EscribirInt64(orden.PublicadaEnUnixMs);
            escritor.EscribirInt64(orden.CaducaEnUnixMs);
            escritor.EscribirByte((byte)orden.Estado);
        }

        escritor.EscribirInt32(vista.Historial.Count);
        foreach (VistaOperacionMercado operacion in vista.Historial)
        {
            escritor.EscribirInt64(operacion.Id);
            escritor.EscribirCadena(operacion.ObjetoId);
            escritor.EscribirInt64(operacion.PiezaId);
            escritor.EscribirInt64(operacion.Cantidad);
            escritor.EscribirInt64(operacion.PrecioUnitario);
            escritor.EscribirInt64(operacion.Impuesto);
            escritor.EscribirInt64(operacion.MomentoUnixMs);
            escritor.EscribirInt64(operacion.OrdenCompraId);
            escritor.EscribirInt64(operacion.OrdenVentaId);
        }

        return escritor;
    }

    /// <summary>
    /// Reads the sections in the same order Instantanea writes them. A bad count or enum stops the
    /// read with an exception before the rest is parsed.
    /// </summary>
    public static VistaMercado LeerInstantanea(ref LectorBinario lector)
    {
        string? filtro = lector.LeerCadena(MaximoObjetoId);

        int totalObjetos = LeerCantidad(ref lector);
        // The list is pre-sized from the count, and LeerCantidad has already bounded it to 5,000,
        // so a corrupt count cannot force a huge allocation.
        List<string> objetos = new(totalObjetos);
        for (int i = 0; i < totalObjetos; i++)
        {
            objetos.Add(lector.LeerCadena(MaximoObjetoId));
        }

        int totalLibro = LeerCantidad(ref lector);
        List<VistaLineaMercado> libro = new(totalLibro);
        for (int i = 0; i < totalLibro; i++)
        {
            // Constructor arguments follow wire order: id, type, piece, price, quantity, then the
            // Int32 order count.
            libro.Add(new VistaLineaMercado(
                lector.LeerCadena(MaximoObjetoId),
                lector.LeerEnum<TipoOrden>("tipo de una linea del libro"),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt32()));
        }

        int totalOrdenes = LeerCantidad(ref lector);
        List<VistaOrdenMercado> ordenes = new(totalOrdenes);
        for (int i = 0; i < totalOrdenes; i++)
        {
            // The ten reads map positionally to id, type, object, piece, quantity, remaining,
            // price, published time, expiry time and state.
            ordenes.Add(new VistaOrdenMercado(
                lector.LeerInt64(),
                lector.LeerEnum<TipoOrden>("tipo de una orden propia"),
                lector.LeerCadena(MaximoObjetoId),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerEnum<EstadoOrdenMercado>("estado de una orden propia")));
        }

        int totalOperaciones = LeerCantidad(ref lector);
        List<VistaOperacionMercado> operaciones = new(totalOperaciones);
        for (int i = 0; i < totalOperaciones; i++)
        {
            // Nine reads: id, object, piece, quantity, price, tax, time, buy order id and sell
            // order id.
            operaciones.Add(new VistaOperacionMercado(
                lector.LeerInt64(),
                lector.LeerCadena(MaximoObjetoId),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64()));
        }

        return new VistaMercado(filtro, objetos, libro, ordenes, operaciones);
    }

    /// <summary>Confirmacion breve de una operacion al emisor.</summary>
    public static EscritorBinario Confirmar(ConfirmacionMercado confirmacion)
    {
        // Three fields: the confirmed operation as a byte, the order id and the quantity affected.
        EscritorBinario escritor = new(TipoMensaje.OperacionMercadoConfirmada, capacidadInicial: 64);
        escritor.EscribirByte((byte)confirmacion.Operacion);
        escritor.EscribirInt64(confirmacion.OrdenId);
        escritor.EscribirInt64(confirmacion.CantidadAfectada);
        return escritor;
    }

    public static ConfirmacionMercado LeerConfirmacion(ref LectorBinario lector) => new(
        lector.LeerEnum<OperacionMercadoConfirmada>("operacion confirmada"),
        lector.LeerInt64(),
        lector.LeerInt64());

    /// <summary>
    /// Reads a section's Int32 row count and checks it against the 0 to 5,000 range. For example, 0
    /// and 5000 pass, while -1 or 5001 throw ProtocoloMalFormadoException with the offending value
    /// in the message.
    /// </summary>
    private static int LeerCantidad(ref LectorBinario lector)
    {
        int total = lector.LeerInt32();
        return total < 0 || total > MaximoFilas
            ? throw new ProtocoloMalFormadoException($"cantidad de filas de mercado fuera de rango: {total}")
            : total;
    }
}

/// <summary>
/// Instantanea del mercado tal como la recibe el cliente.
/// </summary>
public sealed record VistaMercado(
    string? FiltroObjetoId,
    IReadOnlyList<string> ObjetosComerciables,
    IReadOnlyList<VistaLineaMercado> Libro,
    IReadOnlyList<VistaOrdenMercado> OrdenesPropias,
    IReadOnlyList<VistaOperacionMercado> Historial);

/// <summary>
/// One executed trade in the snapshot history. Its positional fields match the order in which
/// Instantanea writes them and LeerInstantanea reads them.
/// </summary>
public sealed record VistaOperacionMercado(
    long Id,
    string ObjetoId,
    long PiezaId,
    long Cantidad,
    long PrecioUnitario,
    long Impuesto,
    long MomentoUnixMs,
    long OrdenCompraId,
    long OrdenVentaId);

/// <summary>Confirmacion de una operacion de mercado.</summary>
public sealed record ConfirmacionMercado(
    OperacionMercadoConfirmada Operacion,
    long OrdenId,
    long CantidadAfectada);
