/*
 * Wraps a drawing callback in a Godot Control. Each redraw stores the CapaEntrada that the
 * callback returns. That layer then decides hit tests and receives left-button presses. Before the
 * first draw, or when the callback returns null, nothing is hit.
 */
using System;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Control de Godot usado como capa de entrada del HUD.</summary>
public sealed partial class SuperposicionHud : Control
{
    private readonly Func<Control, CapaEntrada?> _dibujar;
    private CapaEntrada? _capa;

    internal SuperposicionHud(string nombre, Func<Control, CapaEntrada?> dibujar, bool recibeRaton)
    {
        _dibujar = dibujar ?? throw new ArgumentNullException(nameof(dibujar));
        Name = nombre;
        FocusMode = FocusModeEnum.None;
        MouseFilter = recibeRaton ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }

    public override void _Draw() => _capa = _dibujar(this);

    public bool Contiene(Vector2 punto) =>
        Visible && MouseFilter != MouseFilterEnum.Ignore && _capa is { } capa && capa.Contiene(punto);

    /// <summary>
    /// Godot uses this for hit testing. Points outside the layer, or on a hidden or Ignore-filtered
    /// overlay, never reach _GuiInput.
    /// </summary>
    public override bool _HasPoint(Vector2 punto) => Contiene(punto);

    public override void _GuiInput(InputEvent evento)
    {
        if (evento is not InputEventMouseButton botón) return;
        if (botón is { Pressed: true, ButtonIndex: MouseButton.Left }
            && _capa is { } capa && capa.Viva())
            capa.Tocar(botón.Position);
        AcceptEvent();
    }
}
