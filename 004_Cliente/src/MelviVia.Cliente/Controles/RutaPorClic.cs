using System.Collections.Generic;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Controles;

/// <summary>
/// Busca el camino de tiles que seguirá el personaje al hacer clic en el tablero.
///
/// Es una función pura del modelo del mundo y se prueba sin motor. Los pasos se comprueban con
/// <see cref="ReglasMovimiento.Comprobar"/>.
/// </summary>
public static class RutaPorClic
{
    /// <summary>Límite duro de pasos de una ruta.</summary>
    public const int MaximoPasos = 40;

    /// <summary>Límite de nodos a expandir en una búsqueda.</summary>
    public const int MaximoNodos = 6000;

    /// <summary>
    /// La ruta para ir de <paramref name="desde"/> a <paramref name="hasta"/>.
    /// </summary>
    /// <param name="mapa">El mapa de la zona.</param>
    /// <param name="desde">De dónde sale el personaje.</param>
    /// <param name="hasta">Adónde se quiere llegar.</param>
    /// <param name="alLado">
    /// Si vale, se llega estando al lado del destino en lugar de encima de él.
    /// </param>
    /// <param name="ocupada">Opcional: dice qué casillas están ocupadas.</param>
    /// <returns>
    /// Los pasos a dar, en orden, sin incluir <paramref name="desde"/>; vacía si ya se ha llegado;
    /// <c>null</c> si no hay camino dentro de <see cref="MaximoPasos"/> o se desborda
    /// <see cref="MaximoNodos"/>.
    /// </returns>
    public static IReadOnlyList<Posicion>? Buscar(MapaZona mapa, Posicion desde, Posicion hasta,
        bool alLado, System.Func<Posicion, bool>? ocupada = null)
    {
        System.ArgumentNullException.ThrowIfNull(mapa);

        // With alLado, only a tile at distance exactly 1 counts as arrival. Standing on the
        // destination does not.
        bool Llega(Posicion g) => alLado ? g.DistanciaEn(hasta) == 1 : g == hasta;

        // Routes never change floor. A destination off the map yields null before any search.
        if (desde.Piso != hasta.Piso || !mapa.Contiene(hasta)) return null;
        // Here a distance of 0 also counts as arrived with alLado, so an empty list comes back
        // instead of a step off the destination.
        if (alLado ? desde.DistanciaEn(hasta) <= 1 : desde == hasta)
            return System.Array.Empty<Posicion>();

        // A destination farther than the step limit yields null without searching.
        if (desde.DistanciaEn(hasta) > MaximoPasos) return null;

        // A* search. mejor holds the cheapest known cost from the origin, quedan the steps of that
        // same path and previa the tile before. The priority is cost plus Estimar.
        var pendientes = new PriorityQueue<Posicion, long>();
        var mejor = new Dictionary<Posicion, long> { [desde] = 0 };
        var quedan = new Dictionary<Posicion, int> { [desde] = 0 };
        var previa = new Dictionary<Posicion, Posicion>();
        pendientes.Enqueue(desde, Estimar(desde, hasta, alLado));

        int expandidos = 0;
        while (pendientes.TryDequeue(out Posicion en, out _))
        {
            // The goal is tested when a tile is taken out, not when it is queued, so the first
            // arrival taken out is the one with the lowest priority.
            if (Llega(en)) return Reconstruir(previa, desde, en);
            // Older queue entries stay when a tile improves, so the same tile can be taken out and
            // counted more than once.
            if (++expandidos > MaximoNodos) return null;
            // A tile already MaximoPasos steps from the origin is not expanded, so no returned
            // route is longer than that.
            if (quedan[en] >= MaximoPasos) continue;

            foreach (Direccion d in Direcciones.Todas)
            {
                if (ReglasMovimiento.Comprobar(mapa, en, d, ocupada) != ReglasMovimiento.Resultado.Permitido) continue;

                var nueva = en.Desplazar(d);
                long coste = mejor[en] + ReglasMovimiento.CosteDe(d);
                // On equal cost the path found first is kept.
                if (mejor.TryGetValue(nueva, out long previo) && previo <= coste) continue;

                mejor[nueva] = coste;
                // The step count follows the cheapest path, which may have more steps than the
                // shortest one.
                quedan[nueva] = quedan[en] + 1;
                previa[nueva] = en;
                pendientes.Enqueue(nueva, coste + Estimar(nueva, hasta, alLado));
            }
        }
        return null;
    }

    /// <summary>
    /// La dirección del paso que lleva de <paramref name="desde"/> a <paramref name="hacia"/>.
    /// </summary>
    /// <param name="desde">De dónde sale el personaje.</param>
    /// <param name="hacia">La casilla vecina a la que se quiere ir.</param>
    /// <returns>La dirección, o <c>null</c> si no son vecinas en el mismo piso.</returns>
    public static Direccion? DireccionHacia(Posicion desde, Posicion hacia)
    {
        if (desde.Piso != hacia.Piso || desde.DistanciaEn(hacia) != 1) return null;
        // Returns the first direction of Direcciones.Todas whose step lands on hacia.
        foreach (Direccion d in Direcciones.Todas)
            if (desde.Desplazar(d) == hacia) return d;
        return null;
    }

    /// <summary>Cota optimista del coste hasta el destino.</summary>
    private static long Estimar(Posicion p, Posicion hasta, bool alLado)
    {
        // Diagonals cover min(dx, dy) and straight steps cover the rest. Example: dx 5, dy 2 gives
        // 2 diagonal and 3 base steps.
        int dx = System.Math.Abs(p.X - hasta.X);
        int dy = System.Math.Abs(p.Y - hasta.Y);

        int diag = System.Math.Min(dx, dy);
        int rectos = System.Math.Max(dx, dy) - diag;
        long cota = diag * (long)ReglasMovimiento.MilisegundosPasoDiagonal + rectos * (long)ReglasMovimiento.MilisegundosPasoBase;

        // When stopping beside the target, one diagonal step is taken off the bound, which never
        // goes below 0.
        return alLado ? System.Math.Max(0, cota - ReglasMovimiento.MilisegundosPasoDiagonal) : cota;
    }

    /// <summary>Recorre <paramref name="previa"/> desde el final hasta el origen.</summary>
    /// <param name="previa">El nodo anterior de cada uno ya abierto.</param>
    /// <param name="desde">El origen, que no llega a estar como clave.</param>
    /// <param name="final">El último nodo alcanzado.</param>
    /// <returns>Los pasos en orden, sin el origen.</returns>
    private static IReadOnlyList<Posicion> Reconstruir(IReadOnlyDictionary<Posicion, Posicion> previa,
        Posicion desde, Posicion final)
    {
        var inverso = new List<Posicion>();
        // Walks back through previa to the origin. Every tile on the chain other than desde must
        // be a key.
        for (Posicion p = final; p != desde; p = previa[p]) inverso.Add(p);
        inverso.Reverse();
        return inverso;
    }

    /// <summary>
    /// Ruta sobre una rejilla de casillas pisables hasta quedar al lado de <paramref name="hasta"/>.
    /// Un paso en diagonal sólo se da si las dos casillas rectas que lo forman también se pisan.
    /// </summary>
    public static IReadOnlyList<Posicion>? CaminoGuia(int ancho, int alto, System.Func<int, int, bool> pisable,
        Posicion desde, Posicion hasta, int maximoNodos = 60000)
    {
        // Bounds are checked first, so pisable is only called with coordinates inside ancho ×
        // alto.
        bool Pisa(Posicion f) => f.X >= 0 && f.Y >= 0 && f.X < ancho && f.Y < alto && pisable(f.X, f.Y);
        System.ArgumentNullException.ThrowIfNull(pisable);

        if (desde.Piso != hasta.Piso) return null;
        // Unlike Buscar, standing on the destination also counts as arrived, here and in the loop.
        if (desde.DistanciaEn(hasta) <= 1) return System.Array.Empty<Posicion>();

        var pendientes = new PriorityQueue<Posicion, long>();
        var mejor = new Dictionary<Posicion, long> { [desde] = 0 };
        var previa = new Dictionary<Posicion, Posicion>();
        pendientes.Enqueue(desde, Estimar(desde, hasta, true));

        int expandidos = 0;
        while (pendientes.TryDequeue(out Posicion en, out _))
        {
            // Se llega al quedar al lado del destino.
            if (en.DistanciaEn(hasta) <= 1) return Reconstruir(previa, desde, en);
            // There is no step limit here. Only maximoNodos bounds the search.
            if (++expandidos > maximoNodos) return null;

            foreach (Direccion d in Direcciones.Todas)
            {
                // The destination tile of the step must itself be walkable, diagonal or not.
                if (!Pisa(en.Desplazar(d))) continue;
                if (Direcciones.EsDiagonal(d))
                {
                    // La diagonal no corta esquinas: las dos casillas rectas han de pisarse.
                    (Direccion a, Direccion b) = Direcciones.Componentes(d);
                    if (!Pisa(en.Desplazar(a)) || !Pisa(en.Desplazar(b))) continue;
                }

                var nueva = en.Desplazar(d);
                long coste = mejor[en] + ReglasMovimiento.CosteDe(d);
                if (mejor.TryGetValue(nueva, out long previo) && previo <= coste) continue;

                mejor[nueva] = coste;
                previa[nueva] = en;
                pendientes.Enqueue(nueva, coste + Estimar(nueva, hasta, true));
            }
        }
        return null;
    }

}
