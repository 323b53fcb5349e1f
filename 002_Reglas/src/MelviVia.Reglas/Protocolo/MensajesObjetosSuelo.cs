/*
 * Serializes the floor objects a client sees, either as a full list through Instantanea and
 * LeerInstantanea or as one incremental change tagged with a TipoCambioSuelo. Both paths share
 * EscribirFila and LeerFila, so every row has one byte layout: id, zone string, X, Y, floor byte,
 * then the inventory line written by MensajesInventario. The reader rejects counts and quantities
 * that the writing side does not produce, throwing ProtocoloMalFormadoException.
 */
namespace MelviVia.Reglas.Protocolo;

using MelviVia.Reglas.Mundo;

/// <summary>Un objeto físico del suelo tal como lo ve el cliente: qué es y dónde está.</summary>
public sealed record ObjetoSueloVista(long Id, string ZonaId, Posicion Posicion, LineaInventario Linea);

/// <summary>Estado vivo de los objetos del suelo del piso en el que está cada jugador.</summary>
public static class MensajesObjetosSuelo
{
    private const int MaxObjetosSuelo = 1024;
    private const int MaxLongitudZona = 160;

    /// <summary>El cliente pide la foto al entrar al juego; luego recibe instantáneas y cambios.</summary>
    public static EscritorBinario Pedir() => new EscritorBinario(TipoMensaje.PedirObjetosSuelo, 64);

    public static EscritorBinario Instantanea(IReadOnlyList<ObjetoSueloVista> objetos)
    {
        var m = new EscritorBinario(TipoMensaje.ObjetosSuelo, 2048);
        m.EscribirInt32(objetos.Count);
        foreach (ObjetoSueloVista objeto in objetos) EscribirFila(m, objeto);
        return m;
    }

    public static List<ObjetoSueloVista> LeerInstantanea(ref LectorBinario lector)
    {
        int n = lector.LeerInt32();
        // The count is checked before the list is allocated, so a negative or huge value from the
        // wire cannot size it; values from 0 to 1024 inclusive are accepted.
        if (n < 0 || n > MaxObjetosSuelo)
            throw new ProtocoloMalFormadoException($"cantidad de objetos del suelo fuera de rango: {n}");
        var objetos = new List<ObjetoSueloVista>(n);
        for (int i = 0; i < n; i++) objetos.Add(LeerFila(ref lector));
        return objetos;
    }

    /// <summary>Cambio incremental: aparece un objeto, cambia su cantidad o desaparece del suelo.</summary>
    public static EscritorBinario Cambio(TipoCambioSuelo tipo, ObjetoSueloVista objeto)
    {
        var m = new EscritorBinario(TipoMensaje.ObjetoSueloCambio, 160);
        m.EscribirByte((byte)tipo);
        // A removal goes out with quantity 0 whatever the object held, which is what LeerCambio
        // demands for Baja.
        EscribirFila(m, tipo == TipoCambioSuelo.Baja ? objeto with { Linea = objeto.Linea with { Cantidad = 0 } } : objeto);
        return m;
    }

    public static (TipoCambioSuelo Tipo, ObjetoSueloVista Objeto) LeerCambio(ref LectorBinario lector)
    {
        var tipo = lector.LeerEnum<TipoCambioSuelo>("tipo de cambio del suelo");
        ObjetoSueloVista objeto = LeerFila(ref lector);
        bool baja = tipo == TipoCambioSuelo.Baja;
        // Baja must carry exactly 0, and every other change type needs a positive quantity, so an
        // addition with quantity 0 is rejected.
        if (baja ? objeto.Linea.Cantidad != 0 : objeto.Linea.Cantidad <= 0)
            throw new ProtocoloMalFormadoException($"un cambio {tipo} del suelo no puede llevar cantidad {objeto.Linea.Cantidad}");
        return (tipo, objeto);
    }

    private static void EscribirFila(EscritorBinario m, ObjetoSueloVista objeto)
    {
        m.EscribirInt64(objeto.Id);
        m.EscribirCadena(objeto.ZonaId);
        m.EscribirInt32(objeto.Posicion.X);
        m.EscribirInt32(objeto.Posicion.Y);
        // The floor is cast to byte here and back to sbyte in LeerFila, so a floor of -1 travels
        // as 255 and is read back as -1.
        m.EscribirByte((byte)objeto.Posicion.Piso);
        MensajesInventario.EscribirLinea(m, objeto.Linea);
    }

    private static ObjetoSueloVista LeerFila(ref LectorBinario lector)
    {
        long id = lector.LeerInt64();
        // Zone ids are read with a length limit of 160.
        string zonaId = lector.LeerCadena(MaxLongitudZona);
        var posicion = new Posicion(lector.LeerInt32(), lector.LeerInt32(), (sbyte)lector.LeerByte());
        return new ObjetoSueloVista(id, zonaId, posicion, MensajesInventario.LeerLinea(ref lector));
    }
}
