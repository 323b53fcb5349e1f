/*
 * Unit-tests the client's connection bookkeeping without a network. NucleoAcceso is checked for
 * its queue of access requests, connection phase and head request as greetings, welcomes, sessions
 * and rejections arrive. NucleoPersonajesCliente is checked for character requests.
 * RegistroPeticiones is checked for the marks that echoes close. AmbitosSesion is checked for the
 * order in which closing a scope forgets state. A fake sender records what would have been sent,
 * and it can be made to fail.
 */
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Nucleo;

public class AccesoPruebas
{
    /// <summary>
    /// These tests only need the message type in each request, so the writer carries no body.
    /// </summary>
    static EscritorBinario Mensaje(TipoMensaje tipo) => new(tipo);

    [Fact]
    public void Saludo_y_bienvenida_dejan_la_conexion_conectada()
    {
        var acceso = new NucleoAcceso();
        var emisor = new EmisorFalso();
        acceso.Pedir(Mensaje(TipoMensaje.Hola), PeticionAcceso.Saludo, FaseConexion.EsperandoBienvenida, false, emisor);

        // A plain welcome after a greeting asks for nothing more and clears the head.
        Assert.Equal(AccionTrasBienvenida.Ninguna, acceso.RecibirBienvenida(default, emisor));
        Assert.Equal((FaseConexion.Conectada, (PeticionAcceso?)null), (acceso.Fase, acceso.Cabeza));
    }

    /// <summary>
    /// Each row gives the resume context a token or credentials, never both, and expects the
    /// matching follow-up action named as text.
    /// </summary>
    [Theory]
    [InlineData(true, false, "Reanudar")]
    [InlineData(false, true, "Reautenticar")]
    [InlineData(false, false, "AnunciarConexion")]
    public void Tras_un_reintento_la_bienvenida_reanuda_con_lo_que_queda(bool token, bool credenciales, string esperada)
    {
        var acceso = new NucleoAcceso();
        var emisor = new EmisorFalso();
        acceso.Pedir(Mensaje(TipoMensaje.Hola), PeticionAcceso.Saludo, FaseConexion.EsperandoReconexion, false, emisor);
        Assert.Equal(esperada, acceso.RecibirBienvenida(new ContextoReanudacion(true, token, credenciales), emisor).ToString());
    }

    [Fact]
    public void La_bienvenida_vacia_la_cola_y_anuncia_el_acceso_que_esperaba()
    {
        var acceso = new NucleoAcceso();
        // With a sender that fails, Pedir returns false. The access request stays queued until the
        // welcome arrives.
        Assert.False(acceso.Pedir(Mensaje(TipoMensaje.Autenticar), PeticionAcceso.Acceso,
            FaseConexion.EsperandoAutenticacion, true, new EmisorFalso(sale: false)));
        var emisor = new EmisorFalso();
        acceso.Pedir(Mensaje(TipoMensaje.Hola), PeticionAcceso.Saludo, FaseConexion.EsperandoBienvenida, false, emisor);

        Assert.Equal(AccionTrasBienvenida.AnunciarAcceso, acceso.RecibirBienvenida(default, emisor));
        // The first byte of each sent buffer is read as its message type. The greeting goes out
        // first, and the queued login is sent after the welcome.
        Assert.Equal([TipoMensaje.Hola, TipoMensaje.Autenticar], emisor.Enviados.Select(m => (TipoMensaje)m.AArray()[0]));
        // Once sent, the queued login becomes the head and sets the phase, leaving nothing
        // pending.
        Assert.Equal((PeticionAcceso.Acceso, FaseConexion.EsperandoAutenticacion, 0), (acceso.Cabeza, acceso.Fase, acceso.Pendientes));
    }

    [Fact]
    public void La_sesion_iniciada_solo_la_reclama_un_acceso_en_cabeza()
    {
        var acceso = new NucleoAcceso();
        var emisor = new EmisorFalso();
        acceso.Pedir(Mensaje(TipoMensaje.Hola), PeticionAcceso.Saludo, FaseConexion.EsperandoBienvenida, false, emisor);
        // Session started with a greeting at the head is an error and leaves the head unchanged.
        Assert.Throws<InvalidOperationException>(() => acceso.RecibirSesionIniciada(5, "token"));
        Assert.Equal(PeticionAcceso.Saludo, acceso.Cabeza);

        acceso.RecibirBienvenida(default, emisor);
        acceso.Pedir(Mensaje(TipoMensaje.Autenticar), PeticionAcceso.Acceso, FaseConexion.EsperandoAutenticacion, false, emisor);
        // After the welcome and a login request, the same id and token come back as the session
        // identity.
        Assert.Equal(new IdentidadSesion(5, "token"), acceso.RecibirSesionIniciada(5, "token"));
        Assert.Equal((FaseConexion.EnSesion, (PeticionAcceso?)null), (acceso.Fase, acceso.Cabeza));
    }

    [Fact]
    public void Un_token_rechazado_al_reconectar_pide_olvidarlo()
    {
        var acceso = new NucleoAcceso();
        acceso.Pedir(Mensaje(TipoMensaje.Reconectar), PeticionAcceso.Acceso, FaseConexion.EsperandoReconexion, false, new EmisorFalso());

        // An invalid token while reconnecting yields a rejection whose first flag is set. The
        // phase drops back to Conectada.
        Assert.Equal(new AccionTrasRechazo(true, false), acceso.RecibirRechazo(esTokenInvalido: true, hayCredenciales: true));
        Assert.Equal(FaseConexion.Conectada, acceso.Fase);
        // The first rejection consumed the only request, so a second rejection throws.
        Assert.Throws<InvalidOperationException>(() => acceso.RecibirRechazo(false, false));
    }

    [Fact]
    public void La_lista_de_personajes_responde_a_una_lista_o_una_creacion_y_el_mundo_a_la_seleccion()
    {
        var personajes = new NucleoPersonajesCliente();
        // A list with no request pending throws, but a pending creation accepts it.
        Assert.Throws<InvalidOperationException>(() => personajes.RecibirLista());
        personajes.Pedir(Mensaje(TipoMensaje.CrearPersonaje), PeticionPersonajes.Creacion, new EmisorFalso());
        Assert.Equal(PeticionPersonajes.Creacion, personajes.RecibirLista());

        // The extra argument is the character id, kept as the pending selection. Entry to the
        // world is authorised once and then throws.
        personajes.Pedir(Mensaje(TipoMensaje.SeleccionarPersonaje), PeticionPersonajes.Seleccion, new EmisorFalso(), 8);
        Assert.Equal(8, personajes.SeleccionPendiente);
        Assert.True(personajes.AutorizarEntradaMundo());
        Assert.Throws<InvalidOperationException>(() => personajes.AutorizarEntradaMundo());
    }

    [Fact]
    public void El_eco_del_reloj_cierra_la_cola_de_su_marca()
    {
        var registro = new RegistroPeticiones();
        var objetivos = registro.Cola<long?>("objetivos");
        var examenes = registro.Cola<long>("examenes");
        long primera = registro.ReservarMarca();
        long segunda = registro.ReservarMarca();
        objetivos.Apuntar(3, primera);
        examenes.Apuntar(4, segunda);

        // The first reserved mark is long.MaxValue.
        Assert.Equal(long.MaxValue, primera);
        // An echo returns the queue that holds its mark and removes that entry. A repeated echo
        // finds nothing, and the other queue keeps its entry.
        Assert.Same(examenes, registro.Eco(segunda));
        Assert.Null(registro.Eco(segunda));
        Assert.Equal((1, 0), (objetivos.Cuantas, examenes.Cuantas));
    }

    [Fact]
    public void Cerrar_la_cuenta_olvida_tambien_personaje_y_mapa_pero_no_al_reves()
    {
        var ambitos = new AmbitosSesion();
        var olvidados = new List<string>();
        ambitos.Declarar("mapa", [AmbitoSesion.Mapa], () => olvidados.Add("mapa"), "Mapa");
        ambitos.Declarar("cuenta", [AmbitoSesion.Cuenta], () => olvidados.Add("cuenta"), "Correo");

        ambitos.Cerrar(AmbitoSesion.Mapa);
        ambitos.Cerrar(AmbitoSesion.Cuenta);

        // Closing Cuenta also runs the map's forget action, before its own. Closing Mapa touches
        // only the map.
        Assert.Equal(["mapa", "mapa", "cuenta"], olvidados);
        Assert.Throws<InvalidOperationException>(() => ambitos.Permanente("ya", "Mapa"));
    }
}
