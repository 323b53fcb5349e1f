namespace MelviVia.Reglas.Protocolo;

/// <summary>El interior de una vivienda.</summary>
public sealed record DatosInteriorVivienda(MotivoOperacionVivienda MotivoResultado, VistaInteriorVivienda Interior)
    : DatosVivienda(TipoDatosVivienda.Interior, MotivoResultado);

/// <summary>El estado de pago de una vivienda.</summary>
public sealed record DatosEstadoPagoVivienda(MotivoOperacionVivienda MotivoResultado, VistaEstadoPagoVivienda Estado)
    : DatosVivienda(TipoDatosVivienda.EstadoPago, MotivoResultado);

/// <summary>El depósito personal de una vivienda.</summary>
public sealed record DatosDepositoPersonalVivienda(MotivoOperacionVivienda MotivoResultado, IReadOnlyList<VistaExistenciaDepositoVivienda> Existencias)
    : DatosVivienda(TipoDatosVivienda.DepositoPersonal, MotivoResultado);

/// <summary>El depósito del gremio de una vivienda.</summary>
public sealed record DatosDepositoGremioVivienda(MotivoOperacionVivienda MotivoResultado, IReadOnlyList<VistaExistenciaDepositoVivienda> Existencias)
    : DatosVivienda(TipoDatosVivienda.DepositoGremio, MotivoResultado);
