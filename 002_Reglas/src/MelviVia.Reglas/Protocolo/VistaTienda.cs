/*
 * Defines the shop records a client sees or sends, and a binary codec for them. Vista writes a
 * shop snapshot as the entity id, two strings, a count-prefixed sell list, a count-prefixed buy
 * list and the coin balance. LeerVista reads the fields back in exactly that order, so any change
 * on one side must be mirrored on the other. Comprar and Vender share one request layout and
 * differ only in message type, and LeerPeticion decodes either. Reads bound string lengths and row
 * counts so that malformed input is rejected.
 */
namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Fila de oferta visible en una UI compacta. <c>ObjetoId</c> es stackable;
/// para piezas con identidad propia viaja <c>PiezaId</c>.
/// </summary>
public sealed record VistaOfertaTienda(
    string ObjetoId,
    long PiezaId,
    long Cantidad,
    long PrecioUnitario);

/// <summary>Estado autoritativo del inventario-tienda observado por un cliente.</summary>
public sealed record VistaTienda(
    long EntidadId,
    string ServicioId,
    string NombreClave,
    IReadOnlyList<VistaArticuloTienda> Vende,
    IReadOnlyList<VistaOfertaTienda> Compra,
    long Monedas);

/// <summary>
/// Peticion explicita de compra o venta.
/// </summary>
public sealed record PeticionTienda(
    long EntidadId,
    string ObjetoId,
    long PiezaId,
    long Cantidad);

/// <summary>
/// Codec del dominio comercial.
/// </summary>
public static class MensajesTienda
{
    /// <summary>
    /// Upper bound on rows per list; LeerCantidad rejects larger counts before any list is sized
    /// from them, so a corrupt count cannot cause a huge allocation.
    /// </summary>
    private const int MaximoFilas = 2000;
    /// <summary>
    /// Limit passed to LeerCadena for every id and name string read by this codec.
    /// </summary>
    private const int MaximoId = 128;

    public static EscritorBinario Vista(VistaTienda vista)
    {
        var escritor = new EscritorBinario(TipoMensaje.Tienda, 1024);
        escritor.EscribirInt64(vista.EntidadId);
        escritor.EscribirCadena(vista.ServicioId);
        escritor.EscribirCadena(vista.NombreClave);
        // Int32 count prefix; the reader expects exactly this many string-plus-Int64 pairs to
        // follow.
        escritor.EscribirInt32(vista.Vende.Count);
        foreach (var articulo in vista.Vende)
        {
            escritor.EscribirCadena(articulo.ObjetoId);
            escritor.EscribirInt64(articulo.Precio);
        }

        escritor.EscribirInt32(vista.Compra.Count);
        foreach (var oferta in vista.Compra)
        {
            escritor.EscribirCadena(oferta.ObjetoId);
            escritor.EscribirInt64(oferta.PiezaId);
            escritor.EscribirInt64(oferta.Cantidad);
            escritor.EscribirInt64(oferta.PrecioUnitario);
        }

        // The coin balance comes after both lists, matching LeerVista, which reads it last inside
        // the constructor call.
        escritor.EscribirInt64(vista.Monedas);
        return escritor;
    }

    public static VistaTienda LeerVista(ref LectorBinario lector)
    {
        var entidadId = lector.LeerInt64();
        var servicioId = lector.LeerCadena(MaximoId);
        var nombreClave = lector.LeerCadena(MaximoId);
        // Capacity comes from the checked count: 3 reserves three slots, while 2001 throws before
        // any allocation.
        var venden = LeerCantidad(ref lector);
        var vende = new List<VistaArticuloTienda>(venden);
        for (var i = 0; i < venden; i++)
        {
            // C# evaluates arguments left to right, so the id is read before the price, matching
            // the write order.
            vende.Add(new VistaArticuloTienda(
                lector.LeerCadena(MaximoId),
                lector.LeerInt64()));
        }

        var compran = LeerCantidad(ref lector);
        var compra = new List<VistaOfertaTienda>(compran);
        for (var i = 0; i < compran; i++)
        {
            compra.Add(new VistaOfertaTienda(
                lector.LeerCadena(MaximoId),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64()));
        }

        return new VistaTienda(
            entidadId,
            servicioId,
            nombreClave,
            vende,
            compra,
            lector.LeerInt64());
    }

    public static EscritorBinario Comprar(PeticionTienda peticion) =>
        Peticion(TipoMensaje.ComprarEnTienda, peticion);

    public static EscritorBinario Vender(PeticionTienda peticion) =>
        Peticion(TipoMensaje.VenderEnTienda, peticion);

    /// <summary>
    /// The message type is not read here, so the caller must already have dispatched on it; field
    /// order matches Peticion.
    /// </summary>
    public static PeticionTienda LeerPeticion(ref LectorBinario lector) =>
        new(
            lector.LeerInt64(),
            lector.LeerCadena(MaximoId),
            lector.LeerInt64(),
            lector.LeerInt64());

    private static EscritorBinario Peticion(
        TipoMensaje tipo,
        PeticionTienda peticion)
    {
        var escritor = new EscritorBinario(tipo, 64);
        escritor.EscribirInt64(peticion.EntidadId);
        escritor.EscribirCadena(peticion.ObjetoId);
        escritor.EscribirInt64(peticion.PiezaId);
        escritor.EscribirInt64(peticion.Cantidad);
        return escritor;
    }

    private static int LeerCantidad(ref LectorBinario lector)
    {
        var cantidad = lector.LeerInt32();
        // Negative counts and counts above 2000 are rejected; zero is valid and yields an empty
        // list.
        if (cantidad is < 0 or > MaximoFilas)
        {
            throw new ProtocoloMalFormadoException(
                $"cantidad de filas de tienda fuera de rango: {cantidad}");
        }

        return cantidad;
    }
}
