using MelviVia.Reglas.Social;

using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Conteos por estado a partir de la lista completa recibida del servidor.</summary>
public readonly record struct ContadoresAmigos(int Todos, int EnLinea, int Desconectados, int Ocupados, int Ausentes);

/// <summary>Página visible de la pestaña Amigos ya filtrada y ordenada para la interfaz.</summary>
public sealed record PaginaAmigos(
    IReadOnlyList<VistaAmigo> Filas,
    ContadoresAmigos Contadores,
    int TotalFiltrado,
    int Pagina,
    int Paginas);

/// <summary>
/// Protege el criterio de negocio del cliente para presencia de amigos antes de pintarla en la interfaz.
/// </summary>
public static class ModeloPanelAmigos
{
    /// <summary>
    /// Proyecta una lista ya obtenida del servidor para mostrar una página sin inventar datos distintos.
    /// </summary>
    public static PaginaAmigos Proyectar(
        IReadOnlyList<VistaAmigo> fuente,
        string busqueda,
        FiltroPresenciaAmigos filtro,
        OrdenAmigos orden,
        int pagina,
        int porPagina,
        Func<VistaAmigo, string> traducirUbicacion)
    {
        ArgumentNullException.ThrowIfNull(fuente);
        ArgumentNullException.ThrowIfNull(traducirUbicacion);
        if (porPagina <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(porPagina));
        }

        // Counts come from the full source before filtering and search, so the tab totals never
        // shrink while the user types. Busy and away count only online friends, the same rule
        // CumpleFiltro applies.
        var contadores = new ContadoresAmigos(
            fuente.Count,
            fuente.Count(a => a.EnLinea),
            fuente.Count(a => !a.EnLinea),
            fuente.Count(a => a.EnLinea && a.Actividad == ActividadSocial.EnCombate),
            fuente.Count(a => a.EnLinea && a.Actividad == ActividadSocial.Oculta));

        IEnumerable<VistaAmigo> consulta = fuente.Where(amigo => CumpleFiltro(amigo, filtro));
        // busqueda must not be null. A query of only spaces applies no text filter.
        busqueda = busqueda.Trim();
        if (busqueda.Length > 0)
        {
            consulta = consulta.Where(amigo => new[] { amigo.Nombre, amigo.Vocacion, amigo.GremioNombre, traducirUbicacion(amigo) }
                .Any(campo => campo.Contains(busqueda, StringComparison.OrdinalIgnoreCase)));
        }

        // Every order breaks ties by name without case, so rows with equal keys keep a stable
        // position between refreshes.
        consulta = orden switch
        {
            OrdenAmigos.Nivel => consulta.OrderByDescending(a => a.Nivel).ThenBy(a => a.Nombre, StringComparer.OrdinalIgnoreCase),
            OrdenAmigos.Estado => consulta.OrderBy(a => RangoEstado(a)).ThenBy(a => a.Nombre, StringComparer.OrdinalIgnoreCase),
            OrdenAmigos.UltimaConexion => consulta.OrderByDescending(a => a.UltimaConexionUnixMs).ThenBy(a => a.Nombre, StringComparer.OrdinalIgnoreCase),
            _ => consulta.OrderBy(a => a.Nombre, StringComparer.OrdinalIgnoreCase)
        };

        // Materialized once so the total and the page slice do not run the query twice.
        var todos = consulta.ToArray();
        // There is always at least one page. For example, 0 results gives 1 page, and 25 results
        // at 10 per page gives 3.
        int paginas = Math.Max(1, (int)Math.Ceiling(todos.Length / (double)porPagina));
        // An out-of-range page shows the nearest valid one. For example, -1 becomes 0, and 5 with
        // 3 pages becomes 2.
        pagina = Math.Clamp(pagina, 0, paginas - 1);
        var filas = todos.Skip(pagina * porPagina).Take(porPagina).ToArray();
        return new PaginaAmigos(filas, contadores, todos.Length, pagina, paginas);
    }

    /// <summary>Ordena estados para mostrar primero a quienes pueden recibir invitaciones.</summary>
    public static int RangoEstado(VistaAmigo amigo)
    {
        // Offline friends always rank last, whatever their last activity.
        if (!amigo.EnLinea)
        {
            return 3;
        }

        return amigo.Actividad switch
        {
            ActividadSocial.Oculta => 2,
            ActividadSocial.EnCombate => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Any other filter value shows everyone.
    /// </summary>
    private static bool CumpleFiltro(VistaAmigo amigo, FiltroPresenciaAmigos filtro) => filtro switch
    {
        FiltroPresenciaAmigos.EnLinea => amigo.EnLinea,
        FiltroPresenciaAmigos.Desconectados => !amigo.EnLinea,
        FiltroPresenciaAmigos.Ocupados => amigo.EnLinea && amigo.Actividad == ActividadSocial.EnCombate,
        FiltroPresenciaAmigos.Ausentes => amigo.EnLinea && amigo.Actividad == ActividadSocial.Oculta,
        _ => true
    };
}
