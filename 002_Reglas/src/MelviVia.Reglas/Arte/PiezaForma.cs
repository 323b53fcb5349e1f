namespace MelviVia.Reglas.Arte;

// Forma de una pieza del pincel: los puntos de su poligono y si es sombra.
public readonly record struct PiezaForma(float[] Puntos, bool Sombra = false);
