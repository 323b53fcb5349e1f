using System.Net;
using System.Net.Sockets;
using MelviVia.Reglas.Protocolo;
using MelviVia.Servidor;

namespace MelviVia.Pruebas.Servidor;

public class ServidorSuplentePruebas
{
    /// <summary>
    /// El servidor suplente en un puerto libre. Otra conexión de las pruebas en paralelo puede tomar el puerto antes que
    /// el servidor: entonces se prueba otro.
    /// </summary>
    internal static ServidorJuego EnPuertoLibre(PerfilLanzamiento? perfil = null)
    {
        for (int intento = 1; ; intento++)
        {
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            var puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            try { return ServidorJuego.Iniciar(puerto, perfil); }
            catch (HttpListenerException) when (intento < 5) { }
        }
    }
}
