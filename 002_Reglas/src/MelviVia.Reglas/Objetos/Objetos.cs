namespace MelviVia.Reglas.Objetos;

/// <summary>
/// Enumeraciones del sistema de objetos: ranuras, clases y razones tipadas.
/// </summary>
public enum ClaseObjeto
{
    /// <summary>
    /// Equippable classes use different numbers from RanuraEquipo; for example, Arma is 3 here and
    /// 0 there. Converting between the two enums needs an explicit mapping rather than a cast.
    /// </summary>
    Material = 0,
    Moneda = 1,
    Consumible = 2,
    Arma = 3,
    Armadura = 4,
    Llave = 5,
    Casco = 6,
    Pantalones = 7,
    Botas = 8,
    Escudo = 9,
}

public enum MotivoContenedor
{
    /// <summary>
    /// Permitido is zero, so default-initialized reasons in both enums read as allowed.
    /// </summary>
    Permitido = 0,
    NoExiste = 1,
    NoEsContenedor = 2,
    NoPertenece = 3,
    CantidadInvalida = 4,
    Ciclo = 5,
    ProfundidadMaxima = 6,
    CapacidadAgotada = 7,
    CategoriaNoAdmitida = 8,
    ErrorPersistencia = 9,
}

public enum MotivoEquipo
{
    Permitido = 0,
    NoSeLleva = 1,
    RanuraEquivocada = 2,
    NoLoTienes = 3,
    YaEquipado = 4,
    NivelInsuficiente = 5,
}

public enum RanuraEquipo
{
    Arma = 0,
    Armadura = 1,
    Casco = 2,
    Pantalones = 3,
    Botas = 4,
    Escudo = 5,
}

public enum ResultadoMejora
{
    /// <summary>Sube efectivamente de nivel.</summary>
    Subio = 0,

    /// <summary>La mejora falla y no sube.</summary>
    Fallo = 1,

    /// <summary>Ya estaba en el nivel máximo de su clase.</summary>
    NivelMaximo = 2,

    /// <summary>No hay materiales suficientes para el costo.</summary>
    SinMateriales = 3,
}

public enum TipoObjetivoArtefacto : byte
{
    Criatura = 0,
    Casilla = 1,
}
