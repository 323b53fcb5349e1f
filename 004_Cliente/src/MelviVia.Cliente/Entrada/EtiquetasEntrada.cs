/*
 * Maps each vocation and cultural origin to the translation keys for its name and description,
 * taken from the shared entry key catalog. Any value without a matching arm, including an
 * undefined number cast to the enum, throws ArgumentOutOfRangeException. A new enum member
 * therefore needs arms in both methods of its type.
 */
using System;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Cuentas;
using Claves = MelviVia.Reglas.ClavesTraduccion.Entrada;

namespace MelviVia.Cliente.Entrada;

/// <summary>Claves de traducción del nombre y la descripción de cada vocación y origen cultural.</summary>
internal static class EtiquetasEntrada
{
    /// <summary>
    /// Overloads are chosen by enum type, so Clave(Vocacion.Arcanista) resolves here and returns
    /// Claves.VocacionArcanista.
    /// </summary>
    internal static string Clave(Vocacion vocacion) => vocacion switch
    {
        Vocacion.Combatiente => Claves.VocacionCombatiente,
        Vocacion.Explorador => Claves.VocacionExplorador,
        Vocacion.Arcanista => Claves.VocacionArcanista,
        Vocacion.Custodio => Claves.VocacionCustodio,
        _ => throw new ArgumentOutOfRangeException(nameof(vocacion), vocacion, "vocacion sin etiqueta."),
    };

    /// <summary>
    /// Description keys are separate from name keys, so screens call both methods for one vocation.
    /// </summary>
    internal static string Descripcion(Vocacion vocacion) => vocacion switch
    {
        Vocacion.Combatiente => Claves.DescripcionCombatiente,
        Vocacion.Explorador => Claves.DescripcionExplorador,
        Vocacion.Arcanista => Claves.DescripcionArcanista,
        Vocacion.Custodio => Claves.DescripcionCustodio,
        _ => throw new ArgumentOutOfRangeException(nameof(vocacion), vocacion, "vocacion sin descripcion."),
    };

    internal static string Clave(OrigenCultural origen) => origen switch
    {
        OrigenCultural.Puerto => Claves.OrigenPuerto,
        OrigenCultural.Manglar => Claves.OrigenManglar,
        OrigenCultural.Volcanico => Claves.OrigenVolcanico,
        OrigenCultural.Cayos => Claves.OrigenCayos,
        _ => throw new ArgumentOutOfRangeException(nameof(origen), origen, "origen sin etiqueta."),
    };

    /// <summary>
    /// Like the other methods, this one throws for any origin that has no key, so nothing renders
    /// without a key.
    /// </summary>
    internal static string Descripcion(OrigenCultural origen) => origen switch
    {
        OrigenCultural.Puerto => Claves.DescripcionPuerto,
        OrigenCultural.Manglar => Claves.DescripcionManglar,
        OrigenCultural.Volcanico => Claves.DescripcionVolcanico,
        OrigenCultural.Cayos => Claves.DescripcionCayos,
        _ => throw new ArgumentOutOfRangeException(nameof(origen), origen, "origen sin descripcion."),
    };
}
