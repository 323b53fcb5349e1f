/*
 * Serializes housing messages to a binary writer and parses them back from a binary reader. There
 * is one public builder per client request kind, plus the server's operation result and data
 * replies. Each builder writes one action or query byte and then that variant's fields in a fixed
 * order. The private reader for the same message must consume exactly that order, so any layout
 * change has to be made on both sides together. Optional fields travel either behind a presence
 * byte or as bits in a mask byte written before them, and readers reject mask bits they don't
 * expect. Lists, dates, GUIDs and 16-bit values go through shared helpers that bound counts, use
 * Unix milliseconds, require the canonical GUID text and check the short range.
 */
using MelviVia.Reglas.Vivienda;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Construcción pura de los mensajes de vivienda. Ningún paquete se
/// arma con aritmética dispersa en el punto de envío: el cliente pide
/// casas, una sede, que alguien puede entrar o colocar un objeto; el
/// servidor responde con el hecho, el motivo y solo la identidad que
/// esa conversación puede justificar.
/// </summary>
public static class MensajesVivienda
{
    /// <summary>
    /// Limit passed to LeerCadena for every free-text reason read back, in requests and in orphaned
    /// placements alike. It is public, and Datos also passes it as the writer's second constructor
    /// argument where the other builders pass 64.
    /// </summary>
    public const int MaximoMotivo = 512;

    /// <summary>
    /// Limit for template, door, zone and object identifiers when they are read.
    /// </summary>
    private const int MaximoIdentificador = 128;
    /// <summary>
    /// Limit for the owner display name read in both home views.
    /// </summary>
    private const int MaximoNombre = 160;
    /// <summary>
    /// Limit for a single interior map row, since each row travels as one string.
    /// </summary>
    private const int MaximoFilaMapa = 4096;
    /// <summary>
    /// Largest element count any list may carry. It is enforced when writing with
    /// ArgumentOutOfRangeException and when reading with ProtocoloMalFormadoException, and it also
    /// caps the List capacity preallocated on read.
    /// </summary>
    private const int MaximoFilas = 5000;
    /// <summary>
    /// A GUID in the "D" format is 32 hex digits plus 4 hyphens, exactly 36 characters, so every
    /// value EscribirGuid produces fits this limit.
    /// </summary>
    private const int MaximoGuid = 36;

    /// <summary>
    /// Writes the action byte that LeerPropiedad switches on, followed by that variant's fields.
    /// Strings are written here without a length check, while the reader passes MaximoIdentificador
    /// and MaximoMotivo as limits.
    /// </summary>
    public static EscritorBinario Propiedad(PeticionPropiedadVivienda p)
    {
        var m = new EscritorBinario(TipoMensaje.GestionarPropiedadVivienda, 64);
        switch (p)
        {
            // Personal acquisition carries template, door and reason, in that order.
            case PeticionAdquirirViviendaPersonal a:
                m.EscribirByte((byte)AccionPropiedadVivienda.AdquirirPersonal);
                m.EscribirCadena(a.PlantillaId);
                m.EscribirCadena(a.PuertaId);
                m.EscribirCadena(a.Motivo);
                break;
            // The guild seat puts the guild id before the same three strings, which is why
            // LeerPropiedad reads an Int64 first for this action.
            case PeticionAdquirirSedeVivienda a:
                m.EscribirByte((byte)AccionPropiedadVivienda.AdquirirSedeGremio);
                m.EscribirInt64(a.GremioId);
                m.EscribirCadena(a.PlantillaId);
                m.EscribirCadena(a.PuertaId);
                m.EscribirCadena(a.Motivo);
                break;
            // The singular home has no fields: the action byte alone is the whole body.
            case PeticionAdquirirViviendaSingular:
                m.EscribirByte((byte)AccionPropiedadVivienda.AdquirirSingular);
                break;
            // Renouncing and paying share the same layout (home id, then reason); only the action
            // byte tells them apart.
            case PeticionRenunciarVivienda a:
                m.EscribirByte((byte)AccionPropiedadVivienda.Renunciar);
                m.EscribirInt64(a.ViviendaId);
                m.EscribirCadena(a.Motivo);
                break;
            case PeticionPagarVivienda a:
                m.EscribirByte((byte)AccionPropiedadVivienda.PagarMantenimiento);
                m.EscribirInt64(a.ViviendaId);
                m.EscribirCadena(a.Motivo);
                break;
            // A null p also lands here, because no type pattern matches null.
            default:
                throw new ArgumentException("Petición de propiedad desconocida.", nameof(p));
        }
        return m;
    }

    public static EscritorBinario Transito(PeticionTransitoVivienda p)
    {
        // Leaving carries no fields, so only entering needs a home id and a reason.
        var m = new EscritorBinario(TipoMensaje.TransitarVivienda, 64);
        switch (p)
        {
            case PeticionEntrarVivienda a:
                m.EscribirByte((byte)AccionTransitoVivienda.Entrar);
                m.EscribirInt64(a.ViviendaId);
                m.EscribirCadena(a.Motivo);
                break;
            case PeticionSalirVivienda:
                m.EscribirByte((byte)AccionTransitoVivienda.Salir);
                break;
            default:
                throw new ArgumentException("Petición de tránsito desconocida.", nameof(p));
        }
        return m;
    }

    /// <summary>
    /// The three variants differ in their leading Int64 fields. Placing sends home, inventory
    /// instance and quantity; moving sends home and placement but no quantity; collecting sends
    /// placement and quantity, with no home and no shape. LeerPeticionColocacion decides what to
    /// read from exactly this pattern.
    /// </summary>
    public static EscritorBinario Colocacion(PeticionColocacionVivienda p)
    {
        var m = new EscritorBinario(TipoMensaje.GestionarColocacionVivienda, 64);
        switch (p)
        {
            case PeticionColocarVivienda a:
                m.EscribirByte((byte)AccionColocacionVivienda.Colocar);
                m.EscribirInt64(a.ViviendaId);
                m.EscribirInt64(a.InstanciaInventarioId);
                m.EscribirInt64(a.Cantidad);
                // The shape block is shared with Mover and decoded by LeerForma; it comes after
                // the ids and before the reason.
                EscribirForma(m, a.Categoria, a.ZonaId, a.PosX, a.PosY,
                              a.OcupacionCasilla, a.BloqueaPaso, a.EmiteLuz);
                m.EscribirCadena(a.Motivo);
                break;
            case PeticionMoverColocacionVivienda a:
                m.EscribirByte((byte)AccionColocacionVivienda.Mover);
                m.EscribirInt64(a.ViviendaId);
                m.EscribirInt64(a.ColocacionId);
                EscribirForma(m, a.Categoria, a.ZonaId, a.PosX, a.PosY,
                              a.OcupacionCasilla, a.BloqueaPaso, a.EmiteLuz);
                m.EscribirCadena(a.Motivo);
                break;
            case PeticionRecogerColocacionVivienda a:
                m.EscribirByte((byte)AccionColocacionVivienda.Recoger);
                m.EscribirInt64(a.ColocacionId);
                m.EscribirInt64(a.Cantidad);
                m.EscribirCadena(a.Motivo);
                break;
            default:
                throw new ArgumentException("Petición de colocación desconocida.", nameof(p));
        }
        return m;
    }

    /// <summary>
    /// Every permission action has one layout, so the action byte is written straight from p.Accion
    /// instead of being chosen by a switch. The request body is written by EscribirSolicitudPermiso
    /// between the home id and the reason.
    /// </summary>
    public static EscritorBinario Permiso(PeticionGestionarPermisoVivienda p)
    {
        var m = new EscritorBinario(TipoMensaje.GestionarPermisoVivienda, 64);
        m.EscribirByte((byte)p.Accion);
        m.EscribirInt64(p.ViviendaId);
        EscribirSolicitudPermiso(m, p.Permiso);
        m.EscribirCadena(p.Motivo);
        return m;
    }

    public static EscritorBinario Deposito(PeticionDepositoVivienda p)
    {
        var m = new EscritorBinario(TipoMensaje.GestionarDepositoVivienda, 64);
        switch (p)
        {
            // Listing personal stock needs no id; the guild listing adds a guild id, and recovery
            // adds deposit id, quantity and reason.
            case PeticionListarDepositoPersonalVivienda:
                m.EscribirByte((byte)AccionDepositoVivienda.ListarPersonal);
                break;
            case PeticionListarDepositoGremioVivienda a:
                m.EscribirByte((byte)AccionDepositoVivienda.ListarGremio);
                m.EscribirInt64(a.GremioId);
                break;
            case PeticionRecuperarDepositoVivienda a:
                m.EscribirByte((byte)AccionDepositoVivienda.Recuperar);
                m.EscribirInt64(a.DepositoId);
                m.EscribirInt64(a.Cantidad);
                m.EscribirCadena(a.Motivo);
                break;
            default:
                throw new ArgumentException("Petición de depósito desconocida.", nameof(p));
        }
        return m;
    }

    /// <summary>Consultas con identidad en el cuerpo: cada consulta
    /// nombra la identidad de su propósito.</summary>
    public static EscritorBinario Consultar(PeticionConsultaVivienda p)
    {
        // Every query except the own-homes listing carries exactly one Int64 after the query byte.
        // That value is a guild id for ViviendasGremio and a home id for the rest.
        var m = new EscritorBinario(TipoMensaje.ConsultarVivienda, 64);
        switch (p)
        {
            case PeticionFichaVivienda a:
                m.EscribirByte((byte)ConsultaVivienda.Ficha);
                m.EscribirInt64(a.ViviendaId);
                break;
            case PeticionViviendasPropias:
                m.EscribirByte((byte)ConsultaVivienda.ViviendasPropias);
                break;
            case PeticionViviendasGremio a:
                m.EscribirByte((byte)ConsultaVivienda.ViviendasGremio);
                m.EscribirInt64(a.GremioId);
                break;
            case PeticionInteriorVivienda a:
                m.EscribirByte((byte)ConsultaVivienda.InteriorConstruido);
                m.EscribirInt64(a.ViviendaId);
                break;
            case PeticionEstadoPagoVivienda a:
                m.EscribirByte((byte)ConsultaVivienda.EstadoPago);
                m.EscribirInt64(a.ViviendaId);
                break;
            case PeticionPermisosVivienda a:
                m.EscribirByte((byte)ConsultaVivienda.Permisos);
                m.EscribirInt64(a.ViviendaId);
                break;
            default:
                throw new ArgumentException("Consulta de vivienda desconocida.", nameof(p));
        }
        return m;
    }

    /// <summary>Despacha por el tipo del mensaje: el tipo nombra el
    /// propósito y el cuerpo dice cuál variante se pidió.</summary>
    public static PeticionVivienda LeerPeticion(TipoMensaje tipo, ref LectorBinario l)
        => tipo switch
        {
            TipoMensaje.GestionarPropiedadVivienda => LeerPropiedad(ref l),
            TipoMensaje.TransitarVivienda => LeerTransito(ref l),
            TipoMensaje.GestionarColocacionVivienda => LeerPeticionColocacion(ref l),
            TipoMensaje.GestionarPermisoVivienda => LeerPeticionPermiso(ref l),
            TipoMensaje.GestionarDepositoVivienda => LeerPeticionDeposito(ref l),
            TipoMensaje.ConsultarVivienda => LeerConsulta(ref l),
            _ => throw new ProtocoloMalFormadoException($"{tipo} no es una petición de vivienda"),
        };

    /// <summary>
    /// The layout is fixed regardless of operation: both ids, the remaining quantity, the identity,
    /// floor and position are always written. This lets LeerResultado read positionally without a
    /// mask; only the paid-until date has a presence byte.
    /// </summary>
    public static EscritorBinario Resultado(ResultadoOperacionViviendaProtocolo r)
    {
        var m = new EscritorBinario(TipoMensaje.ResultadoOperacionVivienda, 64);
        m.EscribirByte((byte)r.Operacion);
        m.EscribirByte((byte)r.Motivo);
        m.EscribirInt64(r.ViviendaId);
        m.EscribirInt64(r.ColocacionId);
        m.EscribirInt64(r.CantidadRestante);
        // The identity always travels as its 36-character canonical string, so LeerGuid must be
        // able to parse it even when the operation has no meaningful home.
        EscribirGuid(m, r.Identidad);
        EscribirFechaOpcional(m, r.MantenimientoPagadoHasta);
        // Floor and position close the record, and LeerResultado reads them as its last three
        // Int32 values.
        m.EscribirInt32(r.Piso);
        m.EscribirInt32(r.PosX);
        m.EscribirInt32(r.PosY);
        return m;
    }

    /// <summary>
    /// C# evaluates constructor arguments left to right, which is what makes this one expression
    /// consume the fields in the order Resultado wrote them. Reordering the arguments, or the
    /// record's parameters, would misread the stream.
    /// </summary>
    public static ResultadoOperacionViviendaProtocolo LeerResultado(ref LectorBinario l)
        => new(l.LeerEnum<OperacionVivienda>("operación de vivienda"),
               l.LeerEnum<MotivoOperacionVivienda>("motivo de vivienda"),
               l.LeerInt64(), l.LeerInt64(), l.LeerInt64(),
               LeerGuid(ref l), LeerFechaOpcional(ref l, "mantenimiento"),
               l.LeerInt32(), l.LeerInt32(), l.LeerInt32());

    /// <summary>
    /// The Tipo byte comes from d.Tipo, but the body is chosen by the runtime type of d, while
    /// LeerDatos picks the body from the Tipo byte alone. The two must agree, or the reader decodes
    /// the wrong layout.
    /// </summary>
    public static EscritorBinario Datos(DatosVivienda d)
    {
        var m = new EscritorBinario(TipoMensaje.DatosVivienda, MaximoMotivo);
        m.EscribirByte((byte)d.Tipo);
        m.EscribirByte((byte)d.Motivo);
        // Un motivo que no deja nada que contar no lleva columnas: la
        // señal queda desnuda y nadie interpreta huecos.
        if (d.Motivo != MotivoOperacionVivienda.Permitida)
            return m;
        // Only Permitida reaches here. A permitted Ficha, Interior or EstadoPago whose payload is
        // null matches no guarded case and throws from default.
        switch (d)
        {
            case DatosFichaVivienda a when a.Vivienda is not null:
                EscribirViviendaPublica(m, a.Vivienda);
                break;
            case DatosViviendasPropias a:
                // Own homes use the full view with maintenance fields and guild homes the public
                // view; LeerDatos mirrors this with LeerVivienda and LeerViviendaPublica.
                EscribirLista(m, a.Viviendas, EscribirVivienda);
                break;
            case DatosViviendasGremio a:
                EscribirLista(m, a.Viviendas, EscribirViviendaPublica);
                break;
            case DatosPermisosVivienda a:
                EscribirLista(m, a.Permisos, EscribirPermiso);
                break;
            // Both deposit kinds share EscribirDeposito, so only the Tipo byte separates a
            // personal listing from a guild listing.
            case DatosDepositoPersonalVivienda a:
                EscribirLista(m, a.Existencias, EscribirDeposito);
                break;
            case DatosDepositoGremioVivienda a:
                EscribirLista(m, a.Existencias, EscribirDeposito);
                break;
            case DatosInteriorVivienda { Interior: not null } a:
                EscribirInterior(m, a.Interior);
                break;
            case DatosEstadoPagoVivienda { Estado: not null } a:
                EscribirPago(m, a.Estado);
                break;
            default:
                throw new ArgumentException("Los datos permitidos necesitan cuerpo.", nameof(d));
        }
        return m;
    }

    public static DatosVivienda LeerDatos(ref LectorBinario l)
    {
        // The type byte precedes the reason byte, matching the two header bytes Datos always
        // writes.
        var t = l.LeerEnum<TipoDatosVivienda>("tipo de datos de vivienda");
        var motivo = l.LeerEnum<MotivoOperacionVivienda>("motivo de datos de vivienda");
        // Any reason other than Permitida means no body follows, so DatosVacios builds the reply
        // from the two header bytes alone.
        if (motivo != MotivoOperacionVivienda.Permitida)
            return DatosVacios(t, motivo);
        return t switch
        {
            TipoDatosVivienda.Ficha => new DatosFichaVivienda(motivo, LeerViviendaPublica(ref l)),
            TipoDatosVivienda.ViviendasPropias =>
                new DatosViviendasPropias(motivo, LeerLista(ref l, LeerVivienda)),
            TipoDatosVivienda.ViviendasGremio =>
                new DatosViviendasGremio(motivo, LeerLista(ref l, LeerViviendaPublica)),
            TipoDatosVivienda.Permisos =>
                new DatosPermisosVivienda(motivo, LeerLista(ref l, LeerPermiso)),
            TipoDatosVivienda.DepositoPersonal =>
                new DatosDepositoPersonalVivienda(motivo, LeerLista(ref l, LeerDeposito)),
            TipoDatosVivienda.DepositoGremio =>
                new DatosDepositoGremioVivienda(motivo, LeerLista(ref l, LeerDeposito)),
            TipoDatosVivienda.Interior =>
                new DatosInteriorVivienda(motivo, LeerInterior(ref l)),
            TipoDatosVivienda.EstadoPago =>
                new DatosEstadoPagoVivienda(motivo, LeerPago(ref l)),
            _ => throw new ProtocoloMalFormadoException("tipo de datos de vivienda fuera de rango"),
        };
    }

    // ----- Peticiones -----

    private static PeticionPropiedadVivienda LeerPropiedad(ref LectorBinario l)
    {
        // Each case reads in the order Propiedad wrote. Argument evaluation is left to right, so
        // the first identifier read is the template and the second the door.
        switch (l.LeerEnum<AccionPropiedadVivienda>("acción de propiedad"))
        {
            case AccionPropiedadVivienda.AdquirirPersonal:
                return new PeticionAdquirirViviendaPersonal(l.LeerCadena(MaximoIdentificador),
                                                            l.LeerCadena(MaximoIdentificador),
                                                            l.LeerCadena(MaximoMotivo));
            case AccionPropiedadVivienda.AdquirirSedeGremio:
                return new PeticionAdquirirSedeVivienda(l.LeerInt64(),
                                                        l.LeerCadena(MaximoIdentificador),
                                                        l.LeerCadena(MaximoIdentificador),
                                                        l.LeerCadena(MaximoMotivo));
            case AccionPropiedadVivienda.AdquirirSingular:
                return new PeticionAdquirirViviendaSingular();
            case AccionPropiedadVivienda.Renunciar:
                return new PeticionRenunciarVivienda(l.LeerInt64(), l.LeerCadena(MaximoMotivo));
            case AccionPropiedadVivienda.PagarMantenimiento:
                return new PeticionPagarVivienda(l.LeerInt64(), l.LeerCadena(MaximoMotivo));
            default:
                throw new ProtocoloMalFormadoException("acción de propiedad fuera de rango");
        }
    }

    private static PeticionTransitoVivienda LeerTransito(ref LectorBinario l)
    {
        // Entering reads the home id and then the reason; leaving reads nothing more.
        switch (l.LeerEnum<AccionTransitoVivienda>("acción de tránsito"))
        {
            case AccionTransitoVivienda.Entrar:
                return new PeticionEntrarVivienda(l.LeerInt64(), l.LeerCadena(MaximoMotivo));
            case AccionTransitoVivienda.Salir:
                return new PeticionSalirVivienda();
            default:
                throw new ProtocoloMalFormadoException("acción de tránsito fuera de rango");
        }
    }

    private static PeticionColocacionVivienda LeerPeticionColocacion(ref LectorBinario l)
    {
        // Recoger has its own shorter layout and is handled first. Colocar and Mover share a home
        // id, a second id and the shape, and differ only in the quantity that Colocar puts before
        // the shape.
        var accion = l.LeerEnum<AccionColocacionVivienda>("acción de colocación");
        if (accion == AccionColocacionVivienda.Recoger)
        {
            return new PeticionRecogerColocacionVivienda(l.LeerInt64(), l.LeerInt64(),
                                                         l.LeerCadena(MaximoMotivo));
        }
        var viviendaId = l.LeerInt64();
        // For Colocar this is the inventory instance; for Mover it is the placement id.
        var referenciaId = l.LeerInt64();
        // For Mover nothing is read and the local stays 0, which PeticionMoverColocacionVivienda
        // never receives.
        long cantidad = accion == AccionColocacionVivienda.Colocar ? l.LeerInt64() : 0;
        var forma = LeerForma(ref l);
        var motivo = l.LeerCadena(MaximoMotivo);
        // Any other action value reaches the throw only after the shared fields have already been
        // read.
        return accion switch
        {
            AccionColocacionVivienda.Colocar =>
                new PeticionColocarVivienda(viviendaId, referenciaId, cantidad, forma.Categoria,
                                            forma.Zona, forma.X, forma.Y, forma.Ocupa, forma.Bloquea,
                                            forma.Luz, motivo),
            AccionColocacionVivienda.Mover =>
                new PeticionMoverColocacionVivienda(viviendaId, referenciaId, forma.Categoria, forma.Zona,
                                                    forma.X, forma.Y, forma.Ocupa, forma.Bloquea, forma.Luz,
                                                    motivo),
            _ => throw new ProtocoloMalFormadoException("acción de colocación fuera de rango"),
        };
    }

    /// <summary>
    /// Reads the action, home id, permission body and reason in argument order, the same order
    /// Permiso writes them.
    /// </summary>
    private static PeticionGestionarPermisoVivienda LeerPeticionPermiso(ref LectorBinario l)
        => new(l.LeerEnum<AccionGestionPermisoVivienda>("gestión de permiso"), l.LeerInt64(),
               LeerSolicitudPermiso(ref l), l.LeerCadena(MaximoMotivo));

    private static PeticionDepositoVivienda LeerPeticionDeposito(ref LectorBinario l)
    {
        // Only Recuperar carries a reason; the guild listing carries just the guild id.
        switch (l.LeerEnum<AccionDepositoVivienda>("acción de depósito"))
        {
            case AccionDepositoVivienda.ListarPersonal:
                return new PeticionListarDepositoPersonalVivienda();
            case AccionDepositoVivienda.ListarGremio:
                return new PeticionListarDepositoGremioVivienda(l.LeerInt64());
            case AccionDepositoVivienda.Recuperar:
                return new PeticionRecuperarDepositoVivienda(l.LeerInt64(), l.LeerInt64(),
                                                             l.LeerCadena(MaximoMotivo));
            default:
                throw new ProtocoloMalFormadoException("acción de depósito fuera de rango");
        }
    }

    private static PeticionConsultaVivienda LeerConsulta(ref LectorBinario l)
    {
        // Each case reads the single id that Consultar wrote for it, or nothing for
        // ViviendasPropias.
        switch (l.LeerEnum<ConsultaVivienda>("consulta de vivienda"))
        {
            case ConsultaVivienda.Ficha:
                return new PeticionFichaVivienda(l.LeerInt64());
            case ConsultaVivienda.ViviendasPropias:
                return new PeticionViviendasPropias();
            case ConsultaVivienda.ViviendasGremio:
                return new PeticionViviendasGremio(l.LeerInt64());
            case ConsultaVivienda.InteriorConstruido:
                return new PeticionInteriorVivienda(l.LeerInt64());
            case ConsultaVivienda.EstadoPago:
                return new PeticionEstadoPagoVivienda(l.LeerInt64());
            case ConsultaVivienda.Permisos:
                return new PeticionPermisosVivienda(l.LeerInt64());
            default:
                throw new ProtocoloMalFormadoException("consulta de vivienda fuera de rango");
        }
    }

    /// <summary>
    /// The zone travels as an optional string behind a presence byte, so a null zone survives the
    /// round trip, unlike the required ZonaId of a placement view. Each flag becomes one byte.
    /// </summary>
    private static void EscribirForma(EscritorBinario m, CategoriaColocacionVivienda c,
        string? zona, int x, int y, int ocupacion, bool bloquea, bool luz)
    {
        m.EscribirByte((byte)c);
        EscribirCadenaOpcional(m, zona);
        m.EscribirInt32(x);
        m.EscribirInt32(y);
        m.EscribirInt32(ocupacion);
        EscribirBooleano(m, bloquea);
        EscribirBooleano(m, luz);
    }

    /// <summary>
    /// Tuple elements are evaluated left to right, so category, zone, x, y, occupancy and the two
    /// flags are read in EscribirForma's order. The zone is read with MaximoIdentificador as its
    /// limit.
    /// </summary>
    private static (CategoriaColocacionVivienda Categoria, string? Zona, int X, int Y, int Ocupa,
        bool Bloquea, bool Luz) LeerForma(ref LectorBinario l)
        => (l.LeerEnum<CategoriaColocacionVivienda>("categoría"), LeerCadenaOpcional(ref l, MaximoIdentificador, "zona"),
            l.LeerInt32(), l.LeerInt32(), l.LeerInt32(), l.LeerBooleano("bloquea paso"), l.LeerBooleano("emite luz"));

    /// <summary>El cuerpo de una solicitud de permiso es siempre el
    /// mismo: una máscara de qué columnas vienen, las columnas que
    /// digan y la acción concedida o revocada.</summary>
    private static void EscribirSolicitudPermiso(EscritorBinario m, SolicitudPermisoViviendaProtocolo p)
    {
        // Bits: 0x01 is the character subject, 0x02 the guild subject, 0x04 the zone and 0x08 the
        // placement. Example: a rule for a guild limited to one zone gives 0x02 | 0x04 = 0x06, so
        // the body is the guild Int64, the scope byte, the zone string, then the action byte.
        byte mascara = 0;
        if (p.SujetoPersonajeId is not null) mascara |= 0x01;
        if (p.SujetoGremioId is not null) mascara |= 0x02;
        if (p.ZonaId is not null) mascara |= 0x04;
        if (p.ColocacionId is not null) mascara |= 0x08;

        m.EscribirByte(mascara);
        if (p.SujetoPersonajeId is { } pj) m.EscribirInt64(pj);
        if (p.SujetoGremioId is { } gr) m.EscribirInt64(gr);
        // The scope byte is written unconditionally between the subjects and the zone, so the
        // reader must take it in that exact position.
        m.EscribirByte((byte)p.Alcance);
        if (p.ZonaId is { } z) m.EscribirCadena(z);
        if (p.ColocacionId is { } c) m.EscribirInt64(c);
        m.EscribirByte((byte)p.Accion);
    }

    private static SolicitudPermisoViviendaProtocolo LeerSolicitudPermiso(ref LectorBinario l)
    {
        // Only the four bits 0x0F are accepted; a byte such as 0x10 fails in LeerMascara before
        // any field is read.
        byte mascara = LeerMascara(ref l, 0x0F, "solicitud de permiso");
        long? pj = (mascara & 0x01) != 0 ? l.LeerInt64() : null;
        long? gr = (mascara & 0x02) != 0 ? l.LeerInt64() : null;
        var alcance = l.LeerEnum<AlcancePermisoViviendaProtocolo>("alcance");
        string? zona = (mascara & 0x04) != 0 ? l.LeerCadena(MaximoIdentificador) : null;
        long? colocacion = (mascara & 0x08) != 0 ? l.LeerInt64() : null;
        return new SolicitudPermisoViviendaProtocolo(
            pj, gr, alcance, zona, colocacion,
            l.LeerEnum<AccionPermisoViviendaProtocolo>("acción de permiso"));
    }

    // ----- Datos visibles -----

    private static void EscribirViviendaPublica(EscritorBinario m, VistaViviendaPublica x)
    {
        // The public view leaves out every maintenance and compliance field, so its mask has only
        // the two owner bits, and LeerViviendaPublica refuses anything outside 0x03.
        m.EscribirInt64(x.Id);
        EscribirGuid(m, x.Identidad);
        m.EscribirCadena(x.PlantillaId);
        m.EscribirCadena(x.PuertaId);
        m.EscribirByte((byte)x.Uso);
        m.EscribirByte((byte)x.Tipo);
        byte mascara = 0;
        if (x.PropietarioPersonajeId is not null) mascara |= 0x01;
        if (x.PropietarioGremioId is not null) mascara |= 0x02;
        m.EscribirByte(mascara);
        if (x.PropietarioPersonajeId is { } pj) m.EscribirInt64(pj);
        if (x.PropietarioGremioId is { } gr) m.EscribirInt64(gr);
        // The owner name is always written, after whichever owner ids the mask announced, and the
        // reader takes it with the MaximoNombre limit.
        m.EscribirCadena(x.NombrePropietario);
        EscribirFecha(m, x.CreadaEn);
    }

    private static VistaViviendaPublica LeerViviendaPublica(ref LectorBinario l)
    {
        long id = l.LeerInt64();
        var identidad = LeerGuid(ref l);
        string plantilla = l.LeerCadena(MaximoIdentificador);
        string puerta = l.LeerCadena(MaximoIdentificador);
        var uso = l.LeerEnum<UsoViviendaProtocolo>("uso");
        var tipo = l.LeerEnum<TipoViviendaProtocolo>("tipo");
        byte mascara = LeerMascara(ref l, 0x03, "vivienda pública");
        long? pj = (mascara & 0x01) != 0 ? l.LeerInt64() : null;
        long? gr = (mascara & 0x02) != 0 ? l.LeerInt64() : null;
        string nombre = l.LeerCadena(MaximoNombre);
        // The creation date is read inside the constructor call after every other field, matching
        // CreadaEn written last.
        return new VistaViviendaPublica(id, identidad, plantilla, puerta, uso, tipo,
                                        pj, gr, nombre, LeerFecha(ref l));
    }

    /// <summary>
    /// Five mask bits: 0x01 and 0x02 for the owners, 0x04 for paid-until, 0x08 for breach-since and
    /// 0x10 for last-warning. The dates aren't written next to the mask but later, after the two
    /// required dates, with the compliance byte between paid-until and breach-since. LeerVivienda
    /// follows that interleaving exactly.
    /// </summary>
    private static void EscribirVivienda(EscritorBinario m, VistaVivienda x)
    {
        m.EscribirInt64(x.Id);
        EscribirGuid(m, x.Identidad);
        m.EscribirCadena(x.PlantillaId);
        m.EscribirCadena(x.PuertaId);
        m.EscribirByte((byte)x.Uso);
        m.EscribirByte((byte)x.Tipo);
        byte mascara = 0;
        if (x.PropietarioPersonajeId is not null) mascara |= 0x01;
        if (x.PropietarioGremioId is not null) mascara |= 0x02;
        if (x.MantenimientoPagadoHasta is not null) mascara |= 0x04;
        if (x.IncumplimientoDesde is not null) mascara |= 0x08;
        if (x.UltimoAvisoEn is not null) mascara |= 0x10;
        m.EscribirByte(mascara);
        if (x.PropietarioPersonajeId is { } pj) m.EscribirInt64(pj);
        if (x.PropietarioGremioId is { } gr) m.EscribirInt64(gr);
        m.EscribirCadena(x.NombrePropietario);
        EscribirFecha(m, x.CreadaEn);
        EscribirFecha(m, x.UltimaActividadEn);
        if (x.MantenimientoPagadoHasta is { } pg) EscribirFecha(m, pg);
        // The compliance state is always present, even when none of the optional dates are.
        m.EscribirByte((byte)x.EstadoCumplimiento);
        if (x.IncumplimientoDesde is { } desde) EscribirFecha(m, desde);
        if (x.UltimoAvisoEn is { } av) EscribirFecha(m, av);
        // The warning count closes the record and is read as the last constructor argument.
        m.EscribirInt32(x.AvisosEmitidos);
    }

    private static VistaVivienda LeerVivienda(ref LectorBinario l)
    {
        long id = l.LeerInt64();
        var identidad = LeerGuid(ref l);
        string plantilla = l.LeerCadena(MaximoIdentificador);
        string puerta = l.LeerCadena(MaximoIdentificador);
        var uso = l.LeerEnum<UsoViviendaProtocolo>("uso");
        var tipo = l.LeerEnum<TipoViviendaProtocolo>("tipo");
        // Example: a home with only a character owner and paid maintenance arrives with mask 0x05.
        // That yields one owner Int64, the name, the creation and activity dates, paid-until, the
        // compliance byte, and the warning count.
        byte mascara = LeerMascara(ref l, 0x1F, "vivienda");
        long? pj = (mascara & 0x01) != 0 ? l.LeerInt64() : null;
        long? gr = (mascara & 0x02) != 0 ? l.LeerInt64() : null;
        string nombre = l.LeerCadena(MaximoNombre);
        var creada = LeerFecha(ref l);
        var actividad = LeerFecha(ref l);
        DateTimeOffset? pagado = (mascara & 0x04) != 0 ? LeerFecha(ref l) : null;
        var cumplimiento = l.LeerEnum<EstadoCumplimientoViviendaProtocolo>("cumplimiento");
        DateTimeOffset? desde = (mascara & 0x08) != 0 ? LeerFecha(ref l) : null;
        DateTimeOffset? aviso = (mascara & 0x10) != 0 ? LeerFecha(ref l) : null;
        return new VistaVivienda(id, identidad, plantilla, puerta, uso, tipo, pj, gr, nombre,
                                 creada, actividad, pagado, cumplimiento, desde, aviso,
                                 l.LeerInt32());
    }

    /// <summary>
    /// Same mask bits and field order as EscribirSolicitudPermiso, followed by the granting
    /// character and the grant date; LeerPermiso mirrors both parts.
    /// </summary>
    private static void EscribirPermiso(EscritorBinario m, VistaPermisoVivienda x)
    {
        m.EscribirInt64(x.Id);
        m.EscribirInt64(x.ViviendaId);
        byte mascara = 0;
        if (x.SujetoPersonajeId is not null) mascara |= 0x01;
        if (x.SujetoGremioId is not null) mascara |= 0x02;
        if (x.ZonaId is not null) mascara |= 0x04;
        if (x.ColocacionId is not null) mascara |= 0x08;
        m.EscribirByte(mascara);
        if (x.SujetoPersonajeId is { } pj) m.EscribirInt64(pj);
        if (x.SujetoGremioId is { } gr) m.EscribirInt64(gr);
        m.EscribirByte((byte)x.Alcance);
        if (x.ZonaId is { } z) m.EscribirCadena(z);
        if (x.ColocacionId is { } c) m.EscribirInt64(c);
        m.EscribirByte((byte)x.Accion);
        m.EscribirInt64(x.ConcedidoPorPersonajeId);
        EscribirFecha(m, x.ConcedidoEn);
    }

    private static VistaPermisoVivienda LeerPermiso(ref LectorBinario l)
    {
        long id = l.LeerInt64();
        long viviendaId = l.LeerInt64();
        // Accepts only the four bits also used in permission requests.
        byte mascara = LeerMascara(ref l, 0x0F, "permiso");
        long? pj = (mascara & 0x01) != 0 ? l.LeerInt64() : null;
        long? gr = (mascara & 0x02) != 0 ? l.LeerInt64() : null;
        var alcance = l.LeerEnum<AlcancePermisoViviendaProtocolo>("alcance");
        string? zona = (mascara & 0x04) != 0 ? l.LeerCadena(MaximoIdentificador) : null;
        long? colocacion = (mascara & 0x08) != 0 ? l.LeerInt64() : null;
        var accion = l.LeerEnum<AccionPermisoViviendaProtocolo>("acción de permiso");
        long concedidoPor = l.LeerInt64();
        var concedidoEn = LeerFecha(ref l);
        return new VistaPermisoVivienda(id, viviendaId, pj, gr, alcance, zona, colocacion,
                                        accion, concedidoPor, concedidoEn);
    }

    /// <summary>
    /// Order: home id, template, floor, map rows as a counted list of strings, entry and safe-exit
    /// tiles, placements, then orphaned placements. Each list is checked separately against
    /// MaximoFilas.
    /// </summary>
    private static void EscribirInterior(EscritorBinario m, VistaInteriorVivienda x)
    {
        m.EscribirInt64(x.ViviendaId);
        m.EscribirCadena(x.PlantillaId);
        m.EscribirInt32(x.Piso);
        EscribirLista(m, x.Mapa, (e, fila) => e.EscribirCadena(fila));
        EscribirCasilla(m, x.Entrada);
        EscribirCasilla(m, x.SalidaSegura);
        EscribirLista(m, x.Colocaciones, EscribirColocacion);
        // Each orphan is a full placement record followed by one reason byte, which LeerInterior
        // reads right after LeerColocacion.
        EscribirLista(m, x.ColocacionesHuerfanas, (e, h) =>
        {
            EscribirColocacion(e, h.Colocacion);
            e.EscribirByte((byte)h.Motivo);
        });
    }

    /// <summary>
    /// Relies on left-to-right argument evaluation, so the two LeerCasilla calls give entry and
    /// then safe exit. The lambdas declare their ref LectorBinario parameter explicitly so they
    /// convert to LeerElemento&lt;T&gt;, and each map row is read with the MaximoFilaMapa limit.
    /// </summary>
    private static VistaInteriorVivienda LeerInterior(ref LectorBinario l)
        => new(l.LeerInt64(), l.LeerCadena(MaximoIdentificador), l.LeerInt32(),
               LeerLista(ref l, (ref LectorBinario e) => e.LeerCadena(MaximoFilaMapa)),
               LeerCasilla(ref l), LeerCasilla(ref l), LeerLista(ref l, LeerColocacion),
               LeerLista(ref l, (ref LectorBinario e) => new VistaColocacionHuerfanaVivienda(LeerColocacion(ref e),
                   e.LeerEnum<MotivoOperacionVivienda>("motivo de huérfana"))));

    /// <summary>
    /// The mask covers only the item's optional attributes: piece, variation, durability and
    /// maximum durability. Zone, position, category, flags and the placer are always present.
    /// Variation, upgrade and failed upgrades travel as Int32 and are narrowed back by AInt16 when
    /// read.
    /// </summary>
    private static void EscribirColocacion(EscritorBinario m, VistaColocacionVivienda x)
    {
        m.EscribirInt64(x.Id);
        EscribirGuid(m, x.Identidad);
        m.EscribirInt64(x.ViviendaId);
        m.EscribirCadena(x.ObjetoId);
        m.EscribirInt64(x.Cantidad);
        byte mascara = 0;
        if (x.PiezaId is not null) mascara |= 0x01;
        if (x.Variacion is not null) mascara |= 0x02;
        if (x.Durabilidad is not null) mascara |= 0x04;
        if (x.DurabilidadMaxima is not null) mascara |= 0x08;
        m.EscribirByte(mascara);
        if (x.PiezaId is { } p) m.EscribirInt64(p);
        if (x.Variacion is { } v) m.EscribirInt32(v);
        if (x.Durabilidad is { } d) m.EscribirInt32(d);
        if (x.DurabilidadMaxima is { } dm) m.EscribirInt32(dm);
        m.EscribirInt32(x.Mejora);
        m.EscribirInt32(x.FallosMejora);
        EscribirFecha(m, x.ObtenidoEn);
        m.EscribirCadena(x.ZonaId);
        m.EscribirInt32(x.PosX);
        m.EscribirInt32(x.PosY);
        m.EscribirByte((byte)x.Categoria);
        m.EscribirInt32(x.OcupacionCasilla);
        EscribirBooleano(m, x.BloqueaPaso);
        EscribirBooleano(m, x.EmiteLuz);
        m.EscribirInt64(x.ColocadaPorPersonajeId);
        EscribirFecha(m, x.ColocadaEn);
    }

    private static VistaColocacionVivienda LeerColocacion(ref LectorBinario l)
    {
        long id = l.LeerInt64();
        var identidad = LeerGuid(ref l);
        long viviendaId = l.LeerInt64();
        string objeto = l.LeerCadena(MaximoIdentificador);
        long cantidad = l.LeerInt64();
        // Only bits 0x01 to 0x08 are accepted, matching the four optional attributes
        // EscribirColocacion can announce.
        byte mascara = LeerMascara(ref l, 0x0F, "colocación");
        long? pieza = (mascara & 0x01) != 0 ? l.LeerInt64() : null;
        short? variacion = (mascara & 0x02) != 0 ? AInt16(l.LeerInt32(), "variación") : null;
        int? durabilidad = (mascara & 0x04) != 0 ? l.LeerInt32() : null;
        int? durMax = (mascara & 0x08) != 0 ? l.LeerInt32() : null;
        // Values outside -32768..32767 throw here; for example, an upgrade level of 40000 sent as
        // Int32 is rejected instead of wrapping.
        short mejora = AInt16(l.LeerInt32(), "mejora");
        short fallos = AInt16(l.LeerInt32(), "fallos");
        var obtenido = LeerFecha(ref l);
        string zona = l.LeerCadena(MaximoIdentificador);
        int x = l.LeerInt32();
        int y = l.LeerInt32();
        var cat = l.LeerEnum<CategoriaColocacionVivienda>("categoría");
        int ocupa = l.LeerInt32();
        bool bloquea = l.LeerBooleano("bloquea");
        bool luz = l.LeerBooleano("luz");
        // Placer id and placement date are read inside the constructor call, in that order, after
        // the two flags.
        return new VistaColocacionVivienda(id, identidad, viviendaId, objeto, cantidad, pieza,
                                           variacion, durabilidad, durMax, mejora, fallos, obtenido,
                                           zona, x, y, cat, ocupa, bloquea, luz,
                                           l.LeerInt64(), LeerFecha(ref l));
    }

    /// <summary>
    /// Six mask bits: 0x01 and 0x02 for the owners, 0x04 piece, 0x08 variation, 0x10 durability and
    /// 0x20 maximum durability. Owner ids follow the mask directly, but the item's optional fields
    /// come only after object id and quantity.
    /// </summary>
    private static void EscribirDeposito(EscritorBinario m, VistaExistenciaDepositoVivienda x)
    {
        m.EscribirInt64(x.Id);
        m.EscribirInt64(x.ViviendaOrigenId);
        EscribirGuid(m, x.ViviendaIdentidad);
        byte mascara = 0;
        if (x.PropietarioPersonajeId is not null) mascara |= 0x01;
        if (x.PropietarioGremioId is not null) mascara |= 0x02;
        if (x.PiezaId is not null) mascara |= 0x04;
        if (x.Variacion is not null) mascara |= 0x08;
        if (x.Durabilidad is not null) mascara |= 0x10;
        if (x.DurabilidadMaxima is not null) mascara |= 0x20;
        m.EscribirByte(mascara);
        if (x.PropietarioPersonajeId is { } pj) m.EscribirInt64(pj);
        if (x.PropietarioGremioId is { } gr) m.EscribirInt64(gr);
        m.EscribirCadena(x.ObjetoId);
        m.EscribirInt64(x.Cantidad);
        if (x.PiezaId is { } p) m.EscribirInt64(p);
        if (x.Variacion is { } v) m.EscribirInt32(v);
        if (x.Durabilidad is { } d) m.EscribirInt32(d);
        if (x.DurabilidadMaxima is { } dm) m.EscribirInt32(dm);
        m.EscribirInt32(x.Mejora);
        m.EscribirInt32(x.FallosMejora);
        // Both dates are always written, obtained first and lost second.
        EscribirFecha(m, x.ObtenidoEn);
        EscribirFecha(m, x.PerdidoEn);
    }

    private static VistaExistenciaDepositoVivienda LeerDeposito(ref LectorBinario l)
    {
        long id = l.LeerInt64();
        long origen = l.LeerInt64();
        var identidad = LeerGuid(ref l);
        // Accepts only 0x3F. The two trailing LeerFecha calls in the constructor arguments resolve
        // to ObtenidoEn and then PerdidoEn by left-to-right evaluation.
        byte mascara = LeerMascara(ref l, 0x3F, "depósito");
        long? pj = (mascara & 0x01) != 0 ? l.LeerInt64() : null;
        long? gr = (mascara & 0x02) != 0 ? l.LeerInt64() : null;
        string objeto = l.LeerCadena(MaximoIdentificador);
        long cantidad = l.LeerInt64();
        long? pieza = (mascara & 0x04) != 0 ? l.LeerInt64() : null;
        short? variacion = (mascara & 0x08) != 0 ? AInt16(l.LeerInt32(), "variación") : null;
        int? durabilidad = (mascara & 0x10) != 0 ? l.LeerInt32() : null;
        int? durMax = (mascara & 0x20) != 0 ? l.LeerInt32() : null;
        short mejora = AInt16(l.LeerInt32(), "mejora");
        short fallos = AInt16(l.LeerInt32(), "fallos");
        return new VistaExistenciaDepositoVivienda(id, origen, identidad, pj, gr, objeto, cantidad,
                                                   pieza, variacion, durabilidad, durMax, mejora,
                                                   fallos, LeerFecha(ref l), LeerFecha(ref l));
    }

    /// <summary>
    /// Mask bits: 0x01 paid-until, 0x02 breach-since, 0x04 last-warning, 0x08
    /// consequence-not-before. The consequence date comes after the warning count, making it the
    /// last field of the record.
    /// </summary>
    private static void EscribirPago(EscritorBinario m, VistaEstadoPagoVivienda x)
    {
        m.EscribirInt64(x.ViviendaId);
        m.EscribirByte((byte)x.Tipo);
        byte mascara = 0;
        if (x.MantenimientoPagadoHasta is not null) mascara |= 0x01;
        if (x.IncumplimientoDesde is not null) mascara |= 0x02;
        if (x.UltimoAvisoEn is not null) mascara |= 0x04;
        if (x.ConsecuenciaNoAntesDe is not null) mascara |= 0x08;
        m.EscribirByte(mascara);
        if (x.MantenimientoPagadoHasta is { } pg) EscribirFecha(m, pg);
        m.EscribirByte((byte)x.EstadoCumplimiento);
        if (x.IncumplimientoDesde is { } desde) EscribirFecha(m, desde);
        if (x.UltimoAvisoEn is { } av) EscribirFecha(m, av);
        m.EscribirInt32(x.AvisosEmitidos);
        if (x.ConsecuenciaNoAntesDe is { } cn) EscribirFecha(m, cn);
    }

    private static VistaEstadoPagoVivienda LeerPago(ref LectorBinario l)
    {
        long viviendaId = l.LeerInt64();
        var tipo = l.LeerEnum<TipoViviendaProtocolo>("tipo");
        // Mirrors EscribirPago's interleaving: paid-until, compliance byte, the two warning dates,
        // count, then the consequence date.
        byte mascara = LeerMascara(ref l, 0x0F, "pago");
        DateTimeOffset? pagado = (mascara & 0x01) != 0 ? LeerFecha(ref l) : null;
        var cumplimiento = l.LeerEnum<EstadoCumplimientoViviendaProtocolo>("cumplimiento");
        DateTimeOffset? desde = (mascara & 0x02) != 0 ? LeerFecha(ref l) : null;
        DateTimeOffset? aviso = (mascara & 0x04) != 0 ? LeerFecha(ref l) : null;
        int avisos = l.LeerInt32();
        DateTimeOffset? consecuencia = (mascara & 0x08) != 0 ? LeerFecha(ref l) : null;
        return new VistaEstadoPagoVivienda(viviendaId, tipo, pagado, cumplimiento, desde, aviso,
                                           avisos, consecuencia);
    }

    /// <summary>
    /// Refused replies keep their type. Single-object replies get a null payload and list replies
    /// an empty array, so a caller must check Motivo to tell a refusal from a permitted reply that
    /// has no rows.
    /// </summary>
    private static DatosVivienda DatosVacios(TipoDatosVivienda t, MotivoOperacionVivienda m)
        => t switch
        {
            TipoDatosVivienda.Ficha => new DatosFichaVivienda(m, null),
            TipoDatosVivienda.ViviendasPropias => new DatosViviendasPropias(m, Array.Empty<VistaVivienda>()),
            TipoDatosVivienda.ViviendasGremio => new DatosViviendasGremio(m, Array.Empty<VistaViviendaPublica>()),
            TipoDatosVivienda.Permisos => new DatosPermisosVivienda(m, Array.Empty<VistaPermisoVivienda>()),
            TipoDatosVivienda.DepositoPersonal => new DatosDepositoPersonalVivienda(m, Array.Empty<VistaExistenciaDepositoVivienda>()),
            TipoDatosVivienda.DepositoGremio => new DatosDepositoGremioVivienda(m, Array.Empty<VistaExistenciaDepositoVivienda>()),
            TipoDatosVivienda.Interior => new DatosInteriorVivienda(m, null),
            TipoDatosVivienda.EstadoPago => new DatosEstadoPagoVivienda(m, null),
            _ => throw new ProtocoloMalFormadoException("tipo de datos fuera de rango"),
        };

    /// <summary>
    /// Func&lt;LectorBinario, T&gt; can't take its argument by ref, so this delegate lets LeerLista
    /// pass the same reader to each element reader and keep its advancing position.
    /// </summary>
    private delegate T LeerElemento<T>(ref LectorBinario l);

    private static void EscribirLista<T>(EscritorBinario m, IReadOnlyList<T> xs,
                                         Action<EscritorBinario, T> escribir)
    {
        // The length is checked before the count is written, so an oversized list throws before
        // any of its count or elements reach m; fields written earlier in the message are already
        // there.
        if (xs.Count > MaximoFilas)
            throw new ArgumentOutOfRangeException(nameof(xs));
        m.EscribirInt32(xs.Count);
        foreach (var x in xs)
            escribir(m, x);
    }

    private static IReadOnlyList<T> LeerLista<T>(ref LectorBinario l, LeerElemento<T> leer)
    {
        // The count is validated before allocating, so a corrupt count such as 2,000,000,000 or -1
        // throws instead of preallocating or looping.
        int n = l.LeerInt32();
        if (n < 0 || n > MaximoFilas)
            throw new ProtocoloMalFormadoException($"cantidad de vivienda fuera de rango: {n}");
        var xs = new List<T>(n);
        for (int i = 0; i < n; i++)
            xs.Add(leer(ref l));
        return xs;
    }

    private static void EscribirCasilla(EscritorBinario m, CasillaVivienda c)
    {
        // X then Y, read back in the same order by LeerCasilla's argument evaluation.
        m.EscribirInt32(c.X);
        m.EscribirInt32(c.Y);
    }

    private static CasillaVivienda LeerCasilla(ref LectorBinario l)
        => new(l.LeerInt32(), l.LeerInt32());

    /// <summary>Una omisión no viaja como centinela: viaja como una
    /// marca de presencia seguida, si la hay, de la cadena.</summary>
    private static void EscribirCadenaOpcional(EscritorBinario m, string? s)
    {
        // A presence byte of 1 is followed by the string, and 0 by nothing, so an empty string and
        // null stay distinct.
        EscribirBooleano(m, s is not null);
        if (s is not null) m.EscribirCadena(s);
    }

    private static string? LeerCadenaOpcional(ref LectorBinario l, int maximo, string campo)
        => l.LeerBooleano("presencia de " + campo) ? l.LeerCadena(maximo) : null;

    /// <summary>
    /// Stores milliseconds since the Unix epoch, so the offset and sub-millisecond ticks are
    /// dropped, and LeerFecha returns the instant with a zero offset. Example: 1,500 becomes one
    /// and a half seconds after the epoch, in UTC.
    /// </summary>
    private static void EscribirFecha(EscritorBinario m, DateTimeOffset f)
        => m.EscribirInt64(f.ToUnixTimeMilliseconds());

    private static DateTimeOffset LeerFecha(ref LectorBinario l)
        => DateTimeOffset.FromUnixTimeMilliseconds(l.LeerInt64());

    private static void EscribirFechaOpcional(EscritorBinario m, DateTimeOffset? f)
    {
        // Same presence-byte scheme as EscribirCadenaOpcional, followed by an Int64 only when the
        // date exists.
        EscribirBooleano(m, f is not null);
        if (f is { } v) EscribirFecha(m, v);
    }

    private static DateTimeOffset? LeerFechaOpcional(ref LectorBinario l, string campo)
        => l.LeerBooleano("presencia de " + campo) ? LeerFecha(ref l) : null;

    /// <summary>
    /// The "D" format is lowercase hex with hyphens, always 36 characters, which fits MaximoGuid.
    /// </summary>
    private static void EscribirGuid(EscritorBinario m, Guid g)
        => m.EscribirCadena(g.ToString("D"));

    private static Guid LeerGuid(ref LectorBinario l)
    {
        // TryParseExact with "D" accepts only the hyphenated form without braces, so a 32-digit
        // "N" string or a braced "B" string is rejected with the text included in the message.
        string s = l.LeerCadena(MaximoGuid);
        if (!Guid.TryParseExact(s, "D", out var g))
            throw new ProtocoloMalFormadoException($"identidad '{s}' no es un GUID canónico");
        return g;
    }

    private static void EscribirBooleano(EscritorBinario m, bool b)
        => m.EscribirByte(b ? (byte)1 : (byte)0);

    private static byte LeerMascara(ref LectorBinario l, byte permitidos, string campo)
    {
        // Any set bit outside the allowed set throws. Example: with 0x0F allowed, a byte of 0x15
        // leaves 0x15 & ~0x0F = 0x10, so it fails; 0x05 passes unchanged.
        byte v = l.LeerByte();
        if ((v & ~permitidos) != 0)
            throw new ProtocoloMalFormadoException($"máscara de {campo}: {v}");
        return v;
    }

    private static short AInt16(int x, string campo)
    {
        // The range check makes the cast lossless; without it, 40000 would wrap to -25536.
        if (x < short.MinValue || x > short.MaxValue)
            throw new ProtocoloMalFormadoException($"{campo} {x} fuera de rango");
        return (short)x;
    }
}
