using System;
using MelviVia.Reglas;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// El "recordarme" de la pantalla de acceso sobre el almacén seguro del sistema. Las credenciales de
/// un intento sólo se guardan cuando el servidor confirma la sesión; si las rechaza, se borran las
/// guardadas que coincidan. Un fallo del almacén se avisa y nunca impide entrar.
/// </summary>
internal sealed class RecuerdoCredencialesEntrada
{
    private readonly IAlmacenCredencialesEntrada _almacen;
    private readonly Action<string> _advertir;

    /// <summary>Las credenciales del intento en curso, hasta que se confirme o se pierda.</summary>
    private CredencialesRecordadas? _intento;
    private bool _recordarIntento;

    internal RecuerdoCredencialesEntrada(IAlmacenCredencialesEntrada almacen, Action<string> advertir)
    {
        _almacen = almacen;
        _advertir = advertir;
    }

    /// <summary>Si este equipo tiene dónde guardar credenciales.</summary>
    internal bool Disponible => _almacen.Disponible;

    /// <summary>Las credenciales guardadas, o nada si no hay o no se pueden leer.</summary>
    internal CredencialesRecordadas? Cargar()
    {
        CredencialesRecordadas? recordadas = null;
        // Stays null when nothing is saved, when the store is unavailable (Proteger skips the
        // call) or when reading throws.
        Proteger("leer", () => recordadas = _almacen.Cargar());
        return recordadas;
    }

    /// <summary>Apunta las credenciales que se van a mandar y si el jugador quiere recordarlas.</summary>
    internal void Preparar(string correo, string contrasena, bool recordar)
    {
        _intento = new CredencialesRecordadas(correo, contrasena);
        _recordarIntento = recordar;
    }

    /// <summary>El jugador ya no quiere que se recuerden: se borran las guardadas y las del intento no se guardarán.</summary>
    internal void Olvidar()
    {
        // Only the flag is cleared. The attempt's credentials stay, so a later rejection can still
        // remove matching saved ones.
        _recordarIntento = false;
        Proteger("borrar", _almacen.Borrar);
    }

    /// <summary>La sesión se confirmó: se guardan las credenciales del intento si se pidió recordarlas.</summary>
    internal void ConfirmarAcceso()
    {
        // Saving must happen before CancelarIntento, which drops both the credentials and the
        // flag.
        if (_intento is { } intento && _recordarIntento)
            Proteger("guardar", () => _almacen.Guardar(intento));
        CancelarIntento();
    }

    /// <summary>
    /// La sesión terminó sin vuelta atrás. Si fue porque la contraseña cambió, la guardada ya no sirve.
    /// </summary>
    internal void AccesoTerminado(string clave)
    {
        CancelarIntento();
        if (clave == ClavesTraduccion.Sesion.ContrasenaCambiada)
            Proteger("borrar", _almacen.Borrar);
    }

    /// <summary>El servidor rechazó el correo o la contraseña: si eran las guardadas, se borran.</summary>
    internal void RechazarCredenciales()
    {
        if (_intento is { } intento)
            Proteger("borrar", () => _almacen.BorrarSiCoincide(intento));
        CancelarIntento();
    }

    /// <summary>Se abandona el intento en curso sin tocar lo guardado.</summary>
    internal void CancelarIntento()
    {
        _intento = null;
        _recordarIntento = false;
    }

    private void Proteger(string operacion, Action accion)
    {
        // Without a store, every operation does nothing and no warning is raised.
        if (!_almacen.Disponible) return;
        try
        {
            accion();
        }
        catch (Exception ex)
        {
            // The text built here adds only the operation name and the exception, never the
            // credentials.
            _advertir($"no se pudieron {operacion} las credenciales recordadas: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
