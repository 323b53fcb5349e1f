namespace MelviVia.Cliente.Render;

using MelviVia.Reglas.Arte;

/// <summary>
/// Qué efecto de partículas acompaña al aviso de ataque según la forma de la criatura.
/// Función pura: el color y el detalle los decide quien dibuja el efecto.
/// </summary>
public static class EfectosTelegrafia
{
    /// <summary>Efecto del aviso para la forma del actor.</summary>
    public static EfectoTelegrafia De(FormaCriatura forma)
    {
        // Any form not listed here, including one added later, falls back to Normal.
        return forma switch
        {
            FormaCriatura.MiconidoEsporoso => EfectoTelegrafia.Esporas,
            FormaCriatura.ArpiaVendaval => EfectoTelegrafia.Vendaval,
            FormaCriatura.Lobo => EfectoTelegrafia.Polvo,
            _ => EfectoTelegrafia.Normal,
        };
    }
}
