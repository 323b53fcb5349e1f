namespace MelviVia.Reglas.Cuentas;

/// <summary>Origen cultural del avatar.</summary>
public enum OrigenCultural : byte
{
    /// <summary>
    /// Explicit byte values, so reordering members keeps each origin's number.
    /// </summary>
    Puerto = 0,
    Manglar = 1,
    Volcanico = 2,
    Cayos = 3,
}
