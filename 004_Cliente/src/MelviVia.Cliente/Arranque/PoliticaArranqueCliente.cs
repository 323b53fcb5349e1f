/*
 * Turns launch arguments and an optional fixture id into a start-up context, decides whether the
 * touch interface is used, and builds a title and a log line from that one context so the two
 * agree. Resolver's context feeds CrearIdentidad, and ParsearFechaCompilacion supplies its
 * optional build time. Inconsistent input throws InvalidOperationException rather than falling
 * back, and no state is kept between calls.
 */
using System.Globalization;

namespace MelviVia.Cliente.Arranque;

/// <summary>Contexto de arranque visible y verificable del cliente.</summary>
public sealed record ContextoArranqueCliente(ModoArranqueCliente Modo, string? FixtureId);

/// <summary>Texto visible y línea de log derivados del mismo contexto.</summary>
public sealed record IdentidadArranqueCliente(string Titulo, string MarcadorLog);

/// <summary>Política pura, sin estado, sin caché y sin lectura de entorno.</summary>
public static class PoliticaArranqueCliente
{
    private const string PrefijoModo = "--modo-cliente";

    public static ContextoArranqueCliente Resolver(IReadOnlyList<string> argumentos, string? fixtureId)
    {
        ModoArranqueCliente? modo = null;
        foreach (var argumento in argumentos)
        {
            // The prefix test ignores case but the switch below compares exactly, so
            // "--MODO-CLIENTE=real" or "--modo-clientex" is picked up here and then rejected.
            if (!argumento.StartsWith(PrefijoModo, StringComparison.OrdinalIgnoreCase)) continue;
            // A second mode option throws even when it repeats the same value.
            if (modo is not null) throw new InvalidOperationException("Solo se admite una opcion --modo-cliente.");
            modo = argumento switch
            {
                "--modo-cliente=real" => ModoArranqueCliente.Real,
                "--modo-cliente=fixture" => ModoArranqueCliente.Fixture,
                _ => throw new InvalidOperationException("El modo debe ser --modo-cliente=real o --modo-cliente=fixture."),
            };
        }

        // With no mode option the client starts in real mode; a fixture id on its own is refused,
        // so a fixture never starts implicitly.
        if (modo is null)
        {
            if (fixtureId is not null)
                throw new InvalidOperationException("Un fixture requiere autorizacion explicita con --modo-cliente=fixture.");
            return new ContextoArranqueCliente(ModoArranqueCliente.Real, null);
        }
        if (modo is ModoArranqueCliente.Real)
        {
            if (fixtureId is not null)
                throw new InvalidOperationException("El modo real no admite --fixture-visual.");
            return new ContextoArranqueCliente(ModoArranqueCliente.Real, null);
        }
        // Fixture mode needs a non-blank id, while the real-mode checks above reject any non-null
        // id, even a blank one.
        if (string.IsNullOrWhiteSpace(fixtureId))
            throw new InvalidOperationException("--modo-cliente=fixture requiere --fixture-visual.");
        return new ContextoArranqueCliente(ModoArranqueCliente.Fixture, fixtureId);
    }

    public static bool UsarInterfazTactil(bool plataformaMovil, string? anulacionExplicita)
    {
        // A blank override keeps platform detection; "0" also keeps it instead of forcing touch
        // off, and only "1" forces it on: (false, "1") gives true, (true, "0") gives true.
        if (string.IsNullOrWhiteSpace(anulacionExplicita)) return plataformaMovil;
        return anulacionExplicita switch
        {
            "0" => plataformaMovil,
            "1" => true,
            _ => throw new InvalidOperationException("MELVIVIA_INTERFAZ_TACTIL solo admite 0 o 1."),
        };
    }

    public static IdentidadArranqueCliente CrearIdentidad(
        ContextoArranqueCliente contexto, string? version, DateTimeOffset? compiladoEn,
        string direccionServidor)
    {
        var nombreVersion = string.IsNullOrWhiteSpace(version) ? "desconocida" : version.Trim();
        var etiquetaBuild = "build reproducible";
        var marcaBuild = "build=reproducible";
        // Without a build time both labels say reproducible; with one, it is converted to UTC, and
        // the title shows minutes while the log marker keeps seconds.
        if (compiladoEn is { } fecha)
        {
            var utc = fecha.ToUniversalTime();
            etiquetaBuild = "build " + utc.ToString("yyyy-MM-dd HH:mm'Z'", CultureInfo.InvariantCulture);
            marcaBuild = "build=" + utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        if (contexto.Modo == ModoArranqueCliente.Fixture)
        {
            var fixtureId = contexto.FixtureId ??
                throw new InvalidOperationException("La identidad fixture requiere un identificador.");
            return new IdentidadArranqueCliente(
                $"MelviVia | FIXTURE {fixtureId} | SIN RED | v{nombreVersion} | {etiquetaBuild}",
                $"client_mode=fixture fixture={fixtureId} version={nombreVersion} {marcaBuild} network=disabled");
        }

        // The server address is parsed only in real mode; fixture identities ignore it.
        var servidor = ServidorSeguro(direccionServidor);
        return new IdentidadArranqueCliente(
            $"MelviVia | REAL | v{nombreVersion} | {etiquetaBuild} | {servidor}",
            $"client_mode=real version={nombreVersion} {marcaBuild} server={servidor}");
    }

    public static DateTimeOffset? ParsearFechaCompilacion(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        // Only the exact yyyy-MM-ddTHH:mm:ssZ form is accepted, and the result has offset zero; a
        // blank value means no build time, and any other text throws.
        if (DateTimeOffset.TryParseExact(
                valor, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var fecha))
            return fecha;
        throw new InvalidOperationException("El build no contiene un timestamp UTC canonico.");
    }

    private static string ServidorSeguro(string direccion)
    {
        if (!Uri.TryCreate(direccion, UriKind.Absolute, out var uri))
            throw new InvalidOperationException("La identidad real requiere una direccion de servidor absoluta.");
        // IPv6 literals are re-wrapped in brackets; other hosts use their IDN-encoded form.
        var anfitrion = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.Host + "]" : uri.IdnHost;
        var puerto = uri.IsDefaultPort ? string.Empty : $":{uri.Port}";
        return $"{uri.Scheme}://{anfitrion}{puerto}{uri.AbsolutePath}";
    }
}
