/*
 * Declares the entry flow's eleven phases, from Conectando to Oculta, and its seven actions. It
 * also declares an interface that loads, saves and deletes remembered credentials, plus a
 * conditional delete that takes the expected credentials.
 */
namespace MelviVia.Cliente.Entrada;

internal enum FaseEntrada
{
    Conectando,
    Acceso,
    Registrando,
    Autenticando,
    CargandoPersonajes,
    Seleccion,
    EditandoCreacion,
    Creando,
    Entrando,
    Reanudando,
    Oculta
}

internal enum AccionEntrada
{
    /// <summary>
    /// Ninguna is the first member, so it is the default value of an AccionEntrada.
    /// </summary>
    Ninguna,
    Registrar,
    Autenticar,
    PedirPersonajes,
    CrearPersonaje,
    SeleccionarPersonaje,
    Reconectar
}

internal interface IAlmacenCredencialesEntrada
{
    bool Disponible { get; }
    CredencialesRecordadas? Cargar();
    void Guardar(CredencialesRecordadas credenciales);
    void Borrar();
    bool BorrarSiCoincide(CredencialesRecordadas esperadas);
}
