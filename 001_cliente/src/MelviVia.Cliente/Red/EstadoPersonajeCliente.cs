/*
 * Holds the local character's stats, bag, equipment and skills as the server last sent them.
 * Aplicar dispatches a server frame by type to a private Recibir overload that replaces the whole
 * value and raises that frame's received flag. Any other frame type returns false and leaves the
 * state alone. EsperarInstantaneas clears only the stats and attributes flags, while Reiniciar
 * returns every value to its default and clears all six flags.
 */
using System.Collections.Frozen;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

public sealed class EstadoPersonajeCliente
{
    public int Vida { get; private set; } = 100;
    public int VidaMaxima { get; private set; } = 100;
    public int Vigor { get; private set; }
    public int VigorMaximo { get; private set; } = 100;
    public long Experiencia { get; private set; }
    public int Nivel { get; private set; } = 1;

    /// <summary>Los contadores derivados del equipo, como llegan del servidor. El cliente no los recalcula.</summary>
    public AtributosEquipo AtributosDelEquipo { get; private set; }

    /// <summary>El peso que lleva encima, según el servidor.</summary>
    public int Peso { get; private set; }

    /// <summary>La capacidad para llevar del personaje.</summary>
    public int Capacidad { get; private set; } = ReglasPeso.CapacidadBase;

    /// <summary>Lo que lleva en la bolsa.</summary>
    public IReadOnlyList<LineaInventario> Bolsa { get; private set; } = Array.Empty<LineaInventario>();

    /// <summary>Lo puesto, una pieza por ranura.</summary>
    public IReadOnlyDictionary<RanuraEquipo, PiezaEquipada> Equipado { get; private set; }
        = System.Collections.Frozen.FrozenDictionary<RanuraEquipo, PiezaEquipada>.Empty;

    /// <summary>Los nombres de las habilidades que sabe, en el orden en que llegan del servidor.</summary>
    public IReadOnlyList<string> Habilidades { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Each flag turns true when its frame arrives and stays true until EsperarInstantaneas or
    /// Reiniciar clears it.
    /// </summary>
    public bool EstadoPropioRecibido { get; private set; }
    public bool AtributosPropiosRecibidos { get; private set; }
    public bool InventarioRecibido { get; private set; }
    public bool EquipoRecibido { get; private set; }
    public bool HabilidadesRecibidas { get; private set; }
    public bool DetallesHabilidadesRecibidos { get; private set; }

    /// <summary>
    /// Las descripciones de las habilidades que sabe el personaje, tal como llegan del servidor.
    /// </summary>
    public IReadOnlyList<MelviVia.Reglas.Protocolo.DetalleHabilidadProtocolo> DetallesHabilidades { get; private set; }
        = Array.Empty<MelviVia.Reglas.Protocolo.DetalleHabilidadProtocolo>();

    /// <summary>
    /// Returns true when the frame was one of the six handled kinds, false for every other frame.
    /// </summary>
    internal bool Aplicar(TramaDelServidor trama) => trama switch
    {
        TramaInventario inventario => Recibir(inventario),
        TramaEquipoPropio equipo => Recibir(equipo),
        TramaHabilidadesPropias habilidades => Recibir(habilidades),
        TramaDetallesHabilidades detalles => Recibir(detalles),
        TramaEstadoPropio estado => Recibir(estado),
        TramaAtributosPropios atributos => Recibir(atributos),
        _ => false
    };

    private bool Recibir(TramaInventario inventario)
    {
        // ToArray copies the lines, so the read-only wrapper doesn't track the frame's own list.
        Bolsa = Array.AsReadOnly(inventario.Lineas.ToArray());
        InventarioRecibido = true;
        return true;
    }

    private bool Recibir(TramaEquipoPropio equipo)
    {
        // Indexed by each piece's Ranura, so the dictionary holds one entry per slot.
        Equipado = equipo.Piezas.ToFrozenDictionary(p => p.Ranura);
        EquipoRecibido = true;
        return true;
    }

    private bool Recibir(TramaHabilidadesPropias habilidades)
    {
        Habilidades = Array.AsReadOnly(habilidades.Habilidades.ToArray());
        HabilidadesRecibidas = true;
        return true;
    }

    private bool Recibir(TramaDetallesHabilidades detalles)
    {
        DetallesHabilidades = Array.AsReadOnly(detalles.Detalles.ToArray());
        DetallesHabilidadesRecibidos = true;
        return true;
    }

    private bool Recibir(TramaEstadoPropio estado)
    {
        Vida = estado.Vida;
        VidaMaxima = estado.VidaMaxima;
        Vigor = estado.Vigor;
        VigorMaximo = estado.VigorMaximo;
        Experiencia = estado.Experiencia;
        // Level is derived here from experience but set directly by the attributes frame, so
        // whichever of the two frames arrives last wins.
        Nivel = ReglasProgreso.NivelPara(Experiencia);
        EstadoPropioRecibido = true;
        return true;
    }

    private bool Recibir(TramaAtributosPropios atributos)
    {
        AtributosDelEquipo = atributos.Atributos;
        Peso = atributos.Peso;
        Capacidad = atributos.Capacidad;
        Nivel = atributos.Nivel;
        AtributosPropiosRecibidos = true;
        return true;
    }

    /// <summary>
    /// Only the stats and attributes flags are cleared; values and the other four flags stay as
    /// they were.
    /// </summary>
    internal void EsperarInstantaneas()
    {
        EstadoPropioRecibido = false;
        AtributosPropiosRecibidos = false;
    }

    internal void Reiniciar()
    {
        InventarioRecibido = EquipoRecibido = HabilidadesRecibidas = DetallesHabilidadesRecibidos = false;
        Bolsa = Array.Empty<LineaInventario>();
        Equipado = System.Collections.Frozen.FrozenDictionary<RanuraEquipo, PiezaEquipada>.Empty;
        Habilidades = Array.Empty<string>();
        DetallesHabilidades = Array.Empty<MelviVia.Reglas.Protocolo.DetalleHabilidadProtocolo>();
        // Both values go back to 100, matching the property defaults.
        Vida = VidaMaxima = 100;
        Vigor = 0;
        VigorMaximo = 100;
        Experiencia = 0;
        Nivel = 1;
        AtributosDelEquipo = default;
        Peso = 0;
        Capacidad = ReglasPeso.CapacidadBase;
        // Clearing the two snapshot flags here puts all six flags back to false.
        EsperarInstantaneas();
    }
}
