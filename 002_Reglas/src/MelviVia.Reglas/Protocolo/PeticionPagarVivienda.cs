namespace MelviVia.Reglas.Protocolo;

/// <summary>Pide pagar mantenimiento y servicios vencidos de una vivienda persistente.</summary>
public sealed record PeticionPagarVivienda(
    long ViviendaId,
    string Motivo) : PeticionPropiedadVivienda;
