using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Render;

/// <summary>Punto de una zona, con su piso, sobre el que se pinta una marca.</summary>
public sealed record PuntoMarca(string Zona, int X, int Y, int Piso);

/// <summary>Punto de un paso del encargo y la pieza que lo señala.</summary>
public sealed record ObjetivoMarca(
    PuntoMarca Punto,
    string Pieza = "albor_tablon_encargos");

/// <summary>Un encargo de tablón: su otorgante, si lo hay, el punto de inicio y el punto de cada paso.</summary>
public sealed record DefinicionMarca(
    string Id,
    string? OtorganteId,
    PuntoMarca Inicio,
    IReadOnlyList<ObjetivoMarca> Objetivos);

/// <summary>Una marca que pintar: sobre un punto o sobre un otorgante, con el signo del encargo.</summary>
public sealed record MarcaEncargo(PuntoMarca? Punto, string? OtorganteId, SignoEncargo Signo);

/// <summary>Decide qué marcas de encargo se pintan según los encargos aceptables y las misiones en curso.</summary>
public static class SeleccionMarcasEncargo
{
    /// <param name="definiciones">Los encargos de tablón de la zona.</param>
    /// <param name="misiones">El estado de las misiones del jugador.</param>
    /// <param name="aceptables">Los encargos que se pueden aceptar ahora.</param>
    public static IReadOnlyList<MarcaEncargo> Marcas(
        IReadOnlyList<DefinicionMarca> definiciones,
        IReadOnlyList<VistaMision> misiones,
        IReadOnlyCollection<string> aceptables)
    {
        ArgumentNullException.ThrowIfNull(definiciones);
        ArgumentNullException.ThrowIfNull(misiones);
        ArgumentNullException.ThrowIfNull(aceptables);

        var porId = new Dictionary<string, VistaMision>(
            misiones.Count, StringComparer.Ordinal);
        foreach (var mision in misiones)
        {
            // On a duplicate id the later mission replaces the earlier one instead of throwing.
            porId[mision.Id] = mision;
        }

        var ofrecibles = new HashSet<string>(aceptables, StringComparer.Ordinal);
        var marcas = new List<MarcaEncargo>();
        foreach (var definicion in definiciones)
        {
            // Being acceptable takes precedence over any mission with the same id, so such an
            // encargo only ever gets the Aceptar mark.
            if (ofrecibles.Contains(definicion.Id))
            {
                marcas.Add(SobreLaEntrega(definicion, SignoEncargo.Aceptar));
                continue;
            }

            // Ids with no mission, or whose mission is completed, get no mark.
            if (porId.TryGetValue(definicion.Id, out var mision) && !mision.Completada)
            {
                // With Total 3, Paso 1 marks Objetivos[1], and Paso 3 marks the delivery point.
                // Objetivos needs more than Paso entries, or indexing throws.
                marcas.Add(
                    mision.Paso < mision.Total
                        ? SobreElObjetivoPendiente(definicion, mision.Paso)
                        : SobreLaEntrega(definicion, SignoEncargo.SiguientePaso));
            }
        }

        return marcas;
    }

    private static MarcaEncargo SobreLaEntrega(
        DefinicionMarca definicion, SignoEncargo signo)
    {
        // A giver, when present, carries the mark and Inicio is ignored. Only without a giver is
        // the mark placed on the start point.
        return definicion.OtorganteId is null
            ? new MarcaEncargo(definicion.Inicio, null, signo)
            : new MarcaEncargo(null, definicion.OtorganteId, signo);
    }

    private static MarcaEncargo SobreElObjetivoPendiente(
        DefinicionMarca definicion, int paso)
    {
        return new MarcaEncargo(
            definicion.Objetivos[paso].Punto,
            null,
            SignoEncargo.SiguientePaso);
    }
}
