/*
 * Keeps the client's picture of every other actor it can see, together with the short-lived combat
 * visuals tied to them: deaths, telegraphs, combat states, floating damage numbers and
 * channelings. Entries are keyed by actor id, or by actor id plus state type for combat states,
 * and are exposed through read-only views over the same live collections. Each mutator takes the
 * caller's current local time in milliseconds. Timed entries turn the server deadline into a local
 * one through RelojServidorEstimado, and RefrescarPlazos redoes that conversion later. Caducar
 * drops entries whose local deadline has passed, and OlvidarEntidad, Morir and Olvidar remove an
 * actor's visuals or everything.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Render;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Red;

public sealed class EstadoMundoVisibleCliente
{
    public EstadoMundoVisibleCliente()
    {
        // The public properties wrap the private collections without copying them, so readers see
        // every later change and can't modify anything.
        Otras = new ReadOnlyDictionary<long, EntidadVista>(_otras);
        MuertesVisibles = new ReadOnlyDictionary<long, MuerteVisualActor>(_muertesVisibles);
        Telegrafias = new ReadOnlyDictionary<long, TelegrafiaVista>(_telegrafias);
        Estados = new ReadOnlyDictionary<(long Objetivo, TipoEstadoCombate Tipo), EstadoCombateVista>(_estados);
        Danos = _danos.AsReadOnly();
        Canalizaciones = new ReadOnlyDictionary<long, CanalizacionVista>(_canalizaciones);
    }

    public IReadOnlyDictionary<long, EntidadVista> Otras { get; }
    public IReadOnlyDictionary<long, MuerteVisualActor> MuertesVisibles { get; }
    public IReadOnlyDictionary<long, TelegrafiaVista> Telegrafias { get; }
    public IReadOnlyDictionary<(long Objetivo, TipoEstadoCombate Tipo), EstadoCombateVista> Estados { get; }
    public IReadOnlyList<DanoFlotante> Danos { get; }
    /// <summary>
    /// Set only when the hit's target is the local id and that id is not in `_otras`.
    /// </summary>
    public ulong UltimoDanoPropioMs { get; private set; }
    public Posicion DanoPropioDesde { get; private set; }
    public IReadOnlyDictionary<long, CanalizacionVista> Canalizaciones { get; }

    internal readonly Dictionary<long, EntidadVista> _otras = new();
    private readonly Dictionary<long, MuerteVisualActor> _muertesVisibles = new();
    private readonly Dictionary<long, TelegrafiaVista> _telegrafias = new();
    /// <summary>
    /// A telegraph outlives its impact by MsFogonazo, so an impact at 10000 expires in Caducar at
    /// 10260.
    /// </summary>
    private static readonly Func<TelegrafiaVista, ulong> VencimientoTelegrafia =
        static telegrafia => telegrafia.ImpactaEnMs + MsFogonazo;
    private readonly Dictionary<(long Objetivo, TipoEstadoCombate Tipo), EstadoCombateVista> _estados = new();
    private static readonly Func<EstadoCombateVista, ulong> VencimientoEstado =
        static estado => estado.ExpiraEnMs;
    private readonly List<DanoFlotante> _danos = new();
    private static readonly Func<DanoFlotante, ulong> VencimientoDano =
        static dano => dano.DesapareceEnMs;
    internal readonly Dictionary<long, CanalizacionVista> _canalizaciones = new();
    private static readonly Func<CanalizacionVista, ulong> VencimientoCanalizacion =
        static canalizacion => canalizacion.TerminaEnMs;
    /// <summary>
    /// Scratch key lists handed to CaducadorColecciones on every sweep, so each call reuses them
    /// instead of allocating new ones.
    /// </summary>
    private readonly List<long> _clavesLongCaducadas = new(8);
    private readonly List<(long Objetivo, TipoEstadoCombate Tipo)> _clavesEstadoCaducadas = new(8);

    public const ulong MsFogonazo = 260;

    /// <summary>
    /// Uses Dictionary.Add, so an id already present throws, whereas Aparecer overwrites.
    /// </summary>
    internal void AgregarFixture(EntidadVista entidad) => _otras.Add(entidad.Id, entidad);

    internal void RetirarMuerte(long id) => _muertesVisibles.Remove(id);

    internal EntidadVista Aparecer(EntidadRecibida entidad, ulong ahoraMs)
    {
        EntidadVista vista = AVista(entidad, ahoraMs);
        // Clearing the death first stops an actor that reappears from being drawn both alive and
        // dying.
        _muertesVisibles.Remove(vista.Id);
        _otras[vista.Id] = vista;
        return vista;
    }

    internal static EntidadVista AVista(EntidadRecibida entidad, ulong ahoraMs)
    {
        var v = new EntidadVista { Id = entidad.Id, Nombre = entidad.Nombre };
        v.MoverA(entidad.Posicion, ahoraMs);
        v.Orientacion = entidad.Orientacion;
        v.Vida = entidad.Vida;
        v.VidaMaxima = entidad.VidaMaxima;
        v.EsCriatura = entidad.EsCriatura;
        v.Forma = entidad.Forma;
        // A null appearance falls back to AparienciaPersonaje.DeSerie.
        v.Apariencia = entidad.Apariencia ?? AparienciaPersonaje.DeSerie;
        return v;
    }

    internal EntidadVista? Mover(long id, Posicion destino, Direccion orientacion, ulong ahoraMs)
    {
        // Un id fuera de `_otras` no se anima.
        if (!_otras.TryGetValue(id, out EntidadVista? v)) return null;

        // Read before Especial.Mover so that a preparation the call ends can be spotted
        // afterwards, and its stale telegraph dropped.
        bool eraEspecial = v.PreparacionDesdeMs != 0;
        // The drawn position is taken before anything moves, because a special restarts from it
        // rather than from the old tile.
        Vector2 visorPrevio = v.MovimientoVisual.En(ahoraMs);
        bool especialPrevisto = v.Especial.Mover(v.Forma, v.Posicion, destino, ahoraMs);
        if (eraEspecial && v.PreparacionDesdeMs == 0)
            _telegrafias.Remove(id);
        MelviVia.Reglas.Mundo.Direccion dir =
            (MelviVia.Reglas.Mundo.Direccion)(((int)orientacion + 4) % 8);
        // Only AcechadorJunco counts. The check `ahoraMs >= ImpactoPrevistoMs` comes before the
        // subtraction so the ulong difference can't wrap. With an impact at 10000 and now at
        // 10800, the gap of 800 is under 1500, so a single Desplazar step in the shifted direction
        // counts as the post-hit advance.
        bool avanzoPorGolpe = v.Forma == FormaCriatura.AcechadorJunco && v.ImpactoPrevistoMs > 0
            && ahoraMs >= v.ImpactoPrevistoMs
            && ahoraMs - v.ImpactoPrevistoMs < 1500
            && destino == v.Posicion.Desplazar(dir);
        v.MoverA(destino, ahoraMs);
        // Un especial conserva el visor que estaba en pantalla y cruza hasta la casilla nueva de forma continua.
        if (especialPrevisto)
        {
            v.MovimientoVisual.Fijar(visorPrevio.X, visorPrevio.Y);
            v.MovimientoVisual.Iniciar(destino.X, destino.Y, ahoraMs, PresentacionEspecial.MsAvance);
            // Assumes Especial.Aviso has a value whenever Mover reported a special. ImpactaEnMs is
            // now, so Caducar removes this entry MsFogonazo ms later.
            _telegrafias[id] = new TelegrafiaVista
            {
                Aviso = v.Especial.Aviso!.Value,
                ImpactaEnMs = ahoraMs,
                RespetaVision = true,
                Efecto = EfectosTelegrafia.De(v.Forma)
            };
        }

        // Marcador local y efímero del avance tras el golpe.
        if (avanzoPorGolpe)
        {
            v.EsquivaDesdeMs = ahoraMs;
            // The 500 ms visual move to the new tile replaces the one MoverA set up.
            v.MovimientoVisual.Iniciar(destino.X, destino.Y, ahoraMs, 500);
        }
        // During a special the actor keeps its facing; the server orientation is applied only on
        // ordinary moves.
        if (!especialPrevisto)
        {
            v.Orientacion = orientacion;
        }
        return v;
    }

    internal void OlvidarEntidad(long id)
    {
        _otras.Remove(id);
        _muertesVisibles.Remove(id);
        _telegrafias.Remove(id);
        // The matching keys are copied with ToList first because removing from a dictionary while
        // enumerating its Keys throws.
        foreach ((long Objetivo, TipoEstadoCombate Tipo) clave in _estados.Keys.Where(k => k.Objetivo == id).ToList())
        {
            _estados.Remove(clave);
        }
        _canalizaciones.Remove(id);
    }

    /// <summary>
    /// Returns null and still forgets the id when the actor isn't in `_otras`.
    /// </summary>
    internal MuerteVisualActor? Morir(long id, ulong ahoraMs)
    {
        MuerteVisualActor? muerte = null;
        if (_otras.TryGetValue(id, out EntidadVista? actor))
        {
            // The death is drawn where the actor last appeared. If a special advance is under way,
            // the tile position is used instead of the mid-flight visual one.
            Vector2 visorVigente = actor.MovimientoVisual.En(ahoraMs);
            if (actor.Especial.AvanceDesde > 0)
                visorVigente = new Vector2(actor.Posicion.X, actor.Posicion.Y);
            actor.Especial.Interrumpir();
            muerte = new MuerteVisualActor(
                id,
                visorVigente.X,
                visorVigente.Y,
                actor.Orientacion,
                actor.Forma,
                actor.EsCriatura,
                ahoraMs);
        }
        // OlvidarEntidad also clears `_muertesVisibles`, so the new death has to be stored after
        // it, not before.
        OlvidarEntidad(id);
        if (muerte is not null)
            _muertesVisibles[id] = muerte;
        return muerte;
    }

    /// <summary>
    /// Returns the target's tile, which places the damage number. An unknown target falls back to
    /// the local position.
    /// </summary>
    internal Posicion Golpear(TramaDanoAplicado golpe, long miId, Posicion miPosicion, ulong ahoraMs)
    {
        // El origen del fogonazo es la casilla del objetivo del golpe.
        Posicion origen = golpe.ObjetivoId == miId
            ? miPosicion
            : (_otras.TryGetValue(golpe.ObjetivoId, out EntidadVista? obj)
                ? obj.Posicion
                : miPosicion);

        // Only forms and hit types for which SecuenciaAnimacion.DebeAnimarGolpe agrees get a
        // swing; ResolverPresentacionGolpe then picks the swing time and facing, and the swing is
        // aimed at the target tile.
        if (_otras.TryGetValue(golpe.AtacanteId, out EntidadVista? atacante)
            && SecuenciaAnimacion.DebeAnimarGolpe(atacante.Forma, golpe.TipoGolpe))
        {
            (ulong GolpeMs, Direccion Orientacion) presentacion = SecuenciaAnimacion.ResolverPresentacionGolpe(
                atacante.Forma,
                atacante.Posicion,
                origen,
                atacante.Orientacion,
                atacante.UltimoGolpeMs,
                ahoraMs,
                atacante.PreparacionDesdeMs,
                atacante.ImpactoPrevistoMs);
            atacante.UltimoGolpeMs = presentacion.GolpeMs;
            atacante.Orientacion = presentacion.Orientacion;
            atacante.GolpeHacia = origen;
        }

        // The source tile used for the hit direction falls back to the target tile when the
        // attacker is unknown.
        Posicion atacanteSitio = golpe.AtacanteId == miId
            ? miPosicion
            : (_otras.TryGetValue(golpe.AtacanteId, out EntidadVista? atk)
                ? atk.Posicion
                : origen);

        if (_otras.TryGetValue(golpe.ObjetivoId, out EntidadVista? objetivo))
        {
            objetivo.UltimoDanoRecibidoMs = ahoraMs;
            objetivo.DanoDesde = atacanteSitio;
        }
        else if (golpe.ObjetivoId == miId)
        {
            // El daño propio no anima al personaje local como actor remoto: basta indicar el
            // sentido del impacto.
            UltimoDanoPropioMs = ahoraMs;
            DanoPropioDesde = atacanteSitio;
        }

        // El número nace sobre la casilla de la figura que lo sufre.
        _danos.Add(new DanoFlotante
        {
            Donde = origen,
            Cantidad = golpe.Cantidad,
            Afinidad = golpe.Afinidad,
            DesapareceEnMs = ahoraMs + 900,
            ObjetivoId = golpe.ObjetivoId,
            DesdeMs = ahoraMs,
            AlPropio = golpe.ObjetivoId == miId
        });
        return origen;
    }

    /// <summary>
    /// Returns false and drops any telegraph from the same caster when the local impact time has
    /// already passed.
    /// </summary>
    internal bool AnunciarTelegrafia(
        TramaTelegrafiaAnunciada aviso,
        sbyte piso,
        ulong ahoraMs,
        RelojServidorEstimado reloj)
    {
        Posicion origen = new(aviso.X, aviso.Y, piso);
        ulong impactaEnMs = reloj.VencimientoLocal(aviso.Plazo.VenceMs, ahoraMs);
        if (impactaEnMs <= ahoraMs)
        {
            // Un aviso tardío ya vencido no se pinta.
            _telegrafias.Remove(aviso.LanzadorId);
            return false;
        }
        // The start is the impact minus the telegraph length, clamped at zero instead of wrapping:
        // impact 5000 with 1200 ms gives 3800, while 6000 ms gives 0.
        ulong desdeMs = impactaEnMs >= (ulong)aviso.Milisegundos
            ? impactaEnMs - (ulong)aviso.Milisegundos
            : 0UL;
        // Only a known caster whose form has an animated preparation gets its special started; the
        // caster's dodge marker is cleared and it turns to the telegraph's direction.
        if (_otras.TryGetValue(aviso.LanzadorId, out EntidadVista? emisor)
            && SecuenciaAnimacion.TienePreparacionAnimada(emisor.Forma))
        {
            // El anuncio se refleja como uno iniciado en `desdeMs`.
            emisor.Especial.Anunciar(
                new Telegrafia(
                    aviso.Forma,
                    aviso.Color,
                    origen,
                    aviso.Milisegundos,
                    aviso.Direccion,
                    aviso.Tamano),
                desdeMs);
            emisor.EsquivaDesdeMs = 0;
            emisor.Orientacion = aviso.Direccion;
        }
        // One telegraph per caster, so a new warning replaces the previous one. With no known
        // caster the effect is Normal, and OndaHielo and RespetaVision are false.
        _telegrafias[aviso.LanzadorId] = new TelegrafiaVista
        {
            Aviso = new Telegrafia(
                aviso.Forma,
                aviso.Color,
                origen,
                aviso.Milisegundos,
                aviso.Direccion,
                aviso.Tamano),
            ImpactaEnMs = impactaEnMs,
            VenceServidorMs = aviso.Plazo.VenceMs,
            OndaHielo = emisor is not null && emisor.Forma == FormaCriatura.GuardianEscarcha,
            Efecto = emisor is null ? EfectoTelegrafia.Normal : EfectosTelegrafia.De(emisor.Forma),
            RespetaVision = emisor is not null
                && SecuenciaAnimacion.TieneEspecialAnimado(emisor.Forma)
        };
        return true;
    }

    internal void AplicarEstadoCombate(TramaEstadoCombate estado, ulong ahoraMs, RelojServidorEstimado reloj)
    {
        // One entry per target and state type, so a fresh frame replaces the older one of the same
        // type.
        var clave = (estado.ObjetivoId, estado.TipoEstado);
        ulong expiraEnMs = reloj.VencimientoLocal(estado.Plazo.VenceMs, ahoraMs);
        // A non-positive duration or an already-passed local expiry is handled as removal of that
        // state.
        if (estado.DuracionMs <= 0 || expiraEnMs <= ahoraMs)
        {
            _estados.Remove(clave);
            return;
        }

        _estados[clave] = new EstadoCombateVista
        {
            ObjetivoId = estado.ObjetivoId,
            Tipo = estado.TipoEstado,
            Intensidad = estado.Intensidad,
            Acumulaciones = estado.Acumulaciones,
            ExpiraEnMs = expiraEnMs,
            VenceServidorMs = estado.Plazo.VenceMs
        };

        // La parálisis corta el especial del actor remoto. Se limpia el anuncio local para que
        // su último frame no reaparezca.
        if (_otras.TryGetValue(estado.ObjetivoId, out EntidadVista? criatura)
            && SecuenciaAnimacion.TieneEspecialAnimado(criatura.Forma)
            && (estado.TipoEstado == TipoEstadoCombate.Aturdimiento || estado.TipoEstado == TipoEstadoCombate.Silencio && SecuenciaAnimacion.TieneAvanceEspecial(criatura.Forma)))
        {
            criatura.Especial.Interrumpir();
            criatura.UltimoGolpeMs = 0;
            criatura.MovimientoVisual.Fijar(criatura.Posicion.X, criatura.Posicion.Y);
            _telegrafias.Remove(estado.ObjetivoId);
        }
    }
    internal void ActualizarVida(long id, int vida, int vidaMaxima)
    {
        if (!_otras.TryGetValue(id, out EntidadVista? ser))
            return;
        ser.Vida = vida;
        ser.VidaMaxima = vidaMaxima;
    }

    /// <summary>
    /// Any channeling by this id is dropped even when the actor is unknown.
    /// </summary>
    internal void CambiarFase(long id, string nombre)
    {
        if (_otras.TryGetValue(id, out EntidadVista? jefe))
        {
            jefe.Nombre = nombre;
        }
        _canalizaciones.Remove(id);
    }

    internal bool Canalizar(
        long id,
        string aviso,
        int milisegundos,
        Reglas.Protocolo.PlazoServidor plazo,
        ulong ahoraMs,
        RelojServidorEstimado reloj)
    {
        ulong terminaEnMs = reloj.VencimientoLocal(plazo.VenceMs, ahoraMs);
        if (terminaEnMs <= ahoraMs)
        {
            _canalizaciones.Remove(id);
            return false;
        }

        _canalizaciones[id] = new CanalizacionVista
        {
            Aviso = aviso,
            EmpiezaEnMs = terminaEnMs >= (ulong)milisegundos ? terminaEnMs - (ulong)milisegundos : 0,
            TerminaEnMs = terminaEnMs,
            VenceServidorMs = plazo.VenceMs,
            DuracionServidorMs = milisegundos
        };
        return true;
    }

    /// <summary>
    /// Returns whether a channeling for that id existed.
    /// </summary>
    internal bool RomperCanalizacion(long id)
    {
        return _canalizaciones.Remove(id);
    }

    internal void RefrescarPlazos(ulong ahora, RelojServidorEstimado reloj)
    {
        // Solo se recalculan vistas con plazo autoritativo: una entrada sin él conserva su vigencia local inicial.
        foreach ((long id, TelegrafiaVista telegrafia) in _telegrafias.ToArray())
        {
            if (telegrafia.VenceServidorMs is not { } vence)
                continue;
            ulong impacto = reloj.VencimientoLocal(vence, ahora);
            // A known caster still in preparation, with a warning but no advance yet, is re-timed
            // to the new impact and start, or interrupted once the impact is due.
            if (_otras.TryGetValue(id, out EntidadVista? emisorRemoto)
                && emisorRemoto.Especial.Aviso.HasValue
                && emisorRemoto.Especial.AvanceDesde == 0)
            {
                if (impacto <= ahora)
                    emisorRemoto.Especial.Interrumpir();
                else
                {
                    emisorRemoto.Especial.Impacto = impacto;
                    emisorRemoto.Especial.Desde = impacto >= (ulong)telegrafia.Aviso.Milisegundos
                        ? impacto - (ulong)telegrafia.Aviso.Milisegundos
                        : 0;
                }
            }
            if (impacto <= ahora)
            {
                _telegrafias.Remove(id);
            }
            else
            {
                // Replaced with a new entry that keeps every field except the recomputed impact
                // time.
                _telegrafias[id] = new TelegrafiaVista
                {
                    Aviso = telegrafia.Aviso,
                    ImpactaEnMs = impacto,
                    VenceServidorMs = vence,
                    OndaHielo = telegrafia.OndaHielo,
                    Efecto = telegrafia.Efecto,
                    RespetaVision = telegrafia.RespetaVision
                };
            }
        }
        foreach (((long objetivo, var tipo), EstadoCombateVista estado) in _estados.ToArray())
        {
            if (estado.VenceServidorMs is not { } vence)
                continue;

            ulong expira = reloj.VencimientoLocal(vence, ahora);
            if (expira <= ahora)
            {
                _estados.Remove((objetivo, tipo));
                continue;
            }

            _estados[(objetivo, tipo)] = new EstadoCombateVista
            {
                ObjetivoId = estado.ObjetivoId,
                Tipo = estado.Tipo,
                Intensidad = estado.Intensidad,
                Acumulaciones = estado.Acumulaciones,
                ExpiraEnMs = expira,
                VenceServidorMs = vence
            };
        }

        foreach ((long jefe, CanalizacionVista canalizacion) in _canalizaciones.ToArray())
        {
            if (canalizacion.VenceServidorMs is not { } vence)
                continue;

            ulong termina = reloj.VencimientoLocal(vence, ahora);
            if (termina <= ahora)
            {
                _canalizaciones.Remove(jefe);
                continue;
            }

            // The stored server duration lets the start be recomputed with the same zero clamp as
            // in Canalizar.
            _canalizaciones[jefe] = new CanalizacionVista
            {
                Aviso = canalizacion.Aviso,
                TerminaEnMs = termina,
                EmpiezaEnMs = termina >= (ulong)canalizacion.DuracionServidorMs
                    ? termina - (ulong)canalizacion.DuracionServidorMs
                    : 0,
                VenceServidorMs = vence,
                DuracionServidorMs = canalizacion.DuracionServidorMs
            };
        }
    }

    internal void Caducar(ulong ahoraMs)
    {
        // The same long scratch list serves telegraphs and channelings, one call after the other.
        CaducadorColecciones.RetirarDiccionario(
            _telegrafias,
            _clavesLongCaducadas,
            ahoraMs,
            VencimientoTelegrafia);
        CaducadorColecciones.RetirarDiccionario(
            _estados,
            _clavesEstadoCaducadas,
            ahoraMs,
            VencimientoEstado);
        CaducadorColecciones.RetirarLista(_danos, ahoraMs, VencimientoDano);
        CaducadorColecciones.RetirarDiccionario(
            _canalizaciones,
            _clavesLongCaducadas,
            ahoraMs,
            VencimientoCanalizacion);
    }

    /// <summary>
    /// Unlike OlvidarEntidad, this empties every collection at once, damage numbers included.
    /// </summary>
    internal void Olvidar()
    {
        _otras.Clear();
        _muertesVisibles.Clear();
        _telegrafias.Clear();
        _estados.Clear();
        _canalizaciones.Clear();
        // El fogonazo que aún vuela pertenece a la zona de antes (casilla absoluta):
        // pintarlo tras cambiar de zona lo situaría donde ya no hay nada.
        _danos.Clear();
    }
}
