namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Una casilla del terreno visual: la pieza que la pinta, su banco, su variante,
/// su transición y su giro, en la casilla (X, Y).
/// </summary>
public readonly record struct CeldaTerrenoVisual(
    string Pieza,
    string Asset,
    BancoPiezaVisual Banco,
    int X,
    int Y,
    int Variante,
    TransicionTerrenoVisual Transicion,
    int RotacionCuartos = 0);
