using MelviVia.Reglas.Combate;

namespace MelviVia.Reglas.Cuentas;

/// <summary>Qué se puede elegir al crear un personaje de la cuenta: una plaza por vocación.</summary>
public static class ReglasPersonajesCuenta
{
    /// <summary>Todas las vocaciones declaradas, en orden ascendente.</summary>
    public static IReadOnlyList<Vocacion> Vocaciones { get; } = Enum.GetValues<Vocacion>();

    /// <summary>Todos los orígenes culturales declarados, en orden ascendente.</summary>
    public static IReadOnlyList<OrigenCultural> Origenes { get; } = Enum.GetValues<OrigenCultural>();
}
