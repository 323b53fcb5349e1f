namespace MelviVia.Reglas.Interacciones;

/// <summary>
/// Acción física de una interacción.
/// </summary>
public enum AccionInteraccion : byte
{
    Usar = 0,
    UsarConObjetivo = 1,
    Abrir = 2,
    Cerrar = 3,
    Recoger = 4,
    Mover = 5,
    Soltar = 6,
}

/// <summary>
/// Numbering starts at 1, so default value 0 matches no named result.
/// </summary>
public enum ResultadoObjetivoRecoleccion
{
    Recuperada = 1,
    YaRecuperada = 2,
    Incompleta = 3,
    Recompensada = 4,
    Completada = 5,
}

/// <summary>
/// Cómo pasa un argumento de traducción del examen al cliente.
/// </summary>
public enum TipoArgumentoExamen : byte
{
    ClaveTraduccion = 0,
    TextoUsuario = 1,
    Numero = 2,
}

/// <summary>
/// Objetivo de una acción física de interacción.
/// </summary>
public enum TipoObjetivoInteraccion : byte
{
    /// <summary>
    /// Ninguno is zero for actions that take no target, and it is also the default.
    /// </summary>
    Ninguno = 0,
    Entidad = 1,
    Casilla = 2,
    ObjetoInventario = 3,
    ObjetoMundo = 4,
}
