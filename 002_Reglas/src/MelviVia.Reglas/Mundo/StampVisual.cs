/*
 * Sealed record with value equality grouping an asset, layer, position, size, solidity flag and
 * variant.
 */
using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

public sealed record StampVisual(string Asset, CapaVisual Capa, int X, int Y, int Ancho, int Alto,
    bool Solido, int Variante);
