/*
 * Input records for examining, acting on and confirming an interaction. An action defaults to a
 * quantity of 1, a container id of 0 and no mission.
 */
namespace MelviVia.Reglas.Interacciones;

public sealed record PeticionExaminar(
    ObjetivoInteraccion Objetivo);

public sealed record PeticionInteraccion(
    AccionInteraccion Accion,
    ObjetivoInteraccion Objetivo,
    ObjetivoInteraccion ObjetivoSecundario,
    long Cantidad = 1,
    long ContenedorDestinoId = 0,
    string? MisionId = null);

public sealed record PeticionConfirmacionInteraccion(
    string Token);
