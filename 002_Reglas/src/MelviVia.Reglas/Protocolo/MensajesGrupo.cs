/*
 * Builds and parses the binary messages for group state and group invitations. Estado writes the
 * loot rule, the encounter flag, a member count and then each member's fields, and LeerEstado
 * reads them back in that same order, so a field added to one side must go at the same position on
 * the other. A null group is sent as two zero bytes and a zero count, which LeerEstado turns back
 * into null.
 */
using MelviVia.Reglas.Grupos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Serialización de invitación y snapshot del grupo.</summary>
public static class MensajesGrupo
{
    /// <summary>
    /// The fixed fields of one member take 30 bytes (one Int64, two flag bytes, five Int32), and
    /// this per-member minimum is passed to LeerCantidad with the count.
    /// </summary>
    private const int BytesMinimosMiembro = 32;

    public static EscritorBinario Estado(VistaGrupo? grupo)
    {
        EscritorBinario escritor = new(TipoMensaje.EstadoGrupo, 512);
        if (grupo is null)
        {
            escritor.EscribirByte(0);
            escritor.EscribirByte(0);
            escritor.EscribirInt32(0);
            return escritor;
        }
        escritor.EscribirByte((byte)grupo.Regla);
        escritor.EscribirByte(grupo.EncuentroActivo ? (byte)1 : (byte)0);
        escritor.EscribirInt32(grupo.Miembros.Count);
        foreach (MiembroGrupo miembro in grupo.Miembros)
        {
            escritor.EscribirInt64(miembro.EntidadId);
            escritor.EscribirCadena(miembro.Nombre);
            escritor.EscribirByte(miembro.Lidera ? (byte)1 : (byte)0);
            escritor.EscribirByte(miembro.EsTurno ? (byte)1 : (byte)0);
            escritor.EscribirInt32(miembro.Aporte.Dano);
            escritor.EscribirInt32(miembro.Aporte.Curacion);
            escritor.EscribirInt32(miembro.Aporte.Proteccion);
            escritor.EscribirInt32(miembro.Aporte.Control);
            escritor.EscribirInt32(miembro.Aporte.Apoyo);
        }
        return escritor;
    }

    public static VistaGrupo? LeerEstado(ref LectorBinario lector)
    {
        ReglaBotin regla = lector.LeerEnum<ReglaBotin>("regla de botin");
        bool encuentroActivo = lector.LeerBooleano("encuentro activo");
        int cantidad = lector.LeerCantidad(6, BytesMinimosMiembro, "miembros del grupo");
        // A zero count stands for no group, so the rule and encounter flag read just before are
        // dropped.
        if (cantidad == 0) { return null; }
        List<MiembroGrupo> miembros = new(cantidad);
        for (int i = 0; i < cantidad; i++)
        {
            // C# evaluates arguments left to right, so these reads run in the exact order Estado
            // wrote the fields.
            miembros.Add(new MiembroGrupo(
                lector.LeerInt64(),
                lector.LeerCadena(1024),
                lector.LeerBooleano("lidera"),
                lector.LeerBooleano("es turno"),
                new Contribucion(lector.LeerInt32(), lector.LeerInt32(), lector.LeerInt32(), lector.LeerInt32(), lector.LeerInt32())));
        }
        return new VistaGrupo(regla, encuentroActivo, miembros);
    }

    public static EscritorBinario Invitacion(long deQuien, string nombre)
    {
        EscritorBinario escritor = new(TipoMensaje.InvitacionGrupo, 64);
        escritor.EscribirInt64(deQuien);
        escritor.EscribirCadena(nombre);
        return escritor;
    }
}
