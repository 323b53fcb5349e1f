/*
 * Pairs a housing placement view with the operation's reason.
 */
namespace MelviVia.Reglas.Protocolo;

public sealed record VistaColocacionHuerfanaVivienda(
    VistaColocacionVivienda Colocacion,
    MotivoOperacionVivienda Motivo);
