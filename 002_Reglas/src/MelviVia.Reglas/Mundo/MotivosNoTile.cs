using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Consultas sobre el motivo por el que una casilla no se dibuja como tile del atlas.
/// </summary>
public static class MotivosNoTile
{
    /// <summary>¿Se dibuja como tile? El único motivo que lo dice.</summary>
    public static bool EsTile(this MotivoNoTile motivo) =>
        motivo == MotivoNoTile.Ninguno;

    /// <summary>
    /// ¿No es tile <b>por diseño</b>? Vacía, fuera del recinto jugable, suelo
    /// falso, módulo heredado o piletín.
    /// </summary>
    public static bool EsLibrePorDiseno(this MotivoNoTile motivo) =>
        motivo is MotivoNoTile.Vacia or MotivoNoTile.FueraRecintoJugable
            or MotivoNoTile.SueloFalso or MotivoNoTile.ModuloHeredado
            or MotivoNoTile.Piletin;

    /// <summary>
    /// ¿Es un fallback del recurso? La pieza falta en el atlas.
    /// </summary>
    public static bool EsFallbackRecurso(this MotivoNoTile motivo) =>
        motivo == MotivoNoTile.FaltaEnAtlas;
}

/// <summary>
/// El motivo viaja dentro de los structs de la decisión como su byte más uno:
/// el struct a ceros queda como «sin construir» y leer su motivo falla.
/// </summary>
internal static class MotivoEmpaquetado
{
    /// <summary>
    /// Values outside the enum are rejected before the +1, so every stored byte names a real motive
    /// and the cast back in Desempaquetar stays valid.
    /// </summary>
    internal static byte Empaquetar(MotivoNoTile motivo)
    {
        if (!Enum.IsDefined(motivo))
            throw new ArgumentOutOfRangeException(
                nameof(motivo), motivo, "motivo de decisión desconocido");
        // Example: a motive whose byte is 0 is stored as 1, which leaves 0 meaning only "never
        // built by a factory".
        return (byte)((byte)motivo + 1);
    }

    /// <summary>
    /// A 0 here comes from default or a zeroed array slot. Throwing keeps it from reading as
    /// Ninguno, which would claim the cell is a tile. tipo only names the struct in the message.
    /// </summary>
    internal static MotivoNoTile Desempaquetar(byte empaquetado, string tipo) =>
        empaquetado is 0
            ? throw new InvalidOperationException(
                $"Un {tipo} sin construir no es una decisión: usa sus fábricas. " +
                "El struct a ceros no significa «es tile».")
            : (MotivoNoTile)(byte)(empaquetado - 1);

    /// <summary>
    /// Only a null or empty Pieza is rejected; the other fields of the key aren't checked here.
    /// </summary>
    internal static void ExigirClave(ClaveAtlasTile clave)
    {
        if (string.IsNullOrEmpty(clave.Pieza))
            throw new ArgumentException(
                "Una decisión con clave del atlas necesita la pieza que la nombra.",
                nameof(clave));
    }
}

/// <summary>
/// Lo que se decide para <b>un prop</b>: el motivo y, cuando es tile, la
/// casilla, el estrato y la clave del atlas.
/// </summary>
public readonly record struct DecisionPropTile
{
    /// <summary>
    /// Motivo empaquetado: el byte real más uno, de forma que el motivo
    /// <see cref="MotivoNoTile.Ninguno"/> (decir de verdad que es tile) no se
    /// confunda con un struct sin usar.
    /// </summary>
    private readonly byte _motivoMasUno;

    private readonly int _x;
    private readonly int _y;
    private readonly EstratoTile _estrato;
    private readonly ClaveAtlasTile _clave;

    /// <summary>
    /// Private, so every value comes from Libre or Tile, which enforce the motive and key rules.
    /// </summary>
    private DecisionPropTile(
        MotivoNoTile motivo, int x, int y, EstratoTile estrato, ClaveAtlasTile clave)
    {
        _motivoMasUno = MotivoEmpaquetado.Empaquetar(motivo);
        _x = x;
        _y = y;
        _estrato = estrato;
        _clave = clave;
    }

    /// <summary>¿Se construyó por una fábrica? A ceros no.</summary>
    public bool EstaConstruida => _motivoMasUno is not 0;

    /// <summary>
    /// Por qué no se dibuja como tile; <see cref="MotivoNoTile.Ninguno"/>
    /// cuando sí.
    /// </summary>
    public MotivoNoTile Motivo =>
        MotivoEmpaquetado.Desempaquetar(_motivoMasUno, nameof(DecisionPropTile));

    public bool EsTile => Motivo.EsTile();
    public int X => _x;
    public int Y => _y;
    public EstratoTile Estrato => _estrato;

    /// <summary>Clave del atlas que lo dibuja.</summary>
    public ClaveAtlasTile Clave => _clave;

    /// <summary>
    /// Un prop que no se dibuja como tile, con su motivo.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <see cref="MotivoNoTile.Ninguno"/> no dice por qué no es un tile.
    /// </exception>
    public static DecisionPropTile Libre(MotivoNoTile motivo)
    {
        // Ninguno means "it is a tile", so a free decision carrying it would contradict itself.
        if (motivo is MotivoNoTile.Ninguno)
            throw new ArgumentOutOfRangeException(
                nameof(motivo), motivo,
                "una decisión libre tiene que decir por qué no es tile");
        // Coordinates, stratum and key stay at their defaults because a prop that isn't a tile has
        // no cell or key.
        return new(motivo, default, default, default, default);
    }

    /// <summary>Un prop que se dibuja como tile en su casilla, con su estrato y su clave.</summary>
    public static DecisionPropTile Tile(int x, int y, EstratoTile estrato, ClaveAtlasTile clave)
    {
        // Checked here because Empaquetar only validates the motive, not the stratum.
        if (!Enum.IsDefined(estrato))
            throw new ArgumentOutOfRangeException(
                nameof(estrato), estrato, "estrato de casilla desconocido");
        MotivoEmpaquetado.ExigirClave(clave);
        return new(MotivoNoTile.Ninguno, x, y, estrato, clave);
    }

    /// <summary>
    /// EstaConstruida is checked first so a zeroed struct prints without reading Motivo, which
    /// would throw.
    /// </summary>
    public override string ToString() =>
        !EstaConstruida
            ? $"{nameof(DecisionPropTile)} {{ sin construir }}"
            : EsTile
                ? $"{nameof(DecisionPropTile)} {{ tile ({X},{Y}) {Estrato} " +
                  $"{Clave.Pieza}/{Clave.Variante}/{Clave.RotacionCuartos} }}"
                : $"{nameof(DecisionPropTile)} {{ libre {Motivo} }}";
}

/// <summary>
/// Lo que se decide para <b>una casilla del terreno base</b>: el motivo y la
/// clave del atlas. Una casilla <i>sin resolver</i> lleva su motivo de no tile.
/// </summary>
public readonly record struct DecisionTerrenoTile
{
    /// <summary>Motivo empaquetado: el byte real más uno (ver la del prop).</summary>
    private readonly byte _motivoMasUno;

    private readonly ClaveAtlasTile _clave;

    private DecisionTerrenoTile(MotivoNoTile motivo, ClaveAtlasTile clave)
    {
        _motivoMasUno = MotivoEmpaquetado.Empaquetar(motivo);
        _clave = clave;
    }

    /// <summary>¿Se construyó por una fábrica? A ceros no.</summary>
    public bool EstaConstruida => _motivoMasUno is not 0;

    /// <summary>
    /// Por qué la casilla no dibuja un tile; <see cref="MotivoNoTile.Ninguno"/>
    /// cuando sí.
    /// </summary>
    public MotivoNoTile Motivo =>
        MotivoEmpaquetado.Desempaquetar(_motivoMasUno, nameof(DecisionTerrenoTile));

    /// <summary>
    /// On a struct that was never built this throws, because it reads Motivo.
    /// </summary>
    public bool EsTile => Motivo.EsTile();

    /// <summary>
    /// Pieza y variante del atlas.
    /// </summary>
    public ClaveAtlasTile Clave => _clave;

    public static DecisionTerrenoTile Resuelta(ClaveAtlasTile clave)
    {
        MotivoEmpaquetado.ExigirClave(clave);
        return new(MotivoNoTile.Ninguno, clave);
    }

    /// <summary>Una casilla sin tile, con su motivo y la clave que pedía.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <see cref="MotivoNoTile.Ninguno"/> no dice por qué no es un tile.
    /// </exception>
    public static DecisionTerrenoTile SinResolver(ClaveAtlasTile clave, MotivoNoTile motivo)
    {
        if (motivo is MotivoNoTile.Ninguno)
            throw new ArgumentOutOfRangeException(
                nameof(motivo), motivo,
                "una casilla sin resolver tiene que decir por qué");
        // Unlike a free prop, an unresolved cell keeps the key it asked for, so that key must name
        // a piece too.
        MotivoEmpaquetado.ExigirClave(clave);
        return new(motivo, clave);
    }

    public override string ToString() =>
        !EstaConstruida
            ? $"{nameof(DecisionTerrenoTile)} {{ sin construir }}"
            : EsTile
                ? $"{nameof(DecisionTerrenoTile)} {{ tile {Clave.Pieza}/{Clave.Variante} }}"
                : $"{nameof(DecisionTerrenoTile)} {{ sin resolver {Motivo} }}";
}
