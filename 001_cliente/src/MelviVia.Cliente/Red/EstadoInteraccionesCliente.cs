/*
 * Holds the client's examine, confirmation and result views, plus a targeting mode. Contexto is a
 * counter raised by CerrarContexto; a confirmation or result counts as current only while its
 * recorded context equals it, so closing a context makes the result stale without clearing it.
 * Apuntar starts targeting with an object and an action, and ElegirObjetivo turns the chosen
 * target into a request and ends the mode.
 */
using MelviVia.Reglas.Interacciones;

namespace MelviVia.Cliente.Red;

/// <summary>
/// Estado de presentación autoritativa de examen, confirmación, resultado y casilla.
/// </summary>
public sealed class EstadoInteraccionesCliente
{
    private AccionInteraccion? _accionApuntada;

    public VistaExamen? Examen { get; set; }
    public SolicitudConfirmacionInteraccion? Confirmacion { get; set; }
    public ResultadoInteraccion? Resultado { get; set; }
    public long Contexto { get; private set; }
    /// <summary>
    /// -1 never equals Contexto, which starts at 0 and only increases, so nothing is current until
    /// a context is recorded.
    /// </summary>
    internal long ContextoConfirmacion { get; set; } = -1;
    internal long ContextoResultado { get; set; } = -1;
    public bool ConfirmacionVigente => Confirmacion is not null && ContextoConfirmacion == Contexto;
    public bool ResultadoVigente => Resultado is not null && ContextoResultado == Contexto;

    public void CerrarContexto()
    {
        Contexto++;
        Confirmacion = null;
        CancelarApuntado();
    }

    public ObjetivoInteraccion? ObjetoApuntado { get; private set; }
    public bool EsperandoCasilla =>
        ObjetoApuntado is not null && _accionApuntada == AccionInteraccion.Mover;

    public event Action? Reiniciado;

    public void Apuntar(ObjetivoInteraccion objeto,
        AccionInteraccion accion = AccionInteraccion.UsarConObjetivo)
    {
        ObjetoApuntado = objeto;
        _accionApuntada = accion;
    }

    public void CancelarApuntado()
    {
        ObjetoApuntado = null;
        _accionApuntada = null;
    }

    /// <summary>Completa el modo objetivo con la casilla recibida por la presentación.</summary>
    public PeticionInteraccion? ElegirObjetivo(ObjetivoInteraccion objetivo)
    {
        if (ObjetoApuntado is not { } origen)
            return null;
        // A move accepts only a tile target; any other target is rejected and targeting stays
        // active.
        if (_accionApuntada == AccionInteraccion.Mover &&
            objetivo.Tipo != TipoObjetivoInteraccion.Casilla)
            return null;
        // The action is read before CancelarApuntado clears it; Apuntar and CancelarApuntado set
        // and clear both fields together, so it has a value whenever ObjetoApuntado does.
        AccionInteraccion accion = _accionApuntada!.Value;
        CancelarApuntado();
        return new PeticionInteraccion(accion, origen, objetivo);
    }

    public void Reiniciar()
    {
        CerrarContexto();
        Examen = null;
        Confirmacion = null;
        Resultado = null;
        CancelarApuntado();
        Reiniciado?.Invoke();
    }
}
