namespace MelviVia.Cliente.Controles;

/// <summary>
/// Qué hace el teclado cuando hay un panel a pantalla completa abierto (alquimia, forja, mesa de
/// trueques…).
/// </summary>
public static class PoliticaTecladoPanelAbierto
{
    /// <summary>Qué hace el cliente con la tecla.</summary>
    public enum Decision
    {
        /// <summary>No tocar el teclado.</summary>
        Soltar,
        /// <summary>Cerrar los paneles del cliente, y consumirla.</summary>
        CerrarPaneles,
        /// <summary>Alternar el mapa, y consumirla.</summary>
        AlternarMapa,
        /// <summary>Alternar el diario de misiones, y consumirla.</summary>
        AlternarDiario,
    }

    /// <summary>
    /// La tecla, ya traducida, o <c>Otra</c> cuando no traduce a nada que el cliente tenga que consumir.
    /// </summary>
    public enum TeclaPanel
    {
        /// <summary>
        /// As the first member, this is default(TeclaPanel), which Decidir turns into Soltar.
        /// </summary>
        Otra,
        Escape,
        Mapa,
        Diario,
    }

    /// <summary>
    /// Escape closes the panels whether or not the diary is open. Map and Diary are consumed only
    /// while the diary is open; otherwise they fall to Soltar like any other key.
    /// </summary>
    public static Decision Decidir(TeclaPanel tecla, bool diarioAbierto)
        => tecla switch
        {
            TeclaPanel.Escape => Decision.CerrarPaneles,
            TeclaPanel.Mapa when diarioAbierto => Decision.AlternarMapa,
            TeclaPanel.Diario when diarioAbierto => Decision.AlternarDiario,
            _ => Decision.Soltar,
        };
}
