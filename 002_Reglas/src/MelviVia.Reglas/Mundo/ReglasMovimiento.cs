using System;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// La autoridad de movimiento: qué paso se acepta, cuánto cuesta y cuándo vuelve a poder
/// darse.
/// </summary>
public static class ReglasMovimiento
{
    /// <summary>
    /// Tiempo de un paso base, en milisegundos.
    /// </summary>
    public const int MilisegundosPasoBase = 833;

    /// <summary>
    /// Tiempo de un paso diagonal: √2 × <see cref="MilisegundosPasoBase"/>, redondeado.
    /// </summary>
    public const int MilisegundosPasoDiagonal = 1178;

    /// <summary>
    /// Margen que el servidor concede a la recarga respecto del coste exigible del paso
    /// anterior.
    /// </summary>
    public const int ToleranciaLlegadaMs = 60;

    /// <summary>
    /// Factor de recarga: <c>peso × (100 + ralentización) ÷ (100 + aceleración)</c>, con
    /// ralentización y aceleración acotadas a <c>[0, 200]</c> y un mínimo de un tercio.
    /// </summary>
    public static double FactorRecarga(double penalizacionPeso, int ralentizacion, int aceleracion) =>
        Math.Max(
            1.0 / 3,
            penalizacionPeso * (100 + Math.Clamp(ralentizacion, 0, 200))
            / (100 + Math.Clamp(aceleracion, 0, 200)));

    /// <summary>
    /// Coste en milisegundos de un paso en la dirección indicada.
    /// </summary>
    public static int CosteDe(Direccion direccion) =>
        Direcciones.EsDiagonal(direccion) ? MilisegundosPasoDiagonal : MilisegundosPasoBase;

    /// <summary>
    /// Decide si un paso en la dirección indicada es viable, sin mirar el tiempo. Para un
    /// diagonal comprueba antes el destino y sólo después las dos casillas intermedias. La
    /// ocupación del destino sólo se mira si se indica <paramref name="ocupada"/>.
    /// </summary>
    public static Resultado Comprobar(MapaZona mapa, Posicion desde, Direccion direccion, Func<Posicion, bool>? ocupada = null)
    {
        // The destination is checked before the corner cells. If the destination is blocked, the
        // result is TerrenoBloqueado even when a corner is blocked too.
        var destino = desde.Desplazar(direccion);
        // Out-of-bounds is reported before anything is asked about terrain at the destination.
        if (!mapa.Contiene(destino))
        {
            return Resultado.FueraDelMapa;
        }
        if (!mapa.EsTransitable(destino))
        {
            return Resultado.TerrenoBloqueado;
        }
        if (Direcciones.EsDiagonal(direccion))
        {
            // Both orthogonal cells beside a diagonal must be passable. If either one is blocked,
            // the diagonal is rejected, so a step cannot cut a corner.
            var (primera, segunda) = Direcciones.Componentes(direccion);
            if (!mapa.EsTransitable(desde.Desplazar(primera)) ||
                !mapa.EsTransitable(desde.Desplazar(segunda)))
            {
                return Resultado.EsquinaInvalida;
            }
        }
        // Occupancy is tested last and only if a callback is given. With a null callback, an
        // occupied destination still returns Permitido.
        return ocupada != null && ocupada(destino) ? Resultado.CasillaOcupada : Resultado.Permitido;
    }

    /// <summary>
    /// Coste de un paso bajo una penalización de peso, con un mínimo de un tercio y truncado
    /// a entero.
    /// </summary>
    public static long CostePaso(Direccion direccion, double penalizacion) =>
        (long)(CosteDe(direccion) * Math.Max(1.0 / 3, penalizacion));

    /// <summary>
    /// Indica si la recarga del paso anterior se ha cumplido en el instante dado.
    /// </summary>
    public static bool RecargaCumplida(long ultimoPasoMs, long ahoraMs, long costeUltimoPasoMs) =>
        ahoraMs - ultimoPasoMs >= costeUltimoPasoMs;

    /// <summary>
    /// Sobrecarga con el coste de cada dirección sin penalización de peso.
    /// </summary>
    public static bool RecargaCumplida(long ultimoPasoMs, long ahoraMs, Direccion direccion) =>
        RecargaCumplida(ultimoPasoMs, ahoraMs, CostePaso(direccion, 1));

    /// <summary>
    /// Misma recarga, cobrando el coste de cada dirección bajo el peso del personaje.
    /// </summary>
    public static bool RecargaCumplida(long ultimoPasoMs, long ahoraMs, Direccion direccion, double penalizacionPeso) =>
        RecargaCumplida(ultimoPasoMs, ahoraMs, CostePaso(direccion, penalizacionPeso));

    /// <summary>
    /// La misma recarga con la holgura de llegada del servidor.
    /// </summary>
    public static bool RecargaCumplidaEnServidor(long ultimoPasoMs, long ahoraMs, long costeUltimoPasoMs) =>
        ahoraMs - ultimoPasoMs >= costeUltimoPasoMs - ToleranciaLlegadaMs;

    /// <summary>
    /// Instante de llegada exigido a un paso aceptado: ahora, o el final del paso anterior
    /// si todavía no ha llegado.
    /// </summary>
    public static long CobrarPaso(long ultimoPasoMs, long ahoraMs, long costeUltimoPasoMs) =>
        Math.Max(ahoraMs, ultimoPasoMs + costeUltimoPasoMs);

    /// <summary>
    /// Qué decide la autoridad sobre un paso demandado.
    /// </summary>
    public enum Resultado
    {
        /// <summary>
        /// Comprobar only returns the first five values. It never returns EnRecarga or Inmovilizado
        /// because it does not look at time.
        /// </summary>
        Permitido,
        FueraDelMapa,
        TerrenoBloqueado,
        EsquinaInvalida,
        CasillaOcupada,
        EnRecarga,
        Inmovilizado,
    }
}
