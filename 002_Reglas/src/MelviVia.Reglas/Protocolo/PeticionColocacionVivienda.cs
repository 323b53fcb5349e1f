namespace MelviVia.Reglas.Protocolo;

/// <summary>Base de las peticiones para colocar contenido en una vivienda.</summary>
public abstract record PeticionColocacionVivienda : PeticionVivienda;
