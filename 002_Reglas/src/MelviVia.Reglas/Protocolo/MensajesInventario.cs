using MelviVia.Reglas.Mercado;
using MelviVia.Reglas.Objetos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Inventario, equipo y mercado: la bolsa del jugador, las piezas que lleva puestas y las ofertas con las que comercia.
///
/// La primera cantidad de cada tabla no admite negativos: una bolsa o una lista de equipo no pueden llegar con un recuento imposible.
/// </summary>
public static class MensajesInventario
{
    /// <summary>Cuantas casillas de Ranura hay, y asi cuantas puede tener puestas un jugador: una por cada ranura.</summary>
    public static readonly int MaximoPiezasEquipadas = System.Enum.GetValues<RanuraEquipo>().Length;

    /// <summary>El "byte" de una ranura cuando la linea de la bolsa no es una pieza que se pueda llevar puesta.</summary>
    internal const byte SinRanura = 0xFF;

    /// <summary>La linea mas pequena que puede llegar al cliente: solo con los campos fijos y las cadenas vacias.</summary>
    internal const int BytesMinimosLinea = 65;

    /// <summary>La pieza equipada mas pequena: ranura, objeto, vinculacion y los numeros fijos.</summary>
    private const int BytesMinimosPiezaEquipada = 41;

    /// <summary>
    /// Lo que el jugador lleva en la mochila de una linea: lo que tiene menos lo que lleva puesto, que se ve en el equipo.
    /// </summary>
    /// <remarks>Una linea con todo puesto no aparece en la mochila.</remarks>
    public static LineaInventario? VisibleEnMochila(LineaInventario linea)
    {
        // For example, 5 held with 2 worn leaves 3 in the backpack. Equipados resets to 0 so the
        // worn pieces are not counted again.
        var enMochila = linea.Cantidad - linea.Equipados;

        // Null when everything is worn, or when Equipados is greater than Cantidad.
        return enMochila > 0 ? linea with { Cantidad = enMochila, Equipados = 0 } : null;
    }

    public static EscritorBinario Inventario(System.Collections.Generic.IReadOnlyList<LineaInventario> bolsa)
    {
        var mensaje = new EscritorBinario(TipoMensaje.Inventario, 1024);
        mensaje.EscribirInt32(bolsa.Count);

        foreach (var linea in bolsa)
        {
            EscribirLinea(mensaje, linea);
        }

        return mensaje;
    }

    public static System.Collections.Generic.List<LineaInventario> LeerInventario(ref LectorBinario lector)
    {
        // Each line takes at least BytesMinimosLinea bytes, and LeerCantidad is given that size
        // before the count is used as the list's capacity.
        var cantidad = lector.LeerCantidad(int.MaxValue, BytesMinimosLinea, "lineas de la bolsa");
        var bolsa = new System.Collections.Generic.List<LineaInventario>(cantidad);

        for (var i = 0; i < cantidad; i++)
        {
            bolsa.Add(LeerLinea(ref lector));
        }

        return bolsa;
    }

    /// <summary>
    /// The field order here must match LeerLinea exactly; adding, removing or reordering a field
    /// shifts every later read.
    /// </summary>
    internal static void EscribirLinea(EscritorBinario mensaje, LineaInventario linea)
    {
        mensaje.EscribirCadena(linea.ObjetoId);
        mensaje.EscribirInt64(linea.PiezaId);
        mensaje.EscribirInt64(linea.Cantidad);
        mensaje.EscribirInt64(linea.Equipados);
        mensaje.EscribirInt32(linea.Durabilidad);
        mensaje.EscribirInt32(linea.DurabilidadMaxima);
        mensaje.EscribirInt32(linea.Mejora);
        mensaje.EscribirCadena(linea.Vinculacion);
        // A line with no slot is sent as SinRanura; LeerLinea reads that same value back as null,
        // so both sides must keep using the constant.
        mensaje.EscribirByte(linea.Ranura is { } ranura ? (byte)ranura : SinRanura);
        mensaje.EscribirInt32(linea.PesoUnitario);
        mensaje.EscribirInt32(linea.Estadisticas.Dano);
        mensaje.EscribirInt32(linea.Estadisticas.Armadura);
        mensaje.EscribirInt32(linea.Estadisticas.Vida);
        mensaje.EscribirInt32(linea.Estadisticas.Recurso);
        mensaje.EscribirInt32(linea.NivelObjeto);
    }

    internal static LineaInventario LeerLinea(ref LectorBinario lector)
    {
        var objetoId = lector.LeerCadena(1024);
        var piezaId = lector.LeerInt64();
        var cantidad = lector.LeerInt64();
        var equipados = lector.LeerInt64();
        var durabilidad = lector.LeerInt32();
        var durabilidadMaxima = lector.LeerInt32();
        var mejora = lector.LeerInt32();
        var vinculacion = lector.LeerCadena(1024);
        var ranura = lector.LeerEnumOpcional<RanuraEquipo>(SinRanura, "ranura de una linea de bolsa");
        var pesoUnitario = lector.LeerInt32();
        // C# evaluates arguments left to right, so the four reads fill Dano, Armadura, Vida and
        // Recurso in the order EscribirLinea wrote them.
        var estadisticas = new AtributosEquipo(lector.LeerInt32(), lector.LeerInt32(), lector.LeerInt32(), lector.LeerInt32());
        var nivelObjeto = lector.LeerInt32();

        // The constructor takes the weight and stats before durability, unlike the wire order, so
        // match arguments by name when changing either side.
        return new LineaInventario(objetoId, piezaId, cantidad, equipados, pesoUnitario, estadisticas, durabilidad, durabilidadMaxima, mejora, vinculacion, ranura, nivelObjeto);
    }

    public static EscritorBinario Equipo(System.Collections.Generic.IReadOnlyList<PiezaEquipada> puestas)
    {
        var mensaje = new EscritorBinario(TipoMensaje.EquipoPropio, 256);
        mensaje.EscribirInt32(puestas.Count);

        foreach (var pieza in puestas)
        {
            // The field order must match the reads in LeerEquipo.
            mensaje.EscribirByte((byte)pieza.Ranura);
            mensaje.EscribirCadena(pieza.ObjetoId);
            mensaje.EscribirInt64(pieza.PiezaId);
            mensaje.EscribirInt32(pieza.Durabilidad);
            mensaje.EscribirInt32(pieza.DurabilidadMaxima);
            mensaje.EscribirInt32(pieza.Mejora);
            mensaje.EscribirCadena(pieza.Vinculacion);
            mensaje.EscribirInt32(pieza.Estadisticas.Dano);
            mensaje.EscribirInt32(pieza.Estadisticas.Armadura);
            mensaje.EscribirInt32(pieza.Estadisticas.Vida);
            mensaje.EscribirInt32(pieza.Estadisticas.Recurso);
        }

        return mensaje;
    }

    public static System.Collections.Generic.List<PiezaEquipada> LeerEquipo(ref LectorBinario lector)
    {
        // A player wears at most one piece per slot, so the count cannot exceed the number of
        // RanuraEquipo values.
        var cantidad = lector.LeerCantidad(MaximoPiezasEquipadas, BytesMinimosPiezaEquipada, "piezas equipadas");
        var puestas = new System.Collections.Generic.List<PiezaEquipada>(cantidad);

        for (var i = 0; i < cantidad; i++)
        {
            // Equipped pieces always have a slot, so unlike a bag line there is no SinRanura here.
            var ranura = lector.LeerEnum<RanuraEquipo>("ranura de una pieza equipada");
            var objetoId = lector.LeerCadena(1024);
            var piezaId = lector.LeerInt64();
            var durabilidad = lector.LeerInt32();
            var durabilidadMaxima = lector.LeerInt32();
            var mejora = lector.LeerInt32();
            var vinculacion = lector.LeerCadena(1024);
            var estadisticas = new AtributosEquipo(lector.LeerInt32(), lector.LeerInt32(), lector.LeerInt32(), lector.LeerInt32());

            puestas.Add(new PiezaEquipada(ranura, objetoId, piezaId, estadisticas, durabilidad, durabilidadMaxima, mejora, vinculacion));
        }

        return puestas;
    }
}

/// <summary>
/// Lo que un jugador pide abrir en el libro del mercado.
/// </summary>
/// <remarks>
/// El precio es por unidad y el que el jugador fija.
/// </remarks>
public sealed record PeticionOrdenMercado(TipoOrden Tipo, string ObjetoId, long PiezaId, long Cantidad, long PrecioUnitario);

/// <summary>
/// Una casa del libro del mercado, tal y como la ve un jugador: el objeto y las unidades a ese precio, con las ordenes que la componen.
/// </summary>
public sealed record VistaLineaMercado(string ObjetoId, TipoOrden Tipo, long PiezaId, long PrecioUnitario, long Cantidad, int Ordenes);

/// <summary>
/// Una orden del libro del mercado, tal y como la ve un jugador.
/// </summary>
public sealed record VistaOrdenMercado(long Id, TipoOrden Tipo, string ObjetoId, long PiezaId, long Cantidad, long Restante, long PrecioUnitario, long PublicadaEnUnixMs, long CaducaEnUnixMs, EstadoOrdenMercado Estado);
