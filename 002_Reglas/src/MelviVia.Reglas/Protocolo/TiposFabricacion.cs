using MelviVia.Reglas.Profesiones;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// La confirmación de una fabricación: si se aceptó, la clave del resultado,
/// la pieza y la cola implicadas, sus estadísticas y las entregas.
/// </summary>
public sealed record ConfirmacionFabricacion(
    bool Aceptada,
    string Clave,
    long PiezaId = 0,
    long ColaId = 0,
    EstadisticasPieza Estadisticas = default,
    IReadOnlyList<VistaIngredienteFabricacion>? Entregas = null)
{
}

/// <summary>Petición de fabricación: la operación, la profesión o receta, las unidades y el material de cada ranura.</summary>
public sealed record PeticionFabricacion(
    OperacionFabricacion Operacion,
    string Id,
    int Unidades,
    IReadOnlyDictionary<string, string> Materiales);

/// <summary>Un objeto y su cantidad, como ingrediente de una receta o como entrega.</summary>
public sealed record VistaIngredienteFabricacion(string ObjetoId, int Cantidad);

/// <summary>Lo que el jugador ve de la fabricación: profesiones, recetas, lotes en cola y materiales conocidos.</summary>
public sealed record VistaFabricacion(
    IReadOnlyList<VistaProfesionFabricacion> Profesiones,
    IReadOnlyList<VistaRecetaFabricacion> Recetas,
    IReadOnlyList<VistaLoteFabricacion> Lotes,
    IReadOnlyList<MaterialArtesano> Materiales);

/// <summary>Una profesión del personaje: nivel (0 = sin aprender) y si tiene la maestría.</summary>
public sealed record VistaProfesionFabricacion(string Id, string NombreClave, int Nivel, bool Maestria);

/// <summary>
/// Una receta: requisitos, si va por lotes (con su duración por unidad), lo que produce, las cifras base
/// de la pieza, los ingredientes fijos por unidad y las ranuras donde el artesano elige material.
/// </summary>
public sealed record VistaRecetaFabricacion(
    string Id,
    string NombreClave,
    string ProfesionId,
    int NivelRequerido,
    bool ExigeMaestria,
    bool PorLotes,
    int SegundosPorUnidad,
    int Cantidad,
    EstadisticasPieza Base,
    IReadOnlyList<VistaIngredienteFabricacion> Ingredientes,
    IReadOnlyList<VistaRanuraFabricacion> Ranuras);

/// <summary>Una ranura de material de la receta con los materiales que admite.</summary>
public sealed record VistaRanuraFabricacion(string Id, string NombreClave, int Cantidad, IReadOnlyList<string> Alternativas);

/// <summary>Un lote en cola: unidades pedidas, ya entregadas y cuándo termina.</summary>
public sealed record VistaLoteFabricacion(string RecetaId, int Unidades, int Entregadas, long TerminaUnixMs);
