namespace MelviVia.Reglas.Mundo;

/// <summary>
/// La escena del jefe de una zona: el encuentro y su posición.
/// </summary>
public sealed record JefeCoherencia(
    string EncuentroId,
    int X,
    int Y);
