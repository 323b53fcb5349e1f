/*
 * Immutable records for messages the server sends to the client. Each record passes its own
 * TipoMensaje to the TramaDelServidor base, so the record type alone fixes the message kind. The
 * telegraph and combat-status records take an optional PlazoServidor that falls back to its
 * default when omitted.
 */
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

internal sealed record TramaTelegrafiaAnunciada(
    long LanzadorId,
    FormaTelegrafia Forma,
    IntencionColor Color,
    int X,
    int Y,
    Direccion Direccion,
    int Tamano,
    int Milisegundos,
    PlazoServidor Plazo = default) : TramaDelServidor(TipoMensaje.TelegrafiaAnunciada);

internal sealed record TramaEstadoCombate(
    long ObjetivoId,
    TipoEstadoCombate TipoEstado,
    int DuracionMs,
    int Intensidad,
    int Acumulaciones,
    PlazoServidor Plazo = default) : TramaDelServidor(TipoMensaje.EstadoCombate);

internal sealed record TramaEstadoPropio(
    int Vida,
    int VidaMaxima,
    int Vigor,
    int VigorMaximo,
    long Experiencia) : TramaDelServidor(TipoMensaje.EstadoPropio);

internal sealed record TramaVidaEntidad(
    long Id,
    int Vida,
    int VidaMaxima) : TramaDelServidor(TipoMensaje.VidaEntidad);

/// <summary>
/// Carries only a key string, not the rejected action's data.
/// </summary>
internal sealed record TramaAccionRechazada(string Clave) : TramaDelServidor(TipoMensaje.AccionRechazada);
