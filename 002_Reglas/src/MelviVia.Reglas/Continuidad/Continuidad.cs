/*
 * Fixed continuity and recovery ceilings as compile-time constants, with units in each name;
 * economy loss is capped at zero seconds.
 */
namespace MelviVia.Reglas.Continuidad;

/// <summary>
/// Techos de continuidad y recuperación del backend.
/// </summary>
public static class ObjetivosContinuidad
{
    public const int PerdidaMaximaEconomiaSegundos = 0;
    public const int PerdidaMaximaEstadoEnVueloSegundos = 30;

    public const int RecuperacionMaximaAlfaMinutos = 60;

    public const bool AlfaTieneCompromisoDeDisponibilidad = false;
    public const int DisponibilidadObjetivoBetaPorcentaje = 99;
    public const int RetencionMinimaCopiasDias = 14;
}
