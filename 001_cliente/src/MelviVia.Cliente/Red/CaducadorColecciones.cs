using System;
using System.Collections.Generic;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La purga de colecciones del cliente cuyo valor lleva su propia hora de vencimiento: retira
/// las entradas vencidas respecto de <c>ahoraMs</c>. Estático y sin estado.
/// </summary>
internal static class CaducadorColecciones
{
    /// <summary>
    /// Retira los pares del diccionario cuyo vencimiento —del valor— ya pasó; devuelve cuántos
    /// retiró.
    /// </summary>
    internal static int RetirarDiccionario<TKey, TValue>(
        Dictionary<TKey, TValue> origen,
        List<TKey> claves,
        ulong ahoraMs,
        Func<TValue, ulong> vencimiento)
        where TKey : notnull
    {
        ArgumentNullException.ThrowIfNull(origen);
        ArgumentNullException.ThrowIfNull(claves);
        ArgumentNullException.ThrowIfNull(vencimiento);
        // Las claves de las vencidas se acumulan en la lista del llamador, que puede reutilizarla
        // entre barridos.
        claves.Clear();
        foreach (var (clave, valor) in origen)
        {
            // An entry counts as expired when its expiry equals the current time, e.g. expiry 1000
            // at ahoraMs 1000.
            if (vencimiento(valor) <= ahoraMs)
            {
                claves.Add(clave);
            }
        }

        // Removal waits until the scan has finished, so the dictionary is never changed while it
        // is being enumerated.
        foreach (var clave in claves)
        {
            origen.Remove(clave);
        }

        // Keys are unique, so the count equals the entries removed, and claves still holds those
        // keys on return.
        return claves.Count;
    }

    /// <summary>
    /// Retira los elementos de la lista cuyo vencimiento ya pasó; devuelve cuántos retiró.
    /// </summary>
    internal static int RetirarLista<T>(List<T> origen, ulong ahoraMs, Func<T, ulong> vencimiento)
    {
        ArgumentNullException.ThrowIfNull(origen);
        ArgumentNullException.ThrowIfNull(vencimiento);
        var retirados = 0;
        // A la inversa, que cada remoción no desplace por debajo del índice ya visto.
        for (var i = origen.Count - 1; i >= 0; i--)
        {
            // The same rule as for the dictionary: an expiry equal to ahoraMs is removed too.
            if (vencimiento(origen[i]) <= ahoraMs)
            {
                origen.RemoveAt(i);
                retirados++;
            }
        }

        return retirados;
    }
}
