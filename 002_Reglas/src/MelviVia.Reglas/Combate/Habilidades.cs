/*
 * Immutable records for an ability's effects, its telegraph and the combat states an effect
 * applies; each effect carries its own list of state definitions.
 */
namespace MelviVia.Reglas.Combate;

public sealed record EfectoHabilidad(
    TipoEfecto Tipo,
    int Cantidad,
    TipoDano TipoDano,
    int DuracionMs,
    int Porcentaje,
    IReadOnlyList<DefinicionEstadoCombate> Estados,
    TipoDisipacionEstado Disipacion,
    int Radio = 0);

public sealed record TelegrafiaHabilidad(FormaTelegrafia Forma, IntencionColor Color, int Milisegundos, int Tamano);

/// <summary>
/// When omitted, IntervaloTickMs is 0 and TipoDano is Contundencia.
/// </summary>
public sealed record DefinicionEstadoCombate(
    TipoEstadoCombate Tipo,
    int DuracionMs,
    ModoAcumulacionEstado Acumulacion,
    int MaximoAcumulaciones,
    int InmunidadMs,
    int Potencia,
    int IntervaloTickMs = 0,
    TipoDano TipoDano = TipoDano.Contundencia);
