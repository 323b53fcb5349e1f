namespace MelviVia.Reglas.Gremios;

/// <summary>Tope de un objeto que un rango puede retirar del almacén en cada periodo.</summary>
public sealed record LimiteRetiradaGremio(string ObjetoId, long CantidadMaxima, TimeSpan Periodo);

/// <summary>Permisos que concede un rango del gremio.</summary>
public sealed record PermisosRangoGremio(
    bool PuedeInvitar,
    bool PuedeExpulsar,
    bool PuedePublicarAnuncios,
    bool PuedeDeclararGuerras);

/// <summary>Reglas puras del almacén del gremio; nunca hablan con la red ni con la base de datos.</summary>
public static class ReglasGremios
{
    /// <summary>
    /// ¿Puede retirarse <paramref name="cantidad"/> cuando en el periodo en curso ya se retiró
    /// <paramref name="retiradoEnPeriodo"/>? Sin límite declarado para el rango no hay permiso.
    /// </summary>
    public static MotivoRetiradaGremio PuedeRetirar(LimiteRetiradaGremio? limite, long retiradoEnPeriodo, long cantidad)
    {
        if (cantidad <= 0) return MotivoRetiradaGremio.CantidadInvalida;
        if (limite is null) return MotivoRetiradaGremio.SinPermiso;
        if (limite.CantidadMaxima <= 0 || limite.Periodo <= TimeSpan.Zero || retiradoEnPeriodo < 0)
            return MotivoRetiradaGremio.LimiteInvalido;
        return cantidad > limite.CantidadMaxima - retiradoEnPeriodo
            ? MotivoRetiradaGremio.LimiteAgotado
            : MotivoRetiradaGremio.Permitida;
    }
}
