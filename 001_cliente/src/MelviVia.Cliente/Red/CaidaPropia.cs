namespace MelviVia.Cliente.Red;

/// <summary>Derrota del propio personaje: clave del aviso, experiencia perdida y vencedor.</summary>
public sealed record CaidaPropia(string AvisoClave, long ExperienciaPerdida, string Vencedor);
