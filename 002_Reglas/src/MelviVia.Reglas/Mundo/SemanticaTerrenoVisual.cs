namespace MelviVia.Reglas.Mundo;

/// <summary>
/// La zona por casilla: su naturaleza visual (camino o no), su categoría cerrada de suelo y su
/// prueba de bloqueo.
/// </summary>
public static class SemanticaTerrenoVisual
{
    /// <summary>
    /// Asset compilado que ya trae su propia sombra y no lleva la sombra de borde.
    /// </summary>
    public const string AssetSinSombraBorde = "hierba_puerto_base";

    /// <summary>
    /// Props que bloquean el paso y ocupan la casilla de sus pies.
    /// </summary>
    public static bool EsPropBloqueante(string? asset)
    {
        return asset is "arbol" or "antorcha" or "barril";
    }

    /// <summary>
    /// Una casilla es camino visual si su adorno crudo es <c>c</c> o si su celda compilada es una
    /// transición de camino legacy.
    /// </summary>
    public static bool EsCaminoVisual(char cruda, CeldaTerrenoVisual? compilada)
    {
        if (cruda == 'c')
        {
            return true;
        }

        return compilada.HasValue && compilada.Value.Transicion == TransicionTerrenoVisual.CaminoLegacy;
    }

    /// <summary>
    /// Suelo visual de la casilla: camino, el suelo bajo un prop bloqueante que ocupa una pared, las
    /// transiciones que se leen como suelo base, o el terreno del mapa.
    /// </summary>
    public static char SueloVisual(char cruda, CeldaTerrenoVisual? compilada, string? assetProp)
    {
        if (EsCaminoVisual(cruda, compilada))
        {
            return 'c';
        }

        // A wall under a blocking prop is drawn as base ground.
        if (cruda == '#' && EsPropBloqueante(assetProp))
        {
            return '.';
        }

        // These letters read as base ground '.'. Every other character goes to MapaZona.Terreno.
        return cruda switch
        {
            'A' or 'b' or 'f' or 'm' or 'r' or 't' => '.',
            _ => MapaZona.Terreno(cruda),
        };
    }

    /// <summary>
    /// Casilla de los pies de un prop: la columna que contiene su X y la fila inmediatamente por encima
    /// de su Y redondeada hacia arriba.
    /// </summary>
    public static (int X, int Y) CeldaPies(PropVisual prop)
    {
        ArgumentNullException.ThrowIfNull(prop);
        // Example: X=3.7, Y=5.2 gives (3, 5). An integral Y=5.0 gives (3, 4), the row above.
        return ((int)MathF.Floor(prop.X), (int)MathF.Ceiling(prop.Y) - 1);
    }

    /// <summary>
    /// Si debe dibujarse la sombra del borde: no la llevan los assets que ya traen la suya ni los
    /// <c>albor_</c>.
    /// </summary>
    public static bool DebeDibujarSombraBorde(CeldaTerrenoVisual? compilada)
    {
        var asset = compilada?.Asset;
        // No compiled cell or no asset means the shadow is drawn.
        return asset is null || (asset != AssetSinSombraBorde && !asset.StartsWith("albor_", StringComparison.Ordinal));
    }

    /// <summary>
    /// Si la celda debe llevar orilla líquida propia. El agua del canal compilado ya trae la suya.
    /// </summary>
    public static bool DebeDibujarOrilla(CeldaTerrenoVisual? compilada) =>
        compilada?.Asset != "albor_canal_water";

    /// <summary>
    /// Si un camino debe dibujar su linde blanco. Un camino legacy estampado desde el atlas ya lo trae.
    /// </summary>
    public static bool DebeDibujarLinde(bool esCaminoVisual, CeldaTerrenoVisual? compilada, ResultadoTerrenoResuelto resultado)
    {
        if (!esCaminoVisual)
        {
            return false;
        }

        if (compilada.HasValue)
        {
            var celda = compilada.Value;
            // Only a stamp-bank legacy path resolved from the atlas skips the edge. Any other
            // result for it still draws one.
            if (celda.Banco == BancoPiezaVisual.Stamp && celda.Transicion == TransicionTerrenoVisual.CaminoLegacy)
            {
                return resultado != ResultadoTerrenoResuelto.StampAtlas;
            }
        }

        return true;
    }

    /// <summary>
    /// Quita de la máscara cada diagonal que ya tapa uno de sus dos lados cardinales.
    /// </summary>
    public static LadoVecindad SinDiagonalesTapadas(LadoVecindad mascara)
    {
        var norte = (mascara & LadoVecindad.Norte) != 0;
        var oeste = (mascara & LadoVecindad.Oeste) != 0;
        var este = (mascara & LadoVecindad.Este) != 0;
        var sur = (mascara & LadoVecindad.Sur) != 0;
        // Cardinals are always kept. A diagonal survives only if neither adjacent cardinal is set.
        // Example: Norte|Noreste becomes Norte, while Sur|Noreste stays whole.
        var resultado = mascara & (LadoVecindad.Norte | LadoVecindad.Oeste | LadoVecindad.Este | LadoVecindad.Sur);
        if (!norte && !oeste)
        {
            resultado |= mascara & LadoVecindad.Noroeste;
        }

        if (!norte && !este)
        {
            resultado |= mascara & LadoVecindad.Noreste;
        }

        if (!sur && !oeste)
        {
            resultado |= mascara & LadoVecindad.Suroeste;
        }

        if (!sur && !este)
        {
            resultado |= mascara & LadoVecindad.Sureste;
        }

        return resultado;
    }
}
