using MelviVia.Reglas.Combate;

namespace MelviVia.Reglas.Profesiones;

/// <summary>Qué aporta un material de la receta elegido por el artesano.</summary>
/// <param name="ObjetoId">El material (un objeto por su <c>Clave</c>).</param>
/// <param name="Desplazamiento">Lo que desplaza sobre las cifras de la receta calculadas.</param>
/// <param name="Afinidad">De qué elemento es la pieza si lo aporta este material; si son varios, cuenta el primero.</param>
public sealed record MaterialArtesano(string ObjetoId, DesplazamientoMaterial Desplazamiento, TipoDano? Afinidad = null);

/// <summary>Las cifras de una pieza fabricada: daño, armadura, vida y recurso, con la afinidad que tenga.</summary>
public readonly record struct EstadisticasPieza(int Dano, int Armadura, int Vida, int Recurso, TipoDano? Afinidad)
{
    /// <summary>El <c>Total</c> de la pieza: la suma de sus cuatro cifras.</summary>
    public int Total => Dano + Armadura + Vida + Recurso;
}

/// <summary>
/// Fabricar con reglas: la pieza de una receta se calcula, que las cifras base NO son la pieza. Los materiales que el
/// artesano le añade desplazan esas cifras en esa partida concreta; no cambian la receta ni lo aprendido.
/// </summary>
public static class ReglasFabricacion
{
    /// <summary>
    /// La pieza de una receta con los materiales elegidos puestos: lo que desplaza cada uno se suma a las cifras base
    /// de la receta y queda, por debajo del cero en cada cifra, en el cero (que no hay pieza con vida negativa).
    /// La <c>Afinidad</c> de la pieza es la de la base y, si no tiene, la del primer material que aporte una.
    /// </summary>
    public static EstadisticasPieza Calcular(
        EstadisticasPieza baseReceta,
        IEnumerable<MaterialArtesano> elegidos)
    {
        // The recipe's base figures seed the accumulator, so the materials' shifts are added to
        // them.
        var desplazamiento = new DesplazamientoMaterial(
            baseReceta.Dano, baseReceta.Armadura, baseReceta.Vida, baseReceta.Recurso);
        TipoDano? afinidad = baseReceta.Afinidad;
        foreach (var material in elegidos)
        {
            // No clamping happens while adding, only at the end, so a negative shift can be offset
            // by a later one. Base Vida 5 with shifts -8 then +4 gives 1, not 4.
            desplazamiento += material.Desplazamiento;
            // ??= keeps the first non-null affinity, and the base's affinity, if it has one,
            // always wins over every material.
            afinidad ??= material.Afinidad;
        }

        // With no materials this returns the base itself, with each figure below zero raised to
        // zero.
        return new EstadisticasPieza(
            Math.Max(0, desplazamiento.Dano),
            Math.Max(0, desplazamiento.Armadura),
            Math.Max(0, desplazamiento.Vida),
            Math.Max(0, desplazamiento.Recurso),
            afinidad);
    }
}
