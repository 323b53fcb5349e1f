namespace MelviVia.Reglas.Vivienda;

/// <summary>Categorías usadas por la edición del interior.</summary>
public enum CategoriaColocacionVivienda : int
{
    Cama,
    Contenedor,
    Deposito,
    Decorativo,
}

/// <summary>Motivo de admisión de una casilla por una plantilla.</summary>
public enum MotivoColocacionVivienda : int
{
    /// <summary>
    /// Valida is zero, so a default value counts as accepted.
    /// </summary>
    Valida,
    PlantillaInvalida,
    ColocacionInvalida,
    IdentificadorRepetido,
    CasillaNoTransitable,
    FueraDeZona,
    CategoriaNoPermitida,
    Colision,
    CapacidadSuperada,
    LimiteColocacionesSuperado,
    LimiteLucesSuperado,
}

/// <summary>Línea temporal del impago de mantenimiento.</summary>
public enum EstadoGraciaVivienda : int
{
    /// <summary>
    /// Values rise along the timeline from AlDia to Consecuencia. Keep that order in case they are
    /// compared.
    /// </summary>
    AlDia,
    AntesDelAviso,
    EnGracia,
    Consecuencia,
}
