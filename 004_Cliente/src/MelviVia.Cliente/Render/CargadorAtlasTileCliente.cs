using System.Text.Json;
using Godot;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;
using MelviVia.VisualGodot;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Snapshot válido del atlas de casillas del cliente.
/// </summary>
public sealed record AtlasTileCliente(
    ManifiestoAtlasTile Manifiesto,
    CatalogoPiezasVisuales Catalogo,
    ImageTexture Textura,
    TileSet TileSet);

/// <summary>
/// Carga el Manifiesto y el atlas con una lectura única. Godot `FileAccess`
/// está envuelto en un adaptador inyectado, de modo que el contrato se prueba
/// sin window/OpenGL.
/// </summary>
public sealed class CargadorAtlasTileCliente
{
    private readonly IFuenteRecursosAtlas _fuente;
    private readonly Action<string> _aviso;
    private readonly RegistroAvisosAtlasTile _avisos = new();

    /// <summary>
    /// Indica si el cliente ya cerró un intento de carga.
    /// </summary>
    public bool Intentado { get; private set; }

    /// <summary>
    /// Snapshot de arranque. Es nulo hasta que un intento tiene éxito.
    /// </summary>
    public AtlasTileCliente? Atlas { get; private set; }

    /// <summary>
    /// Motivo del último cierre, incluido ninguno durante el éxito.
    /// </summary>
    public MotivoFallbackAtlas Motivo { get; private set; }

    /// <summary>
    /// Número de líneas de aviso ya emitidas por este cargador.
    /// </summary>
    public int AvisosEmitidos => _avisos.Emitidos;

    /// <summary>
    /// Inyecta una fuente y un emisor en pruebas.
    /// </summary>
    public CargadorAtlasTileCliente(
        IFuenteRecursosAtlas? fuente = null,
        Action<string>? aviso = null)
    {
        _fuente = fuente ?? new FuentePaqueteCliente();
        _aviso = aviso ?? GD.PushWarning;
    }

    /// <summary>
    /// Lee una sola vez la versión exacta del catálogo exportado. Cualquier
    /// ausencia o divergencia devuelve null y usa el fallback sin tocar el
    /// resto del cliente.
    /// </summary>
    public AtlasTileCliente? Cargar()
    {
        // Only one attempt is made. Later calls return the same result, including null after a
        // failure, and do not read or warn again.
        if (Intentado) return Atlas;

        // This is set before reading, so even an exception that is not caught below leaves later
        // calls returning null instead of retrying.
        Intentado = true;
        try
        {
            RecursosAtlasTileValidados recursos =
                ContratoAtlasTileCliente.Preparar(_fuente);
            Image imagen = new();
            if (imagen.LoadPngFromBuffer(recursos.BytesImagen) != Error.Ok)
            {
                throw new FalloAtlasTileCliente(
                    "atlas_tiles.png",
                    MotivoFallbackAtlas.ImagenIlegible,
                    "El atlas de casillas no se pudo decodificar como PNG.");
            }

            ImageTexture textura = ImageTexture.CreateFromImage(imagen);
            TileSet tileSet;
            try
            {
                tileSet = FabricaTileSet.Crear(recursos.Manifiesto, textura);
            }
            catch (System.IO.InvalidDataException ex)
            {
                throw new FalloAtlasTileCliente(
                    "atlas_tiles.png",
                    MotivoFallbackAtlas.DimensionesDistintas,
                    ex.Message,
                    ex);
            }
            // Atlas is assigned only after every step succeeds, so a failure never leaves a
            // partial snapshot.
            Atlas = new AtlasTileCliente(
                recursos.Manifiesto,
                recursos.Catalogo,
                textura,
                tileSet);
            Motivo = MotivoFallbackAtlas.Ninguno;
            return Atlas;
        }
        catch (FalloAtlasTileCliente ex)
        {
            Atlas = null;
            Motivo = ex.Motivo;
            Avisar(ex.Recurso, ex.Motivo, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Rinde el intento cuando el cliente descarta una copia ya válida por
    /// otra compatibilidad dueña, conservando la única línea de diagnóstico.
    /// </summary>
    public void Rendir(MotivoFallbackAtlas motivo, string porque)
    {
        // Marking the attempt as done makes later Cargar calls return null instead of loading the
        // atlas again.
        Intentado = true;
        Atlas = null;
        Motivo = motivo;
        Avisar("atlas_tiles.png", motivo, porque);
    }

    private void Avisar(
        string recurso,
        MotivoFallbackAtlas motivo,
        string detalle)
    {
        // A warning is emitted only when the registry reports this resource and reason for the
        // first time. Repeats stay silent.
        if (!_avisos.EsPrimeraVez(recurso, motivo)) return;

        _aviso($"atlas_tiles=fallback motivo={motivo} recurso={recurso} " +
               $"detalle={detalle}");
    }

    /// <summary>
    /// Lee los recursos `res://` del paquete ya montado.
    /// El ejecutable no monta ni lee rutas externas.
    /// </summary>
    private sealed class FuentePaqueteCliente : IFuenteRecursosAtlas
    {
        /// <summary>
        /// Lee texto desde el PCK montado.
        /// </summary>
        public string LeerTexto(string ruta)
            => Godot.FileAccess.GetFileAsString(ruta);

        /// <summary>
        /// Lee bytes desde el PCK montado.
        /// </summary>
        public byte[] LeerBytes(string ruta)
            => Godot.FileAccess.GetFileAsBytes(ruta);
    }
}
