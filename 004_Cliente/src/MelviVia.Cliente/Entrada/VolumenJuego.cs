using System;
using Godot;

namespace MelviVia.Cliente.Entrada;

/// <summary>Volumen general del cliente sobre el bus maestro de audio.</summary>
internal static class VolumenJuego
{
    /// <summary>Aplica el volumen en vivo: a cero silencia el bus y lo indica, si no lo saca y pone su valor en decibelios. El indice se busca al aplicar, no se guarda al arrancar, para no quedar atado al orden de buses que el proyecto le de mas adelante.</summary>
    internal static void Aplicar(float volumen)
    {
        var bus = AudioServer.GetBusIndex(new StringName("Master"));
        // Without a Master bus there is nothing to set, so the call does nothing.
        if (bus < 0)
        {
            return;
        }
        // Volumes up to 0.001 count as silence: the bus is muted and held at -80 dB, because
        // LinearToDb(0) is negative infinity. For example, 0.5 gives about -6 dB.
        AudioServer.SetBusMute(bus, volumen <= 0.001f);
        AudioServer.SetBusVolumeDb(bus, volumen <= 0.001f ? -80.0f : Mathf.LinearToDb(volumen));
    }

    /// <summary>Guarda el volumen, acotado a su rango, sobre las preferencias guardadas.</summary>
    internal static void Guardar(float volumen) =>
        AlmacenPreferenciasEntrada.Guardar(AlmacenPreferenciasEntrada.CargarSeguras() with { VolumenGeneral = Math.Clamp(volumen, 0f, 1f) });
}
