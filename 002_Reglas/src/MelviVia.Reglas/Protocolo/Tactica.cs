using MelviVia.Reglas.Combate;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Codec cerrado de la táctica de personaje.</summary>
public static class MensajesTacticos
{
    /// <summary>Solicitud del jugador; el servidor decide si la acepta y la guarda.</summary>
    public static EscritorBinario Solicitar(ConfiguracionTactica configuracion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.ConfigurarTactica, 64);
        Escribir(mensaje, configuracion);
        return mensaje;
    }

    /// <summary>
    /// Request and state share one body layout; only the message type differs.
    /// </summary>
    public static ConfiguracionTactica LeerSolicitud(ref LectorBinario lector)
        => Leer(ref lector);

    /// <summary>Instantánea autoritativa que cierra la confirmación optimista.</summary>
    public static EscritorBinario Estado(ConfiguracionTactica configuracion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.EstadoTactico, 64);
        Escribir(mensaje, configuracion);
        return mensaje;
    }

    public static ConfiguracionTactica LeerEstado(ref LectorBinario lector)
        => Leer(ref lector);

    /// <summary>
    /// Writes three bytes in a fixed order: postura, movimiento, modo seguro. Leer reads them in
    /// the same order, so a reordered or added field must change both.
    /// </summary>
    private static void Escribir(EscritorBinario mensaje, ConfiguracionTactica configuracion)
    {
        // Casting to byte keeps only the low 8 bits, so enum values must stay within 0 to 255.
        mensaje.EscribirByte((byte)configuracion.Postura);
        mensaje.EscribirByte((byte)configuracion.Movimiento);
        mensaje.EscribirByte(configuracion.ModoSeguro ? (byte)1 : (byte)0);
    }

    private static ConfiguracionTactica Leer(ref LectorBinario lector)
        => new(
            lector.LeerEnum<PosturaCombate>("postura"),
            lector.LeerEnum<ModoMovimientoCombate>("modo de movimiento"),
            lector.LeerBooleano("modo seguro"));
}

/// <summary>Línea de tienda con precio y objeto ya validados por codec.</summary>
public sealed record VistaArticuloTienda(string ObjetoId, long Precio);
