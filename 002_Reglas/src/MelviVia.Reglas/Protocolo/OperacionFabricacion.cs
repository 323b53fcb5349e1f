namespace MelviVia.Reglas.Protocolo;

/// <summary>Familia solicitada de una operación de fabricación.</summary>
public enum OperacionFabricacion : byte
{
    /// <summary>
    /// Values count up from zero in declaration order, so reordering renumbers later members.
    /// </summary>
    Aprender,
    Pieza,
    Lote,
    Recoger,
    TomarMaestria,
    AbandonarMaestria,
}
