using System;
using System.Collections.Generic;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Recargas de habilidad confirmadas por el servidor, evaluadas contra su reloj estimado.
/// </summary>
public sealed class RelojRecargasHabilidad(RelojServidorEstimado? relojServidor = null)
{
	/// <summary>Tiempo durante el que se señala la última habilidad confirmada como usada.</summary>
	private const ulong DuracionConfirmacionMs = 900UL;

	/// <summary>Reloj con el que se traducen los instantes locales a la escala del servidor.</summary>
	public RelojServidorEstimado RelojServidor { get; } = relojServidor ?? new RelojServidorEstimado();

	/// <summary>
	/// Starts at -1 so that a first sample taken at instant 0 is still accepted.
	/// </summary>
	private long _ultimaMuestra = -1;

	private readonly Dictionary<int, RecargaLocal> _recargas = [];

	private int _ultimaUsada = -1;

	private ulong _ultimaUsadaHastaMs;

	/// <summary>Sustituye las recargas por las de una muestra del servidor; una muestra anterior a la última aplicada se ignora.</summary>
	public void Aplicar(EstadoRecargasHabilidad estado, ulong ahoraMs)
	{
		ArgumentNullException.ThrowIfNull(estado);
		ArgumentNullException.ThrowIfNull(estado.Recargas);
		// Only strictly older samples are dropped, so a sample with the same timestamp is applied
		// again.
		if (estado.MuestreadoEnMs < _ultimaMuestra)
		{
			return;
		}

		_ultimaMuestra = estado.MuestreadoEnMs;
		// The sample replaces the stored set rather than merging with it, so an ability absent
		// from the sample loses its cooldown.
		_recargas.Clear();
		foreach (RecargaHabilidadProtocolo recarga in estado.Recargas)
		{
			// A negative total becomes 0, and the remaining time stays within 0..total. Example:
			// total 3000 with remaining 5000 stores 3000.
			int total = Math.Max(0, recarga.TotalMs);
			int restante = Math.Clamp(recarga.RestanteMs, 0, total);
			// The expiry is stored on the server clock. checked throws on overflow instead of
			// wrapping.
			_recargas[(int)recarga.Indice] = new RecargaLocal(total, checked(estado.MuestreadoEnMs + restante));
		}

		if (estado.UltimaUsada is byte usada)
		{
			_ultimaUsada = usada;
			// The highlight window counts from local receipt time, not from the server sample.
			_ultimaUsadaHastaMs = SumarSinDesbordar(ahoraMs, DuracionConfirmacionMs);
		}
		else
		{
			_ultimaUsada = -1;
			_ultimaUsadaHastaMs = 0;
		}
	}

	/// <summary>Estado de la recarga de una habilidad en un instante local; sin recarga conocida se devuelve inactiva.</summary>
	public EstadoRecargaHotbar EstadoEn(int indice, ulong ahoraMs)
	{
		if (!_recargas.TryGetValue(indice, out RecargaLocal recarga))
		{
			return default;
		}

		// The local time is clamped to long.MaxValue before the cast so that a large ulong cannot
		// become negative.
		long ahoraServidor = RelojServidor.AhoraServidor((long)Math.Min(ahoraMs, long.MaxValue));
		// The remaining time is zero once expired and is capped at int.MaxValue.
		int restante = (int)Math.Clamp(recarga.ExpiraEnMs - ahoraServidor, 0L, int.MaxValue);
		return new EstadoRecargaHotbar(recarga.TotalMs, restante);
	}

	/// <summary>Indica si la habilidad existe y no tiene una recarga activa.</summary>
	public bool PuedeUsar(int indice, ulong ahoraMs)
	{
		// Negative indices are refused, while an unknown non-negative index counts as usable.
		return indice >= 0 && !EstadoEn(indice, ahoraMs).Activa;
	}

	/// <summary>Última habilidad confirmada como usada mientras dura su señal; -1 si no hay ninguna.</summary>
	public int UltimaUsadaEn(ulong ahoraMs)
	{
		return ahoraMs >= _ultimaUsadaHastaMs ? -1 : _ultimaUsada;
	}

	/// <summary>Solicita una habilidad cuya recarga local permita pedirla; <see langword="true"/> significa que se entregó la orden.</summary>
	public bool IntentarSolicitar(int indice, ulong ahoraMs, Action<int> enviar)
	{
		ArgumentNullException.ThrowIfNull(enviar);
		if (!PuedeUsar(indice, ahoraMs))
		{
			return false;
		}

		enviar(indice);
		return true;
	}

	/// <summary>Limpia todo con una sesión nueva; una muestra antigua no podría reanudar recargas de otra cuenta o vida del personaje.</summary>
	public void Limpiar()
	{
		_recargas.Clear();
		_ultimaMuestra = -1;
		_ultimaUsada = -1;
		_ultimaUsadaHastaMs = 0;
	}

	private static ulong SumarSinDesbordar(ulong valor, ulong aumento)
	{
		return valor > ulong.MaxValue - aumento ? ulong.MaxValue : valor + aumento;
	}

	/// <summary>Guarda el ciclo propio y el vencimiento en la escala del reloj del servidor.</summary>
	/// <param name="TotalMs">Duración configurada, salvo que el servidor la haya limitado.</param>
	/// <param name="ExpiraEnMs">Instante del servidor en el que dejará de estar activa.</param>
	private readonly record struct RecargaLocal(int TotalMs, long ExpiraEnMs);
}
