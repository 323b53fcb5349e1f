namespace MelviVia.Reglas.Combate;

/// <summary>
/// Enumeraciones del combate: tipos de daño y afinidad.
/// </summary>
public enum Afinidad : byte
{
    /// <summary>
    /// Ordered from most resistant to weakest. The values are explicit, so inserting a member must
    /// not renumber the others.
    /// </summary>
    MuyResistente = 0,
    Resistente = 1,
    Normal = 2,
    Debil = 3,
    MuyDebil = 4,
}

/// <summary>Categoría de comportamiento de habilidad.</summary>
public enum CategoriaHabilidad : byte
{
    Ofensiva = 0,
    Curacion = 1,
    Proteccion = 2,
    Apoyo = 3,
    Control = 4,
}

/// <summary>Familia de control que diferencia movimiento de interrupción.</summary>
public enum FamiliaControl : byte
{
    Ninguna = 0,
    Movimiento = 1,
    Interrupcion = 2,
}

/// <summary>Forma geométrica del telégrafo de combate.</summary>
public enum FormaTelegrafia : byte
{
    Casilla = 0,
    Circulo = 1,
    Linea = 2,
    Cono = 3,
    Anillo = 4,
}

/// <summary>Manera de producir el recurso propio de cada profesión.</summary>
public enum GeneracionRecurso : byte
{
    AlGolpear = 0,
    AlMantenerDistancia = 1,
    Continua = 2,
    AlAlternar = 3,
}

/// <summary>Intención semántica de un color de feedback.</summary>
public enum IntencionColor : byte
{
    Peligro = 0,
    Beneficio = 1,
    Neutro = 2,
}

/// <summary>Cómo se combina un estado que se vuelve a aplicar.</summary>
public enum ModoAcumulacionEstado : byte
{
    Renovar = 0,
    Acumular = 1,
}

/// <summary>Postura táctica de movimiento en combate.</summary>
public enum ModoMovimientoCombate : byte
{
    MantenerPosicion = 0,
    Perseguir = 1,
}

/// <summary>Estado táctico elegido por el jugador mientras pelea.</summary>
public enum PosturaCombate : byte
{
    Equilibrada = 0,
    Ofensiva = 1,
    Defensiva = 2,
}

/// <summary>Resultado tipado por razón de una acción de combate.</summary>
public enum ResultadoAccion
{
    Permitido = 0,
    SinObjetivo = 1,
    ObjetivoMuerto = 2,
    FueraDeAlcance = 3,
    EnRecarga = 4,
    RecursoInsuficiente = 5,
    ZonaSegura = 6,
    Silenciado = 7,
    Aturdido = 8,
    ObjetivoInvalido = 9,
    ModoSeguro = 10,
    SinEfecto = 11,
    SinCargas = 12,
    ErrorPersistencia = 13,
}

/// <summary>Tipo de daño con afinidad.</summary>
public enum TipoDano : byte
{
    /// <summary>
    /// Physical types take 0..2 and elemental types start at 10. The gap is part of the numbering,
    /// so new members should not fill it casually.
    /// </summary>
    Corte = 0,
    Perforacion = 1,
    Contundencia = 2,
    FuegoVolcanico = 10,
    Marea = 11,
    Tormenta = 12,
    Naturaleza = 13,
    Espiritu = 14,
}

/// <summary>Clase amplia de estados que una disipación puede retirar.</summary>
public enum TipoDisipacionEstado : byte
{
    Ninguna = 0,
    DanoProlongado = 1,
    Movimiento = 2,
    Interrupcion = 3,
    Debilitamiento = 4,
    Perjudicial = 5,
}

/// <summary>Tipo de efecto.</summary>
public enum TipoEfecto : byte
{
    Dano = 0,
    Curacion = 1,
    Escudo = 2,
    Acelerar = 3,
    Ralentizar = 4,
    Estado = 5,
    Provocacion = 6,
    Carga = 7,
}

/// <summary>Estados de combate con duración.</summary>
public enum TipoEstadoCombate : byte
{
    /// <summary>
    /// Grouped by tens: damage over time 0s, movement 10s, interruption 20s, weakening 30s. New
    /// states belong in their group's decade.
    /// </summary>
    Veneno = 0,
    Sangrado = 1,
    Quemadura = 2,
    Ralentizacion = 10,
    Inmovilizacion = 11,
    Empuje = 12,
    Atraccion = 13,
    Silencio = 20,
    Desarme = 21,
    Aturdimiento = 22,
    DebilidadDefensa = 30,
    DebilidadPrecision = 31,
    DebilidadCuracion = 32,
    DebilidadResistencia = 33,
}

/// <summary>Las cuatro profesiones del combate.</summary>
public enum Vocacion : byte
{
    Combatiente = 0,
    Explorador = 1,
    Arcanista = 2,
    Custodio = 3,
}
