namespace MelviVia.Cliente.Entrada;

/// <summary>
/// Credenciales recordadas sólo en la memoria del proceso: el almacén de los fixtures de entrada, que
/// corren sin red y no deben tocar el almacén seguro del sistema ni guardar secretos reales.
/// </summary>
internal sealed class AlmacenCredencialesMemoria : IAlmacenCredencialesEntrada
{
    private CredencialesRecordadas? _guardadas;

    /// <summary>
    /// Always available, because it needs nothing from the platform.
    /// </summary>
    public bool Disponible => true;

    public CredencialesRecordadas? Cargar() => _guardadas;

    public void Guardar(CredencialesRecordadas credenciales) => _guardadas = credenciales;

    public void Borrar() => _guardadas = null;

    public bool BorrarSiCoincide(CredencialesRecordadas esperadas)
    {
        // Record equality compares Correo and Contrasena by value. With nothing stored nothing
        // matches, and nothing is cleared.
        if (_guardadas != esperadas) return false;
        Borrar();
        return true;
    }
}
