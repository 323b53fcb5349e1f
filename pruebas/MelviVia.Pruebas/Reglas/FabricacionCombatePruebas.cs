/*
 * Tests crafting, combat states and gathering objectives. The crafting view and request are
 * written to bytes and read back, and the read recipe and materials then feed
 * ReglasFabricacion.Calcular, so the wire format and the calculation are checked together. Combat
 * state tests cover the classification tables and a ColeccionEstadosCombate driven through
 * applies, dispels and updates in time order.
 */
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Profesiones;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Reglas;

public class FabricacionCombatePruebas
{
    [Fact]
    public void La_vista_de_fabricacion_viaja_por_json_y_la_pieza_se_calcula_con_los_materiales()
    {
        var receta = new VistaRecetaFabricacion("espada", "receta.espada", "herreria", 2, false, false, 0, 1,
            new EstadisticasPieza(10, 0, 0, 2, null), [new VistaIngredienteFabricacion("hierro", 3)],
            [new VistaRanuraFabricacion("filo", "ranura.filo", 1, ["obsidiana"])]);
        var material = new MaterialArtesano("obsidiana", new DesplazamientoMaterial(4, 0, -1, -3), TipoDano.FuegoVolcanico);
        var vista = new VistaFabricacion([new VistaProfesionFabricacion("herreria", "prof.herreria", 3, false)], [receta],
            [new VistaLoteFabricacion("clavos", 10, 4, 1_000)], [material]);

        var l = new LectorBinario(MensajesFabricacion.Estado(vista).AArray());
        Assert.Equal(TipoMensaje.EstadoFabricacion, l.LeerTipo());
        var leida = MensajesFabricacion.LeerEstado(ref l);
        var r = Assert.Single(leida.Recetas);
        Assert.Equal((receta.Id, receta.Base, "obsidiana"), (r.Id, r.Base, r.Ranuras[0].Alternativas[0]));
        Assert.Equal(receta.Ingredientes[0], r.Ingredientes[0]);
        Assert.Equal(vista.Lotes[0], leida.Lotes[0]);
        // 10 plus 4 gives 14, 0 minus 1 and 2 minus 3 stop at 0 instead of going negative, and the
        // material's damage type fills the empty one.
        Assert.Equal(new EstadisticasPieza(14, 0, 0, 0, TipoDano.FuegoVolcanico),
            ReglasFabricacion.Calcular(r.Base, leida.Materiales));

        var peticion = new PeticionFabricacion(OperacionFabricacion.Pieza, "espada", 1, new Dictionary<string, string> { ["filo"] = "obsidiana" });
        var p = new LectorBinario(MensajesFabricacion.Ejecutar(peticion).AArray());
        // The type byte must be consumed before the body reader runs.
        p.LeerTipo();
        var pedida = MensajesFabricacion.LeerPeticion(ref p);
        Assert.Equal((peticion.Operacion, peticion.Id, "obsidiana"), (pedida.Operacion, pedida.Id, pedida.Materiales["filo"]));
    }

    [Theory]
    [InlineData(TipoEstadoCombate.Veneno, FamiliaControl.Ninguna, true, false)]
    [InlineData(TipoEstadoCombate.Inmovilizacion, FamiliaControl.Movimiento, false, false)]
    [InlineData(TipoEstadoCombate.Silencio, FamiliaControl.Interrupcion, false, false)]
    [InlineData(TipoEstadoCombate.DebilidadDefensa, FamiliaControl.Ninguna, false, true)]
    public void Los_estados_se_clasifican_por_su_banda(TipoEstadoCombate tipo, FamiliaControl familia, bool prolongado, bool debilita)
    {
        Assert.Equal(familia, ReglasEstadosCombate.FamiliaDe(tipo));
        Assert.Equal(prolongado, ReglasEstadosCombate.EsDanoProlongado(tipo));
        Assert.Equal(debilita, ReglasEstadosCombate.EsDebilitamiento(tipo));
        // Every listed state counts as harmful, and only Inmovilizacion blocks movement.
        Assert.True(ReglasEstadosCombate.EsPerjudicial(tipo));
        Assert.Equal(tipo == TipoEstadoCombate.Inmovilizacion, ReglasEstadosCombate.BloqueaMovimiento(tipo));
    }

    [Fact]
    public void El_control_repetido_rinde_menos_y_la_disipacion_retira_su_familia()
    {
        var estados = new ColeccionEstadosCombate();
        var raiz = new DefinicionEstadoCombate(TipoEstadoCombate.Inmovilizacion, 2_000, ModoAcumulacionEstado.Renovar, 1, 0, 0);
        var veneno = new DefinicionEstadoCombate(TipoEstadoCombate.Veneno, 3_000, ModoAcumulacionEstado.Acumular, 3, 0, 5, 1_000);
        // The first root lasts its full 2000.
        Assert.Equal(2_000, estados.Aplicar(raiz, 1, 0, false, false).DuracionEfectivaMs);
        // Reapplied at 2500, after the first ended, it lasts only 1000, half the base, so repeated
        // control loses effect.
        Assert.Equal(1_000, estados.Aplicar(raiz, 1, 2_500, false, false).DuracionEfectivaMs);
        estados.Aplicar(veneno, 1, 2_500, false, false);

        // Dispelling the movement family removes only the root; the poison, of family Ninguna,
        // stays.
        var retirados = estados.Disipar(TipoDisipacionEstado.Movimiento, 2_600, false);
        Assert.Equal(TipoEstadoCombate.Inmovilizacion, Assert.Single(retirados).Tipo);
        Assert.True(estados.Tiene(TipoEstadoCombate.Veneno, 2_600));
        // Two whole 1000 ms intervals fit between 2500 and 4600, matching the two pulses.
        Assert.Equal(2, estados.Actualizar(4_600, false).Pulsos.Count);
    }

    [Fact]
    public void Los_objetivos_de_recoleccion_publicados_se_cargan_y_se_completan()
    {
        var caravana = ObjetivoCaravanaJunco.Definicion;
        Assert.NotEmpty(ObjetivoCuevaTroll.Cargas);
        var progreso = new ProgresoObjetivoRecoleccion();
        // Each point's bit is applied in turn, carrying the progress forward from each result.
        foreach (var punto in caravana.Puntos)
            progreso = MotorObjetivoRecoleccion.Aplicar(caravana, progreso, punto.Bit).Progreso;
        // A final application with 0 after all points yields the reward with the definition's coin
        // amount.
        var entrega = MotorObjetivoRecoleccion.Aplicar(caravana, progreso, 0);
        Assert.Equal((ResultadoObjetivoRecoleccion.Recompensada, caravana.RecompensaMonedas), (entrega.Resultado, entrega.Monedas));
    }
}
