/*
 * Keeps the client's copy of open container windows keyed by container id, plus a set of ids
 * closed locally. Aplicar stores a view, and Cerrar drops the view and blocks its window until
 * Solicitar removes the id from the closed set. Reiniciar empties both collections and raises
 * Reiniciado.
 */
using System.Collections.ObjectModel;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Red;

/// <summary>Réplica cliente de las ventanas de cofres/itinerantes abiertas.</summary>
public sealed class EstadoContenedoresCliente
{
    private readonly Dictionary<long, VistaContenedor> _vistas = [];
    private readonly HashSet<long> _cerrados = [];
    public EstadoContenedoresCliente() => Vistas = new ReadOnlyDictionary<long, VistaContenedor>(_vistas);
    public IReadOnlyDictionary<long, VistaContenedor> Vistas { get; }
    public event Action? Reiniciado;
    public bool VentanaPermitida(long id) => !_cerrados.Contains(id);
    internal void Solicitar(long id) => _cerrados.Remove(id);

    internal void Aplicar(VistaContenedor vista)
    {
        // Copies the admitted-class lists, including each element's own list, into new read-only
        // arrays, so later changes to the incoming lists don't reach the stored view.
        _vistas[vista.ContenedorId] = vista with
        {
            ClasesAdmitidas = Array.AsReadOnly(vista.ClasesAdmitidas.ToArray()),
            Elementos = Array.AsReadOnly(vista.Elementos.Select(e => e with
            {
                ClasesAdmitidas = Array.AsReadOnly(e.ClasesAdmitidas.ToArray())
            }).ToArray())
        };
    }
    internal void Cerrar(long id) { _cerrados.Add(id); _vistas.Remove(id); }
    public void Reiniciar() { _vistas.Clear(); _cerrados.Clear(); Reiniciado?.Invoke(); }
}
