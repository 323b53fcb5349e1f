using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La lectura del comando de mensaje privado (<c>/w nombre texto</c>), pura y sin dependencias
/// de plataforma.
/// </summary>
public static class ComandoPrivado
{
    // Con su espacio final: el nombre es lo que sigue.
    private static readonly string[] Prefijos = { "/w ", "/p ", "/susurrar ", "/privado " };

    /// <summary>
    /// <c>(nombre, cuerpo)</c> si es el comando; <c>null</c> si es un mensaje normal. El nombre es
    /// la primera palabra tras el prefijo y el cuerpo, el resto recortado.
    /// </summary>
    public static (string Nombre, string Cuerpo)? Leer(string texto)
    {
        var limpio = texto.TrimStart();
        // Prefixes carry a trailing space, so "/w" alone or "/wAna" is a normal message, while "/W
        // Ana hola" matches.
        var prefijo = Prefijos.FirstOrDefault(p => limpio.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        if (prefijo is null)
        {
            return null;
        }

        var resto = limpio[prefijo.Length..].Trim();
        var espacio = resto.IndexOf(' ');
        // "/w Ana  hola " gives ("Ana", "hola") and "/w Ana" gives ("Ana", ""). Only a space
        // splits the name.
        return espacio < 0 ? (resto, "") : (resto[..espacio], resto[(espacio + 1)..].Trim());
    }

    /// <summary>
    /// La cuenta a la que va el destinatario: primero entre los amigos y, si no, el último mensaje
    /// oído de alguien con ese nombre. La cuenta propia queda fuera. <c>null</c> si no se resuelve.
    /// </summary>
    public static (long Cuenta, string Nombre)? Resolver(string nombre,
        IEnumerable<MelviVia.Reglas.Social.VistaAmigo> amigos,
        IEnumerable<MensajeChatVista> oidos,
        long miId)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return null;
        }

        var amigo = amigos.FirstOrDefault(a => Mismo(a.Nombre) && a.CuentaId != miId);
        if (amigo is not null)
        {
            // The stored name is returned with its own casing, not the typed one.
            return (amigo.CuentaId, amigo.Nombre);
        }

        // The last match in oidos wins, and senders with Quien zero or below are never picked.
        var oido = oidos.LastOrDefault(o => Mismo(o.Nombre) && o.Quien > 0 && o.Quien != miId);
        return oido is null ? null : (oido.Quien, oido.Nombre);

        bool Mismo(string otro) => string.Equals(otro, nombre, StringComparison.OrdinalIgnoreCase);
    }
}
