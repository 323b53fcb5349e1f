using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Sustitución opcional de la tipografía. Activa SÓLO con la variable de entorno presente;
/// sin ella la interfaz se dibuja con la fuente por defecto del motor.
/// </summary>
internal static class TipografiaDePrueba
{
    internal const string Variable = "MELVIVIA_TIPOGRAFIA";

    /// <summary>
    /// Fija la fuente por defecto del tema del PROCESO. Debe llamarse antes de crear ningún
    /// Control: un Control ya creado mantiene sus fuentes resueltas.
    /// </summary>
    internal static void Aplicar()
    {
        var ruta = OS.GetEnvironment(Variable);
        // Unset, empty or blank variable leaves the engine font untouched.
        if (string.IsNullOrWhiteSpace(ruta)) return;

        var fuente = new FontFile();
        var error = fuente.LoadDynamicFont(ruta);
        if (error != Error.Ok)
        {
            GD.PushError($"{Variable}: no se pudo cargar '{ruta}' ({error}); sigue la fuente de siempre.");
            return;
        }

        // Both the fallback font and the default theme's font are replaced, so controls created
        // afterwards resolve to this file.
        ThemeDB.FallbackFont = fuente;
        ThemeDB.GetDefaultTheme().DefaultFont = fuente;
    }
}
