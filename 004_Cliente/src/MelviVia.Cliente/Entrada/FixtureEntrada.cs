/*
 * Loads a fixed-size entry-screen snapshot from a JSON file in the Godot resources and turns it
 * into an immutable record. Cargar accepts only the five known ids. It then requires version 1, a
 * matching id, the view tied to that id, and width and height within fixed bounds. Every rejection
 * is an exception, so callers get either a fully checked record or nothing.
 */
using Godot;
using System;
using System.IO;
using System.Text.Json;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// Snapshot declarativo de entrada cargado desde un fixture JSON.
/// </summary>
internal sealed record FixtureEntrada(
    string Id,
    string Vista,
    int Ancho,
    int Alto)
{
    internal const string AccesoEscritorio = "entrada_acceso_escritorio";
    internal const string RegistroMovilEstrecho = "entrada_registro_movil_estrecho";
    internal const string PersonajesMovil = "entrada_personajes_movil";
    internal const string CrearMovilEstrecho = "entrada_crear_movil_estrecho";
    internal const string OpcionesMovilEstrecho = "entrada_opciones_movil_estrecho";

    /// <summary>
    /// True only for the exact, case-sensitive view name of the characters fixture.
    /// </summary>
    internal bool MuestraPersonajes => Vista == "personajes";

    internal static bool EsId(string id)
    {
        return id == AccesoEscritorio
            || id == RegistroMovilEstrecho
            || id == PersonajesMovil
            || id == CrearMovilEstrecho
            || id == OpcionesMovilEstrecho;
    }

    internal static FixtureEntrada Cargar(string id)
    {
        if (!EsId(id))
        {
            throw new InvalidDataException(
                $"fixture de entrada desconocido: {id}.");
        }

        string ruta = $"res://Fixtures/{id}.json";
        if (!Godot.FileAccess.FileExists(ruta))
        {
            throw new FileNotFoundException(
                $"No existe el fixture de entrada '{id}'.", ruta);
        }

        try
        {
            using JsonDocument documento = JsonDocument.Parse(
                Godot.FileAccess.GetFileAsString(ruta));
            JsonElement raiz = documento.RootElement;
            // A missing property makes GetProperty throw KeyNotFoundException, which the catch
            // below does not convert.
            if (raiz.GetProperty("version").GetInt32() != 1)
            {
                throw new InvalidDataException(
                    "version de fixture de entrada no admitida.");
            }

            string idArchivo = raiz.GetProperty("id").GetString();
            string vista = raiz.GetProperty("vista").GetString();
            int ancho = raiz.GetProperty("ancho").GetInt32();
            int alto = raiz.GetProperty("alto").GetInt32();

            // Bounds are inclusive: 1080x1920 passes, while a width of 360 or a height of 5000 is
            // rejected.
            if (!string.Equals(idArchivo, id, StringComparison.Ordinal)
                || vista is not ("acceso" or "registro" or "personajes"
                    or "crear" or "opciones")
                || ancho is < 480 or > 4096
                || alto is < 640 or > 4096)
            {
                throw new InvalidDataException(
                    "fixture de entrada fuera de contrato.");
            }

            // Each id admits exactly one view, so "crear" inside the options fixture is still
            // rejected.
            string vistaEsperada = id switch
            {
                AccesoEscritorio => "acceso",
                RegistroMovilEstrecho => "registro",
                PersonajesMovil => "personajes",
                CrearMovilEstrecho => "crear",
                OpcionesMovilEstrecho => "opciones",
                _ => throw new InvalidDataException(
                    "id de fixture de entrada desconocido.")
            };
            if (vista != vistaEsperada)
            {
                throw new InvalidDataException(
                    "el id y la vista del fixture no coinciden.");
            }

            return new FixtureEntrada(id, vista, ancho, alto);
        }
        catch (JsonException ex)
        {
            // Only malformed JSON text is rewrapped, keeping the parser error as the inner
            // exception.
            throw new InvalidDataException(
                "fixture de entrada sin JSON valido.", ex);
        }
    }
}
