namespace MelviVia.Cliente.Entrada;

/// <summary>El correo y la contraseña que el jugador pidió recordar en este equipo.</summary>
internal sealed record CredencialesRecordadas(string Correo, string Contrasena);
