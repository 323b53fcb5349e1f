using MelviVia.Reglas.Combate;

namespace MelviVia.Reglas.Arte;

/// <summary>Las formas de NPC: la banda 100–199 de <see cref="FormaCriatura"/>.</summary>
public static class FormasNpc
{
    /// <summary>
    /// The form's value is read as a byte, and only 100 to 199 passes.
    /// </summary>
    public static bool EsNpc(FormaCriatura forma) => (byte)forma is >= 100 and < 200;
}

/// <summary>
/// Las formas de personaje: la genérica y la banda 50–53, una por vocación en el
/// orden de <see cref="Vocacion"/>.
/// </summary>
public static class FormasPersonaje
{
    /// <summary>
    /// Accepts the generic Personaje and every value from 50 to 99. Hoja relies on this to decide
    /// whether a form has its own sheet.
    /// </summary>
    public static bool EsPersonaje(FormaCriatura forma) =>
        forma is FormaCriatura.Personaje || (byte)forma is >= 50 and < 100;

    /// <summary>La forma de una vocación.</summary>
    public static FormaCriatura De(Vocacion vocacion) =>
        (FormaCriatura)((byte)FormaCriatura.PersonajeCombatiente + (byte)vocacion);

    /// <summary>
    /// La hoja de sprites propia de una forma de personaje («personaje_arcanista»);
    /// <c>null</c> en la genérica o en las que no son de personaje.
    /// </summary>
    public static string? Hoja(FormaCriatura forma) =>
        forma is not FormaCriatura.Personaje && EsPersonaje(forma)
            ? "personaje_" + forma.ToString()[nameof(FormaCriatura.Personaje).Length..].ToLowerInvariant()
            : null;
}
