/*
 * Tests the client's reception path: the gate that judges a frame by its first byte against the
 * connection phase and pending access request, the decoder that turns bytes into TramaDelServidor
 * records, and the pipeline that chains both before handing the frame to an applier. It also
 * covers the policy for server closes, the per-frame message budget and redraw coalescing. Frames
 * come from the shared Reglas writers, so writer and reader are checked against each other.
 */
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Nucleo;

public class RecepcionPruebas
{
    [Fact]
    public void El_decodificador_lee_la_trama_entera_y_rechaza_lo_que_sobra()
    {
        Assert.Equal(new TramaEntidadMuere(7), DecodificadorMensajesServidor.Decodificar(MensajesMundo.Muere(7).AArray(), default));
        // One extra zero byte after a valid death frame is rejected, so the decoder must consume
        // the frame exactly.
        Assert.Throws<ProtocoloMalFormadoException>(() =>
            DecodificadorMensajesServidor.Decodificar([.. MensajesMundo.Muere(7).AArray(), 0], default));
    }

    [Fact]
    public void El_decodificador_lee_las_tramas_de_acceso_escritas_por_Reglas()
    {
        var escrita = MensajesAcceso.Bienvenida(reloj: new MuestraReloj(10, 20, 30));
        var bienvenida = Assert.IsType<TramaBienvenida>(
            DecodificadorMensajesServidor.Decodificar(escrita.AArray(), default));
        // The version carried in the welcome must pass the protocol's own check.
        Assert.True(Protocolo.Comprobar(new VersionProtocolo(bienvenida.Mayor, bienvenida.Menor)).Aceptado);
        Assert.Equal((IdentidadContenido.Cliente, new MuestraReloj(10, 20, 30), PerfilLanzamiento.Completo),
            (bienvenida.Identidad, bienvenida.Reloj, bienvenida.Perfil));

        Assert.Equal(new TramaSesionIniciada(42, "token"),
            DecodificadorMensajesServidor.Decodificar(MensajesAcceso.SesionIniciada(42, "token").AArray(), default));
    }

    [Fact]
    public void Cada_tipo_tiene_un_solo_sentido_y_todo_lo_que_llega_al_cliente_tiene_decodificador()
    {
        foreach (TipoMensaje tipo in Enum.GetValues<TipoMensaje>())
        {
            bool alCliente = PoliticaRecepcionProtocolo.HaciaElCliente.Contains(tipo);
            // Each type belongs to exactly one direction; the XOR fails if a type is in both sets
            // or in neither.
            Assert.True(alCliente ^ PoliticaRecepcionProtocolo.HaciaElServidor.Contains(tipo), tipo.ToString());
            if (!alCliente) continue;
            // A lone type byte may still fail for lack of a body; only the missing-decoder message
            // counts as a failure here.
            Exception? fallo = Record.Exception(() => DecodificadorMensajesServidor.Decodificar([(byte)tipo], default));
            Assert.DoesNotContain("no tiene decodificador", fallo?.Message ?? "");
        }
    }

    [Theory]
    [InlineData(TipoMensaje.EntidadMuere, "EnSesion", null, "Aceptada")]
    [InlineData(TipoMensaje.Hola, "EnSesion", null, "SentidoInvertido")]
    [InlineData((TipoMensaje)5, "EnSesion", null, "TipoDesconocido")]
    [InlineData(TipoMensaje.EntidadMuere, "Conectada", null, "FaseIncorrecta")]
    [InlineData(TipoMensaje.SesionIniciada, "EnSesion", "Acceso", "FaseIncorrecta")]
    [InlineData(TipoMensaje.Bienvenida, "EsperandoBienvenida", "Saludo", "Aceptada")]
    [InlineData(TipoMensaje.Bienvenida, "EsperandoAutenticacion", "Acceso", "CorrelacionIncorrecta")]
    [InlineData(TipoMensaje.SesionIniciada, "EsperandoAutenticacion", "Acceso", "Aceptada")]
    [InlineData(TipoMensaje.Rechazo, "Conectada", null, "CorrelacionIncorrecta")]
    [InlineData(TipoMensaje.Rechazo, "EnSesion", null, "Aceptada")]
    public void La_compuerta_admite_cada_trama_solo_en_su_fase_y_correlacion(
        TipoMensaje tipo, string fase, string? cabeza, string esperado)
    {
        VeredictoTrama veredicto = PoliticaRecepcionProtocolo.Evaluar(
            [(byte)tipo], Enum.Parse<FaseConexion>(fase), cabeza is null ? null : Enum.Parse<PeticionAcceso>(cabeza));
        Assert.Equal(esperado, veredicto.ToString());
    }

    [Fact]
    public void La_compuerta_rechaza_la_trama_vacia() =>
        Assert.Equal(VeredictoTrama.TramaVacia, PoliticaRecepcionProtocolo.Evaluar([], FaseConexion.EnSesion, null));

    [Theory]
    [InlineData(4008, "", 0, true, true, 5.0)]
    [InlineData(4010, "", 0, true, true, 3.0)]
    [InlineData(4009, "", 1, true, true, 10.0)]
    [InlineData(4009, "", 9, true, true, 30.0)]
    [InlineData(1000, "red.error.inactividad", 0, true, true, 0.0)]
    [InlineData(1000, "sesion.aviso.contrasena_cambiada", 0, false, false, 0.0)]
    [InlineData(4001, "sesion.expulsado.otra_sesion", 0, false, false, 0.0)]
    public void Los_cierres_del_servidor_deciden_reconexion_credenciales_y_espera(
        int codigo, string razon, int intento, bool reconecta, bool conserva, double espera)
    {
        // Every row expects EsFinal to be the opposite of ReconexionPermitida.
        SecuelaCierre secuela = PoliticaRecepcionProtocolo.CierreDelServidor(codigo, razon, intento)!.Value;
        Assert.Equal((reconecta, conserva, !reconecta, espera),
            (secuela.ReconexionPermitida, secuela.ConservaCredenciales, secuela.EsFinal, secuela.EsperaReconexion));
        // A 1000 close with an unrecognised reason yields null instead of a consequence.
        Assert.Null(PoliticaRecepcionProtocolo.CierreDelServidor(1000, "otra cosa"));
    }

    [Fact]
    public void La_tuberia_entrega_la_trama_admitida_y_para_la_de_otra_fase_con_su_diagnostico()
    {
        var recibidas = new List<TramaDelServidor>();
        var aplicador = new AplicadorFalso(recibidas.Add);

        TuberiaRecepcion.Procesar(MensajesMundo.Muere(3).AArray(), FaseConexion.EnSesion, null, default, aplicador);
        // The same frame in Conectada throws instead of reaching the applier, and the message
        // names both the verdict and the type.
        var error = Assert.Throws<ProtocoloMalFormadoException>(() =>
            TuberiaRecepcion.Procesar(MensajesMundo.Muere(3).AArray(), FaseConexion.Conectada, null, default, aplicador));

        Assert.Equal([new TramaEntidadMuere(3)], recibidas);
        Assert.Contains("FaseIncorrecta", error.Message);
        Assert.Contains("EntidadMuere", error.Message);
    }

    [Fact]
    public void El_presupuesto_corta_el_lote_al_llegar_al_maximo_y_cuenta_los_fotogramas_con_pendientes()
    {
        // The injected clock always returns zero, so the elapsed time in the metric is zero.
        var presupuesto = new PresupuestoRecepcionCliente(maximoMensajes: 2, reloj: () => TimeSpan.Zero);
        presupuesto.Comenzar();
        presupuesto.Registrar(10);
        Assert.True(presupuesto.PuedeProcesar);
        presupuesto.Registrar(10);
        // Two registered messages reach maximoMensajes 2, so the batch stops.
        Assert.False(presupuesto.PuedeProcesar);
        presupuesto.Finalizar(pendientes: 3);
        // The metric holds 2 messages, 20 summed from the two registrations, zero time, 3 pending
        // and a count of 1 for this batch left with pending work.
        Assert.Equal(new MetricaRecepcionCliente(2, 20, TimeSpan.Zero, 3, 1), presupuesto.UltimoLote);
    }

    [Fact]
    public void Los_cambios_de_mundo_de_un_lote_se_repintan_una_sola_vez_al_cerrarlo()
    {
        var coalescedor = new CoalescedorCambioMundo();
        // Outside a batch a mark asks for an immediate redraw.
        Assert.True(coalescedor.Marcar());
        coalescedor.ComenzarLote();
        // Inside a batch marks return false and only closing the batch reports the redraw; a batch
        // without marks reports none.
        Assert.Equal((false, false, true), (coalescedor.Marcar(), coalescedor.Marcar(), coalescedor.FinalizarLote()));
        coalescedor.ComenzarLote();
        Assert.False(coalescedor.FinalizarLote());
    }
}
