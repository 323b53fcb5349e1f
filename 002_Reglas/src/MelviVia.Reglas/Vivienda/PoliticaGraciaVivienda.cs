/*
 * Groups three time spans for the grace process and checks whether they form a usable combination.
 */
using System;

namespace MelviVia.Reglas.Vivienda;

public readonly record struct PoliticaGraciaVivienda(
    TimeSpan TiempoHastaAviso,
    TimeSpan IntervaloAvisos,
    TimeSpan GraciaTrasAviso)
{
    /// <summary>
    /// TiempoHastaAviso may be zero, but both other spans must be strictly positive; a zero
    /// IntervaloAvisos makes it false.
    /// </summary>
    public bool EsValida =>
        TiempoHastaAviso >= TimeSpan.Zero
        && IntervaloAvisos > TimeSpan.Zero
        && GraciaTrasAviso > TimeSpan.Zero;
}
