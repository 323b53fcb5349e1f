namespace MelviVia.Reglas.Protocolo;

/// <summary>Petición de consulta de gremio.</summary>
public enum ConsultaGremio : byte
{
    /// <summary>
    /// Only Ficha and Rangos share numbers with TipoDatosGremio; Existencias is 2 here but 3 there,
    /// so never cast between them.
    /// </summary>
    Ficha,
    Rangos,
    Existencias,
}

/// <summary>Datos de gremio entregados por separado.</summary>
public enum TipoDatosGremio : byte
{
    /// <summary>
    /// Five kinds of data arrive from three queries, so LimitesRetirada and Invitaciones have no
    /// matching query value.
    /// </summary>
    Ficha,
    Rangos,
    LimitesRetirada,
    Existencias,
    Invitaciones,
}

/// <summary>Acción de gestión del gremio.</summary>
public enum AccionGremio : byte
{
    /// <summary>
    /// A narrower set than OperacionGremio with different numbers; the values must be translated
    /// one by one.
    /// </summary>
    Disolver,
    AceptarInvitacion,
    RechazarInvitacion,
    Salir,
}

/// <summary>Acción aplicada a un miembro concreto.</summary>
public enum AccionMiembroGremio : byte
{
    Expulsar,
    TraspasarLiderazgo,
}

/// <summary>Asignación de un rango al candidato o miembro indicado.</summary>
public enum AccionAsignacionRangoGremio : byte
{
    /// <summary>
    /// CambiarRango is here while Expulsar sits in AccionMiembroGremio, so one value alone does not
    /// identify an operation.
    /// </summary>
    Invitar,
    CambiarRango,
    InvitarJugadorVisible,
}

/// <summary>Mutación de un límite de retirada del gremio.</summary>
public enum AccionConfiguracionLimiteGremio : byte
{
    Declarar,
    Cambiar,
}

/// <summary>Sentido del movimiento de mercancía.</summary>
public enum AccionTransferenciaAlmacenGremio : byte
{
    Depositar,
    Retirar,
}

/// <summary>Peticiones de consulta sobre viviendas.</summary>
public enum ConsultaVivienda : byte
{
    /// <summary>
    /// The numbers match TipoDatosVivienda only up to ViviendasGremio. Permisos is 5 here but 3
    /// there.
    /// </summary>
    Ficha,
    ViviendasPropias,
    ViviendasGremio,
    InteriorConstruido,
    EstadoPago,
    Permisos,
}

/// <summary>Datos entregados por separado tras una vista de vivienda.</summary>
public enum TipoDatosVivienda : byte
{
    Ficha,
    ViviendasPropias,
    ViviendasGremio,
    Permisos,
    DepositoPersonal,
    DepositoGremio,
    Interior,
    EstadoPago,
}

/// <summary>Estado de cumplimiento propio de una vivienda.</summary>
public enum EstadoCumplimientoViviendaProtocolo : byte
{
    /// <summary>
    /// AlDia is zero both here and in EstadoGraciaVivienda, but the later values do not line up.
    /// </summary>
    AlDia,
    GraciaImpago,
    GraciaInactividad,
}

/// <summary>Acción sobre la propiedad de una vivienda.</summary>
public enum AccionPropiedadVivienda : byte
{
    AdquirirPersonal,
    AdquirirSedeGremio,
    AdquirirSingular,
    Renunciar,
    PagarMantenimiento,
}

/// <summary>Dirección de la entrada en interior.</summary>
public enum AccionTransitoVivienda : byte
{
    Entrar,
    Salir,
}

/// <summary>Mutación de los elementos construidos.</summary>
public enum AccionColocacionVivienda : byte
{
    Colocar,
    Mover,
    Recoger,
}

/// <summary>Acción sobre una concesión individual.</summary>
public enum AccionGestionPermisoVivienda : byte
{
    Conceder,
    Revocar,
}

/// <summary>Acción sobre los depósitos de vivienda.</summary>
public enum AccionDepositoVivienda : byte
{
    ListarPersonal,
    ListarGremio,
    Recuperar,
}

/// <summary>Modelo económico de la propiedad.</summary>
public enum TipoViviendaProtocolo : byte
{
    Estandar,
    Singular,
}

/// <summary>Responsable económico de una propiedad estándar.</summary>
public enum UsoViviendaProtocolo : byte
{
    Personal,
    SedeGremio,
}

/// <summary>Alcance de un permiso sobre la vivienda.</summary>
public enum AlcancePermisoViviendaProtocolo : byte
{
    /// <summary>
    /// Not a flags enum, so each permit carries exactly one scope.
    /// </summary>
    Puerta,
    Area,
    Colocacion,
}

/// <summary>Ámbito protegido por una concesión.</summary>
public enum AccionPermisoViviendaProtocolo : byte
{
    /// <summary>
    /// Also not flags, so one grant covers a single action and several actions need several grants.
    /// </summary>
    Entrar,
    Colocar,
    UsarCama,
    AbrirContenedor,
    DepositarContenedor,
    RetirarContenedor,
    UsarDeposito,
    MoverDecorativo,
}
