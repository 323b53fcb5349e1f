namespace MelviVia.Reglas.Protocolo;

using AparienciaPersonaje = MelviVia.Reglas.Arte.AparienciaPersonaje;
using OrigenCultural = MelviVia.Reglas.Cuentas.OrigenCultural;
using Vocacion = MelviVia.Reglas.Combate.Vocacion;

/// <summary>La única información elegida por el jugador: identidad, vocación y origen. Sin stats ni coordenadas.</summary>
public sealed record PeticionCrearPersonaje(
    string Nombre,
    Vocacion Vocacion,
    OrigenCultural Origen)
{
    /// <summary>
    /// Not a constructor parameter. It stays DeSerie unless it is set through an initializer or
    /// with.
    /// </summary>
    public AparienciaPersonaje Apariencia { get; init; } = AparienciaPersonaje.DeSerie;
}
