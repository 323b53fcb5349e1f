using System;
using System.Collections.Generic;
using System.Linq;
using MelviVia.Cliente.Interfaz;

namespace MelviVia.Cliente.Render;

/// <summary>La marca que cae en una casilla: la pieza que la levanta y, de llevarlo, el signo.</summary>
public sealed record MarcaEnCasilla(PuntoMarca Punto, string Pieza, SignoEncargo? Signo);

/// <summary>La marca de un otorgante.</summary>
public sealed record MarcaEnOtorgante(string OtorganteId, SignoEncargo Signo);

/// <summary>El reparto de las marcas: cada una en su casilla y cada otorgante, por su signo.</summary>
public sealed record ComposicionEncargos(
    IReadOnlyList<MarcaEnCasilla> Casillas,
    IReadOnlyList<MarcaEnOtorgante> Otorgantes);

public static class ComposicionMarcasEncargo
{
    /// <summary>
    /// Las marcas en el orden en que se meten, cada una en su casilla y cada otorgante por su signo,
    /// con los tablones primero y la pieza que la zona le haya puesto a cada punto, o el tablón si no
    /// le puso ninguna.
    /// </summary>
    public static ComposicionEncargos Componer(
        IReadOnlyList<MarcaEncargo> marcas,
        IReadOnlyList<PuntoMarca> tablones,
        IReadOnlyDictionary<PuntoMarca, PiezaDePunto>? piezas = null)
    {
        ArgumentNullException.ThrowIfNull(marcas);
        ArgumentNullException.ThrowIfNull(tablones);

        var casillas = new List<PuntoMarca>();
        var signosPorCasilla = new Dictionary<PuntoMarca, SignoEncargo?>();
        foreach (var tablon in tablones)
        {
            // Tablones take the first places, each only once even if repeated, and start with no
            // sign. A tablón that no marca reaches keeps a null Signo.
            if (signosPorCasilla.TryAdd(tablon, null)) casillas.Add(tablon);
        }

        var otorgantes = new List<string>();
        var signosPorOtorgante = new Dictionary<string, SignoEncargo>(StringComparer.Ordinal);

        foreach (var marca in marcas)
        {
            // A marca carries exactly one of punto and otorgante. Both or neither throws below.
            if (marca.Punto is { } punto && marca.OtorganteId is null)
            {
                // The first appearance fixes a casilla's position. Later marcas only change its
                // sign, so a marked tablón stays among the tablones.
                if (signosPorCasilla.TryAdd(punto, null)) casillas.Add(punto);
                // Once a casilla has SiguientePaso it keeps it, and otherwise the newest sign
                // wins. A, then SiguientePaso, then B stays SiguientePaso, while A then B gives B.
                signosPorCasilla[punto] = Prioritario(signosPorCasilla[punto], marca.Signo);
            }
            else if (marca.Punto is null && marca.OtorganteId is { } otorganteId)
            {
                var previo = signosPorOtorgante.TryGetValue(otorganteId, out var signo) ? (SignoEncargo?)signo : null;
                // Stored signs are never null, so a null previo means the otorgante is new and
                // takes the next place.
                if (previo is null) otorgantes.Add(otorganteId);
                signosPorOtorgante[otorganteId] = Prioritario(previo, marca.Signo);
            }
            else
            {
                throw new ArgumentException(
                    "Una marca de encargo lleva exactamente uno de punto y otorgante.", nameof(marcas));
            }
        }

        var casillasCompuestas = new MarcaEnCasilla[casillas.Count];
        for (int i = 0; i < casillas.Count; i++)
            // Sin pieza, el punto se dibuja con el tablón.
            casillasCompuestas[i] = new(casillas[i],
                piezas?.GetValueOrDefault(casillas[i])?.Pieza ?? PiezasEncargo.Tablon,
                signosPorCasilla[casillas[i]]);

        var otorgantesCompuestos = new MarcaEnOtorgante[otorgantes.Count];
        for (int i = 0; i < otorgantes.Count; i++)
            otorgantesCompuestos[i] = new(otorgantes[i], signosPorOtorgante[otorgantes[i]]);

        return new ComposicionEncargos(casillasCompuestas, otorgantesCompuestos);
    }

    // Si dos marcas caen en el mismo sitio, gana la del siguiente paso.
    private static SignoEncargo Prioritario(SignoEncargo? actual, SignoEncargo nuevo)
        => actual == SignoEncargo.SiguientePaso ? SignoEncargo.SiguientePaso : nuevo;

    /// <summary>
    /// Las casillas en las que el guion pide el siguiente paso. El rastro solo conecta esas metas, no
    /// todos los avisos visibles en pantalla.
    /// </summary>
    public static IReadOnlyList<PuntoMarca> SiguientesPasos(
        ComposicionEncargos composicion, Func<string, PuntoMarca> casaDe)
    {
        var pasos = new List<PuntoMarca>();
        // Casilla steps come first, then otorgante homes, each in composition order.
        pasos.AddRange(composicion.Casillas
            .Where(m => m.Signo == SignoEncargo.SiguientePaso)
            .Select(m => m.Punto));
        pasos.AddRange(composicion.Otorgantes
            .Where(o => o.Signo == SignoEncargo.SiguientePaso)
            .Select(o => casaDe(o.OtorganteId))
            .OfType<PuntoMarca>());
        return pasos.AsReadOnly();
    }
}
