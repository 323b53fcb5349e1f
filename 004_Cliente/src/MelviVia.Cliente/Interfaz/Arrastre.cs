using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// La línea de la que se va tirando, llevada al cursor.
/// </summary>
public sealed class Arrastre {
    private const float UmbralArrastre = 10f;
    /// <summary>
    /// Comparing squared lengths avoids a square root: a threshold of 10 px becomes 100.
    /// </summary>
    private const float UmbralArrastreCuadrado = UmbralArrastre * UmbralArrastre;

    public LineaInventario? Agarrado { get; private set; }
    public Vector2 Donde { get; private set; }

    /// <summary>Dónde estaba la ranura: a dónde <i>tiene</i> que volver el dibujo.</summary>
    public Rect2 Origen { get; private set; }

    public bool EsArrastreDeVerdad { get; private set; }
    public bool HayAlgo => Agarrado is not null;

    private Vector2 _inicio;

    public void Agarrar(LineaInventario linea, Rect2 origen, Vector2 punto) {
        ArgumentNullException.ThrowIfNull(linea);
        Agarrado = linea;
        Origen = origen;
        _inicio = punto;
        Donde = punto;
        EsArrastreDeVerdad = false;
    }

    public void Mover(Vector2 punto) {
        // Moving with nothing held does nothing, so stray pointer events are harmless.
        if (Agarrado is null) {
            return;
        }
        Donde = punto;
        // Once true, it stays true until Cancelar, even if the pointer comes back. A move of (6,
        // 8) from the start gives 36 + 64 = 100, which counts.
        if (!EsArrastreDeVerdad && (punto - _inicio).LengthSquared() >= UmbralArrastreCuadrado) {
            // Un clic suelto no es un arrastre aunque respire un pixel.
            EsArrastreDeVerdad = true;
        }
    }

    /// <summary>La línea que estaba agarrada, y la deja en nada.</summary>
    public LineaInventario? Soltar() {
        LineaInventario? linea = Agarrado;
        // Read before Cancelar, which clears Agarrado.
        Cancelar();
        return linea;
    }

    public void Cancelar() {
        Agarrado = null;
        Donde = default;
        Origen = default;
        _inicio = default;
        EsArrastreDeVerdad = false;
    }

    /// <summary>
    /// Si soltarla en esta ranura <b>parece</b> válido.
    /// </summary>
    /// <remarks>
    /// Solo el parece: el servidor es el que confirma.
    /// </remarks>
    public MotivoEquipo PuedeSoltar(RanuraEquipo ranura, int nivelPersonaje) {
        if (Agarrado is null) {
            return MotivoEquipo.NoLoTienes;
        }
        if (!VistaBolsa.SeLleva(Agarrado)) {
            return MotivoEquipo.NoSeLleva;
        }
        // Slots not listed fall to Material, so RanuraDe decides. A null from it is reported as
        // NoSeLleva.
        ClaseObjeto clase = Agarrado.Ranura switch {
            RanuraEquipo.Arma => ClaseObjeto.Arma,
            RanuraEquipo.Casco => ClaseObjeto.Casco,
            RanuraEquipo.Armadura => ClaseObjeto.Armadura,
            RanuraEquipo.Botas => ClaseObjeto.Botas,
            RanuraEquipo.Escudo => ClaseObjeto.Escudo,
            RanuraEquipo.Pantalones => ClaseObjeto.Pantalones,
            _ => ClaseObjeto.Material,
        };
        RanuraEquipo? propia = ReglasEquipo.RanuraDe(clase);
        if (propia is null) {
            return MotivoEquipo.NoSeLleva;
        }

        // Only dropping on its own slot is YaEquipado. Other slots still go through PuedeEquipar.
        if (Agarrado.Equipados > 0 && propia == ranura) {
            return MotivoEquipo.YaEquipado;
        }

        return ReglasEquipo.PuedeEquipar(
            clase, ranura, VistaBolsa.Libres(Agarrado), Agarrado.NivelObjeto, nivelPersonaje);
    }
}
