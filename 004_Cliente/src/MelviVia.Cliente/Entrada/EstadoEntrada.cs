using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Entrada;

/// <summary>Lo que la pantalla de entrada puede mostrar. Se publica como dato inmutable para que la ventana lo ensene sin tocar el modelo ella misma.</summary>
internal sealed record EstadoEntrada(
    FaseEntrada Fase,
    string Correo,
    string? ErrorClave,
    InstantaneaPersonajes? Personajes,
    bool TieneContrasena,
    bool TieneToken,
    string? AvisoClave = null);
