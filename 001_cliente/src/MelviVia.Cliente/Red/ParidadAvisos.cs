using System.Collections.Frozen;
using System.Collections.Generic;

namespace MelviVia.Cliente.Red;

/// <summary>
/// La presentación de un tipo de aviso: su severidad, el plazo en el escritorio y, si no sale
/// en la banda, por qué.
/// </summary>
public readonly record struct PresentacionAviso(
    SeveridadAviso Severidad,
    ulong PlazoEscritorioMs,
    // Por qué el aviso no sale en la banda; null si sale.
    string SinBandaPorque = null);

/// <summary>
/// La tabla de presentación de cada tipo de aviso, compartida por todos los clientes.
/// </summary>
public static class ParidadAvisos
{
    /// <summary>
    /// La presentación de cada tipo de aviso.
    /// </summary>
    public static readonly FrozenDictionary<TipoAviso, PresentacionAviso> Tabla = new Dictionary<TipoAviso, PresentacionAviso>
    {
        [TipoAviso.NivelSubido] = new(SeveridadAviso.Logro, 4000),
        [TipoAviso.AccionRechazada] = new(SeveridadAviso.Rechazo, 4000),
        [TipoAviso.FaseJefe] = new(SeveridadAviso.Advertencia, 4000),
        [TipoAviso.CanalizacionJefe] = new(SeveridadAviso.Advertencia, 0,
            SinBandaPorque: "se pinta sobre el jefe, con su barra, mientras dura"),
        [TipoAviso.CanalizacionRota] = new(SeveridadAviso.Informacion, 3500),
        [TipoAviso.MejoraSubida] = new(SeveridadAviso.Logro, 4000),
        [TipoAviso.MejoraFallida] = new(SeveridadAviso.Advertencia, 4000),
        [TipoAviso.MejoraImposible] = new(SeveridadAviso.Rechazo, 4000),
        [TipoAviso.MovimientoContenedor] = new(SeveridadAviso.Informacion, 0,
            SinBandaPorque: "la pieza cambia de sitio en la ventana abierta; una banda por cada arrastre sería ruido"),
        [TipoAviso.InvitacionGrupo] = new(SeveridadAviso.Informacion, 0,
            SinBandaPorque: "tiene su propia ventana, con Aceptar y Rechazar"),
        [TipoAviso.Cartel] = new(SeveridadAviso.Informacion, 7000),
        [TipoAviso.DenunciaRecibida] = new(SeveridadAviso.Informacion, 4000),
        [TipoAviso.AccionSocial] = new(SeveridadAviso.Informacion, 4000),
        [TipoAviso.ResultadoInteraccion] = new(SeveridadAviso.Informacion, 4500),
        [TipoAviso.Narrativa] = new(SeveridadAviso.Informacion, 7000),
        [TipoAviso.MercadoConfirmado] = new(SeveridadAviso.Informacion, 4000),
        [TipoAviso.EntradaZona] = new(SeveridadAviso.Informacion, 14000),
        [TipoAviso.PrivadoRecibido] = new(SeveridadAviso.Informacion, 6000),
        [TipoAviso.AccionTienda] = new(SeveridadAviso.Informacion, 4000),
    }.ToFrozenDictionary();
}
