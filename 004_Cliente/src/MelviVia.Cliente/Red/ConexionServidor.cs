using System;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;

namespace MelviVia.Cliente.Red;

/// <summary>Gestiona el ciclo de vida de la conexion WebSocket con el servidor.</summary>
public partial class ConexionServidor : Node, IAplicadorMensajes, IEmisorTramas, IPuertoTramas
{
    // Verdadero si los registros de movimiento se imprimen en la salida estandar.
    private static readonly bool RegistrarMovimientos = System.Environment.GetEnvironmentVariable("MELVIVIA_LOG_MOVIMIENTOS") == "1";

    /// <summary>
    /// Selects a BotinVista's DesapareceEnMs value. It is held in one static readonly field, so
    /// every use shares the same delegate instance. The value is a ulong of milliseconds, so it is
    /// never negative.
    /// </summary>
    private static readonly Func<BotinVista, ulong> VencimientoBotin = botin => botin.DesapareceEnMs;

    /// <summary>Emitido cuando el servidor acepta la conexion.</summary>
    [Signal] public delegate void ConectadoEventHandler();

    /// <summary>Emitido cuando el servidor rechaza la conexion con un motivo.</summary>
    [Signal] public delegate void RechazadoEventHandler(string motivoClave);

    /// <summary>Emitido cuando cambia el estado de la red, con la clave del aviso.</summary>
    [Signal] public delegate void EstadoRedEventHandler(string clave);

    /// <summary>Emitido en cada segundo de la cuenta atras de reconexion con el tiempo restante.</summary>
    [Signal] public delegate void ReconectandoEventHandler(int segundosRestantes);

    /// <summary>Emitido cuando el servidor confirma la sesion del jugador.</summary>
    [Signal] public delegate void SesionIniciadaEventHandler();

    /// <summary>Emitido cuando se aplica una instantanea del mundo.</summary>
    [Signal] public delegate void MundoListoEventHandler();

    /// <summary>Emitido cuando el servidor envia un cambio en el mundo.</summary>
    [Signal] public delegate void MundoCambioEventHandler();

    /// <summary>Emitido cuando cambia el mercado.</summary>
    [Signal] public delegate void MercadoCambioEventHandler();

    /// <summary>Emitido cuando cambia la tienda.</summary>
    [Signal] public delegate void TiendaCambioEventHandler();

    /// <summary>Emitido cuando cambia el estado social.</summary>
    [Signal] public delegate void SocialCambioEventHandler();

    /// <summary>Emitido cuando cambia el gremio.</summary>
    [Signal] public delegate void GremioCambioEventHandler();

    /// <summary>Emitido cuando cambia la vivienda.</summary>
    [Signal] public delegate void ViviendaCambioEventHandler();

    /// <summary>Emitido cuando cambian los contenedores.</summary>
    [Signal] public delegate void ContenedoresCambioEventHandler();

    /// <summary>Emitido cuando cambia una interaccion.</summary>
    [Signal] public delegate void InteraccionCambioEventHandler();

    /// <summary>Emitido cuando cambia la tactica.</summary>
    [Signal] public delegate void TacticaCambioEventHandler();

    /// <summary>Emitido cuando el servidor rechaza el cambio de contrasena.</summary>
    [Signal] public delegate void CambioContrasenaRechazadoEventHandler(string motivoClave);
}
