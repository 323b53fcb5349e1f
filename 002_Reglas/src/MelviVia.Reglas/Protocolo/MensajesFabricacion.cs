/*
 * Builds and parses the crafting messages. A request is written field by field in binary: an
 * operation byte, the id, the units, a count byte and then one key/value string pair per slot.
 * State and result are serialized to JSON and sent as a single long string. Ejecutar and
 * LeerPeticion must keep the same field order and the same limit of 16 slots.
 */
using System.Text.Json;
using MelviVia.Reglas.Profesiones;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Mensajes de fabricación online. La petición viaja en binario, con los
/// materiales por clave en cada ranura. El estado y el resultado viajan como
/// JSON.
/// </summary>
public static class MensajesFabricacion
{
    public static EscritorBinario Consultar()
    {
        return new EscritorBinario(TipoMensaje.ConsultarFabricacion);
    }

    public static EscritorBinario Ejecutar(PeticionFabricacion p)
    {
        var e = new EscritorBinario(TipoMensaje.EjecutarFabricacion);
        e.EscribirByte((byte)p.Operacion);
        e.EscribirCadena(p.Id);
        e.EscribirInt32(p.Unidades);
        // Checked before writing because the count goes out as one byte. The reader rejects more
        // than 16 slots, so the writer enforces the same limit.
        if (p.Materiales.Count > 16)
            throw new ArgumentOutOfRangeException(nameof(p));
        e.EscribirByte((byte)p.Materiales.Count);
        foreach ((var receta, var material) in p.Materiales)
        {
            e.EscribirCadena(receta);
            e.EscribirCadena(material);
        }
        return e;
    }

    public static PeticionFabricacion LeerPeticion(ref LectorBinario l)
    {
        // Read in exactly the order Ejecutar writes: operation, id, units, count, pairs.
        var op = l.LeerEnum<OperacionFabricacion>("operacion fabricacion");
        var id = l.LeerCadena(128);
        var unidades = l.LeerInt32();
        var n = l.LeerByte();
        if (n > 16)
            throw new ProtocoloMalFormadoException("demasiadas ranuras");
        var materiales = new Dictionary<string, string>(StringComparer.Ordinal);
        // The key is read before its value. Ordinal comparison means "A" and "a" are different
        // slots, but a repeated key such as "a" twice fails the message.
        for (var i = 0; i < n; i++)
            if (!materiales.TryAdd(l.LeerCadena(128),
                    l.LeerCadena(128)))
                throw new ProtocoloMalFormadoException("ranura duplicada");
        return new PeticionFabricacion(op, id, unidades, materiales);
    }

    public static EscritorBinario Estado(VistaFabricacion vista)
    {
        return Escribir(TipoMensaje.EstadoFabricacion, vista);
    }

    public static EscritorBinario Resultado(ConfirmacionFabricacion resultado)
    {
        return Escribir(TipoMensaje.ResultadoFabricacion, resultado);
    }

    public static VistaFabricacion LeerEstado(ref LectorBinario l)
    {
        return Leer<VistaFabricacion>(ref l);
    }

    public static ConfirmacionFabricacion LeerResultado(ref LectorBinario l)
    {
        return Leer<ConfirmacionFabricacion>(ref l);
    }

    private static EscritorBinario Escribir<T>(TipoMensaje tipo, T valor)
    {
        var e = new EscritorBinario(tipo);
        e.EscribirCadenaLarga(JsonSerializer.Serialize(valor));
        return e;
    }

    private static T Leer<T>(ref LectorBinario l)
    {
        T? v;
        try
        {
            // Any JsonException is rethrown as a protocol error, so callers only deal with one
            // failure type.
            v = JsonSerializer.Deserialize<T>(
                l.LeerCadenaLarga(524288));
        }
        catch (JsonException)
        {
            throw new ProtocoloMalFormadoException("instantanea mal formada");
        }
        // A payload of literal JSON null deserializes to null and is rejected here.
        return v ?? throw new ProtocoloMalFormadoException("instantanea vacia");
    }
}
