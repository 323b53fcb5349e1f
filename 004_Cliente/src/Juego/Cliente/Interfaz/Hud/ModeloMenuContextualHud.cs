using Godot;
using MelviVia.Componentes;
using MelviVia.Dominio;
using MelviVia.Mundo;

namespace MelviVia.Cliente.Interfaz;

internal enum OrigenMenuContextual
{
    ClicDerecho,
    PulsacionLargaTactil
}
