/*
 * Declares the enumerations world data is built from. They cover how a visual piece reference was
 * resolved, terrain lookup outcomes, visual layers and banks, and compass directions. They also
 * cover wall shapes and sides, link modes, the reasons in MotivoNoTile, risk levels, minimap
 * colour origin and topological roles. Only LadoVecindad is a flag set.
 */
using System.Collections.Frozen;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Origen por el que se resolvió la referencia a una pieza visual.
/// </summary>
public enum OrigenReferenciaPiezaVisual
{
    Uid = 0,
    SlugVigente = 1,
    AssetVigente = 2,
    SlugHistorico = 3,
    AssetHistorico = 4,
}

/// <summary>
/// Resultado de intentar resolver el terreno de una casilla.
/// </summary>
public enum ResultadoTerrenoResuelto : byte
{
    Ausente = 0,
    DiferidoAlHost = 1,
    StampAtlas = 2,
}
public enum TransicionTerrenoVisual : byte
{
    Ninguna = 0,
    CaminoLegacy = 1,
}

public enum BancoPiezaVisual : byte
{
    Stamp = 0,
    SueloLegacy = 1,
}

public enum CapaVisual : byte
{
    Decal = 0,
    Volumen = 1,
    Frente = 2,
}

/// <summary>
/// Values go round the compass clockwise from Norte in eighth-turn steps, so the opposite of a
/// direction d is (d + 4) % 8, e.g. Este 2 gives Oeste 6.
/// </summary>
public enum Direccion : byte
{
    Norte = 0,
    Noreste = 1,
    Este = 2,
    Sureste = 3,
    Sur = 4,
    Suroeste = 5,
    Oeste = 6,
    Noroeste = 7,
}

public enum EstadoMisionDialogo
{
    SinEmpezar = 0,
    EnCurso = 1,
    Completada = 2,
    Lista = 3,
}

public enum FormaMuro
{
    Horizontal = 0,
    ExtremoHorizontal = 1,
    Lateral = 2,
    EsquinaNorte = 3,
    EsquinaSur = 4,
    ExtremoNorte = 5,
    ExtremoSur = 6,
}

public enum LadoMuro
{
    Oeste = 0,
    Este = 1,
}

/// <summary>
/// Each side is its own bit, so sides combine with bitwise OR. Cardinal sides take the low four
/// bits (1, 2, 4, 8) and diagonals the high four, e.g. Norte | Este = 5 and all eight together =
/// 255.
/// </summary>
[Flags]
public enum LadoVecindad : byte
{
    Ninguno = 0,
    Norte = 1,
    Oeste = 2,
    Este = 4,
    Sur = 8,
    Noroeste = 16,
    Noreste = 32,
    Suroeste = 64,
    Sureste = 128,
}

public enum ModoEnlace : byte
{
    Pisar = 0,
    Usar = 1,
    Caer = 2,
}

public enum MotivoNoTile : byte
{
    Ninguno = 0,
    Volumen = 1,
    Multicasilla = 2,
    PuedeEmitirLuz = 3,
    AnclaNoCelular = 4,
    PiezaNoElegible = 5,
    FaltaEnAtlas = 6,
    Vacia = 7,
    FueraRecintoJugable = 8,
    SueloFalso = 9,
    ModuloHeredado = 10,
    Piletin = 11,
}

public enum NivelRiesgo : byte
{
    Segura = 0,
    Normal = 1,
    Disputada = 2,
    AltoRiesgo = 3,
}

public enum OrigenColorMinimapaVisual : byte
{
    Derivado = 0,
    Manual = 1,
}

public enum RolTopologicoVisual : byte
{
    Objeto = 0,
    Relleno = 1,
    Aislada = 2,
    Remate = 3,
    Recta = 4,
    EsquinaInterior = 5,
    EsquinaExterior = 6,
    UnionT = 7,
    UnionCruz = 8,
    Transicion = 9,
}
