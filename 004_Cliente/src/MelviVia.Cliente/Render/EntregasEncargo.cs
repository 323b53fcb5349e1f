using System;
using System.Collections.Generic;
using System.Linq;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Render;

/// <summary>Los encargos recién entregados y las líneas de su anuncio.</summary>
internal static class EntregasEncargo
{
    /// <summary>
    /// Los ids de las misiones que están completadas en <paramref name="actuales"/> y no lo estaban en
    /// <paramref name="previas"/>; sin lista previa, o vacía (se acaba de entrar al mundo y aún no llegó la
    /// primera), no hay ninguna nueva: lo completado antes no se anuncia como entregado ahora.
    /// </summary>
    public static IEnumerable<string> Nuevas(IReadOnlyList<VistaMision>? previas, IReadOnlyList<VistaMision> actuales)
    {
        if (previas is not { Count: > 0 })
            return [];
        var yaCompletadas = previas.Where(m => m.Completada).Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        return actuales.Where(m => m.Completada && !yaCompletadas.Contains(m.Id)).Select(m => m.Id).ToArray();
    }

    /// <summary>Las líneas de la recompensa: una por objeto y, si la hay, la de la experiencia.</summary>
    public static IEnumerable<string> Lineas(RecompensaEncargo recompensa,
        Func<string, long, string> lineaObjeto, Func<long, string> lineaExperiencia)
    {
        foreach (var (objetoId, cantidad) in recompensa.Objetos)
            yield return lineaObjeto(objetoId, cantidad);
        if (recompensa.Experiencia > 0)
            yield return lineaExperiencia(recompensa.Experiencia);
    }
}
