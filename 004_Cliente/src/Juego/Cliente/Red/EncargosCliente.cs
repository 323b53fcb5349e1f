using Godot;
using MelviVia.Datos;

namespace MelviVia.Cliente.Render;

public enum SignoEncargo
{
    Aceptar,
    SiguientePaso
}
