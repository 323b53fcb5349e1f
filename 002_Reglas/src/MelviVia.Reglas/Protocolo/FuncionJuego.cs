using System;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Familias de capacidad conocidas por el servidor.</summary>
[Flags]
public enum FuncionJuego : byte
{
    /// <summary>
    /// Each family takes one bit, so values combine; a byte holds eight.
    /// </summary>
    Ninguna = 0,
    Vivienda = 1 << 0,
    Gremios = 1 << 1,
    Mercado = 1 << 2,
}
