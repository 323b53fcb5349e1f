using System;
using System.Collections.Generic;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Un número de daño flotante: dónde sale, cuánto es, con qué afinidad y
/// entre qué instantes se ve.
/// </summary>
public sealed record DanoFotograma(
    Posicion Donde,
    int Cantidad,
    Afinidad Afinidad,
    ulong DesapareceEnMs,
    bool AlPropio = false,
    ulong DesdeMs = 0);

/// <summary>
/// La barra de progreso de un canal, de <c>EmpiezaEnMs</c> a <c>TerminaEnMs</c>.
/// </summary>
public sealed record CanalizacionFotograma(
    long ObjetivoId, string Aviso, ulong EmpiezaEnMs, ulong TerminaEnMs)
{
    public float Progreso(ulong ahoraMs)
    {
        // When the end is not after the start, the duration is zero and the bar shows full instead
        // of dividing by zero.
        var duracion = TerminaEnMs > EmpiezaEnMs ? TerminaEnMs - EmpiezaEnMs : 0UL;
        if (duracion == 0UL)
        {
            return 1f;
        }
        // The subtraction is done in float, so an ahoraMs before the start gives a negative value
        // that clamps to 0 instead of wrapping as ulong. For example, start 1000, end 3000 and now
        // 2000 give 0.5, and now 500 gives 0.
        return Math.Clamp(((float)ahoraMs - EmpiezaEnMs) / duracion, 0f, 1f);
    }
}

/// <summary>
/// Un bocadillo de texto sobre una entidad, visible hasta <c>HastaMs</c>.
/// </summary>
public sealed record BurbujaFotograma(long Id, string Texto, ulong HastaMs);

/// <summary>
/// Un efecto de combate ya aterrizado en el blanco, con su intensidad, sus
/// acumulaciones y el instante en que expira.
/// </summary>
public sealed record EstadoCombateFotograma(
    long ObjetivoId, TipoEstadoCombate Tipo, int Intensidad, int Acumulaciones,
    ulong ExpiraEnMs)
{
    /// <summary>Cuánto queda, saturado entre 0 e <c>int.MaxValue</c>.</summary>
    public int RestanteMs(ulong ahoraMs) =>
        (int)Math.Clamp((double)ExpiraEnMs - ahoraMs, 0, int.MaxValue);
}

/// <summary>
/// Qué dibujar de cada superficie del mundo: el tile real si el nombre es un
/// tile conocido, si no el glifo de siempre. El <em>qué</em> sea un tile no se
/// decide aquí.
/// </summary>
public sealed record RepartoSuperficiesMundo(
    IReadOnlyList<(int X, int Y)> TerrenoTile,
    IReadOnlyList<(int X, int Y)> TerrenoFallback,
    IReadOnlyList<int> PropsTile,
    IReadOnlyList<int> PropsFallback);
