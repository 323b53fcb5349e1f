/*
 * Immutable records for a visual piece's identity and for the outcome of resolving a reference to
 * it, either as an identity or as a catalog piece, each paired with the origin through which the
 * reference matched, plus a warning that names the reference, the matched uid and that origin.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

/// <summary>Datos inmutables de identidad de una pieza visual.</summary>
public sealed record IdentidadPiezaVisual(
    string Uid,
    string Slug,
    string Asset,
    FrozenSet<string> SlugsHistoricos,
    FrozenSet<string> AssetsHistoricos,
    bool Retirada = false,
    string? Reemplazo = null);

public sealed record ResolucionReferenciaPiezaVisual(
    IdentidadPiezaVisual Identidad,
    OrigenReferenciaPiezaVisual Origen)
{
    /// <summary>
    /// True only when the match came through a historical slug or asset, not through a current one.
    /// </summary>
    public bool Historica => Origen is OrigenReferenciaPiezaVisual.SlugHistorico
        or OrigenReferenciaPiezaVisual.AssetHistorico;
}

public sealed record ResolucionCatalogoPiezaVisual(
    PiezaVisualCatalogo Pieza,
    OrigenReferenciaPiezaVisual Origen)
{
    public bool Historica => Origen is OrigenReferenciaPiezaVisual.SlugHistorico
        or OrigenReferenciaPiezaVisual.AssetHistorico;
}

public sealed record AvisoReferenciaPiezaVisual(
    string Referencia,
    string Uid,
    OrigenReferenciaPiezaVisual Origen);
