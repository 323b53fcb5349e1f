/*
 * Define four result payloads for guild queries, each pairing an operation reason with a read-only
 * list of views; every record passes the reason and its own fixed TipoDatosGremio tag to the
 * DatosGremio base.
 */
using MelviVia.Reglas;
using MelviVia.Reglas.Gremios;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// The Rangos tag is fixed here, so the base tag always matches the list this record carries.
/// </summary>
public sealed record DatosRangosGremio(MotivoOperacionGremio MotivoResultado, IReadOnlyList<VistaRangoGremio> Rangos) : DatosGremio(TipoDatosGremio.Rangos, MotivoResultado);

public sealed record DatosLimitesGremio(MotivoOperacionGremio MotivoResultado, IReadOnlyList<VistaLimiteRetiradaGremio> Limites) : DatosGremio(TipoDatosGremio.LimitesRetirada, MotivoResultado);

public sealed record DatosExistenciasGremio(MotivoOperacionGremio MotivoResultado, IReadOnlyList<VistaExistenciaAlmacenGremio> Existencias) : DatosGremio(TipoDatosGremio.Existencias, MotivoResultado);

public sealed record DatosInvitacionesGremio(MotivoOperacionGremio MotivoResultado, IReadOnlyList<VistaInvitacionGremio> Invitaciones) : DatosGremio(TipoDatosGremio.Invitaciones, MotivoResultado);
