using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Política pura de la iluminación local del cliente:
/// de las luces visuales del mapa a focos en píxeles de pantalla. Autoridad
/// nula: la iluminación solo decora.
/// </summary>
public static class PoliticaLuzCliente
{
    /// <summary>Resolución de la textura del foco: 256 px.</summary>
    public const int TexturaPx = 256;

    /// <summary>Radio de la antorcha del mundo en casillas.</summary>
    public const float RadioAntorcha = 3f;

    /// <summary>Tinte cálido de la antorcha.</summary>
    public const string ColorAntorcha = "#ffb061";

    /// <summary>Energía de la antorcha.</summary>
    public const float EnergiaAntorcha = 0.9f;

    /// <summary>Factor de energía cuando no hay tinte ambiente.</summary>
    public const float FactorDia = 0.3f;

    /// <summary>Radio de la luz propia en casillas.</summary>
    public const float RadioPropia = 2.6f;

    /// <summary>Tinte fijo claro de la luz propia.</summary>
    public const string ColorPropia = "#ffe2b8";

    /// <summary>Energía del halo propio: lo bastante blanda para no cegar.</summary>
    public const float EnergiaPropia = 0.55f;

    /// <summary>Foco en pantalla: posición y radio en casillas escalados por el lado de la casilla
    /// y desplazados por el origen.</summary>
    public static (float x, float y, float radio) FocoEnPantalla(float x, float y, float radio, float casilla, float origenX, float origenY)
        => (origenX + (x * casilla), origenY + (y * casilla), radio * casilla);

    /// <summary>Escala de la textura: diámetro en px entre el tamaño de la textura.</summary>
    public static float EscalaTextura(float radioPx) => 2f * radioPx / TexturaPx;

    /// <summary>Energía del halo, atenuada por <see cref="FactorDia"/> cuando no hay tinte ambiente.</summary>
    public static float Energia(float energia, ulong ahoraMs, ulong faseMs, string tinteAmbiente)
        => Energia(energia, ahoraMs, faseMs) * (string.IsNullOrEmpty(tinteAmbiente) ? FactorDia : 1f);

    /// <summary>Energía del halo con su parpadeo: 0 ⇒ apagado.</summary>
    public static float Energia(float energia, ulong ahoraMs, ulong faseMs)
        => energia <= 0f ? 0f : energia * (1f + (0.08f * MathF.Sin((float)(ahoraMs + faseMs) / 260f)));

    /// <summary>¿Toca el foco el área del lienzo virtual?</summary>
    public static bool Visible(float cx, float cy, float radioPx, float anchoLienzo, float altoLienzo)
        => cx + radioPx > 0f && cy + radioPx > 0f && cx - radioPx < anchoLienzo && cy - radioPx < altoLienzo;

    /// <summary>Normaliza el tinte "#rrggbb" a las tres componentes [0,1]; un tinte sin ese formato da blanco.</summary>
    public static (float r, float g, float b) TinteAmbiente(string? tinte)
    {
        // Only the length and the leading '#' are checked here. Null, empty or any other shape
        // falls back to white, which leaves the light untinted.
        if (string.IsNullOrEmpty(tinte) || tinte.Length != 7 || tinte[0] != '#')
        {
            return (1f, 1f, 1f);
        }

        // Convert.ToInt32 with base 16 throws FormatException if any pair is not hex. For example,
        // "#ff8000" gives roughly (1, 0.502, 0).
        return (
            Convert.ToInt32(tinte.Substring(1, 2), 16) / 255f,
            Convert.ToInt32(tinte.Substring(3, 2), 16) / 255f,
            Convert.ToInt32(tinte.Substring(5, 2), 16) / 255f);
    }

    /// <summary>La antorcha del mundo, centrada en su casilla.</summary>
    public static LuzVisual AntorchaComoLuz(int x, int y)
        => new(x + 0.5f, y + 0.5f, RadioAntorcha, ColorAntorcha, EnergiaAntorcha);

    /// <summary>La luz propia: sin tinte ambiente no hay luz propia.</summary>
    public static LuzVisual? LuzPropia(float x, float y, string? tinteAmbiente)
        => string.IsNullOrEmpty(tinteAmbiente)
            ? null
            : new LuzVisual(x + 0.5f, y + PoliticaLuzCliente.FactorDia, PoliticaLuzCliente.RadioPropia,
                PoliticaLuzCliente.ColorPropia, PoliticaLuzCliente.EnergiaPropia);
}
