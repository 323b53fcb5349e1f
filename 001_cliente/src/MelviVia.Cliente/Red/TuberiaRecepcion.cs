using System;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Stateless receive path: a frame is checked against the connection phase and the pending access
/// request before it is decoded.
/// </summary>
internal static class TuberiaRecepcion
{
	/// <summary>
	/// Decodifica una trama sin tocar el estado.
	/// Una trama que la fase de la conexión no admite o que no se puede decodificar lanza <see cref="ProtocoloMalFormadoException"/>.
	/// </summary>
	internal static TramaDelServidor Decodificar(System.ReadOnlySpan<byte> datos, FaseConexion fase, PeticionAcceso? cabeza, ContextoDecodificacion contexto)
	{
		// The phase check comes first, so a frame the phase does not admit is never parsed.
		VeredictoTrama veredicto = PoliticaRecepcionProtocolo.Evaluar(datos, fase, cabeza);
		if (veredicto != VeredictoTrama.Aceptada)
		{
			throw new ProtocoloMalFormadoException(PoliticaRecepcionProtocolo.Diagnostico(veredicto, datos, fase, cabeza));
		}

		try
		{
			return DecodificadorMensajesServidor.Decodificar(datos, contexto);
		}
		catch (ProtocoloMalFormadoException)
		{
			// Rethrown as is, so the decoder's own message is not wrapped a second time.
			throw;
		}
		catch (Exception error)
		{
			// Any other decoder failure becomes a protocol error that names the message type taken
			// from the first byte.
			throw new ProtocoloMalFormadoException($"la trama {(TipoMensaje)datos[0]} no se pudo decodificar " +
				$"({error.GetType().Name}).");
		}
	}

	/// <summary>
	/// Decodifica una trama y la entrega al aplicador.
	/// </summary>
	internal static void Procesar(System.ReadOnlySpan<byte> datos, FaseConexion fase, PeticionAcceso? cabeza, ContextoDecodificacion contexto, IAplicadorMensajes aplicador)
	{
		System.ArgumentNullException.ThrowIfNull(aplicador);
		// The applier only ever sees a fully decoded frame; a rejected or broken frame throws
		// before it is called.
		aplicador.Aplicar(Decodificar(datos, fase, cabeza, contexto));
	}
}
