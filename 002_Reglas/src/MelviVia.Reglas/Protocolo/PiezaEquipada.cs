using Objetos = MelviVia.Reglas.Objetos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Describe una pieza equipada.</summary>
public sealed record PiezaEquipada(
    Objetos.RanuraEquipo Ranura,
    string ObjetoId,
    long PiezaId,
    Objetos.AtributosEquipo Estadisticas,
    int Durabilidad,
    int DurabilidadMaxima,
    int Mejora,
    string Vinculacion);
