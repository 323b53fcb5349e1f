using System.Collections.Generic;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Datos de una criatura para comprobar su coherencia con la tabla de niveles de su zona.
/// Sólo lleva lo que se comprueba — nivel y visión —, sin escenas ni combates.
/// </summary>
public sealed record CriaturaParaCoherencia(
    int Nivel,
    int Vision);

/// <summary>
/// Un punto externo declarado en una zona, con su origen, su posición y si admite mostrador.
/// </summary>
public sealed record PuntoExternoCoherencia(
    string Origen,
    string ZonaId,
    int X,
    int Y,
    bool AdmiteMostrador);

/// <summary>
/// Un enlace dentro de la misma zona o hacia otra, en la misma forma para las dos vías.
/// </summary>
public sealed record EnlaceCoherencia(
    int DesdeX,
    int DesdeY,
    string ZonaDestino,
    int HastaX,
    int HastaY,
    bool Barco,
    ModoEnlace Modo = ModoEnlace.Pisar)
{
    /// <summary>
    /// Si el enlace se cruza al pisarlo: es la negación exacta del modo de usar.
    /// </summary>
    public bool SeCruzaAlPisar => Modo != ModoEnlace.Usar;
}

/// <summary>
/// Una criatura al empezar, con los puntos en los que aparece y el radio de su territorio.
/// </summary>
public sealed record AparicionCoherencia(
    string CriaturaId,
    IReadOnlyList<(int X, int Y)> Puntos,
    int RadioTerritorio);

/// <summary>
/// Una pieza ya colocada, con su volumen, si trae huella y si es un muro.
/// </summary>
public sealed record PiezaColocadaCoherencia(
    string Instancia,
    string Slug,
    int PieX,
    int PieY,
    bool Volumen,
    bool ConHuella,
    bool EsMuro);
