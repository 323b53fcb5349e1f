/*
 * Loads and saves the input preferences as a Godot ConfigFile at a fixed user path, under a single
 * section. CargarSeguras wraps Cargar so that any load or conversion exception logs a warning and
 * yields the defaults. Cargar itself returns the defaults only when the file does not exist, and
 * throws for any other load error. Guardar fills a fresh ConfigFile with every field before
 * saving, so the written file holds only this section.
 */
using Godot;
using System;

namespace MelviVia.Cliente.Entrada;

internal static class AlmacenPreferenciasEntrada
{
    private const string Ruta = "user://entrada.cfg";
    private const string Seccion = "entrada";

    internal static PreferenciasEntrada CargarSeguras()
    {
        try
        {
            return Cargar();
        }
        catch (Exception ex)
        {
            GD.PushWarning($"Preferencias de entrada descartadas: {ex.Message}");
            return PreferenciasEntrada.Predeterminadas;
        }
    }

    internal static PreferenciasEntrada Cargar()
    {
        ConfigFile configuracion = new();
        Error error = configuracion.Load(Ruta);
        if (error == Error.FileNotFound)
        {
            return PreferenciasEntrada.Predeterminadas;
        }

        if (error != Error.Ok)
        {
            throw new InvalidOperationException($"no se pudieron leer las preferencias de entrada ({error}).");
        }

        // Keys missing from the file fall back to the defaults given here; for example, a file
        // without "volumen" produces 0.8. Any exception raised while building the preferences
        // reaches CargarSeguras.
        return PreferenciasEntrada.Crear(
            configuracion.GetValue(Seccion, "correo", string.Empty).AsString(),
            configuracion.GetValue(Seccion, "locale", "es").AsString(),
            (float)configuracion.GetValue(Seccion, "volumen", 0.8).AsDouble(),
            (float)configuracion.GetValue(Seccion, "escala", 1.0).AsDouble(),
            configuracion.GetValue(Seccion, "pantalla_completa", false).AsBool());
    }

    internal static void Guardar(PreferenciasEntrada preferencias)
    {
        ArgumentNullException.ThrowIfNull(preferencias);
        ConfigFile configuracion = new();
        // A null remembered email is stored as an empty string, which is also the default that
        // Cargar reads back.
        configuracion.SetValue(Seccion, "correo", preferencias.CorreoRecordado ?? string.Empty);
        configuracion.SetValue(Seccion, "locale", preferencias.Locale);
        configuracion.SetValue(Seccion, "volumen", preferencias.VolumenGeneral);
        configuracion.SetValue(Seccion, "escala", preferencias.EscalaInterfaz);
        configuracion.SetValue(Seccion, "pantalla_completa", preferencias.PantallaCompleta);
        Error error = configuracion.Save(Ruta);
        if (error != Error.Ok)
        {
            throw new InvalidOperationException($"no se pudieron guardar las preferencias de entrada ({error}).");
        }
    }
}
