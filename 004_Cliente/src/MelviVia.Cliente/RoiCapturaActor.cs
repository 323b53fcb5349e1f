using System.Collections.Generic;
using Godot;

namespace MelviVia.Cliente;

/// <summary>Caja recortada de un actor en el viewport interno.</summary>
internal readonly record struct RoiCapturaActor(
    long Id,
    int X0,
    int Y0,
    int X1,
    int Y1);

/// <summary>Datos inyectados de captura sin llamar servicios ni leer la instantánea en render.</summary>
internal sealed record PerfilCapturaFixture(
    long JugadorId,
    IReadOnlySet<long> Entidades,
    IReadOnlyList<Rect2> HudOpaco);
