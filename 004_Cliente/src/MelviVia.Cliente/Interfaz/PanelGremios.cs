/*
 * Builds a Godot guild panel in code with four tabs (summary, members, ranks, storage) and keeps
 * it in step with the state held by a ConexionServidor. Configurar subscribes to the connection's
 * GremioCambio, ContenedoresCambio and MundoCambio events. On each event the panel rebuilds its
 * list rows from the connection's sheet, invitation, rank, limit, bag and stock data, restores the
 * earlier selection by id, and then works out which buttons are enabled. Buttons send requests
 * through the connection with the shared reason text, and their results come back later as events
 * rather than as return values. Configurar must run first because it creates every control the
 * other methods use.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Gremios;
using Godot;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Panel operativo del gremio propio o consultado por identificador.</summary>
public partial class PanelGremios : Godot.Control, IPanelHud
{
    /// <summary>
    /// Minimum height in pixels for touch-sized buttons, inputs, checkboxes and selectors. It is
    /// also passed to InterioresPanelHud.Configurar.
    /// </summary>
    private const int AlturaTactil = 48;
    private const int TamanoTexto = 16;
    /// <summary>
    /// Set only by Configurar. Most methods dereference it with ! and assume Configurar has already
    /// run.
    /// </summary>
    private ConexionServidor? _conexion;
    private Func<string,string>? _tr;
    /// <summary>
    /// Each row list matches its ItemList entry for entry, so an ItemSelected index is looked up
    /// directly here. The disabled placeholder entry added to an empty list has no row, so
    /// IndiceValido rejects its index and the selection becomes 0.
    /// </summary>
    private readonly List<VistaInvitacionGremio> _filasInvitaciones = [];
    private readonly List<VistaMiembroGremio> _filasMiembros = [];
    private readonly List<EntidadVista> _filasJugadores = [];
    private readonly List<VistaRangoGremio> _filasRangos = [];
    /// <summary>
    /// Subset of _filasRangos shown in the invitation rank selector, filled from RangosOfrecibles.
    /// OpcionesDe returns this list only for _rangoInvitacion.
    /// </summary>
    private readonly List<VistaRangoGremio> _opcionesInvitacion = [];
    private readonly List<VistaLimiteRetiradaGremio> _filasLimites = [];
    private readonly List<ElementoContenedor> _filasBolsa = [];
    private readonly List<VistaExistenciaAlmacenGremio> _filasExistencias = [];
    /// <summary>
    /// Rank ids whose limits were already requested for the guild held in
    /// _gremioLimitesSolicitados. SolicitarLimites uses it to ask at most once per rank until the
    /// guild changes or the set is cleared.
    /// </summary>
    private readonly HashSet<long> _limitesSolicitados = [];
    /// <summary>
    /// Object id of the selected limit row. An empty string means none, which keeps the change and
    /// remove limit buttons disabled.
    /// </summary>
    private string _objetoLimiteSeleccionado = "";
    /// <summary>
    /// Controls are all created in Construir. The null! initialisers assume no method touches them
    /// before that.
    /// </summary>
    internal PanelContainer _panel = null!;
    private Label _resultado = null!;
    internal LineEdit _motivo = null!;
    internal SpinBox _gremioId = null!;
    private GridContainer _filaCreacion = null!, _filaAccionesGremio = null!;
    private Label _ficha = null!; private LineEdit _nombreGremio = null!;
    internal Button _crearGremio=null!,_disolver=null!,_salir=null!;
    internal ItemList _invitaciones = null!; internal Button _aceptarInvitacion=null!; private Button _rechazarInvitacion=null!;
    internal ItemList _miembros = null!; internal OptionButton _rangoMiembro = null!; internal Button _cambiarRango=null!; private Button _expulsar=null!,_traspasar=null!;
    internal ItemList _jugadoresVisibles = null!; internal OptionButton _rangoInvitacion = null!; internal Button _invitar=null!;
    private Label _sinRangosOfrecibles = null!;
    internal ItemList _rangos = null!; private LineEdit _nombreRango = null!; private CheckBox _puedeInvitar=null!,_puedeExpulsar=null!,_puedeAnunciar=null!,_puedeDeclararGuerras=null!; private Button _crearRango=null!,_renombrarRango=null!,_guardarPermisos=null!,_eliminarRango=null!;
    private ItemList _limites = null!; private LineEdit _objetoLimite = null!; private SpinBox _cantidadLimite = null!, _periodoHoras = null!; private Button _declararLimite=null!,_cambiarLimite=null!,_quitarLimite=null!;
    private ItemList _bolsa = null!; private SpinBox _cantidadDeposito = null!; private Button _depositar=null!;
    internal ItemList _existencias = null!; internal SpinBox _cantidadRetirada = null!; private Label _cuota = null!; internal Button _retirar=null!;
    /// <summary>
    /// Guild id that _limitesSolicitados belongs to. When the connection's GremioId differs from
    /// it, the set is emptied before the next request.
    /// </summary>
    private long _gremioLimitesSolicitados;
    /// <summary>
    /// Selected ids, where 0 means nothing is selected. Every action method checks for a value
    /// above 0 before sending.
    /// </summary>
    private long _invitacionSeleccionada, _miembroSeleccionado;
    /// <summary>
    /// Rank picked in the member rank selector but not yet sent, or null to follow the member's
    /// current rank. It keeps the user's pending choice across refreshes.
    /// </summary>
    private long? _rangoMiembroBorrador;
    private long _jugadorSeleccionado;
    /// <summary>
    /// Becomes true the first time the invitation selector is given a default, which is the first
    /// offerable rank. After that, the user's choice is restored by id.
    /// </summary>
    private bool _rangoInvitacionInicializado;
    private long _rangoSeleccionado, _instanciaSeleccionada, _existenciaSeleccionada;
    /// <summary>
    /// Set while ActualizarVista rebuilds the lists. The member rank selector handler ignores
    /// changes while it is set, so a rebuild is never stored as a user draft.
    /// </summary>
    private bool _actualizando;
    /// <summary>
    /// Entity object of the selected player. ActualizarJugadoresVisibles drops the selection when
    /// the connection now holds a different object under the same id.
    /// </summary>
    private EntidadVista? _jugadorSeleccionadoVista;
    /// <summary>
    /// Set when the panel opens before the guild id is known. The next Actualizar that sees
    /// GremioId above 0 requests that guild's sheet once and clears the flag.
    /// </summary>
    private bool _esperandoGremioPropio;
    public event System.Action? CierreSolicitado;
    /// <summary>
    /// Must be called once before the panel is used. It stores the connection and translator and
    /// lets mouse input pass through this root control, so only the inner panel stops it. It then
    /// builds the controls, subscribes three handlers, fills the view, and registers a language
    /// callback that redraws with soloTextos set to true.
    /// </summary>
    public void Configurar(ConexionServidor conexion, System.Func<string,string> traducir)
    { _conexion=conexion; _tr=traducir; base.MouseFilter=MouseFilterEnum.Ignore; Construir(); _conexion.GremioCambio += Actualizar; _conexion.ContenedoresCambio += Actualizar; _conexion.MundoCambio += ActualizarJugadoresVisibles; Actualizar(); TextosLocalizados.ConTraduccion(this,_=>ActualizarVista(true)); }
    /// <summary>
    /// Removes the same three handlers Configurar added, so the connection no longer calls into
    /// this node after it leaves the tree.
    /// </summary>
    public override void _ExitTree() { if(_conexion!=null){_conexion.GremioCambio-=Actualizar;_conexion.ContenedoresCambio-=Actualizar;_conexion.MundoCambio-=ActualizarJugadoresVisibles;} }
    /// <summary>
    /// Builds a full-rect styled panel with margins. It holds a header (title, result label, close
    /// button), a hidden reason row, and a tab container whose four pages are filled by the
    /// Construir* methods.
    /// </summary>
    private void Construir() {
        _panel=new(){MouseFilter=MouseFilterEnum.Stop,Visible=true}; _panel.AddThemeStyleboxOverride("panel",EstiloPanel()); AddChild(_panel); _panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MarginContainer margenes=new(); margenes.AddThemeConstantOverride("margin_left",14); margenes.AddThemeConstantOverride("margin_top",12); margenes.AddThemeConstantOverride("margin_right",14); margenes.AddThemeConstantOverride("margin_bottom",12); _panel.AddChild(margenes);
        VBoxContainer raiz=new(); raiz.AddThemeConstantOverride("separation",8); margenes.AddChild(raiz);
        HBoxContainer cabecera=new(); cabecera.AddThemeConstantOverride("separation",8); raiz.AddChild(cabecera); cabecera.AddChild(Etiqueta("gremio.titulo",true)); _resultado=TextoLargo(string.Empty); cabecera.AddChild(_resultado); cabecera.AddChild(Boton("gremio.accion.cerrar",Cerrar));
        // The reason row is created but never shown, so every request sends the translated default
        // reason placed in _motivo. Its length is capped at MensajesGremios.MaximoMotivo.
        HBoxContainer filaMotivo=new(); filaMotivo.AddThemeConstantOverride("separation",8); raiz.AddChild(filaMotivo); filaMotivo.AddChild(Etiqueta("gremio.campo.motivo")); _motivo=Entrada("gremio.campo.motivo"); _motivo.MaxLength=MensajesGremios.MaximoMotivo; _motivo.Text=_tr!("gremio.motivo.predeterminado"); filaMotivo.AddChild(_motivo); filaMotivo.Visible=false;
        TabContainer pestanias=new(){SizeFlagsHorizontal=SizeFlags.ExpandFill,SizeFlagsVertical=SizeFlags.ExpandFill}; pestanias.AddThemeFontSizeOverride("font_size",TamanoTexto); raiz.AddChild(pestanias);
        ConstruirResumen(Pagina(pestanias,"gremio.seccion.resumen")); ConstruirMiembros(Pagina(pestanias,"gremio.seccion.miembros")); ConstruirRangos(Pagina(pestanias,"gremio.seccion.rangos")); ConstruirAlmacen(Pagina(pestanias,"gremio.seccion.almacen"));
        InterioresPanelHud.Configurar(this,_panel,pestanias,AlturaTactil);
    }
    /// <summary>
    /// Summary page: a hidden id lookup row, the sheet text, then a creation row and a
    /// leave/dissolve row, which ActualizarDisponibilidad shows one at a time depending on
    /// membership. Selecting an invitation stores its guild id and requests that guild's sheet, so
    /// its details can load before answering. Picking the placeholder row sets the id to 0.
    /// </summary>
    private void ConstruirResumen(VBoxContainer pagina){ GridContainer consulta=Rejilla(pagina,3); consulta.AddChild(Etiqueta("gremio.campo.id")); _gremioId=Numero(1,9000000000000000); consulta.AddChild(_gremioId); consulta.AddChild(Boton("gremio.accion.consultar_id",ConsultarId)); consulta.Visible=false; _ficha=TextoLargo("gremio.estado.sin_ficha"); pagina.AddChild(_ficha); GridContainer creacion=_filaCreacion=Rejilla(pagina,3); creacion.AddChild(Etiqueta("gremio.campo.nombre")); _nombreGremio=Entrada("gremio.campo.nombre"); _nombreGremio.MaxLength=160; creacion.AddChild(_nombreGremio); _crearGremio=Boton("gremio.accion.crear",CrearGremio); creacion.AddChild(_crearGremio); GridContainer acciones=_filaAccionesGremio=Rejilla(pagina,2); _salir=Boton("gremio.accion.salir",Salir); _disolver=Boton("gremio.accion.disolver",Disolver); acciones.AddChild(_salir); acciones.AddChild(_disolver); pagina.AddChild(Etiqueta("gremio.seccion.invitaciones")); _invitaciones=Lista(pagina); _invitaciones.ItemSelected+=i=>{_invitacionSeleccionada=IndiceValido(i,_filasInvitaciones.Count)?_filasInvitaciones[(int)i].GremioId:0;if(_invitacionSeleccionada>0)_conexion!.PedirGremio(_invitacionSeleccionada);ActualizarDisponibilidad();}; GridContainer respuesta=Rejilla(pagina,2); _aceptarInvitacion=Boton("gremio.accion.aceptar",AceptarInvitacion); _rechazarInvitacion=Boton("gremio.accion.rechazar",RechazarInvitacion); respuesta.AddChild(_aceptarInvitacion); respuesta.AddChild(_rechazarInvitacion); }
    /// <summary>
    /// Members page. Selecting a member clears any rank draft and points the rank selector at that
    /// member's current rank. Changing the selector outside a rebuild stores a draft. The
    /// visible-player list has its own refresh button, and the note about having no offerable ranks
    /// starts hidden.
    /// </summary>
    private void ConstruirMiembros(VBoxContainer pagina){ pagina.AddChild(Etiqueta("gremio.seccion.miembros_actuales")); _miembros=Lista(pagina); _miembros.ItemSelected+=i=>{_rangoMiembroBorrador=null;_miembroSeleccionado=IndiceValido(i,_filasMiembros.Count)?_filasMiembros[(int)i].PersonajeId:0;if(_miembroSeleccionado>0)SeleccionarOpcionRango(_rangoMiembro,_filasMiembros[(int)i].RangoId);ActualizarDisponibilidad();}; GridContainer cambio=Rejilla(pagina,2); cambio.AddChild(Etiqueta("gremio.campo.rango")); _rangoMiembro=Opcion(); _rangoMiembro.ItemSelected+=_=>{if(!_actualizando&&_miembroSeleccionado>0){_rangoMiembroBorrador=RangoElegido(_rangoMiembro)?.Id;ActualizarDisponibilidad();}}; cambio.AddChild(_rangoMiembro); GridContainer acciones=Rejilla(pagina,3); _cambiarRango=Boton("gremio.accion.cambiar_rango",CambiarRangoMiembro); _expulsar=Boton("gremio.accion.expulsar",ExpulsarMiembro); _traspasar=Boton("gremio.accion.traspasar",TraspasarLiderazgo); acciones.AddChild(_cambiarRango); acciones.AddChild(_expulsar); acciones.AddChild(_traspasar); HBoxContainer cabeceraJugadores=new(); pagina.AddChild(cabeceraJugadores); cabeceraJugadores.AddChild(Etiqueta("gremio.seccion.jugadores_visibles",true)); cabeceraJugadores.AddChild(Boton("gremio.accion.actualizar",ActualizarJugadoresVisibles)); _jugadoresVisibles=Lista(pagina); _jugadoresVisibles.ItemSelected+=i=>{_jugadorSeleccionado=IndiceValido(i,_filasJugadores.Count)?_filasJugadores[(int)i].Id:0;_jugadorSeleccionadoVista=IndiceValido(i,_filasJugadores.Count)?_filasJugadores[(int)i]:null;ActualizarDisponibilidad();}; GridContainer invitacion=Rejilla(pagina,2); _rangoInvitacion=Opcion(); _rangoInvitacion.ItemSelected+=_=>ActualizarDisponibilidad(); invitacion.AddChild(_rangoInvitacion); _invitar=Boton("gremio.accion.invitar",Invitar); invitacion.AddChild(_invitar); _sinRangosOfrecibles=TextoLargo("gremio.estado.sin_rangos_ofrecibles"); _sinRangosOfrecibles.Visible=false; pagina.AddChild(_sinRangosOfrecibles); }
    /// <summary>
    /// Ranks page. Selecting a rank loads its name and four permission boxes through
    /// SeleccionarRango. Selecting a limit row copies its object, maximum and period into the
    /// editors. Hours are raised to at least 1 to fit the spinbox minimum, so a 30-minute period is
    /// shown as 1.
    /// </summary>
    private void ConstruirRangos(VBoxContainer pagina){ _rangos=Lista(pagina); _rangos.ItemSelected+=SeleccionarRango; GridContainer datos=Rejilla(pagina,2); datos.AddChild(Etiqueta("gremio.campo.nombre")); _nombreRango=Entrada("gremio.campo.nombre"); _nombreRango.MaxLength=160; datos.AddChild(_nombreRango); GridContainer permisos=Rejilla(pagina,2); _puedeInvitar=Casilla("gremio.permiso.invitar"); _puedeExpulsar=Casilla("gremio.permiso.expulsar"); _puedeAnunciar=Casilla("gremio.permiso.anuncios"); _puedeDeclararGuerras=Casilla("gremio.permiso.guerras"); permisos.AddChild(_puedeInvitar); permisos.AddChild(_puedeExpulsar); permisos.AddChild(_puedeAnunciar); permisos.AddChild(_puedeDeclararGuerras); GridContainer acciones=Rejilla(pagina,2); _crearRango=Boton("gremio.accion.crear_rango",CrearRango); _renombrarRango=Boton("gremio.accion.renombrar_rango",RenombrarRango); _guardarPermisos=Boton("gremio.accion.guardar_permisos",GuardarPermisos); _eliminarRango=Boton("gremio.accion.eliminar_rango",EliminarRango); acciones.AddChild(_crearRango); acciones.AddChild(_renombrarRango); acciones.AddChild(_guardarPermisos); acciones.AddChild(_eliminarRango); pagina.AddChild(Etiqueta("gremio.seccion.limites")); _limites=Lista(pagina); _limites.ItemSelected+=i=>{ if(!IndiceValido(i,_filasLimites.Count)) return; VistaLimiteRetiradaGremio l=_filasLimites[(int)i]; _objetoLimiteSeleccionado=l.ObjetoId; _objetoLimite.Text=l.ObjetoId; _cantidadLimite.Value=l.CantidadMaxima; _periodoHoras.Value=System.Math.Max(1,l.Periodo.TotalHours); ActualizarDisponibilidad(); }; GridContainer limite=Rejilla(pagina,2); limite.AddChild(Etiqueta("gremio.campo.objeto")); _objetoLimite=Entrada("gremio.campo.objeto"); _objetoLimite.MaxLength=128; limite.AddChild(_objetoLimite); limite.AddChild(Etiqueta("gremio.campo.cantidad")); _cantidadLimite=Numero(1,1000000000); limite.AddChild(_cantidadLimite); limite.AddChild(Etiqueta("gremio.campo.periodo_horas")); _periodoHoras=Numero(1,1000000); limite.AddChild(_periodoHoras); GridContainer accionesLimite=Rejilla(pagina,3); _declararLimite=Boton("gremio.accion.declarar_limite",DeclararLimite); _cambiarLimite=Boton("gremio.accion.cambiar_limite",CambiarLimite); _quitarLimite=Boton("gremio.accion.quitar_limite",QuitarLimite); accionesLimite.AddChild(_declararLimite); accionesLimite.AddChild(_cambiarLimite); accionesLimite.AddChild(_quitarLimite); }
    /// <summary>
    /// Storage page. Selecting a bag item caps the deposit amount at VistaBolsa.Libres for that
    /// line, never below 1, and lowers the current value if it is above the cap. Selecting a stock
    /// does the same with its quantity, so a value of 50 against a stock of 20 becomes 20. Changing
    /// the withdrawal amount runs the quota check again.
    /// </summary>
    private void ConstruirAlmacen(VBoxContainer pagina){ pagina.AddChild(Etiqueta("gremio.seccion.bolsa")); _bolsa=Lista(pagina); _bolsa.ItemSelected+=i=>{_instanciaSeleccionada=IndiceValido(i,_filasBolsa.Count)?_filasBolsa[(int)i].InstanciaId:0;if(_instanciaSeleccionada>0){ _cantidadDeposito.MaxValue=System.Math.Max(1,VistaBolsa.Libres(_filasBolsa[(int)i].Linea)); _cantidadDeposito.Value=System.Math.Min(_cantidadDeposito.Value,_cantidadDeposito.MaxValue);}ActualizarDisponibilidad();}; GridContainer deposito=Rejilla(pagina,2); _cantidadDeposito=Numero(1,1000000000); deposito.AddChild(_cantidadDeposito); _depositar=Boton("gremio.accion.depositar",Depositar); deposito.AddChild(_depositar); pagina.AddChild(Etiqueta("gremio.seccion.existencias")); _existencias=Lista(pagina); _existencias.ItemSelected+=i=>{_existenciaSeleccionada=IndiceValido(i,_filasExistencias.Count)?_filasExistencias[(int)i].Id:0;if(_existenciaSeleccionada>0){ _cantidadRetirada.MaxValue=System.Math.Max(1,_filasExistencias[(int)i].Cantidad); _cantidadRetirada.Value=System.Math.Min(_cantidadRetirada.Value,_cantidadRetirada.MaxValue);}ActualizarCuotaRetirada();}; GridContainer retiro=Rejilla(pagina,2); _cantidadRetirada=Numero(1,1000000000); _cantidadRetirada.ValueChanged+=_=>ActualizarCuotaRetirada(); retiro.AddChild(_cantidadRetirada); _retirar=Boton("gremio.accion.retirar",Retirar); retiro.AddChild(_retirar); _cuota=TextoLargo("gremio.cuota.no_disponible"); pagina.AddChild(_cuota); }
    /// <summary>
    /// Called when the HUD opens the panel. It forgets earlier limit requests so they are fetched
    /// again, and asks for invitations, inventory and container 0, which ActualizarAlmacen reads as
    /// the bag. If no guild id is known yet, it asks for the caller's own guild and leaves the
    /// sheet request to Actualizar.
    /// </summary>
    public void AbrirDesdeHud(){ _limitesSolicitados.Clear(); _conexion!.PedirInvitacionesGremio(); _conexion.PedirInventario(); _conexion.PedirContenedor(0); if(_conexion.GremioId>0) _conexion.PedirGremio(_conexion.GremioId); else { _esperandoGremioPropio=true; _conexion.PedirGremioPropio(); } ActualizarJugadoresVisibles(); }
    private void Cerrar()=>CierreSolicitado?.Invoke();
    /// <summary>
    /// Hidden id lookup. It clears the requested-limit set so the ranks of the looked-up guild are
    /// fetched fresh.
    /// </summary>
    private void ConsultarId(){ _limitesSolicitados.Clear(); _conexion!.PedirGremio((long)_gremioId.Value); }
    /// <summary>
    /// No local check is done; the name and reason go straight to the connection, and the server's
    /// answer is shown in _resultado on the next update.
    /// </summary>
    private void CrearGremio()=>_conexion!.CrearGremio(_nombreGremio.Text,MotivoActual());
    private void Disolver()=>_conexion!.DisolverGremio(MotivoActual());
    private void Salir()=>_conexion!.SalirGremio(MotivoActual());
    private void AceptarInvitacion(){ if(_invitacionSeleccionada>0) _conexion!.AceptarInvitacionGremio(_invitacionSeleccionada,MotivoActual()); }
    private void RechazarInvitacion(){ if(_invitacionSeleccionada>0) _conexion!.RechazarInvitacionGremio(_invitacionSeleccionada,MotivoActual()); }
    /// <summary>
    /// Sends the rank the selector currently shows, which may be the user's unsent draft rather
    /// than the member's current rank.
    /// </summary>
    private void CambiarRangoMiembro(){ if(_miembroSeleccionado>0&&RangoElegido(_rangoMiembro) is{} rango) _conexion!.CambiarRangoMiembroGremio(_miembroSeleccionado,rango.Id,MotivoActual()); }
    private void ExpulsarMiembro(){ if(_miembroSeleccionado>0) _conexion!.ExpulsarDeGremio(_miembroSeleccionado,MotivoActual()); }
    private void TraspasarLiderazgo(){ if(_miembroSeleccionado>0) _conexion!.TraspasarLiderazgoGremio(_miembroSeleccionado,MotivoActual()); }
    /// <summary>
    /// Refreshes the visible players first, so a player who left view, or whose entity object was
    /// replaced, is deselected and no invitation goes out for them.
    /// </summary>
    private void Invitar(){ ActualizarJugadoresVisibles(); if(_jugadorSeleccionado>0&&RangoElegido(_rangoInvitacion) is{} rango) _conexion!.InvitarJugadorVisibleAGremio(_jugadorSeleccionado,rango.Id,MotivoActual()); }
    private void CrearRango()=>_conexion!.CrearRangoGremio(_nombreRango.Text,PermisosElegidos(),MotivoActual());
    private void RenombrarRango(){ if(_rangoSeleccionado>0) _conexion!.CambiarNombreRangoGremio(_rangoSeleccionado,_nombreRango.Text,MotivoActual()); }
    private void GuardarPermisos(){ if(_rangoSeleccionado>0) _conexion!.CambiarPermisosRangoGremio(_rangoSeleccionado,PermisosElegidos(),MotivoActual()); }
    private void EliminarRango(){ if(_rangoSeleccionado>0) _conexion!.EliminarRangoGremio(_rangoSeleccionado,MotivoActual()); }
    /// <summary>
    /// Declare and change send the editor's object, maximum and period for the selected rank, while
    /// remove sends only the object text.
    /// </summary>
    private void DeclararLimite(){ if(_rangoSeleccionado>0) _conexion!.DeclararLimiteGremio(_rangoSeleccionado,LimiteElegido(),MotivoActual()); }
    private void CambiarLimite(){ if(_rangoSeleccionado>0) _conexion!.CambiarLimiteGremio(_rangoSeleccionado,LimiteElegido(),MotivoActual()); }
    private void QuitarLimite(){ if(_rangoSeleccionado>0) _conexion!.QuitarLimiteGremio(_rangoSeleccionado,_objetoLimite.Text,MotivoActual()); }
    private void Depositar(){ if(_instanciaSeleccionada>0) _conexion!.DepositarAlmacenGremio(_instanciaSeleccionada,(long)_cantidadDeposito.Value,MotivoActual()); }
    /// <summary>
    /// Also checks _retirar.Disabled, so the local quota result from ActualizarCuotaRetirada blocks
    /// the request.
    /// </summary>
    private void Retirar(){ if(_existenciaSeleccionada>0&&!_retirar.Disabled) _conexion!.RetirarAlmacenGremio(_existenciaSeleccionada,(long)_cantidadRetirada.Value,MotivoActual()); }
    /// <summary>
    /// Loads the picked rank into the name and permission editors. It requests that rank's
    /// withdrawal limits if they are neither cached nor already asked for, then redraws the limit
    /// list for the rank.
    /// </summary>
    private void SeleccionarRango(long indice){ if(!IndiceValido(indice,_filasRangos.Count)) return; VistaRangoGremio r=_filasRangos[(int)indice]; _rangoSeleccionado=r.Id; _nombreRango.Text=r.Nombre; _puedeInvitar.ButtonPressed=r.Permisos.PuedeInvitar; _puedeExpulsar.ButtonPressed=r.Permisos.PuedeExpulsar; _puedeAnunciar.ButtonPressed=r.Permisos.PuedePublicarAnuncios; _puedeDeclararGuerras.ButtonPressed=r.Permisos.PuedeDeclararGuerras; SolicitarLimites(r.Id); ActualizarLimites(); ActualizarDisponibilidad(); }
    /// <summary>
    /// Rebuilds the list of visible non-creature entities, sorted by name in the current culture
    /// ignoring case. The selection is kept only if the same entity object is still listed.
    /// </summary>
    internal void ActualizarJugadoresVisibles()
    {
        // ReferenceEquals catches an id that now refers to a different entity object, so an old
        // selection does not carry over to it.
        if(!_conexion!.Otras.TryGetValue(_jugadorSeleccionado,out EntidadVista? seleccionado)||!ReferenceEquals(seleccionado,_jugadorSeleccionadoVista)){_jugadorSeleccionado=0;_jugadorSeleccionadoVista=null;}
        long antes=_jugadorSeleccionado;
        _filasJugadores.Clear(); _filasJugadores.AddRange(_conexion.Otras.Values.Where(e=>!e.EsCriatura).OrderBy(e=>e.Nombre,StringComparer.CurrentCultureIgnoreCase)); _jugadoresVisibles.Clear();
        foreach(EntidadVista jugador in _filasJugadores) _jugadoresVisibles.AddItem(jugador.Nombre);
        // The placeholder is added disabled and has no row in _filasJugadores, so selecting it
        // gives no player.
        if(_filasJugadores.Count==0) _jugadoresVisibles.AddItem(_tr!("gremio.estado.sin_jugadores_visibles"),null,false);
        SeleccionarIndice(_jugadoresVisibles,_filasJugadores.FindIndex(j=>j.Id==antes));
        // Also clears a selection whose entity is still in Otras but was dropped by the creature
        // filter.
        if(_filasJugadores.All(j=>j.Id!=antes)) _jugadorSeleccionado=0;
        ActualizarDisponibilidad();
    }
    /// <summary>
    /// Handler for guild and container changes. Once the own-guild reply has set GremioId, it
    /// requests that guild's sheet a single time, then redraws everything with soloTextos set to
    /// false.
    /// </summary>
    private void Actualizar(){ if(_esperandoGremioPropio&&_conexion!.GremioId>0){ _esperandoGremioPropio=false; _conexion.PedirGremio(_conexion.GremioId); } ActualizarVista(false); }
    /// <summary>
    /// soloTextos is true only for language changes. In that case the id spinbox keeps its value
    /// and no limit request is made for the caller's own rank.
    /// </summary>
    private void ActualizarVista(bool soloTextos)
    {
        // A call that arrives while a rebuild is running returns at once and is not repeated
        // afterwards.
        if(_actualizando)return;
        _actualizando=true;
        try
        {
            // Members are rebuilt before ranks because ActualizarRangos reads _filasMiembros for
            // the member rank selector. Ranks come before limits and availability, which read
            // _filasRangos and _rangoSeleccionado.
            ActualizarResultado(); ActualizarFicha(soloTextos); ActualizarInvitaciones(); ActualizarMiembros(); ActualizarRangos(soloTextos); ActualizarLimites(); ActualizarAlmacen(); ActualizarDisponibilidad();
        }
        finally{_actualizando=false;}
    }
    /// <summary>
    /// Shows the last operation result as translated operation and reason text. Failing that, it
    /// shows only the last reason, or nothing when neither exists.
    /// </summary>
    private void ActualizarResultado(){ if(_conexion!.UltimoResultadoGremio is{} r) _resultado.Text=string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.resultado"),_tr!(ClavesGremioCliente.Operacion(r.Operacion)),_tr!(ClavesGremioCliente.ClaveMotivo(r.Motivo))); else _resultado.Text=_conexion.UltimoMotivoGremio is {} motivo?_tr!(ClavesGremioCliente.ClaveMotivo(motivo)):string.Empty; }
    private void ActualizarFicha(bool soloTextos)
    {
        VistaFichaGremio? f=_conexion!.FichaGremio;
        if(f is null){ _ficha.Text=_tr!("gremio.estado.sin_ficha"); return; }
        // On a text-only refresh, the id field is left as the user typed it.
        if(!soloTextos) _gremioId.Value=f.Id;
        // The leader's name comes from the member list. If the leader is not among the members,
        // the numeric id is shown instead.
        string lider=f.Miembros.FirstOrDefault(m=>m.PersonajeId==f.LiderPersonajeId)?.NombrePersonaje??f.LiderPersonajeId.ToString(CultureInfo.CurrentCulture);
        _ficha.Text=string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.ficha"),f.Nombre,f.Id,lider,f.Miembros.Count,f.CreadoEn.ToLocalTime().ToString("g",CultureInfo.CurrentCulture));
    }
    /// <summary>
    /// Rebuilds invitations from the connection and keeps the selected guild id only while that
    /// invitation still exists.
    /// </summary>
    private void ActualizarInvitaciones(){ _filasInvitaciones.Clear(); _filasInvitaciones.AddRange(_conexion!.InvitacionesGremio); _invitaciones.Clear(); foreach(VistaInvitacionGremio i in _filasInvitaciones) _invitaciones.AddItem(string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.invitacion"),i.NombreGremio,i.NombreInvitador,i.NombreRango,i.CaducaEn.ToLocalTime().ToString("g",CultureInfo.CurrentCulture))); if(_filasInvitaciones.Count==0) _invitaciones.AddItem(_tr!("gremio.estado.sin_invitaciones"),null,false); SeleccionarIndice(_invitaciones,_filasInvitaciones.FindIndex(i=>i.GremioId==_invitacionSeleccionada)); if(_filasInvitaciones.All(i=>i.GremioId!=_invitacionSeleccionada)) _invitacionSeleccionada=0; }
    /// <summary>
    /// Without a sheet, the list shows the no-sheet placeholder and the member selection is
    /// cleared.
    /// </summary>
    private void ActualizarMiembros(){ _filasMiembros.Clear(); if(_conexion!.FichaGremio is{} f) _filasMiembros.AddRange(f.Miembros); _miembros.Clear(); foreach(VistaMiembroGremio m in _filasMiembros) _miembros.AddItem(string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.miembro"),m.NombrePersonaje,m.NombreRango,m.IngresoEn.ToLocalTime().ToString("d",CultureInfo.CurrentCulture))); if(_filasMiembros.Count==0) _miembros.AddItem(_tr!("gremio.estado.sin_ficha"),null,false); SeleccionarIndice(_miembros,_filasMiembros.FindIndex(m=>m.PersonajeId==_miembroSeleccionado)); if(_filasMiembros.All(m=>m.PersonajeId!=_miembroSeleccionado)) _miembroSeleccionado=0; }
    private void ActualizarRangos(bool soloTextos)
    {
        // Read before the rank rows are replaced, because RangoElegido indexes into the options
        // list that is about to change.
        long? preferenciaInvitacion=RangoElegido(_rangoInvitacion)?.Id;
        _filasRangos.Clear(); _filasRangos.AddRange(_conexion!.RangosGremio); _rangos.Clear(); foreach(VistaRangoGremio r in _filasRangos) _rangos.AddItem(string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.rango"),r.Nombre,Marca(r.Permisos.PuedeInvitar),Marca(r.Permisos.PuedeExpulsar),Marca(r.Permisos.PuedePublicarAnuncios),Marca(r.Permisos.PuedeDeclararGuerras)));
        if(_filasRangos.Count==0) _rangos.AddItem(_tr!("gremio.estado.sin_rangos"),null,false);
        SeleccionarIndice(_rangos,_filasRangos.FindIndex(r=>r.Id==_rangoSeleccionado)); if(_filasRangos.All(r=>r.Id!=_rangoSeleccionado)) _rangoSeleccionado=0;
        // A draft survives only while a member is selected and it differs from that member's rank.
        // For example, a member at rank 3 with draft 5 keeps 5, but once the server moves them to
        // rank 5 the draft is dropped.
        long actual=_filasMiembros.FirstOrDefault(m=>m.PersonajeId==_miembroSeleccionado)?.RangoId??0; if(_miembroSeleccionado<=0||_rangoMiembroBorrador==actual) _rangoMiembroBorrador=null; long preferenciaMiembro=_rangoMiembroBorrador??actual; CargarOpcionesRango(_rangoMiembro,preferenciaMiembro);
        _opcionesInvitacion.Clear(); _opcionesInvitacion.AddRange(RangosOfrecibles());
        // The first time any rank is offerable, the first one is chosen. Later refreshes restore
        // the earlier choice by id; if that rank is gone, the index is -1 and RangoElegido returns
        // null, which keeps inviting disabled.
        if(!_rangoInvitacionInicializado&&_opcionesInvitacion.Count>0){preferenciaInvitacion=_opcionesInvitacion[0].Id;_rangoInvitacionInicializado=true;}
        CargarOpcionesRango(_rangoInvitacion,preferenciaInvitacion??0);
        ActualizarAvisoRangosOfrecibles();
        // Requests the caller's own rank limits, which ActualizarCuotaRetirada needs to judge
        // withdrawals.
        if(!soloTextos&&MiembroPropio() is{} propio) SolicitarLimites(propio.RangoId);
    }
    /// <summary>
    /// Shows a note only when the caller's rank may invite but no rank can be offered. The leader
    /// gets a separate text key.
    /// </summary>
    private void ActualizarAvisoRangosOfrecibles()
    {
        string? clave=null;
        if(_opcionesInvitacion.Count==0&&MiembroPropio() is {} propio&&_filasRangos.Any(r=>r.Id==propio.RangoId&&r.Permisos.PuedeInvitar))
            clave=_conexion!.FichaGremio?.LiderPersonajeId==propio.PersonajeId?"gremio.estado.sin_rangos_ofrecibles_lider":"gremio.estado.sin_rangos_ofrecibles";
        _sinRangosOfrecibles.Visible=clave!=null;if(clave!=null)_sinRangosOfrecibles.Text=_tr!(clave);
    }
    /// <summary>
    /// Lists the limits cached for the selected rank, with the period shown in hours. Until they
    /// arrive, or with no rank selected, only the placeholder shows and the limit selection is
    /// cleared.
    /// </summary>
    private void ActualizarLimites(){ _filasLimites.Clear(); if(_rangoSeleccionado>0&&_conexion!.LimitesPorRangoGremio.TryGetValue(_rangoSeleccionado,out IReadOnlyList<VistaLimiteRetiradaGremio>? limites)) _filasLimites.AddRange(limites); _limites.Clear(); foreach(VistaLimiteRetiradaGremio l in _filasLimites) _limites.AddItem(string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.limite"),NombreObjeto(l.ObjetoId),l.CantidadMaxima,l.Periodo.TotalHours)); if(_filasLimites.Count==0)_limites.AddItem(_tr!("gremio.estado.sin_limites"),null,false); SeleccionarIndice(_limites,_filasLimites.FindIndex(l=>l.ObjetoId==_objetoLimiteSeleccionado)); if(_filasLimites.All(l=>l.ObjetoId!=_objetoLimiteSeleccionado)) _objetoLimiteSeleccionado=""; }
    /// <summary>
    /// The bag is container 0 in the connection cache. Each row shows the translated object name,
    /// the free count and the instance id.
    /// </summary>
    private void ActualizarAlmacen(){ _filasBolsa.Clear(); if(_conexion!.Contenedores.TryGetValue(0,out VistaContenedor? bolsa)) _filasBolsa.AddRange(bolsa.Elementos); _bolsa.Clear(); foreach(ElementoContenedor e in _filasBolsa) _bolsa.AddItem(string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.objeto_bolsa"),NombreObjeto(e.Linea.ObjetoId),VistaBolsa.Libres(e.Linea),e.InstanciaId)); if(_filasBolsa.Count==0)_bolsa.AddItem(_tr!("gremio.estado.sin_objetos"),null,false); SeleccionarIndice(_bolsa,_filasBolsa.FindIndex(e=>e.InstanciaId==_instanciaSeleccionada)); if(_filasBolsa.All(e=>e.InstanciaId!=_instanciaSeleccionada))_instanciaSeleccionada=0;
        // Guild stock rows come from ExistenciasGremio, and the selection is kept by stock id.
        _filasExistencias.Clear(); _filasExistencias.AddRange(_conexion.ExistenciasGremio); _existencias.Clear(); foreach(VistaExistenciaAlmacenGremio e in _filasExistencias) _existencias.AddItem(string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.existencia"),NombreObjeto(e.ObjetoId),e.Cantidad,e.Mejora,e.Id)); if(_filasExistencias.Count==0)_existencias.AddItem(_tr!("gremio.estado.sin_objetos"),null,false); SeleccionarIndice(_existencias,_filasExistencias.FindIndex(e=>e.Id==_existenciaSeleccionada)); if(_filasExistencias.All(e=>e.Id!=_existenciaSeleccionada))_existenciaSeleccionada=0; }
    /// <summary>
    /// Enables controls from membership and the caller's rank. Non-members see the creation row and
    /// members see the leave/dissolve row. Only the leader may dissolve, change member ranks,
    /// transfer leadership, and edit ranks and limits. Accepting an invitation is blocked while
    /// already in a guild.
    /// </summary>
    private void ActualizarDisponibilidad(){ VistaMiembroGremio? propio=MiembroPropio(); bool lider=_conexion!.FichaGremio?.LiderPersonajeId==_conexion.MiPersonajeId; VistaRangoGremio? rango=propio is null?null:_filasRangos.FirstOrDefault(r=>r.Id==propio.RangoId); _crearGremio.Disabled=propio!=null; _filaCreacion.Visible=propio is null; _filaAccionesGremio.Visible=propio!=null; _salir.Disabled=propio is null; _disolver.Disabled=!lider; _aceptarInvitacion.Disabled=_invitacionSeleccionada<=0||propio!=null; _rechazarInvitacion.Disabled=_invitacionSeleccionada<=0;
      // The caller cannot target themselves for a rank change, expulsion or transfer.
      bool miembroElegible=_miembroSeleccionado>0&&_miembroSeleccionado!=_conexion.MiPersonajeId;
      _cambiarRango.Disabled=!lider||!miembroElegible||RangoElegido(_rangoMiembro)==null;
      // Comparing with != true treats a missing own rank (null) the same as lacking the
      // permission.
      _expulsar.Disabled=rango?.Permisos.PuedeExpulsar!=true||!miembroElegible;
      _traspasar.Disabled=!lider||!miembroElegible; _invitar.Disabled=rango?.Permisos.PuedeInvitar!=true||_jugadorSeleccionado<=0||RangoElegido(_rangoInvitacion)==null;
      bool rangoSeleccionado=_rangoSeleccionado>0;
      _crearRango.Disabled=!lider; _renombrarRango.Disabled=!lider||!rangoSeleccionado; _guardarPermisos.Disabled=!lider||!rangoSeleccionado; _eliminarRango.Disabled=!lider||!rangoSeleccionado; _declararLimite.Disabled=!lider||!rangoSeleccionado; _cambiarLimite.Disabled=!lider||!rangoSeleccionado||_objetoLimiteSeleccionado.Length==0; _quitarLimite.Disabled=!lider||!rangoSeleccionado||_objetoLimiteSeleccionado.Length==0; _depositar.Disabled=propio is null||_instanciaSeleccionada<=0; ActualizarCuotaRetirada(); }
    /// <summary>
    /// Local check of a withdrawal before anything is sent. It returns early while any of the three
    /// fields is still unset.
    /// </summary>
    private void ActualizarCuotaRetirada()
    {
        if(_conexion==null||_retirar==null||_cuota==null) return;
        VistaMiembroGremio? propio=MiembroPropio();
        VistaExistenciaAlmacenGremio? existencia=_filasExistencias.FirstOrDefault(e=>e.Id==_existenciaSeleccionada);
        // Without a membership, a selected stock, or cached limits for the caller's own rank,
        // withdrawal stays disabled and the quota shows as unavailable.
        if(propio==null||existencia==null||!_conexion.LimitesPorRangoGremio.TryGetValue(propio.RangoId,out System.Collections.Generic.IReadOnlyList<VistaLimiteRetiradaGremio>? limites))
        {
            _retirar.Disabled=true;
            _cuota.Text=_tr!("gremio.cuota.no_disponible");
            return;
        }
        VistaLimiteRetiradaGremio? limite=limites.FirstOrDefault(l=>l.ObjetoId==existencia.ObjetoId);
        // Passes 0 as the second argument and the requested amount as the third. The result must
        // be Permitida for the withdraw button to be enabled.
        MotivoRetiradaGremio motivo=ReglasGremios.PuedeRetirar(limite==null?null:new LimiteRetiradaGremio(limite.ObjetoId,limite.CantidadMaxima,limite.Periodo),0,(long)_cantidadRetirada.Value);
        _retirar.Disabled=motivo!=MotivoRetiradaGremio.Permitida;
        // Shows the maximum and period hours with a translated server note, or the unavailable
        // text when the object has no limit.
        _cuota.Text=limite==null?_tr!("gremio.cuota.no_disponible"):string.Format(CultureInfo.CurrentCulture,_tr!("gremio.formato.cuota"),limite.CantidadMaxima,limite.Periodo.TotalHours,_tr!("gremio.cuota.servidor"));
    }
    /// <summary>
    /// Sends at most one limit request per rank per guild. The set resets when GremioId changes.
    /// Rank ids of 0 or below and ranks already cached are skipped, and a false result from
    /// HashSet.Add marks a request already made.
    /// </summary>
    private void SolicitarLimites(long rangoId)
    {
        if(_gremioLimitesSolicitados!=_conexion!.GremioId)
        {
            _limitesSolicitados.Clear();
            _gremioLimitesSolicitados=_conexion.GremioId;
        }
        if(rangoId<=0||_conexion.LimitesPorRangoGremio.ContainsKey(rangoId)||!_limitesSolicitados.Add(rangoId)) return;
        _conexion.PedirLimitesGremio(rangoId);
    }
    /// <summary>
    /// The caller's own member entry in the current sheet, or null with no sheet or no matching
    /// member.
    /// </summary>
    private VistaMiembroGremio? MiembroPropio(){ VistaFichaGremio? f=_conexion!.FichaGremio; return f?.Miembros.FirstOrDefault(m=>m.PersonajeId==_conexion.MiPersonajeId); }
    private PermisosRangoGremio PermisosElegidos()=>new(_puedeInvitar.ButtonPressed,_puedeExpulsar.ButtonPressed,_puedeAnunciar.ButtonPressed,_puedeDeclararGuerras.ButtonPressed);
    /// <summary>
    /// Hours are turned into a TimeSpan, so 24 becomes one day.
    /// </summary>
    private LimiteRetiradaGremio LimiteElegido()=>new(_objetoLimite.Text,(long)_cantidadLimite.Value,System.TimeSpan.FromHours(_periodoHoras.Value));
    private string MotivoActual()=>_motivo.Text;
    /// <summary>
    /// Maps the selector index to the rank in the list that backs that selector. A negative or
    /// out-of-range index gives null.
    /// </summary>
    internal VistaRangoGremio? RangoElegido(OptionButton opcion){ List<VistaRangoGremio> opciones=OpcionesDe(opcion); return opcion.Selected<0||opcion.Selected>=opciones.Count?null:opciones[opcion.Selected]; }
    /// <summary>
    /// Refills the selector from its backing list, then reselects by id. An id that is no longer
    /// present leaves index -1.
    /// </summary>
    private void CargarOpcionesRango(OptionButton opcion,long preferido){ opcion.Clear(); foreach(VistaRangoGremio r in OpcionesDe(opcion)) opcion.AddItem(r.Nombre); SeleccionarOpcionRango(opcion,preferido); }
    private void SeleccionarOpcionRango(OptionButton opcion,long rangoId)
    {
        int indice=OpcionesDe(opcion).FindIndex(r=>r.Id==rangoId);
        opcion.Select(indice);
    }
    /// <summary>
    /// The invitation selector is backed by the offerable subset, and any other selector by the
    /// full rank list.
    /// </summary>
    private List<VistaRangoGremio> OpcionesDe(OptionButton opcion)=>ReferenceEquals(opcion,_rangoInvitacion)?_opcionesInvitacion:_filasRangos;
    /// <summary>
    /// Ranks the caller may offer in an invitation, never including the leader's rank. The leader
    /// may offer any other rank; other members may offer only ranks whose permissions are all
    /// within their own. The result is empty when the sheet, own membership, leader member or own
    /// rank is missing.
    /// </summary>
    private IEnumerable<VistaRangoGremio> RangosOfrecibles()
    {
        if(_conexion!.FichaGremio is not {} ficha||MiembroPropio() is not {} propio) return [];
        if(ficha.Miembros.FirstOrDefault(m=>m.PersonajeId==ficha.LiderPersonajeId)?.RangoId is not {} rangoLider) return [];
        IEnumerable<VistaRangoGremio> sinSustituto=_filasRangos.Where(r=>r.Id!=rangoLider);
        if(ficha.LiderPersonajeId==propio.PersonajeId) return sinSustituto;
        if(_filasRangos.FirstOrDefault(r=>r.Id==propio.RangoId) is not {} rangoPropio) return [];
        return sinSustituto.Where(r=>PermisosContenidos(r.Permisos,rangoPropio.Permisos));
    }
    /// <summary>
    /// True when every permission granted by the offered rank is also held by the caller's rank.
    /// For example, an offered rank with invite and expel against an own rank with invite only
    /// gives false.
    /// </summary>
    private static bool PermisosContenidos(PermisosRangoGremio ofrecidos,PermisosRangoGremio propios)
        => (!ofrecidos.PuedeInvitar||propios.PuedeInvitar)&&(!ofrecidos.PuedeExpulsar||propios.PuedeExpulsar)&&(!ofrecidos.PuedePublicarAnuncios||propios.PuedePublicarAnuncios)&&(!ofrecidos.PuedeDeclararGuerras||propios.PuedeDeclararGuerras);
    /// <summary>
    /// Builds the translation key from the object id, so the shown name depends on that key
    /// existing in the translations.
    /// </summary>
    private string NombreObjeto(string objetoId)=>_tr!("objeto."+objetoId+".nombre");
    /// <summary>
    /// Check mark for a granted permission, dash otherwise.
    /// </summary>
    private static string Marca(bool activa)=>activa?"✓":"—";
    /// <summary>
    /// ItemSelected gives a long index; this check keeps the later int cast and list access in
    /// range.
    /// </summary>
    private static bool IndiceValido(long indice,int cantidad)=>indice>=0&&indice<cantidad;
    /// <summary>
    /// A negative index (id not found) leaves the list with no selection.
    /// </summary>
    private static void SeleccionarIndice(ItemList lista,int indice){if(indice>=0)lista.Select(indice,true);}
    /// <summary>
    /// Adds a scrollable tab page. Its node name gives the first tab title, and the language
    /// callback sets the title again by index.
    /// </summary>
    private VBoxContainer Pagina(TabContainer pestanas,string tituloClave)
    {
        ScrollContainer desplazamiento=new(){Name=_tr!(tituloClave),SizeFlagsHorizontal=SizeFlags.ExpandFill,SizeFlagsVertical=SizeFlags.ExpandFill};
        pestanas.AddChild(desplazamiento);
        // GetIndex is read when the callback runs, so the title goes to the page's current tab
        // position.
        TextosLocalizados.ConTraduccion(desplazamiento,_=>pestanas.SetTabTitle(desplazamiento.GetIndex(),_tr!(tituloClave)));
        VBoxContainer pagina=new(){SizeFlagsHorizontal=SizeFlags.ExpandFill};pagina.AddThemeConstantOverride("separation",8);desplazamiento.AddChild(pagina);return pagina;
    }
    private GridContainer Rejilla(Container padre,int columnas)
    {
        GridContainer grid=new(){Columns=columnas,SizeFlagsHorizontal=SizeFlags.ExpandFill};
        grid.AddThemeConstantOverride("h_separation",8);
        grid.AddThemeConstantOverride("v_separation",8);
        padre.AddChild(grid);
        return grid;
    }
    private Label Etiqueta(string clave,bool expandir=false)
    {
        // The text is set through a callback that translates the key, and the label can expand
        // horizontally when asked.
        Label label=TextosLocalizados.ConTraduccion(new Label{SizeFlagsHorizontal=expandir?SizeFlags.ExpandFill:SizeFlags.ShrinkBegin},control=>control.Text=_tr!(clave));
        label.AddThemeFontSizeOverride("font_size",TamanoTexto);
        return label;
    }
    /// <summary>
    /// Translated once at creation. The update methods replace these labels' text later.
    /// </summary>
    private Label TextoLargo(string clave)=>EtiquetasPanelHud.TextoLargo(_tr!(clave),TamanoTexto);
    private Button Boton(string clave,System.Action accion)
    {
        Button boton=TextosLocalizados.ConTraduccion(new Button{CustomMinimumSize=new(0,AlturaTactil),SizeFlagsHorizontal=SizeFlags.ExpandFill},control=>control.Text=_tr!(clave));
        boton.AddThemeFontSizeOverride("font_size",TamanoTexto);
        // The action is connected to Pressed and runs on every press.
        boton.Pressed+=accion;
        return boton;
    }
    private LineEdit Entrada(string clave)
    {
        // The translated key goes into the placeholder, not into the entered text.
        LineEdit entrada=TextosLocalizados.ConTraduccion(new LineEdit{CustomMinimumSize=new(0,AlturaTactil),SizeFlagsHorizontal=SizeFlags.ExpandFill},control=>control.PlaceholderText=_tr!(clave));
        entrada.AddThemeFontSizeOverride("font_size",TamanoTexto);
        return entrada;
    }
    private CheckBox Casilla(string clave)
    {
        CheckBox casilla=TextosLocalizados.ConTraduccion(new CheckBox{CustomMinimumSize=new(0,AlturaTactil),SizeFlagsHorizontal=SizeFlags.ExpandFill},control=>control.Text=_tr!(clave));
        casilla.AddThemeFontSizeOverride("font_size",TamanoTexto);
        return casilla;
    }
    /// <summary>
    /// Whole-number spinbox clamped to the given range, starting at the minimum.
    /// </summary>
    private static SpinBox Numero(double minimo,double maximo){SpinBox s=new(){MinValue=minimo,MaxValue=maximo,Step=1,Value=minimo,AllowGreater=false,AllowLesser=false,CustomMinimumSize=new(0,AlturaTactil),SizeFlagsHorizontal=SizeFlags.ExpandFill};s.AddThemeFontSizeOverride("font_size",TamanoTexto);return s;}
    private static OptionButton Opcion(){OptionButton o=new(){CustomMinimumSize=new(0,AlturaTactil),SizeFlagsHorizontal=SizeFlags.ExpandFill};o.AddThemeFontSizeOverride("font_size",TamanoTexto);return o;}
    /// <summary>
    /// Unlike the other helpers, it adds itself to the parent, with a 150 px minimum height.
    /// </summary>
    private static ItemList Lista(Container padre){ItemList lista=new(){CustomMinimumSize=new(0,150),SizeFlagsHorizontal=SizeFlags.ExpandFill,SizeFlagsVertical=SizeFlags.ExpandFill};lista.AddThemeFontSizeOverride("font_size",TamanoTexto);padre.AddChild(lista);return lista;}
    /// <summary>
    /// Flat panel style with a 2 px border and 5 px corners in TemaCristal colours.
    /// </summary>
    private static StyleBoxFlat EstiloPanel()=>new(){BgColor=TemaCristal.Fondo,BorderColor=TemaCristal.Plata,BorderWidthLeft=2,BorderWidthTop=2,BorderWidthRight=2,BorderWidthBottom=2,CornerRadiusTopLeft=5,CornerRadiusTopRight=5,CornerRadiusBottomLeft=5,CornerRadiusBottomRight=5};
}
