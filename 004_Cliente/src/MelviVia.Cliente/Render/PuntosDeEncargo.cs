namespace MelviVia.Cliente.Render;

/// <summary>Pieza y estado de un punto de misión del terreno.</summary>
/// <param name="Pieza">Pieza visual centrada en el punto.</param>
/// <param name="SeExamina">Pieza clicable mientras pueda aceptarse la misión.</param>
public sealed record PiezaDePunto(string Pieza, bool SeExamina);

/// <summary>Puntos de misión vigentes en la zona actual.</summary>
public static class PuntosDeEncargo
{
    /// <summary>Calcula la pieza representativa de cada punto.</summary>
    /// <param name="definiciones">Misiones activas o aceptables del jugador.</param>
    /// <param name="tablones">Tablones del área, incluso sin misión vinculada.</param>
    /// <returns>Piezas indexadas por casilla maestra.</returns>
    public static IReadOnlyDictionary<PuntoMarca, PiezaDePunto> Calcular(
        IReadOnlyList<DefinicionMarca> definiciones,
        IReadOnlyList<PuntoMarca> tablones)
    {
        ArgumentNullException.ThrowIfNull(definiciones);
        ArgumentNullException.ThrowIfNull(tablones);
        var puntos = new Dictionary<PuntoMarca, PiezaDePunto>();
        // Ordinal ordering by Id makes TryAdd deterministic: on a shared point, the first
        // definition by Id, and its first objective, keeps the piece.
        foreach (var definicion in definiciones.OrderBy(
                     d => d.Id, StringComparer.Ordinal))
        {
            foreach (var objetivo in definicion.Objetivos)
            {
                puntos.TryAdd(objetivo.Punto, new(objetivo.Pieza, false));
            }
        }
        // Boards overwrite any objective piece on the same point and are always clickable.
        foreach (var tablon in tablones)
        {
            puntos[tablon] = new PiezaDePunto(
                PiezasEncargo.Tablon, true);
        }
        // Definitions without a grantor also show a clickable board at their start, overriding
        // objectives; order is irrelevant here because every write stores the same value.
        foreach (var definicion in definiciones)
        {
            if (definicion.OtorganteId == null)
            {
                puntos[definicion.Inicio] = new PiezaDePunto(
                    PiezasEncargo.Tablon, true);
            }
        }
        return puntos;
    }

    /// <summary>Resuelve una casilla dentro del grupo visual si procede.</summary>
    /// <param name="puntos">Puntos visibles.</param>
    /// <param name="casilla">Casilla seleccionada.</param>
    /// <returns>Uso clicable o nada.</returns>
    public static UsoCasillaEncargo? Uso(
        IReadOnlyDictionary<PuntoMarca, PiezaDePunto> puntos,
        PuntoMarca casilla)
    {
        ArgumentNullException.ThrowIfNull(puntos);
        // An exact master-cell hit is checked before scanning multi-cell pieces.
        if (puntos.TryGetValue(casilla, out var directo))
        {
            return new UsoCasillaEncargo(casilla, directo.SeExamina);
        }
        foreach (var (origen, pieza) in puntos)
        {
            // Pieces on another zone or floor cannot cover this cell.
            if (origen.Zona != casilla.Zona || origen.Piso != casilla.Piso)
            {
                continue;
            }
            if (PiezasEncargo.Casillas(pieza.Pieza, origen.X, origen.Y)
                .Contains((casilla.X, casilla.Y)))
            {
                return new UsoCasillaEncargo(origen, pieza.SeExamina);
            }
        }
        // Null means no piece covers the cell.
        return null;
    }
}
