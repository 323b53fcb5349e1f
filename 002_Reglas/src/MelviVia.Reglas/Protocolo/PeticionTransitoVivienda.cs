namespace MelviVia.Reglas.Protocolo;

/// <summary>Base de las peticiones para entrar o salir de una vivienda.</summary>
public abstract record PeticionTransitoVivienda : PeticionVivienda;
