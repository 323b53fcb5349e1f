using System.Security.Cryptography;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Las rutas y archivos que la empaquetadora grabó bajo
/// <c>Arte/mapa/tilemap</c>, ya traducidos a <c>res://</c>. El enlazador ni
/// siquiera recibe rutas: pide estos bytes por nombre y, ausentes, no hay
/// fallback en disco sino que el cliente queda sin mundo (ADR 0014 §10).
/// </summary>
/// <remarks>
/// Nada vive en ningún ambiente de ejecución: importar el contrato no abre la
/// red ni el canvas. La pantalla y el <c>main.tscn</c> son de los roles Godot.
/// El SHA-256 de aquí no firma nada, sólo cierra la cadena del paquete
/// (ADR 0014 §§6, 10).
/// </remarks>
public static class ContratoAtlasTileCliente
{
    public const string NombreManifiesto = "atlas_tiles.json";
    public const string NombreImagen = "atlas_tiles.png";
    public const string NombreCatalogo = "catalogo_tiles.json";

    public const string CarpetaEmpaquetada = "res://Arte/mapa/tilemap";
    public const string RutaManifiesto = CarpetaEmpaquetada + "/atlas_tiles.json";
    public const string RutaImagen = CarpetaEmpaquetada + "/atlas_tiles.png";
    public const string RutaCatalogo = CarpetaEmpaquetada + "/catalogo_tiles.json";

    /// <summary>
    /// Convert.ToHexString yields uppercase, so the lowercase form is what the manifest values must
    /// match under the ordinal comparisons below: 64 lowercase hex characters.
    /// </summary>
    public static string Sha256De(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Lee los tres recursos desde una fuente ya abstracta y los deja como un
    /// contrato validado o levanta la falla nombrada. No hay parámetro para
    /// caer a Primitivas ni para adivinar otra ruta: o están los tres bien, o
    /// el cliente no arma su base de piezas (ADR 0014 §10).
    /// </summary>
    public static RecursosAtlasTileValidados Preparar(IFuenteRecursosAtlas fuente)
    {
        ArgumentNullException.ThrowIfNull(fuente);

        // All three resources are read before anything is validated. The manifest goes first
        // because the catalog check needs its CatalogoSha256.
        string texto = fuente.LeerTexto(RutaManifiesto);
        byte[] bytes = fuente.LeerBytes(RutaImagen);
        string catalogo = fuente.LeerTexto(RutaCatalogo);

        // The constant is passed as the loaded name, so the manifest must declare exactly
        // "atlas_tiles.png", compared ordinally and case-sensitively.
        ManifiestoAtlasTile manifiesto = Validar(texto, bytes, NombreImagen);
        CatalogoPiezasVisuales piezas = ValidarCatalogo(catalogo, manifiesto);
        return new RecursosAtlasTileValidados(manifiesto, bytes, piezas);
    }

    /// <summary>
    /// El manifiesto se revalida contra su contrato y la imagen se comprueba por
    /// su huella. Cualquier discrepancia —ausencia, lectura rota o archivo
    /// distinto del firmado— levanta <see cref="FalloAtlasTileCliente"/>: el
    /// cliente no prepara su base de piezas y no hay fallback en disco
    /// (ADR 0014 §10).
    /// </summary>
    public static ManifiestoAtlasTile Validar(
        string? json, byte[]? bytesImagen, string nombreImagenCargada)
    {
        // Only a blank image name is a caller error. A missing manifest or image is reported as
        // FalloAtlasTileCliente with its motive, not as an argument exception.
        ArgumentException.ThrowIfNullOrWhiteSpace(nombreImagenCargada);

        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FalloAtlasTileCliente(
                NombreManifiesto, MotivoFallbackAtlas.ManifiestoAusente,
                "El manifiesto del atlas no viajó con el paquete: " +
                $"{RutaManifiesto}.");
        }

        ManifiestoAtlasTile manifiesto;
        // Only InvalidDataException and FormatException become ManifiestoInvalido. Any other
        // exception from DesdeJson propagates unwrapped.
        try { manifiesto = ManifiestoAtlasTile.DesdeJson(json); }
        catch (Exception error) when (error is System.IO.InvalidDataException
                                             or FormatException)
        {
            throw new FalloAtlasTileCliente(
                NombreManifiesto, MotivoFallbackAtlas.ManifiestoInvalido,
                "El manifiesto del atlas no cumple su contrato: " +
                error.Message, error);
        }

        // Antes de mirar la huella: si el manifiesto remite a otra imagen, los
        // bytes que sí cargaron ni se leen. Marcar el error como SHA falso
        // empezaría a culpar al número de bytes por el nombre mal puesto.
        if (!StringComparer.Ordinal.Equals(manifiesto.Imagen, nombreImagenCargada))
        {
            throw new FalloAtlasTileCliente(
                nombreImagenCargada,
                MotivoFallbackAtlas.ImagenNoDeclarada,
                $"El manifiesto declara la imagen «{manifiesto.Imagen}» y se cargó " +
                $"«{nombreImagenCargada}».");
        }

        // An empty array counts as absent. Hashing it would just give a digest that fails as
        // HuellaDistinta and hides the real cause.
        if (bytesImagen is null || bytesImagen.Length == 0)
        {
            throw new FalloAtlasTileCliente(
                nombreImagenCargada, MotivoFallbackAtlas.ImagenAusente,
                $"Los bytes originales de «{nombreImagenCargada}» no viajaron " +
                "con el paquete; el atlas se sirve importado y su firma no se " +
                "puede comprobar.");
        }

        string huella = Sha256De(bytesImagen);
        // The comparison is ordinal, so a manifest digest written in uppercase fails here even
        // when the bytes are right.
        if (!StringComparer.Ordinal.Equals(huella, manifiesto.ImagenSha256))
        {
            throw new FalloAtlasTileCliente(
                nombreImagenCargada, MotivoFallbackAtlas.HuellaDistinta,
                $"La huella de «{nombreImagenCargada}» es {huella} y el manifiesto " +
                $"declara {manifiesto.ImagenSha256}.");
        }

        return manifiesto;
    }

    /// <summary>
    /// El catálogo empaquetado se reconstruye con la validación por
    /// construcción y su huella se compara con la firma del atlas.
    /// Nada de esto se acepta si el archivo no estaba o no coincide: el
    /// cliente no destaja un mundo contra la copia suelta del Reglas
    /// (ADR 0014 §10).
    /// </summary>
    public static CatalogoPiezasVisuales ValidarCatalogo(
        string? json, ManifiestoAtlasTile manifiesto)
    {
        // A null manifest is a caller error. A missing catalog text is a named failure, like the
        // manifest above.
        ArgumentNullException.ThrowIfNull(manifiesto);

        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FalloAtlasTileCliente(
                NombreCatalogo, MotivoFallbackAtlas.CatalogoAusente,
                "El catálogo de piezas no viajó con el paquete: " +
                $"{RutaCatalogo}.");
        }

        CatalogoPiezasVisuales catalogo;
        // Unlike the manifest, ArgumentException is also wrapped here, because DesdePaquete is
        // described as validation by construction.
        try { catalogo = CatalogoPiezasVisuales.DesdePaquete(json); }
        catch (Exception error) when (error is System.IO.InvalidDataException
                                             or ArgumentException
                                             or FormatException)
        {
            throw new FalloAtlasTileCliente(
                NombreCatalogo, MotivoFallbackAtlas.CatalogoInvalido,
                "El catálogo empaquetado no se pudo reconstruir: " +
                error.Message, error);
        }

        // Saltear la firma permitiría mezclar atlas y catálogos de
        // corridas distintas, con sus rectángulos y sus hashes, y dibujar
        // piezas que no son las firmadas.
        if (!StringComparer.Ordinal.Equals(
            catalogo.HuellaSha256, manifiesto.CatalogoSha256))
        {
            throw new FalloAtlasTileCliente(
                NombreCatalogo, MotivoFallbackAtlas.CatalogoNoConcuerda,
                $"El catálogo empaquetado vale {catalogo.HuellaSha256} y el atlas " +
                $"firmó {manifiesto.CatalogoSha256}.");
        }

        return catalogo;
    }
}
