namespace MelviVia.Cliente.Red;

/// <summary>Ámbito del trabajo en curso. Decide cómo y cuándo se reintenta —reanudando en el mismo lugar o partiendo de cero— y a quién se avisa de «de acuerdo» o «falló».</summary>
public enum AmbitoSesion
{
	/// <summary>Sólo la conexión: no hay identidad que reanudar y basta reconectar.</summary>
	Conexion,

	/// <summary>Entrar o crear una cuenta. Si se pierde la conexión el jugador vuelve a introducir sus datos.</summary>
	Cuenta,

	/// <summary>Elegir el personaje con la sesión abierta.</summary>
	Personaje,

	/// <summary>Jugar el mapa con su personaje. Es el único caso que se reanuda donde estaba.</summary>
	Mapa,

	/// <summary>El intento de acceso en curso: termina al iniciarse la sesión o al cerrarse el socket. No guarda estado propio; avisa a la interfaz.</summary>
	Login,
}
