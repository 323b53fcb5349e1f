/*
 * Declares the server frames the client receives as sealed positional records; each passes its own
 * fixed TipoMensaje to the TramaDelServidor base, so a frame's message kind follows from its type
 * and cannot be chosen by the caller.
 */
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using System.Collections.Generic;

namespace MelviVia.Cliente.Red;

internal sealed record TramaAtributosPropios(
    AtributosEquipo Atributos,
    int Peso,
    int Capacidad,
    int Nivel) : TramaDelServidor(TipoMensaje.AtributosPropios);

internal sealed record TramaResultadoMejora(
    ResultadoMejora Resultado,
    int Antes,
    int Despues,
    int Probabilidad) : TramaDelServidor(TipoMensaje.ResultadoMejora);

/// <summary>
/// Generated record equality compares Habilidades by list reference, not by contents, so frames
/// holding equal but distinct lists are unequal.
/// </summary>
internal sealed record TramaHabilidadesPropias(
    IReadOnlyList<string> Habilidades) : TramaDelServidor(TipoMensaje.HabilidadesPropias);

internal sealed record TramaDetallesHabilidades(
    IReadOnlyList<DetalleHabilidadProtocolo> Detalles) : TramaDelServidor(TipoMensaje.DetallesHabilidadesPropias);

internal sealed record TramaEstadoRecargas(
    EstadoRecargasHabilidad Estado) : TramaDelServidor(TipoMensaje.EstadoRecargasHabilidad);

internal sealed record TramaObjetosSuelo(
    IReadOnlyList<ObjetoSueloVista> Objetos) : TramaDelServidor(TipoMensaje.ObjetosSuelo);

internal sealed record TramaObjetoSueloCambio(
    TipoCambioSuelo Cambio,
    ObjetoSueloVista Objeto) : TramaDelServidor(TipoMensaje.ObjetoSueloCambio);
