using System;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Acceso mínimo HUD-only.
/// Agrupa el tipo de panel, la clave de texto visible y la acción que abre el panel.
/// </summary>
public readonly record struct AccesoPanelHud(TipoPanelHud Tipo, string ClaveTexto, Action Abrir);
