using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using MelviVia.Cliente.Render;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>El mapa y el diario de encargos. Vueltos a mirar, como el resto: no mantiene
/// estado propio y el escaparate manda.</summary>
public partial class PanelDiario : Control, IPanelHud
{
    /// <summary>
    /// Lo que el panel sabe del mapa sin ser el mapa: con que textura del escaparate, con que hueco
    /// natural (<see cref="Tamano"/>, en texeles) y donde esta el personaje. <see cref="Posicion"/> es
    /// la casilla en la rejilla de reglas; el 0,5 que hace falta para caer en el centro de la loseta lo
    /// pone el panel, que es quien dibuja el mapa y quien la mide.
    /// </summary>
    public readonly record struct FotoMapa(Texture2D Textura, Vector2I Tamano, Vector2 Posicion,
        System.Collections.Generic.IReadOnlyList<Vector2> Objetivos, string Zona = "", sbyte Piso = 0,
        System.Collections.Generic.IReadOnlyList<Vector2>? Camino = null);

    /// <summary>
    /// These indices follow the order Construir adds the tabs: map first, then diary.
    /// </summary>
    internal const int PestanaMapa = 0;
    internal const int PestanaDiario = 1;

    private static readonly Color ColorPersonaje = new("f4e3b0");
    private static readonly Color ColorObjetivo = new("e8b84a");
    private static readonly Color ContornoMarca = new(0.02f, 0.02f, 0.03f, 0.9f);

    private ConexionServidor _conexion = null!;
    private Func<string, string> _tr = null!;
    /// <summary>
    /// The default photo has no texture and an empty zone. DibujarMapa returns before it reads
    /// Objetivos, which is null there, and TextoDestino gives null.
    /// </summary>
    private Func<FotoMapa> _foto = () => default;

    private Control _lienzo = null!;
    internal TabContainer _pestanas = null!;
    internal Control _mapa = null!;
    internal VBoxContainer _diario = null!;
    private HBoxContainer _leyenda = null!;
    private int _pestanaPedida;

    /// <summary>Rotulo de cada entrada cuyo destino va al final, con la foto con que se escribio: en
    /// cuanto cambie lo que se sabe de donde esta el personaje se reescribe solo.</summary>
    private readonly List<(VistaMision Mision, Label Rotulo)> _destinos = new();
    /// <summary>
    /// Compared by reference with the connection's list: only a new list instance triggers a
    /// rebuild.
    /// </summary>
    private IReadOnlyList<VistaMision>? _misionesMostradas;
    /// <summary>
    /// The last tile the destination labels were written for, in whole tiles.
    /// </summary>
    private (string Zona, sbyte Piso, int X, int Y) _desde;

    public event Action? CierreSolicitado;

    public void Configurar(ConexionServidor conexion,
        Func<string, string> traducir, Func<FotoMapa> foto)
    {
        _conexion = conexion;
        _tr = traducir;
        _foto = foto;
        // Detras hay campo de juego jugando: que el raton no le llegue.
        MouseFilter = MouseFilterEnum.Ignore;
        Construir();
        // Al cambiar de idioma se reescribe todo: rótulos de pestaña, títulos y el estado del diario,
        // que estaba impreso en los textos de entonces. Un Label no tiene Theme y el ancestro
        // traductor no lo cubre, así que se apunta.
        this.ConTraduccion(_ => Reconstruir());
    }

    public void AbrirDesdeHud()
    {
        // The tab is chosen before the rebuild, so the map opens on the tab it was entered from.
        _pestanas.CurrentTab = _pestanaPedida;
        Reconstruir();
    }

    /// <summary>La pestaña con la que abre la próxima vez: la del bloque lateral por la que se entró.
    /// Nada más abrirse el mapa muestra la ruta hasta la misión que se acaba de contratar, y eso se
    /// perdía cada vez porque el panel siempre abría en Diario.</summary>
    internal void Preferir(int pestana) => _pestanaPedida = pestana;

    public override void _Process(double delta)
    {
        // El círculo del personaje anda con el y pararlo entre parpadeo y parpadeo es lo que lo hacía
        // tartamudear; un panel cerrado no se redibuja. La posición y lo demás sí se miran: el círculo
        // va siguiendo, aunque el mapa no retome su ciclo —lo que más cuesta— hasta que vuelve solo.
        if (!IsVisibleInTree())
            return;
        _mapa.QueueRedraw();
        // Lo que haya pasado sin mirar (una misión del bloque lateral abre este panel después) se
        // recoge aquí, y no haciendo consultas cada cuadro sino en un cambio.
        if (_misionesMostradas != _conexion.Misiones)
            Reconstruir();
        // Y donde está uno se mira aquí: la ruta de una misión se averigua al pedirla, y la del mapa es
        // de la zona por la que se camina ahora.
        var foto = _foto();
        var desde = Desde(foto);
        // A change of zone or floor can change every destination text, so everything is rebuilt. A
        // move inside the same zone only rewrites the saved labels.
        if (desde.Zona != _desde.Zona || desde.Piso != _desde.Piso)
            Reconstruir();
        else if (desde != _desde)
            ActualizarDestinos(foto);
    }

    private void Construir()
    {
        // Lo primero en el arbol pinta detras del resto: la ventana bajo sus dos pestanas y su boton.
        _lienzo = new Control { MouseFilter = MouseFilterEnum.Stop };
        AddChild(_lienzo);
        _lienzo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _lienzo.Draw += () => HudMaqueta.DibujarVentanaDeFamilia(
            _lienzo, new Rect2(Vector2.Zero, _lienzo.Size), _tr("diario.titulo"));
        _lienzo.Resized += _lienzo.QueueRedraw;

        var margen = new MarginContainer();
        _lienzo.AddChild(margen);
        margen.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        margen.AddThemeConstantOverride("margin_left", 18);
        margen.AddThemeConstantOverride("margin_right", 18);
        // El margen de arriba baja hasta el pie de la franja del titulo dibujada: si se quedase en el
        // borde de la ventana la banda taparia las pestanas, las unicas maneras de cambiar entre el
        // mapa y el diario. La medida es la misma que despeja los paneles de la esquina superior.
        margen.AddThemeConstantOverride("margin_top", 10 + Mathf.RoundToInt(HudMaqueta.AltoCromoSuperior));
        margen.AddThemeConstantOverride("margin_bottom", 14);

        var raiz = new VBoxContainer();
        raiz.AddThemeConstantOverride("separation", 10);
        margen.AddChild(raiz);

        _pestanas = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        raiz.AddChild(_pestanas);

        _mapa = new Control
        {
            Name = "Mapa",
            SizeFlagsVertical = SizeFlags.ExpandFill,
            // Las texturas del mundo son pixel art y se amplian: sin NEAREST se emborrona.
            TextureFilter = TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Pass,
        };
        _mapa.Draw += DibujarMapa;
        _pestanas.AddChild(_mapa);

        // El scroll es solo por si acaso: lo que no quepa se enseña, no se tapa. En móvil, donde la
        // pantalla es más estrecha y los párrafos envuelven más, el diario no cabría entero; así se
        // ve el texto entero en cualquier sitio.
        var scroll = new ScrollContainer
        {
            Name = "Diario",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            FollowFocus = true,
        };
        _pestanas.AddChild(scroll);

        _diario = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _diario.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_diario);

        // Y los rotulos de las pestañas, que son del TabContainer mismo y un Node no los traduce solo.
        _pestanas.ConTraduccion(_ =>
        {
            _pestanas.SetTabTitle(PestanaMapa, _tr("diario.pestana.mapa"));
            _pestanas.SetTabTitle(PestanaDiario, _tr("diario.pestana.diario"));
        });

        var pie = new HBoxContainer();
        pie.AddThemeConstantOverride("separation", 8);
        raiz.AddChild(pie);

        // La leyenda explica las rayas del mapa, y solo del mapa: no està en la otra pestaña.
        _leyenda = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _leyenda.AddThemeConstantOverride("separation", 6);
        pie.AddChild(_leyenda);
        _leyenda.AddChild(Marca((lienzo, centro, radio) => Punto(lienzo, centro, radio)));
        _leyenda.AddChild(Entonar(new Label(), HudMaqueta.TonoTextoCuerpo)
            .ConTraduccion(control => control.Text = _tr("diario.mapa.leyenda_personaje")));
        _leyenda.AddChild(new Control { CustomMinimumSize = new Vector2(18, 0) });
        _leyenda.AddChild(Marca((lienzo, centro, radio) => Rombo(lienzo, centro, radio)));
        _leyenda.AddChild(Entonar(new Label(), HudMaqueta.TonoTextoCuerpo)
            .ConTraduccion(control => control.Text = _tr("diario.mapa.leyenda_encargo")));
        _pestanas.TabChanged += _ => _leyenda.Visible = _pestanas.CurrentTab == PestanaMapa;

        var cerrar = new Button { CustomMinimumSize = new Vector2(120, 40) };
        cerrar.Pressed += () => CierreSolicitado?.Invoke();
        pie.AddChild(cerrar);
        cerrar.ConTraduccion(control => control.Text = _tr("diario.accion.cerrar"));
    }

    /// <summary>Un botoncito de color donde se dibuja la marca igual que en el mapa de abajo: la
    /// leyenda de una mentira se nota enseguida.</summary>
    private static Control Marca(Action<CanvasItem, Vector2, float> dibujar)
    {
        var marca = new Control
        {
            CustomMinimumSize = new Vector2(18, 18),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        // Radius 5, plus the 2-pixel outline, makes a 14-pixel mark centered in the 18x18 box.
        marca.Draw += () => dibujar(marca, marca.Size / 2, 5f);
        return marca;
    }

    private void Reconstruir()
    {
        // The translation callback may arrive before Construir has run.
        if (_diario is null)
            return;
        foreach (var hijo in _diario.GetChildren())
        {
            // Detaching first keeps nodes that are waiting to be freed from mixing with the new
            // entries this frame.
            _diario.RemoveChild(hijo);
            hijo.QueueFree();
        }

        // Y el fondo del mapa con el, que lleva el letrero del título escrito y un idioma no es el
        // que tenia.
        _lienzo.QueueRedraw();
        _mapa.QueueRedraw();
        // Saves what was drawn so _Process can detect a new list or a new tile.
        _misionesMostradas = _conexion.Misiones;
        _desde = Desde(_foto());
        _destinos.Clear();

        // Lo que falta de cumplir, y encima lo que ya se acabó de paso y lo que se venció, para no
        // tener que apuntarse por qué desapareció. Los terminados yendo por detrás.
        var sigue = _conexion.Misiones.Where(m => !m.Completada).OrderByDescending(m => m.Paso >= m.Total).ToArray();
        var terminados = _conexion.Misiones.Where(m => m.Completada).ToArray();
        if (sigue.Length == 0 && terminados.Length == 0)
        {
            _diario.AddChild(Entonar(
                EtiquetasPanelHud.TextoLargo(_tr("diario.estado.vacio"), HudMaqueta.AltoRotuloVentana),
                HudMaqueta.TonoTextoApagado));
            return;
        }

        _diario.AddChild(Seccion("diario.seccion.en_curso"));
        if (sigue.Length == 0)
        {
            // Todas cumplidas sin avisar: han de seguir apareciendo en los terminados, que es por
            // donde va el pago.
            _diario.AddChild(Entonar(
                new Label { Text = _tr("diario.estado.nada_en_curso") }, HudMaqueta.TonoTextoApagado));
        }

        var foto = _foto();
        foreach (var mision in sigue)
        {
            var entrada = Entrada(_tr(mision.TituloClave),
                RenderSeguimientoMisiones.TextoObjetivo(mision, _tr),
                string.Format(CultureInfo.CurrentCulture,
                    _tr("diario.formato.progreso"), mision.Paso, mision.Total));
            // El «a dónde voy»: lo que el servidor NO le dice al cliente (una misión no tiene zona ni
            // casilla propias), así que lo pone el mapa. Entre la descripción y el cómo va. Y se guarda
            // el rótulo para volver a escribirlo cuando lo que se sabe del personaje cambie.
            var destino = TextoDestino(mision, foto);
            if (destino is not null)
            {
                var rotulo = Entonar(new Label { Text = destino, AutowrapMode = TextServer.AutowrapMode.WordSmart },
                    HudMaqueta.TonoTextoApagado);
                entrada.AddChild(rotulo);
                // Index 2 places it after the title and the objective and before the progress
                // line. Entries under "en curso" always carry both.
                entrada.MoveChild(rotulo, 2);
                _destinos.Add((mision, rotulo));
            }
            _diario.AddChild(entrada);
        }

        if (terminados.Length == 0)
            return;
        _diario.AddChild(Seccion("diario.seccion.terminados"));
        foreach (var mision in terminados)
            _diario.AddChild(Entrada(_tr(mision.TituloClave)));
    }

    /// <summary>Dónde se está ahora mismo, sin decimales: la casilla en que están los pies, que es la
    /// misma unidad en que se mira dónde va una misión (<see cref="TextoDestino"/>).</summary>
    private static (string Zona, sbyte Piso, int X, int Y) Desde(FotoMapa foto) =>
        (foto.Zona ?? "", foto.Piso,
            (int)MathF.Floor(foto.Posicion.X + 0.5f), (int)MathF.Floor(foto.Posicion.Y + 0.5f));

    /// <summary>Se reescriben solos con lo que se sabe del personaje, porque es lo único que cambia
    /// mientras el diario está por delante del mundo: la ruta se dibuja cada cuadro y la línea, no.</summary>
    private void ActualizarDestinos(FotoMapa foto)
    {
        _desde = Desde(foto);
        foreach (var (mision, rotulo) in _destinos)
            rotulo.Text = TextoDestino(mision, foto) ?? "";
    }

    /// <summary>Dónde está lo que la misión pide a continuación, en cristiano. Null cuando no se sabe
    /// nada que decir —una misión que no devolvió ella, de una zona que el cliente no trae en su
    /// escaparate— y mejor no poner nada que ponerle una mentira al jugador.</summary>
    private string? TextoDestino(VistaMision mision, FotoMapa foto)
    {
        if (string.IsNullOrEmpty(foto.Zona))
            return null;
        var definicion = RenderEncargosAlbor.Definiciones.FirstOrDefault(d => d.Id == mision.Id);
        if (definicion is null)
            return null;
        // While steps remain, the point is the next objective. After that it is the start, but
        // only for a mission with no giver; otherwise nothing is shown.
        var punto = mision.Paso < mision.Total && mision.Paso < definicion.Objetivos.Count
            ? definicion.Objetivos[mision.Paso].Punto
            : string.IsNullOrEmpty(mision.OtorganteId) ? definicion.Inicio : null;
        if (punto is null)
            return null;
        var lugar = _tr("zona." + punto.Zona + ".nombre");
        if (punto.Zona != foto.Zona)
            return string.Format(CultureInfo.CurrentCulture, _tr("mision.destino_zona"), lugar);
        if (punto.Piso != foto.Piso)
            return string.Format(CultureInfo.CurrentCulture, _tr("mision.destino_otro_piso"), lugar);
        var (_, _, x, y) = Desde(foto);
        var desde = new Posicion(x, y, foto.Piso);
        var hasta = new Posicion(punto.X, punto.Y, (sbyte)punto.Piso);
        var pasos = desde.DistanciaEn(hasta);
        // The current tile or an adjacent one both count as here.
        if (pasos <= 1)
            return string.Format(CultureInfo.CurrentCulture, _tr("mision.destino_aqui"), lugar);
        var rumbo = Direcciones.Rumbo(desde, hasta);
        return string.Format(CultureInfo.CurrentCulture, _tr("mision.destino_rumbo"),
            lugar, _tr("rumbo." + rumbo.ToString().ToLowerInvariant()), pasos);
    }

    private Label Seccion(string clave) =>
        Entonar(new Label { Text = _tr(clave) }, HudMaqueta.TonoBronce);

    private static VBoxContainer Entrada(string titulo, string? objetivo = null, string? progreso = null)
    {
        var caja = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        caja.AddThemeConstantOverride("separation", 0);
        caja.AddChild(Entonar(new Label { Text = titulo, AutowrapMode = TextServer.AutowrapMode.WordSmart },
            HudMaqueta.TonoTextoCuerpo));
        if (objetivo is not null)
            caja.AddChild(Entonar(new Label { Text = objetivo, AutowrapMode = TextServer.AutowrapMode.WordSmart },
                HudMaqueta.TonoTextoApagado));
        if (progreso is not null)
            caja.AddChild(Entonar(new Label { Text = progreso }, HudMaqueta.TonoTextoApagado));
        return caja;
    }

    /// <summary>El mapa entero donde cabe, encogido solo hasta ser legible.</summary>
    private void DibujarMapa()
    {
        var foto = _foto();
        var ventana = new Rect2(Vector2.Zero, _mapa.Size);
        // La misma ranura del escaparate que los rotulos de encima y la goma del boton de abajo: el
        // mapa no era lo unico aspero encima del papel.
        TemaCristal.Ranura(_mapa, ventana);
        if (foto.Textura is null || foto.Tamano.X <= 0 || foto.Tamano.Y <= 0)
        {
            _mapa.DrawString(ThemeDB.FallbackFont, ventana.Position + new Vector2(16, 32),
                _tr("diario.mapa.sin_mapa"), HorizontalAlignment.Left, -1, HudMaqueta.AltoRotuloVentana,
                HudMaqueta.TonoTextoApagado);
            return;
        }

        // El marco estrecho de abajo: el hueco de dentro es el que se llena con el mapa.
        var hueco = ventana.Grow(-6f);
        var tamanoMapa = new Vector2(foto.Tamano.X, foto.Tamano.Y);
        // With a 195-pixel gap and a 100-texel map, the fitted scale is 1.95 and the enlarged one
        // is floor(2.17) = 2. Only floor(195 / 2) = 97 texels fit, so the map is cropped around
        // the character.
        var escala = EscalaMapa(hueco.Size, tamanoMapa);
        // Lo que cabe de mapa con esa escala; si el mapa es mas pequeño que el hueco se enseña
        // entero, y si es mas grande se ve la parte que quepa, centrada donde anda el personaje.
        var ventanaMapa = new Vector2(MathF.Min(tamanoMapa.X, MathF.Floor(hueco.Size.X / escala)),
                                      MathF.Min(tamanoMapa.Y, MathF.Floor(hueco.Size.Y / escala)));
        // The top-left texel of the view, centered on the character's tile. It is clamped so the
        // view stays inside the map and floored to whole texels.
        var desde = (foto.Posicion + new Vector2(0.5f, 0.5f) - ventanaMapa / 2).Clamp(
            Vector2.Zero, tamanoMapa - ventanaMapa).Floor();
        var destino = new Rect2(
            (hueco.Position + (hueco.Size - ventanaMapa * escala) / 2).Floor(),
            ventanaMapa * escala);
        _mapa.DrawTextureRectRegion(foto.Textura, destino, new Rect2(desde, ventanaMapa));
        // Marks never shrink below 4 pixels, even on a heavily reduced map.
        var grosor = MathF.Max(4f, escala * 0.9f);
        // El camino por donde se va, de una casilla a la siguiente, y encima —para que se lea sin
        // tener que seguirlo— la casilla adonde toca llegar. Una visión sola sigue siendo un punto.
        HudMaqueta.DibujarCamino(_mapa, foto.Camino ?? System.Array.Empty<Vector2>(),
            casilla => destino.Position + (casilla + new Vector2(0.5f, 0.5f) - desde) * escala, destino, escala);
        foreach (var objetivo in foto.Objetivos)
        {
            var centro = destino.Position + (objetivo + new Vector2(0.5f, 0.5f) - desde) * escala;
            // Solo los que caen dentro de lo que se ve del mapa.
            if (destino.HasPoint(centro))
                Rombo(_mapa, centro, grosor + 1);
        }
        Punto(_mapa, destino.Position + (foto.Posicion + new Vector2(0.5f, 0.5f) - desde) * escala, grosor);
    }

    /// <summary>La escala del mapa vista desde un hueco: si no cabe entero a su escala natural se
    /// encoge hasta caber; si cabe, se amplía a un entero, aunque entonces se vea solo la parte que
    /// quepa.</summary>
    internal static float EscalaMapa(Vector2 hueco, Vector2 tamanoMapa)
    {
        // La escala encajada es la que cabe entera en el hueco; la ampliada deja el mapa en un 90%
        // del hueco y se redondea hacia abajo a entero para un pixel art limpio, nunca por debajo de 1.
        var encajada = MathF.Min(hueco.X / tamanoMapa.X, hueco.Y / tamanoMapa.Y);
        // A map that does not fit keeps its fractional scale and is shown whole, reduced.
        if (encajada < 1)
            return encajada;
        var ampliada = MathF.Min(hueco.X / (tamanoMapa.X * 0.9f), hueco.Y / (tamanoMapa.Y * 0.9f));
        return MathF.Max(1, MathF.Floor(ampliada));
    }

    /// <summary>El personaje: un punto claro con contorno.</summary>
    private static void Punto(CanvasItem lienzo, Vector2 centro, float radio)
    {
        lienzo.DrawCircle(centro, radio + 2, ContornoMarca);
        lienzo.DrawCircle(centro, radio, ColorPersonaje);
    }

    /// <summary>Un encargo del otorgante: rombo, y de otro color que el personaje.</summary>
    private static void Rombo(CanvasItem lienzo, Vector2 centro, float radio)
    {
        Vector2[] Puntas(float r) => new[]
        {
            centro + new Vector2(0, -r), centro + new Vector2(r, 0),
            centro + new Vector2(0, r), centro + new Vector2(-r, 0),
        };
        // The outline goes first and 2 pixels larger, so it shows as a rim around the fill.
        lienzo.DrawColoredPolygon(Puntas(radio + 2), ContornoMarca);
        lienzo.DrawColoredPolygon(Puntas(radio), ColorObjetivo);
    }

    // El color y el tamaño de letra de los rótulos de la ventana.
    private static T Entonar<T>(T control, Color color) where T : Control
    {
        control.AddThemeColorOverride("font_color", color);
        control.AddThemeFontSizeOverride("font_size", HudMaqueta.AltoRotuloVentana);
        return control;
    }
}
