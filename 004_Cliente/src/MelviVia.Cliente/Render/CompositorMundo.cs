/*
 * Composes the client's 2D world in three passes: background, actors and effects. Each pass reads
 * the current frame state through an injected delegate and returns at once when that state is
 * null. Before drawing, each pass points the shared pincel's Lienzo at its own surface, so the
 * helpers that draw through _lienzo or _pincel land on that surface. The actor pass gathers
 * adornos, volumes, ground objects and entities into one reusable depth queue, sorts it, and only
 * then runs each entry's paint closure. The effects pass layers the front plane, hidden
 * silhouettes, ambient tint, lights, combat states, damage, channelings and zone overlays, in that
 * order.
 */
using System;
using System.Collections.Generic;
using Godot;
using static MelviVia.Cliente.Principal;
using MelviVia.Cliente.Render;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Mundo;
using MelviVia.VisualGodot;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Compositor del mundo 2D del cliente. Delega en los renders de terreno,
/// plano visual, adornos y estados de combate, y en el pintor de entidades
/// (<see cref="PintorEntidades"/>).
/// </summary>
///
/// <remarks>
/// El estado volátil del cliente (conexión, estado del fotograma, tamaño del
/// lienzo, traducciones) se inyecta por delegado y se lee en caliente en cada
/// fotograma; el compositor guarda solo referencias estables.
/// </remarks>
internal sealed class CompositorMundo
{
    /// <summary>
    /// Tile size used to turn tile coordinates into pixel offsets from the frame origin, as in
    /// origin + position * Casilla.
    /// </summary>
    private const int Casilla = Principal.Casilla;

    private readonly Func<ConexionServidor> _leerConexion;
    private readonly Func<EstadoFotogramaMundo?> _estadoDelFotograma;
    private readonly Func<Vector2> _tamanoLienzo;
    private readonly Func<Rect2> _rectLienzo;
    private readonly Func<string, string> _traducir;
    private readonly Func<string, int, string> _etiqueta;
    private readonly PincelCliente _pincel;
    private readonly PintorEntidades _pintor;
    private readonly SuperficieDibujo _superficieFondo;
    private readonly LienzoMundo _superficieMundo;
    private readonly SuperficieDibujo _superficieEfectos;
    private readonly RenderTerreno _renderTerreno;
    private readonly RenderPlanoVisual _renderPlanoVisual;
    private readonly RenderAdornosLegacy _renderAdornos;
    private readonly RenderEstadosCombate _renderEstados;
    private readonly Action _alEmpezarActores;
    private readonly Func<Posicion?> _destinoClic;
    /// <summary>
    /// Reused on every DibujarActores call. It still holds the previous frame's entries until that
    /// method clears it.
    /// </summary>
    private readonly List<ElementoProfundidad> _colaProfundidad;

    /// <param name="pincel">Pincel del cliente; se usan
    /// <c>Pincel.Lienzo</c> y <c>DibujarIcono</c>.</param>
    /// <param name="pintor">Pintor de entidades; se usan
    /// <c>DibujarDanos</c>, <c>DibujarCanalizaciones</c>,
    /// <c>DibujarSiluetaTapada</c> y <c>DibujarTelegrafias</c>.</param>
    /// <param name="conexion">
    /// Conexión activa; se inyecta como delegado para que una reconexión
    /// llegue al siguiente dibujo.
    /// </param>
    /// <param name="superficieFondo">Superficie del fondo.</param>
    /// <param name="superficieMundo">Superficie de los actores del mundo.</param>
    /// <param name="superficieEfectos">Superficie de los efectos.</param>
    /// <param name="renderTerreno">Render del terreno.</param>
    /// <param name="renderPlanoVisual">Render del plano visual.</param>
    /// <param name="renderAdornos">Render de los adornos.</param>
    /// <param name="renderEstados">Render de los estados de combate.</param>
    /// <param name="estadoDelFotograma">
    /// Devuelve el estado del mundo del fotograma en curso o <c>null</c>.
    /// </param>
    /// <param name="tamanoLienzo">Tamaño actual del lienzo.</param>
    /// <param name="rectLienzo">Rectángulo completo del lienzo.</param>
    /// <param name="traducir">Traduce una clave de texto.</param>
    /// <param name="etiqueta">Etiqueta de un objeto con su mejora.</param>
    /// <param name="alEmpezarActores">
    /// Se invoca antes de dibujar los actores del mundo.
    /// </param>
    /// <param name="destinoClic">
    /// Casilla de destino del último clic, o <c>null</c> si no hay ninguna.
    /// </param>
    public CompositorMundo(
        PincelCliente pincel,
        PintorEntidades pintor,
        Func<ConexionServidor> conexion,
        SuperficieDibujo superficieFondo,
        LienzoMundo superficieMundo,
        SuperficieDibujo superficieEfectos,
        RenderTerreno renderTerreno,
        RenderPlanoVisual renderPlanoVisual,
        RenderAdornosLegacy renderAdornos,
        RenderEstadosCombate renderEstados,
        Func<EstadoFotogramaMundo?> estadoDelFotograma,
        Func<Vector2> tamanoLienzo,
        Func<Rect2> rectLienzo,
        Func<string, string> traducir,
        Func<string, int, string> etiqueta,
        Action alEmpezarActores,
        Func<Posicion?>? destinoClic = null)
    {
        _pincel = pincel;
        _pintor = pintor;
        _leerConexion = conexion;
        _superficieFondo = superficieFondo;
        _superficieMundo = superficieMundo;
        _superficieEfectos = superficieEfectos;
        _renderTerreno = renderTerreno;
        _renderPlanoVisual = renderPlanoVisual;
        _renderAdornos = renderAdornos;
        _renderEstados = renderEstados;
        _estadoDelFotograma = estadoDelFotograma;
        _tamanoLienzo = tamanoLienzo;
        _rectLienzo = rectLienzo;
        _traducir = traducir;
        _etiqueta = etiqueta;
        _alEmpezarActores = alEmpezarActores;
        // A missing delegate becomes one that returns null, so DibujarDestinoClic can call it
        // without a null check and simply draws nothing.
        _destinoClic = destinoClic ?? (() => null);
        _colaProfundidad = new List<ElementoProfundidad>();
    }

    /// <summary>
    /// The delegate is evaluated on every access, so each use sees the connection as it is at that
    /// moment, including after a reconnection.
    /// </summary>
    private ConexionServidor _conexion => _leerConexion();

    /// <summary>
    /// The setter writes through to the pincel, so switching _lienzo also redirects the _pincel
    /// calls such as SombraElipse and DibujarIcono.
    /// </summary>
    private Control _lienzo
    {
        get => _pincel.Lienzo;
        set => _pincel.Lienzo = value;
    }

    private Vector2 TamanoLienzo => _tamanoLienzo();

    private Rect2 RectLienzo => _rectLienzo();

    private EstadoFotogramaMundo? EstadoDelFotograma() => _estadoDelFotograma();

    private string Tr(string clave) => _traducir(clave);

    private string Etiqueta(string objetoId, int mejora) => _etiqueta(objetoId, mejora);

    /// <summary>
    /// The result serves both as the sort key in the depth queue and as the feet pixel Y in
    /// DibujarSiluetasTapadas.
    /// </summary>
    private static float PiesDe(Vector2 origen, Vector2 pos) =>
        PintorEntidades.PiesDe(origen, pos);

    /// <summary>Dibuja terreno, fondo del plano visual y telegrafías.</summary>
    internal void DibujarFondoMundo()
    {
        var estado = EstadoDelFotograma();
        if (estado == null)
        {
            return;
        }
        // The surface is set before any drawing in this pass, so anything drawn through the pincel
        // here goes to the background surface.
        _lienzo = _superficieFondo;
        _renderTerreno.Dibujar(estado, TamanoLienzo);
        _renderPlanoVisual.DibujarFondo(_superficieFondo, estado, TamanoLienzo);
        _pintor.DibujarTelegrafias(estado, new Vector2(estado.Origen.X, estado.Origen.Y));
    }

    /// <summary>Dibuja adornos, volúmenes, objetos y entidades ordenados por profundidad.</summary>
    internal void DibujarActores()
    {
        var estado = EstadoDelFotograma();
        if (estado == null)
        {
            return;
        }
        _lienzo = _superficieMundo;
        // This runs after the switch to the world surface and before anything is queued or
        // painted.
        _alEmpezarActores?.Invoke();
        var ahoraMs = estado.AhoraMs;
        var origen = new Vector2(estado.Origen.X, estado.Origen.Y);
        // The click marker is drawn immediately rather than queued, so it sits beneath every
        // depth-sorted actor.
        DibujarDestinoClic(estado, origen);
        // Clearing is required because the list is a field kept between frames; without it, last
        // frame's closures would paint again.
        _colaProfundidad.Clear();
        // Only adornos inside the tile range that RenderTerreno.RangoVisible computes are queued.
        // That range comes from the origin, the canvas size and the grid bounds.
        _renderAdornos.EncolarRango(
            estado,
            RenderTerreno.RangoVisible(
                origen, TamanoLienzo, estado.Rejilla.Ancho, estado.Rejilla.Alto, Casilla, 128f),
            _colaProfundidad);
        _renderPlanoVisual.EncolarVolumenes(_superficieMundo, estado, TamanoLienzo, _colaProfundidad);
        // Each closure captures its own loop variable, so every queued entry draws its own object
        // later when it is painted.
        foreach (var objeto in estado.ObjetosSuelo)
        {
            var pos = new Vector2(objeto.Posicion.X, objeto.Posicion.Y);
            _colaProfundidad.Add(new ElementoProfundidad(
                PiesDe(origen, pos),
                GrupoProfundidad.ObjetoSuelo,
                objeto.Id,
                () => DibujarObjetoSuelo(objeto, origen)));
        }
        foreach (var actor in estado.Actores)
        {
            var suPos = new Vector2(actor.X, actor.Y);
            // Colour choice: the own actor comes first (blue) even if it is also a creature;
            // creatures are orange-red; everything else is gold.
            var suColor = actor.EsPropio
                ? new Color(0.35f, 0.75f, 1f, 1f)
                : actor.EsCriatura
                    ? new Color(0.85f, 0.45f, 0.3f, 1f)
                    : new Color(0.85f, 0.75f, 0.35f, 1f);
            // The closure reads the actor's fields only when Pintar runs, which happens later in
            // this same call, after sorting.
            _colaProfundidad.Add(new ElementoProfundidad(
                PiesDe(origen, suPos),
                GrupoProfundidad.Entidad,
                actor.Id,
                () => _pintor.DibujarEntidad(
                    actor.Id, origen, suPos, actor.Orientacion, suColor, actor.FraccionVida,
                    actor.EsObjetivo, ahoraMs, actor.EsPropio, actor.Forma, actor.Moviendose,
                    actor.UltimoAtaqueMs, null, actor.MuerteDesdeMs, actor.PreparacionDesdeMs,
                    actor.ImpactoPrevistoMs, actor.EsquivaDesdeMs, actor.AvanceDesdeMs,
                    actor.UltimoDanoRecibidoMs, actor.ProgresoPaso, actor.Paso, actor.Apariencia,
                    actor.Nombre)));
        }
        // Draw order depends entirely on ElementoProfundidad.Comparar. List.Sort is not stable, so
        // entries that Comparar treats as equal may paint in either order.
        _colaProfundidad.Sort(ElementoProfundidad.Comparar);
        foreach (var elemento in _colaProfundidad)
        {
            elemento.Pintar();
        }
    }

    /// <summary>Dibuja frente, siluetas, ambiente, luces, estados y superposiciones.</summary>
    internal void DibujarEfectos()
    {
        var estado = EstadoDelFotograma();
        if (estado == null)
        {
            return;
        }
        _lienzo = _superficieEfectos;
        var ahoraMs = estado.AhoraMs;
        var origen = new Vector2(estado.Origen.X, estado.Origen.Y);
        // The front plane is drawn first so that silhouettes, tint and lights end up on top of it.
        _renderPlanoVisual.DibujarFrente(_superficieEfectos, estado, TamanoLienzo);
        DibujarSiluetasTapadas(estado, origen);
        DibujarAmbiente(estado, origen);
        _renderPlanoVisual.DibujarLuces(_superficieEfectos, estado.Plano, origen, TamanoLienzo, ahoraMs);
        // The lambda maps an actor id to the pixel top-left of its tile, or to null when the frame
        // has no such actor. For example, with origin (100,50), tile (3,2) and Casilla 32, the
        // result is (196,114).
        _renderEstados.Dibujar(estado.EstadosCombate, ahoraMs, (long id) =>
        {
            var actor = estado.ActorDe(id);
            if (actor is null)
            {
                return (Vector2?)null;
            }
            return origen + new Vector2(actor.X, actor.Y) * Casilla;
        });
        _pintor.DibujarDanos(estado, origen);
        _pintor.DibujarCanalizaciones(estado, origen);
        // These zone overlays are drawn last, above every other effect in the pass.
        RenderCaravanaJunco.Dibujar(_lienzo, estado, origen, TamanoLienzo, Casilla, clave => Tr(clave));
        RenderCuevaTroll.Dibujar(_lienzo, estado, origen, TamanoLienzo, Casilla, clave => Tr(clave));
        // The connection delegate is read twice here, once for Misiones and once for
        // MisionesAceptables.
        RenderEncargosAlbor.Dibujar(
            _lienzo, estado, origen, TamanoLienzo, Casilla, clave => Tr(clave),
            _conexion.Misiones, _conexion.MisionesAceptables);
    }

    private void DibujarDestinoClic(EstadoFotogramaMundo estado, Vector2 origen)
    {
        var destinoClic = _destinoClic();
        // Nothing is drawn when there is no destination or when it lies on a different floor from
        // the current grid.
        if (destinoClic is not { } destino || destino.Piso != estado.Rejilla.Piso)
        {
            return;
        }
        // The centre sits half a tile across and 0.78 of a tile down, which is below the tile's
        // midpoint, near where feet rest.
        var centro = origen + new Vector2(destino.X + 0.5f, destino.Y + 0.78f) * Casilla;
        // The pulse stays in the range 0 to 1, so the glow alpha moves between 0.55 and 0.9. One
        // cycle lasts 2π·180, about 1131 ms.
        var pulso = 0.5f + 0.5f * MathF.Sin(estado.AhoraMs / 180f);
        var brillo = new Color(1f, 0.83f, 0.23f, 0.55f + 0.35f * pulso);
        var sombra = new Color(0.12f, 0.08f, 0.02f, 0.55f);
        // The strokes are drawn in array order: a thick dark outline first, then the bright outer
        // ring on top of it, then a smaller inner ring at 0.55 scale.
        var trazos = new (float Escala, float Grosor, Color Color)[]
        {
            (1f, 4f, sombra),
            (1f, 2f, brillo),
            (0.55f, 2f, brillo),
        };
        foreach (var (escala, grosor, color) in trazos)
        {
            // With 25 points and the angle step Tau/24, the first and last points coincide and
            // close the ellipse. Its radii are 0.34 and 0.15 tiles, multiplied by the stroke
            // scale.
            var puntos = new Vector2[25];
            for (var i = 0; i < puntos.Length; i++)
            {
                var angulo = i * MathF.Tau / (puntos.Length - 1);
                puntos[i] = centro
                    + new Vector2(MathF.Cos(angulo) * 0.34f, MathF.Sin(angulo) * 0.15f) * Casilla * escala;
            }
            _lienzo.DrawPolyline(puntos, color, grosor, true);
        }
    }

    private void DibujarSiluetasTapadas(EstadoFotogramaMundo estado, Vector2 origen)
    {
        foreach (var actor in estado.Actores)
        {
            // Only actors picked by SiluetaTapada.Quien are tested for occlusion. The rest are
            // skipped before any geometry is computed.
            if (SiluetaTapada.Quien(actor.EsPropio, actor.EsObjetivo, actor.FraccionVida))
            {
                var pos = new Vector2(actor.X, actor.Y);
                // The feet point uses the rounded pixel centre of the tile for X and PiesDe for Y,
                // which matches the depth key used in the actor pass.
                var pies = new Vector2(
                    Mathf.Round(origen.X + (actor.X + 0.5f) * Casilla),
                    PiesDe(origen, pos));
                if (_renderPlanoVisual.TapaA(estado, pies, pos, actor.EsPropio))
                {
                    _pintor.DibujarSiluetaTapada(actor, origen, estado.AhoraMs);
                }
            }
        }
    }

    private void DibujarAmbiente(EstadoFotogramaMundo estado, Vector2 origen)
    {
        // A full-canvas tint covers the view: dark blue at alpha 0.34 below ground (Piso < 0) and
        // a faint warm tint otherwise. It is drawn before the torch lights so the lights stay on
        // top.
        _lienzo.DrawRect(
            RectLienzo,
            estado.Rejilla.Piso < 0
                ? new Color(0.04f, 0.03f, 0.1f, 0.34f)
                : new Color(0.14f, 0.08f, 0.03f, 0.09f),
            true);
        // Each torch gets a light at its tile offset by (0.5, 0.35), drawn on the effects surface.
        foreach (var (x, y) in estado.Antorchas)
        {
            _renderPlanoVisual.DibujarLuz(
                _superficieEfectos,
                new LuzVisual(x + 0.5f, y + 0.35f, 2.6f, "#ffb861", 1f),
                origen,
                TamanoLienzo,
                estado.AhoraMs);
        }
    }

    private void DibujarObjetoSuelo(ObjetoSueloVista objeto, Vector2 origen)
    {
        // The box is exactly one tile, positioned at the object's tile.
        var caja = new Rect2(
            origen + new Vector2(objeto.Posicion.X, objeto.Posicion.Y) * Casilla,
            Vector2.One * Casilla);
        // The shadow is centred horizontally and sits 5 pixels above the box's bottom edge.
        _pincel.SombraElipse(
            new Vector2(caja.GetCenter().X, caja.End.Y - 5f),
            30f,
            new Color(0f, 0f, 0f, 0.3f));
        _pincel.DibujarIcono(
            caja,
            objeto.Linea.ObjetoId,
            Etiqueta(objeto.Linea.ObjetoId, objeto.Linea.Mejora),
            Colors.White,
            VistaBolsa.Rota(objeto.Linea),
            true,
            false);
        // The count appears only for stacks larger than one. It is right-aligned, ends 15 pixels
        // left of and 3 pixels above the box's bottom-right corner, and uses font size 11.
        if (objeto.Linea.Cantidad > 1)
        {
            _lienzo.DrawString(
                ThemeDB.FallbackFont,
                caja.End - new Vector2(15f, 3f),
                objeto.Linea.Cantidad.ToString(),
                HorizontalAlignment.Right,
                15f,
                11,
                new Color(0.96f, 0.89f, 0.65f, 1f));
        }
    }
}
