using MelviVia.Reglas.Vivienda;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Pide colocar contenido propio en una zona editable interior o exterior de una vivienda.</summary>
public sealed record PeticionColocarVivienda(
    long ViviendaId,
    long InstanciaInventarioId,
    long Cantidad,
    CategoriaColocacionVivienda Categoria,
    string? ZonaId,
    int PosX,
    int PosY,
    int OcupacionCasilla,
    bool BloqueaPaso,
    bool EmiteLuz,
    string Motivo) : PeticionColocacionVivienda;
