namespace MelviVia.Cliente.Render;

/// <summary>Lo que da un encargo al entregarlo: los objetos con su cantidad y la experiencia.</summary>
public sealed record RecompensaEncargo(
    string MisionId,
    IReadOnlyList<(string ObjetoId, long Cantidad)> Objetos,
    long Experiencia);
