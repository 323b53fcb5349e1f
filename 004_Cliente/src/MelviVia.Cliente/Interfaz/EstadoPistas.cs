namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Lo que <see cref="GestorPistas"/> mira en cada vuelta para decidir qué pista toca y si la visible
/// ya se cumplió: unas banderas de la situación y unos contadores que sólo crecen.
/// </summary>
public readonly record struct EstadoPistas
{
    /// <summary>El personaje está en el mundo; fuera de él no se ofrece nada.</summary>
    public bool EnMundo { get; init; }

    /// <summary>Hay un diálogo delante: el tiempo de las pistas se congela.</summary>
    public bool DialogoAbierto { get; init; }

    /// <summary>Casillas andadas desde que empezó la sesión.</summary>
    public int Pasos { get; init; }

    public bool VidaBaja { get; init; }

    /// <summary>Un golpe telegrafiado amenaza a la vista.</summary>
    public bool TelegrafiaALaVista { get; init; }

    /// <summary>Hay en la bolsa algo que se podría llevar puesto y no se lleva.</summary>
    public bool EquipoSinPoner { get; init; }

    public bool NpcCerca { get; init; }

    /// <summary>El personaje tiene algún encargo en curso.</summary>
    public bool ConEncargo { get; init; }

    /// <summary>Una criatura viva que se podría fijar está cerca y a la vista.</summary>
    public bool CriaturaCerca { get; init; }

    public bool ObjetivoFijado { get; init; }

    /// <summary>Habilidades usadas desde que empezó la sesión.</summary>
    public int HabilidadesUsadas { get; init; }

    /// <summary>Botines recibidos desde que empezó la sesión.</summary>
    public int BotinesRecibidos { get; init; }

    public bool BolsaAbierta { get; init; }

    /// <summary>Veces que se abrió el diario.</summary>
    public int DiariosAbiertos { get; init; }
}
