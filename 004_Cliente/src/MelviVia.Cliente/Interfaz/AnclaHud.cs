/*
 * Declares four screen anchor positions for HUD elements.
 */
namespace MelviVia.Cliente.Interfaz;

internal enum AnclaHud
{
    ArribaIzquierda,
    ArribaDerecha,
    AbajoCentro,
    AbajoDerecha
}
