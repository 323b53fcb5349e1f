using MelviVia.Reglas.Combate;

namespace MelviVia.Reglas.Objetos;

/// <summary>
/// La definición de un artefacto mágico: sus cargas, a qué apunta, su alcance, el efecto que produce y su telegrafía.
/// </summary>
public sealed record DefinicionArtefactoMagico(
    int Cargas,
    TipoObjetivoArtefacto TipoObjetivo,
    int Alcance,
    EfectoHabilidad Efecto,
    TelegrafiaHabilidad Telegrafia);
