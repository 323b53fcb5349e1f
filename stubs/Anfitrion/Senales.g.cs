// Suple al generador de código de Godot.NET.Sdk (que solo corre en la compilación real): la parte que escribe
// para las [Signal] del cliente (SignalName, eventos y su reparto). El proyecto Godot no compila este fichero.
#nullable enable
namespace MelviVia.Cliente.Red {
partial class ConexionServidor {
  public new class SignalName : global::Godot.Node.SignalName {
    public static readonly global::Godot.StringName Conectado = "Conectado";
    public static readonly global::Godot.StringName Rechazado = "Rechazado";
    public static readonly global::Godot.StringName EstadoRed = "EstadoRed";
    public static readonly global::Godot.StringName Reconectando = "Reconectando";
    public static readonly global::Godot.StringName SesionIniciada = "SesionIniciada";
    public static readonly global::Godot.StringName MundoListo = "MundoListo";
    public static readonly global::Godot.StringName MundoCambio = "MundoCambio";
    public static readonly global::Godot.StringName MercadoCambio = "MercadoCambio";
    public static readonly global::Godot.StringName TiendaCambio = "TiendaCambio";
    public static readonly global::Godot.StringName SocialCambio = "SocialCambio";
    public static readonly global::Godot.StringName GremioCambio = "GremioCambio";
    public static readonly global::Godot.StringName ViviendaCambio = "ViviendaCambio";
    public static readonly global::Godot.StringName ContenedoresCambio = "ContenedoresCambio";
    public static readonly global::Godot.StringName InteraccionCambio = "InteraccionCambio";
    public static readonly global::Godot.StringName TacticaCambio = "TacticaCambio";
    public static readonly global::Godot.StringName CambioContrasenaRechazado = "CambioContrasenaRechazado";
  }
  private ConectadoEventHandler? backing_Conectado;
  public event ConectadoEventHandler Conectado { add => backing_Conectado += value; remove => backing_Conectado -= value; }
  private RechazadoEventHandler? backing_Rechazado;
  public event RechazadoEventHandler Rechazado { add => backing_Rechazado += value; remove => backing_Rechazado -= value; }
  private EstadoRedEventHandler? backing_EstadoRed;
  public event EstadoRedEventHandler EstadoRed { add => backing_EstadoRed += value; remove => backing_EstadoRed -= value; }
  private ReconectandoEventHandler? backing_Reconectando;
  public event ReconectandoEventHandler Reconectando { add => backing_Reconectando += value; remove => backing_Reconectando -= value; }
  private SesionIniciadaEventHandler? backing_SesionIniciada;
  public event SesionIniciadaEventHandler SesionIniciada { add => backing_SesionIniciada += value; remove => backing_SesionIniciada -= value; }
  private MundoListoEventHandler? backing_MundoListo;
  public event MundoListoEventHandler MundoListo { add => backing_MundoListo += value; remove => backing_MundoListo -= value; }
  private MundoCambioEventHandler? backing_MundoCambio;
  public event MundoCambioEventHandler MundoCambio { add => backing_MundoCambio += value; remove => backing_MundoCambio -= value; }
  private MercadoCambioEventHandler? backing_MercadoCambio;
  public event MercadoCambioEventHandler MercadoCambio { add => backing_MercadoCambio += value; remove => backing_MercadoCambio -= value; }
  private TiendaCambioEventHandler? backing_TiendaCambio;
  public event TiendaCambioEventHandler TiendaCambio { add => backing_TiendaCambio += value; remove => backing_TiendaCambio -= value; }
  private SocialCambioEventHandler? backing_SocialCambio;
  public event SocialCambioEventHandler SocialCambio { add => backing_SocialCambio += value; remove => backing_SocialCambio -= value; }
  private GremioCambioEventHandler? backing_GremioCambio;
  public event GremioCambioEventHandler GremioCambio { add => backing_GremioCambio += value; remove => backing_GremioCambio -= value; }
  private ViviendaCambioEventHandler? backing_ViviendaCambio;
  public event ViviendaCambioEventHandler ViviendaCambio { add => backing_ViviendaCambio += value; remove => backing_ViviendaCambio -= value; }
  private ContenedoresCambioEventHandler? backing_ContenedoresCambio;
  public event ContenedoresCambioEventHandler ContenedoresCambio { add => backing_ContenedoresCambio += value; remove => backing_ContenedoresCambio -= value; }
  private InteraccionCambioEventHandler? backing_InteraccionCambio;
  public event InteraccionCambioEventHandler InteraccionCambio { add => backing_InteraccionCambio += value; remove => backing_InteraccionCambio -= value; }
  private TacticaCambioEventHandler? backing_TacticaCambio;
  public event TacticaCambioEventHandler TacticaCambio { add => backing_TacticaCambio += value; remove => backing_TacticaCambio -= value; }
  private CambioContrasenaRechazadoEventHandler? backing_CambioContrasenaRechazado;
  public event CambioContrasenaRechazadoEventHandler CambioContrasenaRechazado { add => backing_CambioContrasenaRechazado += value; remove => backing_CambioContrasenaRechazado -= value; }
  protected override void RaiseGodotClassSignalCallbacks(global::Godot.StringName signal, global::Godot.Variant[] args) {
    if (signal == SignalName.Conectado && args.Length == 0) { backing_Conectado?.Invoke(); return; }
    if (signal == SignalName.Rechazado && args.Length == 1) { backing_Rechazado?.Invoke(args[0].As<string>()); return; }
    if (signal == SignalName.EstadoRed && args.Length == 1) { backing_EstadoRed?.Invoke(args[0].As<string>()); return; }
    if (signal == SignalName.Reconectando && args.Length == 1) { backing_Reconectando?.Invoke(args[0].As<int>()); return; }
    if (signal == SignalName.SesionIniciada && args.Length == 0) { backing_SesionIniciada?.Invoke(); return; }
    if (signal == SignalName.MundoListo && args.Length == 0) { backing_MundoListo?.Invoke(); return; }
    if (signal == SignalName.MundoCambio && args.Length == 0) { backing_MundoCambio?.Invoke(); return; }
    if (signal == SignalName.MercadoCambio && args.Length == 0) { backing_MercadoCambio?.Invoke(); return; }
    if (signal == SignalName.TiendaCambio && args.Length == 0) { backing_TiendaCambio?.Invoke(); return; }
    if (signal == SignalName.SocialCambio && args.Length == 0) { backing_SocialCambio?.Invoke(); return; }
    if (signal == SignalName.GremioCambio && args.Length == 0) { backing_GremioCambio?.Invoke(); return; }
    if (signal == SignalName.ViviendaCambio && args.Length == 0) { backing_ViviendaCambio?.Invoke(); return; }
    if (signal == SignalName.ContenedoresCambio && args.Length == 0) { backing_ContenedoresCambio?.Invoke(); return; }
    if (signal == SignalName.InteraccionCambio && args.Length == 0) { backing_InteraccionCambio?.Invoke(); return; }
    if (signal == SignalName.TacticaCambio && args.Length == 0) { backing_TacticaCambio?.Invoke(); return; }
    if (signal == SignalName.CambioContrasenaRechazado && args.Length == 1) { backing_CambioContrasenaRechazado?.Invoke(args[0].As<string>()); return; }
    base.RaiseGodotClassSignalCallbacks(signal, args);
  }
}
}
namespace MelviVia.Cliente.Controles {
partial class MandoTactil {
  public new class SignalName : global::Godot.Control.SignalName {
    public static readonly global::Godot.StringName DireccionPedida = "DireccionPedida";
    public static readonly global::Godot.StringName HabilidadPedida = "HabilidadPedida";
    public static readonly global::Godot.StringName ObjetivoPedido = "ObjetivoPedido";
    public static readonly global::Godot.StringName BolsaPedida = "BolsaPedida";
    public static readonly global::Godot.StringName AmigosPedida = "AmigosPedida";
    public static readonly global::Godot.StringName AjustesPedidos = "AjustesPedidos";
    public static readonly global::Godot.StringName MenuPedida = "MenuPedida";
    public static readonly global::Godot.StringName AccionMenuPedida = "AccionMenuPedida";
    public static readonly global::Godot.StringName TacticasPedidas = "TacticasPedidas";
  }
  private DireccionPedidaEventHandler? backing_DireccionPedida;
  public event DireccionPedidaEventHandler DireccionPedida { add => backing_DireccionPedida += value; remove => backing_DireccionPedida -= value; }
  private HabilidadPedidaEventHandler? backing_HabilidadPedida;
  public event HabilidadPedidaEventHandler HabilidadPedida { add => backing_HabilidadPedida += value; remove => backing_HabilidadPedida -= value; }
  private ObjetivoPedidoEventHandler? backing_ObjetivoPedido;
  public event ObjetivoPedidoEventHandler ObjetivoPedido { add => backing_ObjetivoPedido += value; remove => backing_ObjetivoPedido -= value; }
  private BolsaPedidaEventHandler? backing_BolsaPedida;
  public event BolsaPedidaEventHandler BolsaPedida { add => backing_BolsaPedida += value; remove => backing_BolsaPedida -= value; }
  private AmigosPedidaEventHandler? backing_AmigosPedida;
  public event AmigosPedidaEventHandler AmigosPedida { add => backing_AmigosPedida += value; remove => backing_AmigosPedida -= value; }
  private AjustesPedidosEventHandler? backing_AjustesPedidos;
  public event AjustesPedidosEventHandler AjustesPedidos { add => backing_AjustesPedidos += value; remove => backing_AjustesPedidos -= value; }
  private MenuPedidaEventHandler? backing_MenuPedida;
  public event MenuPedidaEventHandler MenuPedida { add => backing_MenuPedida += value; remove => backing_MenuPedida -= value; }
  private AccionMenuPedidaEventHandler? backing_AccionMenuPedida;
  public event AccionMenuPedidaEventHandler AccionMenuPedida { add => backing_AccionMenuPedida += value; remove => backing_AccionMenuPedida -= value; }
  private TacticasPedidasEventHandler? backing_TacticasPedidas;
  public event TacticasPedidasEventHandler TacticasPedidas { add => backing_TacticasPedidas += value; remove => backing_TacticasPedidas -= value; }
  protected override void RaiseGodotClassSignalCallbacks(global::Godot.StringName signal, global::Godot.Variant[] args) {
    if (signal == SignalName.DireccionPedida && args.Length == 1) { backing_DireccionPedida?.Invoke(args[0].As<int>()); return; }
    if (signal == SignalName.HabilidadPedida && args.Length == 0) { backing_HabilidadPedida?.Invoke(); return; }
    if (signal == SignalName.ObjetivoPedido && args.Length == 0) { backing_ObjetivoPedido?.Invoke(); return; }
    if (signal == SignalName.BolsaPedida && args.Length == 0) { backing_BolsaPedida?.Invoke(); return; }
    if (signal == SignalName.AmigosPedida && args.Length == 0) { backing_AmigosPedida?.Invoke(); return; }
    if (signal == SignalName.AjustesPedidos && args.Length == 0) { backing_AjustesPedidos?.Invoke(); return; }
    if (signal == SignalName.MenuPedida && args.Length == 0) { backing_MenuPedida?.Invoke(); return; }
    if (signal == SignalName.AccionMenuPedida && args.Length == 1) { backing_AccionMenuPedida?.Invoke(args[0].As<int>()); return; }
    if (signal == SignalName.TacticasPedidas && args.Length == 0) { backing_TacticasPedidas?.Invoke(); return; }
    base.RaiseGodotClassSignalCallbacks(signal, args);
  }
}
}
namespace MelviVia.Cliente.Controles {
partial class MandoTactil {
partial class Joystick {
  public new class SignalName : global::MelviVia.Cliente.Controles.MandoTactil.Reubicable.SignalName {
    public static readonly global::Godot.StringName Movido = "Movido";
  }
  private MovidoEventHandler? backing_Movido;
  public event MovidoEventHandler Movido { add => backing_Movido += value; remove => backing_Movido -= value; }
  protected override void RaiseGodotClassSignalCallbacks(global::Godot.StringName signal, global::Godot.Variant[] args) {
    if (signal == SignalName.Movido && args.Length == 1) { backing_Movido?.Invoke(args[0].As<global::MelviVia.Reglas.Mundo.Direccion>()); return; }
    base.RaiseGodotClassSignalCallbacks(signal, args);
  }
}
}
}
namespace MelviVia.Cliente.Controles {
partial class MandoTactil {
partial class BotonAccion {
  public new class SignalName : global::MelviVia.Cliente.Controles.MandoTactil.Reubicable.SignalName {
    public static readonly global::Godot.StringName Pulsado = "Pulsado";
  }
  private PulsadoEventHandler? backing_Pulsado;
  public event PulsadoEventHandler Pulsado { add => backing_Pulsado += value; remove => backing_Pulsado -= value; }
  protected override void RaiseGodotClassSignalCallbacks(global::Godot.StringName signal, global::Godot.Variant[] args) {
    if (signal == SignalName.Pulsado && args.Length == 0) { backing_Pulsado?.Invoke(); return; }
    base.RaiseGodotClassSignalCallbacks(signal, args);
  }
}
}
}
