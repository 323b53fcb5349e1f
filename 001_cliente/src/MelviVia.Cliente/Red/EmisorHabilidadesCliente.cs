using MelviVia.Reglas;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>Envía al servidor la habilidad que el jugador elige
/// con el ratón o con las teclas.</summary>
/// <remarks>Botón y tecla convergen hasta aquí: el servidor no conoce la atadura del
/// jugador y recibe solo el índice elegido.</remarks>
internal static class EmisorHabilidadesCliente
{
    public static bool Enviar(IEmisorTramas emisor, int indice)
    {
        EscritorBinario escritor = new(TipoMensaje.UsarHabilidad, 64);
        // The index travels as one byte, so out-of-range values are pinned instead of wrapping:
        // 300 sends 255, -1 sends 0.
        escritor.EscribirByte((byte)Math.Clamp(indice, 0, 255));

        return emisor.Enviar(escritor);
    }
}
