/*
 * Defines the client's view of quest state and its wire format. EstadoMisiones holds the active
 * quests and the ids of quests that can be accepted, and MensajesMisiones writes and reads them as
 * two lists, each prefixed by a ushort count. Each quest is four strings, then step, total and a
 * completion byte, in a fixed order that Estado and Leer must keep in step.
 */
namespace MelviVia.Reglas.Protocolo;

using System.IO;

/// <summary>Vista que el cliente necesita de una misión activa. Sin diálogos ni objetivos internos.</summary>
public sealed record VistaMision(string Id, string OtorganteId, string TituloClave, string ObjetivoClave, int Paso, int Total, bool Completada);

/// <param name="Aceptables">Ids de las misiones que el jugador puede aceptar de un PNPC abierto (puede estar vacío).</param>
public sealed record EstadoMisiones(IReadOnlyList<VistaMision> Misiones, IReadOnlyList<string> Aceptables);

/// <summary>Parte de misiones del servidor: lista de activas, misiones aceptables y progreso.</summary>
public static class MensajesMisiones
{
    private const int MaxMisiones = 256;

    public static EscritorBinario Estado(EstadoMisiones estado)
    {
        IReadOnlyList<VistaMision> misiones = estado.Misiones;
        // Both lists are capped at 256 before their counts are cast to ushort, and Leer applies
        // the same cap when the data arrives.
        if (misiones.Count > MaxMisiones) throw new InvalidDataException("Demasiadas misiones.");
        if (estado.Aceptables.Count > MaxMisiones) throw new InvalidDataException("Demasiadas misiones.");
        var m = new EscritorBinario(TipoMensaje.EstadoMisiones, 64);
        m.EscribirUInt16((ushort)misiones.Count);
        foreach (VistaMision v in misiones)
        {
            m.EscribirCadena(v.Id); m.EscribirCadena(v.OtorganteId);
            m.EscribirCadena(v.TituloClave); m.EscribirCadena(v.ObjetivoClave);
            m.EscribirInt32(v.Paso); m.EscribirInt32(v.Total);
            m.EscribirByte(v.Completada ? (byte)1 : (byte)0);
        }
        m.EscribirUInt16((ushort)estado.Aceptables.Count);
        foreach (string id in estado.Aceptables) m.EscribirCadena(id);
        return m;
    }

    public static EstadoMisiones Leer(ref LectorBinario l)
    {
        ushort n = l.LeerUInt16();
        if (n > MaxMisiones) throw new InvalidDataException("Demasiadas misiones.");
        var misiones = new List<VistaMision>(n);
        for (int i = 0; i < n; i++)
        {
            // Reading passes a limit of 128 for the quest id and giver and 256 for the title and
            // objective keys.
            string id = l.LeerCadena(128), otorgante = l.LeerCadena(128), titulo = l.LeerCadena(256), objetivo = l.LeerCadena(256);
            int paso = l.LeerInt32(), total = l.LeerInt32();
            bool hecha = l.LeerBooleano("mision completada");
            // Progress must satisfy 0 <= paso <= total with total at least 1; for example, step 3
            // of total 2 throws, and so does a total of 0.
            if (paso < 0 || total < 1 || paso > total) throw new InvalidDataException("Progreso inválido.");
            misiones.Add(new VistaMision(id, otorgante, titulo, objetivo, paso, total, hecha));
        }
        ushort k = l.LeerUInt16();
        if (k > MaxMisiones) throw new InvalidDataException("Demasiadas misiones.");
        var aceptables = new List<string>(k);
        // Acceptable ids use the same 128 limit as quest ids.
        for (int i = 0; i < k; i++) aceptables.Add(l.LeerCadena(128));
        return new EstadoMisiones(misiones.AsReadOnly(), aceptables.AsReadOnly());
    }
}
