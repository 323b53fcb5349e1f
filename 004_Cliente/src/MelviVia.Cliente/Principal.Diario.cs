using Godot;
using System;
using System.Linq;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Reglas;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente;

/// <summary>
/// Cliente gráfico del prototipo.
/// </summary>
public partial class Principal : Control
{
    // Fixture de encargos: aplica encargos ficticios a la conexión local.
    private void EncargosDeEjemploFixture()
    {
        // Tres encargos: uno recién empezado y dos con todos los objetivos
        // cumplidos, sobre definiciones reales con al menos dos objetivos.
        var candidatas = RenderEncargosAlbor.Definiciones.Where(d => d.Objetivos.Count > 1).Take(3).ToArray();
        // Each of the three slots needs its own definition, so with fewer than three definitions
        // that have two or more objectives nothing is applied.
        if (candidatas.Length < 3) return;
        string Titulo(string id) => "mision." + id + ".nombre";
        var empezada = candidatas[0];
        var porEntregar = candidatas[1];
        var completada = candidatas[2];
        ((IAplicadorMensajes)_conexion!).Aplicar(new TramaMisiones(new VistaMision[]
        {
            new(empezada.Id, empezada.OtorganteId ?? "", Titulo(empezada.Id), "mision." + empezada.Id + ".objetivo2", 1, empezada.Objetivos.Count, false),
            new(porEntregar.Id, porEntregar.OtorganteId ?? "", Titulo(porEntregar.Id), "mision.entregar", porEntregar.Objetivos.Count, porEntregar.Objetivos.Count, false),
            new(completada.Id, completada.OtorganteId ?? "", Titulo(completada.Id), "mision.entregar", completada.Objetivos.Count, completada.Objetivos.Count, true),
        }, Array.Empty<string>()));
    }

    // Abre el diario en la pestaña indicada: si el panel ya está visible se
    // abre desde el HUD; si no, se abre el panel del HUD correspondiente.
    private void AbrirDiario(int pestana)
    {
        _diariosAbiertos++;
        _panelDiario!.Preferir(pestana);
        // Preferir runs before either branch, so the requested tab is set whichever way the panel
        // opens.
        if (_panelDiario.IsVisibleInTree()) _panelDiario.AbrirDesdeHud();
        else _panelesHud!.Abrir(TipoPanelHud.Diario);
    }

    // HUD nuevo por defecto; MELVIVIA_HUD_VIEJO=1 recupera el HUD
    // anterior.
    private static bool HudDeMaqueta {
        get {
            // Only the exact value "1" brings back the old HUD; unset, empty or any other value
            // keeps the new one.
            return System.Environment.GetEnvironmentVariable("MELVIVIA_HUD_VIEJO") != "1";
        }
    }

    private bool EsTactil {
        get {
        return _esTactil;
    }
    }

}
