namespace MelviVia.Cliente.Render;

/// <summary>
/// Instante del estado actual que el emisor ya usó para dejar el
/// cliente de vista y sus cachés coherentes. Mientras no cambien
/// fotograma, reloj y origen, el recolocado queda al día y una
/// reaplicación no sería más que un recorrido inútil.
/// </summary>
public sealed class RegistroVistaTiles
{
    /// <summary>
    /// El cliente ya aplicó algún estado, así que los campos siguen
    /// siendo significativos. <see cref="Invalidar"/> lo baja junto con
    /// los campos.
    /// </summary>
    public bool Aplicada { get; private set; }

    /// <summary>
    /// Fotograma del último instante aplicado; cero si nada se aplicó
    /// todavía.
    /// </summary>
    public ulong Fotograma { get; private set; }

    /// <summary>
    /// Reloj del instante aplicado: con los tres campos la comparación
    /// es exacta.
    /// </summary>
    public ulong AhoraMs { get; private set; }

    /// <summary>
    /// Origen del instante aplicado: acompaña a <see cref="Fotograma"/>
    /// y a <see cref="AhoraMs"/> en la misma comparación exacta.
    /// </summary>
    public PuntoCamara Origen { get; private set; }

    /// <summary>
    /// Veces que se aplicó un estado.
    /// </summary>
    public int Aplicaciones { get; private set; }

    /// <summary>
    /// Registra que el cliente de vista se dejó al día con este estado.
    /// </summary>
    public void Aplicar(EstadoFotogramaMundo estado)
    {
        ArgumentNullException.ThrowIfNull(estado);
        // The flag is needed because zero frame, zero clock and default origin are valid values.
        // Without it, a first state with exactly those values would match the initial fields and
        // be skipped.
        Aplicada = true;
        Fotograma = estado.Fotograma;
        AhoraMs = estado.AhoraMs;
        Origen = estado.Origen;
        // Counts every call, including repeats of the last state. Skipping is up to callers via
        // CoincideCon.
        Aplicaciones++;
    }

    /// <summary>
    /// Si el estado ya está representado: coincide por igualdad de
    /// valor con lo último aplicado.
    /// </summary>
    public bool CoincideCon(EstadoFotogramaMundo estado)
    {
        ArgumentNullException.ThrowIfNull(estado);
        // All three must match. For example, frame 12 at 500 ms with a moved origin is still a new
        // state and gets reapplied.
        return Aplicada
            && Fotograma == estado.Fotograma
            && AhoraMs == estado.AhoraMs
            && Origen == estado.Origen;
    }

    /// <summary>
    /// Olvida la referencia aplicada, para que la próxima aplicación
    /// sea un instante nuevo (por ejemplo al desconectarse del
    /// server). Sin esto quedarían el último fotograma y el último
    /// reloj y una aplicación posterior igual se saltaría el
    /// recolocado del cliente.
    /// </summary>
    public void Invalidar()
    {
        // Lowering the flag alone makes CoincideCon return false. The fields are reset so they
        // read as nothing applied. Aplicaciones keeps its count.
        Aplicada = false;
        Fotograma = 0;
        AhoraMs = 0;
        Origen = default;
    }
}
