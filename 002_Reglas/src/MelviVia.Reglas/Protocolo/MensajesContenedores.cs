using MelviVia.Reglas.Objetos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Contenedores: pedir uno, mover o reordenar un objeto, la instantánea del contenedor abierto y la
/// confirmación de un movimiento. Cada Escribir tiene su Leer, para el cliente y para el servidor.
/// </summary>
public static class MensajesContenedores
{
    /// <summary>Cuántos objetos puede traer una instantánea.</summary>
    private const int MaximoElementos = 1024;

    /// <summary>Cuántas clases admitidas puede declarar un contenedor: una por cada <see cref="ClaseObjeto"/>.</summary>
    private static readonly int MaximoClases = System.Enum.GetValues<ClaseObjeto>().Length;

    /// <summary>El elemento más pequeño: instancia, línea mínima, capacidad, clases vacías y posición.</summary>
    private const int BytesMinimosElemento = 8 + MensajesInventario.BytesMinimosLinea + 4 + 1 + 4;

    /// <summary>Cliente → servidor: abre el contenedor <paramref name="contenedorId"/> (0, la bolsa).</summary>
    public static EscritorBinario Pedir(long contenedorId)
    {
        var mensaje = new EscritorBinario(TipoMensaje.PedirContenedor, 16);
        mensaje.EscribirInt64(contenedorId);
        return mensaje;
    }

    public static long LeerPedir(ref LectorBinario lector) => lector.LeerInt64();

    /// <summary>Cliente → servidor: instancia, contenedor de destino y cantidad.</summary>
    public static EscritorBinario Mover(PeticionMovimientoContenedor peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.MoverObjetoContenedor, 32);
        mensaje.EscribirInt64(peticion.InstanciaId);
        mensaje.EscribirInt64(peticion.ContenedorDestinoId);
        mensaje.EscribirInt64(peticion.Cantidad);
        return mensaje;
    }

    public static PeticionMovimientoContenedor LeerMover(ref LectorBinario lector)
        => new(lector.LeerInt64(), lector.LeerInt64(), lector.LeerInt64());

    /// <summary>Cliente → servidor: instancia, su contenedor y la posición de destino.</summary>
    public static EscritorBinario Reordenar(PeticionReordenamientoContenedor peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.ReordenarObjetoContenedor, 32);
        mensaje.EscribirInt64(peticion.InstanciaId);
        mensaje.EscribirInt64(peticion.ContenedorId);
        mensaje.EscribirInt32(peticion.PosicionDestino);
        return mensaje;
    }

    public static PeticionReordenamientoContenedor LeerReordenar(ref LectorBinario lector)
        => new(lector.LeerInt64(), lector.LeerInt64(), lector.LeerInt32());

    /// <summary>
    /// Servidor → cliente: id, objeto, capacidad y clases del contenedor, y después cada objeto
    /// guardado con su línea de bolsa, su propia capacidad y clases y su posición (-1, sin orden manual).
    /// </summary>
    public static EscritorBinario Instantanea(VistaContenedor vista)
    {
        var mensaje = new EscritorBinario(TipoMensaje.Contenedor, 1024);
        mensaje.EscribirInt64(vista.ContenedorId);
        mensaje.EscribirCadena(vista.ObjetoId);
        mensaje.EscribirInt32(vista.Capacidad);
        EscribirClases(mensaje, vista.ClasesAdmitidas);
        mensaje.EscribirInt32(vista.Elementos.Count);
        foreach (var elemento in vista.Elementos)
        {
            mensaje.EscribirInt64(elemento.InstanciaId);
            MensajesInventario.EscribirLinea(mensaje, elemento.Linea);
            mensaje.EscribirInt32(elemento.Capacidad);
            EscribirClases(mensaje, elemento.ClasesAdmitidas);
            mensaje.EscribirInt32(elemento.Posicion);
        }

        return mensaje;
    }

    public static VistaContenedor LeerInstantanea(ref LectorBinario lector)
    {
        var contenedorId = lector.LeerInt64();
        var objetoId = lector.LeerCadena(1024);
        var capacidad = lector.LeerInt32();
        var clases = LeerClases(ref lector);
        var cantidad = lector.LeerCantidad(MaximoElementos, BytesMinimosElemento, "objetos del contenedor");
        var elementos = new System.Collections.Generic.List<ElementoContenedor>(cantidad);
        for (var i = 0; i < cantidad; i++)
        {
            var instanciaId = lector.LeerInt64();
            var linea = MensajesInventario.LeerLinea(ref lector);
            var capacidadElemento = lector.LeerInt32();
            var clasesElemento = LeerClases(ref lector);
            var posicion = lector.LeerInt32();
            if (posicion < -1)
                throw new ProtocoloMalFormadoException($"posicion de un objeto del contenedor: {posicion}.");
            elementos.Add(new ElementoContenedor(instanciaId, linea, capacidadElemento, clasesElemento) { Posicion = posicion });
        }

        return new VistaContenedor(contenedorId, objetoId, capacidad, clases, elementos);
    }

    /// <summary>Servidor → cliente: el contenedor de origen y el de destino del movimiento aceptado.</summary>
    public static EscritorBinario Confirmacion(ConfirmacionMovimientoContenedor confirmacion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.MovimientoContenedorConfirmado, 32);
        mensaje.EscribirInt64(confirmacion.ContenedorOrigenId);
        mensaje.EscribirInt64(confirmacion.ContenedorDestinoId);
        return mensaje;
    }

    public static ConfirmacionMovimientoContenedor LeerConfirmacion(ref LectorBinario lector)
        => new(lector.LeerInt64(), lector.LeerInt64());

    private static void EscribirClases(EscritorBinario mensaje, System.Collections.Generic.IReadOnlyList<ClaseObjeto> clases)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(clases.Count, MaximoClases);
        mensaje.EscribirByte((byte)clases.Count);
        foreach (var clase in clases) mensaje.EscribirByte((byte)clase);
    }

    private static ClaseObjeto[] LeerClases(ref LectorBinario lector)
    {
        var cantidad = lector.LeerByte();
        if (cantidad > MaximoClases)
            throw new ProtocoloMalFormadoException($"clases admitidas: {cantidad}; se admiten hasta {MaximoClases}.");
        var clases = new ClaseObjeto[cantidad];
        for (var i = 0; i < cantidad; i++) clases[i] = lector.LeerEnum<ClaseObjeto>("clase admitida");
        return clases;
    }
}
