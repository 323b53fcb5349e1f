using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelviVia.Reglas.Protocolo;

public sealed record ManifiestoRelease(
    ManifiestoContenido Contenido,
    ArchivoRelease[] Binarios,
    string DirectorioServidor,
    string DirectorioCliente,
    VeredictoValidador? Veredicto = null)
{
    /// <summary>
    /// A fixed "\n" keeps serialised manifests identical across operating systems.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, NewLine = "\n" };
    private static readonly string[] DatosDeMapas = ["data/zonas/", "data/viviendas/"];
    public static readonly IReadOnlySet<string> GruposCliente = new HashSet<string>(StringComparer.Ordinal)
    {
        "atlas", "textos", "data-cliente"
    };
    private static readonly string[] DatosDelCliente =
    [
        "data/misiones/", "data/servicios/", "data/npcs/", "data/musica/", "data/interacciones/", "data/identidad/objetivos_recoleccion.jsonl"
    ];
    public const string GrupoMapas = "mapas";
    /// <summary>
    /// These are the property names read from the embedded "contenido-identidad.json".
    /// </summary>
    public const string CampoServidor = "HuellaSha256";
    public const string CampoCliente = "HuellaClienteSha256";

    public static ManifiestoContenido CapturarContenido(string raiz)
    {
        var archivos = new List<ArchivoRelease>();
        foreach (var (carpeta, grupo) in new[] { ("data", "data"), ("server/migraciones", "schema"), ("client/Arte", "atlas") })
        {
            foreach (var f in Enumerar(raiz, carpeta))
            {
                // Los sidecars e intermedios (.import, .md, .cs, .uid, .tmp, .lock) no se empaquetan
                var extensionIrrelevante = Path.GetExtension(f) is ".import" or ".md" or ".cs" or ".uid" or ".tmp" or ".lock";
                if (extensionIrrelevante) continue;
                var ruta = Path.GetRelativePath(raiz, f).Replace('\\', '/');
                // Data files go to "mapas" or "data-cliente" by ordinal path prefix, otherwise
                // "data"; the other folders keep their own group.
                archivos.Add(Capturar(raiz, ruta, grupo == "data" ? (DatosDeMapas.Any(d => ruta.StartsWith(d, StringComparison.Ordinal)) ? GrupoMapas : DatosDelCliente.Any(d => ruta.StartsWith(d, StringComparison.Ordinal)) ? "data-cliente" : grupo) : grupo));
            }
        }
        // The strings file is optional, but version.json is always required and Capturar throws if
        // it is missing.
        if (File.Exists(Path.Combine(raiz, "client", "localizacion", "cadenas.csv")))
            archivos.Add(Capturar(raiz, "client/localizacion/cadenas.csv", "textos"));
        archivos.Add(Capturar(raiz, "shared/protocolo/version.json", "protocolo"));
        // Ordinal ordering makes the fingerprints independent of file-system enumeration order.
        var ordenados = archivos.OrderBy(a => a.Ruta, StringComparer.Ordinal).ToArray();
        var protocolo = Protocolo.Actual.ToString();
        return new ManifiestoContenido(protocolo, Huella(protocolo, ordenados), ordenados, HuellaCliente(ordenados), HuellaMapas(ordenados));
    }

    /// <summary>
    /// Maps are excluded, so publishing maps never changes the build identity; each line is
    /// "group\tpath\tbytes\tsha256" after the protocol line.
    /// </summary>
    private static string Huella(string protocolo, ArchivoRelease[] archivos) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        protocolo + "\n" + string.Join("\n", archivos.Where(a => a.Grupo != GrupoMapas).Select(a => $"{a.Grupo}\t{a.Ruta}\t{a.Bytes}\t{a.Sha256}")))));

    // Huella aparte de los mapas: quedan fuera de la huella del build, así que se inventarían por separado.
    // Sin mapas la huella es vacía.
    public static string HuellaMapas(IEnumerable<ArchivoRelease> archivos)
    {
        var mapas = archivos.Where(a => a.Grupo == GrupoMapas).OrderBy(a => a.Ruta, StringComparer.Ordinal).ToArray();
        return mapas.Length == 0
            ? ""
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("mapas\n" + string.Join("\n", mapas.Select(a => $"{a.Grupo}\t{a.Ruta}\t{a.Bytes}\t{a.Sha256}")))));
    }

    // Huella de lo que recibe el cliente: los grupos de GruposCliente (atlas, textos y data del cliente).
    public static string HuellaCliente(IEnumerable<ArchivoRelease> archivos) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        "cliente\n" + string.Join("\n", archivos.Where(a => GruposCliente.Contains(a.Grupo)).OrderBy(a => a.Ruta, StringComparer.Ordinal)
            .Select(a => $"{a.Grupo}\t{a.Ruta}\t{a.Bytes}\t{a.Sha256}")))));

    public static ArchivoRelease Capturar(string raiz, string ruta, string grupo)
    {
        using var flujo = File.OpenRead(Resolver(raiz, ruta));
        // Hashes are uppercase hex, and every comparison of them is ordinal.
        return new ArchivoRelease(ruta, grupo, flujo.Length, Convert.ToHexString(SHA256.HashData(flujo)));
    }

    public static void ComprobarContenido(string raiz, ManifiestoContenido esperado, string identidad, bool mapasEstrictos = true)
    {
        IEnumerable<ArchivoRelease> SinMapas(IEnumerable<ArchivoRelease> b) => b.Where(x => x.Grupo != GrupoMapas);
        if (esperado.HuellaSha256 != identidad) throw new InvalidDataException("Identidad incompatible.");
        var real = CapturarContenido(raiz);
        // Files are compared as ordered record sequences, so path, group, size and hash must all
        // match at each position.
        if (esperado.Protocolo != real.Protocolo || esperado.HuellaSha256 != real.HuellaSha256 || esperado.HuellaClienteSha256 != real.HuellaClienteSha256 || !SinMapas(esperado.Archivos).SequenceEqual(SinMapas(real.Archivos)))
            throw new InvalidDataException("El contenido real no corresponde a la identidad compilada (data/schema/atlas/protocolo).");
        // Con mapas estrictos también los mapas reales tienen que coincidir con el inventario.
        if (mapasEstrictos && (esperado.HuellaMapasSha256 != real.HuellaMapasSha256 || !esperado.Archivos.AsSpan().SequenceEqual(real.Archivos)))
            throw new InvalidDataException("Los mapas reales no corresponden al inventario: publicarlos con «manifiesto-release mapas-publicar» (release) o guardarlos con el editor (desarrollo).");
    }

    /// Recaptura el inventario de contenido tras editar mapas: el contenido guardado tiene que seguir perteneciendo a la
    /// identidad del inventario anterior (salvo los mapas); si no, se rechaza en vez de reescribirlo.
    public static ManifiestoContenido ActualizarMapas(string raiz, string rutaManifiesto)
    {
        // A manifest file containing JSON null deserialises to null and is rejected here.
        var anterior = JsonSerializer.Deserialize<ManifiestoContenido>(File.ReadAllText(rutaManifiesto))
            ?? throw new InvalidDataException("Inventario de contenido ilegible: " + rutaManifiesto);
        var capturado = CapturarContenido(raiz);
        // Todo salvo los mapas tiene que seguir correspondiendo a la identidad anterior.
        ComprobarContenido(raiz, anterior, anterior.HuellaSha256, mapasEstrictos: false);
        // With the "\n" options and the trailing newline, the file comes out byte-identical on
        // every platform.
        File.WriteAllText(rutaManifiesto, JsonSerializer.Serialize(capturado, Json) + "\n");
        return capturado;
    }

    // Captura el contenido y los binarios de una release. El contenido tiene que corresponder a `identidad` (por defecto
    // la embebida en este ensamblado) y la release tiene que llevar un veredicto válido del validador.
    public static ManifiestoRelease CapturarRelease(string raiz, string servidor, string cliente, VeredictoValidador veredicto, string? identidad = null)
    {
        var contenido = CapturarContenido(raiz);
        // The content was just captured, so the file lists match trivially; what this really
        // checks is that its fingerprint equals `identidad`.
        ComprobarContenido(raiz, contenido, identidad ?? IdentidadContenido.Actual);
        var manifiesto = new ManifiestoRelease(contenido, CapturarBinarios(raiz, servidor, cliente), servidor, cliente, veredicto);
        manifiesto.ComprobarVeredicto();
        return manifiesto;
    }

    /// Las releases no arrancan sobre contenido no validado: el manifiesto guarda el veredicto del validador estricto, y las dos
    /// puntas se niegan si falta, es de otro modo, no está limpio o no recae sobre exactamente ese contenido jurado.
    public void ComprobarVeredicto()
    {
        var veredicto = Veredicto
            ?? throw new InvalidDataException("El manifiesto no lleva el veredicto del validador estricto: una release sólo se genera y se arranca con el contenido validado.");
        if (veredicto.Modo != "estricto")
            throw new InvalidDataException("El veredicto no es del validador estricto sino del modo '" + veredicto.Modo + "'.");
        if (veredicto.Resultado != "limpio" || veredicto.Problemas != 0)
            throw new InvalidDataException($"El validador estricto no dio el contenido por limpio: {veredicto.Resultado}, {veredicto.Problemas} problema(s).");
        if (string.IsNullOrWhiteSpace(veredicto.HuellaValidadorSha256))
            throw new InvalidDataException("El veredicto no dice qué validador lo emitió.");
        // Compared ordinally, so the verdict hash must match exactly, including hex letter case.
        if (!string.Equals(veredicto.HuellaContenidoSha256, Contenido.HuellaValidada, StringComparison.Ordinal))
            throw new InvalidDataException("El veredicto del validador es de otro contenido que el que inventaría el manifiesto.");
    }

    /// Devuelve el manifiesto con el contenido recapturado (mapas publicados incluidos) y el nuevo veredicto, tras comprobar
    /// que todo salvo los mapas sigue correspondiendo a la identidad y que la release resultante es válida.
    public ManifiestoRelease ConMapasPublicados(string raiz, VeredictoValidador veredicto, string identidad)
    {
        // Non-map content is checked loosely against the old inventory; the recaptured manifest is
        // then checked in full, maps included.
        ComprobarContenido(raiz, Contenido, identidad, mapasEstrictos: false);
        var publicado = this with { Contenido = CapturarContenido(raiz), Veredicto = veredicto };
        publicado.Comprobar(raiz, identidad);
        return publicado;
    }

    private static ArchivoRelease[] CapturarBinarios(string raiz, string servidor, string cliente) =>
        new[] { (servidor, "servidor"), (cliente, "cliente") }.SelectMany(par => Enumerar(raiz, par.Item1).Select(f => Capturar(raiz, Path.GetRelativePath(raiz, f).Replace('\\', '/'), par.Item2)))
            .OrderBy(a => a.Ruta, StringComparer.Ordinal).ToArray();

    public void Comprobar(string raiz, string identidad, string? ejecutableServidor = null)
    {
        // The verdict is checked before any file is hashed, so a missing or unclean verdict fails
        // without touching disk.
        ComprobarVeredicto();
        ComprobarContenido(raiz, Contenido, identidad);
        var binarios = CapturarBinarios(raiz, DirectorioServidor, DirectorioCliente);
        // Besides matching the recapture, no two inventoried paths may differ only by letter case.
        if (!Binarios.AsSpan().SequenceEqual(binarios) || Binarios.Select(a => a.Ruta).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Binarios.Length)
            throw new InvalidDataException("Los binarios reales no corresponden al inventario del release.");
        // Cada entrada exige exactamente un binario con ese nombre en su grupo, con la identidad embebida que le corresponde.
        (string grupo, string nombre)[] entradas =
        [
            ("servidor", "melvivia-servidor.dll"),
            ("servidor", "MelviVia.Reglas.dll"),
            ("cliente", "MelviViaCliente.dll"),
            ("cliente", "ClienteNucleo.dll"),
            ("cliente", "MelviVia.Reglas.dll")
        ];
        foreach (var (grupo, nombre) in entradas)
        {
            var ps = Binarios.Where(a => a.Grupo == grupo && Path.GetFileName(a.Ruta) == nombre).ToArray();
            if (ps.Length != 1) throw new InvalidDataException($"Release debe incluir exactamente un {grupo}/{nombre}.");
            // Server binaries must carry the build fingerprint, client binaries the client-content
            // fingerprint.
            if (grupo == "servidor")
                ComprobarIdentidadEnBinario(Resolver(raiz, ps[0].Ruta), identidad);
            else ComprobarIdentidadEnBinario(Resolver(raiz, ps[0].Ruta), Contenido.HuellaClienteSha256, CampoCliente);
        }
        // Android: cada paquete .apk del cliente tiene que llevar la identidad del contenido del cliente.
        foreach (var apk in Binarios.Where(a => a.Grupo == "cliente" && a.Ruta.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)))
            ComprobarIdentidadEnPaquete(Resolver(raiz, apk.Ruta), Contenido.HuellaClienteSha256, CampoCliente);
        // The running executable must be one of the inventoried server files; the paths are
        // compared case-insensitively after normalisation.
        if (ejecutableServidor != null && !Binarios.Any(a => a.Grupo == "servidor" && string.Equals(Resolver(raiz, a.Ruta), Path.GetFullPath(ejecutableServidor), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("El servidor ejecutado no pertenece al release validado.");
    }

    // El campo de la identidad embebida depende del grupo del binario (`HuellaSha256` en el servidor, `HuellaClienteSha256`
    // en el cliente): en el release el manifiesto del contenido se congela en el ensamblado «Reglas» del servidor y en el
    // del cliente, y cada punta exige que se corresponda con el contenido que se le entrega al jurarlo.
    public static void ComprobarIdentidadEnBinario(string ruta, string identidad, string campo = CampoServidor)
    {
        using var archivo = File.OpenRead(ruta);
        ComprobarIdentidadEnBinario(archivo, ruta, identidad, campo);
    }

    private static void ComprobarIdentidadEnBinario(Stream flujo, string ruta, string identidad, string campo)
    {
        using var pe = new PEReader(flujo);
        var metadatos = pe.GetMetadataReader();
        foreach (var recurso in metadatos.ManifestResources)
        {
            var manifiesto = metadatos.GetManifestResource(recurso);
            if (metadatos.GetString(manifiesto.Name) != "contenido-identidad.json") continue;
            // A non-nil Implementation means the resource lives in another file or assembly; only
            // resources embedded in this PE are read.
            if (!manifiesto.Implementation.IsNil) continue;
            // The manifest resource offset is relative to the CLI resources directory, so both are
            // added to get the RVA; checked makes an overflowing sum throw instead of wrapping.
            var recursos = pe.GetSectionData(checked(pe.PEHeaders.CorHeader!.ResourcesDirectory.RelativeVirtualAddress + (int)manifiesto.Offset));
            var bloque = recursos.GetReader();
            // An embedded resource blob starts with a 4-byte length, followed by exactly that many
            // bytes of JSON.
            using var documento = JsonDocument.Parse(bloque.ReadBytes(bloque.ReadInt32()));
            // The first embedded "contenido-identidad.json" decides: a missing field or a
            // different value throws without looking further.
            if (documento.RootElement.TryGetProperty(campo, out var huella) && huella.GetString() == identidad) return;
            throw new InvalidDataException("Binario compilado con contenido incompatible: " + ruta);
        }
        throw new InvalidDataException("Binario sin identidad embebida: " + ruta);
    }

    // En un paquete Android la biblioteca Reglas viaja dentro del zip: se exige una única, de tamaño acotado, y se comprueba
    // su identidad embebida en memoria.
    public static void ComprobarIdentidadEnPaquete(string ruta, string identidad, string campo = CampoServidor)
    {
        using var paquete = System.IO.Compression.ZipFile.OpenRead(ruta);
        // The library is matched by file name in any folder of the package, and there must be
        // exactly one.
        var reglas = paquete.Entries.Where(e => Path.GetFileName(e.FullName) == "MelviVia.Reglas.dll").ToArray();
        // The limit is 64 * 1024 * 1024 = 67,108,864 bytes of uncompressed length, checked before
        // the entry is buffered in memory.
        if (reglas.Length != 1 || reglas[0].Length > 64 * 1024 * 1024) throw new InvalidDataException("APK sin una biblioteca Reglas única y acotada: " + ruta);
        using var entrada = reglas[0].Open();
        // PEReader needs a seekable stream, which a zip entry stream is not, so the library is
        // copied into memory first.
        using var contenido = new MemoryStream();
        entrada.CopyTo(contenido);
        contenido.Position = 0;
        ComprobarIdentidadEnBinario(contenido, ruta, identidad, campo);
    }

    private static IEnumerable<string> Enumerar(string raiz, string carpeta)
    {
        var dir = Resolver(raiz, carpeta);
        foreach (var item in Directory.EnumerateFileSystemEntries(dir))
        {
            var relativo = Path.GetRelativePath(raiz, item).Replace('\\', '/');
            // Revalida cada componente: un enlace no puede hacer que el manifiesto salga de `raiz`.
            Resolver(raiz, relativo);
            if (Directory.Exists(item)) foreach (var hijo in Enumerar(raiz, relativo)) yield return hijo;
            else yield return item;
        }
    }

    private static string Resolver(string raiz, string ruta)
    {
        // Canonical means relative, '/'-separated, and free of empty, "." and ".." components;
        // "a//b" and "a/" are rejected too.
        if (string.IsNullOrWhiteSpace(ruta) || Path.IsPathRooted(ruta) || ruta.Contains('\\') || ruta.Split('/').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Ruta de release no canónica.");
        // La ruta tiene que ser canónica y ningún componente puede ser un enlace o junction.
        var actual = Path.GetFullPath(raiz);
        foreach (var componente in ruta.Split('/'))
        {
            actual = Path.Combine(actual, componente);
            // File.GetAttributes throws if a component does not exist, so every resolved path must
            // already be on disk.
            if ((File.GetAttributes(actual) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Release contiene un enlace: " + ruta);
        }
        return actual;
    }
}

public static class IdentidadContenido
{
    /// La huella del build y la del cliente llegan embebidas en el ensamblado («contenido-identidad.json»); si falta la del
    /// cliente, queda vacía.
    private static readonly Lazy<(string Huella, string HuellaCliente)> Valor = new(() =>
    {
        // GetManifestResourceStream returns null when the resource is absent.
        using var flujo = typeof(IdentidadContenido).Assembly.GetManifestResourceStream("contenido-identidad.json")
            ?? throw new InvalidOperationException("Falta la identidad de contenido embebida.");
        using var documento = JsonDocument.Parse(flujo);
        var raiz = documento.RootElement;
        // The build fingerprint is mandatory: GetProperty throws if it is missing.
        var huella = raiz.GetProperty("HuellaSha256").GetString()!;
        return (huella, raiz.TryGetProperty("HuellaClienteSha256", out var cliente) ? cliente.GetString() ?? string.Empty : string.Empty);
    });
    public static string Actual => Valor.Value.Huella;
    public static string Cliente => Valor.Value.HuellaCliente;
}
