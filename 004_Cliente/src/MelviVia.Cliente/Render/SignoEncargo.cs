/*
 * Two members; Aceptar is zero and the default value.
 */
using Godot;

namespace MelviVia.Cliente.Render;

public enum SignoEncargo
{
    Aceptar,
    SiguientePaso
}
