namespace MelviVia.Cliente.Render;

/// <summary>La figura que se ve a través de lo que la tapa: a quién le toca, si cuenta, qué va delante y qué puntos se comprueban.</summary>
internal static class SiluetaTapada
{
    /// <summary>La visibilidad a la que se pinta la silueta.</summary>
    internal const float Opacidad = 0.55f;

    /// <summary>Tu figura y los objetivos de la misión muestran silueta mientras les quede vida.</summary>
    internal static bool Quien(bool esPropio, bool esObjetivo, float fraccionVida)
    {
        // Zero or negative life hides the silhouette, even for your own figure.
        return (esPropio | esObjetivo) && fraccionVida > 0.0f;
    }

    /// <summary>Si la silueta cuenta: todas salvo la propia cuando se aclara.</summary>
    internal static bool Cuenta(bool esPropio, bool seAclara)
    {
        return !(esPropio & seAclara);
    }

    /// <summary>Una pieza va delante si no tiene pies marcados o si los tiene por debajo de los de la figura tapada.</summary>
    internal static bool VaDelante(float? piesPieza, float piesTapado)
    {
        // Equal feet count as behind. Only strictly greater Y goes in front.
        return piesPieza is not { } pies || pies > piesTapado;
    }

    /// <summary>Dos puntos sobre los pies, a 0,6 y a 1,3 casillas de altura, con los que se comprueba qué tapa a la figura.</summary>
    internal static (float X, float Y)[] Puntos((float X, float Y) pies, float casilla)
    {
        // Subtracting from Y places both points above the feet in screen coordinates, where Y
        // grows downward.
        return
        [
            (pies.X, pies.Y - (casilla * OclusionPropio.AlturaTorso)),
            (pies.X, pies.Y - (casilla * OclusionPropio.AlturaCabeza))
        ];
    }
}
