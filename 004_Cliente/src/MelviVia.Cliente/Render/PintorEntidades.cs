/*
 * Draws the world's moving layer onto the Godot Control held by a PincelCliente: attack warnings
 * (telegraphs), creature bodies, health bars, floating damage numbers with hit sparks, and channel
 * bars. Every grid position becomes a pixel position as origin plus cell times the 96-pixel cell
 * size. Bodies are drawn by first resolving a sprite sheet with HojaDe, then asking CuerpoDe for
 * texture, destination rectangle, source region and hit-flash strength. DibujarEntidad and
 * DibujarSiluetaTapada both use that result, and both reset the canvas transform before drawing.
 * Entities with no sheet fall back to polygon silhouettes.
 */
using System;
using System.Linq;
using Godot;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;
using MelviVia.Cliente.Arte;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Keeps no per-frame state of its own: every method works from the timestamps and frame data it is
/// given, so the same input draws the same picture.
/// </summary>
internal sealed class PintorEntidades
{
    /// <summary>
    /// Side of one grid cell in pixels; for example, cell (2,3) with origin (10,0) has its top-left
    /// corner at (202,288).
    /// </summary>
    private const int Casilla = 96;
    private readonly PincelCliente _pincel;
    private readonly BancoDeSprites _sprites;
    /// <summary>
    /// Optional callback that receives the entity id and destination rectangle after each sprite
    /// body drawn by DibujarEntidad; silhouettes and occluded bodies do not trigger it.
    /// </summary>
    private readonly Action<long, Rect2>? _alPintarSprite;

    public PintorEntidades(PincelCliente pincel, BancoDeSprites sprites, Action<long, Rect2>? alPintarSprite)
    {
        _pincel = pincel;
        _sprites = sprites;
        _alPintarSprite = alPintarSprite;
    }

    /// <summary>
    /// Every draw call targets the brush's control, so these methods only have an effect while that
    /// control is processing its draw notification.
    /// </summary>
    private Control _lienzo => _pincel.Lienzo;

    /// Fondo con el que la entidad se ordena junto al terreno y a otras entidades: sus pies.
    internal static float PiesDe(Vector2 origen, Vector2 pos)
        => ((origen + pos * Casilla).Round() + new Vector2(0f, Casilla)).Y;

    /// <summary>
    /// For each telegraph, before impact it fills every affected cell left to right by progress,
    /// outlines it, and marks the shape at its origin; after impact it plays a fading effect whose
    /// look depends on the telegraph's effect.
    /// </summary>
    internal void DibujarTelegrafias(EstadoFotogramaMundo estado, Vector2 origen)
    {
        var ahora = estado.AhoraMs;
        foreach (var t in estado.Telegrafias)
        {
            var aviso = t.Aviso;
            // Progress is used as a width fraction: 0.5 fills 47.5 of the 95 pixels of a cell.
            var progreso = t.Progreso(ahora, aviso.Milisegundos);

            var tinte = aviso.Color switch
            {
                IntencionColor.Peligro => new Color(1f, 0.35f, 0.25f),
                IntencionColor.Beneficio => new Color(0.4f, 1f, 0.55f),
                _ => new Color(0.85f, 0.85f, 0.4f)
            };
            // An effect colour overrides the intent colour; the Normal effect keeps the intent
            // tint.
            tinte = t.Efecto switch
            {
                EfectoTelegrafia.Fuego => new Color(1f, 0.48f, 0.3f),
                EfectoTelegrafia.Esporas => new Color(0.48f, 0.85f, 0.3f),
                EfectoTelegrafia.Vendaval => new Color(0.76f, 0.89f, 0.92f),
                EfectoTelegrafia.Polvo => new Color(0.91f, 0.61f, 0.31f),
                _ => tinte
            };

            var resuelta = t.Resuelta(ahora);
            // Intensity is 1 at the moment of impact and falls linearly over 260 ms, so 130 ms
            // later it is 0.5; unresolved telegraphs use 0.
            var intensidad = resuelta ? 1f - (ahora - t.ImpactaEnMs) / 260f : 0f;
            foreach (var pos in t.Afectadas(estado.Rejilla))
            {
                // Cells are drawn one pixel short of the cell size, leaving a visible gap between
                // neighbouring cells.
                var rect = new Rect2(origen + new Vector2(pos.X, pos.Y) * Casilla, new Vector2(Casilla - 1, Casilla - 1));
                if (resuelta)
                {
                    // Effects other than Normal draw a faint wash plus particles whose spread
                    // grows as intensity falls.
                    if (t.Efecto != EfectoTelegrafia.Normal)
                    {
                        var centroImpacto = rect.GetCenter();
                        _lienzo.DrawRect(rect, tinte with { A = 0.16f * intensidad });
                        if (t.Efecto == EfectoTelegrafia.Polvo)
                        {
                            var avance = VectorDe(aviso.Direccion);
                            // The lateral vector is perpendicular to the warning's direction;
                            // three lanes sit at -0.18, 0 and +0.18 cells across it.
                            var lateral = new Vector2(-avance.Y, avance.X);
                            for (var carril = -1; carril <= 1; carril++)
                            {
                                var inicio = centroImpacto + lateral * carril * Casilla * 0.18f;
                                // The leading end of each dust streak moves from 0.15 to 0.40
                                // cells ahead as intensity drops from 1 to 0.
                                _lienzo.DrawLine(inicio - avance * Casilla * 0.25f,
                                    inicio + avance * Casilla * (0.15f + (1f - intensidad) * 0.25f),
                                    tinte with { A = intensidad }, 2f);
                            }
                        }
                        else
                        {
                            // Fire puffs have a radius of 0.08 cells (about 7.7 px); every other
                            // non-dust effect uses 0.055.
                            var radio = t.Efecto == EfectoTelegrafia.Fuego ? 0.08f : 0.055f;
                            for (var ruido = 0; ruido < 4; ruido++)
                            {
                                // Adding the cell coordinates to the angle rotates the four puffs
                                // differently per cell, so neighbouring cells do not repeat the
                                // same pattern; the puffs drift outward from 0.12 to 0.35 cells.
                                var angulo = ruido * Mathf.Tau / 4f + pos.X + pos.Y;
                                var puntoRuido = centroImpacto + Vector2.FromAngle(angulo)
                                    * Casilla * (0.12f + (1f - intensidad) * 0.23f);
                                _lienzo.DrawCircle(puntoRuido, Casilla * radio,
                                    tinte with { A = intensidad * 0.8f });
                            }
                        }
                    }
                    else if (t.OndaHielo)
                    {
                        // The ice wave uses its own blue wash and pushes its three spikes forward
                        // by up to half a cell as the wave fades.
                        _lienzo.DrawRect(rect, new Color(0.3f, 0.8f, 1f, 0.5f * intensidad));
                        var centroCara = rect.GetCenter();
                        var avanceOnda = VectorDe(aviso.Direccion);
                        var lateralOnda = new Vector2(-avanceOnda.Y, avanceOnda.X);
                        var desplazamiento = (1f - intensidad) * Casilla * 0.5f;
                        for (var carril = -1; carril <= 1; carril++)
                        {
                            var creceEn = centroCara + lateralOnda * carril * Casilla * 0.22f + avanceOnda * desplazamiento;
                            // Each triangle has a base 0.24 cells wide and a tip reaching 0.25
                            // cells forward and 0.3 cells up, since Godot's Down is +Y and is
                            // subtracted here.
                            _lienzo.DrawColoredPolygon(new[]
                            {
                                creceEn - lateralOnda * Casilla * 0.12f,
                                creceEn + avanceOnda * Casilla * 0.25f - Vector2.Down * Casilla * 0.3f,
                                creceEn + lateralOnda * Casilla * 0.12f
                            }, new Color(0.65f, 0.94f, 1f, intensidad));
                        }
                    }
                    else
                    {
                        // A plain impact is a pale flash fill plus a tinted outline, both fading
                        // with intensity.
                        _lienzo.DrawRect(rect, new Color(1f, 0.9f, 0.6f, 0.75f * intensidad));
                        _lienzo.DrawRect(rect, tinte with { A = intensidad }, false, 2f);
                    }
                }
                else
                {
                    // The warning fill shares the cell's top-left corner and grows only in width.
                    var aviso_rect = new Rect2(origen + new Vector2(pos.X, pos.Y) * Casilla,
                        new Vector2((Casilla - 1) * progreso, Casilla - 1));
                    _lienzo.DrawRect(aviso_rect, tinte with { A = 0.45f });
                    _lienzo.DrawRect(rect, tinte with { A = 0.9f }, false, 2f);
                }
            }
            // The shape marker is shown only while the warning is still pending.
            if (!resuelta)
            {
                DibujarMarcaDeForma(origen, aviso, tinte);
            }
        }
    }

    /// <summary>
    /// The marker is centred on the warning's origin cell with a radius of 0.45 cells (43.2 px).
    /// </summary>
    private void DibujarMarcaDeForma(Vector2 origen, Telegrafia aviso, Color color)
    {
        var origenPx = origen + new Vector2(aviso.Origen.X, aviso.Origen.Y) * Casilla + Vector2.One * (Casilla / 2f);
        var radio = Casilla * 0.45f;
        switch (aviso.Forma)
        {
            case FormaTelegrafia.Circulo:
                _lienzo.DrawArc(origenPx, radio, 0f, Mathf.Tau, 24, color, 3f);
                break;
            case FormaTelegrafia.Anillo:
                _lienzo.DrawArc(origenPx, radio, 0f, Mathf.Tau, 24, color, 3f);
                _lienzo.DrawArc(origenPx, radio * 0.45f, 0f, Mathf.Tau, 16, color, 2f);
                break;
            // Lines and cones share one arrow, two radii long (86.4 px), with two head strokes
            // angled back from its tip.
            case FormaTelegrafia.Linea:
            case FormaTelegrafia.Cono:
                var adelante = VectorDe(aviso.Direccion);
                _lienzo.DrawLine(origenPx, origenPx + adelante * radio * 2f, color, 3f);
                var lateral = new Vector2(-adelante.Y, adelante.X);
                var cabeza = origenPx + adelante * radio * 2f;
                _lienzo.DrawLine(cabeza, cabeza - adelante * radio * 0.6f + lateral * radio * 0.5f, color, 3f);
                _lienzo.DrawLine(cabeza, cabeza - adelante * radio * 0.6f - lateral * radio * 0.5f, color, 3f);
                break;
            // Any other shape gets an outlined square one radius wide, centred on the origin cell.
            default:
                _lienzo.DrawRect(new Rect2(origenPx - Vector2.One * radio * 0.5f, Vector2.One * radio), color, false, 3f);
                break;
        }
    }

    /// <summary>
    /// Each piece from Formas.De holds flat x,y pairs in unit space; they are rotated to the facing
    /// angle, scaled by the radius and moved to the centre. Shadowed pieces are darkened by 40%,
    /// and each outline is closed by repeating its first point.
    /// </summary>
    private void DibujarSilueta(Vector2 centro, FormaCriatura forma, Vector2 mirando, float radio, Color color)
    {
        var giro = Mathf.Atan2(mirando.Y, mirando.X);
        foreach (var pieza in Formas.De(forma))
        {
            // Integer division pairs the values, so a trailing odd value is ignored.
            var puntos = new Vector2[pieza.Puntos.Length / 2];
            for (var i = 0; i < puntos.Length; i++)
            {
                puntos[i] = centro + new Vector2(pieza.Puntos[i * 2], pieza.Puntos[i * 2 + 1]).Rotated(giro) * radio;
            }
            _lienzo.DrawColoredPolygon(puntos, pieza.Sombra ? color.Darkened(0.4f) : color);
            _lienzo.DrawPolyline([.. puntos, puntos[0]], color.Darkened(0.65f), 2f);
        }
    }

    /// <summary>
    /// Draws one entity in this order: target ring, ground shadow, body (sprite or silhouette),
    /// then a health bar for others who are hurt but alive.
    /// </summary>
    internal void DibujarEntidad(long id, Vector2 origen, Vector2 pos, Direccion orientacion, Color color,
        float fraccionVida, bool esObjetivo, ulong ahoraMs, bool esPropio, FormaCriatura forma = FormaCriatura.Personaje,
        bool moviendose = false, ulong ultimoAtaqueMs = 0, string? variante = null, ulong muerteDesdeMs = 0,
        ulong preparacionDesdeMs = 0, ulong impactoPrevistoMs = 0, ulong esquivaDesdeMs = 0,
        ulong avanceDesdeMs = 0, ulong ultimoDanoRecibidoMs = 0, float progresoPaso = -1f, int paso = 0,
        AparienciaPersonaje? apariencia = null, string? nombre = null)
    {
        // Rounding puts the cell corner on whole pixels before the body and shadow are placed from
        // it.
        var esquina = (origen + pos * Casilla).Round();
        var centro = esquina + Vector2.One * (Casilla / 2f);

        // Resetting the transform keeps any transform left by earlier drawing from shifting the
        // entity.
        _lienzo.DrawSetTransform(Vector2.Zero, 0f, null);
        if (esObjetivo)
        {
            _lienzo.DrawArc(centro, Casilla * 0.52f, 0f, Mathf.Tau, 20, new Color(1, 1, 1, 0.9f), 2f);
        }

        var mirando = VectorDe(orientacion);
        var radio = Casilla * 0.38f;
        var hoja = HojaDe(forma, variante, nombre);
        // Scale from sheet pixels to screen pixels; a sheet with 48 pixels per cell draws at 2×.
        var escalaPx = hoja == null ? 1f : Casilla / (float)hoja.PorCasilla;
        // Only living entities get a shadow. Its width is the sheet's SombraAncho when positive,
        // otherwise 70% of the sheet width, or 70% of a cell when there is no sheet.
        if (fraccionVida > 0f)
        {
            // La sombra ancla a las patas del modelo: a mitad de casilla, los pies del glifo se ven flotar.
            var ancho = hoja != null && hoja.SombraAncho > 0 ? hoja.SombraAncho * escalaPx
                : hoja != null ? hoja.Ancho * escalaPx * 0.7f : Casilla * 0.7f;
            // The shadow's base line sits 3 px above the bottom of the cell and is shifted by the
            // sheet's offsets.
            var (sx, sy) = AnclajeSprite.Sombra(centro.X, esquina.Y + Casilla - 3f,
                hoja?.DesplazamientoX ?? 0f, hoja?.DesplazamientoY ?? 0f, hoja?.SombraDesplazamientoY, escalaPx);
            _pincel.SombraElipse(new Vector2(sx, sy), ancho);
        }

        if (hoja != null)
        {
            var (textura, destino, recorte, destello) = CuerpoDe(
                hoja, id, esquina, centro, orientacion, fraccionVida, ahoraMs,
                forma, moviendose, ultimoAtaqueMs, muerteDesdeMs,
                preparacionDesdeMs, impactoPrevistoMs, esquivaDesdeMs, avanceDesdeMs, ultimoDanoRecibidoMs, progresoPaso, paso, apariencia);
            _lienzo.DrawTextureRectRegion(textura, destino, recorte);
            // The flash repeats the body with a modulate above 1 (strength 0.5 gives 5) and alpha
            // equal to the strength, brightening it toward white; the last argument clips the
            // texture region.
            if (destello > 0f)
            {
                var fuerza = 1f + 8f * destello;
                _lienzo.DrawTextureRectRegion(textura, destino, recorte,
                    new Color(fuerza, fuerza, fuerza, destello), false, true);
            }
            _alPintarSprite?.Invoke(id, destino);
        }
        else
        {
            // Without a sheet, the polygon silhouette plus a lightened line shows which way the
            // entity faces.
            DibujarSilueta(centro, forma, mirando, radio, color);
            _lienzo.DrawLine(centro, centro + mirando * Casilla * 0.45f, color.Lightened(0.4f), 3f);
        }

        // No bar is drawn for the player's own entity, for dead entities, or for those at 99.9%
        // health or more.
        if (esPropio || fraccionVida <= 0f || fraccionVida >= 0.999f)
        {
            return;
        }

        // The bar is 92 px wide, inset 2 px and placed 8 px above the cell; its fill turns red at
        // 35% health or less.
        const int anchoBarra = Casilla - 4;
        var barra = new Rect2(esquina + new Vector2(2f, -8f), new Vector2(anchoBarra, 5f));
        _lienzo.DrawRect(barra.Grow(1f), new Color(0.04f, 0.03f, 0.02f, 0.85f));
        _lienzo.DrawRect(barra, new Color(0, 0, 0, 0.6f));
        _lienzo.DrawRect(new Rect2(barra.Position, new Vector2(anchoBarra * Math.Clamp(fraccionVida, 0f, 1f), 5f)),
            fraccionVida > 0.35f ? new Color(0.4f, 0.9f, 0.4f) : new Color(0.95f, 0.4f, 0.3f));
    }

    /// El actor visible a través de una pared: sólo su silueta, tenue.
    internal void DibujarSiluetaTapada(ActorFotograma actor, Vector2 origen, ulong ahoraMs)
    {
        // No variant is passed here, so the armour sheet and variant-named sheets are never used;
        // an actor without a sheet is not drawn at all.
        var hoja = HojaDe(actor.Forma, null, actor.Nombre);
        if (hoja == null) return;
        var esquina = (origen + new Vector2(actor.X, actor.Y) * Casilla).Round();
        var centro = esquina + Vector2.One * (Casilla / 2f);
        var (textura, destino, recorte, destello) = CuerpoDe(
            hoja, actor.Id, esquina, centro, actor.Orientacion, actor.FraccionVida, ahoraMs,
            actor.Forma, actor.Moviendose, actor.UltimoAtaqueMs, actor.MuerteDesdeMs,
            actor.PreparacionDesdeMs, actor.ImpactoPrevistoMs, actor.EsquivaDesdeMs, actor.AvanceDesdeMs,
            actor.UltimoDanoRecibidoMs, actor.ProgresoPaso, actor.Paso, actor.Apariencia);

        _lienzo.DrawSetTransform(Vector2.Zero, 0f, null);
        // The occluded body is drawn at 55% alpha, and its flash is scaled down to match.
        _lienzo.DrawTextureRectRegion(textura, destino, recorte, Colors.White with { A = 0.55f });
        if (destello > 0f)
        {
            var fuerza = 1f + 8f * destello;
            _lienzo.DrawTextureRectRegion(textura, destino, recorte,
                new Color(fuerza, fuerza, fuerza, destello * 0.55f), false, true);
        }
    }

    /// <summary>
    /// The order of the arms matters: the armour check comes first, and characters without it fall
    /// through to later arms. NPCs try the catalogue's names in order and take the first sheet
    /// found, or null. Orco and Lobo use fixed slots. Any other form first tries "&lt;lowercase
    /// form&gt;_&lt;variant&gt;" and then its default sheet.
    /// </summary>
    private HojaSprites? HojaDe(FormaCriatura forma, string? variante, string? nombre) => forma switch
    {
        var p when FormasPersonaje.EsPersonaje(p) && variante == "armadura" => _sprites.DeSlot("personaje_armadura"),
        var f when FormasNpc.EsNpc(f) =>
            NpcsEmpaquetados.Catalogo.HojasPara(f, nombre)
                .Select(_sprites.DePorNombre)
                .FirstOrDefault(hoja => hoja is not null),
        FormaCriatura.Orco => _sprites.DeSlot("orco"),
        FormaCriatura.Lobo => _sprites.DeSlot("lobo"),
        _ => (variante != null ? _sprites.DePorNombre($"{forma.ToString().ToLowerInvariant()}_{variante}") : null)
             ?? _sprites.De(forma)
    };

    /// <summary>
    /// Picks the animation in layers: a base state from life, movement, attack and step data, then
    /// overrides for the Junco action and for animated specials, an idle phase offset, and finally
    /// the hurt override. A state missing from the sheet yields a default entry.
    /// </summary>
    private CuerpoPintado CuerpoDe(
        HojaSprites hoja, long id, Vector2 esquina, Vector2 centro,
        Direccion orientacion, float fraccionVida, ulong ahoraMs, FormaCriatura forma, bool moviendose,
        ulong ultimoAtaqueMs, ulong muerteDesdeMs, ulong preparacionDesdeMs, ulong impactoPrevistoMs,
        ulong esquivaDesdeMs, ulong avanceDesdeMs, ulong ultimoDanoRecibidoMs, float progresoPaso, int paso,
        AparienciaPersonaje? apariencia)
    {
        var escalaPx = Casilla / (float)hoja.PorCasilla;
        var desplazamiento = new Vector2(hoja.DesplazamientoX, hoja.DesplazamientoY) * escalaPx;
        hoja.Estados.TryGetValue(EstadoAnimacion.Atacando, out var lanceAtaque);
        hoja.Estados.TryGetValue(EstadoAnimacion.Andando, out var lanceCaminando);
        var (estado, desdeMs) = SecuenciaAnimacion.Resolver(
            fraccionVida <= 0f, moviendose, ahoraMs, ultimoAtaqueMs, muerteDesdeMs,
            lanceAtaque.Item2, lanceAtaque.Item3, progresoPaso, paso,
            lanceCaminando.Item2, lanceCaminando.Item3, hoja.PasosPorCasilla);
        if (forma == FormaCriatura.AcechadorJunco)
        {
            // El Junco encadena bote, ataque e impacto con la duración de cada lance de su hoja.
            hoja.Estados.TryGetValue(EstadoAnimacion.Preparando, out var lanceBote);
            hoja.Estados.TryGetValue(EstadoAnimacion.Esquivando, out var lanceImpacto);
            (estado, desdeMs) = SecuenciaAnimacion.AplicarAccionJunco((estado, desdeMs), ahoraMs,
                preparacionDesdeMs, impactoPrevistoMs, esquivaDesdeMs,
                SecuenciaAnimacion.Duracion(lanceBote.Item2, lanceBote.Item3),
                SecuenciaAnimacion.Duracion(lanceAtaque.Item2, lanceAtaque.Item3),
                SecuenciaAnimacion.Duracion(lanceImpacto.Item2, lanceImpacto.Item3));
        }
        if (SecuenciaAnimacion.TieneEspecialAnimado(forma))
        {
            // El especial reproduce su preparación y su golpe según el aviso en curso.
            hoja.Estados.TryGetValue(EstadoAnimacion.Preparando, out var lanceEspecial);
            hoja.Estados.TryGetValue(EstadoAnimacion.Especial, out var lanceGolpe);
            (estado, desdeMs) = SecuenciaAnimacion.AplicarEspecial((estado, desdeMs), ahoraMs,
                preparacionDesdeMs, impactoPrevistoMs,
                SecuenciaAnimacion.Duracion(lanceEspecial.Item2, lanceEspecial.Item3),
                SecuenciaAnimacion.Duracion(lanceGolpe.Item2, lanceGolpe.Item3));
        }
        if (estado == EstadoAnimacion.Quieto)
        {
            // Cada entidad se desfasa según su id para que no reposen todas al mismo compás.
            desdeMs += (ulong)(Math.Abs(id) % 97 * 37L);
        }
        hoja.Estados.TryGetValue(EstadoAnimacion.Herido, out var lanceHerido);
        (estado, desdeMs) = SecuenciaAnimacion.AplicarHerido((estado, desdeMs), ahoraMs,
            ultimoDanoRecibidoMs, lanceHerido.Item2, lanceHerido.Item3);

        // The destination size is the sheet size × pixel scale × the sheet's visual scale. It is
        // centred horizontally on the cell, its bottom sits on the cell's bottom, and the sheet
        // offset is then added.
        var factorVisual = hoja.EscalaVisual;
        var anchoDest = hoja.Ancho * escalaPx * factorVisual;
        var altoDest = hoja.Alto * escalaPx * factorVisual;
        var destino = new Rect2(
            new Vector2(centro.X - anchoDest / 2f,
                esquina.Y + Casilla - altoDest) + desplazamiento, // Los pies del modelo quedan en el fondo de la casilla.
            new Vector2(anchoDest, altoDest));

        // El avance del especial eleva el cuerpo, medido en casillas.
        var elevacion = PresentacionEspecial.ElevacionAvance(forma, ahoraMs, avanceDesdeMs);
        // Subtracting Down lifts the body; an elevation of 0.5 raises it by 48 px.
        destino = new Rect2(destino.Position - Vector2.Down * Casilla * elevacion, destino.Size);

        var recorte = BancoDeSprites.Recorte(hoja, estado, orientacion, desdeMs);
        // A character appearance swaps in the texture built for it from the same sheet; otherwise
        // the sheet's own texture is used.
        return new CuerpoPintado(apariencia == null ? hoja.Textura : _sprites.TexturaPara(hoja, apariencia), destino, recorte,
            PoliticaDestelloGolpe.Intensidad(ahoraMs, ultimoDanoRecibidoMs));
    }

    /// <summary>
    /// Bundles what a body draw needs: texture, screen rectangle, source region and flash strength.
    /// </summary>
    private readonly record struct CuerpoPintado(
        Texture2D Textura,
        Rect2 Destino,
        Rect2 Recorte,
        float Destello
    );

    /// <summary>
    /// Each number rises one full cell over its last 900 ms: with 450 ms left, vida is 0.5 and the
    /// rise is 48 px. Its alpha stays full until vida falls below 0.4, then fades as vida / 0.4.
    /// </summary>
    internal void DibujarDanos(EstadoFotogramaMundo estado, Vector2 origen)
    {
        var tipografia = ThemeDB.FallbackFont;
        var ahora = estado.AhoraMs;
        foreach (var d in estado.Danos)
        {
            // Once the disappear time has passed, vida is 0 and the number sits at its highest
            // point, fully transparent.
            var vida = d.DesapareceEnMs > ahora ? (d.DesapareceEnMs - ahora) / 900f : 0f;
            var subida = (1f - vida) * Casilla;
            var x = origen.X + (d.Donde.X + 0.5f) * Casilla;
            var y = origen.Y + d.Donde.Y * Casilla - 8f - subida;
            var (longitudChispa, decaimiento) = PoliticaDestelloGolpe.Chispa(ahora, d.DesdeMs);
            if (longitudChispa > 0f)
            {
                var centroChispa = new Vector2(x, origen.Y + (d.Donde.Y + 0.4f) * Casilla);
                // Resistant hits spark bluish, weak-point hits golden, and neutral hits
                // near-white; all fade with the decay value.
                var tintaChispa = d.Afinidad switch
                {
                    Afinidad.Resistente or Afinidad.MuyResistente => new Color(0.7f, 0.8f, 1f, decaimiento),
                    Afinidad.Debil or Afinidad.MuyDebil => new Color(1f, 0.85f, 0.4f, decaimiento),
                    _ => new Color(1f, 1f, 0.9f, decaimiento)
                };

                // Six rays, 60° apart and turned by 0.3 rad, run from 2 px out to the current
                // spark length.
                for (var rayo = 0; rayo < 6; rayo++)
                {
                    var angulo = rayo * Mathf.Tau / 6f + 0.3f;
                    var direccion = new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo));
                    _lienzo.DrawLine(centroChispa + direccion * 2f, centroChispa + direccion * longitudChispa,
                        tintaChispa, 2f);
                }
                _lienzo.DrawCircle(centroChispa, 3f, tintaChispa);
            }

            // The suffix marks affinity: "!!" or "!" for weak, "·" or "··" for resistant, and
            // nothing when neutral.
            var marcaAfinidad = d.Afinidad switch
            {
                Afinidad.MuyDebil => "!!",
                Afinidad.Debil => "!",
                Afinidad.Resistente => "·",
                Afinidad.MuyResistente => "··",
                _ => ""
            };
            var texto = $"{d.Cantidad}{marcaAfinidad}";
            var s = Math.Clamp(vida / 0.4f, 0f, 1f);
            // The text is centred on the cell by half its measured width at size 20.
            var pos = new Vector2(x - tipografia.GetStringSize(texto,
                    HorizontalAlignment.Left, -1f, 20).X / 2f, y);
            _lienzo.DrawStringOutline(tipografia, pos, texto, HorizontalAlignment.Left, -1, 20,
                4, new Color(0.08f, 0.05f, 0.04f, 0.85f * s));
            // Damage to the player's own entity is red; all other damage is pale yellow.
            _lienzo.DrawString(tipografia, pos, texto, HorizontalAlignment.Left, -1, 20,
                d.AlPropio ? new Color(1f, 0.38f, 0.32f, s) : new Color(1f, 0.93f, 0.62f, s));
        }
    }

    /// <summary>
    /// Diagonals are normalised to unit length; the last arm covers northwest and any other value.
    /// </summary>
    private static Vector2 VectorDe(Direccion d) => d switch
    {
        Direccion.Norte => Vector2.Up,
        Direccion.Sur => Vector2.Down,
        Direccion.Este => Vector2.Right,
        Direccion.Oeste => Vector2.Left,
        Direccion.Noreste => new Vector2(1, -1).Normalized(),
        Direccion.Sureste => new Vector2(1, 1).Normalized(),
        Direccion.Suroeste => new Vector2(-1, 1).Normalized(),
        _ => new Vector2(-1, -1).Normalized()
    };

    /// <summary>Barras de las canalizaciones en curso, encima del actor al que pertenecen, con su aviso.</summary>
    internal void DibujarCanalizaciones(EstadoFotogramaMundo estado, Vector2 origen)
    {
        // Returning early skips fetching the font when there is nothing to draw.
        if (estado.Canalizaciones.Count == 0)
        {
            return;
        }
        var tipografia = ThemeDB.FallbackFont;
        var ahora = estado.AhoraMs;
        foreach (var c in estado.Canalizaciones)
        {
            // Channels whose target is not in this frame are skipped.
            var actor = estado.ActorDe(c.ObjetivoId);
            if (actor == null)
            {
                continue;
            }
            var centro = origen + new Vector2(actor.X, actor.Y) * Casilla;
            // Despite its name, centro is the actor's top-left cell corner. The bar is three cells
            // wide starting one cell to the left, so it is centred over the actor, 18 px above it.
            var barra = new Rect2(centro + new Vector2(-Casilla, -18f), new Vector2(Casilla * 3f, 7f));
            _lienzo.DrawRect(barra, new Color(0.1f, 0.1f, 0.12f, 0.85f));
            var dentro = barra;
            // The fill width scales with the channel's progress at the current time.
            dentro.Size = new Vector2(barra.Size.X * c.Progreso(ahora), barra.Size.Y);
            _lienzo.DrawRect(dentro, new Color(0.95f, 0.55f, 0.2f));
            _lienzo.DrawRect(barra, new Color(0.98f, 0.85f, 0.55f), false, 1f);
            // The label sits 4 px above the bar, left-aligned with it.
            _lienzo.DrawString(tipografia, centro + new Vector2(-Casilla, -22f), c.Aviso,
                HorizontalAlignment.Left, -1, 12, new Color(0.98f, 0.85f, 0.55f));
        }
    }
}
