namespace MelviVia.Reglas.Objetos;

// Tabla de experiencia del personaje: el nivel crece con la raíz cuadrada de la
// experiencia, con rendimientos decrecientes, hasta el nivel máximo.
public static class ReglasProgreso
{
    public const long BaseNivel = 50;
    public const int NivelMaximo = 200;

    public static int NivelPara(long experiencia)
    {
        if (experiencia <= 0) return 1;
        // Level n starts at (n − 1)² × 50 experience. For example, 200 gives sqrt(4) + 1 = 3, and
        // anything below 50 stays at level 1.
        return Math.Clamp((int)Math.Sqrt(experiencia / (double)BaseNivel) + 1, 1, NivelMaximo);
    }

    public static long ExperienciaMinima(int nivel) => nivel <= 1 ? 0 : (long)(nivel - 1) * (nivel - 1) * BaseNivel;

    /// <summary>Avance dentro del nivel actual en la tabla: para la barra del panel.</summary>
    public static double ProgresoEnNivel(long experiencia)
    {
        var nivel = NivelPara(experiencia);
        // At the maximum level the bar shows full, since there is no next threshold.
        if (nivel >= NivelMaximo) return 1;
        var base_ = ExperienciaMinima(nivel);
        var techo = ExperienciaMinima(nivel + 1);
        return techo > base_ ? Math.Clamp((double)(experiencia - base_) / (techo - base_), 0, 1) : 1;
    }
}
