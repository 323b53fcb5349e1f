using MelviVia.Reglas.Protocolo;
namespace MelviVia.Cliente.Interfaz;

/// <summary>Un botón de la nube de exclamación: qué id y si es la entrega.</summary>
/// <remarks>
/// Está guardado en el id y no en el texto: el nombre visible se busca al
/// pintar con <see cref="NombreClave"/>.
/// </remarks>
public readonly record struct BotonEncargo(string MisionId, bool Entregar) {
    public string NombreClave => "mision." + MisionId + ".nombre";
}

public static class BotonesEncargo {
    /// <summary>Los botones que lleva encima el PNJ, entregar los primeros.</summary>
    public static IReadOnlyList<BotonEncargo> Para(
        string npcId,
        IEnumerable<(string Id, string Otorgante)> definiciones,
        IReadOnlyList<VistaMision> misiones,
        IReadOnlyList<string> aceptables) {
        // Only ids this NPC grants; offerable missions from other NPCs are filtered out with it.
        HashSet<string> nuestras = [.. definiciones
            .Where(d => d.Otorgante == npcId)
            .Select(d => d.Id)];

        // Ready to hand in: not yet completed and Paso ≥ Total. Requiring Total > 0 means a
        // mission with no steps never shows as ready.
        IEnumerable<string> listas = misiones
            .Where(m => m.OtorganteId == npcId
                && !m.Completada
                && m.Total > 0
                && m.Paso >= m.Total)
            .Select(m => m.Id);

        IEnumerable<string> aceptablesPropias = aceptables.Where(nuestras.Contains);

        List<BotonEncargo> botones = [];
        // Ordinal sorting keeps the button order the same across cultures. Hand-ins always come
        // first.
        botones.AddRange(listas
            .Order(StringComparer.Ordinal)
            .Select(id => new BotonEncargo(id, Entregar: true)));
        botones.AddRange(aceptablesPropias
            .Order(StringComparer.Ordinal)
            .Select(id => new BotonEncargo(id, Entregar: false)));
        return botones;
    }
}
