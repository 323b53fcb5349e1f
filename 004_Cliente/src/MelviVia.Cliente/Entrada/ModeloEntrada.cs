using System;
using String = string;
using System.Linq;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// La maquina de la entrada del cliente, apartada de la pantalla y de la red: sigue las fases desde la conexion hasta el mundo, rechaza las transiciones fuera de orden y devuelve a la aplicacion la accion que debe ejecutar.
/// </summary>
internal sealed class ModeloEntrada
{
    /// <summary>
    /// Empty means no password. CredencialesActuales and TieneContrasena both test for emptiness.
    /// </summary>
    private string? _contrasena = String.Empty;
    private bool _tieneToken;
    /// <summary>
    /// For character ids, zero means none.
    /// </summary>
    private long _personajePendiente;
    private long _personajeEnMundo;

    /// <summary>El personaje que estaba en el mundo cuando se perdio la conexion, para volver a entrar con el al reanudar.</summary>
    private long _personajeParaReanudar;

    /// <summary>Que la lista que llegue no borre el motivo del salto atras sino que lo herede.</summary>
    private bool _conservarErrorAlActualizarLista;

    /// <summary>El personaje recien creado con el que entrar en cuanto se publique su lista.</summary>
    private long _recienCreadoParaEntrar;

    /// <summary>Que la autenticacion en curso nazca de una reanudacion armada, no de Autenticar a secas.</summary>
    private bool _reanudarTrasAutenticar;

    /// <summary>El estado que toca mostrar ahora. La pantalla se redibuja de el en cada cambio y no decide ninguna transicion por su cuenta.</summary>
    internal EstadoEntrada Estado { get; private set; } = new(
        FaseEntrada.Conectando,
        String.Empty,
        ErrorClave: null,
        Personajes: null,
        TieneContrasena: false,
        TieneToken: false);

    /// <summary>La conexion se establecio: ya se puede registrar o autenticar.</summary>
    internal void ConexionLista()
    {
        // Repeated or late connection notices outside Conectando are ignored.
        if (Estado.Fase != FaseEntrada.Conectando)
        {
            return;
        }
        Publicar(FaseEntrada.Acceso, errorClave: null);
    }

    /// <summary>Guarda las credenciales y pide el registro. No toca la pantalla: la aplicacion manda el mensaje que esta accion devuelve.</summary>
    internal AccionEntrada Registrar(String correo, String contrasena)
    {
        ExigirFase(FaseEntrada.Acceso);
        GuardarCredenciales(correo, contrasena);
        Publicar(FaseEntrada.Registrando, errorClave: null);
        return AccionEntrada.Registrar;
    }

    /// <summary>Guarda las credenciales y pide la autenticacion. La contrasena se queda en memoria hasta que la sesion se confirma.</summary>
    internal AccionEntrada Autenticar(String correo, String contrasena)
    {
        ExigirFase(FaseEntrada.Acceso);
        GuardarCredenciales(correo, contrasena);
        Publicar(FaseEntrada.Autenticando, errorClave: null);
        return AccionEntrada.Autenticar;
    }

    /// <summary>El servidor confirmo el alta: se entra por el mismo camino de siempre --autenticacion con las credenciales guardadas--, de modo que la pantalla no tiene un segundo camino hacia el mundo.</summary>
    internal AccionEntrada RegistroConfirmado()
    {
        // The password is kept here because the follow-up authentication reuses it.
        ExigirFase(FaseEntrada.Registrando);
        Publicar(FaseEntrada.Autenticando, errorClave: null);
        return AccionEntrada.Autenticar;
    }

    /// <summary>Las credenciales tal como estan guardadas. Null si no hay contrasena que repetir.</summary>
    internal CredencialesEntrada? CredencialesActuales() => String.IsNullOrEmpty(_contrasena) ? null : new CredencialesEntrada(Estado.Correo, _contrasena!);

    /// <summary>Sesion aceptada: se guarda el token y se olvida la contrasena. Si es una reanudacion con personaje en el mundo se vuelve a entrar con el; si no, se pide la lista de personajes de la cuenta.</summary>
    internal AccionEntrada SesionConfirmada()
    {
        var fase = Estado.Fase;
        // Registrando is also accepted, although RegistroConfirmado normally moves to Autenticando
        // first.
        if (!(fase is FaseEntrada.Registrando or FaseEntrada.Autenticando || fase == FaseEntrada.Reanudando))
        {
            throw new InvalidOperationException($"una sesion no puede confirmarse durante {Estado.Fase}.");
        }
        _tieneToken = true;
        _contrasena = String.Empty;
        // The flag is consumed either way, so a later plain login does not resume.
        var reanudarTras = Estado.Fase == FaseEntrada.Reanudando || _reanudarTrasAutenticar;
        _reanudarTrasAutenticar = false;
        // Example: resuming with character 20 in the world sets pending to 20 and returns
        // SeleccionarPersonaje. With 0, the list is requested instead.
        if (reanudarTras && _personajeParaReanudar > 0)
        {
            _personajePendiente = _personajeParaReanudar;
            _personajeParaReanudar = 0;
            Publicar(FaseEntrada.Entrando, errorClave: null);
            return AccionEntrada.SeleccionarPersonaje;
        }
        _personajeParaReanudar = 0;
        _conservarErrorAlActualizarLista = false;
        // The old list is dropped so a stale one is not shown while loading.
        Publicar(FaseEntrada.CargandoPersonajes, errorClave: null, conservarPersonajes: false);
        return AccionEntrada.PedirPersonajes;
    }

    /// <summary>Llego la lista de personajes de la cuenta. Solo se aplica mientras se cargan personajes o se crea uno; devuelve si se aplico.</summary>
    internal bool PersonajesRecibidos(InstantaneaPersonajes personajes)
    {
        ArgumentNullException.ThrowIfNull(personajes);
        if (Estado.Fase is not (FaseEntrada.CargandoPersonajes or FaseEntrada.Creando))
        {
            return false;
        }
        var conservarError = _conservarErrorAlActualizarLista;
        _conservarErrorAlActualizarLista = false;
        // Only a list arriving during Creando arms automatic entry; a RecienCreadoId of 0 leaves
        // it disarmed.
        _recienCreadoParaEntrar = Estado.Fase == FaseEntrada.Creando ? personajes.RecienCreadoId : 0;
        // After a rejection while entering, the reason is carried once into Seleccion.
        var errorClave = conservarError ? Estado.ErrorClave : null;
        Publicar(FaseEntrada.Seleccion, errorClave, personajes);
        return true;
    }

    /// <summary>Si hay un personaje recien creado en la lista publicada, entra con el. La espera se desarma en cualquier caso.</summary>
    internal AccionEntrada EntrarConElRecienCreado()
    {
        var id = _recienCreadoParaEntrar;
        _recienCreadoParaEntrar = 0;
        // The id must still be in the published list, or nothing happens.
        if (id <= 0 || Estado.Fase != FaseEntrada.Seleccion || Estado.Personajes is null || !Estado.Personajes.Personajes.Any(p => p.Id == id))
        {
            return AccionEntrada.Ninguna;
        }
        return Seleccionar(id);
    }

    /// <summary>Pasa de la seleccion a la pantalla de crear personaje sin mandar nada.</summary>
    internal void ComenzarCreacion()
    {
        ExigirFase(FaseEntrada.Seleccion);
        Publicar(FaseEntrada.EditandoCreacion, errorClave: null);
    }

    /// <summary>La creacion se cancela sin mandar nada y se vuelve a la seleccion con la lista ya recibida.</summary>
    internal void CancelarCreacion()
    {
        ExigirFase(FaseEntrada.EditandoCreacion);
        Publicar(FaseEntrada.Seleccion, errorClave: null);
    }

    /// <summary>Entra en Creando y pide mandar la creacion: la ventana deja de atender clics hasta que llegue la respuesta.</summary>
    internal AccionEntrada Crear(PeticionCrearPersonaje peticion)
    {
        ArgumentNullException.ThrowIfNull(peticion);
        ExigirFase(FaseEntrada.EditandoCreacion);
        Publicar(FaseEntrada.Creando, errorClave: null);
        return AccionEntrada.CrearPersonaje;
    }

    /// <summary>Entra con el personaje indicado siempre que pertenezca a la lista recibida: el identificador no se toma a ciegas.</summary>
    internal AccionEntrada Seleccionar(long personajeId)
    {
        ExigirFase(FaseEntrada.Seleccion);
        if (personajeId <= 0 || Estado.Personajes is null || !Estado.Personajes.Personajes.Any(p => p.Id == personajeId))
        {
            throw new ArgumentOutOfRangeException(nameof(personajeId), "el personaje debe pertenecer a la lista publicada.");
        }
        _personajePendiente = personajeId;
        Publicar(FaseEntrada.Entrando, errorClave: null);
        return AccionEntrada.SeleccionarPersonaje;
    }

    /// <summary>El personaje con el que se esta entrando; cero fuera de Entrando.</summary>
    internal long PersonajeEntrando => Estado.Fase == FaseEntrada.Entrando ? _personajePendiente : 0;

    /// <summary>El mundo confirmo la entrada: el personaje pendiente queda en el mundo y la entrada se oculta.</summary>
    internal void MundoConfirmado()
    {
        ExigirFase(FaseEntrada.Entrando);
        _personajeEnMundo = _personajePendiente;
        _personajePendiente = 0;
        Publicar(FaseEntrada.Oculta, errorClave: null);
    }

    /// <summary>La conexion se perdio. Con token se reanuda recordando el personaje en el mundo; sin el, un registro o una autenticacion en curso siguen en su fase y lo demas vuelve a conectar.</summary>
    internal AccionEntrada ConexionPerdida()
    {
        // With a token, every phase goes to Reanudando. The pending character is dropped and the
        // one in the world is kept for the resume.
        if (_tieneToken)
        {
            _personajeParaReanudar = _personajeEnMundo;
            _personajePendiente = 0;
            Publicar(FaseEntrada.Reanudando, errorClave: null);
            return AccionEntrada.Reconectar;
        }
        var fase = Estado.Fase;
        if (fase is FaseEntrada.Registrando or FaseEntrada.Autenticando)
        {
            // The phase is republished unchanged, which only clears the error.
            Publicar(Estado.Fase, errorClave: null);
            return AccionEntrada.Ninguna;
        }
        Publicar(FaseEntrada.Conectando, errorClave: null);
        return AccionEntrada.Ninguna;
    }

    /// <summary>El servidor avisa de que se reinicia. La accion es la misma que una caida; la diferencia es el letrero, que avisa de que el servidor se esta reiniciando.</summary>
    internal AccionEntrada ReinicioDelServidor()
    {
        var accion = ConexionPerdida();
        // The notice is set after ConexionPerdida has published, so it lands on the final state.
        Estado = Estado with { AvisoClave = "red.aviso.servidor_reiniciando" };
        return accion;
    }

    /// <summary>Cambia el letrero de la espera sin mudar de fase. Solo lo cambia si ya habia uno.</summary>
    internal void CambiarAvisoDeLaEspera(String clave)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clave);
        // If no notice is showing, the call does nothing.
        if (Estado.AvisoClave is null)
        {
            return;
        }
        Estado = Estado with { AvisoClave = clave };
    }

    /// <summary>Durante una reanudacion, vuelve a autenticar con las credenciales dadas si el correo es el mismo: olvida el token y al confirmarse la sesion reanuda con el personaje que estaba en el mundo.</summary>
    internal AccionEntrada ReautenticarTrasReinicio(String correo, String contrasena)
    {
        if (Estado.Fase != FaseEntrada.Reanudando
            || String.IsNullOrWhiteSpace(correo) || String.IsNullOrWhiteSpace(contrasena)
            || !String.Equals(correo.Trim(), Estado.Correo.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return AccionEntrada.Ninguna;
        }
        // The token is dropped so the published state shows none. The flag makes SesionConfirmada
        // resume even though the phase will be Autenticando.
        _tieneToken = false;
        GuardarCredenciales(correo, contrasena);
        _reanudarTrasAutenticar = true;
        Publicar(FaseEntrada.Autenticando, errorClave: null);
        return AccionEntrada.Autenticar;
    }

    /// <summary>Vuelve al acceso con el motivo del rechazo y la contrasena borrada.</summary>
    internal void RegistroRechazado(String motivoClave)
    {
        ExigirFase(FaseEntrada.Registrando);
        OlvidarSecretos();
        Publicar(FaseEntrada.Acceso, motivoClave);
    }

    /// <summary>El servidor rechazo lo ultimo que se mando. Segun la fase se vuelve al acceso, a la creacion o a pedir otra vez la lista conservando el motivo.</summary>
    internal AccionEntrada RechazoRecibido(String motivoClave)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(motivoClave);
        switch (Estado.Fase)
        {
            case FaseEntrada.Registrando:
                RegistroRechazado(motivoClave);
                return AccionEntrada.Ninguna;
            case FaseEntrada.Creando:
                Publicar(FaseEntrada.EditandoCreacion, motivoClave);
                return AccionEntrada.Ninguna;
            case FaseEntrada.Entrando:
                // A rejection while entering forgets every character id and keeps the reason
                // across the list reload.
                _personajePendiente = 0;
                _personajeEnMundo = 0;
                _personajeParaReanudar = 0;
                _conservarErrorAlActualizarLista = true;
                Publicar(FaseEntrada.CargandoPersonajes, motivoClave, conservarPersonajes: false);
                return AccionEntrada.PedirPersonajes;
            // Every other phase, including Autenticando and Reanudando, returns to access.
            default:
                AccesoFallido(motivoClave);
                return AccionEntrada.Ninguna;
        }
    }

    /// <summary>La autenticacion con el token fue rechazada: se pasa al acceso con aviso y sin credenciales guardadas.</summary>
    internal void TokenRechazado(String motivoClave) => AccesoFallido(motivoClave);

    /// <summary>Se vuelve al acceso con el aviso, sin secretos ni personajes recordados.</summary>
    internal void AccesoFallido(String motivoClave)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(motivoClave);
        OlvidarSecretos();
        _personajePendiente = 0;
        _personajeEnMundo = 0;
        _personajeParaReanudar = 0;
        _conservarErrorAlActualizarLista = false;
        _reanudarTrasAutenticar = false;
        // Only the email survives; the list and both secret flags are dropped.
        Estado = new EstadoEntrada(FaseEntrada.Acceso, Estado.Correo, motivoClave, Personajes: null, TieneContrasena: false, TieneToken: false);
    }

    /// <summary>Se borran el token y la contrasena.</summary>
    internal void OlvidarSecretos()
    {
        _contrasena = String.Empty;
        _tieneToken = false;
    }

    private void GuardarCredenciales(String correo, String contrasena)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(correo);
        ArgumentException.ThrowIfNullOrWhiteSpace(contrasena);
        _contrasena = contrasena;
        Estado = Estado with { Correo = correo };
    }

    // Los personajes se conservan entre las fases que los muestran, salvo que se pida lo contrario.
    private void Publicar(FaseEntrada fase, String? errorClave, InstantaneaPersonajes? personajes = null, Boolean conservarPersonajes = true) =>
        Estado = new EstadoEntrada(
            fase,
            Estado.Correo,
            errorClave,
            conservarPersonajes ? personajes ?? Estado.Personajes : personajes,
            !String.IsNullOrEmpty(_contrasena),
            _tieneToken);

    /// <summary>
    /// A phase mismatch always throws InvalidOperationException.
    /// </summary>
    private void ExigirFase(FaseEntrada fase)
    {
        if (Estado.Fase != fase)
        {
            throw new InvalidOperationException($"la operacion exige la fase {fase}, no {Estado.Fase}.");
        }
    }
}
