namespace MelviVia.Reglas.Protocolo;

/// <summary>Pide renunciar a una vivienda, cortando su relación jurídica sin destruir sus contenidos.</summary>
public sealed record PeticionRenunciarVivienda(
    long ViviendaId,
    string Motivo) : PeticionPropiedadVivienda;
