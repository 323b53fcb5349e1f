using Godot;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// Aspecto común de las pantallas de entrada (acceso, personajes, alta, opciones y cambio de
/// contraseña): fondo, tarjeta desplazable y controles con el alto táctil de 48 px y foco de teclado.
/// </summary>
internal static class EstiloEntrada
{
    /// <summary>Alto mínimo de todo control interactivo, para que se pueda tocar con el dedo.</summary>
    private const float AltoTactil = 48f;

    /// <summary>Hueco entre la tarjeta y los bordes de la pantalla.</summary>
    private const int MargenPagina = 16;

    private static readonly Color Fondo = new("0b1012");
    /// <summary>
    /// Eight hex digits: the last pair is the card's alpha.
    /// </summary>
    private static readonly Color FondoTarjeta = new("101b21f2");
    private static readonly Color Borde = new("3b5960");
    internal static readonly Color Texto = new("e5edef");
    internal static readonly Color Acento = new("7cc7d9");
    internal static readonly Color Apagado = new("8d9ea3");
    internal static readonly Color Error = new("e27a72");

    /// <summary>Pinta el fondo liso de la pantalla bajo todo lo demás, sin quitarle clics a nadie.</summary>
    internal static void PonerFondo(Control pantalla)
    {
        // Ignore lets clicks reach the controls above. Because it is added first, it is drawn
        // beneath later children.
        var fondo = new ColorRect { Color = Fondo, MouseFilter = Control.MouseFilterEnum.Ignore };
        fondo.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        pantalla.AddChild(fondo);
    }

    /// <summary>
    /// Cuelga de la pantalla una tarjeta centrada dentro de un desplazamiento vertical, para que el
    /// formulario quepa en móviles estrechos. <paramref name="ancho"/> es el ancho preferido de la
    /// tarjeta (0: todo el ancho); nunca pasa del de la pantalla. Con <paramref name="usarPuntero"/>
    /// se enseña la barra de desplazamiento para quien usa ratón; si no, se desplaza arrastrando o con
    /// la rueda. Sin <paramref name="margenTapa"/> la tarjeta no lleva tapa (fondo, borde ni relleno).
    /// </summary>
    internal static PanelContainer PanelDesplazable(
        Control pantalla, float ancho, bool usarPuntero = false, bool margenTapa = true)
    {
        // Horizontal scrolling is off, so content wraps to the width instead of widening.
        // FollowFocus scrolls the focused control into view for keyboard users. ShowNever only
        // hides the bar: dragging and the wheel still scroll.
        var desplazamiento = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = usarPuntero
                ? ScrollContainer.ScrollMode.Auto
                : ScrollContainer.ScrollMode.ShowNever,
            FollowFocus = true,
        };
        desplazamiento.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        pantalla.AddChild(desplazamiento);

        var margen = new MarginContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        // The same 16 px on every side. Ajustar subtracts it twice from the width.
        foreach (string lado in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
            margen.AddThemeConstantOverride(lado, MargenPagina);
        desplazamiento.AddChild(margen);

        var tarjeta = new PanelContainer
        {
            SizeFlagsHorizontal = ancho > 0 ? Control.SizeFlags.ShrinkCenter : Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        if (margenTapa)
        {
            // The card's 24 px padding replaces the 18 and 8 px margins that Caja sets.
            StyleBoxFlat tapa = Caja(FondoTarjeta, Borde, 1, 10);
            tapa.ContentMarginLeft = 24;
            tapa.ContentMarginRight = 24;
            tapa.ContentMarginTop = 24;
            tapa.ContentMarginBottom = 24;
            tarjeta.AddThemeStyleboxOverride("panel", tapa);
        }
        else
            tarjeta.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        margen.AddChild(tarjeta);

        if (ancho > 0)
        {
            // Width is min(ancho, screen width − 32), floored at 0. Example: ancho 480 on a 360 px
            // screen gives 328.
            void Ajustar() => tarjeta.CustomMinimumSize = new Vector2(
                Mathf.Max(0f, Mathf.Min(ancho, pantalla.Size.X - 2 * MargenPagina)), 0);
            // Runs on every resize and once right away, so the current screen size applies before
            // the first resize.
            pantalla.Resized += Ajustar;
            Ajustar();
        }
        return tarjeta;
    }

    /// <summary>Texto de la pantalla, que parte las líneas en vez de ensanchar la tarjeta.</summary>
    internal static Label Etiqueta(string texto, int tamano, Color? color = null)
    {
        var etiqueta = new Label
        {
            Text = texto,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        etiqueta.AddThemeFontSizeOverride("font_size", tamano);
        etiqueta.AddThemeColorOverride("font_color", color ?? Texto);
        return etiqueta;
    }

    /// <summary>Campo de texto; <paramref name="secreto"/> oculta lo escrito (contraseñas).</summary>
    internal static LineEdit Campo(string ayuda = "", bool secreto = false)
    {
        var campo = new LineEdit
        {
            PlaceholderText = ayuda,
            Secret = secreto,
            CustomMinimumSize = new Vector2(0, AltoTactil),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.All,
        };
        campo.AddThemeFontSizeOverride("font_size", 18);
        campo.AddThemeColorOverride("font_color", Texto);
        campo.AddThemeColorOverride("font_placeholder_color", Apagado);
        campo.AddThemeColorOverride("caret_color", Acento);
        campo.AddThemeStyleboxOverride("normal", Caja(Fondo, Borde, 1, 6));
        campo.AddThemeStyleboxOverride("focus", Caja(Colors.Transparent, Acento, 2, 6));
        campo.AddThemeStyleboxOverride("read_only", Caja(Fondo, Borde with { A = 0.5f }, 1, 6));
        return campo;
    }

    /// <summary>
    /// Botón de la entrada. El primario es la acción principal de la pantalla. <paramref name="sangria"/>
    /// es el hueco a la izquierda del texto (las ranuras de personaje lo dejan para el retrato).
    /// </summary>
    internal static Button Boton(string texto, bool primario = false, int sangria = 18)
    {
        var boton = new Button
        {
            Text = texto,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(0, AltoTactil),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.All,
        };
        Color relleno = primario ? new Color("1d4f66") : new Color("14232a");
        Color borde = primario ? Acento : Borde;
        boton.AddThemeFontSizeOverride("font_size", 18);
        boton.AddThemeColorOverride("font_color", Texto);
        boton.AddThemeColorOverride("font_hover_color", Colors.White);
        boton.AddThemeColorOverride("font_pressed_color", Colors.White);
        boton.AddThemeColorOverride("font_disabled_color", Apagado with { A = 0.6f });
        // Every state gets its own box from Caja, because Sangrar changes the box it is given.
        boton.AddThemeStyleboxOverride("normal", Sangrar(Caja(relleno, borde, 1, 6), sangria));
        boton.AddThemeStyleboxOverride("hover", Sangrar(Caja(relleno.Lightened(0.12f), Acento, 1, 6), sangria));
        boton.AddThemeStyleboxOverride("pressed", Sangrar(Caja(new Color("173e53"), Acento, 2, 6), sangria));
        boton.AddThemeStyleboxOverride("focus", Sangrar(Caja(Colors.Transparent, Acento, 2, 6), sangria));
        boton.AddThemeStyleboxOverride("disabled", Sangrar(Caja(relleno.Darkened(0.35f), borde with { A = 0.4f }, 1, 6), sangria));
        return boton;
    }

    /// <summary>Desplegable de la entrada (idioma, origen cultural).</summary>
    internal static OptionButton Opciones()
    {
        var opciones = new OptionButton
        {
            CustomMinimumSize = new Vector2(0, AltoTactil),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.All,
            FitToLongestItem = false,
        };
        opciones.AddThemeFontSizeOverride("font_size", 18);
        opciones.AddThemeColorOverride("font_color", Texto);
        opciones.AddThemeStyleboxOverride("normal", Caja(Fondo, Borde, 1, 6));
        opciones.AddThemeStyleboxOverride("hover", Caja(new Color("14232a"), Acento, 1, 6));
        opciones.AddThemeStyleboxOverride("focus", Caja(Colors.Transparent, Acento, 2, 6));
        return opciones;
    }

    /// <summary>Caja plana con fondo, borde de <paramref name="grosor"/> px y esquinas de <paramref name="radio"/> px.</summary>
    internal static StyleBoxFlat Caja(Color fondo, Color borde, int grosor, int radio) => new()
    {
        BgColor = fondo, BorderColor = borde,
        BorderWidthLeft = grosor, BorderWidthTop = grosor, BorderWidthRight = grosor, BorderWidthBottom = grosor,
        CornerRadiusTopLeft = radio, CornerRadiusTopRight = radio, CornerRadiusBottomLeft = radio,
        CornerRadiusBottomRight = radio,
        ContentMarginLeft = 18, ContentMarginRight = 18, ContentMarginTop = 8, ContentMarginBottom = 8
    };

    private static StyleBoxFlat Sangrar(StyleBoxFlat caja, int sangria)
    {
        // Only the left margin changes. The box is changed in place and returned.
        caja.ContentMarginLeft = sangria;
        return caja;
    }
}
