using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El estado de misiones del usuario — las activas aparte de las
/// disponibles en el punto local cuando se solicita en uno
/// (<see cref="TipoMensaje.EstadoMisiones"/>).
/// </summary>
/// <param name="Misiones">
/// Las misiones activas u completadas del usuario — cadena de progreso
/// más el paso actual con el requisito con etiqueta y el progreso acumulado.
/// </param>
/// <param name="Aceptables">
/// Las misiones con las que el NPC en el punto local puede
/// (re)asignar al usuario — ausente en el refresco directivo sin punto, donde el
/// cliente conserva la lista del último encuentro presencial en vez de borrarla a vacío.
/// </param>
internal sealed record TramaMisiones(
    System.Collections.Generic.IReadOnlyList<VistaMision> Misiones,
    System.Collections.Generic.IReadOnlyList<string> Aceptables)
    : TramaDelServidor(TipoMensaje.EstadoMisiones);
