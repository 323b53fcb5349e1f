using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La posición y la orientación del propio jugador según el cliente, su movimiento en curso y la predicción.
/// </summary>
public sealed class MovimientoPropioCliente
{
    /// <summary>Margen con que se encadenan dos pasos seguidos.</summary>
    internal const long MargenContinuidadMs = 20;

    public TramoMovimientoVisual MovimientoVisual { get; } = new();
    public Posicion Posicion { get; internal set; }
    public Direccion Orientacion { get; internal set; } = Direccion.Sur;
    public Posicion PosicionAnterior { get; internal set; }

    internal PrediccionMovimiento Prediccion { get; } = new();

    /// <summary>Cuándo empezó el último paso dado; nulo si todavía no hay ninguno.</summary>
    internal ulong? UltimoPasoMs { get; set; }

    /// <summary>Cuánto tarda el último paso usado, con su factor de recarga incluido. Cero antes del primero.</summary>
    internal long CosteUltimoPasoMs { get; set; }

    /// <summary>La aceleración que vive del camino propio, como el servidor lo ve.</summary>
    internal int Aceleracion { get; set; }

    /// <summary>Hasta cuándo obra, en el tiempo del cliente, la aceleración que se mira arriba.</summary>
    internal ulong AceleracionExpiraMs { get; set; }

    /// <summary>El instante exacto del vencimiento en el tiempo del <i>servidor</i>.</summary>
    internal long? AceleracionVenceServidorMs { get; set; }

    /// <summary>Se entra a un mapa: la predicción parte de donde el servidor dice que está.</summary>
    /// <param name="nuevaSesion">
    /// Si es el primer mapa de una sesión nueva: el último paso ha de quedar olvidado, que si no el plazo de
    /// recarga se liaría.
    /// </param>
    internal void Entrar(Posicion posicion, Direccion orientacion, bool nuevaSesion)
    {
        // Only a new session forgets the last step. Changing map mid-session keeps its timing, so
        // the recharge still applies across the change.
        if (nuevaSesion)
        {
            UltimoPasoMs = null;
            CosteUltimoPasoMs = 0;
        }
        Posicion = posicion;
        MovimientoVisual.Fijar(Posicion.X, Posicion.Y);
        Prediccion.Reiniciar();
        Aceleracion = 0;
        AceleracionExpiraMs = 0;
        AceleracionVenceServidorMs = null;
        PosicionAnterior = Posicion;
        Orientacion = orientacion;
    }

    /// <summary>La penalización de carga que el personaje lleva ahora mismo, con la aceleración aún viva.</summary>
    internal double Penalizacion(double penalizacionPeso, int ralentizacion, ulong ahoraMs)
    {
        // The acceleration counts only while its expiry is strictly later than now. From the
        // expiry instant onward it weighs zero.
        var aceleracion = AceleracionExpiraMs > ahoraMs ? Aceleracion : 0;
        return ReglasMovimiento.FactorRecarga(penalizacionPeso, ralentizacion, aceleracion);
    }

    /// <summary>Si ha madurado la recarga de <paramref name="ultimoPasoMs"/>, que es lo que decide dar el siguiente.</summary>
    internal static bool RecargaPasoCumplida(ulong? ultimoPasoMs, ulong ahoraMs, long costeUltimoPasoMs)
        => ultimoPasoMs is not { } ultimo || ReglasMovimiento.RecargaCumplida((long)ultimo, (long)ahoraMs, costeUltimoPasoMs);

    /// <summary>Si ha madurado ya el paso, con la recarga del último paso dado.</summary>
    internal bool RecargaCumplida(ulong ahoraMs) => RecargaPasoCumplida(UltimoPasoMs, ahoraMs, CosteUltimoPasoMs);

    /// <summary>
    /// Da un paso propio. Lo que hay que saber es si toca enlazarlo con el anterior o arrancar uno suelto.
    /// </summary>
    internal void DarPaso(Direccion direccion, ulong ahoraMs, double penalizacion)
    {
        // The cost is at least 1 ms, so the recharge always has a length and the animation always
        // has a duration.
        var coste = Math.Max(1, ReglasMovimiento.CostePaso(direccion, penalizacion));
        var inicioMs = ahoraMs;
        // Se enlaza cuando madura en el instante en que de verdad toca, que puede ser un pelín después del anterior.
        if (UltimoPasoMs is { } ultimoPasoMs)
        {
            var finAnteriorMs = ultimoPasoMs + (ulong)CosteUltimoPasoMs;
            // The first check keeps the unsigned subtraction from wrapping. Example: a previous
            // step at 1000 with cost 300 ends at 1300, so a step at 1315 is chained to start at
            // 1300, while one at 1325 starts on its own at 1325.
            if (ahoraMs >= finAnteriorMs && ahoraMs - finAnteriorMs <= MargenContinuidadMs)
                inicioMs = finAnteriorMs;
        }
        PosicionAnterior = Posicion;
        Posicion = Posicion.Desplazar(direccion);
        MovimientoVisual.Iniciar(Posicion.X, Posicion.Y, inicioMs, coste);
        UltimoPasoMs = inicioMs;
        CosteUltimoPasoMs = coste;
    }

    /// <summary>Corrige la predicción con una posición confirmada del servidor.</summary>
    /// <param name="penalizacion">La penalización de carga con que se mide el paso a la casilla de al lado.</param>
    internal bool Corregir(TramaCorreccionPosicion correccion, ulong ahoraMs, RelojServidorEstimado reloj,
                           double penalizacion = 1.0)
    {
        // Una traza ya confirmada no se vuelve a aplicar.
        if (correccion.Secuencia is { } secuenciaTraza && Prediccion.YaConfirmada(secuenciaTraza)) return false;
        // The acceleration and its deadline are only updated by corrections that carry a trace.
        // Untraced ones leave them as they were.
        if (correccion.Secuencia is not null)
        {
            // Whatever the server sends, the acceleration stays within 0 to 200.
            Aceleracion = int.Clamp(correccion.Aceleracion, 0, 200);
            AceleracionVenceServidorMs = correccion.Plazo.VenceMs;
            AceleracionExpiraMs = reloj.VencimientoLocal(correccion.Plazo.VenceMs, ahoraMs);
        }
        // The correction brings only X and Y, so the current floor is kept.
        var confirmada = new Posicion(correccion.X, correccion.Y, Posicion.Piso);
        var posicionTrazada = correccion.Secuencia is { } secuencia
            ? Prediccion.Corregir(secuencia, confirmada, Posicion)
            : confirmada;
        // Without a trace, a position one square away counts as a real step, including its
        // recharge. Any other difference is a jump.
        if (correccion.Secuencia is null && posicionTrazada.DistanciaEn(Posicion) == 1)
        {
            // Sin traza y a la casilla de al lado: se anima como un paso, y el jugador ve el avance con fluidez.
            var direccionPaso = PasoHacia(posicionTrazada.X - Posicion.X, posicionTrazada.Y - Posicion.Y);
            var costePaso = Math.Max(1, ReglasMovimiento.CostePaso(direccionPaso, penalizacion));
            PosicionAnterior = Posicion;
            Posicion = posicionTrazada;
            MovimientoVisual.Iniciar(Posicion.X, Posicion.Y, ahoraMs, costePaso);
            UltimoPasoMs = ahoraMs;
            CosteUltimoPasoMs = costePaso;
        }
        else if (posicionTrazada != Posicion)
        {
            Posicion = posicionTrazada;
            MovimientoVisual.Fijar(Posicion.X, Posicion.Y);
            // After a jump the previous position equals the new one, so nothing is interpolated
            // from where the player was.
            PosicionAnterior = Posicion;
        }
        // Con traza, manda la orientación aún pendiente de la predicción si la hay.
        Orientacion = correccion.Secuencia is { } s
            ? Prediccion.OrientacionPendiente ?? correccion.Orientacion
            : correccion.Orientacion;
        // It returns true for any correction not yet confirmed, even if the position did not
        // change.
        return true;
    }

    /// <summary>
    /// Vuelve a escalar, con el reloj ya afinado, el vencimiento de la aceleración en el tiempo del cliente.
    /// </summary>
    internal void RefrescarAceleracion(ulong ahoraMs, RelojServidorEstimado reloj)
    {
        // Nothing is recalculated until a server deadline is known. Entrar clears that deadline.
        if (AceleracionVenceServidorMs is { } venceMs)
            AceleracionExpiraMs = reloj.VencimientoLocal(venceMs, ahoraMs);
    }

    /// <summary>La dirección para moverse de un punto a uno adyacente.</summary>
    private static Direccion PasoHacia(int dx, int dy) => (Math.Sign(dx), Math.Sign(dy)) switch
    {
        (0, -1) => Direccion.Norte,
        (1, -1) => Direccion.Noreste,
        (1, 0) => Direccion.Este,
        (1, 1) => Direccion.Sureste,
        (0, 1) => Direccion.Sur,
        (-1, 1) => Direccion.Suroeste,
        (-1, 0) => Direccion.Oeste,
        _ => Direccion.Noroeste,
    };

    /// <summary>La dirección hacia un punto: la diagonal si los dos ejes pesan igual, si no la cardinal del eje mayor.</summary>
    internal static Direccion HaciaDe(int dx, int dy)
    {
        // A tie between axes gives a diagonal only when dx is not zero. For example, (3, 1) gives
        // Este, (2, -2) gives Noreste, and (0, 0) falls to Este.
        if (dx == 0 || Math.Abs(dx) != Math.Abs(dy))
            return Math.Abs(dx) < Math.Abs(dy) ? (dy < 0 ? Direccion.Norte : Direccion.Sur) : (dx < 0 ? Direccion.Oeste : Direccion.Este);
        return dx > 0 ? (dy < 0 ? Direccion.Noreste : Direccion.Sureste)
                      : (dy < 0 ? Direccion.Noroeste : Direccion.Suroeste);
    }
}
