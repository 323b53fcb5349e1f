namespace MelviVia.Reglas.Objetos;

/// <summary>
/// Una bolsa o un cofre: hasta cuántas filas caben y qué clases de objeto deja meter, o todas si
/// <c>ClasesAdmitidas</c> está vacío.
/// </summary>
public sealed record DefinicionContenedor(
    int Capacidad,
    IReadOnlySet<ClaseObjeto> ClasesAdmitidas)
{
    /// <summary>Si es de meter solo algunas clases.</summary>
    public bool EsEspecializado => ClasesAdmitidas.Count > 0;

    /// <summary>Si deja meter un objeto de esa clase: todos, o las suyas.</summary>
    public bool Admite(ClaseObjeto clase) => !EsEspecializado || ClasesAdmitidas.Contains(clase);
}

/// <summary>
/// Los límites de los contenedores: la capacidad de cada uno y la profundidad de bolsas dentro de bolsas.
/// </summary>
public static class ReglasContenedores
{
    /// <summary>Hasta donde llegan las bolsas dentro de bolsas: los niveles cero a cuatro.</summary>
    public const int ProfundidadMaxima = 4;

    /// <summary>Las filas que caben como mucho en cada contenedor.</summary>
    public const int CapacidadMaxima = 32;

    /// <summary>Si una capacidad que se declara se admite.</summary>
    public static bool CapacidadValida(int capacidad) => capacidad is >= 1 and <= CapacidadMaxima;

    /// <summary>Si un contenedor en esa profundidad se admite.</summary>
    public static bool ProfundidadValida(int profundidad) => profundidad is >= 0 and <= ProfundidadMaxima;
}
