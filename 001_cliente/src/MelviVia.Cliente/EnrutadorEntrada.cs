using MelviVia.Cliente.Red;

namespace MelviVia.Cliente;

/// <summary>Reparte un evento de entrada por una cadena de atendedores en
/// un orden declarado y recorrible (<see cref="Pasos"/>).</summary>
/// <remarks>MonoGame no ofrece propagación de los eventos de teclado y
/// ratón entre controles: todo evento llega a todos. Disputar un clic
/// a una GUI apelando a que «nadie lo usó» deja comprobación alguna -nadie
/// usa nada-, así que en vez de eso el orden es <i>declarado</i> y la
/// cadena entera se enumera con <see cref="Pasos"/>.</remarks>
public sealed class EnrutadorEntrada<TEvento>
{
    /// <summary>
    /// Names are unique across both chains, not just within one.
    /// </summary>
    private readonly List<(string Nombre, Func<TEvento, DecisionEntrada> Atender)> _antes = [];
    private readonly List<(string Nombre, Func<TEvento, DecisionEntrada> Atender)> _tras = [];

    /// <summary>Un atendedor que recibe el evento antes que la GUI.</summary>
    public EnrutadorEntrada<TEvento> AntesDeLaGui(string nombre, Func<TEvento, DecisionEntrada> atender)
        => Anadir(_antes, nombre, atender);

    /// <summary>Un atendedor detrás de la GUI, que ve solo lo que esta cede.</summary>
    public EnrutadorEntrada<TEvento> TrasLaGui(string nombre, Func<TEvento, DecisionEntrada> atender)
        => Anadir(_tras, nombre, atender);

    /// <summary>Pasa el evento al momento dado y se detiene en cuanto alguien lo
    /// reclama.</summary>
    public DecisionEntrada Atender(MomentoEntrada momento, TEvento evento)
    {
        // Handlers run in declaration order, and the first answer other than Seguir stops the
        // chain.
        foreach ((string _, Func<TEvento, DecisionEntrada> atender) in Tabla(momento))
        {
            DecisionEntrada decision = atender(evento);

            if (decision != DecisionEntrada.Seguir)
            {
                return decision;
            }
        }

        // An empty chain, or one where every handler passes, returns Seguir.
        return DecisionEntrada.Seguir;
    }

    /// <summary>La cadena de ese momento, por nombre y en el orden en que va a
    /// atender un evento.</summary>
    /// <remarks>Es justo el orden de <see cref="Atender"/>. Un pasillo que dependa
    /// del orden se comprueba leyéndolo de aquí, no anotándolo aparte y recordando
    /// mantener las dos listas a la vez: así se olvidan los pasos y la comprobación
    /// sigue verde sobre un orden de antiguo.</remarks>
    public IReadOnlyList<string> Pasos(MomentoEntrada momento)
        => Tabla(momento).Select(p => p.Nombre).ToArray();

    private List<(string Nombre, Func<TEvento, DecisionEntrada> Atender)> Tabla(MomentoEntrada momento)
    {
        // Any moment other than AntesDeLaGui selects the chain after the GUI.
        return momento == MomentoEntrada.AntesDeLaGui ? _antes : _tras;
    }

    private EnrutadorEntrada<TEvento> Anadir(
        List<(string, Func<TEvento, DecisionEntrada>)> tabla,
        string nombre,
        Func<TEvento, DecisionEntrada> atender)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nombre);
        ArgumentNullException.ThrowIfNull(atender);

        // Checking both lists keeps each name in Pasos pointing at a single handler.
        if (_antes.Any(p => p.Nombre == nombre) || _tras.Any(p => p.Nombre == nombre))
        {
            throw new InvalidOperationException($"El paso de entrada «{nombre}» ya está declarado.");
        }

        tabla.Add((nombre, atender));

        // Returns itself so declarations can be chained.
        return this;
    }
}
