using System;
using Godot;

namespace MelviVia.VisualGodot;

/// <summary>
/// Control que no recibe el ratón y delega su dibujo en la función que recibe al construirse, para que distintos
/// dibujos reutilicen la misma superficie.
/// </summary>
public sealed partial class SuperficieDibujo : Control
{
    private readonly Action<CanvasItem> _dibujar;

    public SuperficieDibujo(Action<CanvasItem> dibujar)
    {
        _dibujar = dibujar ?? throw new ArgumentNullException(nameof(dibujar));
        // Ignore lets clicks pass through to the controls underneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        // Godot accepts draw calls only inside _Draw, so the delegate must draw here.
        _dibujar(this);
    }
}
