using MelviVia.Cliente.Arte;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Red;

/// <summary>Entidad conocida por el cliente.</summary>
public sealed class EntidadVista
{
	private Posicion _posicion;

	public required long Id { get; init; }

	public required string Nombre { get; set; }

	/// <summary>Casilla alcanzada;
	/// el tránsito visual vive en <see cref="MovimientoVisual"/>.</summary>
	public Posicion Posicion => _posicion;

	/// <summary>Cambia de casilla; un paso a una vecina del mismo piso inicia un tránsito visual
	/// y cualquier otro cambio fija la posición de golpe.</summary>
	internal void MoverA(Posicion value, ulong ahoraMs)
	{
		// An unchanged position leaves the visual transit and UltimoPasoMs untouched.
		if (value != _posicion)
		{
			// A step is a move of at most one tile on each axis on the same floor, and diagonals
			// count. Example: (3,4) to (4,5) is a step, while (3,4) to (5,4) is a jump.
			bool paso = System.Math.Abs(value.X - _posicion.X) <= 1 && System.Math.Abs(value.Y - _posicion.Y) <= 1 && value.Piso == _posicion.Piso;
			// After a jump the previous position equals the new one, so no transit is drawn from
			// the old tile.
			this.PosicionAnterior = paso ? _posicion : value;
			this.UltimoPasoMs = ahoraMs;
			if (paso)
			{
				// The move is diagonal when both X and Y change, and the duration depends on that
				// and on Forma.
				MovimientoVisual.Iniciar(value.X, value.Y, this.UltimoPasoMs, SecuenciaAnimacion.DuracionPasoVisual(Forma, value.X != _posicion.X && value.Y != _posicion.Y));
			}
			else
			{
				MovimientoVisual.Fijar(value.X, value.Y);
			}
		}

		// This is assigned even when the position is unchanged.
		_posicion = value;
	}

	/// <summary>Casilla anterior al último paso; tras un salto coincide con la actual.</summary>
	public Posicion PosicionAnterior { get; private set; }

	/// <summary>Instante del último cambio de casilla.</summary>
	public ulong UltimoPasoMs { get; private set; }

	/// <summary>Fija la casilla de las pruebas.</summary>
	internal void FijarPosicionFixture(Posicion posicion)
	{
		// Sets the position at once with no transit, and UltimoPasoMs returns to zero.
		_posicion = posicion;
		this.MovimientoVisual.Fijar(posicion.X, posicion.Y);
		this.PosicionAnterior = posicion;
		this.UltimoPasoMs = 0;
	}

	/// <summary>Hacia dónde mira la entidad.</summary>
	public Direccion Orientacion { get; set; }

	/// <summary>Indica si la entidad es una criatura.</summary>
	public bool EsCriatura { get; set; }

	/// <summary>Instante del último aviso de ataque.</summary>
	public ulong UltimoGolpeMs { get; set; }

	/// <summary>Casilla hacia la que se dirigió el último ataque.</summary>
	public Posicion GolpeHacia { get; set; }

	/// <summary>Instante del último daño recibido.</summary>
	public ulong UltimoDanoRecibidoMs { get; set; }

	/// <summary>Casilla desde la que llegó el último daño.</summary>
	public Posicion DanoDesde { get; set; }

	/// <summary>Inicio de la preparación visible.</summary>
	public ulong PreparacionDesdeMs
	{
		// Backed by Especial, so this property and PresentacionEspecial always read the same
		// value.
		get => Especial.Desde;
		set => Especial.Desde = value;
	}

	/// <summary>Instante previsto del impacto.</summary>
	public ulong ImpactoPrevistoMs
	{
		get => Especial.Impacto;
		set => Especial.Impacto = value;
	}

	/// <summary>Inicio de la última esquiva visible.</summary>
	public ulong EsquivaDesdeMs { get; set; }

	/// <summary>Silueta propia de la criatura; no forma parte de la apariencia intercambiable.</summary>
	public FormaCriatura Forma { get; set; }

	/// <summary>Aspecto visible del personaje.</summary>
	public AparienciaPersonaje Apariencia { get; set; } = AparienciaPersonaje.DeSerie;

	/// <summary>Vida mostrada.</summary>
	public int Vida { get; set; } = 1;

	/// <summary>Vida máxima.</summary>
	public int VidaMaxima { get; set; } = 1;

	/// <summary>Fracción de vida para barras y colores.</summary>
	public float FraccionVida => VidaMaxima <= 0 ? 0f : (float)Vida / VidaMaxima;

	/// <summary>Tránsito visual del último paso.</summary>
	public TramoMovimientoVisual MovimientoVisual { get; } = new TramoMovimientoVisual();

	/// <summary>Presentación de la preparación y el impacto de un ataque especial.</summary>
	public PresentacionEspecial Especial { get; } = new PresentacionEspecial();
}
