using System;
using System.Collections.Generic;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Interacciones;

/// <summary>Umbrales de alcance de las interacciones y el criterio de si el jugador alcanza a su
/// objetivo. Mismo criterio en mapa y en combate: adyacente es distancia 1.</summary>
public static class AlcanceInteraccion
{
    /// <summary>Distancia máxima para examinar a un objetivo.</summary>
    public const int Examen = 8;
    /// <summary>Distancia máxima para una acción física sobre una tienda o un NPC.</summary>
    public const int Accion = 1;
    /// <summary>El jugador alcanza la acción si el objetivo está en su piso y a distancia de acción;
    /// sin objetivo, no la alcanza.</summary>
    public static bool AlcanzaAccion(Posicion yo, Posicion? objetivo)
        => objetivo is { } o && o.Piso == yo.Piso && yo.DistanciaEn(o) <= Accion;
    /// <summary>El jugador se alejó si no hay objetivo, si está en otro piso o si la distancia supera
    /// la de examen o la que había al abrir, la mayor de ambas.</summary>
    public static bool SeAlejo(int distanciaAlAbrir, Posicion yo, Posicion? objetivo)
        => objetivo is not { } o || o.Piso != yo.Piso || yo.DistanciaEn(o) > Math.Max(Examen, distanciaAlAbrir);
    /// <summary>Indica si la primera acción del examen es aceptar una misión (true), entregarla
    /// (false) o ninguna de las dos (null).</summary>
    public static bool? PrimeraAccionEsAceptar(IEnumerable<string> formatosDelExamen)
    {
        // The first format that is either accept or deliver decides, and later ones are ignored,
        // so order matters: ["mision.entregar", "mision.aceptar"] gives false.
        foreach (var f in formatosDelExamen)
            if (f == "mision.aceptar") return true;
            else if (f == "mision.entregar") return false;
        // Reached when the sequence is empty or has neither format.
        return null;
    }

    /// <summary>Rótulo del botón de encargo según haya que aceptar o entregar y si el jugador alcanza
    /// al NPC; de lejos, le pide acercarse.</summary>
    public static (string Formato, bool Disponible) BotonEncargo(bool aceptar, bool alcanza) => (aceptar, alcanza) switch
    {
        (true,  true)  => ("npc.encargo.aceptar", true),
        (true,  false) => ("npc.encargo.acercate_aceptar", false),
        (false, true)  => ("npc.encargo.entregar", true),
        _              => ("npc.encargo.acercate_entregar", false)
    };
    /// <summary>Como el rótulo de encargo, con los formatos de un encargo de una sola unidad.</summary>
    public static (string Formato, bool Disponible) BotonDeEncargo(bool entregar, bool alcanza) => (entregar, alcanza) switch
    {
        (false, true)  => ("npc.encargo.aceptar_uno", true),
        (false, false) => ("npc.encargo.acercate_aceptar_uno", false),
        (true,  true)  => ("npc.encargo.entregar_uno", true),
        _              => ("npc.encargo.acercate_entregar_uno", false)
    };

    /// <summary>El rótulo de la tienda: en el alcance, comerciar; de lejos, que se acerque.</summary>
    public static (string Formato, bool Disponible) BotonComerciar(bool alcanza) => alcanza
        ? ("tienda.accion.comerciar", true)
        : ("tienda.accion.acercate", false);
}
