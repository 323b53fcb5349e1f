/*
 * A publication finding whose text reads "[Regla] Origen: Mensaje".
 */
namespace MelviVia.Reglas.Mundo;

public sealed record HallazgoPublicacion(string Regla, string Origen, string Mensaje)
{
    public override string ToString() => $"[{Regla}] {Origen}: {Mensaje}";
}
