using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using MelviVia.Reglas.Objetos;

namespace MelviVia.Cliente.Interfaz;

/// <summary>La ficha de un objeto: lo que da puesto.</summary>
internal sealed record FichaObjeto(string Id, AtributosEquipo Atributos);

/// <summary>
/// Las fichas de los objetos, una por recurso embebido <c>Objetos.{id}.json</c> con su <c>id</c> y sus
/// <c>atributos</c> (<c>dano</c>, <c>armadura</c>, <c>vida</c>, <c>recurso</c>). Un objeto sin recurso
/// no tiene ficha.
/// </summary>
internal static class FichasObjeto
{
    /// <summary>
    /// Read once, on the first lookup. If a resource is malformed, the exception is cached by Lazy
    /// and every later lookup throws the same way.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, FichaObjeto>> Empaquetadas =
        new(() => Leer(typeof(FichasObjeto).Assembly));

    /// <summary>La ficha del objeto, o nada si no se empaquetó.</summary>
    internal static FichaObjeto? De(string objetoId) =>
        Empaquetadas.Value.TryGetValue(objetoId, out FichaObjeto? ficha) ? ficha : null;

    /// <summary>Las cifras que da el objeto en una línea, como en la ficha de la bolsa: sólo las que suman.</summary>
    internal static string Linea(FichaObjeto ficha, Func<string, string> tr)
    {
        AtributosEquipo a = ficha.Atributos;
        var trozos = new List<string>();
        // Only positive figures are listed. For example, Dano 5 with Vida 0 gives just the damage
        // text. A sheet with all figures at zero gives an empty string.
        if (a.Dano > 0) trozos.Add(string.Format(tr("equipo.estadistica.dano"), a.Dano));
        if (a.Armadura > 0) trozos.Add(string.Format(tr("equipo.estadistica.armadura"), a.Armadura));
        if (a.Vida > 0) trozos.Add(string.Format(tr("equipo.estadistica.vida"), a.Vida));
        if (a.Recurso > 0) trozos.Add(string.Format(tr("equipo.estadistica.recurso"), a.Recurso));
        return string.Join(" ", trozos);
    }

    private static IReadOnlyDictionary<string, FichaObjeto> Leer(Assembly asm)
    {
        var fichas = new Dictionary<string, FichaObjeto>(StringComparer.Ordinal);
        // Ordinal order makes the result repeatable. When two resources share an id, the later
        // name overwrites the earlier one.
        foreach (string nombre in asm.GetManifestResourceNames().Order(StringComparer.Ordinal))
        {
            // Only resource names starting with "Objetos." are sheets. Any other embedded resource
            // is skipped.
            if (!nombre.StartsWith("Objetos.", StringComparison.Ordinal)) continue;
            using var flujo = asm.GetManifestResourceStream(nombre)!;
            using var doc = JsonDocument.Parse(flujo);
            JsonElement raiz = doc.RootElement;
            // A missing "atributos" or "id" property throws here and fails the whole load, not
            // just that one object.
            JsonElement atributos = raiz.GetProperty("atributos");
            string id = raiz.GetProperty("id").GetString()!;
            fichas[id] = new FichaObjeto(id, new AtributosEquipo(
                Cifra(atributos, "dano"), Cifra(atributos, "armadura"),
                Cifra(atributos, "vida"), Cifra(atributos, "recurso")));
        }
        return fichas;
    }

    /// <summary>
    /// A missing figure counts as 0. A figure present but not an Int32 throws.
    /// </summary>
    private static int Cifra(JsonElement objeto, string campo) =>
        objeto.TryGetProperty(campo, out JsonElement valor) ? valor.GetInt32() : 0;
}
