namespace MelviVia.Reglas.Protocolo;

/// <summary>Pide entrar o permanecer dentro de una vivienda persistente.</summary>
public sealed record PeticionEntrarVivienda(
    long ViviendaId,
    string Motivo) : PeticionTransitoVivienda;
