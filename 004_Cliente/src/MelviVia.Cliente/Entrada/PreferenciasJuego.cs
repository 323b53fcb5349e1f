using System;
using Godot;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// Aplica y persiste las preferencias de entrada sobre el estado global del juego: idioma del cliente, volumen general de audio, escala de interfaz y pantalla completa. El guardado va siempre después de aplicar, para que lo que queda escrito sea lo que de verdad suena o se ve.
/// </summary>
internal static class PreferenciasJuego
{
    /// <summary>Lleva la configuracion a la ventana: el idioma por `TranslationServer` y la cultura del juego, el volumen por `VolumenJuego`, la escala por el factor de escalado del contenido de la ventana y la pantalla completa por el modo de la ventana. Si se pide, la guarda despues.</summary>
    internal static void Aplicar(Window ventana, PreferenciasEntrada preferencias, bool persistir)
    {
        // The same locale goes to both the translation server and CulturaJuego, so they are always
        // set from one value.
        TranslationServer.SetLocale(preferencias.Locale);
        CulturaJuego.Fijar(preferencias.Locale);
        VolumenJuego.Aplicar(preferencias.VolumenGeneral);
        ventana.ContentScaleFactor = preferencias.EscalaInterfaz;
        ventana.Mode = preferencias.PantallaCompleta ? Window.ModeEnum.Fullscreen : Window.ModeEnum.Windowed;
        // Saving comes only after every setting is live. With persistir false, the change shows
        // but the stored preferences stay as they were.
        if (persistir)
        {
            AlmacenPreferenciasEntrada.Guardar(preferencias);
        }
    }

    /// <summary>Cambia un campo de las preferencias a partir de las que hay guardadas y las aplica y guarda.</summary>
    internal static void Cambiar(Window ventana, Func<PreferenciasEntrada, PreferenciasEntrada> cambio) =>
        Aplicar(ventana, cambio(AlmacenPreferenciasEntrada.CargarSeguras()), true);
}
