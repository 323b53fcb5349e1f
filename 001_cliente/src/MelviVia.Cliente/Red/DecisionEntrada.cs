namespace MelviVia.Cliente.Red;

/// <summary>Destino de un mensaje al recibirlo, para el bucle del cliente.</summary>
public enum DecisionEntrada
{
	/// <summary>No afecta a la pantalla: sigue hacia la simulación sin más.</summary>
	Seguir,

	/// <summary>Lo usa la pantalla y no debe leerlo nadie más en ese fotograma (la pulsación).</summary>
	Consumir,

	/// <summary>La pantalla abierta ya no le corresponde; se retira y se sigue (p. ej. se ha salido del mapa).</summary>
	Soltar,
}
