/*
 * HUD panel contract: opened from the HUD, requests closing through an event.
 */
using System;

namespace MelviVia.Cliente.Interfaz;

public interface IPanelHud
{
    event Action CierreSolicitado;
    void AbrirDesdeHud();
}
