/*
 * Test doubles for the client's network layer. AplicadorFalso hands every frame to the given
 * action. EmisorFalso either records and accepts every send or rejects them all. PuertoFalso
 * builds an IPuertoTramas at runtime whose getters return preset or previously set values and
 * whose other calls are logged.
 */
using System.Reflection;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Pruebas.Nucleo;

/// <summary>Aplicador que entrega cada trama a la acción dada.</summary>
internal sealed class AplicadorFalso(Action<TramaDelServidor> aplicar) : IAplicadorMensajes
{
    public void Aplicar(TramaDelServidor trama) => aplicar(trama);
}

/// <summary>Emisor que deja salir (y guarda) o rechaza todo envío.</summary>
internal sealed class EmisorFalso(bool sale = true) : IEmisorTramas
{
    public List<EscritorBinario> Enviados { get; } = [];

    public bool Enviar(EscritorBinario mensaje)
    {
        if (sale) Enviados.Add(mensaje);
        return sale;
    }
}

/// <summary>Puerto de tramas mínimo: devuelve lo que se le fija y anota las llamadas.</summary>
public class PuertoFalso : DispatchProxy
{
    public Dictionary<string, object?> Valores { get; } = [];
    public List<string> Llamadas { get; } = [];

    /// <summary>
    /// Create returns a proxy that is itself a PuertoFalso, so the cast gives the test the same
    /// object's Valores and Llamadas; keys are property names without the get_ prefix.
    /// </summary>
    internal static (IPuertoTramas Puerto, PuertoFalso Falso) Crear(params (string Nombre, object? Valor)[] valores)
    {
        IPuertoTramas puerto = Create<IPuertoTramas, PuertoFalso>();
        var falso = (PuertoFalso)(object)puerto;
        foreach (var (nombre, valor) in valores) falso.Valores[nombre] = valor;
        return (puerto, falso);
    }

    protected override object? Invoke(MethodInfo? metodo, object?[]? args)
    {
        string nombre = metodo!.Name;
        // A setter stores under the bare name (set_Vida stores "Vida"), so a later get_Vida
        // returns it; getters with no entry are not logged and get a default.
        if (nombre.StartsWith("set_")) { Valores[nombre[4..]] = args![0]; return null; }
        if (nombre.StartsWith("get_") && Valores.TryGetValue(nombre[4..], out object? valor)) return valor;
        if (!nombre.StartsWith("get_")) Llamadas.Add($"{nombre}({string.Join(", ", args ?? [])})");
        Type tipo = metodo.ReturnType;
        // Value types get a default instance rather than null, so the caller's unboxing of an int
        // or bool result does not fail.
        return tipo.IsValueType && tipo != typeof(void) ? Activator.CreateInstance(tipo) : null;
    }
}
