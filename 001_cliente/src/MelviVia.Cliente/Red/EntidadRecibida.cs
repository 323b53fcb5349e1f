using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Red;

/// <summary>Una entidad tal como llega del servidor, antes de hacerse vista.</summary>
internal sealed record EntidadRecibida(
    long Id,
    string Nombre,
    Posicion Posicion,
    Direccion Orientacion,
    int Vida,
    int VidaMaxima,
    bool EsCriatura,
    FormaCriatura Forma,
    AparienciaPersonaje? Apariencia);
