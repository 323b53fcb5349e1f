namespace MelviVia.Cliente.Interfaz;

using MelviVia.Reglas.Arte;

// Estado del editor de color del personaje: los 8 RGB vigentes del aspecto y el aspecto confirmado
// contra el que se decide si hay cambios.
public sealed class ModeloPersonalizar
{
    private readonly int[] _serie;
    private readonly int[] _colores;
    private AparienciaPersonaje _confirmada = AparienciaPersonaje.DeSerie;

    public ModeloPersonalizar(IReadOnlyList<int> serie)
    {
        // Only the first MaximoPiezas colors of the series are kept, and the current colors start
        // as a copy of them.
        _serie = serie.Take(AparienciaPersonaje.MaximoPiezas).ToArray();
        _colores = (int[])_serie.Clone();
    }

    public IReadOnlyList<int> Serie => _serie;
    public IReadOnlyList<int> Colores => _colores;

    // Lo que se enviaría: solo las piezas que difieren del aspecto de serie del objeto del jugador.
    public AparienciaPersonaje Apariencia
    {
        get
        {
            var piezas = new List<ColorPieza>();
            for (int i = 0; i < _colores.Length; i++)
            {
                if (_colores[i] != _serie[i])
                {
                    // The index is stored as a byte, and only pieces that differ from the series
                    // are sent. Identical colors produce DeSerie.
                    piezas.Add(new ColorPieza((byte)i, _colores[i]));
                }
            }
            return piezas.Count == 0 ? AparienciaPersonaje.DeSerie : new AparienciaPersonaje(piezas);
        }
    }

    // Hay cambios cuando la Apariencia actual difiere del aspecto confirmado, normalizado contra la serie.
    public bool HayCambios => !Apariencia.Equals(Normalizada(_confirmada));

    // Del aspecto recibido al suyo: cada color actual será uno que pinta ese aspecto si lo tiene y el
    // de serie si no. El confirmado se ancla aquí sin más ni más.
    public void Cargar(AparienciaPersonaje confirmada)
    {
        _confirmada = confirmada;
        for (int i = 0; i < _colores.Length; i++)
        {
            // A piece that the received appearance does not paint goes back to the series color.
            // Earlier edits are lost.
            _colores[i] = confirmada.ColorDe(i) ?? _serie[i];
        }
    }

    // Fija el aspecto confirmado sin tocar los colores actuales.
    public void Confirmada(AparienciaPersonaje confirmada)
    {
        // This is used when the confirmed appearance changes while the current edits must be kept.
        _confirmada = confirmada;
    }

    public void Cambiar(int pieza, int rgb)
    {
        if (pieza < 0 || pieza >= _colores.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(pieza));
        }

        // Only 24-bit RGB is accepted, that is 0 through 0xFFFFFF.
        if (rgb < 0 || rgb > 0xFFFFFF)
        {
            throw new ArgumentOutOfRangeException(nameof(rgb));
        }

        _colores[pieza] = rgb;
    }

    public void Restablecer()
    {
        // The current colors go back to the series. The confirmed appearance stays as it was, so
        // HayCambios can become true.
        Array.Copy(_serie, _colores, _serie.Length);
    }

    // Lo que de un aspecto hay en este personaje: una pieza fuera de su serie no pintaría nada y una
    // con el color de serie no ocasiona cambio alguno, así que ambas se descartan.
    private AparienciaPersonaje Normalizada(AparienciaPersonaje apariencia)
    {
        var piezas = apariencia.Piezas
            .Where(p => p.Pieza < _serie.Length && p.Rgb != _serie[p.Pieza])
            .ToList();
        return piezas.Count == 0 ? AparienciaPersonaje.DeSerie : new AparienciaPersonaje(piezas);
    }
}
