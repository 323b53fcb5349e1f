namespace MelviVia.Cliente.Red;

using System.Collections.Generic;
using Protocolo = MelviVia.Reglas.Protocolo;

/// <summary>Piezas equipadas del personaje.</summary>
internal sealed record TramaEquipoPropio(IReadOnlyList<Protocolo.PiezaEquipada> Piezas)
    : TramaDelServidor(Protocolo.TipoMensaje.EquipoPropio);
