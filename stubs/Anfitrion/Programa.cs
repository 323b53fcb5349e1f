// Anfitrión de ejemplo que hace la parte del motor Godot (no disponible aquí, ver stubs/Godot): crea el nodo de
// inicio como Principal.tscn, lo pone en el árbol, corre fotogramas a ritmo real y sigue el guion de entrada.
// Lo que imprime el cliente sale tal cual; el código de salida es el que dio a Quit, si no 0 (2: fallo del anfitrión).
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Godot;

namespace MelviVia.Anfitrion;

public static class Programa
{
    private const string Uso = "uso: Anfitrion [--inicio=NOMBRE] [--guion=FICHERO] [--fotogramas=N] -- [argumentos del cliente]";

    public static int Main(string[] args)
    {
        string inicio = "Principal";
        string? guion = null;
        int? fotogramas = null;
        foreach (var a in args.TakeWhile(a => a != "--"))
        {
            if (a.StartsWith("--inicio=")) inicio = a["--inicio=".Length..];
            else if (a.StartsWith("--guion=")) guion = a["--guion=".Length..];
            else if (a.StartsWith("--fotogramas=") && int.TryParse(a["--fotogramas=".Length..], out var n) && n >= 0) fotogramas = n;
            else return Fallo($"opción desconocida '{a}'. {Uso}");
        }
        var tipo = typeof(Programa).Assembly.GetTypes().FirstOrDefault(t => t.Name == inicio && typeof(Node).IsAssignableFrom(t));
        if (tipo == null) return Fallo($"no hay nodo de inicio '{inicio}' en el cliente");
        string[] lineas;
        try { lineas = guion == null ? [] : File.ReadAllLines(guion); }
        catch (Exception e) { return Fallo($"no se pudo leer el guion: {e.Message}"); }

        ProjectSettings.RaizRecursos = typeof(Programa).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(m => m.Key == "RaizRecursos").Value!;
        if (Environment.GetEnvironmentVariable("MELVIVIA_CARPETA_USUARIO") is { Length: > 0 } usuario) ProjectSettings.CarpetaUsuario = usuario;
        OS.FijarArgumentos(args);

        var arbol = new SceneTree();
        var nodo = (Node)Activator.CreateInstance(tipo)!;
        nodo.Name = inicio;
        if (nodo is Control control)
        {
            control.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            control.GrowHorizontal = control.GrowVertical = Control.GrowDirection.Both;
        }
        arbol.Iniciar(nodo);

        var reloj = Stopwatch.StartNew();
        long limite = fotogramas ?? long.MaxValue;
        // Un fotograma cada 1/60 s de reloj: el cliente y el servidor cuentan con tiempo real.
        void Correr(long cuantos)
        {
            // Godot runs its main loop and paces frames itself, whereas here frames advance only
            // while Correr is called. Each frame waits until Cuadros/60 seconds of wall time, so
            // the 30th frame sleeps until 0.5 s have passed, and a late frame is not waited for.
            for (long i = 0; i < cuantos && arbol.CodigoSalida == null && (long)arbol.Cuadros < limite; i++)
            {
                arbol.Fotograma();
                var espera = TimeSpan.FromSeconds(arbol.Cuadros / 60.0) - reloj.Elapsed;
                if (espera > TimeSpan.Zero) Thread.Sleep(espera);
            }
        }

        int? fallo = null;
        for (int i = 0; i < lineas.Length && fallo == null && arbol.CodigoSalida == null && (long)arbol.Cuadros < limite; i++)
        {
            var partes = Partir(lineas[i]);
            if (partes.Count == 0) continue;
            string? error = partes[0] switch
            {
                "esperar" when partes.Count == 2 && long.TryParse(partes[1], out var n) => Hecho(() => Correr(n)),
                "escribir" when partes.Count is 2 or 3 => arbol.Escribir(partes[1], partes.Count == 3 ? partes[2] : "") ? null : $"no hay campo visible '{partes[1]}'",
                "pulsar" when partes.Count == 2 => arbol.Pulsar(partes[1]) ? null : $"no hay botón visible y activo '{partes[1]}'",
                "tecla" when partes.Count is 2 or 3 && (partes.Count == 2 || partes[2] == "shift") && Tecla(partes[1]) is { } k =>
                    Hecho(() => arbol.Tecla(k, partes.Count == 3)),
                "mantener" when partes.Count == 3 && Tecla(partes[1]) is { } km && long.TryParse(partes[2], out var f) => Hecho(() =>
                {
                    // Godot receives key events from the operating system; here the press and
                    // release are injected around the held frames, the release being an event with
                    // Pressed left false.
                    arbol.InyectarEntrada(new InputEventKey { Keycode = km, PhysicalKeycode = km, KeyLabel = km, Pressed = true });
                    Correr(f);
                    arbol.InyectarEntrada(new InputEventKey { Keycode = km, PhysicalKeycode = km, KeyLabel = km });
                }),
                "clic" when partes.Count is 3 or 4 && (partes.Count == 3 || partes[3] == "derecho") && Punto(partes[1], partes[2]) is { } clic =>
                    Hecho(() => arbol.Clic(clic, partes.Count == 4)),
                "arrastrar" when partes.Count is 5 or 6 && (partes.Count == 5 || partes[5] == "tactil")
                    && Punto(partes[1], partes[2]) is { } desde && Punto(partes[3], partes[4]) is { } hasta => Hecho(() =>
                {
                    bool tactil = partes.Count == 6;
                    arbol.Apoyar(desde, true, tactil);
                    for (int paso = 1; paso <= PasosArrastre; paso++)
                    {
                        arbol.Deslizar(desde.Lerp(hasta, (paso - 1f) / PasosArrastre), desde.Lerp(hasta, (float)paso / PasosArrastre), tactil);
                        Correr(1);
                    }
                    arbol.Apoyar(hasta, false, tactil);
                }),
                "tocar" when partes.Count is 3 or 4 && Punto(partes[1], partes[2]) is { } toque
                    && (partes.Count == 3 || long.TryParse(partes[3], out var sostener) && sostener >= 0) => Hecho(() =>
                {
                    arbol.Apoyar(toque, true, true);
                    Correr(partes.Count == 4 ? long.Parse(partes[3]) : 0);
                    arbol.Apoyar(toque, false, true);
                }),
                "volcar" when partes.Count == 1 => Hecho(() => Console.Out.Write(arbol.Volcar(true))),
                _ => "orden no válida",
            };
            if (error != null) fallo = Fallo($"{guion}:{i + 1}: {error}: {lineas[i].Trim()}");
        }
        if (fallo == null) Correr(fotogramas.HasValue ? long.MaxValue : 60);

        arbol.Finalizar();
        Console.Out.Flush();
        return fallo ?? arbol.CodigoSalida ?? 0;
    }

    /// <summary>Fotogramas en que un arrastre va de su punto de partida al de llegada.</summary>
    private const int PasosArrastre = 10;

    private static string? Hecho(Action accion) { accion(); return null; }

    private static Vector2? Punto(string x, string y) =>
        float.TryParse(x, CultureInfo.InvariantCulture, out var px) && float.TryParse(y, CultureInfo.InvariantCulture, out var py) ? new Vector2(px, py) : null;

    private static int Fallo(string mensaje)
    {
        Console.Error.WriteLine("anfitrión: " + mensaje);
        return 2;
    }

    /// <summary>Nombre de tecla de Godot (Enter, Escape, Tab, A, Key1…; una cifra vale por Key1…Key9).</summary>
    private static Key? Tecla(string nombre)
    {
        if (nombre.Length == 1 && char.IsDigit(nombre[0])) nombre = "Key" + nombre;
        return !char.IsDigit(nombre[0]) && Enum.TryParse<Key>(nombre, true, out var k) && Enum.IsDefined(k) ? k : null;
    }

    /// <summary>Palabras de una línea del guion: "#" fuera de comillas empieza un comentario; las comillas agrupan.
    /// La última palabra de escribir y pulsar es el resto de la línea.</summary>
    private static List<string> Partir(string linea)
    {
        var partes = new List<string>();
        foreach (Match m in Regex.Matches(linea, "\"([^\"]*)\"|(#.*)|(\\S+)"))
        {
            if (m.Groups[2].Success) break;
            int maximo = partes.Count > 0 && partes[0] == "escribir" ? 3 : partes.Count > 0 && partes[0] == "pulsar" ? 2 : int.MaxValue;
            if (partes.Count == maximo - 1 && !m.Groups[1].Success)
            {
                var resto = linea[m.Index..];
                var comentario = resto.IndexOf(" #", StringComparison.Ordinal);
                partes.Add((comentario >= 0 ? resto[..comentario] : resto).Trim());
                break;
            }
            partes.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Value);
        }
        return partes;
    }
}
