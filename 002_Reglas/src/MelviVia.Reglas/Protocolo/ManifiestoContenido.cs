using System;
using System.Security.Cryptography;
using System.Text;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Entrada del manifiesto de contenido distribuido a los clientes:
/// ruta, grupo, tamaño y huella individual de un archivo. El cliente compara su
/// catálogo local con esta lista para saber qué archivos le faltan/sobran/no
/// coinciden antes de conectarse.
/// <para><see cref="Grupo"/> permite baja granularidad (p.ej. descargar solo
/// <c>contenido</c> cuando solo cambiaron composiciones): el cliente solo
/// sustituye los archivos de los grupos que difieren, no todo el árbol.</para>
/// </summary>
public sealed record ArchivoRelease(string Ruta, string Grupo, long Bytes, string Sha256);

public sealed record VeredictoValidador(
    string Modo,
    string Resultado,
    int Problemas,
    string HuellaValidadorSha256,
    string HuellaContenidoSha256)
{
    public const string ModoEstricto = "estricto";
    public const string ResultadoLimpio = "limpio";
    public const string ResultadoConProblemas = "con-problemas";

    /// <summary>
    /// All three conditions must hold. A "limpio" result with Problemas above zero is not clean,
    /// and neither is any non-strict mode. Comparisons are case-sensitive.
    /// </summary>
    public bool EsLimpio
        => Modo == ModoEstricto && Resultado == ResultadoLimpio && Problemas == 0;
}

/// <summary>
/// HuellaValidada hashes both values joined by "\n". The result is uppercase hex. With no map hash,
/// HuellaSha256 is returned exactly as stored.
/// </summary>
public sealed record ManifiestoContenido(
    string Protocolo,
    string HuellaSha256,
    ArchivoRelease[] Archivos,
    string HuellaClienteSha256 = "",
    string HuellaMapasSha256 = "")
{
    /// <summary>
    /// Huella combinada de <see cref="HuellaSha256"/> + <see cref="HuellaMapasSha256"/>.
    /// Si <see cref="HuellaMapasSha256"/> está vacía, equivale a <see cref="HuellaSha256"/>.
    /// </summary>
    public string HuellaValidada
        => string.IsNullOrEmpty(HuellaMapasSha256)
            ? HuellaSha256
            : Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(HuellaSha256 + "\n" + HuellaMapasSha256)));
}
