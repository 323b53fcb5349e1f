using Objetos = MelviVia.Reglas.Objetos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Describe una línea del inventario.</summary>
public sealed record LineaInventario(
    string ObjetoId,
    long PiezaId,
    long Cantidad,
    long Equipados,
    int PesoUnitario,
    Objetos.AtributosEquipo Estadisticas,
    int Durabilidad,
    int DurabilidadMaxima,
    int Mejora,
    string Vinculacion,
    Objetos.RanuraEquipo? Ranura,
    int NivelObjeto = 0);
