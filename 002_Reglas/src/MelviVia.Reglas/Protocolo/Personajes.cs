/*
 * Builds and parses the binary messages for character selection and for the social state. Each
 * encoder returns an EscritorBinario tagged with its message type, and each decoder reads a
 * LectorBinario in exactly the order its encoder wrote. Character messages go through one
 * validation routine both before writing and after reading, and a flag picks the exception type:
 * ArgumentException for local callers, ProtocoloMalFormadoException for decoded bytes. The
 * character list starts with a version byte that readers must match exactly. Social messages write
 * counts and fields directly, and the reader bounds counts and string sizes.
 */
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Social;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Resumen público de un personaje para la pantalla de selección.</summary>
public sealed record ResumenPersonajeCuenta(
    long Id, string Nombre, Vocacion Vocacion, OrigenCultural Origen,
    int Nivel, long UltimaConexionUnixSegundos)
{
    /// <summary>Pomos visibles del personaje sin necesidad de cargarlo entero.</summary>
    public AparienciaPersonaje Apariencia { get; init; } = AparienciaPersonaje.DeSerie;
}

/// <summary>Instantánea completa y ordenada por ranura de creación.</summary>
public sealed record InstantaneaPersonajes(
    byte Maximo, long RecienCreadoId, IReadOnlyList<ResumenPersonajeCuenta> Personajes);

/// <summary>Codec binario de personajes. La versión protege contra clientes fósiles.</summary>
public static class MensajesPersonajes
{
    /// <summary>
    /// Lista writes this as the first byte and LeerLista demands an exact match, so changing it
    /// makes readers holding the old value reject every list.
    /// </summary>
    public const byte VersionActual = 2;
    /// <summary>
    /// Limit passed to LeerCadena for names, both when reading a creation request and when reading
    /// list summaries.
    /// </summary>
    private const int MaximoBytesNombre = 40;
    /// <summary>
    /// Minimum bytes per encoded summary, handed to LeerCantidad with the count. The fixed-width
    /// fields alone (Id 8, Vocacion 1, Origen 1, Nivel 4, UltimaConexion 8) come to 22.
    /// </summary>
    private const int BytesMinimosResumen = 25;

    public static EscritorBinario Pedir()
        => new(TipoMensaje.PedirPersonajes, 64);

    public static EscritorBinario Crear(PeticionCrearPersonaje peticion)
    {
        ArgumentNullException.ThrowIfNull(peticion);
        // Runs with protocoloHostil false, so a bad request from local code throws
        // ArgumentException before any byte is written.
        ValidarCreacion(peticion, protocoloHostil: false);

        // Wire order is name, vocation byte, origin byte, then appearance; LeerCreacion must
        // consume the fields in this order.
        var m = new EscritorBinario(TipoMensaje.CrearPersonaje, 64);
        m.EscribirCadena(peticion.Nombre);
        m.EscribirByte((byte)peticion.Vocacion);
        m.EscribirByte((byte)peticion.Origen);
        peticion.Apariencia.Escribir(m);
        return m;
    }

    public static PeticionCrearPersonaje LeerCreacion(ref LectorBinario lector)
    {
        // Constructor arguments are evaluated left to right before the object initializer runs, so
        // the appearance is read after the origin byte, matching Crear.
        var peticion = new PeticionCrearPersonaje(
            lector.LeerCadena(MaximoBytesNombre),
            lector.LeerEnum<Vocacion>("vocacion de personaje"),
            lector.LeerEnum<OrigenCultural>("origen de personaje"))
        { Apariencia = AparienciaPersonaje.Leer(ref lector) };
        // Decoded values are checked with protocoloHostil true, so a malformed request surfaces as
        // ProtocoloMalFormadoException.
        ValidarCreacion(peticion, protocoloHostil: true);
        return peticion;
    }

    public static EscritorBinario Seleccionar(long personajeId)
    {
        // Identifiers must be positive. The writer and LeerSeleccion enforce the same rule, each
        // with its own exception type.
        if (personajeId <= 0)
            throw new ArgumentOutOfRangeException(nameof(personajeId));

        var m = new EscritorBinario(TipoMensaje.SeleccionarPersonaje, 64);
        m.EscribirInt64(personajeId);
        return m;
    }

    public static long LeerSeleccion(ref LectorBinario lector)
    {
        var id = lector.LeerInt64();
        if (id <= 0)
            throw new ProtocoloMalFormadoException($"identificador de personaje no positivo: {id}.");
        return id;
    }

    public static EscritorBinario Lista(InstantaneaPersonajes instantanea)
    {
        ArgumentNullException.ThrowIfNull(instantanea);
        ArgumentNullException.ThrowIfNull(instantanea.Personajes);
        // Validating before writing keeps the writer from emitting a list that LeerLista's own
        // validation would refuse.
        ValidarInstantanea(instantanea, protocoloHostil: false);

        var m = new EscritorBinario(TipoMensaje.ListaPersonajes, 64);
        // Layout is version, Maximo, RecienCreadoId, an Int32 count, then each summary field in
        // the order LeerLista reads them.
        m.EscribirByte(VersionActual);
        m.EscribirByte(instantanea.Maximo);
        m.EscribirInt64(instantanea.RecienCreadoId);
        // The 4 that LeerLista passes to LeerCantidad for this count is the same limit
        // ValidarInstantanea applies.
        m.EscribirInt32(instantanea.Personajes.Count);
        foreach (var personaje in instantanea.Personajes)
        {
            m.EscribirInt64(personaje.Id);
            m.EscribirCadena(personaje.Nombre);
            m.EscribirByte((byte)personaje.Vocacion);
            m.EscribirByte((byte)personaje.Origen);
            m.EscribirInt32(personaje.Nivel);
            m.EscribirInt64(personaje.UltimaConexionUnixSegundos);
            personaje.Apariencia.Escribir(m);
        }
        return m;
    }

    public static InstantaneaPersonajes LeerLista(ref LectorBinario lector)
    {
        // The version is checked before any other field so that a different layout fails with a
        // clear message instead of being misparsed.
        var version = lector.LeerByte();
        if (version != VersionActual)
            throw new ProtocoloMalFormadoException(
                $"version de lista de personajes {version}; se admite {VersionActual}.");

        var maximo = lector.LeerByte();
        var recienCreado = lector.LeerInt64();
        var cantidad = lector.LeerCantidad(4, BytesMinimosResumen, "personajes de una cuenta");
        // The array is sized from the bounded count, and each element's fields are consumed left
        // to right, with the appearance last through the initializer.
        var personajes = new ResumenPersonajeCuenta[cantidad];
        for (var indice = 0; indice < cantidad; indice++)
            personajes[indice] = new(
                lector.LeerInt64(),
                lector.LeerCadena(MaximoBytesNombre),
                lector.LeerEnum<Vocacion>("vocacion de un resumen de personaje"),
                lector.LeerEnum<OrigenCultural>("origen de un resumen de personaje"),
                lector.LeerInt32(),
                lector.LeerInt64())
            {
                Apariencia = AparienciaPersonaje.Leer(ref lector)
            };

        var instantanea = new InstantaneaPersonajes(maximo, recienCreado, personajes);
        // Validation runs only after the whole list is read, so checks such as the RecienCreadoId
        // lookup can see every identifier.
        ValidarInstantanea(instantanea, protocoloHostil: true);
        return instantanea;
    }

    /// <summary>
    /// The name check covers only null and the ReglasNombre.LongitudMaxima length. The full
    /// ReglasNombre.Comprobar check is applied only to list summaries.
    /// </summary>
    private static void ValidarCreacion(PeticionCrearPersonaje peticion, bool protocoloHostil)
    {
        if (peticion.Nombre is null
            || peticion.Nombre.Length > ReglasNombre.LongitudMaxima)
            Fallar("nombre de personaje fuera de los limites del protocolo.", protocoloHostil);
        // Enum.IsDefined rejects numeric values cast to the enum that match no declared member.
        if (!Enum.IsDefined(peticion.Vocacion))
            Fallar($"vocacion de personaje desconocida: {(byte)peticion.Vocacion}.", protocoloHostil);
        if (!Enum.IsDefined(peticion.Origen))
            Fallar($"origen de personaje desconocido: {(byte)peticion.Origen}.", protocoloHostil);
    }

    private static void ValidarInstantanea(
        InstantaneaPersonajes instantanea, bool protocoloHostil)
    {
        // Maximo must be exactly 4; any other slot limit is rejected.
        if (instantanea.Maximo != 4)
            Fallar($"maximo de personajes invalido: {instantanea.Maximo}.", protocoloHostil);
        // Zero means no character was just created. Positive values are checked against the listed
        // ids at the end.
        if (instantanea.RecienCreadoId < 0)
            Fallar("identificador recien creado negativo.", protocoloHostil);
        if (instantanea.Personajes.Count > 4)
            Fallar($"demasiados personajes: {instantanea.Personajes.Count}.", protocoloHostil);

        // HashSet.Add returns false on a repeat, which is how duplicate ids and duplicate
        // vocations are detected in a single pass.
        var ids = new HashSet<long>();
        var vocaciones = new HashSet<Vocacion>();
        Vocacion? vocacionAnterior = null;
        foreach (var personaje in instantanea.Personajes)
        {
            if (personaje.Id <= 0 || !ids.Add(personaje.Id))
                Fallar($"identificador de personaje invalido o repetido: {personaje.Id}.", protocoloHostil);
            if (!ReglasNombre.Comprobar(personaje.Nombre).Valido)
                Fallar("nombre invalido en resumen de personaje.", protocoloHostil);
            if (!Enum.IsDefined(personaje.Vocacion) || !vocaciones.Add(personaje.Vocacion))
                Fallar("vocacion desconocida o repetida en lista de personajes.", protocoloHostil);
            // Vocations must strictly increase across slots. For example, [1, 3] passes and [3, 1]
            // fails here, while [2, 2] has already failed the uniqueness check above.
            if (vocacionAnterior is { } anterior && personaje.Vocacion <= anterior)
                Fallar("las ranuras de personaje no estan en orden de vocacion.", protocoloHostil);
            if (!Enum.IsDefined(personaje.Origen))
                Fallar("origen desconocido en lista de personajes.", protocoloHostil);
            // Level starts at 1. A last-connection time of 0 is accepted and only negative values
            // fail.
            if (personaje.Nivel < 1 || personaje.UltimaConexionUnixSegundos < 0)
                Fallar("progreso invalido en resumen de personaje.", protocoloHostil);
            vocacionAnterior = personaje.Vocacion;
        }

        // Example: RecienCreadoId 7 passes with ids {5, 7} and fails with ids {5}.
        if (instantanea.RecienCreadoId != 0 && !ids.Contains(instantanea.RecienCreadoId))
            Fallar("el personaje recien creado no figura en la instantanea.", protocoloHostil);
    }

    /// <summary>
    /// Always throws, so the first failing check ends validation. The flag separates caller errors
    /// (ArgumentException) from malformed input (ProtocoloMalFormadoException).
    /// </summary>
    private static void Fallar(string mensaje, bool protocoloHostil)
    {
        if (protocoloHostil) throw new ProtocoloMalFormadoException(mensaje);
        throw new ArgumentException(mensaje);
    }
}

/// <summary>Codec binario del estado social y de las acciones sociales.</summary>
public static class MensajesSociales
{
    /// <summary>Instantánea completa del estado social del jugador.</summary>
    public static EscritorBinario Estado(EstadoSocial estado)
    {
        // Counts are written as UInt16. Friends are capped at 100, the same limit LeerEstado
        // passes when reading them, and requests are capped at the UInt16 range.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(estado.Amigos.Count, 100);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            estado.SolicitudesRecibidas.Count, ushort.MaxValue);

        var m = new EscritorBinario(TipoMensaje.EstadoSocial, 512);
        EscribirPreferencias(m, estado.Preferencias);
        m.EscribirUInt16((ushort)estado.Amigos.Count);
        foreach (var a in estado.Amigos)
        {
            m.EscribirInt64(a.CuentaId);
            m.EscribirCadena(a.Nombre);
            // Booleans travel as a 1 or 0 byte and are read back with LeerBooleano.
            m.EscribirByte(a.EnLinea ? (byte)1 : (byte)0);
            m.EscribirCadena(a.UbicacionClave);
            m.EscribirByte((byte)a.Actividad);
            m.EscribirInt64(a.PersonajeId);
            m.EscribirInt32(a.Nivel);
            m.EscribirCadena(a.Vocacion);
            // Friend fields must stay in the same order as the VistaAmigo constructor arguments
            // used in LeerEstado.
            m.EscribirInt64(a.UltimaConexionUnixMs);
            m.EscribirCadena(a.GremioNombre);
            m.EscribirCadena(a.Nota);
        }

        m.EscribirUInt16((ushort)estado.SolicitudesRecibidas.Count);
        foreach (var s in estado.SolicitudesRecibidas)
        {
            m.EscribirInt64(s.CuentaId);
            m.EscribirCadena(s.Nombre);
            m.EscribirInt64(s.SolicitadaEnUnixMs);
        }
        return m;
    }

    public static EstadoSocial LeerEstado(ref LectorBinario lector)
    {
        var preferencias = LeerPreferencias(ref lector);
        // The 100 matches the writer's friend limit, so a state that can be written can also be
        // read back.
        var amigos = lector.LeerCantidadUInt16(100, 40, "amigos");
        // The list is preallocated from the count, which LeerCantidadUInt16 has already bounded.
        var listaAmigos = new List<VistaAmigo>(amigos);
        for (var i = 0; i < amigos; i++)
            listaAmigos.Add(new VistaAmigo(
                lector.LeerInt64(), lector.LeerCadena(1024), lector.LeerBooleano("amigo en linea"),
                lector.LeerCadena(1024), lector.LeerEnum<ActividadSocial>("actividad de un amigo"),
                lector.LeerInt64(), lector.LeerInt32(), lector.LeerCadena(1024), lector.LeerInt64(),
                lector.LeerCadena(1024), lector.LeerCadena(640)));

        var solicitudes = lector.LeerCantidadUInt16(ushort.MaxValue, 18, "solicitudes de amistad");
        var listaSolicitudes = new List<VistaSolicitudAmistad>(solicitudes);
        for (var i = 0; i < solicitudes; i++)
            listaSolicitudes.Add(new VistaSolicitudAmistad(
                lector.LeerInt64(), lector.LeerCadena(1024), lector.LeerInt64()));
        return new EstadoSocial(preferencias, listaAmigos, listaSolicitudes);
    }

    public static EscritorBinario GuardarPreferencias(PreferenciasSociales preferencias)
    {
        var m = new EscritorBinario(TipoMensaje.ActualizarPreferenciasSociales, 8);
        EscribirPreferencias(m, preferencias);
        return m;
    }

    public static EscritorBinario SolicitudPorNombre(string nombre)
    {
        var m = new EscritorBinario(TipoMensaje.SolicitarAmistadPorNombre, 64);
        m.EscribirCadena(nombre);
        return m;
    }

    /// <summary>
    /// The name is read with a limit of 80 passed to LeerCadena.
    /// </summary>
    public static string LeerSolicitudPorNombre(ref LectorBinario lector)
        => lector.LeerCadena(80);

    public static EscritorBinario ActualizarNota(long cuentaId, string nota)
    {
        var m = new EscritorBinario(TipoMensaje.ActualizarNotaAmigo, 192);
        m.EscribirInt64(cuentaId);
        m.EscribirCadena(nota);
        return m;
    }

    public static (long CuentaId, string Nota) LeerActualizacionNota(ref LectorBinario lector)
        => (lector.LeerInt64(), lector.LeerCadena(640));

    /// <summary>
    /// Public so that LeerEstado and readers of the preferences update message share one decoder.
    /// Its order must match EscribirPreferencias.
    /// </summary>
    public static PreferenciasSociales LeerPreferencias(ref LectorBinario lector)
        => new(
            lector.LeerEnum<VisibilidadSocial>("visibilidad de presencia"),
            lector.LeerEnum<VisibilidadSocial>("visibilidad de ubicacion"),
            lector.LeerEnum<VisibilidadSocial>("visibilidad de actividad"),
            lector.LeerBooleano("permitir solicitudes de amistad"),
            lector.LeerBooleano("permitir invitaciones de grupo"),
            lector.LeerBooleano("permitir privados de desconocidos"),
            lector.LeerBanderas<CategoriasFiltroLenguaje>("filtro de lenguaje"));

    /// <summary>
    /// Only the key string is written; no matching reader appears here.
    /// </summary>
    public static EscritorBinario AccionConfirmada(string clave)
    {
        var m = new EscritorBinario(TipoMensaje.AccionSocialConfirmada, 96);
        m.EscribirCadena(clave);
        return m;
    }

    private static void EscribirPreferencias(EscritorBinario m, PreferenciasSociales preferencias)
    {
        m.EscribirByte((byte)preferencias.Presencia);
        m.EscribirByte((byte)preferencias.Ubicacion);
        m.EscribirByte((byte)preferencias.Actividad);
        m.EscribirByte(preferencias.PermitirSolicitudesAmistad ? (byte)1 : (byte)0);
        m.EscribirByte(preferencias.PermitirInvitacionesGrupo ? (byte)1 : (byte)0);
        m.EscribirByte(preferencias.PermitirPrivadosDesconocidos ? (byte)1 : (byte)0);
        // The language-filter flags are cast to a single byte and read back with LeerBanderas.
        m.EscribirByte((byte)preferencias.FiltroLenguaje);
    }
}
