using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Godot;
using MelviVia.Cliente.Interfaz;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Pinta las señales de los encargos: sobre las casillas que las llevan y sobre los personajes
/// que los otorgan, con el nombre de éstos debajo, y las casillas de pesca con su nombre. Los datos
/// de misiones y servicios salen de los recursos empaquetados en el ensamblado.
/// </summary>
public static class RenderEncargosAlbor
{
    private const int TamanoSigno = 32;
    private const int GrosorContornoSigno = 5;
    // Altura de la señal sobre el pie del personaje, en casillas.
    private const float AlturaSobreActor = 1.6f;
    /// <summary>
    /// Used when the piece has no measured texture: the sign then sits half a cell above the bottom
    /// edge of its cell.
    /// </summary>
    private const float AlturaSinPieza = 0.5f;
    // Distancia en píxeles entre la señal y lo que tiene debajo.
    private const float SeparacionSigno = 6f;
    // Opacidad de la señal cuando queda sobre el personaje propio.
    private const float SignoTapando = 0.3f;

    // Las definiciones de los encargos empaquetados, ordenadas por id.
    internal static IReadOnlyList<DefinicionMarca> Definiciones => Empaquetado.Value.Definiciones;

    // La recompensa de la misión de esa clave; null si no se conoce.
    internal static RecompensaEncargo? Recompensa(string misionId)
        => Empaquetado.Value.Recompensas.TryGetValue(misionId, out var recompensa) ? recompensa : null;

    // Qué uso tiene una casilla para los encargos; null si ninguno.
    internal static UsoCasillaEncargo? UsoDeCasilla(PuntoMarca casilla)
        => PuntosDeEncargo.Uso(Empaquetado.Value.Piezas, casilla);

    // La clave del nombre del tablón de ese punto; null si no hay tablón.
    internal static string? NombreDeTablon(PuntoMarca punto)
        => Empaquetado.Value.NombresTablon.TryGetValue(punto, out var nombre) ? nombre : null;

    // La caja en pantalla de la pieza pintada de una marca; null si la pieza no tiene medida.
    private static Rect2? CajaPintada(MarcaEnCasilla marca, Vector2 origen, int casilla)
    {
        if (Textura(marca.Pieza) is not { } medida)
            return null;
        var tamano = PiezasEncargo.Tamano(marca.Pieza);
        var caja = GeometriaMarcasEncargo.Pieza(
            origen.X, origen.Y, marca.Punto, casilla, medida.Ancho, medida.Alto, medida.SueloBajo,
            tamano is { } t ? t.Item1 : 1);
        return new Rect2(caja.X, caja.Y, caja.Ancho, caja.Alto);
    }

    // La composición de las marcas a partir de las misiones a la vista y de las que se pueden aceptar.
    internal static ComposicionEncargos Componer(
        IReadOnlyList<VistaMision> misiones, IReadOnlyList<string> aceptables)
    {
        var contenido = Empaquetado.Value;
        var marcas = SeleccionMarcasEncargo.Marcas(contenido.Definiciones, misiones, aceptables);
        return ComposicionMarcasEncargo.Componer(marcas, contenido.Tablones, contenido.Piezas);
    }

    /// <summary>
    /// Runs once, through the Lazy, on first use. A resource that fails to parse throws, and the
    /// Lazy keeps that exception for every later access.
    /// </summary>
    private static Contenido Cargar()
    {
        var ensamblado = typeof(RenderEncargosAlbor).Assembly;
        var definiciones = new List<DefinicionMarca>();
        var tablones = new List<PuntoMarca>();
        var pesca = new List<ServicioMarca>();
        var nombresTablon = new Dictionary<PuntoMarca, string>();
        var recompensas = new Dictionary<string, RecompensaEncargo>(StringComparer.Ordinal);

        // Ordinal name order makes the load deterministic. Because of it, TryAdd below always
        // keeps the same board name.
        foreach (var nombre in ensamblado.GetManifestResourceNames().Order(StringComparer.Ordinal))
        {
            var misiones = nombre.StartsWith("Misiones.", StringComparison.Ordinal);
            if (!misiones && !nombre.StartsWith("Servicios.", StringComparison.Ordinal))
                continue;
            // The name comes from GetManifestResourceNames, so the stream is expected to exist.
            using var flujo = ensamblado.GetManifestResourceStream(nombre)!;
            using var documento = JsonDocument.Parse(flujo);
            var raiz = documento.RootElement;

            if (misiones)
            {
                var definicion = LecturaMarcasEncargo.Mision(raiz);
                definiciones.Add(definicion);
                // The indexer overwrites, so with a repeated id the last reward wins while both
                // definitions stay in the list.
                recompensas[definicion.Id] = LecturaMarcasEncargo.Recompensa(raiz);
                continue;
            }

            // Services that are not labelled are dropped, whether they are boards or fishing
            // spots.
            if (!LecturaMarcasEncargo.SeRotula(raiz))
                continue;
            var servicio = LecturaMarcasEncargo.Servicio(raiz);
            if (servicio.EsTablon)
            {
                tablones.Add(servicio.Punto);
                // A repeated point keeps its first name, but it is still added to tablones again.
                nombresTablon.TryAdd(servicio.Punto, servicio.NombreClave);
            }
            else
                pesca.Add(servicio);
        }

        definiciones.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        return new Contenido(definiciones, tablones, pesca, nombresTablon,
            PuntosDeEncargo.Calcular(definiciones, tablones), recompensas);
    }

    public static void Dibujar(
        CanvasItem lienzo,
        EstadoFotogramaMundo estado,
        Vector2 origen,
        Vector2 pantalla,
        int casilla,
        Func<string, string> traducir,
        IReadOnlyList<VistaMision> misiones,
        IReadOnlyList<string> aceptables)
    {
        var fuente = ThemeDB.FallbackFont;
        // Fishing is drawn first so that the signs and names paint over it.
        DibujarPesca(lienzo, fuente, estado, origen, pantalla, casilla, traducir);
        var encargos = Componer(misiones, aceptables);

        // Las señales de las casillas de este piso: sobre la pieza pintada si tiene medida; si no,
        // sobre el centro de la casilla.
        foreach (var marca in encargos.Casillas)
        {
            if (marca.Signo is not { } signo || !EnEstePiso(marca.Punto, estado))
                continue;
            var caja = CajaPintada(marca, origen, casilla);
            // baseY is the bottom edge of the sign. With no measured piece, cell Y 10 at 64 px and
            // origin 0 gives (11 − 0.5)·64 − 6 = 666.
            var baseY = caja is { } bajo ? bajo.Position.Y - SeparacionSigno : origen.Y + ((marca.Punto.Y + 1) - AlturaSinPieza) * casilla - SeparacionSigno;
            var centroX = caja is { } ancho ? ancho.GetCenter().X : origen.X + (marca.Punto.X + 0.5f) * casilla;
            DibujarSigno(lienzo, fuente, signo, centroX, baseY, pantalla,
                TapaAlPropio(estado, origen, casilla, centroX, baseY) ? SignoTapando : 1f);
        }

        // Las señales sobre los personajes que otorgan encargos, y el nombre de cada personaje
        // conocido debajo de él.
        foreach (var actor in estado.Actores)
        {
            // Bottom centre of the actor's cell, where its feet are.
            var punto = origen + new Vector2(actor.X + 0.5f, actor.Y + 1) * casilla;
            var npc = FormasNpc.EsNpc(actor.Forma) ? NpcsEmpaquetados.DeNombre(actor.Nombre) : null;
            foreach (var otorgante in encargos.Otorgantes)
            {
                // One sign is drawn for each matching granter entry, all at the same spot.
                if (npc is not null && npc.Id == otorgante.OtorganteId)
                    DibujarSigno(lienzo, fuente, otorgante.Signo, punto.X, punto.Y - (AlturaSobreActor * casilla), pantalla);
            }
            if (npc is not null)
            {
                var nombre = traducir(npc.NombreClave);
                var ancho = fuente.GetStringSize(nombre, HorizontalAlignment.Left, -1, 14).X;
                var base_ = punto + new Vector2(-ancho / 2, 16);
                lienzo.DrawStringOutline(fuente, base_, nombre, fontSize: 14, size: 4,
                    modulate: Colors.Black);
                lienzo.DrawString(fuente, base_, nombre, fontSize: 14, modulate: Dorado);
            }
        }
    }

    // Las casillas de pesca de este piso que se ven en pantalla: un recuadro y su nombre encima
    // sobre un fondo oscuro.
    private static void DibujarPesca(
        CanvasItem lienzo,
        Font fuente,
        EstadoFotogramaMundo estado,
        Vector2 origen,
        Vector2 pantalla,
        int casilla,
        Func<string, string> traducir)
    {
        foreach (var servicio in Empaquetado.Value.Pesca)
        {
            if (!EnEstePiso(servicio.Punto, estado))
                continue;
            var punto = origen + new Vector2(servicio.Punto.X, servicio.Punto.Y) * casilla;
            // Culls cells that are fully off screen. The one-cell margin on the left and top keeps
            // cells that are partly visible.
            if (punto.X < -casilla || punto.Y < -casilla || punto.X > pantalla.X || punto.Y > pantalla.Y)
                continue;
            var color = new Color(0.95f, 0.82f, 0.42f, 0.95f);
            // Inset by 7 px on each side: a 64 px cell gives a 50 px frame.
            lienzo.DrawRect(new Rect2(punto + new Vector2(7, 7), new Vector2(casilla - 14, casilla - 14)),
                color, filled: false, width: 2f);
            var nombre = traducir(servicio.NombreClave);
            var ancho = fuente.GetStringSize(nombre, HorizontalAlignment.Left, -1, 14).X;
            // Centred over the cell, with the baseline 9 px above its top. The backing box spans
            // from 16 px above the baseline to 6 px below it.
            var base_ = punto + new Vector2((casilla - ancho) / 2, -9);
            lienzo.DrawRect(new Rect2(base_ + new Vector2(-5, -16), new Vector2(ancho + 10, 22)),
                new Color(0.06f, 0.08f, 0.07f, 0.88f), filled: true);
            lienzo.DrawString(fuente, base_, nombre, fontSize: 14, modulate: color);
        }
    }

    // Si la señal cae sobre la caja del personaje propio.
    private static bool TapaAlPropio(
        EstadoFotogramaMundo estado, Vector2 origen, int casilla, float centroX, float baseY)
    {
        var propio = estado.Propio;
        if (propio is null)
            return false;
        // The player's box is one cell wide and 1.7 cells tall. It starts 0.7 cell above its cell
        // so it covers the sprite drawn above the tile.
        var caja = new Rect2(
            origen.X + propio.X * casilla, origen.Y + (propio.Y - 0.7f) * casilla,
            casilla, casilla * 1.7f);
        // Uses a fixed 22.4 px width centred on centroX, not the measured glyph width.
        var signo = new Rect2(centroX - 11.2f, baseY - TamanoSigno, 22.4f, TamanoSigno);
        return caja.Intersects(signo);
    }

    // `baseY` es el borde de abajo de la señal.
    private static void DibujarSigno(
        CanvasItem lienzo, Font fuente, SignoEncargo signo, float centroX, float baseY, Vector2 pantalla, float opacidad = 1f)
    {
        var texto = signo == SignoEncargo.Aceptar ? "!" : "?";
        var ancho = fuente.GetStringSize(texto, HorizontalAlignment.Left, -1, TamanoSigno).X;
        var posicion = new Vector2(centroX - (ancho / 2f), baseY);
        // Off-screen culling uses the measured glyph width.
        if (!EnPantalla(new Rect2(posicion.X, baseY - TamanoSigno, ancho, TamanoSigno), pantalla))
            return;
        var contorno = ContornoSigno;
        var colorSigno = Dorado;
        // Color is a struct, so only these local copies change. The shared static colours stay
        // untouched.
        contorno.A = opacidad;
        colorSigno.A = opacidad;
        lienzo.DrawStringOutline(fuente, posicion, texto,
            fontSize: TamanoSigno, size: GrosorContornoSigno, modulate: contorno);
        lienzo.DrawString(fuente, posicion, texto, fontSize: TamanoSigno, modulate: colorSigno);
    }

    // Las medidas de una pieza, leídas una vez y guardadas por su ruta: ancho, alto y la primera
    // fila con contenido. null si la pieza no tiene ruta o no hay recurso.
    private static (int Ancho, int Alto, int SueloBajo)? Textura(string pieza)
    {
        var ruta = PiezasEncargo.Ruta(pieza);
        if (ruta is null)
            return null;
        // Null results are cached too, so a missing piece is not searched for again.
        if (!Medidas.TryGetValue(ruta, out var medidas))
        {
            var textura = ResourceLoader.Exists(ruta)
                ? ResourceLoader.Load<Texture2D>(ruta, cacheMode: ResourceLoader.CacheMode.Reuse)
                : null;
            medidas = textura is null
                ? MedidaDeTrozos(pieza)
                : (textura.GetWidth(), textura.GetHeight(), textura.GetImage().GetUsedRect().Position.Y);
            Medidas[ruta] = medidas;
        }
        return medidas;
    }

    // La medida de una pieza troceada: columnas y filas de los trozos presentes, de 64 píxeles
    // cada uno, y la fila con contenido más alta de todos ellos.
    private static (int Ancho, int Alto, int SueloBajo)? MedidaDeTrozos(string pieza)
    {
        const int paso = PiezasEncargo.PixelesPorCasilla;
        int? sueloBajo = null;
        int columnas = 0;
        int filas = 0;
        foreach (var (columna, fila, ruta) in PiezasEncargo.RutasDeTrozos(pieza))
        {
            // Missing chunks are skipped. The size comes from the highest column and row present,
            // so gaps still count toward it.
            if (!ResourceLoader.Exists(ruta))
                continue;
            var trozo = ResourceLoader.Load<Texture2D>(ruta, cacheMode: ResourceLoader.CacheMode.Reuse);
            var trozoBajo = (fila * paso) + trozo.GetImage().GetUsedRect().Position.Y;
            // Keeps the topmost content row across all chunks, in whole-piece coordinates. For
            // example, row 1 with content from y = 10 gives 74 at 64 px.
            sueloBajo = sueloBajo is { } bajo ? Math.Min(bajo, trozoBajo) : trozoBajo;
            columnas = Math.Max(columnas, columna + 1);
            filas = Math.Max(filas, fila + 1);
        }
        // If no chunk exists, the result is null, and the caller caches that.
        return sueloBajo is { } suelo ? (columnas * paso, filas * paso, suelo) : null;
    }

    /// <summary>
    /// Both the map and the floor have to match.
    /// </summary>
    private static bool EnEstePiso(PuntoMarca punto, EstadoFotogramaMundo estado)
        => punto.Zona == estado.Rejilla.MapaId && punto.Piso == estado.Rejilla.Piso;

    private static bool EnPantalla(Rect2 caja, Vector2 pantalla)
        => new Rect2(Vector2.Zero, pantalla).Intersects(caja);

    private sealed record Contenido(
        IReadOnlyList<DefinicionMarca> Definiciones,
        IReadOnlyList<PuntoMarca> Tablones,
        IReadOnlyList<ServicioMarca> Pesca,
        IReadOnlyDictionary<PuntoMarca, string> NombresTablon,
        IReadOnlyDictionary<PuntoMarca, PiezaDePunto> Piezas,
        IReadOnlyDictionary<string, RecompensaEncargo> Recompensas);

    private static readonly Lazy<Contenido> Empaquetado = new(Cargar);
    private static readonly Dictionary<string, (int Ancho, int Alto, int SueloBajo)?> Medidas =
        new(StringComparer.Ordinal);

    private static readonly Color Dorado = new(1f, 0.83f, 0.23f);
    private static readonly Color ContornoSigno = new(0.12f, 0.08f, 0.02f);
}
