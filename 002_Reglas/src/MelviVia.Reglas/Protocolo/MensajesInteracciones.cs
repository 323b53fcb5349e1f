/*
 * Serializes and parses the binary messages for examining and interacting with world targets. Each
 * public writer returns an EscritorBinario tagged with its TipoMensaje, and a matching Leer method
 * reads the same fields in the same order, so any change to a writer's field order must be made in
 * its reader too. All target-carrying messages share one layout for the target, written by
 * EscribirObjetivo and read by LeerObjetivo. Readers take the LectorBinario by ref so each read
 * advances the caller's position. They pass length limits to LeerCadena and throw
 * ProtocoloMalFormadoException when a line or argument count is out of range.
 */
using System.Collections.Generic;
using Interacciones = MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Mensajes binarios de examen e interaccion.</summary>
public static class MensajesInteracciones
{
    /// <summary>
    /// Limits used only by the readers: lines per exam view, arguments per line, length of keys and
    /// argument text, and length of confirmation tokens.
    /// </summary>
    private const int MaximoLineasExamen = 64;
    private const int MaximoArgumentosLinea = 4;
    private const int MaximoClave = 160;
    private const int MaximoToken = 96;
    /// <summary>
    /// Public so code outside this class can use the mission id limit that LeerUsarEncargo passes
    /// to LeerCadena.
    /// </summary>
    public const int MaximoIdEncargo = 64;

    public static EscritorBinario Examinar(Interacciones.ObjetivoInteraccion objetivo)
    {
        var escritor = new EscritorBinario(TipoMensaje.Examinar, 64);
        EscribirObjetivo(escritor, objetivo);
        return escritor;
    }

    public static Interacciones.PeticionExaminar LeerExamen(ref LectorBinario lector) =>
        new(LeerObjetivo(ref lector));

    public static EscritorBinario Interactuar(Interacciones.PeticionInteraccion peticion)
    {
        var escritor = new EscritorBinario(TipoMensaje.Interactuar, 64);
        // The action byte goes first, so LeerInteraccion reads the enum before the two targets.
        escritor.EscribirByte((byte)peticion.Accion);
        EscribirObjetivo(escritor, peticion.Objetivo);
        // The secondary target is always written, so every interaction message has the same field
        // sequence whether or not the action uses it.
        EscribirObjetivo(escritor, peticion.ObjetivoSecundario);
        escritor.EscribirInt64(peticion.Cantidad);
        escritor.EscribirInt64(peticion.ContenedorDestinoId);
        return escritor;
    }

    public static Interacciones.PeticionInteraccion LeerInteraccion(ref LectorBinario lector)
    {
        var accion = lector.LeerEnum<Interacciones.AccionInteraccion>("accion de interaccion");
        var objetivo = LeerObjetivo(ref lector);
        var objetivoSecundario = LeerObjetivo(ref lector);
        var cantidad = lector.LeerInt64();
        var contenedorDestinoId = lector.LeerInt64();
        // The mission id stays null for plain interactions; only LeerUsarEncargo fills it.
        return new Interacciones.PeticionInteraccion(
            accion,
            objetivo,
            objetivoSecundario,
            cantidad,
            contenedorDestinoId,
            null);
    }

    public static EscritorBinario UsarEncargo(
        Interacciones.ObjetivoInteraccion objetivo,
        string misionId)
    {
        var escritor = new EscritorBinario(TipoMensaje.UsarEncargo, 64);
        EscribirObjetivo(escritor, objetivo);
        escritor.EscribirCadena(misionId);
        return escritor;
    }

    /// <summary>
    /// Rebuilds the message as a Usar request with quantity 1, destination 0 and no secondary
    /// target, so it takes the same request shape as a plain interaction but carries the mission
    /// id.
    /// </summary>
    public static Interacciones.PeticionInteraccion LeerUsarEncargo(ref LectorBinario lector)
    {
        var objetivo = LeerObjetivo(ref lector);
        var misionId = lector.LeerCadena(MaximoIdEncargo);
        return new Interacciones.PeticionInteraccion(
            Interacciones.AccionInteraccion.Usar,
            objetivo,
            Interacciones.ObjetivoInteraccion.Ninguno,
            1,
            0,
            misionId);
    }

    public static EscritorBinario Confirmar(string token)
    {
        var escritor = new EscritorBinario(TipoMensaje.ConfirmarInteraccion, 64);
        escritor.EscribirCadena(token);
        return escritor;
    }

    public static Interacciones.PeticionConfirmacionInteraccion LeerConfirmacion(
        ref LectorBinario lector) => new(lector.LeerCadena(MaximoToken));

    public static EscritorBinario Examen(Interacciones.VistaExamen vista)
    {
        var escritor = new EscritorBinario(TipoMensaje.Examen, 1024);
        escritor.EscribirByte((byte)vista.Tipo);
        escritor.EscribirInt32(vista.Lineas.Count);
        foreach (var linea in vista.Lineas)
        {
            escritor.EscribirCadena(linea.FormatoClave);
            // The checked cast throws OverflowException for more than 255 arguments instead of
            // silently wrapping the count. The reader rejects anything above 4 anyway.
            escritor.EscribirByte(checked((byte)linea.Argumentos.Count));
            foreach (var argumento in linea.Argumentos)
            {
                escritor.EscribirByte((byte)argumento.Tipo);
                escritor.EscribirCadena(argumento.Texto);
                // Every argument carries both text and a number whatever its type, so the reader
                // can read a fixed sequence without branching on the type.
                escritor.EscribirInt64(argumento.Numero);
            }
        }

        return escritor;
    }

    public static Interacciones.VistaExamen LeerVistaExamen(ref LectorBinario lector)
    {
        var tipo = lector.LeerEnum<Interacciones.TipoObjetivoInteraccion>(
            "tipo de objetivo de un examen");
        var cantidadLineas = lector.LeerInt32();
        // The count is checked before the list is allocated, so a corrupt value cannot request a
        // huge capacity. For example, 65 or -1 throws, and 0 yields an empty view.
        if (cantidadLineas is < 0 or > MaximoLineasExamen)
        {
            throw new ProtocoloMalFormadoException(
                $"cantidad de líneas de examen fuera de rango: {cantidadLineas}");
        }

        var lineas = new List<Interacciones.LineaExamen>(cantidadLineas);
        for (var i = 0; i < cantidadLineas; i++)
        {
            var clave = lector.LeerCadena(MaximoClave);
            // The count is a byte, so it cannot be negative and only the upper bound needs
            // checking.
            var cantidadArgumentos = lector.LeerByte();
            if (cantidadArgumentos > MaximoArgumentosLinea)
            {
                throw new ProtocoloMalFormadoException(
                    $"cantidad de argumentos de examen fuera de rango: {cantidadArgumentos}");
            }

            var argumentos = new List<Interacciones.ArgumentoExamen>(cantidadArgumentos);
            for (var j = 0; j < cantidadArgumentos; j++)
            {
                var argumentoTipo = lector.LeerEnum<Interacciones.TipoArgumentoExamen>(
                    "tipo de argumento de examen");
                // Argument text uses the same length limit as the format key.
                var texto = lector.LeerCadena(MaximoClave);
                var numero = lector.LeerInt64();
                argumentos.Add(new Interacciones.ArgumentoExamen(argumentoTipo, texto, numero));
            }

            lineas.Add(new Interacciones.LineaExamen(clave, argumentos));
        }

        return new Interacciones.VistaExamen(tipo, lineas);
    }

    public static EscritorBinario PedirConfirmacion(
        Interacciones.SolicitudConfirmacionInteraccion solicitud)
    {
        var escritor = new EscritorBinario(TipoMensaje.ConfirmacionInteraccionRequerida, 64);
        escritor.EscribirCadena(solicitud.Token);
        escritor.EscribirByte((byte)solicitud.Accion);
        escritor.EscribirCadena(solicitud.MensajeClave);
        return escritor;
    }

    /// <summary>
    /// C# evaluates constructor arguments left to right, which matches the writer's order of token,
    /// action, then key.
    /// </summary>
    public static Interacciones.SolicitudConfirmacionInteraccion LeerSolicitudConfirmacion(
        ref LectorBinario lector) =>
        new(
            lector.LeerCadena(MaximoToken),
            lector.LeerEnum<Interacciones.AccionInteraccion>(
                "accion de una confirmacion"),
            lector.LeerCadena(MaximoClave));

    public static EscritorBinario Resultado(Interacciones.ResultadoInteraccion resultado)
    {
        var escritor = new EscritorBinario(TipoMensaje.InteraccionCompletada, 64);
        escritor.EscribirByte((byte)resultado.Accion);
        // Booleans travel as single 0/1 bytes and are read back with LeerBooleano.
        escritor.EscribirByte((byte)(resultado.Aceptada ? 1 : 0));
        escritor.EscribirByte((byte)(resultado.CambioEstado ? 1 : 0));
        escritor.EscribirCadena(resultado.MensajeClave);
        return escritor;
    }

    public static Interacciones.ResultadoInteraccion LeerResultado(ref LectorBinario lector)
    {
        var accion = lector.LeerEnum<Interacciones.AccionInteraccion>(
            "accion de un resultado");
        var aceptada = lector.LeerBooleano("interaccion aceptada");
        var cambioEstado = lector.LeerBooleano("interaccion con cambio de estado");
        // The key is read inside the constructor call, after the two booleans, matching the order
        // in Resultado.
        return new Interacciones.ResultadoInteraccion(
            accion,
            aceptada,
            cambioEstado,
            lector.LeerCadena(MaximoClave));
    }

    private static void EscribirObjetivo(
        EscritorBinario escritor,
        Interacciones.ObjetivoInteraccion objetivo)
    {
        escritor.EscribirByte((byte)objetivo.Tipo);
        escritor.EscribirInt64(objetivo.Id);
        escritor.EscribirInt32(objetivo.Posicion.X);
        escritor.EscribirInt32(objetivo.Posicion.Y);
        // The floor is written as a raw byte and LeerObjetivo casts it back to sbyte, so negative
        // floors round-trip. For example, -1 goes out as 255 and is read back as -1.
        escritor.EscribirByte((byte)objetivo.Posicion.Piso);
    }

    private static Interacciones.ObjetivoInteraccion LeerObjetivo(ref LectorBinario lector)
    {
        var tipo = lector.LeerEnum<Interacciones.TipoObjetivoInteraccion>("tipo de objetivo");
        var id = lector.LeerInt64();
        // Argument evaluation is left to right, so the first Int32 becomes X and the second
        // becomes Y, as EscribirObjetivo wrote them.
        var posicion = new Posicion(lector.LeerInt32(), lector.LeerInt32(), (sbyte)lector.LeerByte());
        return new Interacciones.ObjetivoInteraccion(tipo, id, posicion);
    }
}
