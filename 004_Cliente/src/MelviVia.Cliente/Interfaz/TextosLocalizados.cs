using Godot;
using System;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Enlaza un texto con la tabla de idiomas: se traduce al crearlo y se retraduce cada vez que
/// cambia el idioma. El observador desaparece con el nodo.
/// </summary>
internal static class TextosLocalizados
{
    internal static T ConTraduccion<T>(this T control, System.Action<T> traducir) where T : Node
    {
        traducir(control);
        // A child observer is freed with the control; the call above sets the text before any
        // language change.
        control.AddChild(new ObservadorTraduccion { Actualizar = () => traducir(control) });
        return control;
    }

    /// <summary>
    /// Añade una opción al <see cref="OptionButton"/> y relee su texto al cambiar de idioma.
    /// </summary>
    internal static void AgregarOpcionTraducida(this OptionButton control, Func<string> texto, int id = -1)
    {
        // Count read before AddItem equals the new option's index; the closure keeps that fixed
        // index.
        var indice = control.ItemCount;
        control.AddItem(texto(), id);
        control.ConTraduccion(opcion => opcion.SetItemText(indice, texto()));
    }
}

/// <summary>
/// Nodo hijo que invoca su acción cuando llega la notificación de cambio de idioma.
/// </summary>
internal partial class ObservadorTraduccion : Node
{
    internal Action? Actualizar { get; init; }

    public override void _Notification(int what)
    {
        if (what == NotificationTranslationChanged)
            Actualizar?.Invoke();
    }
}
