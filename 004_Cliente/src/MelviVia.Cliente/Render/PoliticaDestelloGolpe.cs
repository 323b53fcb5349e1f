namespace MelviVia.Cliente.Render;

/// <summary>
/// Política central del golpe recibido. Un golpe es una ráfaga
/// corta: destello al frente → chispa que crece y se apaga → retroceso mini.
/// No cambia el cálculo ni las animaciones de personaje; el cliente nunca es autoridad
/// (son hitos mínimos, sin números de combate).
/// </summary>
public static class PoliticaDestelloGolpe
{
    public const ulong MsDestello = 120UL;
    public const ulong MsChispa = 150UL;
    public const float ChispaMinimaPx = 6f;
    public const float ChispaMaximaPx = 18f;
    public const ulong MsRetroceso = 200UL;
    public const ulong MsRetrocesoIda = 50UL;
    public const float RetrocesoMaximo = 0.09f;

    /// <summary>Intensidad del destello [0,1]; 0 si no hubo golpe reciente.</summary>
    public static float Intensidad(ulong ahoraMs, ulong ultimoDanoMs)
    {
        // Zero means no hit has happened. A clock earlier than the hit also gives 0, which stops
        // the unsigned subtraction below from wrapping around.
        if (ultimoDanoMs == 0UL || ahoraMs < ultimoDanoMs)
        {
            return 0f;
        }
        ulong t = ahoraMs - ultimoDanoMs;
        // Linear fade from 1 to 0. At t = 60 ms the value is 1 − 60/120 = 0.5.
        return t < MsDestello ? 1f - ((float)t / MsDestello) : 0f;
    }

    /// <summary>Chispa del golpe: (radio en px, opacidad). Crece el radio y se apaga.</summary>
    public static (float radioPx, float opacidad) Chispa(ulong ahoraMs, ulong desdeMs)
    {
        if (desdeMs == 0UL || ahoraMs < desdeMs)
        {
            return (0f, 0f);
        }
        ulong t = ahoraMs - desdeMs;
        if (t >= MsChispa)
        {
            return (0f, 0f);
        }
        float fase = (float)t / MsChispa;
        // The radius grows while the opacity falls. At t = 75 ms, fase is 0.5, so the radius is 6
        // + 12·0.5 = 12 px and the opacity is 0.5.
        return (ChispaMinimaPx + (ChispaMaximaPx - ChispaMinimaPx) * fase, 1f - fase);
    }

    /// <summary>Desplazamiento mini del retroceso: ida lineal y vuelta amortiguada.</summary>
    public static float Retroceso(ulong ahoraMs, ulong ultimoDanoMs)
    {
        if (ultimoDanoMs == 0UL || ahoraMs < ultimoDanoMs)
        {
            return 0f;
        }
        ulong t = ahoraMs - ultimoDanoMs;
        if (t >= MsRetroceso)
        {
            return 0f;
        }
        if (t <= MsRetrocesoIda)
        {
            return RetrocesoMaximo * ((float)t / MsRetrocesoIda);
        }
        // The rise peaks at 0.09 at 50 ms. The return then eases out as (1−k)² over the remaining
        // 150 ms. For example, t = 125 gives k = 0.5 and 0.0225.
        float k = (float)(t - MsRetrocesoIda) / (MsRetroceso - MsRetrocesoIda);
        return RetrocesoMaximo * (1f - k) * (1f - k);
    }
}
