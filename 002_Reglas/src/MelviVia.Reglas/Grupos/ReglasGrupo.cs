namespace MelviVia.Reglas.Grupos;

/// <summary>Aporte de un miembro en el encuentro, por categoría de habilidad.</summary>
public readonly record struct Contribucion(int Dano, int Curacion, int Proteccion, int Control, int Apoyo);

/// <summary>Reglas puras del grupo.</summary>
public static class ReglasGrupo
{
    /// <summary>
    /// La regla de botín que sigue a <paramref name="actual"/> en orden y que funciona sin más
    /// mensajes: el protocolo no trae ni la elección de interés (Necesidad/Codicia) ni la asignación
    /// del líder, así que solo Turnos y Libre operan; las demás se saltan.
    /// </summary>
    public static ReglaBotin SiguienteReglaBotinOperativa(ReglaBotin actual)
    {
        var reglas = Enum.GetValues<ReglaBotin>();
        var indice = Array.IndexOf(reglas, actual);
        for (int i = 1; i <= reglas.Length; i++)
        {
            var candidata = reglas[(indice + i) % reglas.Length];
            if (candidata is ReglaBotin.Turnos or ReglaBotin.Libre) return candidata;
        }
        return actual;
    }
}
