/*
 * Describes placed visual props and roof rectangles. Instancia and CapaOrigen are left out of
 * JSON, and Tejado is written only when true.
 */
using System.Text.Json.Serialization;

namespace MelviVia.Reglas.Mundo;

public sealed record PropVisual(string Pieza, string Asset, BancoPiezaVisual Banco, CapaVisual Capa, float X, float Y, float Ancho, float Alto, float AnclaPiesX, float AnclaPiesY, int Variante, int RotacionCuartos = 0, [property: JsonIgnore] string Instancia = "", [property: JsonIgnore] string CapaOrigen = "", [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Tejado = false);
/// <summary>
/// Contiene excludes the right and bottom edges. Cubre includes them and only accepts props flagged
/// Tejado.
/// </summary>
public sealed record TejadoVisual(int X, int Y, int Ancho, int Alto) { public bool Contiene(int x, int y) => x >= X && x < X + Ancho && y >= Y && y < Y + Alto; public bool Cubre(PropVisual prop) => prop.Tejado && prop.X >= X && prop.X <= X + Ancho && prop.Y >= Y && prop.Y <= Y + Alto; }
