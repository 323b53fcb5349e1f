/*
 * Model housing requests as a record hierarchy; ownership requests differ only in data supplied,
 * such as a GremioId for the seat case.
 */
namespace MelviVia.Reglas.Protocolo;

public abstract record PeticionVivienda;
public abstract record PeticionPropiedadVivienda : PeticionVivienda;
public sealed record PeticionAdquirirViviendaPersonal(string PlantillaId, string PuertaId, string Motivo) : PeticionPropiedadVivienda;
public sealed record PeticionAdquirirSedeVivienda(long GremioId, string PlantillaId, string PuertaId, string Motivo) : PeticionPropiedadVivienda;
/// <summary>
/// Carries no fields, so the type alone identifies this request.
/// </summary>
public sealed record PeticionAdquirirViviendaSingular : PeticionPropiedadVivienda;
