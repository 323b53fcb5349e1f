using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Entrada;

/// <summary>El correo y la contrasena que el formulario de acceso entrega al modelo de entrada.</summary>
internal readonly record struct CredencialesEntrada(string Correo, string Contrasena);
