using System.Collections.Generic;
using Godot;
using MelviVia.Cliente.Red;

namespace MelviVia.Cliente.Audio;

/// Toca los sonidos del juego en el cliente ya arrancado: efectos sueltos, ambientes y música de fondo.
public partial class ServicioAudio : Node
{
    /// Reproductores con los que suenan a la vez varios efectos: de sobra para una escena muy
    /// ocupada, sin que nada se corte porque se agotaron.
    private const int Voces = 8;
    /// Silencio práctico de los lazos: el fundido arranca y termina desde aquí.
    private const float SilencioDb = -60f;
    /// Cuánto dura el fundido con el que cambian los paisajes: lo justo para no se oiga cortante.
    private const double FundidoAmbienteSegundos = 1.5;
    /// Cuánto dura el fundido con el que entra y sale el tema de fondo: más largo que los ambientes,
    /// porque la melodía no se puede cortar bruscamente.
    private const double FundidoMusicaSegundos = 2.5;

    private readonly Dictionary<string, AudioStream> _recursos = new();
    private readonly List<AudioStreamPlayer> _voces = new();
    private readonly LimitadorSonidos _limitador = new();
    private readonly RandomNumberGenerator _azar = new();
    /// Dos canales de ambiente para cruzar el fundido entre paisajes.
    private readonly AudioStreamPlayer[] _ambientes = new AudioStreamPlayer[2];
    /// <summary>
    /// There is one tween per channel, so a new fade can kill the previous one before starting.
    /// </summary>
    private readonly Tween?[] _fundidos = new Tween?[2];
    private int _ambienteActivo;
    private AmbienteJuego _ambiente;
    /// Canales de música con la misma forma: dos reproductores para cruzar el fundido entre temas.
    private readonly AudioStreamPlayer[] _musicas = new AudioStreamPlayer[2];
    private readonly Tween?[] _fundidosMusica = new Tween?[2];
    private int _musicaActiva;
    private MusicaJuego _musica;
    /// Momento (en ms) en que el tema vuelve a sonar; 0 si no hay vuelta pendiente.
    private ulong _siguienteVueltaMs;

    private ConexionServidor? _conexion;
    private static readonly StringName MetaClic = "audio_clic";
    private int _siguienteVoz;

    public override void _Ready()
	{
		for (int i = 0; i < Voces; i++)
		{
			AudioStreamPlayer voz = new AudioStreamPlayer();
			AddChild(voz);
			_voces.Add(voz);
		}
		for (int i = 0; i < _ambientes.Length; i++)
		{
			_ambientes[i] = new AudioStreamPlayer
			{
				VolumeDb = SilencioDb,
			};
			AddChild(_ambientes[i]);
		}
		for (int i = 0; i < _musicas.Length; i++)
		{
			int indice = i;
			_musicas[i] = new AudioStreamPlayer
			{
				VolumeDb = SilencioDb,
			};
			// The index is copied first so each handler refers to its own channel and not to the
			// final loop value.
			_musicas[i].Finished += () => AlAcabarTema(indice);
			AddChild(_musicas[i]);
		}
		// This catches buttons created later; the walk below covers those already in the tree.
		GetTree().NodeAdded += EngancharClic;
		EngancharClicesExistentes(GetTree().Root);
	}

	public override void _ExitTree()
	{
		GetTree().NodeAdded -= EngancharClic;
		// No conviene seguir recibiendo el aviso de sonido de una conexión ya descartada.
		if (_conexion is not null) _conexion.SonidoSolicitado -= Reproducir;
	}

    /// Conecta el tablero del cliente: a partir de aquí cada efecto del servidor se oye.
    public void Configurar(ConexionServidor conexion)
    {
        _conexion = conexion;
        _conexion.SonidoSolicitado += Reproducir;
    }

	public override void _Process(double delta)
	{
		if (_conexion is null) return;
		AmbienteJuego nuevo = PoliticaSonidos.AmbienteDe(_conexion.EnMundo, _conexion.Mapa?.Piso ?? 0);
		if (nuevo != _ambiente) CambiarAmbiente(nuevo);
		MusicaJuego nueva = PoliticaSonidos.MusicaDe(
            _conexion.EnMundo,
            _conexion.Mapa?.Id,
            _conexion.Mapa?.Piso ?? 0,
            JefeALaVista(),
            TemasMusica.PorZona);
		if (nueva != _musica)
		{
			CambiarMusica(nueva);
			// A track change resets any pending replay, so there is nothing more to check this
			// frame.
			return;
		}
		// El silencio entre vueltas se mide con el reloj: llegado el momento, el tema vuelve a sonar.
		if (_siguienteVueltaMs > 0 && Godot.Time.GetTicksMsec() >= _siguienteVueltaMs)
			VolverATocar();
	}

	/// Hay un jefe vivo entre los que se ven, en el mismo piso y cerca del jugador.
	private bool JefeALaVista()
	{
		foreach (EntidadVista otra in _conexion!.Otras.Values)
			if (otra.EsCriatura && otra.Vida > 0 && PoliticaSonidos.EsFormaDeJefe((byte)otra.Forma)
				&& otra.Posicion.Piso == _conexion.MiPosicion.Piso
				&& otra.Posicion.DistanciaEn(_conexion.MiPosicion) <= PoliticaSonidos.DistanciaJefeALaVista) return true;
		return false;
	}

	/// Cruza el fundido entre el tema que se apaga y el que entra. La pista nueva arranca en
	/// silencio y sube con el fundido.
	private void CambiarMusica(MusicaJuego nueva)
    {
        _musica = nueva;
		_siguienteVueltaMs = 0;
        FundirMusica(_musicaActiva, SilencioDb, detenerAlAcabar: true);
        if (nueva == MusicaJuego.Ninguna) return;
        AudioStream? recurso = CargarMusica(PoliticaSonidos.Recurso(nueva));
        if (recurso is null) return;

        // The new theme goes to the other channel, and the one fading out keeps playing until its
        // tween stops it.
        _musicaActiva = 1 - _musicaActiva;
        AudioStreamPlayer pista = _musicas[_musicaActiva];
        // A fade-out still running here would end by stopping the new track.
        _fundidosMusica[_musicaActiva]?.Kill();
        pista.Stream = recurso;
        pista.VolumeDb = SilencioDb;
        pista.Play();
        FundirMusica(_musicaActiva, PoliticaSonidos.VolumenMusicaDb, detenerAlAcabar: false);
    }

	/// Una vuelta acabó: se programa la siguiente tras una pausa al azar que vigila `_Process`.
	private void AlAcabarTema(int indice)
    {
        // Endings from a channel that is no longer active, or while there is no music, schedule
        // nothing.
        if (indice != _musicaActiva || _musica == MusicaJuego.Ninguna) return;
		var (desdeMs, hastaMs) = PoliticaSonidos.PausaEntreVueltasMs(_musica);
		// The +1 keeps the moment above 0, since 0 means no replay is pending.
		_siguienteVueltaMs = Godot.Time.GetTicksMsec() + (ulong)_azar.RandiRange(desdeMs, hastaMs) + 1;
	}

	/// La vuelta siguiente entra corta y limpia, sin fundido.
	private void VolverATocar()
	{
		_siguienteVueltaMs = 0;
		AudioStreamPlayer pista = _musicas[_musicaActiva];
		if (pista.Stream is null) return;
		_fundidosMusica[_musicaActiva]?.Kill();
		pista.VolumeDb = PoliticaSonidos.VolumenMusicaDb;
		pista.Play();
	}

	private void FundirMusica(int indice, float destinoDb, bool detenerAlAcabar)
    {
        AudioStreamPlayer pista = _musicas[indice];
        _fundidosMusica[indice]?.Kill();
        if (!pista.Playing) { _fundidosMusica[indice] = null; return; }
        Tween fundido = CreateTween();
        fundido.TweenProperty(pista, "volume_db", destinoDb, FundidoMusicaSegundos);
        if (detenerAlAcabar) fundido.TweenCallback(Godot.Callable.From(pista.Stop));
        _fundidosMusica[indice] = fundido;
    }

	/// Como `Cargar`, pero para los .mp3 de la música y sin lazo: cada vuelta acaba y la
	/// siguiente se programa aparte.
	private AudioStream? CargarMusica(string nombre)
    {
        if (_recursos.TryGetValue(nombre, out AudioStream? ya)) return ya;
        string camino = $"res://Audio/{nombre}.mp3";
        AudioStream? recurso = Godot.ResourceLoader.Exists(camino)
            ? Godot.GD.Load<AudioStream>(camino)
            : null;
        // Without a loop, Finished fires at the end of each pass, and that is what schedules the
        // pause.
        if (recurso is AudioStreamMP3 mp3) mp3.Loop = false;
        if (recurso is null) Godot.GD.PushWarning($"[audio] falta {camino}: la música queda en silencio.");
        _recursos[nombre] = recurso;
        return recurso;
    }

	/// Cambia el sonido permanente de la zona cruzando el fundido entre los dos canales.
	private void CambiarAmbiente(AmbienteJuego nuevo)
    {
        _ambiente = nuevo;
        int saliente = _ambienteActivo;
        Fundir(saliente, SilencioDb, detenerAlAcabar: true);
        if (nuevo == AmbienteJuego.Ninguno) return;

        AudioStream? recurso = Cargar(PoliticaSonidos.Recurso(nuevo));
        if (recurso is null) return;
        // El modo de bucle vive en el WAV y el importador deja a los .wav sin repetirse: se declara
        // entero aquí.
        if (recurso is AudioStreamWav wav && wav.LoopMode == AudioStreamWav.LoopModeEnum.Disabled)
        {
            wav.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            wav.LoopBegin = 0;
            // LoopEnd counts samples. For example, a 4 s clip at 44100 Hz gives 176400.
            wav.LoopEnd = (int)(recurso.GetLength() * wav.MixRate);
        }

        _ambienteActivo = 1 - _ambienteActivo;
        AudioStreamPlayer entrante = _ambientes[_ambienteActivo];
        // The fade-out from two changes ago may still be running on this channel, and its Stop
        // callback would cut the new ambience.
        _fundidos[_ambienteActivo]?.Kill();
        entrante.Stream = recurso;
        entrante.VolumeDb = SilencioDb;
        entrante.Play();
        Fundir(_ambienteActivo, PoliticaSonidos.VolumenAmbienteDb, detenerAlAcabar: false);
    }

	private void Fundir(int indice, float destinoDb, bool detenerAlAcabar)
    {
        AudioStreamPlayer canal = _ambientes[indice];
        _fundidos[indice]?.Kill();
        // Con el canal callado no hay nada que fundir.
        if (!canal.Playing) { _fundidos[indice] = null; return; }
        Tween tween = CreateTween();
        tween.TweenProperty(canal, "volume_db", destinoDb, FundidoAmbienteSegundos);
        if (detenerAlAcabar) tween.TweenCallback(Godot.Callable.From(canal.Stop));
        _fundidos[indice] = tween;
    }

	private AudioStream? Cargar(string nombre)
	{
		// Cada recurso se carga una sola vez; el que falta queda anotado como ausente y sólo
		// avisa la primera vez.
		if (_recursos.TryGetValue(nombre, out AudioStream? ya)) return ya;
		string camino = $"res://Audio/{nombre}.wav";
		AudioStream? recurso = Godot.ResourceLoader.Exists(camino)
			? Godot.GD.Load<AudioStream>(camino)
			: null;
		if (recurso is null) Godot.GD.PushWarning($"[audio] falta {camino}: ese sonido queda en silencio.");
		_recursos[nombre] = recurso;
		return recurso;
	}

	private void EngancharClicesExistentes(Godot.Node nodo)
	{
		EngancharClic(nodo);
		foreach (Godot.Node hijo in nodo.GetChildren()) EngancharClicesExistentes(hijo);
	}

	private void EngancharClic(Godot.Node nodo)
	{
		// The meta mark stops a button from being hooked twice when it is reached by both the tree
		// walk and NodeAdded.
		if (nodo is not Godot.BaseButton botón || botón.HasMeta(MetaClic)) return;
		botón.SetMeta(MetaClic, true);
		botón.Pressed += AlPulsarBoton;
	}

	private void AlPulsarBoton() => Reproducir(SonidoJuego.Clic);

	public void Reproducir(SonidoJuego sonido)
	{
		// Sounds rejected by the limiter are dropped before anything is loaded or a voice is
		// taken.
		if (!_limitador.Admitir(sonido, Godot.Time.GetTicksMsec())) return;
		AudioStream? recurso = Cargar(PoliticaSonidos.Recurso(sonido));
		if (recurso is null) return;

		AudioStreamPlayer voz = VozLibre();
		voz.Stream = recurso;
		voz.VolumeDb = PoliticaSonidos.VolumenDb(sonido);
		float variacion = PoliticaSonidos.VariacionTono(sonido);
		// Una muestra que repite igual a sí misma al volver a sonar resulta
		// mecánica; un matiz de tono, ninguno.
		voz.PitchScale = variacion > 0 ? 1f + _azar.RandfRange(-variacion, variacion) : 1f;
		voz.Play();
	}

	/// El reproductor que está callado, si lo hay; si no, el siguiente del turno.
	///
	/// Inspeccionar qué está sonando y no sólo por dónde va el turno evita cortar una voz que
	/// aún seguía.
	private AudioStreamPlayer VozLibre()
	{
		foreach (AudioStreamPlayer voz in _voces)
			if (!voz.Playing) return voz;
		// When every voice is busy, they are taken in turn; the turn only advances when a voice is
		// stolen.
		AudioStreamPlayer robada = _voces[_siguienteVoz];
		_siguienteVoz = (_siguienteVoz + 1) % _voces.Count;
		return robada;
	}
}
