using System;
using System.Globalization;
using System.Linq;
using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Red;
using MelviVia.Reglas;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Tienda;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Interfaz del comerciante. Todo el juicio lo lleva el servidor: esta
/// pintura expone el dinero del trato y avisa con un plazo. Si el servidor guarda
/// silencio, expira y se actualiza.</summary>
public partial class PanelTienda : Control, IPanelHud
{
    /// <summary>
    /// How long a sent trade waits for an answer before the panel stops waiting, in milliseconds.
    /// </summary>
    private const ulong PlazoTratoMs = 5000;

    private ConexionServidor _conexion = null!;
    private Func<string, string> _tr = null!;
    private readonly BancoDeIconos _iconos = new();
    private Control _lienzo = null!;
    private MarginContainer _margen = null!;
    private Label _monedas = null!;
    private VBoxContainer _vende = null!;
    private VBoxContainer _compra = null!;

    /// <summary>Trato enviado que aún espera uno del servidor: clave del aviso y
    /// cuándo desistir.</summary>
    private (string clave, object[] argumentos, ulong plazo)? _pendiente;

    /// <summary>El cierre ya se ha pedido: ninguna ruta vuelve a pedirlo.</summary>
    private bool _cierrePedido;

    /// <summary>El jugador abandonó el cajón y el HUD tiene que desmontarlo.</summary>
    public event Action? CierreSolicitado;

    public void Configurar(ConexionServidor conexion, Func<string, string> traducir)
    {
        _conexion = conexion;
        _tr = traducir;
        MouseFilter = MouseFilterEnum.Ignore;
        Construir();
        _conexion.TiendaCambio += AlCambiarTienda;
        _conexion.AccionRechazadaRecibida += AlRechazar;
        TextosLocalizados.ConTraduccion(this, _ => Reconstruir());
    }

    public override void _ExitTree()
    {
        if (_conexion is null) return;
        _conexion.TiendaCambio -= AlCambiarTienda;
        _conexion.AccionRechazadaRecibida -= AlRechazar;
    }

    public void AbrirDesdeHud()
    {
        // El cierre se pide una sola vez por apertura.
        _cierrePedido = false;
        Reconstruir();
    }

    public override void _Process(double delta)
    {
        // A hidden panel neither times out trades nor asks to close.
        if (!IsVisibleInTree()) return;

        // Expira un trato enviado sin respuesta: nunca queda desenganchado.
        if (_pendiente is { plazo: var plazo } && Time.GetTicksMsec() > plazo)
        {
            _pendiente = null;
            Reconstruir();
        }

        // Sin comerciante, en otro piso o fuera de alcance: se pide el cierre.
        var tienda = _conexion.Tienda;
        // The panel closes when there is no shop, when the trader is not among the known entities,
        // or when it is on another floor or beyond ReglasTienda.DistanciaMaxima.
        if (tienda is null ||
            !_conexion.Otras.TryGetValue(tienda.EntidadId, out var tratante) ||
            tratante.Posicion.Piso != _conexion.MiPosicion.Piso ||
            _conexion.MiPosicion.DistanciaEn(tratante.Posicion) > ReglasTienda.DistanciaMaxima)
            PedirCierre();
    }

    // ------------------------------------------------------------------ construir

    private void Construir()
    {
        // La ventana en el marco compartido: tapa con título, botón de cerrar
        // y dos columnas dentro.
        _lienzo = new Control { MouseFilter = MouseFilterEnum.Stop };
        AddChild(_lienzo);
        _lienzo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _lienzo.Draw += () => HudMaqueta.DibujarVentanaDeFamilia(
            _lienzo,
            new Rect2(Vector2.Zero, _lienzo.Size),
            _tr(_conexion.Tienda?.NombreClave ?? "tienda.titulo"));
        // The frame is drawn to the canvas size, so it has to be redrawn on every resize.
        _lienzo.Resized += _lienzo.QueueRedraw;

        // El contenido baja lo que mida la tapa para que no lo pinte encima.
        _margen = new MarginContainer();
        _lienzo.AddChild(_margen);
        _margen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _margen.AddThemeConstantOverride("margin_left", 18);
        _margen.AddThemeConstantOverride("margin_right", 18);
        _margen.AddThemeConstantOverride(
            "margin_top", Mathf.RoundToInt(HudMaqueta.AltoCromoSuperior) + 10);
        _margen.AddThemeConstantOverride("margin_bottom", 14);

        var raiz = new VBoxContainer();
        raiz.AddThemeConstantOverride("separation", 10);
        _margen.AddChild(raiz);

        var cabecera = new HBoxContainer();
        raiz.AddChild(cabecera);
        _monedas = Entonar(new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill }, HudMaqueta.TonoRotulo);
        cabecera.AddChild(_monedas);
        var cerrar = TextosLocalizados.ConTraduccion(new Button { CustomMinimumSize = new Vector2(120, 40) }, t => t.Text = _tr("tienda.accion.cerrar"));
        cerrar.Pressed += () => CierreSolicitado?.Invoke();
        cabecera.AddChild(cerrar);

        var columnas = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        columnas.AddThemeConstantOverride("separation", 18);
        raiz.AddChild(columnas);
        _vende = Columna(columnas, "tienda.seccion.vende");
        _compra = Columna(columnas, "tienda.seccion.compra");
    }

    private VBoxContainer Columna(HBoxContainer padre, string tituloClave)
    {
        var columna = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        columna.AddThemeConstantOverride("separation", 6);
        padre.AddChild(columna);
        columna.AddChild(TextosLocalizados.ConTraduccion(Entonar(new Label(), HudMaqueta.TonoBronce), t => t.Text = _tr(tituloClave)));

        // La lista se desplaza en vertical dentro de un ScrollContainer.
        var barrido = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            FollowFocus = true,
        };
        columna.AddChild(barrido);
        var lista = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        lista.AddThemeConstantOverride("separation", 6);
        barrido.AddChild(lista);
        return lista;
    }

    private void AlCambiarTienda()
    {
        // The server ended the trade. Any pending trade is forgotten without a notice.
        if (_conexion.Tienda is null)
        {
            _pendiente = null;
            PedirCierre();
        }
        else
        {
            // Any shop update while a trade is pending counts as its result. That triggers the
            // notice with the stored key and arguments.
            if (_pendiente is { } trato)
            {
                // El resultado llegó: se avisa de lo que costó o dio.
                _conexion.Avisos.Emitir(TipoAviso.AccionTienda, trato.clave,
                    Time.GetTicksMsec(), trato.argumentos);
                _pendiente = null;
            }
            Reconstruir();
        }
    }

    private void AlRechazar(string clave)
    {
        if (_pendiente is null)
            return;

        // Sólo el rechazo que responde a una compra o una venta cierra el trato.
        if (!clave.StartsWith("tienda.", StringComparison.Ordinal) && clave != "mochila.error.llena")
            return;

        _pendiente = null;
        Reconstruir();
    }

    /// <summary>Pide el fin del trato una sola vez: el HUD lo desmonta.</summary>
    private void PedirCierre()
    {
        // A hidden panel never asks to close, and a visible one asks once per opening. _Process
        // calls this every frame while the trader is out of reach.
        if (_cierrePedido || !IsVisibleInTree())
            return;
        _cierrePedido = true;
        CierreSolicitado?.Invoke();
    }

    // ------------------------------------------------------------------- pintar

    private void Reconstruir()
    {
        // Guards language callbacks that arrive before Construir has made the columns.
        if (_vende is null) return;
        Vaciar(_vende);
        Vaciar(_compra);
        _lienzo.QueueRedraw();

        if (_conexion.Tienda is not { } tienda)
        {
            _monedas.Text = string.Empty;
            return;
        }

        _monedas.Text = Formato("tienda.formato.monedas", tienda.Monedas);

        foreach (var articulo in tienda.Vende)
        {
            // Only greys out the button. The server still decides whether the purchase goes
            // through.
            var alcanza = articulo.Precio <= tienda.Monedas;
            var nombre = Nombre(articulo.ObjetoId);
            var comprar = Boton("tienda.accion.comprar", apagado: !alcanza);
            // A C# foreach variable is fresh on each pass, so each button captures its own
            // article.
            comprar.Pressed += () => Pedir(
                () => _conexion.ComprarEnTienda(tienda.EntidadId, articulo.ObjetoId, 1),
                "tienda.aviso.comprado", nombre);
            // Las estadísticas de lo que el comerciante puede servirte: la misma
            // línea que la ficha del objeto.
            _vende.AddChild(Fila(
                articulo.ObjetoId,
                nombre,
                Formato(ClavesTraduccion.Tienda.ClavePrecio(articulo.Precio), articulo.Precio),
                null,
                comprar,
                FichasObjeto.De(articulo.ObjetoId) is { } ficha ? FichasObjeto.Linea(ficha, _tr) : null));
        }
        if (tienda.Compra.Count == 0)
            _compra.AddChild(Entonar(
                EtiquetasPanelHud.TextoLargo(_tr("tienda.estado.nada_que_vender"), HudMaqueta.AltoRotuloVentana),
                HudMaqueta.TonoTextoApagado));

        foreach (var oferta in tienda.Compra)
        {
            var nombre = Nombre(oferta.ObjetoId);
            // At most ReglasTienda.CantidadMaxima units per sale. With one unit there is no spin
            // box, and 1 is sold.
            var unidades = Math.Min(oferta.Cantidad, ReglasTienda.CantidadMaxima);
            var cantidad = unidades <= 1
                ? null
                : new SpinBox
                {
                    MinValue = 1, MaxValue = unidades, Step = 1, Value = unidades,
                    CustomMinimumSize = new Vector2(84, 40),
                };
            var vender = Boton("tienda.accion.vender", apagado: false);
            vender.Pressed += () =>
            {
                // The amount is read when the button is pressed, so spin-box changes count.
                var n = (long)(cantidad?.Value ?? 1);
                Pedir(
                    () => _conexion.VenderEnTienda(tienda.EntidadId, oferta.ObjetoId, oferta.PiezaId, n),
                    "tienda.aviso.vendido",
                    n > 1 ? $"{nombre} {Formato("tienda.formato.cantidad", n)}" : nombre, oferta.PrecioUnitario * n);
            };
            _compra.AddChild(Fila(
                oferta.ObjetoId,
                nombre,
                Formato(ClavesTraduccion.Tienda.ClavePrecio(oferta.PrecioUnitario), oferta.PrecioUnitario) +
                (oferta.Cantidad > 1 ? "  " + Formato("tienda.formato.cantidad", oferta.Cantidad) : ""),
                cantidad, vender));
        }
    }

    /// <summary>
    /// One trade at a time. If enviar returns false nothing went out, and no deadline is set.
    /// </summary>
    private void Pedir(Func<bool> enviar, string avisoClave, params object[] argumentos)
    {
        if (_pendiente is not null)
            return;
        if (!enviar())
            return; // el trato se acabó por el camino
        // The deadline is measured from now, using the same tick clock as _Process.
        _pendiente = (avisoClave, argumentos, Time.GetTicksMsec() + PlazoTratoMs);
        Reconstruir();
    }

    /// <remarks>
    /// Una fila: la casilla con el icono, el nombre con su detalle y, al final,
    /// la cantidad y el botón de la acción.
    /// </remarks>
    private HBoxContainer Fila(string objetoId, string nombre, string detalle, SpinBox? cantidad, Button accion, string? estadisticas = null)
    {
        var icono = _iconos.De(objetoId);
        var fila = new HBoxContainer();
        fila.AddThemeConstantOverride("separation", 8);

        var casilla = new Control
        {
            CustomMinimumSize = new Vector2(44, 44),
            TooltipText = estadisticas is null ? nombre : $"{nombre}\n{estadisticas}",
            MouseFilter = MouseFilterEnum.Pass, // cede la rueda al ScrollContainer
        };
        casilla.Draw += () =>
        {
            // La ranura y, encima, el icono del objeto.
            var tapa = new Rect2(Vector2.Zero, casilla.Size);
            TemaCristal.Ranura(casilla, tapa);
            if (icono is not null)
                casilla.DrawTextureRect(icono, tapa.Grow(-5), false);
        };
        fila.AddChild(casilla);

        var textos = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Pegados: cada línea trae su propio margen.
        textos.AddThemeConstantOverride("separation", 0);
        textos.AddChild(Entonar(new Label { Text = nombre, ClipText = true }, HudMaqueta.TonoTextoCuerpo));
        // Las estadísticas del objeto: la misma línea que su ficha.
        if (estadisticas is not null)
            textos.AddChild(Entonar(new Label { Text = estadisticas, ClipText = true }, HudMaqueta.TonoTextoCuerpo));
        textos.AddChild(Entonar(new Label { Text = detalle, ClipText = true }, HudMaqueta.TonoTextoApagado));
        fila.AddChild(textos);
        if (cantidad is not null) fila.AddChild(cantidad);
        fila.AddChild(accion);
        return fila;
    }

    /// <summary>El botón de la acción de una fila; apagado si no alcanza.</summary>
    private Button Boton(string clave, bool apagado) => new()
    {
        Text = _tr(clave),
        Disabled = apagado,
        CustomMinimumSize = new Vector2(120, 40),
    };

    private string Nombre(string objetoId) => _tr("objeto." + objetoId + ".nombre");

    /// <summary>
    /// The number is formatted with thousands separators first and then placed into the translated
    /// pattern. In en-US, 12500 becomes "12,500".
    /// </summary>
    private string Formato(string clave, long valor) =>
        string.Format(CultureInfo.CurrentCulture, _tr(clave), valor.ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>Fija el color de la letra y el tamaño de rótulo de la ventana;
    /// el color lo elige el llamador.</summary>
    private static T Entonar<T>(T control, Color color) where T : Control
    {
        control.AddThemeColorOverride("font_color", color);
        control.AddThemeFontSizeOverride("font_size", HudMaqueta.AltoRotuloVentana);
        return control;
    }

    private static void Vaciar(Node contenedor)
    {
        foreach (Node hijo in contenedor.GetChildren())
        {
            // Detached at once so the rebuilt list never lays out old rows alongside new ones.
            // QueueFree alone would keep them until the end of the frame.
            contenedor.RemoveChild(hijo);
            hijo.QueueFree();
        }
    }
}
