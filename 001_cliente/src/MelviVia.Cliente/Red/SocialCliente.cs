using System.Collections.ObjectModel;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Estado propio de grupo, chat y relaciones.
/// </summary>
public sealed class EstadoSocialCliente
{
    /// <summary>
    /// Only the 40 most recent messages are kept; the oldest go first.
    /// </summary>
    public const int MaximoOidos = 40;
    /// <summary>
    /// A bubble shown at 10000 ms stays until 16000 ms.
    /// </summary>
    public const ulong DuracionBurbujaMs = 6000;
    private readonly List<MensajeChatVista> _oidos = [];
    private readonly Dictionary<long, (string Texto, ulong Hasta)> _burbujas = [];
    private readonly List<long> _clavesCaducadas = new(capacity: 8);

    public EstadoSocialCliente()
    {
        // These are read-only wrappers over the live collections, so readers see every later
        // change without copies.
        Oidos = _oidos.AsReadOnly();
        Burbujas = new ReadOnlyDictionary<long, (string Texto, ulong Hasta)>(_burbujas);
    }

    public IReadOnlyList<long> Bloqueados { get; internal set; } = Array.Empty<long>();
    public EstadoSocial Social { get; internal set; } =
        new(PreferenciasSociales.Conservadoras, Array.Empty<VistaAmigo>(), Array.Empty<VistaSolicitudAmistad>());
    public string DestinatarioPrivadoNombre { get; private set; } = "";

    /// <summary>
    /// Mensajes recibidos, conservados con su marca de reloj. Acotada a
    /// <see cref="MaximoOidos"/> entradas.
    /// </summary>
    public IReadOnlyList<MensajeChatVista> Oidos { get; }

    /// <summary>Burbuja sobre cada cuerpo: el último mensaje y hasta cuándo mostrarlo.</summary>
    public IReadOnlyDictionary<long, (string Texto, ulong Hasta)> Burbujas { get; }
    public VistaGrupo? Grupo { get; internal set; }
    public bool GrupoAbierto { get; set; } // Solo UI.
    public (long CuentaId, string Nombre)? Invitacion { get; internal set; }

    internal bool Aplicar(TramaDelServidor trama, ulong ahoraMs)
    {
        switch (trama)
        {
            case TramaEstadoGrupo estado:
                Grupo = estado.Grupo;
                // A fresh group state clears any pending invitation.
                Invitacion = null;
                return true;
            case TramaInvitacionGrupo invitacion:
                Invitacion = (invitacion.DeQuien, invitacion.Nombre);
                return true;
            case TramaDijo dijo:
                // Only proximity chat gets a bubble. RecibidoMs is set to 0 here because Oir
                // overwrites it with the client clock.
                Oir(new(dijo.Canal, dijo.Quien, dijo.Nombre, dijo.Texto,
                        DateTimeOffset.Now, 0, "", RecibidoMs: 0),
                    conBurbuja: dijo.Canal == CanalChat.Proximidad, ahoraMs);
                return true;
            case TramaBloqueados bloqueados:
                Bloqueados = bloqueados.Cuentas;
                return true;
            case TramaEstadoSocial estado:
                Social = estado.Estado;
                return true;
            default:
                return false;
        }
    }

    internal void Oir(MensajeChatVista mensaje, bool conBurbuja, ulong ahoraMs)
    {
        // La hora de recepción la pone el reloj del cliente, que es el mismo que
        // lee luego la ventana: así la burbuja y el mensaje comparten base de tiempo.
        _oidos.Add(mensaje with { RecibidoMs = ahoraMs });
        // A loop rather than a single removal, so the cap holds however far over it the list is.
        while (_oidos.Count > MaximoOidos)
        {
            _oidos.RemoveAt(index: 0);
        }
        if (conBurbuja)
        {
            // One bubble per speaker: a new proximity message replaces the old one and restarts
            // its time.
            _burbujas[mensaje.Quien] = (mensaje.Texto, ahoraMs + DuracionBurbujaMs);
        }
    }

    /// <summary>
    /// Retira las burbujas cuyo plazo ya ha vencido.
    /// </summary>
    internal void Caducar(ulong ahoraMs) =>
        CaducadorColecciones.RetirarDiccionario(_burbujas, _clavesCaducadas, ahoraMs, burbuja => burbuja.Hasta);

    internal void ElegirPrivado(long cuentaId, string nombre)
    {
        DestinatarioPrivadoId = cuentaId;
        DestinatarioPrivadoNombre = nombre;
    }

    internal void RechazarInvitacion() =>
        Invitacion = null;

    /// <summary>
    /// Returns to the same defaults as a new instance, including the UI-only GrupoAbierto.
    /// </summary>
    internal void Olvidar()
    {
        _oidos.Clear();
        _burbujas.Clear();
        Bloqueados = Array.Empty<long>();
        Social = new(PreferenciasSociales.Conservadoras, Array.Empty<VistaAmigo>(), Array.Empty<VistaSolicitudAmistad>());
        DestinatarioPrivadoId = 0;
        DestinatarioPrivadoNombre = "";
        Grupo = null;
        Invitacion = null;
        GrupoAbierto = false;
    }

    public long DestinatarioPrivadoId { get; private set; }
}
