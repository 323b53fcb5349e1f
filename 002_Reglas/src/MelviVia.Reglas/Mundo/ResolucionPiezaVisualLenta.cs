/*
 * Defines two exceptions, both derived from KeyNotFoundException, so any handler that catches
 * KeyNotFoundException also catches a request for a retired piece or an unknown reference.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

/// <summary>Se lanza cuando se pide una pieza retirada.</summary>
public sealed class PiezaVisualRetiradaException : KeyNotFoundException
{
    /// <summary>
    /// The replacement is added to the message only when Reemplazo is set, and the identity is kept
    /// so handlers can read the uid or replacement directly.
    /// </summary>
    public PiezaVisualRetiradaException(IdentidadPiezaVisual identidad)
        : base($"La pieza {identidad.Uid} esta retirada" +
               (identidad.Reemplazo is null ? "" : $"; reemplazo: {identidad.Reemplazo}")) =>
        Identidad = identidad;

    public IdentidadPiezaVisual Identidad { get; }
}

public sealed class ReferenciaPiezaVisualDesconocidaException : KeyNotFoundException
{
    public ReferenciaPiezaVisualDesconocidaException(string token)
        : base($"Referencia de pieza desconocida: '{token}'")
    {
    }
}
