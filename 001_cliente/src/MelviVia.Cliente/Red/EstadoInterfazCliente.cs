using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Mutable UI flags; the setters accept any value without checks.
/// </summary>
public sealed class EstadoInterfazCliente
{
    public bool BolsaAbierta { get; set; }
    public long PiezaElegida { get; set; }
    public CanalChat CanalActivo { get; set; }

    /// <summary>Si la entrada del chat está abierta.</summary>
    public bool ChatAbierto { get; set; }
}
