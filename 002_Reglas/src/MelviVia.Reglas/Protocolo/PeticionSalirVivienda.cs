namespace MelviVia.Reglas.Protocolo;

/// <summary>Pide salir de la vivienda donde el jugador está dentro o sobre su exterior.</summary>
public sealed record PeticionSalirVivienda : PeticionTransitoVivienda;
