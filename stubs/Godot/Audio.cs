// Sustituto del motor Godot: audio sin sonido. Los reproductores guardan su estado (Playing, volumen, tono) y
// avanzan la posición con los cuadros; al llegar al final del flujo emiten Finished.
namespace Godot;

public partial class AudioStream : Resource
{
    public virtual double GetLength() => 0;
}

public partial class AudioStreamWav : AudioStream
{
    public byte[] Data { get; set; } = [];
    public FormatEnum Format { get; set; } = FormatEnum.Format16Bits;
    public LoopModeEnum LoopMode { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }

    public override double GetLength()
    {
        // Formats other than 8 and 16 bits count one byte per sample here, while Godot's IMA-ADPCM
        // packs two samples per byte, so such streams report half their length.
        int bytesMuestra = (Format == FormatEnum.Format8Bits ? 1 : Format == FormatEnum.Format16Bits ? 2 : 1) * (Stereo ? 2 : 1);
        return MixRate <= 0 ? 0 : (double)Data.Length / bytesMuestra / MixRate;
    }

    /// <summary>Lee la cabecera RIFF/WAVE (formato, canales, frecuencia) y los datos PCM.</summary>
    internal static AudioStreamWav DesdeFichero(byte[] b)
    {
        var s = new AudioStreamWav();
        int i = 12;
        while (i + 8 <= b.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(b, i, 4);
            int largo = BitConverter.ToInt32(b, i + 4);
            if (id == "fmt ")
            {
                s.Stereo = BitConverter.ToInt16(b, i + 10) == 2;
                s.MixRate = BitConverter.ToInt32(b, i + 12);
                s.Format = BitConverter.ToInt16(b, i + 22) == 8 ? FormatEnum.Format8Bits : FormatEnum.Format16Bits;
            }
            else if (id == "data") s.Data = b.AsSpan(i + 8, Math.Min(largo, b.Length - i - 8)).ToArray();
            i += 8 + largo + (largo & 1);
        }
        return s;
    }
}

public partial class AudioStreamMP3 : AudioStream
{
    public byte[] Data { get; set; } = [];
    public bool Loop { get; set; }
    /// <summary>Duración estimada por el tamaño a 128 kbit/s (no se decodifica).</summary>
    public override double GetLength() => Data.Length / 16000.0;
}

public partial class AudioStreamOggVorbis : AudioStream
{
    /// <summary>
    /// Without a GetLength override an Ogg stream reports 0 here, so Avanzar never ends it nor
    /// raises Finished, unlike Godot, which gives its real length.
    /// </summary>
    public bool Loop { get; set; }
}

public partial class AudioStreamPlayer : Node
{
    public new class SignalName : Node.SignalName { public static readonly StringName Finished = "finished"; }
    public event Action? Finished;
    private double _posicion;
    private bool _sonando;

    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public bool Autoplay { get; set; }
    public bool StreamPaused { get; set; }
    public StringName Bus { get; set; } = "Master";
    public bool Playing { get => _sonando; set { if (value) Play(); else Stop(); } }

    public void Play(float fromPosition = 0f) { if (Stream == null) return; _posicion = fromPosition; _sonando = true; }
    public void Stop() { _sonando = false; _posicion = 0; }

    internal override void AlEntrarArbol() { if (Autoplay) Play(); SceneTree.Actual?.AnotarAudio(this); }
    internal override void AlSalirArbol() => SceneTree.Actual?.QuitarAudio(this);

    internal void Avanzar(double delta)
    {
        if (!_sonando || StreamPaused || Stream == null) return;
        _posicion += delta * PitchScale;
        double largo = Stream.GetLength();
        bool bucle = Stream is AudioStreamWav { LoopMode: not AudioStreamWav.LoopModeEnum.Disabled } or AudioStreamMP3 { Loop: true } or AudioStreamOggVorbis { Loop: true };
        if (largo <= 0 || _posicion < largo) return;
        // Wraps to the start of the stream, ignoring LoopBegin and LoopEnd, which Godot uses as
        // the WAV loop span.
        if (bucle) { _posicion %= largo; return; }
        _sonando = false;
        Finished?.Invoke();
        ReanudarEsperas(SignalName.Finished, []);
    }
}

public partial class SceneTree
{
    private readonly List<AudioStreamPlayer> _audio = new();
    internal void AnotarAudio(AudioStreamPlayer p) => _audio.Add(p);
    internal void QuitarAudio(AudioStreamPlayer p) => _audio.Remove(p);
    internal void AvanzarAudio(double delta) { foreach (var p in _audio.ToList()) p.Avanzar(delta); }
}
