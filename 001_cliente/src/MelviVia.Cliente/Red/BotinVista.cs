namespace MelviVia.Cliente.Red;

/// <summary>Texto flotante del botín recibido.</summary>
public sealed class BotinVista
{
	public required string Texto { get; init; }
	/// <summary>
	/// An absolute instant in local milliseconds, not a duration.
	/// </summary>
	public required ulong DesapareceEnMs { get; init; }
}
