/*
 * Declares byte-sized enums for world surfaces, depth groups and atlas fallback reasons. It also
 * declares an interface that reads atlas resources by path, as text or as raw bytes.
 */
using Godot;

namespace MelviVia.Cliente.Render;

public enum SuperficieMundo : byte
{
    TerrenoTile,
    Fondo,
    DetalleTile,
    Actores,
    FrenteTile,
    Efectos
}

public enum GrupoProfundidad : byte
{
    StampVolumen,
    AdornoLegacy,
    Prop,
    ObjetoSuelo,
    Entidad
}

public enum MotivoFallbackAtlas : byte
{
    /// <summary>
    /// Ninguno is zero, the default of an unset field.
    /// </summary>
    Ninguno,
    ManifiestoAusente,
    ManifiestoInvalido,
    ImagenAusente,
    ImagenNoDeclarada,
    HuellaDistinta,
    ImagenIlegible,
    DimensionesDistintas,
    CatalogoAusente,
    CatalogoInvalido,
    CatalogoNoConcuerda,
    ProyeccionIncoherente
}

public interface IFuenteRecursosAtlas
{
    string LeerTexto(string ruta);
    byte[] LeerBytes(string ruta);
}
