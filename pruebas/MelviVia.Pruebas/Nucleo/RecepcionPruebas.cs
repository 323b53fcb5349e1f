using MelviVia.Cliente.Red;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Nucleo;

public class RecepcionPruebas
{
    internal static byte[] Muere(long id)
    {
        var m = new EscritorBinario(TipoMensaje.EntidadMuere);
        m.EscribirInt64(id);
        return m.AArray();
    }

    [Fact]
    public void El_decodificador_lee_la_trama_entera_y_rechaza_lo_que_sobra()
    {
        Assert.Equal(new TramaEntidadMuere(7), DecodificadorMensajesServidor.Decodificar(Muere(7), default));
        Assert.Throws<ProtocoloMalFormadoException>(() =>
            DecodificadorMensajesServidor.Decodificar([.. Muere(7), 0], default));
    }

    [Fact]
    public void El_decodificador_lee_las_tramas_de_acceso_escritas_por_Reglas()
    {
        var escrita = MensajesAcceso.Bienvenida(new VersionProtocolo(2, 1), new MuestraReloj(10, 20, 30), "contenido");
        var bienvenida = Assert.IsType<TramaBienvenida>(
            DecodificadorMensajesServidor.Decodificar(escrita.AArray(), default));
        Assert.Equal((2, 1, "contenido", new MuestraReloj(10, 20, 30)),
            (bienvenida.Mayor, bienvenida.Menor, bienvenida.Identidad, bienvenida.Reloj));

        var sesion = new EscritorBinario(TipoMensaje.SesionIniciada);
        sesion.EscribirInt64(42);
        sesion.EscribirCadena("token");
        Assert.Equal(new TramaSesionIniciada(42, "token"),
            DecodificadorMensajesServidor.Decodificar(sesion.AArray(), default));
    }

    [Fact]
    public void Cada_tipo_tiene_un_solo_sentido_y_todo_lo_que_llega_al_cliente_tiene_decodificador()
    {
        foreach (TipoMensaje tipo in Enum.GetValues<TipoMensaje>())
        {
            bool alCliente = PoliticaRecepcionProtocolo.HaciaElCliente.Contains(tipo);
            Assert.True(alCliente ^ PoliticaRecepcionProtocolo.HaciaElServidor.Contains(tipo), tipo.ToString());
            if (!alCliente) continue;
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
        SecuelaCierre secuela = PoliticaRecepcionProtocolo.CierreDelServidor(codigo, razon, intento)!.Value;
        Assert.Equal((reconecta, conserva, !reconecta, espera),
            (secuela.ReconexionPermitida, secuela.ConservaCredenciales, secuela.EsFinal, secuela.EsperaReconexion));
        Assert.Null(PoliticaRecepcionProtocolo.CierreDelServidor(1000, "otra cosa"));
    }

    [Fact]
    public void La_tuberia_entrega_la_trama_admitida_y_para_la_de_otra_fase_con_su_diagnostico()
    {
        var recibidas = new List<TramaDelServidor>();
        var aplicador = new AplicadorFalso(recibidas.Add);

        TuberiaRecepcion.Procesar(Muere(3), FaseConexion.EnSesion, null, default, aplicador);
        var error = Assert.Throws<ProtocoloMalFormadoException>(() =>
            TuberiaRecepcion.Procesar(Muere(3), FaseConexion.Conectada, null, default, aplicador));

        Assert.Equal([new TramaEntidadMuere(3)], recibidas);
        Assert.Contains("FaseIncorrecta", error.Message);
        Assert.Contains("EntidadMuere", error.Message);
    }
}
