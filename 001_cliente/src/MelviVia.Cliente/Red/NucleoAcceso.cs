using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>
/// El protocolo de acceso del cliente: que peticiones han salido ya al servidor, cuales esperan en la cola
/// porque no se pudieron enviar y que hacer con cada respuesta que llega.
/// </summary>
internal sealed partial class NucleoAcceso
{
    // Encolado cuando un envio no se pudo hacer: se manda tal cual se genero. <c>FaseAlSalir</c> es a que
    // fase salta el cliente al vaciarlo.
    private readonly record struct Pendiente(EscritorBinario Mensaje, PeticionAcceso Proposito, FaseConexion? FaseAlSalir);

    /// <summary>
    /// Keeps send order; VaciarCola always sends from index 0.
    /// </summary>
    private readonly List<Pendiente> _pendientes = new();

    // En vuelo por socket: lo que ya salio al servidor y aun no recibio su respuesta. El servidor responde en
    // orden, asi que la respuesta se asigna por la cabeza de esta cola.
    private readonly List<PeticionAcceso> _enVuelo = new();

    internal FaseConexion Fase { get; private set; }

    /// <summary>El servidor ha puesto esta conexion en cuarentena.</summary>
    internal bool EnCuarentena { get; private set; }

    /// <summary>Cuantas peticiones hay en espera.</summary>
    internal int Pendientes => _pendientes.Count;

    /// <summary>Cuantas de ellas llevan secretos: las altas y los accesos.</summary>
    internal int SecretosPendientes => _pendientes.Count(p => p.Proposito is PeticionAcceso.Alta or PeticionAcceso.Acceso);

    /// <summary>Hay algo esperando a partir.</summary>
    internal bool HayPendientes => _pendientes.Count > 0;

    internal int AltasEnVuelo => ContarEnVuelo(PeticionAcceso.Alta);

    internal int AltasEnCola => ContarEnCola(PeticionAcceso.Alta);

    internal bool AccesoEnVuelo => ContarEnVuelo(PeticionAcceso.Acceso) > 0;

    /// <summary>Lo que espera la respuesta que va a llegar: quien la reclama.</summary>
    internal PeticionAcceso? Cabeza => _enVuelo.Count > 0 ? _enVuelo[0] : null;

    internal void IrA(FaseConexion fase)
    {
        Fase = fase;
    }

    internal void SocketNuevo()
    {
        // Pending requests are kept for the new socket; only in-flight ones are dropped, because
        // their replies can no longer arrive.
        _enVuelo.Clear();

        // Un socket nuevo deja atras la cuarentena del anterior.
        EnCuarentena = false;

        Fase = FaseConexion.Conectando;
    }

    internal void SocketCaido()
    {
        // Solo lo que estaba en vuelo: los pendientes siguen en la cola para el socket siguiente.
        _enVuelo.Clear();
    }

    internal void Olvidar()
    {
        _enVuelo.Clear();
        _pendientes.Clear();
    }

    internal void Cuarentena()
    {
        _enVuelo.Clear();
        EnCuarentena = true;
    }

    /// <summary>
    /// Manda un mensaje. Si no sale por el socket y <paramref name="encolarSiFalla"/> lo pide, queda en los
    /// pendientes.
    /// </summary>
    internal bool Pedir(
        EscritorBinario mensaje,
        PeticionAcceso proposito,
        FaseConexion? faseAlSalir,
        bool encolarSiFalla,
        IEmisorTramas emisor)
    {
        ArgumentNullException.ThrowIfNull(mensaje);
        ArgumentNullException.ThrowIfNull(emisor);

        // Only a successful send is recorded in flight and can change the phase. On failure the
        // phase is unchanged. If encolarSiFalla is false, the message is lost.
        if (emisor.Enviar(mensaje))
        {
            Anotar(proposito, faseAlSalir);

            return true;
        }

        if (encolarSiFalla)
            _pendientes.Add(new Pendiente(mensaje, proposito, faseAlSalir));

        return false;
    }

    /// <summary>
    /// Manda los pendientes contra el socket. Si alguno no sale, para: lo que quedaba sigue en la cola.
    /// </summary>
    internal ResultadoVaciado VaciarCola(IEmisorTramas emisor)
    {
        ArgumentNullException.ThrowIfNull(emisor);

        int enviados = 0;
        bool altaEnviada = false;
        bool accesoEnviado = false;

        while (_pendientes.Count > 0)
        {
            Pendiente siguiente = _pendientes[0];

            // Stops at the first failure so that order is preserved. An entry leaves the queue
            // only after it has actually gone out.
            if (!emisor.Enviar(siguiente.Mensaje)) break;

            _pendientes.RemoveAt(0);
            Anotar(siguiente.Proposito, siguiente.FaseAlSalir);

            if (siguiente.Proposito == PeticionAcceso.Alta) altaEnviada = true;

            if (siguiente.Proposito == PeticionAcceso.Acceso) accesoEnviado = true;

            enviados++;
        }

        return new ResultadoVaciado(enviados, _pendientes.Count, altaEnviada, accesoEnviado);
    }

    internal PeticionAcceso? ConsumirBienvenida() => ConsumirCabezaSi(static p => p is PeticionAcceso.Alta or PeticionAcceso.Saludo);

    internal bool ConsumirSesionIniciada() => ConsumirCabezaSi(static p => p == PeticionAcceso.Acceso) is not null;

    /// <summary>Lo reclama cualquier peticion en vuelo.</summary>
    internal PeticionAcceso? ConsumirRechazo() => ConsumirCabezaSi(static _ => true);

    /// <summary>Saca la cabeza en vuelo si <paramref name="contesta"/> la acepta.</summary>
    private PeticionAcceso? ConsumirCabezaSi(Func<PeticionAcceso, bool> contesta)
    {
        // Only the head may be matched. A reply that does not fit leaves _enVuelo untouched and
        // returns null.
        if (Cabeza is not { } cabeza || !contesta(cabeza))
            return null;

        _enVuelo.RemoveAt(0);

        return cabeza;
    }

    internal AccionTrasBienvenida RecibirBienvenida(ContextoReanudacion contexto, IEmisorTramas emisor)
    {
        PeticionAcceso proposito = ConsumirBienvenida()
            ?? throw new InvalidOperationException(
                "llego una Bienvenida sin saludo ni alta en cabeza que la reclamara; la correlacion tenia que haberla parado antes de aplicar.");

        bool altaDelVaciado = false;

        // The queue is drained before the reply is interpreted, because queued requests can change
        // the outcome.
        if (HayPendientes)
        {
            ResultadoVaciado vaciado = VaciarCola(emisor);

            // Lo que no salio sigue en la cola y este socket se da por perdido.
            if (!vaciado.TodoSalio)
                return AccionTrasBienvenida.PerderSocket;

            // A sent access takes precedence over everything else, including a confirmed
            // registration.
            if (vaciado.AccesoEnviado) return AccionTrasBienvenida.AnunciarAcceso;

            altaDelVaciado = vaciado.AltaEnviada;
        }

        if (proposito == PeticionAcceso.Alta)
            return AccionTrasBienvenida.RegistroConfirmado;

        // If a registration went out in the drain, resuming is skipped and the greeting just moves
        // to Conectada.
        if (proposito == PeticionAcceso.Saludo && !altaDelVaciado)
        {
            // On a retry, a token is tried before credentials. With neither, the client announces
            // the connection again.
            if (contexto.EsReintento && contexto.HayToken) return AccionTrasBienvenida.Reanudar;

            if (contexto.EsReintento && contexto.HayCredenciales) return AccionTrasBienvenida.Reautenticar;

            if (contexto.EsReintento)
            {
                Fase = FaseConexion.Conectada;

                return AccionTrasBienvenida.AnunciarConexion;
            }
        }

        if (proposito == PeticionAcceso.Saludo)
            Fase = FaseConexion.Conectada;

        return AccionTrasBienvenida.Ninguna;
    }

    internal AccionTrasRechazo RecibirRechazo(bool esTokenInvalido, bool hayCredenciales, bool trasReinicio = false, bool esServidorLleno = false)
    {
        PeticionAcceso? proposito = ConsumirRechazo();

        // Sin nada en vuelo y en sesion, el rechazo no responde a ninguna peticion de acceso.
        bool esRechazoDeJuego = proposito is null && Fase == FaseConexion.EnSesion;

        if (proposito is null && Fase != FaseConexion.EnSesion)
            throw new InvalidOperationException(
                $"llego un Rechazo sin saludo, alta ni acceso en cabeza que lo reclamara, y en fase {Fase} no hay juego del que venga un " +
                "rechazo generico; la correlacion tenia que haberlo parado antes de aplicar.");

        if (proposito == PeticionAcceso.Alta)
        {
            // Con un acceso aun en vuelo la fase la fija su respuesta.
            if (!AccesoEnVuelo && Fase != FaseConexion.EnSesion) Fase = FaseConexion.Conectada;

            return new AccionTrasRechazo(false, false, false, false);
        }

        // Rearming applies only to an access rejected during reconnection because of an invalid
        // token. Recovering with credentials also requires trasReinicio.
        bool fueReconexion = proposito == PeticionAcceso.Acceso && Fase == FaseConexion.EsperandoReconexion;
        bool rearmar = fueReconexion && esTokenInvalido;
        bool recuperarConCredenciales = rearmar && trasReinicio;
        bool reintentarLleno = proposito == PeticionAcceso.Acceso && trasReinicio && esServidorLleno;

        // Un rechazo en sesion no saca al cliente de ella.
        if (Fase != FaseConexion.EnSesion) Fase = FaseConexion.Conectada;

        return new AccionTrasRechazo(rearmar, esRechazoDeJuego, recuperarConCredenciales, reintentarLleno);
    }

    internal IdentidadSesion RecibirSesionIniciada(long cuentaId, string tokenReconexion)
    {
        if (!ConsumirSesionIniciada())
            throw new InvalidOperationException(
                "llego una SesionIniciada sin un Acceso en cabeza que la reclamara; la correlacion tenia que haberla parado antes de aplicar.");

        Fase = FaseConexion.EnSesion;

        return new IdentidadSesion(cuentaId, tokenReconexion);
    }

    private void Anotar(PeticionAcceso proposito, FaseConexion? faseAlSalir)
    {
        // Appended in the same order as sent, because replies are matched by the head of _enVuelo.
        _enVuelo.Add(proposito);

        if (faseAlSalir is { } fase)
            Fase = fase;
    }

    private int ContarEnVuelo(PeticionAcceso proposito)
    {
        int total = 0;

        foreach (PeticionAcceso peticion in _enVuelo)
            if (peticion == proposito) total++;

        return total;
    }

    private int ContarEnCola(PeticionAcceso proposito)
    {
        int total = 0;

        foreach (Pendiente pendiente in _pendientes)
            if (pendiente.Proposito == proposito) total++;

        return total;
    }
}
