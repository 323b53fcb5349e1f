using System.Collections.Immutable;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La muestra del reloj del servidor (0x81): con ella el cliente ata su reloj (reto y respuesta) y conoce el del
/// servidor, que escala los plazos cortos —como el de acelerar— entre los dos relojes.
/// </summary>
internal sealed record TramaRelojServidor(MuestraReloj Muestra)
    : TramaDelServidor(TipoMensaje.RelojServidor);
