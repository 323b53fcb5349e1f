/*
 * Builds and parses the binary messages for guild requests, the per-operation result and the guild
 * data replies. Each request writer tags an EscritorBinario with its message type and writes its
 * fields in a fixed order, and LeerPeticion reads those same fields back in that same order, so a
 * writer and its reader branch must always change together. Every data reply starts with a kind
 * byte and a reason byte from EmpezarDatos; when the reason is not Permitida no body follows, and
 * LeerDatos answers with an empty result from DatosVacios. Row counts are capped at MaximoFilas on
 * both sides, and strings are length-bounded only when read.
 */
using MelviVia.Reglas.Gremios;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Mensajes cerrados de listado, gestión y datos visibles del sistema de gremios.
/// </summary>
public static class MensajesGremios
{
    /// <summary>Longitud máxima del motivo informativo de una operación.</summary>
    public const int MaximoMotivo = 512;

    /// <summary>
    /// Lengths passed to LeerCadena for names, object ids, binding text and GUID text. Only the
    /// reading side applies them; the writers hand strings to EscribirCadena without these limits.
    /// </summary>
    private const int MaximoNombre = 160;
    private const int MaximoObjetoId = 128;
    private const int MaximoVinculacion = 32;
    /// <summary>
    /// Caps the row count of every list in both EscribirCantidad and LeerCantidad. This makes an
    /// oversized list fail when it is sent, and it bounds the List capacity that the readers
    /// preallocate.
    /// </summary>
    private const int MaximoFilas = 5000;
    /// <summary>
    /// This is the length of a GUID in "D" format: 32 hex digits in groups of 8-4-4-4-12, plus four
    /// hyphens, gives 36.
    /// </summary>
    private const int MaximoGuid = 36;

    /// <summary>Crea la petición <see cref="TipoMensaje.ConsultarGremio"/>.</summary>
    public static EscritorBinario Consultar(PeticionConsultaGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.ConsultarGremio, 64);
        // The consulta byte comes before the guild id, matching the ConsultarGremio branch of
        // LeerPeticion. The enum is narrowed to a single byte on the wire.
        mensaje.EscribirByte((byte)peticion.Consulta);
        mensaje.EscribirInt64(peticion.GremioId);
        return mensaje;
    }

    /// <summary>Crea la petición <see cref="TipoMensaje.ConsultarLimitesGremio"/>.</summary>
    public static EscritorBinario ConsultarLimites(PeticionLimitesGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.ConsultarLimitesGremio, 64);
        // The guild id comes first and the rank id second. Both are Int64, so swapping them would
        // not fail to parse but would silently exchange the ids.
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.RangoId);
        return mensaje;
    }

    /// <summary>Crea la petición <see cref="TipoMensaje.ConsultarInvitacionesGremio"/>.</summary>
    public static EscritorBinario ConsultarInvitaciones()
    {
        // This message has no body. LeerPeticion builds PeticionInvitacionesGremio without reading
        // anything from the lector.
        return new EscritorBinario(TipoMensaje.ConsultarInvitacionesGremio, 64);
    }

    /// <summary>Crea la petición <see cref="TipoMensaje.CrearGremio"/>.</summary>
    public static EscritorBinario Crear(PeticionCrearGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.CrearGremio, 64);
        // The name is written before the reason. The reader limits them to 160 and 512 characters
        // respectively.
        mensaje.EscribirCadena(peticion.Nombre);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea una acción sobre el gremio del emisor.</summary>
    public static EscritorBinario Actuar(PeticionAccionGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.ActuarSobreGremio, 64);
        // The action byte leads so the reader can decode the enum before the guild id and reason.
        mensaje.EscribirByte((byte)peticion.Accion);
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea una acción sobre un miembro de un gremio visible.</summary>
    public static EscritorBinario ActuarSobreMiembro(PeticionAccionMiembroGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.ActuarSobreMiembroGremio, 64);
        // The order is action, guild id, member id, reason, and it must match the
        // ActuarSobreMiembroGremio branch of the reader.
        mensaje.EscribirByte((byte)peticion.Accion);
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.MiembroId);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea una asignación de rango existente a un miembro.</summary>
    public static EscritorBinario AsignarRango(PeticionAsignacionRangoGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.AsignarRangoGremio, 64);
        // Three Int64 values in a row (guild, member, rank) follow the action byte. The order is
        // the only thing that tells them apart on the wire.
        mensaje.EscribirByte((byte)peticion.Accion);
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.MiembroId);
        mensaje.EscribirInt64(peticion.RangoId);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea un nuevo rango del gremio.</summary>
    public static EscritorBinario CrearRango(PeticionCrearRangoGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.CrearRangoGremio, 64);
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirCadena(peticion.Nombre);
        // The permissions go between the name and the reason as four bytes, and the reader calls
        // LeerPermisos at the same position.
        EscribirPermisos(mensaje, peticion.Permisos);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea un cambio de nombre de rango.</summary>
    public static EscritorBinario CambiarNombreRango(PeticionCambiarNombreRangoGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.CambiarNombreRangoGremio, 64);
        // A rename carries guild, rank, the new name, then the reason.
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.RangoId);
        mensaje.EscribirCadena(peticion.Nombre);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea un cambio completo de permisos del rango.</summary>
    public static EscritorBinario CambiarPermisosRango(PeticionCambiarPermisosRangoGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.CambiarPermisosRangoGremio, 64);
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.RangoId);
        // All four permission flags are always sent, so the rank's permission set is described in
        // full rather than as a change.
        EscribirPermisos(mensaje, peticion.Permisos);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea una eliminación de rango visible.</summary>
    public static EscritorBinario EliminarRango(PeticionEliminarRangoGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.EliminarRangoGremio, 64);
        // The guild and rank ids identify the rank to delete. The reason is the only string in the
        // message.
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.RangoId);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea una alta o sustitución de un límite por rango y objeto.</summary>
    public static EscritorBinario ConfigurarLimite(PeticionConfigurarLimiteGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.ConfigurarLimiteGremio, 64);
        // The limit is flattened into object id, maximum quantity and period ticks. A TimeSpan
        // tick is 100 ns, so one hour is sent as 36,000,000,000; the reader rebuilds it with
        // TimeSpan.FromTicks.
        mensaje.EscribirByte((byte)peticion.Accion);
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.RangoId);
        mensaje.EscribirCadena(peticion.Limite.ObjetoId);
        mensaje.EscribirInt64(peticion.Limite.CantidadMaxima);
        mensaje.EscribirInt64(peticion.Limite.Periodo.Ticks);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea una eliminación de límite por rango y objeto.</summary>
    public static EscritorBinario QuitarLimite(PeticionQuitarLimiteGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.QuitarLimiteGremio, 64);
        // Unlike ConfigurarLimite, there is no quantity or period here. Within the guild and rank,
        // the object id alone names the limit to remove.
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.RangoId);
        mensaje.EscribirCadena(peticion.ObjetoId);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Crea una transferencia física de almacén.</summary>
    public static EscritorBinario TransferirAlmacen(PeticionTransferenciaAlmacenGremio peticion)
    {
        var mensaje = new EscritorBinario(TipoMensaje.TransferirAlmacenGremio, 64);
        // The order is action byte, guild id, stock entry id, quantity, reason; the last three
        // Int64 values are told apart only by position.
        mensaje.EscribirByte((byte)peticion.Accion);
        mensaje.EscribirInt64(peticion.GremioId);
        mensaje.EscribirInt64(peticion.ExistenciaId);
        mensaje.EscribirInt64(peticion.Cantidad);
        mensaje.EscribirCadena(peticion.Motivo);
        return mensaje;
    }

    /// <summary>Lee una petición de gremio y la devuelve como contrato tipado.</summary>
    public static PeticionGremio LeerPeticion(TipoMensaje tipo, ref LectorBinario lector)
    {
        // The caller has already read the message type, and this switch picks the body layout from
        // it. C# evaluates constructor arguments left to right, so each lector call consumes the
        // stream in the order listed, mirroring the writers above. Any type that is not a guild
        // request throws ProtocoloMalFormadoException.
        return tipo switch
        {
            TipoMensaje.ConsultarGremio => new PeticionConsultaGremio(
                lector.LeerEnum<ConsultaGremio>("consulta de gremio"),
                lector.LeerInt64()),
            TipoMensaje.ConsultarLimitesGremio => new PeticionLimitesGremio(
                lector.LeerInt64(),
                lector.LeerInt64()),
            TipoMensaje.ConsultarInvitacionesGremio => new PeticionInvitacionesGremio(),
            TipoMensaje.CrearGremio => new PeticionCrearGremio(
                lector.LeerCadena(MaximoNombre),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.ActuarSobreGremio => new PeticionAccionGremio(
                lector.LeerEnum<AccionGremio>("acción de gremio"),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.ActuarSobreMiembroGremio => new PeticionAccionMiembroGremio(
                lector.LeerEnum<AccionMiembroGremio>("acción sobre miembro de gremio"),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.AsignarRangoGremio => new PeticionAsignacionRangoGremio(
                lector.LeerEnum<AccionAsignacionRangoGremio>("asignación de rango"),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.CrearRangoGremio => new PeticionCrearRangoGremio(
                lector.LeerInt64(),
                lector.LeerCadena(MaximoNombre),
                LeerPermisos(ref lector),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.CambiarNombreRangoGremio => new PeticionCambiarNombreRangoGremio(
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoNombre),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.CambiarPermisosRangoGremio => new PeticionCambiarPermisosRangoGremio(
                lector.LeerInt64(),
                lector.LeerInt64(),
                LeerPermisos(ref lector),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.EliminarRangoGremio => new PeticionEliminarRangoGremio(
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.ConfigurarLimiteGremio => new PeticionConfigurarLimiteGremio(
                lector.LeerEnum<AccionConfiguracionLimiteGremio>("configuración de límite"),
                lector.LeerInt64(),
                lector.LeerInt64(),
                new LimiteRetiradaGremio(
                    lector.LeerCadena(MaximoObjetoId),
                    lector.LeerInt64(),
                    TimeSpan.FromTicks(lector.LeerInt64())),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.QuitarLimiteGremio => new PeticionQuitarLimiteGremio(
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoObjetoId),
                lector.LeerCadena(MaximoMotivo)),
            TipoMensaje.TransferirAlmacenGremio => new PeticionTransferenciaAlmacenGremio(
                lector.LeerEnum<AccionTransferenciaAlmacenGremio>("transferencia de almacén"),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoMotivo)),
            _ => throw new ProtocoloMalFormadoException($"el mensaje {tipo} no es una petición de gremio"),
        };
    }

    /// <summary>Serializa el resultado técnico de una operación de gremio.</summary>
    public static EscritorBinario Resultado(ResultadoOperacionGremioProtocolo resultado)
    {
        var mensaje = new EscritorBinario(TipoMensaje.ResultadoOperacionGremio, 64);
        // The operation byte and the reason byte precede the guild id, in the order LeerResultado
        // reads them back.
        mensaje.EscribirByte((byte)resultado.Operacion);
        mensaje.EscribirByte((byte)resultado.Motivo);
        mensaje.EscribirInt64(resultado.GremioId);
        return mensaje;
    }

    /// <summary>Lee el resultado técnico de una operación de gremio.</summary>
    public static ResultadoOperacionGremioProtocolo LeerResultado(ref LectorBinario lector)
    {
        // The arguments are evaluated left to right, so the operation, reason and guild id are
        // read in the same order Resultado wrote them.
        return new ResultadoOperacionGremioProtocolo(
            lector.LeerEnum<OperacionGremio>("operación de gremio"),
            lector.LeerEnum<MotivoOperacionGremio>("motivo de gremio"),
            lector.LeerInt64());
    }

    /// <summary>Serializa datos visibles de gremio bajo una política agregada.</summary>
    public static EscritorBinario Ficha(DatosFichaGremio datos)
    {
        // The kind and reason header is always written. For a non-Permitida reason only those two
        // bytes are sent, and LeerDatos then returns a DatosFichaGremio with a null ficha.
        var mensaje = EmpezarDatos(datos);
        if (datos.Motivo != MotivoOperacionGremio.Permitida)
        {
            return mensaje;
        }

        // A permitted reply without content is the caller's error. It raises ArgumentException
        // here rather than a protocol exception.
        VistaFichaGremio ficha = datos.Ficha
            ?? throw new ArgumentException("Una ficha permitida necesita contenido.", nameof(datos));
        mensaje.EscribirInt64(ficha.Id);
        EscribirGuid(mensaje, ficha.Identidad);
        mensaje.EscribirCadena(ficha.Nombre);
        // Dates travel as Unix milliseconds, so precision below a millisecond and the original
        // offset are dropped. FromUnixTimeMilliseconds on the reading side yields values with a
        // zero offset.
        mensaje.EscribirInt64(ficha.CreadoEn.ToUnixTimeMilliseconds());
        mensaje.EscribirInt64(ficha.LiderPersonajeId);
        // The count precedes the rows, and EscribirCantidad throws if there are more than 5000
        // members.
        EscribirCantidad(mensaje, ficha.Miembros.Count);
        foreach (VistaMiembroGremio miembro in ficha.Miembros)
        {
            // Each member is five fields (id, name, rank id, rank name, join date), matching the
            // loop in LeerFicha.
            mensaje.EscribirInt64(miembro.PersonajeId);
            mensaje.EscribirCadena(miembro.NombrePersonaje);
            mensaje.EscribirInt64(miembro.RangoId);
            mensaje.EscribirCadena(miembro.NombreRango);
            mensaje.EscribirInt64(miembro.IngresoEn.ToUnixTimeMilliseconds());
        }

        return mensaje;
    }

    /// <summary>Serializa rangos visibles bajo una política agregada.</summary>
    public static EscritorBinario Rangos(DatosRangosGremio datos)
    {
        var mensaje = EmpezarDatos(datos);
        if (datos.Motivo != MotivoOperacionGremio.Permitida)
        {
            return mensaje;
        }

        // Each rank row is guild id, rank id, name, four permission bytes and creation time, as
        // LeerRangos expects.
        EscribirCantidad(mensaje, datos.Rangos.Count);
        foreach (VistaRangoGremio rango in datos.Rangos)
        {
            mensaje.EscribirInt64(rango.GremioId);
            mensaje.EscribirInt64(rango.Id);
            mensaje.EscribirCadena(rango.Nombre);
            EscribirPermisos(mensaje, rango.Permisos);
            mensaje.EscribirInt64(rango.CreadoEn.ToUnixTimeMilliseconds());
        }

        return mensaje;
    }

    /// <summary>Serializa límites visibles bajo una política agregada.</summary>
    public static EscritorBinario Limites(DatosLimitesGremio datos)
    {
        var mensaje = EmpezarDatos(datos);
        if (datos.Motivo != MotivoOperacionGremio.Permitida)
        {
            return mensaje;
        }

        // Each limit row is guild, rank, object id, maximum quantity and period ticks, the same
        // fields ConfigurarLimite sends.
        EscribirCantidad(mensaje, datos.Limites.Count);
        foreach (VistaLimiteRetiradaGremio limite in datos.Limites)
        {
            mensaje.EscribirInt64(limite.GremioId);
            mensaje.EscribirInt64(limite.RangoId);
            mensaje.EscribirCadena(limite.ObjetoId);
            mensaje.EscribirInt64(limite.CantidadMaxima);
            mensaje.EscribirInt64(limite.Periodo.Ticks);
        }

        return mensaje;
    }

    /// <summary>Serializa existencias visibles bajo una política agregada.</summary>
    public static EscritorBinario Existencias(DatosExistenciasGremio datos)
    {
        var mensaje = EmpezarDatos(datos);
        if (datos.Motivo != MotivoOperacionGremio.Permitida)
        {
            return mensaje;
        }

        // Stock rows vary in length because of their optional fields, so each row is written by
        // EscribirExistencia to stay aligned with LeerExistencia.
        EscribirCantidad(mensaje, datos.Existencias.Count);
        foreach (VistaExistenciaAlmacenGremio existencia in datos.Existencias)
        {
            EscribirExistencia(mensaje, existencia);
        }

        return mensaje;
    }

    /// <summary>Serializa invitaciones visibles bajo una política agregada.</summary>
    public static EscritorBinario Invitaciones(DatosInvitacionesGremio datos)
    {
        var mensaje = EmpezarDatos(datos);
        if (datos.Motivo != MotivoOperacionGremio.Permitida)
        {
            return mensaje;
        }

        // Each invitation has nine fields, and its expiry date is written after its creation date.
        EscribirCantidad(mensaje, datos.Invitaciones.Count);
        foreach (VistaInvitacionGremio invitacion in datos.Invitaciones)
        {
            mensaje.EscribirInt64(invitacion.GremioId);
            EscribirGuid(mensaje, invitacion.IdentidadGremio);
            mensaje.EscribirCadena(invitacion.NombreGremio);
            mensaje.EscribirInt64(invitacion.InvitadoPorPersonajeId);
            mensaje.EscribirCadena(invitacion.NombreInvitador);
            mensaje.EscribirInt64(invitacion.RangoId);
            mensaje.EscribirCadena(invitacion.NombreRango);
            mensaje.EscribirInt64(invitacion.CreadaEn.ToUnixTimeMilliseconds());
            mensaje.EscribirInt64(invitacion.CaducaEn.ToUnixTimeMilliseconds());
        }

        return mensaje;
    }

    /// <summary>Lee datos visibles de gremio ya autorizados por el servidor.</summary>
    public static DatosGremio LeerDatos(ref LectorBinario lector)
    {
        // The kind is read first but is checked only by the switch below or by DatosVacios. Both
        // throw ProtocoloMalFormadoException for an unknown kind.
        TipoDatosGremio tipo = lector.LeerEnum<TipoDatosGremio>("tipo de datos de gremio");
        MotivoOperacionGremio motivo = lector.LeerEnum<MotivoOperacionGremio>("motivo de datos de gremio");
        if (motivo != MotivoOperacionGremio.Permitida)
        {
            // A denied reply has no body, so nothing more is read from the lector.
            return DatosVacios(tipo, motivo);
        }

        return tipo switch
        {
            TipoDatosGremio.Ficha => new DatosFichaGremio(motivo, LeerFicha(ref lector)),
            TipoDatosGremio.Rangos => new DatosRangosGremio(motivo, LeerRangos(ref lector)),
            TipoDatosGremio.LimitesRetirada => new DatosLimitesGremio(motivo, LeerLimites(ref lector)),
            TipoDatosGremio.Existencias => new DatosExistenciasGremio(motivo, LeerExistencias(ref lector)),
            TipoDatosGremio.Invitaciones => new DatosInvitacionesGremio(motivo, LeerInvitaciones(ref lector)),
            _ => throw new ProtocoloMalFormadoException($"tipo de datos de gremio {tipo} fuera de rango"),
        };
    }

    private static EscritorBinario EmpezarDatos(DatosGremio datos)
    {
        // The kind and reason come from the datos object itself, so this header must be written
        // before any body bytes.
        var mensaje = new EscritorBinario(TipoMensaje.DatosGremio, MaximoMotivo);
        mensaje.EscribirByte((byte)datos.Tipo);
        mensaje.EscribirByte((byte)datos.Motivo);
        return mensaje;
    }

    private static DatosGremio DatosVacios(TipoDatosGremio tipo, MotivoOperacionGremio motivo)
    {
        // For the Ficha kind the content becomes null; the list kinds get empty collections, so
        // callers of those kinds never see a null list on denial.
        return tipo switch
        {
            TipoDatosGremio.Ficha => new DatosFichaGremio(motivo, null),
            TipoDatosGremio.Rangos => new DatosRangosGremio(motivo, []),
            TipoDatosGremio.LimitesRetirada => new DatosLimitesGremio(motivo, []),
            TipoDatosGremio.Existencias => new DatosExistenciasGremio(motivo, []),
            TipoDatosGremio.Invitaciones => new DatosInvitacionesGremio(motivo, []),
            _ => throw new ProtocoloMalFormadoException($"tipo de datos de gremio {tipo} fuera de rango"),
        };
    }

    private static VistaFichaGremio LeerFicha(ref LectorBinario lector)
    {
        // This reads the fields in the same order Ficha writes them. The member count has already
        // been capped at 5000 before the list is preallocated.
        long id = lector.LeerInt64();
        Guid identidad = LeerGuid(ref lector);
        string nombre = lector.LeerCadena(MaximoNombre);
        DateTimeOffset creado = Fecha(ref lector);
        long lider = lector.LeerInt64();
        int miembros = LeerCantidad(ref lector);
        var lista = new List<VistaMiembroGremio>(miembros);
        for (int i = 0; i < miembros; i++)
        {
            lista.Add(new VistaMiembroGremio(
                lector.LeerInt64(),
                lector.LeerCadena(MaximoNombre),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoNombre),
                Fecha(ref lector)));
        }

        return new VistaFichaGremio(id, identidad, nombre, creado, lider, lista);
    }

    private static IReadOnlyList<VistaRangoGremio> LeerRangos(ref LectorBinario lector)
    {
        // LeerCantidad rejects the count before any allocation. Each row then takes guild id, rank
        // id, name, permissions and date in that order.
        int cantidad = LeerCantidad(ref lector);
        var lista = new List<VistaRangoGremio>(cantidad);
        for (int i = 0; i < cantidad; i++)
        {
            lista.Add(new VistaRangoGremio(
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoNombre),
                LeerPermisos(ref lector),
                Fecha(ref lector)));
        }

        return lista;
    }

    private static IReadOnlyList<VistaLimiteRetiradaGremio> LeerLimites(ref LectorBinario lector)
    {
        // The period is rebuilt from ticks after the maximum quantity, matching the order used by
        // Limites and ConfigurarLimite.
        int cantidad = LeerCantidad(ref lector);
        var lista = new List<VistaLimiteRetiradaGremio>(cantidad);
        for (int i = 0; i < cantidad; i++)
        {
            lista.Add(new VistaLimiteRetiradaGremio(
                lector.LeerInt64(),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoObjetoId),
                lector.LeerInt64(),
                TimeSpan.FromTicks(lector.LeerInt64())));
        }

        return lista;
    }

    private static IReadOnlyList<VistaExistenciaAlmacenGremio> LeerExistencias(ref LectorBinario lector)
    {
        // Each iteration hands the variable-length row layout to LeerExistencia.
        int cantidad = LeerCantidad(ref lector);
        var lista = new List<VistaExistenciaAlmacenGremio>(cantidad);
        for (int i = 0; i < cantidad; i++)
        {
            lista.Add(LeerExistencia(ref lector));
        }

        return lista;
    }

    private static IReadOnlyList<VistaInvitacionGremio> LeerInvitaciones(ref LectorBinario lector)
    {
        int cantidad = LeerCantidad(ref lector);
        var lista = new List<VistaInvitacionGremio>(cantidad);
        for (int i = 0; i < cantidad; i++)
        {
            // The two Fecha calls run left to right, giving the creation date first and the expiry
            // date second, as Invitaciones wrote them.
            lista.Add(new VistaInvitacionGremio(
                lector.LeerInt64(),
                LeerGuid(ref lector),
                lector.LeerCadena(MaximoNombre),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoNombre),
                lector.LeerInt64(),
                lector.LeerCadena(MaximoNombre),
                Fecha(ref lector),
                Fecha(ref lector)));
        }

        return lista;
    }

    /// <summary>
    /// Optional fields are marked in a presence mask: bit 1 is PiezaId, 2 is Variacion, 4 is
    /// Durabilidad and 8 is DurabilidadMaxima. Only the present fields are written. For example,
    /// with PiezaId and Durabilidad set, the mask is 5 and the stream carries the mask, then the
    /// piece Int64, the binding, then the durability Int32.
    /// </summary>
    private static void EscribirExistencia(
        EscritorBinario mensaje,
        VistaExistenciaAlmacenGremio existencia)
    {
        mensaje.EscribirInt64(existencia.Id);
        mensaje.EscribirInt64(existencia.GremioId);
        mensaje.EscribirCadena(existencia.ObjetoId);
        mensaje.EscribirInt64(existencia.Cantidad);
        byte mascara = 0;
        if (existencia.PiezaId is not null)
        {
            mascara |= 1;
        }

        if (existencia.Variacion is not null)
        {
            mascara |= 2;
        }

        if (existencia.Durabilidad is not null)
        {
            mascara |= 4;
        }

        if (existencia.DurabilidadMaxima is not null)
        {
            mascara |= 8;
        }

        // The mask must be written before any optional field so the reader knows which ones
        // follow.
        mensaje.EscribirByte(mascara);
        if (existencia.PiezaId is long pieza)
        {
            mensaje.EscribirInt64(pieza);
        }

        // The binding is always written and sits between the piece id and the variation.
        // LeerExistencia keeps the same interleaving.
        mensaje.EscribirCadena(existencia.Vinculacion);
        if (existencia.Variacion is short variacion)
        {
            // The short variation is widened to Int32 on the wire, and the reader narrows it back
            // through ConvertirInt16.
            mensaje.EscribirInt32(variacion);
        }

        if (existencia.Durabilidad is int actual)
        {
            mensaje.EscribirInt32(actual);
        }

        if (existencia.DurabilidadMaxima is int maxima)
        {
            mensaje.EscribirInt32(maxima);
        }

        // The reader narrows both values to short and rejects anything outside -32768..32767.
        mensaje.EscribirInt32(existencia.Mejora);
        mensaje.EscribirInt32(existencia.FallosMejora);
        mensaje.EscribirInt64(existencia.ObtenidoEn.ToUnixTimeMilliseconds());
        mensaje.EscribirInt64(existencia.DepositadoEn.ToUnixTimeMilliseconds());
    }

    private static VistaExistenciaAlmacenGremio LeerExistencia(ref LectorBinario lector)
    {
        long id = lector.LeerInt64();
        long gremio = lector.LeerInt64();
        string objeto = lector.LeerCadena(MaximoObjetoId);
        long cantidad = lector.LeerInt64();
        byte mascara = lector.LeerByte();
        // Only the low four bits are defined. A mask such as 0x15 is rejected because bit 0x10 is
        // set.
        if ((mascara & 0xF0) != 0)
        {
            throw new ProtocoloMalFormadoException($"máscara de existencia de gremio fuera de rango: {mascara}");
        }

        // Each optional field is read only when its bit is set, in the same order
        // EscribirExistencia writes them, with the binding read in between.
        long? pieza = (mascara & 1) == 0 ? null : lector.LeerInt64();
        string vinculacion = lector.LeerCadena(MaximoVinculacion);
        short? variacion = (mascara & 2) == 0
            ? null
            : ConvertirInt16(lector.LeerInt32(), "variación");
        int? actual = (mascara & 4) == 0 ? null : lector.LeerInt32();
        int? maxima = (mascara & 8) == 0 ? null : lector.LeerInt32();
        short mejora = ConvertirInt16(lector.LeerInt32(), "mejora");
        short fallos = ConvertirInt16(lector.LeerInt32(), "fallos de mejora");
        return new VistaExistenciaAlmacenGremio(
            id,
            gremio,
            objeto,
            cantidad,
            pieza,
            vinculacion,
            variacion,
            actual,
            maxima,
            mejora,
            fallos,
            Fecha(ref lector),
            Fecha(ref lector));
    }

    /// <summary>
    /// Each flag is written as one byte, 1 or 0, in the fixed order invite, expel, announce,
    /// declare war.
    /// </summary>
    private static void EscribirPermisos(EscritorBinario mensaje, PermisosRangoGremio permisos)
    {
        mensaje.EscribirByte((byte)(permisos.PuedeInvitar ? 1 : 0));
        mensaje.EscribirByte((byte)(permisos.PuedeExpulsar ? 1 : 0));
        mensaje.EscribirByte((byte)(permisos.PuedePublicarAnuncios ? 1 : 0));
        mensaje.EscribirByte((byte)(permisos.PuedeDeclararGuerras ? 1 : 0));
    }

    /// <summary>
    /// LeerBooleano is given a field label for each flag, and the flags are read in the same order
    /// EscribirPermisos writes them.
    /// </summary>
    private static PermisosRangoGremio LeerPermisos(ref LectorBinario lector)
    {
        return new PermisosRangoGremio(
            lector.LeerBooleano("puede invitar"),
            lector.LeerBooleano("puede expulsar"),
            lector.LeerBooleano("puede publicar anuncios"),
            lector.LeerBooleano("puede declarar guerras"));
    }

    private static void EscribirGuid(EscritorBinario mensaje, Guid valor)
    {
        // The GUID is sent as canonical "D" text, 36 characters with hyphens and no braces.
        mensaje.EscribirCadena(valor.ToString("D"));
    }

    private static Guid LeerGuid(ref LectorBinario lector)
    {
        string texto = lector.LeerCadena(MaximoGuid);
        // TryParseExact with "D" accepts only the hyphenated form. Braced or hyphen-free text
        // makes it return false, which becomes ProtocoloMalFormadoException.
        if (!Guid.TryParseExact(texto, "D", out Guid identidad))
        {
            throw new ProtocoloMalFormadoException($"identidad de gremio '{texto}' no es un GUID canónico");
        }

        return identidad;
    }

    private static DateTimeOffset Fecha(ref LectorBinario lector)
    {
        // Milliseconds since 1970-01-01 UTC, producing a DateTimeOffset with a zero offset.
        return DateTimeOffset.FromUnixTimeMilliseconds(lector.LeerInt64());
    }

    private static int LeerCantidad(ref LectorBinario lector)
    {
        int cantidad = lector.LeerInt32();
        // A negative or oversized count fails before any list is built, so a corrupt count cannot
        // request a capacity above 5000.
        if (cantidad is < 0 or > MaximoFilas)
        {
            throw new ProtocoloMalFormadoException($"cantidad de filas de gremio fuera de rango: {cantidad}");
        }

        return cantidad;
    }

    private static void EscribirCantidad(EscritorBinario mensaje, int cantidad)
    {
        // On the sending side an out-of-range count is a caller error, hence
        // ArgumentOutOfRangeException instead of the protocol exception used when reading.
        if (cantidad is < 0 or > MaximoFilas)
        {
            throw new ArgumentOutOfRangeException(
                nameof(cantidad),
                cantidad,
                "Cantidad de filas de gremio fuera de rango.");
        }

        mensaje.EscribirInt32(cantidad);
    }

    private static short ConvertirInt16(int valor, string campo)
    {
        // For example, 40000 is above 32767 and throws, while -5 is returned as -5.
        if (valor is < short.MinValue or > short.MaxValue)
        {
            throw new ProtocoloMalFormadoException($"{campo} {valor} fuera de rango");
        }

        return (short)valor;
    }
}
