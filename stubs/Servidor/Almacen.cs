// Suplente del servidor de juego: el almacén en memoria de las cuentas, los personajes y las dos zonas.
// No es el servidor de MelviVia (que no forma parte de este código); solo deja correr los trabajos del cliente.
using System.Text.Json;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Grupos;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Servidor;

/// <summary>Un objeto del catálogo del suplente: clase, peso, valor, atributos, durabilidad y, si guarda cosas, su capacidad.</summary>
public sealed record Articulo(string Id, ClaseObjeto Clase, int Peso, long Valor, AtributosEquipo Atributos = default,
    int Durabilidad = 0, int Capacidad = 0)
{
    /// <summary>Sin durabilidad ni capacidad, sus unidades se apilan; si no, cada pieza es única.</summary>
    public bool SeApila => Durabilidad == 0 && Capacidad == 0;
}

public sealed class Cuenta
{
    public required long Id { get; init; }
    public required string Correo { get; init; }
    public required string Contrasena { get; set; }
    public string Token { get; set; } = "";
    public List<Personaje> Personajes { get; } = [];
    public List<long> Bloqueados { get; } = [];
    public HashSet<long> Amigos { get; } = [];
    public Dictionary<long, string> Notas { get; } = [];
    /// <summary>Solicitudes de amistad recibidas: de qué cuenta y cuándo (unix ms).</summary>
    public Dictionary<long, long> Solicitudes { get; } = [];
    public PreferenciasSociales Preferencias { get; set; } = PreferenciasSociales.Conservadoras;
    public Personaje? EnMundo { get; set; }
}

public sealed class Pieza
{
    public required long Id { get; init; }
    public required Articulo Articulo { get; init; }
    public long Cantidad { get; set; } = 1;
    public RanuraEquipo? Puesta { get; set; }
    public int Durabilidad { get; set; }
    public int Mejora { get; set; }
    /// <summary>Dónde está guardada: 0, la bolsa; si no, el id de la pieza que la contiene.</summary>
    public long ContenedorId { get; set; }
    public int Posicion { get; set; } = -1;

    public AtributosEquipo Efectivos => ReglasMejora.Efectivas(Articulo.Atributos, Mejora, Articulo.Durabilidad == 0 ? 1 : Durabilidad);

    public LineaInventario Linea => new(Articulo.Id, Id, Cantidad, Puesta is null ? 0 : 1, Articulo.Peso, Efectivos,
        Durabilidad, Articulo.Durabilidad, Mejora, ReglasVinculacion.Libre, ReglasEquipo.RanuraDe(Articulo.Clase));
}

public sealed class Personaje
{
    public required long Id { get; init; }
    public required Cuenta Cuenta { get; init; }
    public required string Nombre { get; init; }
    public required Vocacion Vocacion { get; init; }
    public required OrigenCultural Origen { get; init; }
    public AparienciaPersonaje Apariencia { get; set; } = AparienciaPersonaje.DeSerie;
    public int Nivel { get; set; } = 1;
    public long Experiencia { get; set; }
    public long UltimaConexionUnixSegundos { get; set; }
    public string Zona { get; set; } = Almacen.Zona;
    public Posicion Posicion { get; set; } = Almacen.Salida;
    public Direccion Orientacion { get; set; } = Direccion.Sur;
    public int Vida { get; set; } = Almacen.VidaBase;
    public int Vigor { get; set; } = Almacen.VigorBase;
    public List<Pieza> Bolsa { get; } = [];
    public ConfiguracionTactica Tactica { get; set; } = ConfiguracionTactica.Predeterminada;
    public List<VistaMision> Misiones { get; } = [];
    public HashSet<string> MisionesHechas { get; } = [];
    public int NivelOficio { get; set; }
    public long? Objetivo { get; set; }
    public long UltimoPasoMs { get; set; } = long.MinValue / 2;
    public long CosteUltimoPasoMs { get; set; }
    public long RecargaHastaMs { get; set; }
    public int FallosMejora { get; set; }

    public AtributosEquipo Atributos => Bolsa.Where(p => p.Puesta is not null).Aggregate(default(AtributosEquipo), (a, p) => a + p.Efectivos);
    public int VidaMaxima => Almacen.VidaBase + Atributos.Vida;
    public int Peso => ReglasPeso.Total(Bolsa.Select(p => (p.Articulo.Peso, p.Cantidad)));
    public long Monedas => Bolsa.Where(p => p.Articulo.Id == "moneda").Sum(p => p.Cantidad);

    public ResumenPersonajeCuenta Resumen => new(Id, Nombre, Vocacion, Origen, Nivel, UltimaConexionUnixSegundos) { Apariencia = Apariencia };

    public EntidadMundo Entidad => new(Cuenta.Id, Nombre, Posicion, Orientacion, Vida, VidaMaxima, false, FormasPersonaje.De(Vocacion), Apariencia);
}

/// <summary>Una criatura o un PNJ de la zona.</summary>
public sealed class Criatura
{
    public required long Id { get; init; }
    public required string Nombre { get; init; }
    public required FormaCriatura Forma { get; init; }
    public required Posicion Posicion { get; init; }
    public int VidaMaxima { get; init; } = 40;
    public int Vida { get; set; } = 40;

    public EntidadMundo Entidad => new(Id, Nombre, Posicion, Direccion.Sur, Vida, VidaMaxima, true, Forma, AparienciaPersonaje.DeSerie);
}

public sealed class Grupo
{
    public required long Lider { get; set; }
    public List<long> Miembros { get; } = [];
    public ReglaBotin Regla { get; set; } = ReglaBotin.NecesidadCodicia;
}

/// <summary>Todo lo que el suplente recuerda mientras corre; nada sobrevive a su proceso.</summary>
public sealed partial class Almacen
{
    public const int VidaBase = 100;
    public const int VigorBase = 50;
    public static readonly Posicion Salida = new(3, 4);
    public const string Zona = "puerto_inicial";
    public const string PlanoVisual = """{"version":1,"bioma":"puerto","semilla":0}""";

    /// <summary>La zona: . suelo, c camino, # muro, A árbol, ~ agua.</summary>
    public static readonly string[] Filas =
    [
        "################",
        "#..A.......A...#",
        "#..............#",
        "#...cccccccc...#",
        "#..........c...#",
        "#..A.......c.A.#",
        "#..........c...#",
        "#~~~.......c...#",
        "#~~~...........#",
        "################",
    ];

    public static readonly MapaZona Mapa = new(Zona, 0, Filas);

    /// <summary>La cueva del troll bajo el puerto, aquí sin criaturas.</summary>
    public const string ZonaCueva = "cueva_troll";
    public static readonly string[] FilasCueva = ["######", "#....#", "#....#", "######"];
    public static readonly Dictionary<string, (string[] Filas, MapaZona Mapa)> Zonas = new()
    {
        [Zona] = (Filas, Mapa),
        [ZonaCueva] = (FilasCueva, new(ZonaCueva, 0, FilasCueva)),
    };

    /// <summary>Casillas de paso: quien las pisa entra en la otra zona, en su casilla de llegada.</summary>
    public static readonly Dictionary<(string Zona, Posicion Casilla), (string Zona, Posicion Llegada)> Pasos = new()
    {
        [(Zona, new(14, 8))] = (ZonaCueva, new(2, 1)),
        [(ZonaCueva, new(1, 1))] = (Zona, new(13, 8)),
    };

    /// <summary>La ficha del encargo, la misma que empaqueta el cliente (004_Cliente/Datos/misiones/espadin.json).</summary>
    public static readonly JsonElement FichaEncargo = JsonDocument.Parse(typeof(Almacen).Assembly.GetManifestResourceStream("espadin.json")!).RootElement;

    /// <summary>Los pasos del encargo, uno por objetivo de su ficha: su zona, su casilla y si se cumple venciendo
    /// al encuentro de esa casilla (si no, usándola).</summary>
    public static readonly (string Zona, Posicion Punto, bool Encuentro)[] ObjetivosEncargo =
    [
        .. from o in FichaEncargo.GetProperty("objetivos").EnumerateArray()
           let p = o.GetProperty("punto")
           select (p.GetProperty("zonaId").GetString()!, new Posicion(p.GetProperty("x").GetInt32(), p.GetProperty("y").GetInt32(),
               (sbyte)p.GetProperty("piso").GetInt32()), o.TryGetProperty("encuentroId", out _)),
    ];

    public static readonly IReadOnlyDictionary<string, Articulo> Catalogo = new Articulo[]
    {
        new("moneda", ClaseObjeto.Moneda, 0, 1),
        new("espada_corta", ClaseObjeto.Arma, 120, 40, new(6, 0, 0, 0), 50),
        new("jubon_cuero", ClaseObjeto.Armadura, 200, 30, new(0, 4, 10, 0), 60),
        new("daga_hierro", ClaseObjeto.Arma, 80, 25, new(4, 0, 0, 0), 40),
        new("pocion_menor", ClaseObjeto.Consumible, 10, 5),
        new("piel_lobo", ClaseObjeto.Material, 30, 3),
        new("lingote_hierro", ClaseObjeto.Material, 50, 6),
        new("bolsa_cuero", ClaseObjeto.Material, 20, 10, Capacidad: 8),
    }.ToDictionary(a => a.Id);

    public Dictionary<string, Cuenta> Cuentas { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Criatura> Criaturas { get; } = [];
    public List<ObjetoSueloVista> Suelo { get; } = [];
    public List<Grupo> Grupos { get; } = [];
    /// <summary>Invitaciones de grupo pendientes: invitado → quien invita.</summary>
    public Dictionary<long, long> Invitaciones { get; } = [];
    public long Denuncias { get; set; }
    private long _siguienteId;

    public Almacen()
    {
        Criaturas.Add(new Criatura { Id = 1_000_001, Nombre = "criatura.lobo_gris.nombre", Forma = FormaCriatura.Lobo, Posicion = new(9, 6) });
        Criaturas.Add(new Criatura { Id = 1_000_002, Nombre = "npc.capitana_puerto.nombre", Forma = FormaCriatura.NpcCapitanaPuerto, Posicion = new(6, 2) });
    }

    public Criatura Tendero => Criaturas[1];

    public long NuevoId() => ++_siguienteId;

    public Cuenta? CuentaDe(long id) => Cuentas.Values.FirstOrDefault(c => c.Id == id);

    public Personaje? PersonajeDe(long cuentaId) => CuentaDe(cuentaId)?.EnMundo;

    /// <summary>La criatura o el personaje en el mundo con ese id, como entidad.</summary>
    public EntidadMundo? EntidadDe(long id) => Criaturas.FirstOrDefault(c => c.Id == id)?.Entidad ?? PersonajeDe(id)?.Entidad;

    public Pieza Dar(Personaje personaje, string objetoId, long cantidad)
    {
        var articulo = Catalogo[objetoId];
        var apilada = articulo.SeApila
            ? personaje.Bolsa.FirstOrDefault(p => p.Articulo == articulo && p.ContenedorId == 0) : null;
        if (apilada is not null) { apilada.Cantidad += cantidad; return apilada; }
        var pieza = new Pieza { Id = NuevoId(), Articulo = articulo, Cantidad = cantidad, Durabilidad = articulo.Durabilidad,
            Posicion = SiguientePosicion(personaje, 0) };
        personaje.Bolsa.Add(pieza);
        return pieza;
    }

    /// <summary>La casilla que toma lo que entra en un contenedor (0, la bolsa): la siguiente a la última ocupada.</summary>
    public static int SiguientePosicion(Personaje personaje, long contenedorId) =>
        personaje.Bolsa.Where(p => p.ContenedorId == contenedorId).Select(p => p.Posicion).DefaultIfEmpty(-1).Max() + 1;

    /// <summary>Quita unidades de una pieza concreta; sin unidades, sale de la bolsa.</summary>
    public static void Quitar(Personaje personaje, Pieza pieza, long cantidad)
    {
        pieza.Cantidad -= cantidad;
        if (pieza.Cantidad == 0) personaje.Bolsa.Remove(pieza);
    }

    /// <summary>Quita unidades de un objeto de la bolsa; false si no llegan.</summary>
    public static bool Quitar(Personaje personaje, string objetoId, long cantidad)
    {
        var libres = personaje.Bolsa.Where(p => p.Articulo.Id == objetoId && p.Puesta is null).ToList();
        if (libres.Sum(p => p.Cantidad) < cantidad) return false;
        foreach (var pieza in libres)
        {
            var tomar = Math.Min(cantidad, pieza.Cantidad);
            pieza.Cantidad -= tomar;
            cantidad -= tomar;
            if (pieza.Cantidad == 0) personaje.Bolsa.Remove(pieza);
        }
        return true;
    }
}
