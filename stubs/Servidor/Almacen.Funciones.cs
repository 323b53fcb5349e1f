// Suplente del servidor de juego: lo que el almacén en memoria guarda de las funciones con licencia (gremios, vivienda y
// mercado), que solo se atienden cuando una prueba arranca el suplente con un perfil que las trae.
using MelviVia.Reglas.Mercado;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Vivienda;

namespace MelviVia.Servidor;

/// <summary>Unidades apartadas de una bolsa (en un almacén, una casa, un depósito o una orden) y desde cuándo.</summary>
public sealed class Apartada
{
    public required Pieza Pieza { get; init; }
    public DateTimeOffset Desde { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class Gremio
{
    public required long Id { get; init; }
    public Guid Identidad { get; } = Guid.NewGuid();
    public required string Nombre { get; init; }
    public DateTimeOffset CreadoEn { get; } = DateTimeOffset.UtcNow;
    /// <summary>El personaje que lo lidera; su rango es el del líder.</summary>
    public required long Lider { get; set; }
    public List<VistaRangoGremio> Rangos { get; } = [];
    /// <summary>Personaje → su rango y su ingreso.</summary>
    public Dictionary<long, (long Rango, DateTimeOffset Ingreso)> Miembros { get; } = [];
    /// <summary>Personaje invitado → quién lo invitó, con qué rango y hasta cuándo vale.</summary>
    public Dictionary<long, (long Por, long Rango, DateTimeOffset Creada, DateTimeOffset Caduca)> Invitaciones { get; } = [];
    public Dictionary<(long Rango, string Objeto), VistaLimiteRetiradaGremio> Limites { get; } = [];
    public List<Apartada> Existencias { get; } = [];
    public List<(long Personaje, string Objeto, long Cantidad, DateTimeOffset Cuando)> Retiradas { get; } = [];

    public long RangoLider => Miembros[Lider].Rango;
}

/// <summary>Una pieza colocada en una casa y cómo se colocó.</summary>
public sealed class Colocada
{
    public required Apartada Apartada { get; init; }
    public required VistaColocacionVivienda Vista { get; set; }
}

public sealed class Vivienda
{
    public required long Id { get; init; }
    public Guid Identidad { get; } = Guid.NewGuid();
    public required string Puerta { get; init; }
    public required TipoViviendaProtocolo Tipo { get; init; }
    public long? Personaje { get; init; }
    public long? Gremio { get; init; }
    public DateTimeOffset CreadaEn { get; } = DateTimeOffset.UtcNow;
    public required DateTimeOffset PagadaHasta { get; set; }
    public List<Colocada> Colocaciones { get; } = [];
    public List<VistaPermisoVivienda> Permisos { get; } = [];
}

/// <summary>Lo que quedó de una casa perdida, a la espera de que su dueño lo recupere.</summary>
public sealed class Depositada
{
    public required Apartada Apartada { get; init; }
    public required Vivienda Origen { get; init; }
}

public sealed class OrdenMercado
{
    public required long Id { get; init; }
    public required Personaje Dueno { get; init; }
    public required PeticionOrdenMercado Peticion { get; init; }
    public long Restante { get; set; }
    public long PublicadaMs { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public EstadoOrdenMercado Estado { get; set; } = EstadoOrdenMercado.Vigente;
    /// <summary>Lo que la orden retiene: las unidades de una venta (las monedas de una compra no se guardan aparte).</summary>
    public Apartada? Prenda { get; init; }
}

public sealed partial class Almacen
{
    /// <summary>La única plantilla de casa: 5×4 casillas de suelo; se entra por la de abajo en medio, que queda libre.</summary>
    public const string PlantillaCasa = "casa_puerto";
    public static readonly string[] InteriorCasa = [".....", ".....", ".....", "....."];
    public static readonly CasillaVivienda EntradaCasa = new(2, 3), SalidaCasa = new(2, 4);
    /// <summary>Las filas 0 y 1 son la alcoba y las 2 y 3 el salón, con dos de capacidad por casilla.</summary>
    public static readonly PlantillaColocacionVivienda ColocacionCasa = new(
        (from y in Enumerable.Range(0, 4) from x in Enumerable.Range(0, 5) select new CasillaVivienda(x, y)).ToHashSet(),
        (from y in Enumerable.Range(0, 4) from x in Enumerable.Range(0, 5)
         where new CasillaVivienda(x, y) != EntradaCasa
         select (new CasillaVivienda(x, y), y < 2
             ? new ZonaCasillaVivienda("alcoba", 2, new HashSet<CategoriaColocacionVivienda>
                 { CategoriaColocacionVivienda.Cama, CategoriaColocacionVivienda.Decorativo })
             : new ZonaCasillaVivienda("salon", 2, new HashSet<CategoriaColocacionVivienda>
                 { CategoriaColocacionVivienda.Contenedor, CategoriaColocacionVivienda.Deposito, CategoriaColocacionVivienda.Decorativo })))
        .ToDictionary(),
        12, 3);
    /// <summary>Las parcelas del puerto donde se levanta una casa; el faro es la vivienda singular.</summary>
    public static readonly string[] PuertasVivienda = ["puerto_1", "puerto_2", "puerto_3"];
    public const string PuertaSingular = "faro_puerto";
    /// <summary>Monedas de cada semana de mantenimiento; adquirir cobra la primera.</summary>
    public const long MantenimientoSemanal = 10;

    public List<Gremio> Gremios { get; } = [];
    public List<Vivienda> Viviendas { get; } = [];
    public List<Depositada> DepositoVivienda { get; } = [];
    public List<OrdenMercado> Ordenes { get; } = [];

    public Personaje? PersonajePorId(long id) => Cuentas.Values.SelectMany(c => c.Personajes).FirstOrDefault(p => p.Id == id);

    /// <summary>Saca unidades de una pieza de la bolsa: la pieza entera o, si quedan, una partida nueva.</summary>
    public Apartada Apartar(Personaje personaje, Pieza pieza, long cantidad)
    {
        if (cantidad == pieza.Cantidad)
        {
            personaje.Bolsa.Remove(pieza);
            (pieza.ContenedorId, pieza.Posicion) = (0, -1);
            return new Apartada { Pieza = pieza };
        }
        pieza.Cantidad -= cantidad;
        return new Apartada { Pieza = new Pieza { Id = NuevoId(), Articulo = pieza.Articulo, Cantidad = cantidad } };
    }

    /// <summary>Devuelve unidades apartadas a la bolsa: lo que se apila, apilado; una pieza única, ella misma.
    /// True si ya no queda nada apartado.</summary>
    public bool Devolver(Personaje personaje, Apartada apartada, long cantidad)
    {
        var articulo = apartada.Pieza.Articulo;
        var queda = apartada.Pieza.Cantidad - cantidad;
        if (articulo.SeApila)
        {
            apartada.Pieza.Cantidad = queda;
            Dar(personaje, articulo.Id, cantidad);
        }
        else
        {
            apartada.Pieza.Posicion = SiguientePosicion(personaje, 0);
            personaje.Bolsa.Add(apartada.Pieza);
        }
        return queda == 0;
    }
}
