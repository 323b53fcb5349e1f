using MelviVia.Reglas.Grupos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Miembro de grupo visible para un destinatario ya autorizado.</summary>
public sealed record MiembroGrupo(
    long EntidadId,
    string Nombre,
    bool Lidera,
    bool EsTurno,
    Contribucion Aporte);
