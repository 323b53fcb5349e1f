using System.Collections.Generic;
using Godot;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Luces del mundo: focos de los mapas y antorchas de los mineros, sobre un blend de gris
/// que apaga el mundo. El cliente no decide nada: la magnitud y los focos llegan del
/// servidor, y <see cref="PoliticaLuzCliente"/> solo dibuja lo que <c>LuzVisual</c> y
/// <c>TinteAmbiente</c> dicen. El tinte es DATO de mapa — el cliente no lo tiene hardcodeado.
/// </summary>
public sealed partial class GestorLucesMundo : Node2D
{
    private readonly float _casilla;

    /// <summary>
    /// The tile size is fixed per manager and is used to turn world positions and radii into
    /// pixels.
    /// </summary>
    public GestorLucesMundo(float casilla)
    {
        _casilla = casilla;
        Name = "LucesMundo";
    }

    /// <summary>
    /// CanvasModulate multiplies everything on the canvas by this colour. White leaves the world
    /// untouched until the first Aplicar.
    /// </summary>
    private readonly CanvasModulate _ambiente = new() { Name = "Ambiente", Color = Colors.White };
    /// <summary>
    /// A pool of lights reused by index across frames. Nodes are never freed; the ones left over
    /// are only hidden.
    /// </summary>
    private readonly List<PointLight2D> _focos = [];
    private readonly Texture2D _textura = CrearTextura();

    public override void _Ready() => AddChild(_ambiente);

    /// <summary>Focos encendidos en el último dibujado (los demás quedan ocultos).</summary>
    public int FocosEncendidos { get; private set; }

    /// <summary>Tinte del ambiente aplicado (pruebas y depuración).</summary>
    public Color TinteAmbiente => _ambiente.Color;

    public void Aplicar(EstadoFotogramaMundo estado, Vector2 lienzo)
    {
        var (r, g, b) = PoliticaLuzCliente.TinteAmbiente(estado.Plano.Ambiente?.Tinte);
        _ambiente.Color = new Color(r, g, b);

        var encendidos = 0;
        // Pool order within a frame: map lights first, then torches, then the player's own light.
        // Each one that is lit takes the next index.
        foreach (var l in estado.Plano.Luces) Encender(l, estado, lienzo, ref encendidos);
        foreach (var (x, y) in estado.Antorchas)
            Encender(PoliticaLuzCliente.AntorchaComoLuz(x, y), estado, lienzo, ref encendidos);
        if (estado.Propio is { } yo &&
            PoliticaLuzCliente.LuzPropia(yo.X, yo.Y, estado.Plano.Ambiente?.Tinte) is { } propia)
            Encender(propia, estado, lienzo, ref encendidos);

        // Lights used on the previous frame beyond this frame's count stay in the tree but are
        // hidden.
        for (var i = encendidos; i < _focos.Count; i++) _focos[i].Visible = false;
        FocosEncendidos = encendidos;
    }

    private void Encender(LuzVisual luz, EstadoFotogramaMundo estado, Vector2 lienzo, ref int encendidos)
    {
        var (sx, sy, radioPx) = PoliticaLuzCliente.FocoEnPantalla(
            luz.X, luz.Y, luz.Radio, _casilla, estado.Origen.X, estado.Origen.Y);
        // Off-screen lights return before taking a node, so they do not use up pool slots.
        if (!PoliticaLuzCliente.Visible(sx, sy, radioPx, lienzo.X, lienzo.Y)) return;

        var foco = Nodo(encendidos++);
        foco.Position = new Vector2(sx, sy);
        foco.TextureScale = PoliticaLuzCliente.EscalaTextura(radioPx);
        foco.Color = new Color(luz.Color);
        // The phase comes from the light's own tile, so lights at different tiles do not pulse in
        // step.
        foco.Energy = PoliticaLuzCliente.Energia(
            luz.Energia, estado.AhoraMs, PoliticaHaloVisual.FaseMs(luz.X, luz.Y), estado.Plano.Ambiente?.Tinte);
        foco.Visible = true;
    }

    private PointLight2D Nodo(int indice)
    {
        // The pool only grows. New nodes start hidden and are added as children once.
        while (_focos.Count <= indice)
        {
            var luz = new PointLight2D
            {
                Name = $"Foco{_focos.Count}",
                Texture = _textura,
                BlendMode = Light2D.BlendModeEnum.Add,
                ShadowEnabled = false,
                Visible = false,
            };
            AddChild(luz);
            _focos.Add(luz);
        }
        return _focos[indice];
    }

    /// <summary>Radial simétrica (la de <c>PointLight2D</c> por defecto mira hacia +X).</summary>
    private static Texture2D CrearTextura()
    {
        var gradiente = new Gradient();
        gradiente.SetColor(0, new Color(1, 1, 1, 1));
        gradiente.SetColor(1, new Color(1, 1, 1, 0));
        gradiente.AddPoint(0.55f, new Color(1, 1, 1, 0.35f));
        return new GradientTexture2D
        {
            Gradient = gradiente,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(0.5f, 0),
            Width = 256,
            Height = 256,
        };
    }
}
