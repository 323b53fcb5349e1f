using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El inventario de lo que una sesión olvida al cerrar un ámbito.
///
/// Cada grupo dice en qué ámbito vive y cómo se olvida lo que tiene bajo él.
/// Al cerrarse un ámbito olvidan los grupos de ese ámbito y los de los
/// ámbitos contenidos en él.
/// </summary>
public sealed class AmbitosSesion
{
    /// <summary>
    /// Dice en qué ámbito vive un grupo y cómo olvida lo que tiene bajo él.
    /// Cada miembro queda anotado con el nombre del grupo y sus ámbitos.
    /// </summary>
    public void Declarar(string grupo, AmbitoSesion[] ambitos, Action olvidar, params string[] miembros)
    {
        ArgumentNullException.ThrowIfNull(olvidar);
        if (ambitos.Length == 0)
            throw new ArgumentException($"«{grupo}» no dice en qué ámbito vive.", nameof(ambitos));
        if (miembros.Length == 0)
            throw new ArgumentException($"«{grupo}» no nombra ningún miembro.", nameof(miembros));

        // Members are annotated before the group is stored, so a repeated member throws before the
        // group is added.
        var tag = string.Join(", ", ambitos);
        foreach (var m in miembros)
            Anotar(m, $"{grupo} ({tag})");
        // Copied into a set, so repeated ámbitos collapse and later edits to the caller's array do
        // not reach the group.
        _grupos.Add(new Grupo(grupo, [.. ambitos], olvidar));
    }

    /// <summary>Estado que una sesión lleva de serie y no olvida al salir de nada.</summary>
    public void Permanente(string motivo, params string[] miembros)
    {
        if (string.IsNullOrWhiteSpace(motivo))
            throw new ArgumentException("Lo permanente tiene que decir por qué.", nameof(motivo));
        foreach (var m in miembros)
            Anotar(m, $"permanente: {motivo}");
    }

    /// <summary>
    /// Qué se escribió para el miembro, o null si no se escribió.
    /// </summary>
    public string? DeclaracionDe(string miembro) =>
        _declaraciones.GetValueOrDefault(miembro);

    /// <summary>
    /// El receptor cerró en este ámbito: olvidan los grupos que viven ahí y
    /// todos los de ámbitos contenidos — al cerrarse una cuenta no queda un
    /// personaje, ni al cerrarse un personaje un mapa.
    ///
    /// Los grupos olvidan antes de que se lance Cerrado.
    /// </summary>
    public void Cerrar(AmbitoSesion ambito)
    {
        // Closing Cuenta also covers Personaje and Mapa, closing Personaje also covers Mapa, and
        // any other ámbito covers only itself.
        var cubiertos = Contenidos(ambito);
        // Groups forget in declaration order. A group living in several ámbitos forgets when any
        // of them is covered, so one declared as Mapa and Cuenta forgets on either close.
        foreach (var g in _grupos)
            if (g.Ambitos.Overlaps(cubiertos))
                g.Olvidar();

        // Raised only after every covered group has forgotten. If an Olvidar throws, the event is
        // not raised.
        Cerrado?.Invoke(ambito);
    }

    /// <summary>Se lanza con el ámbito cerrado, después de que olviden sus grupos.</summary>
    public event Action<AmbitoSesion>? Cerrado;

    /// <summary>Los miembros que alguien le escribió a esta sesión.</summary>
    public IReadOnlyCollection<string> Miembros => _declaraciones.Keys;

    private static AmbitoSesion[] Contenidos(AmbitoSesion ambito) => ambito switch
    {
        AmbitoSesion.Cuenta => [AmbitoSesion.Cuenta, AmbitoSesion.Personaje, AmbitoSesion.Mapa],
        AmbitoSesion.Personaje => [AmbitoSesion.Personaje, AmbitoSesion.Mapa],
        _ => [ambito],
    };

    private void Anotar(string miembro, string declaracion)
    {
        // Each member belongs to exactly one declaration, across Declarar and Permanente alike.
        // Names are compared ordinally, so names differing only in case count as distinct members.
        if (_declaraciones.TryGetValue(miembro, out var previa))
            throw new InvalidOperationException($"«{miembro}» ya estaba declarado: {previa}.");
        _declaraciones[miembro] = declaracion;
    }

    private readonly System.Collections.Generic.List<Grupo> _grupos = [];
    private readonly Dictionary<string, string> _declaraciones = new(StringComparer.Ordinal);

    private sealed record Grupo(string Nombre, HashSet<AmbitoSesion> Ambitos, Action Olvidar);
}
