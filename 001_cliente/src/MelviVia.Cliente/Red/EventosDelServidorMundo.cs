using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>Trama: el jugador entra en el mundo y recibe su mapa y su propia entidad.</summary>
internal sealed record TramaMundoEntrado(
    MapaZona Mapa,
    EntidadRecibida Propia
) : TramaDelServidor(TipoMensaje.MundoEntrado);

/// <summary>Trama: entrada en el mundo por zona y chunks.</summary>
internal sealed record TramaMundoEntradoPorChunks(
    MapaZona Mapa,
    EntidadRecibida Propia
) : TramaDelServidor(TipoMensaje.MundoEntradoPorChunks);

/// <summary>Trama: chunk completo del mundo visual.</summary>
internal sealed record TramaChunkMundo(
    CoordenadaChunk Coordenada,
    IReadOnlyList<string> Filas,
    PlanoVisualZona Plano
) : TramaDelServidor(TipoMensaje.ChunkMundo);

/// <summary>Trama: chunk que el cliente debe olvidar.</summary>
internal sealed record TramaChunkMundoOlvidado(
    CoordenadaChunk Coordenada
) : TramaDelServidor(TipoMensaje.ChunkMundoOlvidado);

/// <summary>Trama: rejilla del minimapa local.</summary>
internal sealed record TramaRejillaMinimapa(
    RejillaMinimapa Rejilla
) : TramaDelServidor(TipoMensaje.RejillaMinimapa);

/// <summary>Trama: aparece una entidad remota en nuestra zona.</summary>
internal sealed record TramaEntidadAparece(
    EntidadRecibida Entidad
) : TramaDelServidor(TipoMensaje.EntidadAparece);

/// <summary>Trama: una entidad remota se mueve a otra casilla.</summary>
internal sealed record TramaEntidadSeMueve(
    long Id, int X, int Y, Direccion Orientacion
) : TramaDelServidor(TipoMensaje.EntidadSeMueve);
