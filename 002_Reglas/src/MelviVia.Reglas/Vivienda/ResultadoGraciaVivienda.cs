/*
 * Bundles an Estado with three independent boolean flags, compared by value as a readonly record
 * struct.
 */
namespace MelviVia.Reglas.Vivienda;

public readonly record struct ResultadoGraciaVivienda(
    EstadoGraciaVivienda Estado,
    bool DebeAvisar,
    bool DebePerderVivienda,
    bool DebeMoverPertenenciasADeposito);
