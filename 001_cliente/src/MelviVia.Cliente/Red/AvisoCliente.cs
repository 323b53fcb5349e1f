using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Un aviso del servidor ya cerrado: que el cliente lo deje en el registro y en la banda sin
/// interpretar el código en cada sitio donde se muestra.
/// </summary>
public sealed partial record AvisoCliente(
    TipoAviso Tipo,
    string Clave,
    IReadOnlyList<object> Argumentos,
    // Cuándo salió: la marca del motor al recibir el mensaje.
    ulong EmitidoMs)
{
    /// <summary>
    /// El mínimo de lectura en pantalla para un texto.
    /// </summary>
    /// <remarks>
    /// 1,5 s más 60 ms por carácter, con un techo de 9 s.
    /// </remarks>
    public static ulong LecturaMs(string texto) =>
        Math.Min(9_000ul, 1_500ul + 60ul * (ulong)(texto?.Length ?? 0));

    /// <summary>
    /// El texto listo para mostrar: lo que traduce el lugar para la clave y los argumentos ya
    /// cerrados del aviso venido del servidor.
    /// </summary>
    public string Texto(Func<string, string> traducir)
    {
        // The key is translated first. With no arguments the template is returned untouched, so
        // braces in it are never treated as placeholders.
        var plantilla = traducir(Clave);
        // Solo se formatea cuando hay argumentos.
        return Argumentos.Count == 0 ? plantilla : string.Format(plantilla, Argumentos.ToArray());
    }
}

/// <summary>
/// Lo que se ve sobre el escenario: el aviso que acaba de llegar, y solo ese.
/// </summary>
public sealed class CanalAvisos
{
    private AvisoCliente _banda;

    /// <summary>El último aviso recibido.</summary>
    public AvisoCliente Ultimo { get; private set; }

    /// <summary>
    /// El aviso que se ve en ese instante en la banda, o <c>null</c> si ya venció.
    /// </summary>
    /// <remarks>
    /// Con <paramref name="traducir"/> el fin se calcula con el texto traducido; sin él, con el
    /// plazo ya fijado del aviso.
    /// </remarks>
    public AvisoCliente EnBanda(ulong ahoraMs, System.Func<string, string> traducir = null)
    {
        // The field is read once, so the null check and the deadline both use the same notice.
        var cual = _banda;
        return cual != null && ahoraMs < (traducir == null ? cual.HastaMs : cual.HastaMsLeyendo(traducir)) ? cual : null;
    }

    /// <summary>
    /// Deja el aviso como el último recibido y, si su tipo sale en la banda, en ella.
    /// </summary>
    public AvisoCliente Emitir(TipoAviso tipo, string clave, ulong ahoraMs, params object[] argumentos)
    {
        var aviso = new AvisoCliente(tipo, clave, argumentos, ahoraMs);
        Ultimo = aviso;
        // Ultimo always changes, but the band only takes types whose table entry gives no reason
        // to leave it out. A type left out keeps the previous band notice, which may still be
        // within its time.
        if (ParidadAvisos.Tabla[tipo].SinBandaPorque == null) _banda = aviso;
        return aviso;
    }

    /// <summary>Para el salto a otra zona: la anterior ya no tiene nada que decir aquí.</summary>
    public void Olvidar()
    {
        // Both are cleared, so nothing from the previous zone stays as last notice or in the band.
        Ultimo = null;
        _banda = null;
    }
}
