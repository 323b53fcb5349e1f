namespace MelviVia.Reglas.Mundo;

/// <summary>Una pieza colocada por el autor en una capa de props.</summary>
public sealed record ColocacionPiezaAutor(
    string Instancia,
    string Pieza,
    float X,
    float Y,
    int Variante,
    bool Luz,
    bool Protegido = false,
    int RotacionCuartos = 0,
    (int X, int Y)? CeldaSuperficie = null);
/// <summary>
/// Record equality compares Elementos by reference, so layers with equal placements in separate
/// lists are not equal.
/// </summary>
public sealed record CapaPropsAutor(string Id, CapaVisual Capa, IReadOnlyList<ColocacionPiezaAutor> Elementos);
