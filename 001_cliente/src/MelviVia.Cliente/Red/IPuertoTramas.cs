using MelviVia.Cliente.Audio;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente.Red;

/// <summary>Vez del bucle de red en la que se ejecuta el hook de entrada al mundo.</summary>
public enum MomentoEntrada
{
    /// <summary>
    /// AntesDeLaGui is the zero value, so an unset MomentoEntrada field defaults to it.
    /// </summary>
    AntesDeLaGui,
    TrasLaGui,
}

/// <summary>Valores de la señal única de derivas e inconsistencias de las tramas.</summary>
internal enum SenalConexion
{
    /// <summary>
    /// Every drift goes through the one Senal method, so this value alone tells the cases apart.
    /// </summary>
    ContenedoresCambio,
    InteraccionCambio,
    MercadoCambio,
    SocialCambio,
    TacticaCambio,
    TiendaCambio,
}

/// <summary>Una petición de acceso en vuelo. Distingue la respuesta de cada envío del cliente.</summary>
internal enum PeticionAcceso
{
    /// <summary>El saludo del protocolo del juego.</summary>
    Saludo,
    /// <summary>El alta global de la cuenta.</summary>
    Alta,
    /// <summary>El acceso con credenciales.</summary>
    Acceso,
}

/// <summary>Una petición de la capa de personajes en vuelo.</summary>
internal enum PeticionPersonajes
{
    /// <summary>La lista de personajes ya creados.</summary>
    Lista,
    /// <summary>La creación definitiva de un personaje nuevo.</summary>
    Creacion,
    /// <summary>La elección del personaje que entrará al mundo.</summary>
    Seleccion,
}

/// <summary>
/// La parte del puerto pensada solo para las tramas.
/// </summary>
internal interface IPuertoTramas
{
    ulong AhoraMs { get; }

    /// <summary>Mensaje a la consola y al archivo de registro.</summary>
    void Registrar(string linea);
    bool RegistrarMovimientos { get; }
    void Senal(SenalConexion senal);
    /// <summary>
    /// The parameter is nullable, so callers need not check for a missing sound before calling.
    /// </summary>
    void Sonar(SonidoJuego? sonido);
    string Tr(string clave);
    void NotificarMundoCambio();
    void AvisarAparienciaPropia();
    void AvisarAccionRechazada(string clave);
    void AvisarCaida(TramaCaida caida);
    void AvisarPersonajesCambiaron(InstantaneaPersonajes instantanea);
    void AvisarFabricacionCambio();
    void AplicarBienvenida(TramaBienvenida bienvenida);
    void AplicarRechazo(string motivo);
    void AplicarSesionIniciada(TramaSesionIniciada sesion);
    void AplicarExpulsion(string motivo);
    bool ConsumirCambioContrasena(string motivoClave);
    void ConfirmarIdentidadPersonaje();
    void AplicarEntradaAlMundo(MapaZona mapa, EntidadRecibida propia);

    /// <summary>
    /// Repasa los plazos temporales a la hora de este aviso.
    /// </summary>
    void RefrescarPlazosTemporales(ulong ahora);

    void FinalizarConsultaLimitesGremio();
    void PedirInventario();
    void PedirMercado(string objetoId);
    void RecibirDatosGremio(DatosGremio datos);
    void RecibirResultadoGremio(ResultadoOperacionGremioProtocolo resultado);
    void RecibirDatosVivienda(DatosVivienda datos);
    void RecibirResultadoVivienda(ResultadoOperacionViviendaProtocolo resultado);

    NucleoPersonajesCliente PersonajesAcceso { get; }
    EstadoPersonajeCliente Personaje { get; }
    EstadoContenedoresCliente Contenedores { get; }
    EstadoMundoVisibleCliente MundoVisible { get; }
    MovimientoPropioCliente Movimiento { get; }
    double PenalizacionPaso { get; }
    EstadoSocialCliente EstadoSocial { get; }
    EstadoGremioCliente Gremio { get; }
    EstadoViviendaCliente Vivienda { get; }
    EstadoInteraccionesCliente Interacciones { get; }
    CanalAvisos Avisos { get; }
    RelojRecargasHabilidad Recargas { get; }
    RelojServidorEstimado RelojServidor { get; }
    RegistroPeticiones Peticiones { get; }
    /// <summary>
    /// Only this queue holds nullable ids, so an entry may carry no target at all.
    /// </summary>
    ColaPeticiones<long?> ObjetivosEnVuelo { get; }
    ColaPeticiones<long> ExamenesEnVuelo { get; }
    ColaPeticiones<long> InteraccionesEnVuelo { get; }
    ColaPeticiones<ConfiguracionTactica> TacticasEnVuelo { get; }
    ColaPeticiones<PreferenciasSociales> PreferenciasSocialesEnVuelo { get; }
    /// <summary>
    /// These two expose only getters, but the collections are mutable, so callers change their
    /// contents in place.
    /// </summary>
    Dictionary<long, ObjetoSueloVista> ObjetosSueloEditables { get; }
    List<BotinVista> BotinRecibido { get; }

    // Estado del jugador del que va el cliente.
    MapaZona? Mapa { get; set; }
    RejillaMinimapa? RejillaMinimapa { get; set; }
    /// <summary>
    /// Id, position, level and abilities are read-only through this interface; most of the other
    /// player state can be set.
    /// </summary>
    long MiId { get; }
    AparienciaPersonaje MiApariencia { get; set; }
    Posicion MiPosicion { get; }
    Direccion MiOrientacion { get; set; }
    ulong MiUltimoAtaqueMs { get; set; }
    ulong UltimoCombatePropioMs { get; set; }
    long? ObjetivoId { get; set; }
    int Nivel { get; }
    IReadOnlyList<string> Habilidades { get; }
    /// <summary>
    /// The result is nullable, so a caller must handle an index with no detail.
    /// </summary>
    DetalleHabilidadProtocolo? DetalleHabilidadEn(int indice);
    InstantaneaPersonajes? PersonajesCuenta { get; set; }
    IReadOnlyList<VistaMision> Misiones { get; set; }
    IReadOnlyList<string> MisionesAceptables { get; set; }
    VistaMercado Mercado { get; set; }
    VistaTienda Tienda { get; set; }
    VistaFabricacion Fabricacion { get; set; }
    ConfirmacionFabricacion? UltimaFabricacion { get; set; }
    ConfiguracionTactica Tactica { get; set; }
    VistaExamen? UltimoExamen { get; set; }
    long IdUltimoExamen { get; set; }
    SolicitudConfirmacionInteraccion? ConfirmacionInteraccion { get; set; }
    ResultadoInteraccion? UltimaInteraccion { get; set; }

    int BotinesRecibidos { get; set; }
    string? AvisoHabilidadUsada { get; set; }
    /// <summary>
    /// The notice text and its end time are separate setters; writing one leaves the other
    /// unchanged.
    /// </summary>
    ulong AvisoHabilidadUsadaHastaMs { get; set; }
    long? EnvioRelojPendiente { get; set; }

    // Estado del inventario en curso.
    long MarcaInventario { get; set; }
    bool InventarioEnCurso { get; set; }
    bool InventarioDemandado { get; set; }
}
