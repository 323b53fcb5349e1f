using System.Collections.Generic;

namespace MelviVia.Cliente.Controles;

/// <summary>Caja móvil mínima. coords: UI.</summary>
internal readonly record struct CajaTactil(float X, float Y, float Ancho, float Alto)
{
    /// <summary>
    /// Right edge as X plus width, e.g. X 10 and Ancho 30 give 40. A negative Ancho is not rejected
    /// and would put this edge left of X.
    /// </summary>
    internal float Derecha => X + Ancho;

    /// <summary>
    /// Bottom edge as Y plus height, e.g. Y 40 and Alto 60 give 100.
    /// </summary>
    internal float Abajo => Y + Alto;
}

/// <summary>Controles físicos mínimos producidos por el navegador adaptativo.</summary>
internal readonly record struct VisibilidadControlesTactil(
    bool Joystick,
    bool Habilidad,
    bool Objetivo,
    bool Bolsa,
    bool Bandeja);

/// <summary>Botón del libro asociado a su eje real. coords: UI.</summary>
internal readonly record struct BotonBandejaTactil(AccesoTactil Acceso, CajaTactil Caja);

/// <summary>Cajas completas del despliegue compacto del libro. coords: UI.</summary>
internal sealed record PlanoBandejaTactil(
    CajaTactil Marco,
    IReadOnlyList<BotonBandejaTactil> Botones);

/// <summary>Cajas de controles persistentes. coords: UI.</summary>
internal sealed record PlanoControlesTactil(
    PuntoTactil Joystick,
    PuntoTactil Habilidad,
    PuntoTactil Objetivo,
    PuntoTactil Bolsa);

/// <summary>Panel de menú y sus cajas vecinas observables. coords: UI.</summary>
internal sealed record PlanoMenuTactil(CajaTactil Panel, IReadOnlyList<CajaTactil> Botones);

/// <summary>Cajas completas del modo fijo de la Bolsa. coords: UI.</summary>
internal sealed record PlanoBolsaTactil(
    CajaTactil Panel,
    CajaTactil Equipo,
    CajaTactil Inventario);
