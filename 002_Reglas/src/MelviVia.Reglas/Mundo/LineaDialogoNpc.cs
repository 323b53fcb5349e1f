namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Una línea del repertorio del habitante, opcionalmente ligada a una misión
/// (<c>MisionId</c>) y a un estado de esa misión (<c>Estado</c>).
/// </summary>
public sealed record LineaDialogoNpc(string Clave, string? MisionId = null, EstadoMisionDialogo? Estado = null);
