namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Valida y resuelve rutas bajo centinelas antes de exponer contenido visual del host al navegador.
/// </summary>
/// <remarks>
/// Cada componente de la ruta tiene que existir y no puede ser un enlace, junction o reparse point.
/// </remarks>
public static class RutasContenidoVisualSeguro
{
    /// <summary>
    /// Walks the path one component at a time from the root, so a link anywhere along it is
    /// rejected, not only at the last segment. The root itself is never inspected.
    /// </summary>
    private static void ExigirComponentesSinReparse(string rutaCompleta)
    {
        var raiz = Path.GetPathRoot(rutaCompleta) ?? throw new InvalidDataException($"La ruta visual '{rutaCompleta}' no tiene raiz.");
        var relativo = Path.GetRelativePath(raiz, rutaCompleta);
        var acumulado = raiz;
        // A path that is just the root has no components, so nothing is checked and it passes.
        if (relativo == ".")
        {
            return;
        }

        var componentes = relativo.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var parte in componentes)
        {
            acumulado = Path.Combine(acumulado, parte);
            FileAttributes atributos;
            try
            {
                // A missing component is reported as InvalidDataException, before callers reach
                // their own not-found exceptions.
                atributos = File.GetAttributes(acumulado);
            }
            catch (FileNotFoundException)
            {
                throw new InvalidDataException($"La ruta visual '{acumulado}' no existe o es un enlace roto.");
            }
            catch (DirectoryNotFoundException)
            {
                throw new InvalidDataException($"La ruta visual '{acumulado}' no existe o es un enlace roto.");
            }

            if ((atributos & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException($"La ruta visual '{acumulado}' usa un enlace, junction o reparse point prohibido.");
            }
        }
    }

    /// <summary>
    /// Comprueba un directorio existente antes de usarlo como raíz de estáticos.
    /// </summary>
    public static string ExigirDirectorio(string ruta)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ruta);
        var completa = Path.GetFullPath(ruta);
        ExigirComponentesSinReparse(completa);
        return Directory.Exists(completa) ? completa : throw new DirectoryNotFoundException($"No existe el directorio visual '{completa}'.");
    }

    /// <summary>
    /// Resuelve un archivo que declara el inventario, exigiendo contención y componentes ordinarios.
    /// </summary>
    public static string ExigirArchivoDentro(string raiz, string relativo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(raiz);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativo);
        if (Path.IsPathRooted(relativo))
        {
            throw new InvalidDataException($"La ruta visual '{relativo}' debe ser relativa.");
        }

        var rootCompleto = ExigirDirectorio(raiz);
        // GetFullPath collapses "..", so containment is judged on the normalized target.
        var objetivoCompleto = Path.GetFullPath(Path.Combine(rootCompleto, relativo));
        var relativoReal = Path.GetRelativePath(rootCompleto, objetivoCompleto);
        // Escape shows as "..", a "../" prefix, or a rooted result when the roots differ. The
        // separator in the prefix keeps names such as "..x" allowed.
        if (relativoReal == ".." || relativoReal.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relativoReal))
        {
            throw new InvalidDataException($"La ruta visual '{relativo}' queda fuera de '{rootCompleto}'.");
        }

        // Runs after containment, so an escaping path is reported as outside rather than as a
        // link.
        ExigirComponentesSinReparse(objetivoCompleto);
        return File.Exists(objetivoCompleto)
            ? objetivoCompleto
            : throw new FileNotFoundException($"No existe el archivo visual '{objetivoCompleto}'.", objetivoCompleto);
    }
}
