using System.Linq;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Lleva las pistas del juego: mira el estado del personaje (la mochila llena), el de lo que tiene
/// cerca —un npc con un encargo o una criatura— y el campo de visión, y va ofreciendo, despacio,
/// las pistas que toca. Lo que mira es el estado, no los eventos: así vale igual estar parado que
/// estar jugando.
/// </summary>
public partial class ServicioPistas : Node
{
    /// <summary>
    /// El catálogo entero en un archivo propio: una sección por personaje (el id del personaje nace
    /// una vez). Local, no del progreso en el servidor: es el mismo criterio con el que un
    /// tutorial ya visto se recuerda en cada máquina donde se entra.
    /// </summary>
    private const string Ruta = "user://pistas.cfg";

    /// <summary>Casillas a la redonda a las que "lo que tienes delante" alcanza para decir que andas cerca.</summary>
    private const int RadioCriaturaCerca = 7;

    /// <summary>Casillas a la redonda a las que un npc cuenta como cerca.</summary>
    private const int RadioNpcCerca = 6;

    /// <summary>
    /// These stay null until Configurar. _Process checks the connection and the panel before using
    /// them.
    /// </summary>
    private ConexionServidor _conexion;
    private PanelPista _panel;
    private bool _tactil;
    private GestorPistas _gestor;
    /// <summary>
    /// _personaje starts at 0. The null _gestor still forces the first load.
    /// </summary>
    private long _personaje;
    private int _version;
    private int _pasos;
    private (int X, int Y, int Piso)? _ultimaPosicion;
    private System.Func<VistaPistas> _vista;

    /// <summary>
    /// <paramref name="vista"/>, si viene, dice en cada mirada si el diálogo o la mochila están
    /// abiertos y hasta dónde alcanza la tapa del VisorMapa, para no ofrecer toques que no pueden
    /// suceder: un npc en el centro es una pista y un npc tras el panel, otra.
    /// </summary>
    public void Configurar(ConexionServidor conexion, PanelPista panel, bool tactil, System.Func<VistaPistas> vista = null)
    {
        _conexion = conexion;
        _panel = panel;
        _tactil = tactil;
        _vista = vista;
        // The handler reads _gestor when it fires, so it acts on the current character's manager.
        _panel.Descartado += () => _gestor?.Descartar(Time.GetTicksMsec());
    }

    /// <summary>
    /// Si el npc es de los que encargan algo (el Melenas del Valle, el heraldo de Albor…): del
    /// catálogo de encargos salen, todos, y la pista solo la ofrece si se tiene a la vista.
    /// Distinguirlos por el diálogo era filtrar por el color del nombre, y cualquier texto que se
    /// añada al principio del diálogo lo rompe; el catálogo de encargos sigue a su iniciador.
    /// </summary>
    private static bool DaEncargos(string nombre)
    {
        // An unknown name gives false.
        var npc = NpcsEmpaquetados.DeNombre(nombre);
        return npc is not null && RenderEncargosAlbor.Definiciones.Any(d => d.OtorganteId == npc.Id);
    }

    /// <summary>Lo visto en una sesión anterior, o nada si todavía no hay nada.</summary>
    private static Pista[] Cargar(long personaje)
    {
        var c = new ConfigFile();
        // A missing or unreadable file, or a missing section, yields an empty list.
        return c.Load(Ruta) != Error.Ok
            ? System.Array.Empty<Pista>()
            : GestorPistas.DesdeNombres(c.GetValue(Seccion(personaje), "vistas", System.Array.Empty<string>()).AsStringArray()).ToArray();
    }

    private static void Guardar(long personaje, GestorPistas gestor)
    {
        var c = new ConfigFile();
        c.Load(Ruta); // se conserva lo de los demás personajes
        // The whole "vistas" key of this character is replaced. Other sections are left as they
        // were loaded.
        c.SetValue(Seccion(personaje), "vistas", GestorPistas.Nombres(gestor.Vistas).ToArray());
        var e = c.Save(Ruta);
        // Perderlo no rompe nada —sale otra vez—, pero sí se avisa.
        if (e != Error.Ok)
        {
            GD.PushWarning($"[pistas] no se pudo guardar lo visto ({e}).");
        }
    }

    /// <summary>
    /// Character 42 maps to the section "personaje_42".
    /// </summary>
    private static string Seccion(long personaje) => $"personaje_{personaje}";

    /// <summary>Todo lo que el reloj va mirando sin caminar, en un solo sitio.</summary>
    public readonly record struct VistaPistas(bool DialogoAbierto, bool MochilaAbierta, float MediaVistaX, float MediaVistaY, int DiariosAbiertos = 0);
}
