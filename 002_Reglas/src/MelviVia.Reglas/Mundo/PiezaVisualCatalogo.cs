using System.Collections.Generic;
using System.Text.Json;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Proyeccion plana de una pieza del catalogo visual.
/// </summary>
public sealed record PiezaVisualCatalogo(string Uid, string Slug, string Asset, BancoPiezaVisual Banco, float Ancho,
    float Alto, float AnclaPiesX, float AnclaPiesY, float AnclaCeldaReglaX, float AnclaCeldaReglaY,
    IReadOnlySet<CapaVisual> Capas, int Variantes, IReadOnlyList<(int X, int Y)> HuellaBloqueada, LuzPiezaVisual Luz,
    TransicionTerrenoVisual Transicion = TransicionTerrenoVisual.Ninguna, string Categoria = "legado", string? Familia = null,
    string Estado = "normal", string FormaCanonica = "objeto", RolTopologicoVisual RolTopologico = RolTopologicoVisual.Objeto,
    ConectoresVisuales? Conectores = null, IReadOnlySet<int>? RotacionesPermitidas = null, ColorMinimapaPiezaVisual? Minimapa = null,
    JsonElement? Apoyo = null, int Periodo = 1, string? Base = null);
