using System;
using System.Collections.Generic;
using Godot;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// El catálogo de textos del cliente: <c>res://localizacion/cadenas.csv</c>, en el formato CSV de traducciones
/// de Godot (columna «keys» y una columna por idioma), instalado en <c>TranslationServer</c>.
/// </summary>
internal static class LocalizacionCliente
{
    internal const string Ruta = "res://localizacion/cadenas.csv";

    /// <summary>Lee el catálogo y añade una traducción por idioma; sin catálogo, o sin idiomas, lanza.</summary>
    internal static void Instalar()
    {
        // A missing catalogue throws and carries Godot's open error.
        using var fichero = Godot.FileAccess.Open(Ruta, Godot.FileAccess.ModeFlags.Read)
            ?? throw new InvalidOperationException($"No se pudo abrir {Ruta}: {Godot.FileAccess.GetOpenError()}");
        string[] cabecera = fichero.GetCsvLine();
        // The first column must be "keys", and there must be at least one more column.
        if (cabecera.Length < 2 || cabecera[0].Trim() != "keys")
            throw new InvalidOperationException($"{Ruta} no empieza por la columna «keys» y sus idiomas.");

        // Translations are keyed by column index so each row's cell reaches its locale. Empty and
        // "_" columns get no entry, so their cells are skipped.
        var traducciones = new Dictionary<int, Translation>();
        for (var columna = 1; columna < cabecera.Length; columna++)
        {
            var locale = cabecera[columna].Trim();
            // Como en Godot, las columnas que empiezan por «_» son notas.
            if (locale.Length > 0 && !locale.StartsWith('_'))
                traducciones[columna] = new Translation { Locale = locale };
        }
        if (traducciones.Count == 0)
            throw new InvalidOperationException($"{Ruta} no trae ningún idioma.");

        while (!fichero.EofReached())
        {
            string[] fila = fichero.GetCsvLine();
            // Rows with an empty key are skipped. A short row leaves the missing locales without
            // that message. CUnescape turns escapes such as \n into real characters.
            if (fila.Length == 0 || fila[0].Length == 0)
                continue;
            foreach (var (columna, traduccion) in traducciones)
            {
                if (columna < fila.Length)
                    traduccion.AddMessage(fila[0], fila[columna].CUnescape());
            }
        }
        // Nothing is added until the whole file has been read, so a failure earlier leaves
        // TranslationServer unchanged.
        foreach (var traduccion in traducciones.Values)
            TranslationServer.AddTranslation(traduccion);
    }
}
