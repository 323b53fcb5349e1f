using System;

namespace MelviVia.Cliente.Red;

/// <summary>Lectura inmutable de una recarga respecto a un instante local.</summary>
/// <param name="TotalMs">Ciclo configurado de la habilidad.</param>
/// <param name="RestanteMs">Tiempo pendiente calculado para ese instante.</param>
public readonly record struct EstadoRecargaHotbar(int TotalMs, int RestanteMs)
{
	/// <summary>Indica si el servidor impedirá volver a usarla en esa lectura.</summary>
	public bool Activa => RestanteMs > 0;

	/// <summary>Porcentaje pendiente acotado de cero a uno para escenas y tests.</summary>
	public float FraccionRestante => TotalMs <= 0 ? 0f : System.Math.Clamp(RestanteMs / (float)TotalMs, 0f, 1f);

	/// <summary>Segundos completos que faltan; el último parcial también se cuenta para que ninguna fracción se anuncie como ya disponible.</summary>
	public int SegundosRestantes => RestanteMs <= 0 ? 0 : (int)System.Math.Ceiling(RestanteMs / 1000d);
}
