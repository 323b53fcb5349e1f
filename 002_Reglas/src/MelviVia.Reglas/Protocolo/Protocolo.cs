/*
 * Builds and parses the binary messages for access, clock synchronisation, the local character's
 * death and chat. Each builder opens an EscritorBinario tagged with a TipoMensaje and writes its
 * fields in a fixed order. The matching Leer method consumes the same order from a LectorBinario
 * passed by ref, so a writer and its reader must always change together. Clock samples share one
 * layout: EscribirMuestra writes it for both Bienvenida and ResponderReloj, and LeerMuestra reads
 * it back and checks it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Muestra de las tres marcas que reparte la sincronización del reloj.</summary>
/// <param name="EnvioClienteMs">Momento de envío medido por el cliente; <c>-1</c> si no hubo muestra.</param>
/// <param name="RecibidoServidorMs">Instante local del servidor al recibir la solicitud.</param>
/// <param name="EnviadoServidorMs">Instante local del servidor al enviar la respuesta.</param>
public readonly record struct MuestraReloj(long EnvioClienteMs, long RecibidoServidorMs, long EnviadoServidorMs);

/// <summary>Constructores del trío de acceso.</summary>
public static class MensajesAcceso
{
    /// <summary>
    /// Writes major version, minor version, identity and the client's local send time in
    /// milliseconds; null arguments fall back to Protocolo.Actual and IdentidadContenido.Cliente.
    /// </summary>
    public static EscritorBinario Hola(VersionProtocolo? version = null, long envioLocalMs = 0,
        string? identidad = null)
    {
        var v = version ?? Protocolo.Actual;
        var m = new EscritorBinario(TipoMensaje.Hola);
        m.EscribirInt32(v.Mayor);
        m.EscribirInt32(v.Menor);
        m.EscribirCadena(identidad ?? IdentidadContenido.Cliente);
        m.EscribirInt64(envioLocalMs);
        return m;
    }

    /// <summary>
    /// The order is version, identity, clock sample, then launch profile, which must be written
    /// last. With no sample given it writes (-1, 0, 0), which LeerMuestra accepts as the "no
    /// sample" case.
    /// </summary>
    public static EscritorBinario Bienvenida(VersionProtocolo? version = null, MuestraReloj? reloj = null,
        string? identidad = null, PerfilLanzamiento? perfil = null)
    {
        var v = version ?? Protocolo.Actual;
        var m = new EscritorBinario(TipoMensaje.Bienvenida);
        m.EscribirInt32(v.Mayor);
        m.EscribirInt32(v.Menor);
        m.EscribirCadena(identidad ?? IdentidadContenido.Cliente);
        EscribirMuestra(m, reloj ?? new MuestraReloj(-1, 0, 0));
        (perfil ?? PerfilLanzamiento.Completo).Escribir(m);
        return m;
    }

    /// <summary>Servidor → cliente: la cuenta y el token con que reconectar.</summary>
    public static EscritorBinario SesionIniciada(long cuentaId, string token)
    {
        var m = new EscritorBinario(TipoMensaje.SesionIniciada);
        m.EscribirInt64(cuentaId);
        m.EscribirCadena(token);
        return m;
    }

    /// <summary>Servidor → cliente: el acceso o la petición de personajes no se atiende; la clave dice por qué.</summary>
    public static EscritorBinario Rechazo(string clave)
    {
        var m = new EscritorBinario(TipoMensaje.Rechazo);
        m.EscribirCadena(clave);
        return m;
    }

    /// <summary>
    /// Sends the current password and then the new one as two strings.
    /// </summary>
    public static EscritorBinario CambiarContrasena(string actual, string nueva)
    {
        var m = new EscritorBinario(TipoMensaje.CambiarContrasena);
        m.EscribirCadena(actual);
        m.EscribirCadena(nueva);
        return m;
    }

    /// <summary>
    /// Carries only the client's local send time, which the reply sample has room for as
    /// EnvioClienteMs.
    /// </summary>
    public static EscritorBinario SolicitarReloj(long envioLocalMs)
    {
        var m = new EscritorBinario(TipoMensaje.SincronizarReloj);
        m.EscribirInt64(envioLocalMs);
        return m;
    }

    public static EscritorBinario ResponderReloj(MuestraReloj muestra)
    {
        var m = new EscritorBinario(TipoMensaje.RelojServidor);
        EscribirMuestra(m, muestra);
        return m;
    }

    /// <summary>
    /// Three Int64 fields in the same order the MuestraReloj constructor takes them and LeerMuestra
    /// reads them.
    /// </summary>
    static void EscribirMuestra(EscritorBinario m, MuestraReloj muestra)
    {
        m.EscribirInt64(muestra.EnvioClienteMs);
        m.EscribirInt64(muestra.RecibidoServidorMs);
        m.EscribirInt64(muestra.EnviadoServidorMs);
    }

    public static MuestraReloj LeerMuestra(ref LectorBinario lector)
    {
        // C# evaluates arguments left to right, so the three reads land in client send, server
        // receive and server send order.
        var muestra = new MuestraReloj(
            lector.LeerInt64(), lector.LeerInt64(), lector.LeerInt64());
        // Only -1 may sit below zero for the client time, the server receive time cannot be
        // negative, and the server cannot send before it received. For example, (100, 500, 498)
        // throws, while (-1, 0, 0) passes.
        if (muestra.EnvioClienteMs < -1 || muestra.RecibidoServidorMs < 0
                || muestra.EnviadoServidorMs < muestra.RecibidoServidorMs)
            throw new ProtocoloMalFormadoException("Muestra temporal no canónica.");
        return muestra;
    }
}

/// <summary>Caída del personaje local.</summary>
public static class MensajesCaida
{
    public const int MaximoTexto = 128;

    /// <summary>
    /// Clave del aviso, experiencia perdida y quién remata.
    /// </summary>
    public static EscritorBinario Escribir(string avisoClave, long experienciaPerdida, string vencedor)
    {
        var m = new EscritorBinario(TipoMensaje.Caida);
        m.EscribirCadena(avisoClave);
        // A negative loss is sent as 0, so -50 becomes 0.
        m.EscribirInt64(Math.Max(0, experienciaPerdida));
        m.EscribirCadena(vencedor);
        return m;
    }
}

/// <summary>Chat y avisos.</summary>
public static class MensajesChat
{
    /// <summary>
    /// Wraps a notice key as a system-channel message with account 0, sender "mundo.cartel", the
    /// current UTC time and an empty recipient. It reuses the Recibido layout, so LeerRecibido
    /// reads it too.
    /// </summary>
    public static EscritorBinario AvisoEntorno(string clave) =>
        Recibido(new Social.MensajeChat(0, "mundo.cartel", Social.CanalChat.Sistema,
            clave, DateTimeOffset.UtcNow, 0, ""));

    /// <summary>Servidor → cliente: canal, remitente, texto, instante y destinatario.</summary>
    public static EscritorBinario Recibido(Social.MensajeChat mensaje)
    {
        var m = new EscritorBinario(TipoMensaje.MensajeChatRecibido, 320);
        m.EscribirByte((byte)mensaje.Canal);
        m.EscribirInt64(mensaje.CuentaId);
        m.EscribirCadena(mensaje.Nombre);
        m.EscribirCadena(mensaje.Texto);
        // Only whole Unix milliseconds travel. The reader rebuilds the instant with a zero offset,
        // so any original offset is lost.
        m.EscribirInt64(mensaje.Momento.ToUnixTimeMilliseconds());
        m.EscribirInt64(mensaje.DestinatarioId);
        m.EscribirCadena(mensaje.DestinatarioNombre);
        return m;
    }

    public static Social.MensajeChat LeerRecibido(ref LectorBinario lector)
    {
        var canal = lector.LeerEnum<Social.CanalChat>("canal de chat");
        var cuenta = lector.LeerInt64();
        // The reader passes LeerCadena a limit of 1024 for names and 800 for the text.
        var nombre = lector.LeerCadena(1024);
        var texto = lector.LeerCadena(800);
        var momento = DateTimeOffset.FromUnixTimeMilliseconds(lector.LeerInt64());
        var destino = lector.LeerInt64();
        var destinoNombre = lector.LeerCadena(1024);
        return new Social.MensajeChat(cuenta, nombre, canal, texto, momento,
            destino, destinoNombre);
    }

    /// <summary>Servidor → cliente: canal, cuenta y nombre de quien habla, y texto.</summary>
    public static EscritorBinario Dijo(Social.MensajeChat mensaje)
    {
        // This is a shorter form than Recibido, with no instant or recipient, and LeerDijo reads
        // exactly these four fields.
        var m = new EscritorBinario(TipoMensaje.Dijo, 256);
        m.EscribirByte((byte)mensaje.Canal);
        m.EscribirInt64(mensaje.CuentaId);
        m.EscribirCadena(mensaje.Nombre);
        m.EscribirCadena(mensaje.Texto);
        return m;
    }

    public static (Social.CanalChat Canal, long Quien, string Nombre, string Texto) LeerDijo(ref LectorBinario lector)
    {
        var canal = lector.LeerEnum<Social.CanalChat>("canal de chat");
        var quien = lector.LeerInt64();
        var nombre = lector.LeerCadena(1024);
        var texto = lector.LeerCadena(800);
        return (canal, quien, nombre, texto);
    }

    /// <summary>Servidor → cliente: cuentas ignoradas.</summary>
    public static EscritorBinario Bloqueados(IReadOnlyList<long> cuentas)
    {
        // The count travels as a UInt16, so more than 65535 accounts throws before anything is
        // written.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(cuentas.Count, ushort.MaxValue);
        // The second argument grows by 8 per account; for example, 3 accounts give 16 + 24 = 40.
        var m = new EscritorBinario(TipoMensaje.Bloqueados, 16 + cuentas.Count * 8);
        m.EscribirUInt16((ushort)cuentas.Count);
        foreach (var cuenta in cuentas) m.EscribirInt64(cuenta);
        return m;
    }

    public static IReadOnlyList<long> LeerBloqueados(ref LectorBinario lector)
    {
        // The count is read with the same 65535 limit the writer enforces and the 8-byte element
        // size. The list is then sized to that count before the loop fills it.
        var total = lector.LeerCantidadUInt16(ushort.MaxValue, sizeof(long), "bloqueados");
        var cuentas = new List<long>(total);
        for (int i = 0; i < total; i++) cuentas.Add(lector.LeerInt64());
        return cuentas;
    }

    /// <summary>Servidor → cliente: número de la denuncia recibida.</summary>
    public static EscritorBinario DenunciaRecibida(long numero)
    {
        // The only field is the report number as an Int64.
        var m = new EscritorBinario(TipoMensaje.DenunciaRecibida, 16);
        m.EscribirInt64(numero);
        return m;
    }
}
