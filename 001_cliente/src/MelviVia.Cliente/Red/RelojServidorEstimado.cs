using System;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Estimador incremental de la diferencia entre el reloj monótono local y el del servidor.
/// Conserva la muestra de menor viaje observada; con ella, cualquier recepción queda acotada por ese viaje más la edad máxima tolerada.
/// </summary>
public sealed class RelojServidorEstimado
{
	/// <summary>Deriva máxima tolerada entre ambos relojes: 0,1 ms por cada segundo pasado desde la muestra mejor conservada.</summary>
	public const double ToleranciaPorMsDeEdad = 0.0001;

	private double _desfase;

	private double _mejorViaje = double.PositiveInfinity;

	private long _recepcionMejor;

	private long _ultimaRecepcion = -1;

	private long _ultimoServidor;

	/// <summary>Indica si ya se ha incorporado una muestra fiable.</summary>
	public bool Sincronizado { get; private set; }

	/// <summary>Incorpora un intercambio completo. Se descarta el repetido o anterior en el reloj local y el de viaje incoherente.</summary>
	public bool Muestrear(long envioLocal, long recepcionLocal, long recibidoServidor, long enviadoServidor)
	{
		// Rejects negative times, reversed pairs and any receipt not later than the previous one.
		if (envioLocal < 0 || recepcionLocal < envioLocal || recibidoServidor < 0 || enviadoServidor < recibidoServidor || recepcionLocal <= _ultimaRecepcion)
		{
			return false;
		}

		// The round trip excludes server processing time. Example: sent 100, received 180, server
		// holding 130..140 gives 70.
		double viaje = recepcionLocal - (double)envioLocal - (enviadoServidor - (double)recibidoServidor);
		if (viaje < 0)
		{
			return false;
		}

		// With the same numbers: ((130-100)+(140-180))/2 = -5.
		double desfase = (recibidoServidor - (double)envioLocal + enviadoServidor - (double)recepcionLocal) / 2.0;
		_ultimaRecepcion = recepcionLocal;
		// A slower round trip still replaces the best one within the age allowance. For example,
		// 10 s after the best sample, up to 1 ms extra is accepted.
		if (!Sincronizado || viaje <= _mejorViaje + ((recepcionLocal - _recepcionMejor) * ToleranciaPorMsDeEdad))
		{
			_mejorViaje = viaje;
			_desfase = desfase;
			_recepcionMejor = recepcionLocal;
			Sincronizado = true;
		}

		// Raises the monotonic floor to the receipt instant under the offset that now applies.
		AhoraServidor(recepcionLocal);
		return true;
	}

	/// <summary>Instante servidor equivalente a uno local; la cota inferior conserva monotonía aun si la tolerancia incorpora un salto residual.</summary>
	public long AhoraServidor(long ahoraLocal)
	{
		long estimado = (long)Math.Clamp(ahoraLocal + _desfase, 0, long.MaxValue);
		// Never returns less than an earlier result, even when the offset shrinks.
		return _ultimoServidor = Math.Max(_ultimoServidor, estimado);
	}

	/// <summary>Vencimiento local saturado de un instante informado por el servidor.</summary>
	public ulong VencimientoLocal(long venceServidor, ulong ahoraLocal)
	{
		long restante = Math.Max(0, venceServidor - AhoraServidor((long)Math.Min(ahoraLocal, long.MaxValue)));
		// Saturates at ulong.MaxValue instead of wrapping.
		return (ulong)restante <= ulong.MaxValue - ahoraLocal ? ahoraLocal + (ulong)restante : ulong.MaxValue;
	}

	/// <summary>Olvida el reloj remoto derivado de la conexión actual.</summary>
	public void Reiniciar()
	{
		_desfase = 0d;
		_mejorViaje = double.PositiveInfinity;
		_recepcionMejor = 0;
		_ultimaRecepcion = -1;
		_ultimoServidor = 0;
		Sincronizado = false;
	}
}
