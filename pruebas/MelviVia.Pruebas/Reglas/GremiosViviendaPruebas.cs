/*
 * Tests guild, group and housing rules and that their requests and data frames survive a write and
 * read through the binary format. Releer reads the type byte, hands it with the reader to a
 * module's LeerPeticion, and checks that nothing remains, so each round trip also proves the
 * reader consumes exactly what the writer wrote.
 */
using MelviVia.Reglas.Gremios;
using MelviVia.Reglas.Grupos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Reglas;

public class GremiosViviendaPruebas
{
    private static T Releer<T>(EscritorBinario mensaje, LeerPeticion<T> leer)
    {
        var l = new LectorBinario(mensaje.AArray());
        // The type is read first and passed in because one reader function serves several request
        // types.
        var leida = leer(l.LeerTipo(), ref l);
        Assert.Equal(0, l.Restantes);
        return leida;
    }

    /// <summary>
    /// A custom delegate is needed because Func cannot take a ref parameter.
    /// </summary>
    private delegate T LeerPeticion<T>(TipoMensaje tipo, ref LectorBinario lector);

    [Fact]
    public void Las_peticiones_de_gremio_vuelven_iguales_por_el_binario()
    {
        var permisos = new PermisosRangoGremio(true, false, true, false);
        PeticionGremio rango = new PeticionCrearRangoGremio(3, "Oficial", permisos, "ascenso");
        // The request is held as the base PeticionGremio so T matches LeerPeticion's return type;
        // the cast picks the specific writer.
        Assert.Equal(rango, Releer(MensajesGremios.CrearRango((PeticionCrearRangoGremio)rango), MensajesGremios.LeerPeticion));
        PeticionGremio miembro = new PeticionAccionMiembroGremio(AccionMiembroGremio.Expulsar, 3, 8, "");
        Assert.Equal(miembro, Releer(MensajesGremios.ActuarSobreMiembro((PeticionAccionMiembroGremio)miembro), MensajesGremios.LeerPeticion));
        Assert.IsType<PeticionInvitacionesGremio>(Releer(MensajesGremios.ConsultarInvitaciones(), MensajesGremios.LeerPeticion));
    }

    [Fact]
    public void Los_datos_de_gremio_denegados_no_llevan_cuerpo()
    {
        // A denial is written with an empty list, and reading back only type and motive leaves no
        // bytes.
        var l = new LectorBinario(MensajesGremios.Rangos(new DatosRangosGremio(MotivoOperacionGremio.GremioNoEncontrado, [])).AArray());
        l.LeerTipo();
        var datos = MensajesGremios.LeerDatos(ref l);
        Assert.Equal((TipoDatosGremio.Rangos, MotivoOperacionGremio.GremioNoEncontrado), (datos.Tipo, datos.Motivo));
        Assert.Equal(0, l.Restantes);
    }

    [Theory]
    [InlineData(true, 0, 10, MotivoRetiradaGremio.Permitida)]
    [InlineData(true, 5, 6, MotivoRetiradaGremio.LimiteAgotado)]
    [InlineData(true, 0, 0, MotivoRetiradaGremio.CantidadInvalida)]
    [InlineData(false, 0, 1, MotivoRetiradaGremio.SinPermiso)]
    public void La_retirada_del_almacen_respeta_el_limite_del_rango(bool conLimite, long retirado, long cantidad, MotivoRetiradaGremio motivo)
    {
        var limite = conLimite ? new LimiteRetiradaGremio("hierro", 10, TimeSpan.FromDays(1)) : null;
        Assert.Equal(motivo, ReglasGremios.PuedeRetirar(limite, retirado, cantidad));
    }

    [Fact]
    public void Las_peticiones_de_vivienda_vuelven_iguales_por_el_binario()
    {
        var permiso = new PeticionGestionarPermisoVivienda(AccionGestionPermisoVivienda.Conceder, 4,
            new SolicitudPermisoViviendaProtocolo(9, null, AlcancePermisoViviendaProtocolo.Puerta, "casa", null, AccionPermisoViviendaProtocolo.Entrar), "visita");
        // T is given explicitly because the argument has the concrete request type.
        Assert.Equal(permiso, Releer<PeticionVivienda>(MensajesVivienda.Permiso(permiso), MensajesVivienda.LeerPeticion));
        PeticionVivienda recuperar = new PeticionRecuperarDepositoVivienda(12, 3, "");
        Assert.Equal(recuperar, Releer(MensajesVivienda.Deposito((PeticionDepositoVivienda)recuperar), MensajesVivienda.LeerPeticion));
        PeticionVivienda ficha = new PeticionPermisosVivienda(4);
        Assert.Equal(ficha, Releer(MensajesVivienda.Consultar((PeticionConsultaVivienda)ficha), MensajesVivienda.LeerPeticion));
    }

    [Theory]
    [InlineData(ReglaBotin.NecesidadCodicia, ReglaBotin.Turnos)]
    [InlineData(ReglaBotin.Turnos, ReglaBotin.Libre)]
    [InlineData(ReglaBotin.Libre, ReglaBotin.Turnos)]
    public void La_regla_de_botin_salta_a_la_siguiente_operativa(ReglaBotin actual, ReglaBotin siguiente)
        => Assert.Equal(siguiente, ReglasGrupo.SiguienteReglaBotinOperativa(actual));

    [Theory]
    [InlineData(MotivoOperacionVivienda.Permitida, true)]
    [InlineData(MotivoOperacionVivienda.SinMoneda, false)]
    public void Los_datos_de_vivienda_llevan_cuerpo_solo_si_se_permiten(MotivoOperacionVivienda motivo, bool conCuerpo)
    {
        var escrita = MensajesVivienda.Datos(new DatosViviendasPropias(motivo, [])).AArray();
        var l = new LectorBinario(escrita);
        l.LeerTipo();
        var leidos = Assert.IsType<DatosViviendasPropias>(MensajesVivienda.LeerDatos(ref l));
        // Even with an empty list a permitted frame is longer than 3 bytes, while a refused one is
        // not, and both leave nothing unread.
        Assert.Equal((motivo, 0, 0, conCuerpo), (leidos.Motivo, leidos.Viviendas.Count, l.Restantes, escrita.Length > 3));
    }
}
