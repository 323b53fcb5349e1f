using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Textos largos de los paneles del HUD. Una etiqueta que parte líneas no pide ancho propio, así que
/// dentro de un desplazamiento o una fila se quedaría en una columna de letras: nace con un ancho
/// mínimo fijo, y <see cref="AplicarAnchoMinimo"/> lo reestira al del panel cada vez que se dispone.
/// </summary>
internal static class EtiquetasPanelHud
{
    /// <summary>
    /// Metadata key that marks labels made by TextoLargo. AplicarAnchoMinimo resizes only labels
    /// carrying it and walks into every other control.
    /// </summary>
    private const string Marca = "texto_largo_hud";

    /// <summary>Ancho con que nace la etiqueta hasta que el panel le da el suyo.</summary>
    private const float AnchoInicial = 240f;

    internal static Label TextoLargo(string texto, int tamano)
    {
        var etiqueta = new Label
        {
            Text = texto,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(AnchoInicial, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The size override sits on the label itself, so it applies whatever font size the
        // surrounding theme would give.
        etiqueta.AddThemeFontSizeOverride("font_size", tamano);
        etiqueta.SetMeta(Marca, true);
        return etiqueta;
    }

    /// <summary>
    /// Da a cada texto largo bajo <paramref name="control"/> el ancho que le deja el panel de
    /// <paramref name="ancho"/> píxeles: se descuentan los márgenes de los contenedores que lo envuelven
    /// y, en filas y rejillas, se reparte entre las columnas.
    /// </summary>
    internal static void AplicarAnchoMinimo(Control control, float ancho)
    {
        // Worked example: a 400 px MarginContainer with 8 + 8 margins leaves 384. If that is an
        // HBoxContainer with 3 children, each column gets 128.
        float dentro = ancho - Relleno(control);
        // Max(1) keeps an empty row or a grid with 0 columns from dividing by zero. Any other
        // container counts as a single column.
        int columnas = control switch
        {
            HBoxContainer fila => Mathf.Max(1, fila.GetChildCount()),
            GridContainer rejilla => Mathf.Max(1, rejilla.Columns),
            _ => 1,
        };
        dentro /= columnas;
        foreach (Node hijo in control.GetChildren())
        {
            if (hijo is not Control descendiente) continue;
            // A marked label ends the descent. Any other child control is visited with the already
            // reduced width, so nested margins and columns add up.
            if (descendiente is Label etiqueta && etiqueta.HasMeta(Marca))
                etiqueta.CustomMinimumSize = new Vector2(Mathf.Max(0f, dentro), etiqueta.CustomMinimumSize.Y);
            else
                AplicarAnchoMinimo(descendiente, dentro);
        }
    }

    /// <summary>
    /// Horizontal space a container takes from its content. For a scroll container this is the
    /// vertical scrollbar's width, so text does not run under it.
    /// </summary>
    private static float Relleno(Control control) => control switch
    {
        MarginContainer => control.GetThemeConstant("margin_left") + control.GetThemeConstant("margin_right"),
        PanelContainer => control.GetThemeStylebox("panel") is { } caja
            ? caja.GetMargin(Side.Left) + caja.GetMargin(Side.Right)
            : 0f,
        ScrollContainer desplazamiento => desplazamiento.GetVScrollBar().GetCombinedMinimumSize().X,
        _ => 0f,
    };
}
