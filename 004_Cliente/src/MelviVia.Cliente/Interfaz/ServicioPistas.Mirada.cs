/*
 * Once per frame, builds an EstadoPistas snapshot from the connection and the current view, passes
 * it to the GestorPistas of the active character, and shows or hides the hint panel with the
 * result. The gestor is rebuilt from saved data whenever the character changes. It is saved back
 * only when its Version has moved since the last check.
 */
using System.Linq;
using Godot;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>La mirada de cada fotograma: arma el <see cref="EstadoPistas"/> y pone o quita la pista.</summary>
public partial class ServicioPistas
{
    /// <summary>Fracción de la vida por debajo de la cual conviene recuperarse.</summary>
    private const float FraccionVidaBaja = 0.35f;

    public override void _Process(double delta)
    {
        // Without a connection or a panel the method returns at once and does not even hide the
        // panel.
        if (_conexion is null || _panel is null) return;
        ulong ahoraMs = Time.GetTicksMsec();
        if (!_conexion.EnMundo)
        {
            // Outside the world the gestor still gets a default state, with EnMundo false, and the
            // current time before the panel hides.
            _gestor?.Actualizar(default, ahoraMs);
            _panel.Ocultar();
            return;
        }
        // Cada personaje lleva lo suyo: al cambiar de personaje se carga lo que ya vio.
        if (_gestor is null || _personaje != _conexion.MiPersonajeId)
        {
            _personaje = _conexion.MiPersonajeId;
            _gestor = new GestorPistas(Cargar(_personaje));
            // Taking the new gestor's Version as already seen means loading a character does not
            // cause a save on this same frame.
            _version = _gestor.Version;
            // Steps and the last position restart, so the first frame of a new character counts no
            // step.
            _pasos = 0;
            _ultimaPosicion = null;
        }

        Posicion yo = _conexion.MiPosicion;
        // A step counts whenever X, Y or floor differ from the previous frame, so a jump of
        // several tiles between two frames adds just one.
        if (_ultimaPosicion is { } previa && previa != (yo.X, yo.Y, yo.Piso))
            _pasos++;
        _ultimaPosicion = (yo.X, yo.Y, yo.Piso);

        // Without a view provider the fallback assumes no dialog and a half-view of
        // float.MaxValue, so every position counts as in view.
        VistaPistas vista = _vista?.Invoke()
            ?? new VistaPistas(false, _conexion.BolsaAbierta, float.MaxValue, float.MaxValue);
        bool EnVista(Posicion otra) => GestorPistas.EnVista(yo, otra, vista.MediaVistaX, vista.MediaVistaY);
        var otras = _conexion.Otras.Values;
        var estado = new EstadoPistas
        {
            EnMundo = true,
            DialogoAbierto = vista.DialogoAbierto,
            Pasos = _pasos,
            VidaBaja = _conexion.EstadoPropioRecibido && _conexion.VidaMaxima > 0
                && _conexion.Vida <= _conexion.VidaMaxima * FraccionVidaBaja,
            TelegrafiaALaVista = _conexion.Telegrafias.Values.Any(t => EnVista(t.Aviso.Origen)),
            EquipoSinPoner = _conexion.EquipoRecibido && _conexion.Bolsa.Any(l =>
                l.Ranura is { } ranura && l.Cantidad > l.Equipados && !_conexion.Equipado.ContainsKey(ranura)),
            NpcCerca = GestorPistas.NpcConEncargoCerca(
                otras.Where(e => FormasNpc.EsNpc(e.Forma) && EnVista(e.Posicion))
                    .Select(e => (e.Posicion, DaEncargos(e.Nombre))),
                yo, RadioNpcCerca),
            ConEncargo = _conexion.Misiones.Any(m => !m.Completada),
            CriaturaCerca = GestorPistas.CriaturaFijableCerca(
                otras.Where(e => e.EsCriatura)
                    .Select(e => (e.Posicion, e.Vida, _conexion.MuertesVisibles.ContainsKey(e.Id))),
                yo, RadioCriaturaCerca, EnVista),
            ObjetivoFijado = _conexion.ObjetivoId is not null,
            HabilidadesUsadas = _conexion.HabilidadesSolicitadas,
            BotinesRecibidos = _conexion.BotinesRecibidos,
            BolsaAbierta = vista.MochilaAbierta,
            DiariosAbiertos = vista.DiariosAbiertos,
        };

        if (_gestor.Actualizar(estado, ahoraMs) is { } pista)
            _panel.Mostrar(GestorPistas.Clave(pista, _tactil));
        else
            _panel.Ocultar();
        // Saves only when Version differs from the last value seen, then remembers the new one.
        if (_gestor.Version != _version)
        {
            _version = _gestor.Version;
            Guardar(_personaje, _gestor);
        }
    }
}
