/*
 * Maps a close reason to a WebSocket close code and to a canonical terminal key, both through
 * switches over the same reason strings. Reasons neither switch recognises fall back to code 1000
 * and the generic expulsion key.
 */
using System.Collections.Generic;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Códigos WebSocket y claves semánticas de cierres terminales.
/// </summary>
public static class CierreSesionProtocolo
{
    public const int Terminal = 4001;
    public const int DemasiadasOrdenes = 4008;
    public const int ServidorReiniciando = 4009;
    public const int ConexionLenta = 4010;

    /// <summary>
    /// Holds 1000 plus the four custom codes, which are exactly the values CodigoPara can return.
    /// </summary>
    public static IReadOnlySet<int> Codigos { get; } =
        new HashSet<int>
        {
            1000,
            Terminal,
            DemasiadasOrdenes,
            ServidorReiniciando,
            ConexionLenta,
        };

    /// <summary>
    /// A null or unlisted reason reaches the discard arm, so "red.error.foo" yields 1000, while
    /// "sesion desplazada" yields 4001.
    /// </summary>
    public static int CodigoPara(string motivo)
        => motivo switch
        {
            "sesion desplazada" or "sesion.expulsado.otra_sesion" or "sesion.expulsado.generico" or "red.error.expulsado" => Terminal,
            "red.error.demasiadas_ordenes" => DemasiadasOrdenes,
            "red.aviso.servidor_reiniciando" => ServidorReiniciando,
            "red.error.conexion_lenta" => ConexionLenta,
            _ => 1000,
        };

    /// <summary>
    /// Normalises the older "sesion desplazada" wording to "sesion.expulsado.otra_sesion"; every
    /// other listed key maps to itself.
    /// </summary>
    public static string ClaveTerminal(string motivo)
        => motivo switch
        {
            "sesion desplazada" or "sesion.expulsado.otra_sesion" => "sesion.expulsado.otra_sesion",
            "red.error.expulsado" => "red.error.expulsado",
            "red.error.demasiadas_ordenes" => "red.error.demasiadas_ordenes",
            "red.aviso.servidor_reiniciando" => "red.aviso.servidor_reiniciando",
            "red.error.conexion_lenta" => "red.error.conexion_lenta",
            _ => "sesion.expulsado.generico",
        };
}
