/*
 * Draws a zone's visual plan onto a Godot canvas in several passes: floor decals with ground
 * shadows under pieces, depth-queued volume stamps and props, the front layer, and light halos.
 * Volume items are not drawn right away. EncolarVolumenes adds ElementoProfundidad entries, each
 * with a sort Y and a drawing closure, and the caller sorts them and runs them. That method also
 * refreshes the roof visibility, the player's feet position and the set of covering objects that
 * its closures use for the frame. Caches keyed by asset name, by color, or by texture id plus
 * region last across frames, and each missing resource is reported once.
 */
using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Reglas.Mundo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Array = System.Array;
using Color = Godot.Color;
using Environment = System.Environment;
using Font = Godot.Font;
using Image = Godot.Image;
using Mathf = Godot.Mathf;
using String = System.String;
using TaskStatus = System.Threading.Tasks.TaskStatus;

namespace MelviVia.Cliente.Render;

public sealed class RenderPlanoVisual
{
    /// <summary>
    /// Passed as the resolve hook wherever only the visibility result of PrepararResolucion
    /// matters.
    /// </summary>
    private static readonly Action ResolucionSinInstrumentar = () => { };
    private readonly CamaraMundo _camara;
    private readonly BancoDeStamps _stamps;
    private readonly BancoDeSuelo _suelo;
    private readonly float _casilla;
    private readonly Action<Vector2, float, Color?> _dibujarSombra;
    private readonly Action<string> _error;
    /// <summary>
    /// Objects found to cover the local player this frame. MarcarObjetosQueTapan rebuilds it and
    /// EncolarProp reads it.
    /// </summary>
    private readonly HashSet<(string Asset, float X, float Y)> _objetosQueTapan = [];
    private readonly Dictionary<string, bool> _seAclara = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SombraPieza> _sombras = new(StringComparer.Ordinal);
    private readonly RegistroFaltantesVisuales _faltantes = new();
    private readonly Dictionary<string, ImageTexture> _halos = new(StringComparer.Ordinal);
    /// <summary>
    /// Normalized bounds of the opaque pixels of each texture region. Only rotated props use them,
    /// to place their depth line.
    /// </summary>
    private readonly Dictionary<(ulong TexturaId, Rect2 Region), Rect2> _siluetas = [];
    private readonly VisibilidadTejados _tejados = new();
    /// <summary>
    /// Runs after every prop is drawn until it returns true, and is then dropped for good.
    /// </summary>
    private Func<PropVisual, Rect2, Rect2, bool>? _alDibujarPrimerProp;
    /// <summary>
    /// Per-pixel alpha bytes for each texture region, sampled by OpacoEn during occlusion tests.
    /// </summary>
    private readonly Dictionary<(ulong TexturaId, Rect2 Region), byte[]> _alfas = [];
    /// <summary>
    /// Screen position of the local player's feet, or null when there is no own entity. It is set
    /// on each EncolarVolumenes call.
    /// </summary>
    private Vector2? _piesPropio;

    // Aclarado por oclusión: si un objeto cercano al jugador cruza la visual entre la
    // cámara y él, su silueta se atenúa hasta el 45 %.
    private const float CercaniaOclusion = 8f;

    public RenderPlanoVisual(
        CamaraMundo camara,
        BancoDeStamps stamps,
        BancoDeSuelo suelo,
        float casilla,
        Action<Vector2, float, Color?> dibujarSombra,
        Action<string>? error = null,
        Func<PropVisual, Rect2, Rect2, bool>? alDibujarPrimerProp = null)
    {
        _camara = camara ?? throw new ArgumentNullException(nameof(camara));
        _stamps = stamps ?? throw new ArgumentNullException(nameof(stamps));
        _suelo = suelo ?? throw new ArgumentNullException(nameof(suelo));
        // The negated comparison also rejects NaN, which would pass a plain `casilla <= 0f` test.
        if (!(casilla > 0f)) throw new ArgumentOutOfRangeException(nameof(casilla));
        _casilla = casilla;
        _dibujarSombra = dibujarSombra ?? throw new ArgumentNullException(nameof(dibujarSombra));
        _error = error ?? GD.PushError;
        _alDibujarPrimerProp = alDibujarPrimerProp;
    }

    /// <summary>
    /// Decals go first so the piece shadows drawn after them land on top of the floor art and below
    /// the volumes queued later.
    /// </summary>
    public void DibujarFondo(CanvasItem lienzo, EstadoFotogramaMundo estado, Vector2 viewport)
    {
        DibujarCapa(lienzo, estado, CapaVisual.Decal, viewport);
        DibujarSombrasPiezas(estado, viewport);
    }

    // Sombra de cuerpo por pieza de la capa de objetos que toca el suelo: se dibuja
    // tras el suelo y antes de los volúmenes.
    private void DibujarSombrasPiezas(EstadoFotogramaMundo estado, Vector2 viewport)
    {
        var plano = estado.Plano;
        var origen = new Vector2(estado.Origen.X, estado.Origen.Y);
        for (var i = 0; i < plano.Props.Count; i++)
        {
            var prop = plano.Props[i];
            // Only volume pieces outside the legacy floor bank that touch the ground get a body
            // shadow here; legacy pieces draw their own shadow inside their queued closure.
            if (prop.Capa != CapaVisual.Volumen || prop.Banco == BancoPiezaVisual.SueloLegacy || !PoliticaSombraPieza.TocaElSuelo(prop.AnclaPiesY, prop.Alto)) continue;
            var sombra = SombraDe(prop.Asset);
            if (!sombra.Corta && !sombra.Copa) continue;
            // The feet point is the prop's left tile edge at its Y row, with no anchor offset.
            var pies = new Vector2(origen.X + prop.X * _casilla, PiesDe(prop, origen, _casilla));
            // The culling box is three tiles wide and two tall, starting one tile left of and
            // above the feet. With casilla 32 and feet at (100,200) it is (68,168,96,64).
            var visible = new Rect2(pies.X - _casilla, pies.Y - _casilla, _casilla * 3f, _casilla * 2f);
            if (!_camara.Visible(visible, viewport, 128f)) continue;
            if (sombra.Copa)
            {
                // One tinted shadow is drawn for each vertical offset in CopaDy, shifted sideways
                // by CopaDx tiles.
                foreach (var dy in PoliticaSombraPieza.CopaDy)
                    _dibujarSombra(new Vector2(pies.X + _casilla * PoliticaSombraPieza.CopaDx, pies.Y + _casilla * dy), _casilla * PoliticaSombraPieza.AnchoCopa, new Color(1f, 1f, 1f, PoliticaSombraPieza.OpacidadCopa));
            }
            // The short shadow is lifted 4 px and passes no color, leaving the callback's default.
            if (sombra.Corta) _dibujarSombra(new Vector2(pies.X, pies.Y - 4f), _casilla, null);
        }
    }

    /// <summary>
    /// Memoizes the policy result per asset, so PoliticaSombraPieza.De runs once per asset name.
    /// </summary>
    private SombraPieza SombraDe(string asset) => _sombras.TryGetValue(asset, out var sombra) ? sombra : _sombras[asset] = PoliticaSombraPieza.De(asset);
    /// <summary>
    /// Queues every visible volume stamp and non-tile volume prop into cola, for the caller to sort
    /// by Y and draw. The closures capture lienzo, so they must run on the same canvas during its
    /// draw.
    /// </summary>
    public void EncolarVolumenes(
        CanvasItem lienzo,
        EstadoFotogramaMundo estado,
        Vector2 viewport,
        List<ElementoProfundidad> cola)
    {
        ArgumentNullException.ThrowIfNull(lienzo);
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(cola);
        var plano = estado.Plano;
        var origen = new Vector2(estado.Origen.X, estado.Origen.Y);
        var ahora = estado.AhoraMs;
        // Roof fading advances with the player's tile, or with null when no player exists.
        _tejados.Avanzar(plano.Tejados, estado.Propio is null ? null : VisibilidadTejados.CasillaDe(estado.Propio.X, estado.Propio.Y), ahora);
        // X is the pixel-rounded center of the player's tile. Y comes from the entity painter, so
        // occlusion uses the same feet line that entities are sorted by.
        _piesPropio = estado.Propio is null
            ? (Vector2?)null
            : new Vector2(Mathf.Round(origen.X + (estado.Propio.X + 0.5f) * _casilla), PintorEntidades.PiesDe(origen, new Vector2(estado.Propio.X, estado.Propio.Y)));
        // This must run before the prop loop, because EncolarProp looks up the covering set this
        // builds.
        MarcarObjetosQueTapan(estado, origen);

        for (var i = 0; i < plano.Stamps.Count; i++)
        {
            var stamp = plano.Stamps[i];
            if (stamp.Capa != CapaVisual.Volumen) continue;
            var destino = Destino(stamp, origen);
            if (!PrepararResolucion(_camara, destino, viewport, ResolucionSinInstrumentar)) continue;
            if (_stamps.De(stamp.Asset, stamp.Variante) is not { } recurso)
            {
                RegistrarFaltante(BancoPiezaVisual.Stamp, stamp.Asset, stamp.Variante);
                continue;
            }
            // A stamp sorts by its bottom edge. The closure captures destino and recurso, so it
            // draws what was resolved now.
            cola.Add(new ElementoProfundidad(
                destino.End.Y,
                GrupoProfundidad.StampVolumen,
                i,
                () => lienzo.DrawTextureRectRegion(recurso.Textura, destino, recurso.Region)));
        }

        for (var i = 0; i < plano.Props.Count; i++)
        {
            var prop = plano.Props[i];
            // Props flagged as tiles by the frame state are left out of this pass.
            if (estado.PropEsTile(i) || prop.Capa != CapaVisual.Volumen) continue;
            EncolarProp(lienzo, prop, i, origen, viewport, ahora, cola);
        }
    }

    public void DibujarFrente(CanvasItem lienzo, EstadoFotogramaMundo estado, Vector2 viewport)
    {
        DibujarCapa(lienzo, estado, CapaVisual.Frente, viewport);
    }

    public void DibujarLuces(CanvasItem lienzo, PlanoVisualZona plano, Vector2 origen, Vector2 viewport, ulong ahoraMs)
    {
        ArgumentNullException.ThrowIfNull(lienzo);
        ArgumentNullException.ThrowIfNull(plano);
        foreach (var luz in plano.Luces) DibujarLuz(lienzo, luz, origen, viewport, ahoraMs);
    }

    /// <summary>
    /// Draws one halo from the shared texture for the light's color, scaled to its radius and
    /// tinted by its energy.
    /// </summary>
    public void DibujarLuz(CanvasItem lienzo, LuzVisual luz, Vector2 origen, Vector2 viewport, ulong ahoraMs)
    {
        ArgumentNullException.ThrowIfNull(lienzo);
        ArgumentNullException.ThrowIfNull(luz);
        var (centro, radioPixeles, _, destino, tinte) = GeometriaHaloDe(luz, origen, _casilla, ahoraMs);
        if (!_camara.Visible(destino, viewport, 128f)) return;
        var textura = TexturaHalo(luz.Color);
        // With full energy the untinted overload is used; otherwise only the alpha of the white
        // modulate changes.
        if (tinte.A == 1f) lienzo.DrawTextureRect(textura, destino, false);
        else lienzo.DrawTextureRect(textura, destino, false, Colors.White with { A = tinte.A });
    }

    internal readonly record struct GeometriaHaloVisual(Vector2 Centro, float RadioPixeles, ulong FaseMs, Rect2 Destino, Color Tinte);
    /// <summary>
    /// The radius comes from PoliticaHaloVisual in tiles, given the time and a phase from the
    /// light's position, and is scaled by casilla. With the light at (2,3), origin zero, casilla 32
    /// and a 1.5-tile radius, the center is (64,96) and destino is (16,48,96,96). Energy is clamped
    /// to 0..1 for the tint.
    /// </summary>
    internal static GeometriaHaloVisual GeometriaHaloDe(LuzVisual luz, Vector2 origen, float casilla, ulong ahoraMs)
    {
        ArgumentNullException.ThrowIfNull(luz);
        if (!float.IsFinite(casilla) || casilla <= 0f) throw new ArgumentOutOfRangeException(nameof(casilla));
        var faseMs = PoliticaHaloVisual.FaseMs(luz.X, luz.Y);
        var radio = PoliticaHaloVisual.Radio(luz.Radio, ahoraMs, faseMs) * casilla;
        var centro = origen + new Vector2(luz.X, luz.Y) * casilla;
        var destino = new Rect2(centro - Vector2.One * radio, Vector2.One * radio * 2f);
        var tinte = Colors.White with { A = Math.Clamp(luz.Energia, 0f, 1f) };
        return new GeometriaHaloVisual(centro, radio, faseMs, destino, tinte);
    }

    /// <summary>
    /// The top-left corner is the tile position minus the feet anchor. With X=5, AnclaPiesX=0.5,
    /// Y=7, AnclaPiesY=2, size 1×2 and casilla 32 at origin zero, the result is (144,160,32,64).
    /// </summary>
    internal static Rect2 DestinoDe(MelviVia.Reglas.Mundo.PropVisual prop, Vector2 origen, float casilla)
    {
        ArgumentNullException.ThrowIfNull(prop);
        if (!float.IsFinite(casilla) || casilla <= 0f) throw new ArgumentOutOfRangeException(nameof(casilla));
        return new Rect2(
            origen + new Vector2(prop.X - prop.AnclaPiesX, prop.Y - prop.AnclaPiesY) * casilla,
            new Vector2(prop.Ancho, prop.Alto) * casilla);
    }

    /// <summary>
    /// The depth line is the prop's Y row in pixels, independent of its anchor and height.
    /// </summary>
    internal static float PiesDe(MelviVia.Reglas.Mundo.PropVisual prop, Vector2 origen, float casilla)
    {
        ArgumentNullException.ThrowIfNull(prop);
        if (!float.IsFinite(casilla) || casilla <= 0f) throw new ArgumentOutOfRangeException(nameof(casilla));
        return origen.Y + prop.Y * casilla;
    }

    /// <summary>
    /// Runs alResolver and returns true only when the rectangle passes the camera check with a 128
    /// px margin.
    /// </summary>
    internal static bool PrepararResolucion(CamaraMundo camara, Rect2 destino, Vector2 viewport, Action alResolver)
    {
        ArgumentNullException.ThrowIfNull(camara);
        ArgumentNullException.ThrowIfNull(alResolver);
        if (!camara.Visible(destino, viewport, 128f)) return false;
        alResolver();
        return true;
    }

    /// <summary>
    /// Draws in place with no depth sorting: all matching stamps first, then props in list order.
    /// </summary>
    private void DibujarCapa(CanvasItem lienzo, EstadoFotogramaMundo estado, CapaVisual capa, Vector2 viewport)
    {
        ArgumentNullException.ThrowIfNull(lienzo);
        ArgumentNullException.ThrowIfNull(estado);
        var plano = estado.Plano;
        var origen = new Vector2(estado.Origen.X, estado.Origen.Y);
        var ahora = estado.AhoraMs;
        foreach (var stamp in plano.Stamps)
        {
            if (stamp.Capa != capa) continue;
            var destino = Destino(stamp, origen);
            if (!PrepararResolucion(_camara, destino, viewport, ResolucionSinInstrumentar)) continue;
            if (_stamps.De(stamp.Asset, stamp.Variante) is not { } recurso)
            {
                RegistrarFaltante(BancoPiezaVisual.Stamp, stamp.Asset, stamp.Variante);
                continue;
            }
            lienzo.DrawTextureRectRegion(recurso.Textura, destino, recurso.Region);
        }

        for (var i = 0; i < plano.Props.Count; i++)
        {
            var prop = plano.Props[i];
            if (estado.PropEsTile(i) || prop.Capa != capa) continue;
            DibujarProp(lienzo, prop, origen, viewport, ahora);
        }
    }

    /// <summary>
    /// Culls the prop, applies roof opacity, resolves its texture, works out its depth Y and the
    /// fade from player occlusion, then queues the draw closure.
    /// </summary>
    private void EncolarProp(
        CanvasItem lienzo,
        PropVisual prop,
        int indice,
        Vector2 origen,
        Vector2 viewport,
        ulong ahoraMs,
        List<ElementoProfundidad> cola)
    {
        var destino = DestinoDe(prop, origen, _casilla);
        if (!PrepararResolucion(_camara, destino, viewport, ResolucionSinInstrumentar)) return;
        var opacidad = _tejados.OpacidadDe(prop);
        // A roof that is fully faded hides the prop entirely.
        if (opacidad <= 0f) return;
        if (!ResolverProp(prop, ahoraMs, out var textura, out var region)) return;

        // Depth uses the silhouette for rotated props and the plain feet line otherwise.
        var pies = new Vector2(origen.X + prop.X * _casilla, ProfundidadDe(prop, textura, region, origen));
        // The prop fades when a player exists, the asset may fade, and either the prop was marked
        // earlier or it covers the player against its own depth line. The Count check skips
        // building a key when the set is empty.
        if (_piesPropio is { } propio && SeAclara(prop.Asset) &&
            (_objetosQueTapan.Count > 0 && _objetosQueTapan.Contains(OclusionPropio.ObjetoDe(prop.Asset, prop.X, prop.Y)) ||
             OclusionPropio.Tapa((destino.Position.X, destino.Position.Y, destino.Size.X, destino.Size.Y), pies.Y, (propio.X, propio.Y), _casilla)))
            opacidad = Mathf.Min(opacidad, OclusionPropio.Opacidad);
        // A null tint keeps fully opaque props on the untinted draw call.
        Color? tinte = opacidad < 1f ? new Color(1f, 1f, 1f, opacidad) : null;

        cola.Add(new ElementoProfundidad(
            pies.Y,
            GrupoProfundidad.Prop,
            indice,
            () =>
            {
                // Legacy floor pieces draw their shadow inside the same closure, so the shadow
                // shares the sprite's depth slot.
                if (prop.Banco == BancoPiezaVisual.SueloLegacy) DibujoSombraLegacy.Dibujar(prop.Asset, pies, _casilla, _dibujarSombra);
                DibujarRegionRotada(lienzo, textura, destino, region, prop.RotacionCuartos, tinte);
                NotificarPropDibujado(prop, destino, region);
            }));
    }

    /// <summary>
    /// Collects the props that cover the player. Candidates are at most 8 tiles away sideways, on
    /// the player's row or up to 8 rows below, in the volume layer, unrotated, not tiles, and with
    /// assets allowed to fade. Each is tested against its plain feet line.
    /// </summary>
    private void MarcarObjetosQueTapan(EstadoFotogramaMundo estado, Vector2 origen)
    {
        _objetosQueTapan.Clear();
        if (_piesPropio is not { } propio || estado.Propio is not { } yo) return;
        var plano = estado.Plano;
        for (var i = 0; i < plano.Props.Count; i++)
        {
            var prop = plano.Props[i];
            if (Math.Abs(prop.X - yo.X) > CercaniaOclusion ||
                prop.Y < yo.Y || prop.Y - yo.Y > CercaniaOclusion ||
                prop.Capa != CapaVisual.Volumen || prop.RotacionCuartos != 0 ||
                estado.PropEsTile(i) || !SeAclara(prop.Asset)) continue;
            var destino = DestinoDe(prop, origen, _casilla);
            var pies = PiesDe(prop, origen, _casilla);
            if (OclusionPropio.Tapa((destino.Position.X, destino.Position.Y, destino.Size.X, destino.Size.Y), pies, (propio.X, propio.Y), _casilla))
                _objetosQueTapan.Add(OclusionPropio.ObjetoDe(prop.Asset, prop.X, prop.Y));
        }
    }

    /// <summary>
    /// Reports whether any prop or stamp in front of an entity hides one of its two sample points,
    /// a shadow point and a crown point, on an opaque pixel. Props are checked within 8 tiles on
    /// each axis, and stamps within a one-tile margin of their bounds, with one extra row below.
    /// The first hit returns true.
    /// </summary>
    internal bool TapaA(EstadoFotogramaMundo estado, Vector2 pies, Vector2 casilla, bool esPropio)
    {
        ArgumentNullException.ThrowIfNull(estado);
        var plano = estado.Plano;
        var origen = new Vector2(estado.Origen.X, estado.Origen.Y);
        var puntos = SiluetaTapada.Puntos((pies.X, pies.Y), _casilla);
        var sombraPunto = new Vector2(puntos[0].Item1, puntos[0].Item2);
        var copaPunto = new Vector2(puntos[1].Item1, puntos[1].Item2);
        for (var i = 0; i < plano.Props.Count; i++)
        {
            var prop = plano.Props[i];
            if (prop.Capa is not (CapaVisual.Volumen or CapaVisual.Frente) ||
                Math.Abs(prop.X - casilla.X) > 8f || Math.Abs(prop.Y - casilla.Y) > 8f) continue;
            var destino = DestinoDe(prop, origen, _casilla);
            if (!destino.HasPoint(sombraPunto) && !destino.HasPoint(copaPunto)) continue;
            // Front-layer items pass null as depth to VaDelante. Volume props use their feet line
            // and stamps their bottom edge.
            if (!SiluetaTapada.VaDelante(prop.Capa == CapaVisual.Frente ? null : PiesDe(prop, origen, _casilla), pies.Y) ||
                estado.PropEsTile(i) || !SiluetaTapada.Cuenta(esPropio, SeAclara(prop.Asset)) || !ResolverProp(prop, estado.AhoraMs, out var textura, out var region)) continue;
            if (OpacoEn(textura, region, destino, prop.RotacionCuartos, sombraPunto) || OpacoEn(textura, region, destino, prop.RotacionCuartos, copaPunto)) return true;
        }
        foreach (var stamp in plano.Stamps)
        {
            if (stamp.Capa is not (CapaVisual.Volumen or CapaVisual.Frente) || casilla.X < stamp.X - 1 || casilla.X > stamp.X + stamp.Ancho ||
                casilla.Y < stamp.Y - 1 || casilla.Y > stamp.Y + stamp.Alto + 1) continue;
            var destino = Destino(stamp, origen);
            if (!destino.HasPoint(sombraPunto) && !destino.HasPoint(copaPunto)) continue;
            if (!SiluetaTapada.VaDelante(stamp.Capa == CapaVisual.Frente ? null : destino.End.Y, pies.Y) || !SiluetaTapada.Cuenta(esPropio, SeAclara(stamp.Asset)) ||
                _stamps.De(stamp.Asset, stamp.Variante) is not { } recurso) continue;
            if (OpacoEn(recurso.Textura, recurso.Region, destino, 0, sombraPunto) || OpacoEn(recurso.Textura, recurso.Region, destino, 0, copaPunto)) return true;
        }
        return false;
    }

    /// <summary>
    /// A point outside destino is never opaque. A rotated piece counts as opaque anywhere inside
    /// it, with no sampling. If the image cannot be read or decompressed, the method returns true
    /// and caches nothing.
    /// </summary>
    private bool OpacoEn(Godot.Texture2D textura, Rect2 region, Rect2 destino, int rotacionCuartos, Vector2 punto)
    {
        if (!destino.HasPoint(punto)) return false;
        if (rotacionCuartos != 0) return true;
        var ancho = Math.Max(1, (int)region.Size.X);
        var alto = Math.Max(1, (int)region.Size.Y);
        var clave = (textura.GetInstanceId(), region);
        if (!_alfas.TryGetValue(clave, out var celdas))
        {
            using var imagen = textura.GetImage();
            if (imagen is null || (imagen.IsCompressed() && imagen.Decompress() != Error.Ok)) return true;
            celdas = new byte[ancho * alto];
            for (var y = 0; y < alto; y++)
                for (var x = 0; x < ancho; x++) celdas[y * ancho + x] = (byte)imagen.GetPixel((int)region.Position.X + x, (int)region.Position.Y + y).A8;
            _alfas[clave] = celdas;
        }
        // The point maps proportionally into the region and is clamped to it. With destino 64 px
        // wide, a region 32 px wide and the point 40 px in, dx = (int)(40/64·32) = 20.
        var dx = Math.Clamp((int)((punto.X - destino.Position.X) / destino.Size.X * ancho), 0, ancho - 1);
        var dy = Math.Clamp((int)((punto.Y - destino.Position.Y) / destino.Size.Y * alto), 0, alto - 1);
        // A pixel counts as opaque when its 8-bit alpha is at least 128.
        return celdas[dy * ancho + dx] >= 128;
    }

    // Decisión memoizada por asset (pura, sin E/S): local al propio render.
    private bool SeAclara(string asset) => _seAclara.TryGetValue(asset, out var v) ? v : _seAclara[asset] = OclusionPropio.SeAclara(asset);

    /// <summary>
    /// For rotated props, the depth comes from the bounding box of the pixels whose alpha is above
    /// the threshold, normalized to the region and rotated by GeometriaPiezaVisualResolver. It
    /// throws if a compressed image cannot be decompressed.
    /// </summary>
    private float ProfundidadDe(PropVisual prop, Texture2D textura, Rect2 region, Vector2 origen)
    {
        if (prop.RotacionCuartos == 0) return PiesDe(prop, origen, _casilla);
        var clave = (textura.GetInstanceId(), region);
        if (!_siluetas.TryGetValue(clave, out var silueta))
        {
            using var imagen = textura.GetImage();
            if (imagen.IsCompressed() && imagen.Decompress() != Godot.Error.Ok)
                throw new InvalidDataException("No se puede medir la silueta de " + prop.Asset + ".");
            var minimoX = region.Size.X;
            var minimoY = region.Size.Y;
            var maximoX = 0f;
            var maximoY = 0f;
            for (var y = 0; y < (int)region.Size.Y; y++)
                for (var x = 0; x < (int)region.Size.X; x++)
                    if (imagen.GetPixel((int)region.Position.X + x, (int)region.Position.Y + y).A > 0.0627451f)
                    {
                        minimoX = Math.Min(minimoX, x);
                        minimoY = Math.Min(minimoY, y);
                        maximoX = Math.Max(maximoX, x + 1);
                        maximoY = Math.Max(maximoY, y + 1);
                    }
            // A region with no opaque pixel falls back to the full unit box. In a 32×32 region
            // whose opaque pixels span x 4..27 and y 2..31, the box is (0.125,0.0625,0.75,0.9375).
            silueta = maximoX == 0f ? new Rect2(0f, 0f, 1f, 1f) : new Rect2(minimoX / region.Size.X, minimoY / region.Size.Y, (maximoX - minimoX) / region.Size.X, (maximoY - minimoY) / region.Size.Y);
            _siluetas.Add(clave, silueta);
        }
        return origen.Y + _casilla * GeometriaPiezaVisualResolver.ProfundidadOrientada(prop.Y, prop.AnclaPiesY, prop.Alto, silueta.Position.X, silueta.Position.Y, silueta.End.X, silueta.End.Y, prop.RotacionCuartos);
    }

    /// <summary>
    /// This immediate path applies no roof opacity and no occlusion fading.
    /// </summary>
    private void DibujarProp(CanvasItem lienzo, PropVisual prop, Vector2 origen, Vector2 viewport, ulong ahoraMs)
    {
        var destino = DestinoDe(prop, origen, _casilla);
        if (!PrepararResolucion(_camara, destino, viewport, ResolucionSinInstrumentar)) return;
        if (!ResolverProp(prop, ahoraMs, out var textura, out var region)) return;
        if (prop.Banco == BancoPiezaVisual.SueloLegacy)
        {
            var pies = new Vector2(origen.X + prop.X * _casilla, PiesDe(prop, origen, _casilla));
            DibujoSombraLegacy.Dibujar(prop.Asset, pies, _casilla, _dibujarSombra);
        }
        DibujarRegionRotada(lienzo, textura, destino, region, prop.RotacionCuartos);
        NotificarPropDibujado(prop, destino, region);
    }

    /// <summary>
    /// Odd quarter turns swap width and height before rotating about the destination center, so the
    /// rotated sprite fills the same rectangle. The finally block resets the transform so later
    /// draws on the canvas are not rotated.
    /// </summary>
    internal static void DibujarRegionRotada(CanvasItem lienzo, Texture2D textura, Rect2 destino, Rect2 region, int rotacionCuartos, Color? tinte = null)
    {
        if (rotacionCuartos == 0)
        {
            if (tinte is null) lienzo.DrawTextureRectRegion(textura, destino, region);
            else lienzo.DrawTextureRectRegion(textura, destino, region, tinte.Value);
            return;
        }
        var tamanio = rotacionCuartos % 2 == 0 ? destino.Size : new Vector2(destino.Size.Y, destino.Size.X);
        var local = new Rect2(-tamanio / 2f, tamanio);
        lienzo.DrawSetTransform(destino.GetCenter(), rotacionCuartos * Mathf.Pi / 2f);
        try
        {
            if (tinte is null) lienzo.DrawTextureRectRegion(textura, local, region);
            else lienzo.DrawTextureRectRegion(textura, local, region, tinte.Value);
        }
        finally
        {
            lienzo.DrawSetTransform(Vector2.Zero, 0f);
        }
    }

    /// <summary>
    /// Stamp-bank props come from the stamp bank. All others come from a legacy floor sheet, whose
    /// variant must be inside 0..Variantes-1 and whose crop depends on the time. On failure the
    /// texture is null! and the method returns false.
    /// </summary>
    private bool ResolverProp(PropVisual prop, ulong ahoraMs, out Godot.Texture2D textura, out Rect2 region)
    {
        if (prop.Banco == BancoPiezaVisual.Stamp)
        {
            if (_stamps.De(prop.Asset, prop.Variante) is { } recurso)
            {
                textura = recurso.Textura;
                region = recurso.Region;
                return true;
            }
        }
        else if (_suelo.DePiezaLegacy(prop.Asset) is { } hoja && prop.Variante >= 0 && prop.Variante < hoja.Variantes)
        {
            textura = hoja.Textura;
            region = BancoDeSuelo.Recorte(hoja, prop.Variante, ahoraMs);
            return true;
        }
        RegistrarFaltante(prop.Banco, prop.Asset, prop.Variante);
        textura = null!;
        region = default;
        return false;
    }

    private void RegistrarFaltante(BancoPiezaVisual banco, string asset, int variante)
    {
        // Only the first miss for each bank, asset and variant reaches the error sink.
        if (!_faltantes.EsPrimeraVez(banco, asset, variante)) return;
        _error($"Recurso visual ausente: banco={BancoToken(banco)} " +
            $"asset={asset} variante={variante}.");
    }

    /// <summary>
    /// Any bank value besides the two known ones throws.
    /// </summary>
    private static string BancoToken(BancoPiezaVisual banco) => banco switch
    {
        BancoPiezaVisual.Stamp => "stamp",
        BancoPiezaVisual.SueloLegacy => "suelo_legacy",
        _ => throw new ArgumentOutOfRangeException(nameof(banco)),
    };

    private void NotificarPropDibujado(PropVisual prop, Rect2 destino, Rect2 region)
    {
        if (_alDibujarPrimerProp is null) return;
        // A true return unsubscribes the callback, so later props skip the call.
        if (_alDibujarPrimerProp(prop, destino, region)) _alDibujarPrimerProp = null;
    }

    /// <summary>
    /// Stamps are placed by their top-left tile with no feet anchor, so their depth is
    /// destino.End.Y.
    /// </summary>
    private Rect2 Destino(StampVisual stamp, Vector2 origen)
    {
        return new Rect2(origen + new Vector2(stamp.X, stamp.Y) * _casilla, new Vector2(stamp.Ancho, stamp.Alto) * _casilla);
    }

    // Halo procedural: degradado radial con caída cuadrática al 55 % de opacidad,
    // recortado a un círculo. Texturas cacheadas por color para no regenerar
    // en cada fotograma.
    internal static Color ColorPixelHalo(LuzVisual luz, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(luz);
        if (x is < 0 or >= 128) throw new ArgumentOutOfRangeException(nameof(x));
        if (y is < 0 or >= 128) throw new ArgumentOutOfRangeException(nameof(y));
        // Distance is measured from the pixel center and divided by the 64 px radius. Pixel
        // (64,64) lies about 0.011 out and gets an opacity of about 0.538. Distances of 1 or more,
        // such as the corners, are fully transparent.
        var distancia = new Vector2(x - 64f + 0.5f, y - 64f + 0.5f).Length() / 64f;
        var opacidad = distancia >= 1f ? 0f : (1f - distancia) * (1f - distancia) * 0.55f;
        // One exact color string, compared without case, maps to a fixed color. Every other string
        // is parsed by Color.FromHtml.
        var color = string.Equals(luz.Color, "#ffb861", StringComparison.OrdinalIgnoreCase)
            ? new Color(1f, 0.72f, 0.38f, 1f)
            : Color.FromHtml(luz.Color);
        color.A = opacidad;
        return color;
    }

    /// <summary>
    /// The cache is keyed by the color string alone. Halos are built with unit radius and full
    /// energy, and the size and energy are applied at draw time. The key comparison is ordinal, so
    /// strings differing only in case get separate textures.
    /// </summary>
    private ImageTexture TexturaHalo(string color) => _halos.TryGetValue(color, out var existente)
        ? existente
        : _halos[color] = CrearHalo(new LuzVisual(0f, 0f, 1f, color, 1f));

    /// <summary>
    /// Fills a 128×128 RGBA8 image pixel by pixel, matching the bounds that ColorPixelHalo
    /// enforces.
    /// </summary>
    private static ImageTexture CrearHalo(LuzVisual luz)
    {
        var imagen = Image.CreateEmpty(128, 128, false, Image.Format.Rgba8);
        for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
                imagen.SetPixel(x, y, ColorPixelHalo(luz, x, y));
        return ImageTexture.CreateFromImage(imagen);
    }
}
