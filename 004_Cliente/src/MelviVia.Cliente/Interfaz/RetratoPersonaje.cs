using System;
using Godot;
using MelviVia.Cliente.Arte;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Interfaz;

// Retrato de un personaje: el cuadro quieto de su hoja en la dirección dada, escalado para caber en
// el control y centrado en él. Con `ajustarAlDibujo`, el recorte se ciñe a los píxeles que usa.
internal sealed partial class RetratoPersonaje : Control
{
  private Func<HojaSprites?> hoja;
  private Func<AparienciaPersonaje?> apariencia;
  private Func<Direccion> direccion;
  private BancoDeSprites sprites;
  private bool ajustarAlDibujo;

  // Última medición: se repite solo cuando cambian la hoja o el recorte.
  private HojaSprites? _hojaMedida;
  private Rect2 _recorteMedido;

  // Parte del recorte que ocupan sus píxeles usados.
  private Rect2 _usado;

  public RetratoPersonaje(
    Func<HojaSprites?> hoja,
    Func<AparienciaPersonaje?> apariencia,
    Func<Direccion> direccion,
    BancoDeSprites sprites,
    bool ajustarAlDibujo = false)
  {
    this.hoja = hoja;
    this.apariencia = apariencia;
    this.direccion = direccion;
    this.sprites = sprites;
    this.ajustarAlDibujo = ajustarAlDibujo;
  }

  /// <summary>
  /// The sources are functions read at draw time, so the portrait is redrawn every frame to follow
  /// them.
  /// </summary>
  public override void _Process(double delta)
  {
    // Solo redibuja mientras se ve.
    if (IsVisibleInTree()) QueueRedraw();
  }

  public override void _Draw()
  {
    HojaSprites? h = hoja();
    if (h is null) return;

    Texture2D textura = apariencia() is { } a ? sprites.TexturaPara(h, a) : h.Textura;
    Rect2 recorte = BancoDeSprites.Recorte(h, EstadoAnimacion.Quieto, direccion(), 0);
    if (ajustarAlDibujo) recorte = Usado(h, recorte);
    // The smaller ratio keeps the whole cut inside: a 64x32 control with a 16x16 cut gives scale
    // 2, size 32x32 and an offset of (16, 0).
    float escala = Mathf.Min(Size.X / recorte.Size.X, Size.Y / recorte.Size.Y);
    Vector2 talla = recorte.Size * escala;
    DrawTextureRectRegion(textura, new Rect2((Size - talla) / 2f, talla), recorte);
  }

  // Ciñe el recorte a sus píxeles usados, leyendo la imagen de la textura. Se mide una vez por hoja y
  // recorte; si la imagen no se puede leer o el recorte no lleva píxeles usados, devuelve el recorte.
  private Rect2 Usado(HojaSprites h, Rect2 recorte)
  {
    // The sheet is compared by reference and the cut by value.
    if (ReferenceEquals(h, _hojaMedida) && recorte == _recorteMedido) return _usado;

    _hojaMedida = h;
    _recorteMedido = recorte;
    // The full cut is cached before reading, so a failed read is not retried for the same sheet
    // and cut.
    _usado = recorte;

    Image? imagen = h.Textura.GetImage();
    if (imagen is null || imagen.IsEmpty()) return _usado;
    // Reading pixels needs the image uncompressed.
    if (imagen.IsCompressed() && imagen.Decompress() != Error.Ok) return _usado;

    var área = new Rect2I((Vector2I)recorte.Position, (Vector2I)recorte.Size);
    Rect2I dentro = imagen.GetRegion(área).GetUsedRect();
    // The used rect is relative to the region and is empty when every pixel is transparent.
    if (dentro.Size.X > 0 && dentro.Size.Y > 0)
      _usado = new Rect2(recorte.Position + dentro.Position, dentro.Size);
    return _usado;
  }
}
