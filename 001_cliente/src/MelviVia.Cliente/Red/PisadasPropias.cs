namespace MelviVia.Cliente.Red;

/// <summary>
/// Las pisadas del propio personaje: recorre el tramo de movimiento y avisa una vez por cada paso de la casilla.
/// </summary>
public sealed class PisadasPropias
{
    private long _ultima = -1;

    /// <summary>
    /// Devuelve <c>true</c> cuando el tramo activo entra en un paso que aun no habia sonado.
    /// </summary>
    public bool Avanzar(TramoMovimientoVisual tramo, ulong ahora, int pasosPorCasilla)
    {
        if (!tramo.EstaActivo(ahora)) return false;

        int divisiones = Math.Max(1, pasosPorCasilla);
        // A progress of 1.0 would yield divisiones; the clamp keeps it on the last step.
        int paso = Math.Min(divisiones - 1, (int)(tramo.Progreso(ahora) * divisiones));

        // Example: Pasos 3, 4 divisions, step 2 gives mark 14.
        long marca = (long)tramo.Pasos * divisiones + paso;

        if (marca == _ultima) return false;

        _ultima = marca;

        return true;
    }

    public void Olvidar()
    {
        _ultima = -1;
    }
}
