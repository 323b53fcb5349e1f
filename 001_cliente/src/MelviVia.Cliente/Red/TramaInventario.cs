namespace MelviVia.Cliente.Red;

using System.Collections.Generic;
using Protocolo = MelviVia.Reglas.Protocolo;

/// <summary>Contenido de la mochila del personaje, línea a línea.</summary>
internal sealed record TramaInventario(IReadOnlyList<Protocolo.LineaInventario> Lineas)
    : TramaDelServidor(Protocolo.TipoMensaje.Inventario);
