namespace MelviVia.Cliente.Audio;

using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;

/// <summary>
/// Decisiones del sonido: qué tema y qué ambiente suenan, qué evento corresponde a cada
/// suceso y el volumen, la variación de tono y el intervalo mínimo de cada efecto. Fuera
/// del mundo o sin jugador devuelven silencio.
/// </summary>
public static class PoliticaSonidos
{
    /// <summary>A cuántas casillas debe estar un jefe para que suene su tema.</summary>
    public const int DistanciaJefeALaVista = 8;

    /// <summary>Nivel de los temas musicales, en decibelios.</summary>
    public const float VolumenMusicaDb = -11f;

    /// <summary>Nivel del ambiente, en decibelios, por debajo del de la música.</summary>
    public const float VolumenAmbienteDb = -14f;

    /// <summary>Nombre del recurso de un <see cref="SonidoJuego"/>, sin extensión.</summary>
    public static string Recurso(SonidoJuego sonido)
    {
        // Any value without a branch throws, so a new SonidoJuego needs its resource name here.
        return sonido switch
        {
            SonidoJuego.GolpeDado => "golpe_dado",
            SonidoJuego.GolpeRecibido => "golpe_recibido",
            SonidoJuego.MuerteCriatura => "muerte_criatura",
            SonidoJuego.MuertePropia => "muerte_propia",
            SonidoJuego.Botin => "botin",
            SonidoJuego.NivelSubido => "nivel_subido",
            SonidoJuego.AccionRechazada => "accion_rechazada",
            SonidoJuego.AvisoTelegrafia => "aviso_telegrafia",
            SonidoJuego.FaseJefe => "fase_jefe",
            SonidoJuego.Paso => "paso",
            SonidoJuego.Clic => "clic",
            _ => throw new ArgumentOutOfRangeException(nameof(sonido), sonido, null),
        };
    }

    /// <summary>Nombre del recurso de un <see cref="AmbienteJuego"/>, sin extensión.</summary>
    public static string Recurso(AmbienteJuego ambiente)
    {
        // Ninguno has no resource and throws, so callers must check for it first.
        return ambiente switch
        {
            AmbienteJuego.Exterior => "ambiente_exterior",
            AmbienteJuego.Subterraneo => "ambiente_subterraneo",
            _ => throw new ArgumentOutOfRangeException(nameof(ambiente), ambiente, "sin ambiente no hay recurso"),
        };
    }

    /// <summary>Nombre del recurso de un <see cref="MusicaJuego"/>, sin extensión.</summary>
    public static string Recurso(MusicaJuego musica)
    {
        return musica switch
        {
            MusicaJuego.Ciudad => "musica_ciudad",
            MusicaJuego.Campo => "musica_campo",
            MusicaJuego.Mazmorra => "musica_mazmorra",
            MusicaJuego.Jefe => "musica_jefe",
            _ => throw new ArgumentOutOfRangeException(nameof(musica), musica, "sin tema no hay recurso"),
        };
    }

    /// <summary>
    /// Qué tema debe sonar: ninguno fuera del mundo; el del jefe si uno está a la vista;
    /// el de su zona en un mapa con tema propio; y si no, el del campo o el de la mazmorra
    /// según el piso.
    /// </summary>
    public static MusicaJuego MusicaDe(
        bool enMundo,
        string? zonaId,
        sbyte piso,
        bool jefeALaVista,
        IReadOnlyDictionary<string, MusicaJuego> temasPorZona)
    {
        if (!enMundo)
        {
            return MusicaJuego.Ninguna;
        }

        // The boss theme overrides any zone theme.
        if (jefeALaVista)
        {
            return MusicaJuego.Jefe;
        }

        // A null zone skips the lookup and falls through to the floor rule.
        if (zonaId is not null && temasPorZona.TryGetValue(zonaId, out MusicaJuego tema))
        {
            return tema;
        }

        // Floor 0 and above count as surface, and negative floors as dungeon.
        return piso >= 0 ? MusicaJuego.Campo : MusicaJuego.Mazmorra;
    }

    /// <summary>Indica si el código de forma observado pertenece a un jefe.</summary>
    public static bool EsFormaDeJefe(byte forma) => forma >= (byte)FormaCriatura.Jefe;

    /// <summary>
    /// Silencio entre dos vueltas de un tema, en milisegundos. El tema del jefe suena
    /// sin pausa.
    /// </summary>
    public static (int MinimoMs, int MaximoMs) PausaEntreVueltasMs(MusicaJuego musica)
    {
        // The boss theme loops with no gap; every other theme waits between 25 and 70 seconds.
        return musica == MusicaJuego.Jefe ? (0, 0) : (25_000, 70_000);
    }

    /// <summary>
    /// Qué sonido corresponde a un daño: golpe recibido si el objetivo es el jugador,
    /// golpe dado si el atacante es él; cualquier otro daño no suena.
    /// </summary>
    public static SonidoJuego? DeDano(long atacanteId, long objetivoId, long miId)
    {
        // An id of 0 means there is no player, so nothing sounds.
        if (miId == 0)
        {
            return null;
        }

        // The target check runs first, so damage dealt to oneself sounds as received.
        if (objetivoId == miId)
        {
            return SonidoJuego.GolpeRecibido;
        }

        return atacanteId == miId ? SonidoJuego.GolpeDado : null;
    }

    /// <summary>
    /// Qué muerte merece sonido: la propia, o la de una criatura que estaba visible.
    /// </summary>
    public static SonidoJuego? DeMuerte(long muertoId, long miId, bool eraCriaturaVisible)
    {
        // The miId guard stops a death with id 0 from counting as one's own when there is no
        // player.
        if (miId != 0 && muertoId == miId)
        {
            return SonidoJuego.MuertePropia;
        }

        return eraCriaturaVisible ? SonidoJuego.MuerteCriatura : null;
    }

    /// <summary>Qué ambiente corresponde al lugar en el que está el jugador.</summary>
    public static AmbienteJuego AmbienteDe(bool enMundo, sbyte piso)
    {
        if (!enMundo)
        {
            return AmbienteJuego.Ninguno;
        }

        // This follows the same floor rule as the music.
        return piso >= 0 ? AmbienteJuego.Exterior : AmbienteJuego.Subterraneo;
    }

    /// <summary>Nivel de cada efecto relativo al master, en decibelios.</summary>
    public static float VolumenDb(SonidoJuego sonido)
    {
        // Unlisted effects play at -2 dB.
        return sonido switch
        {
            SonidoJuego.Paso => -16f,
            SonidoJuego.Clic => -10f,
            SonidoJuego.GolpeDado => -5f,
            SonidoJuego.AvisoTelegrafia => -6f,
            SonidoJuego.AccionRechazada => -6f,
            SonidoJuego.MuerteCriatura => -5f,
            _ => -2f,
        };
    }

    /// <summary>Variación simétrica del tono de cada efecto en cada disparo.</summary>
    public static float VariacionTono(SonidoJuego sonido)
    {
        return sonido switch
        {
            SonidoJuego.Paso => 0.1f,
            SonidoJuego.Clic => 0.03f,
            SonidoJuego.GolpeDado or SonidoJuego.GolpeRecibido or SonidoJuego.MuerteCriatura => 0.07f,
            _ => 0f,
        };
    }

    /// <summary>Silencio mínimo entre dos disparos del mismo efecto, en milisegundos.</summary>
    public static ulong IntervaloMinimoMs(SonidoJuego sonido)
    {
        // Zero means the effect is never throttled.
        return sonido switch
        {
            SonidoJuego.Paso => 60,
            SonidoJuego.GolpeDado or SonidoJuego.GolpeRecibido => 70,
            SonidoJuego.MuerteCriatura => 90,
            SonidoJuego.Botin => 120,
            SonidoJuego.Clic => 40,
            SonidoJuego.AvisoTelegrafia => 350,
            SonidoJuego.AccionRechazada => 400,
            _ => 0,
        };
    }
}
