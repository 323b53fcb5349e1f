/*
 * Immutable value records that describe HUD drawing: a single draw item, the rectangles used to
 * place the minimap, and a named art region.
 */
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Only type, zone and tint are required; every other field has a default, with Fuente as an
/// all-zero Rect2.
/// </summary>
internal readonly record struct TrazoHud(
    TipoTrazoHud Tipo,
    Rect2 Zona,
    Color Tinte,
    string Contenido = "",
    int TamanoTexto = 0,
    HorizontalAlignment Alineacion = HorizontalAlignment.Left,
    SiluetaRanura.HuecoEquipo Hueco = SiluetaRanura.HuecoEquipo.Casco,
    Texture2D? Textura = null,
    Rect2 Fuente = default,
    bool EsObjeto = false);

internal readonly record struct TrazadoMinimapaHud(Rect2 Contenido, Rect2 Destino, Rect2 Fuente, Rect2 MarcaJugador);

internal readonly record struct RegionContenidoRasterHud(string Arte, Rect2 Zona);
