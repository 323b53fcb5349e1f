namespace MelviVia.Cliente.Red;

/// <summary>Fase del protocolo:
/// una trama sólo se acepta en la que casa.</summary>
internal enum FaseConexion
{
	/// <summary>Sin socket.</summary>
	Desconectada,

	/// <summary>Se está estableciendo la conexión.</summary>
	Conectando,

	/// <summary>Con el socket abierto, a la espera de la Bienvenida del servidor.
	/// Es la única fase en que se acepta una trama sin identidad: todo lo que el cliente tiene que decir antes de que el servidor se dé por enterado —anuncio de conexión y contraseña del servidor—.
	/// Mientras dura, las peticiones se dejan en la cola sin enviar.</summary>
	EsperandoBienvenida,

	/// <summary>Con el socket abierto y enterado, a la espera de iniciar sesión (sin identidad todavía).</summary>
	Conectada,

	/// <summary>Se ha perdido la conexión y se está intentando reestablecer.</summary>
	EsperandoReconexion,

	/// <summary>Con el socket abierto, enterado y pidiéndole la identidad (cuenta, carácter y mapa).</summary>
	EsperandoAutenticacion,

	/// <summary>Jugando: se han intercambiado los mensajes de bienvenida y de selección de personaje.</summary>
	EnSesion,

	/// <summary>Se ha rechazado el acceso y se contempla volver a intentarlo. Es una fase propia, y no una a la que se salta al rechazar, para que se mida el propio reintento.</summary>
	EsperandoReintento,
}
