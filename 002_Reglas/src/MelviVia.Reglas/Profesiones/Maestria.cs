namespace MelviVia.Reglas.Profesiones;

/// <summary>
/// Las reglas de la maestría de elaboración: dos maestrías por personaje y un cambio que cuesta dos semanas de
/// esperar y cinco mil monedas.
/// </summary>
public static class ReglasMaestria
{
    /// <summary>Las maestrías que puede llevar un personaje a la vez: dos.</summary>
    public const int MaximoMaestrias = 2;

    /// <summary>La espera entre tomar o dejar una maestría: dos semanas.</summary>
    public const int DiasParaCambiar = 14;

    /// <summary>Lo que vale cambiar una maestría: cinco mil monedas.</summary>
    public const long CosteCambio = 5000;

    /// <summary>Si su personaje puede tomar una maestría más con las que ya lleva: si le queda una de las dos.</summary>
    public static MotivoProfesion PuedeTomarMaestria(int maestriasActuales) =>
        maestriasActuales < MaximoMaestrias
            ? MotivoProfesion.Permitido
            : MotivoProfesion.DemasiadasMaestrias;

    /// <summary>Si puede dejar la maestría que tomó en <paramref name="desde"/>: si han pasado dos semanas.</summary>
    public static MotivoProfesion PuedeAbandonarMaestria(DateTimeOffset desde, DateTimeOffset ahora)
    {
        // The comparison is strict, so exactly fourteen days counts as allowed. If ahora is
        // earlier than desde, the difference is negative and counts as too soon.
        return ahora - desde < TimeSpan.FromDays(DiasParaCambiar)
            ? MotivoProfesion.CambioDemasiadoPronto
            : MotivoProfesion.Permitido;
    }

    /// <summary>El tiempo que le queda de espera para cambiar una maestría, desde la que tomó; cero si ya puede.</summary>
    public static TimeSpan EsperaRestante(DateTimeOffset desde, DateTimeOffset ahora)
    {
        // The remaining wait reaches zero exactly when PuedeAbandonarMaestria starts allowing the
        // change. Past that point the negative difference is clamped to zero.
        TimeSpan resta = TimeSpan.FromDays(DiasParaCambiar) - (ahora - desde);
        return resta > TimeSpan.Zero ? resta : TimeSpan.Zero;
    }

    /// <summary>
    /// Si su personaje puede fabricar con una receta: que tenga el nivel y, donde la receta lo pide, la maestría.
    /// </summary>
    public static MotivoProfesion PuedeFabricar(
        int nivel, bool tieneMaestria, int nivelRequerido, bool exigeMaestria)
    {
        // Level is checked before mastery, so a character lacking both gets NivelInsuficiente.
        if (nivel < nivelRequerido)
            return MotivoProfesion.NivelInsuficiente;
        if (exigeMaestria && !tieneMaestria)
            return MotivoProfesion.ExigeMaestria;
        return MotivoProfesion.Permitido;
    }
}
