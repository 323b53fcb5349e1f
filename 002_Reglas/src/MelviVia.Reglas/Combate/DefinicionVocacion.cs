/*
 * Immutable vocation definition: name and resource keys, resource generation and cap, base life,
 * basic attack, abilities.
 */
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Combate;

public sealed record DefinicionVocacion(
    Vocacion Id,
    string NombreClave,
    string RecursoClave,
    GeneracionRecurso Generacion,
    int RecursoMaximo,
    int VidaBase,
    int AlcanceBasico,
    int DanoBasico,
    TipoDano TipoBasico,
    IReadOnlyList<string> Habilidades);
