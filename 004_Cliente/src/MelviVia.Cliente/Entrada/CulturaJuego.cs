using System.Globalization;

namespace MelviVia.Cliente.Entrada;

/// <summary>La cultura .NET del juego (cifras, fechas), a juego con el idioma de <c>TranslationServer</c>.</summary>
internal static class CulturaJuego
{
    /// <summary>Fija la cultura del idioma dado (código de Godot, p. ej. «es» o «pt_BR») para todo el proceso.</summary>
    internal static void Fijar(string locale)
    {
        // Godot writes "pt_BR" where .NET expects "pt-BR". An unknown name throws
        // CultureNotFoundException.
        var cultura = CultureInfo.GetCultureInfo(locale.Replace('_', '-'));
        // The defaults cover threads that start later. The next two lines change the calling
        // thread, which already exists.
        CultureInfo.DefaultThreadCurrentCulture = cultura;
        CultureInfo.DefaultThreadCurrentUICulture = cultura;
        CultureInfo.CurrentCulture = cultura;
        CultureInfo.CurrentUICulture = cultura;
    }
}
