namespace MelviVia.Cliente.Render;

/// <summary>
/// Con qué se anuncia una telegrafía.
/// </summary>
public enum EfectoTelegrafia
{
    /// <summary>
    /// Normal is the zero value, so a default effect is Normal.
    /// </summary>
    Normal,
    Esporas,
    Vendaval,
    Polvo,
    Fuego,
}
