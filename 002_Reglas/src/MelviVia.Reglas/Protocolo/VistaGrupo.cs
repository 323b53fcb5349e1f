using MelviVia.Reglas.Grupos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Estado de grupo explicado por el participante local. Es una vista, no una fuente de verdad.</summary>
public sealed record VistaGrupo(ReglaBotin Regla, bool EncuentroActivo, IReadOnlyList<MiembroGrupo> Miembros);
