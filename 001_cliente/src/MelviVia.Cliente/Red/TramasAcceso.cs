using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>Trama: el servidor saluda con su versión, su identidad de contenido, el reloj y el perfil.</summary>
internal sealed record TramaBienvenida(
    int Mayor,
    int Menor,
    string Identidad,
    MuestraReloj Reloj,
    PerfilLanzamiento? Perfil)
    : TramaDelServidor(TipoMensaje.Bienvenida);

/// <summary>Trama: el acceso se ha aceptado; la cuenta y el token para reanudar.</summary>
internal sealed record TramaSesionIniciada(
    long CuentaId,
    string TokenReconexion)
    : TramaDelServidor(TipoMensaje.SesionIniciada);

/// <summary>Trama: el servidor rechaza la petición en cabeza, con la clave del motivo.</summary>
internal sealed record TramaRechazo(
    string Clave)
    : TramaDelServidor(TipoMensaje.Rechazo);

/// <summary>Trama: el servidor expulsa al cliente, con la clave del motivo.</summary>
internal sealed record TramaExpulsado(
    string Clave)
    : TramaDelServidor(TipoMensaje.Expulsado);

/// <summary>Trama: los personajes de la cuenta.</summary>
internal sealed record TramaListaPersonajes(
    InstantaneaPersonajes Instantanea)
    : TramaDelServidor(TipoMensaje.ListaPersonajes);
