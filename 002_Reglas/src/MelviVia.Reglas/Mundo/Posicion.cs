/*
 * Holds a tile position on a floor, steps it to any of eight neighbours, measures distance and
 * turns a vector into the nearest of eight bearings.
 */
using System;

namespace MelviVia.Reglas.Mundo;

public readonly record struct Posicion(int X, int Y, sbyte Piso = 0) {
    public Posicion Desplazar(Direccion d) => d switch {
        Direccion.Norte => this with { Y = Y - 1 },
        Direccion.Noreste => new(X + 1, Y - 1, Piso),
        Direccion.Este => this with { X = X + 1 },
        Direccion.Sureste => new(X + 1, Y + 1, Piso),
        Direccion.Sur => this with { Y = Y + 1 },
        Direccion.Suroeste => new(X - 1, Y + 1, Piso),
        Direccion.Oeste => this with { X = X - 1 },
        Direccion.Noroeste => new(X - 1, Y - 1, Piso),
        _ => this,
    };

    /// <summary>
    /// A diagonal step counts as one, so (0,0) to (3,-5) gives 5. The floor is ignored.
    /// </summary>
    public int DistanciaEn(Posicion otra) => Math.Max(Math.Abs(X - otra.X), Math.Abs(Y - otra.Y));

    public override string ToString() => $"({X},{Y}@{Piso})";
}

public static class Direcciones {
    public static readonly Direccion[] Todas = [
        Direccion.Norte, Direccion.Noreste, Direccion.Este, Direccion.Sureste,
        Direccion.Sur, Direccion.Suroeste, Direccion.Oeste, Direccion.Noroeste,
    ];

    /// <summary>
    /// True when d has every bit of Noreste set, so the result depends on how Direccion values are
    /// numbered.
    /// </summary>
    public static bool EsDiagonal(this Direccion d) => (d & Direccion.Noreste) == Direccion.Noreste;

    public static Direccion Rumbo(Posicion desde, Posicion hacia) {
        var dx = hacia.X - desde.X;
        // Y grows southwards, as Desplazar shows, so dy is flipped to make Atan2(dx, dy) an angle
        // measured clockwise from north.
        var dy = desde.Y - hacia.Y;
        var angulo = (Math.Atan2(dx, dy) * 180.0 / Math.PI + 360.0) % 360.0;
        // One tile east gives 90 degrees, which maps to index 2, Este. An angle of 350 degrees
        // rounds to 8 and wraps to Norte. Equal positions give 0, Norte.
        var pos = (int)Math.Round(angulo / 45.0) % 8;
        return Todas[pos];
    }

    /// <summary>
    /// The horizontal part comes first. Non-diagonal directions throw.
    /// </summary>
    public static (Direccion Primero, Direccion Segundo) Componentes(this Direccion d) => d switch {
        Direccion.Noreste => (Direccion.Este, Direccion.Norte),
        Direccion.Sureste => (Direccion.Este, Direccion.Sur),
        Direccion.Suroeste => (Direccion.Oeste, Direccion.Sur),
        Direccion.Noroeste => (Direccion.Oeste, Direccion.Norte),
        _ => throw new ArgumentOutOfRangeException(nameof(d), d, "Solo las diagonales tienen componentes."),
    };
}
