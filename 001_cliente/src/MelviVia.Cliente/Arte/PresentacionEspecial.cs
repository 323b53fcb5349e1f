namespace MelviVia.Cliente.Arte;

using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;

/// <summary>
/// Presentación visual del especial anunciado de un actor: reserva la postura de espera
/// hasta el impacto y, en las formas que avanzan, registra el paso de la carga.
/// </summary>
public sealed class PresentacionEspecial
{
    /// <summary>Milisegundos que dura la elevación visual del avance.</summary>
    public const int MsAvance = 230;

    /// <summary>Tolerancia para aceptar retraso entre el impacto anunciado y el desplazamiento recibido.</summary>
    public const ulong ToleranciaImpactoMs = 350;

    private bool _avanzo;

    /// <summary>Inicio de la reserva, reloj del render o cero.</summary>
    public ulong Desde { get; set; }

    /// <summary>Resolución anunciada, reloj del render o cero.</summary>
    public ulong Impacto { get; set; }

    /// <summary>Aviso que provocó la animación, cuando el servidor lo envió.</summary>
    public Telegrafia? Aviso { get; private set; }

    /// <summary>Inicio del avance de una carga, reloj del render o cero.</summary>
    public ulong AvanceDesde { get; private set; }

    /// <summary>Guarda un aviso aceptado por el servidor para el actor visible.</summary>
    public void Anunciar(Telegrafia aviso, ulong ahora)
    {
        Aviso = aviso;
        Desde = ahora;
        // The impact is kept in render-clock time: announced at 10000 with 800 ms, Impacto is
        // 10800.
        Impacto = ahora + (ulong)aviso.Milisegundos;
        // A new announcement re-arms the step, so each aviso can produce at most one advance.
        _avanzo = false;
        AvanceDesde = 0;
    }

    /// <summary>
    /// Sustituye la postura de espera por el paso visible si el desplazamiento cumple el
    /// aviso pendiente; cualquier otro movimiento cancela sólo la presentación.
    /// </summary>
    public bool Mover(FormaCriatura forma, Posicion origen, Posicion destino, ulong ahora)
    {
        // A move that stays in place, or a form without an animated special, returns false and
        // leaves the presentation untouched.
        if (origen == destino || !SecuenciaAnimacion.TieneEspecialAnimado(forma))
        {
            return false;
        }

        // The step counts only for a line aviso, from the announced origin, on the same floor, and
        // from the impact up to 350 ms late: with Impacto 10800 the window runs from 10800 to
        // 11150.
        if (SecuenciaAnimacion.TieneAvanceEspecial(forma) &&
            !_avanzo &&
            Desde > 0 &&
            Aviso is { Forma: FormaTelegrafia.Linea } aviso &&
            origen == aviso.Origen &&
            ahora >= Impacto &&
            ahora - Impacto <= ToleranciaImpactoMs &&
            destino.Piso == origen.Piso)
        {
            Posicion estimado = origen;
            // The destination must lie within the first two tiles along the aviso direction for
            // ArpiaVendaval, three for the other forms, and never beyond aviso.Tamano.
            int pasos = Math.Min(
                aviso.Tamano,
                forma == FormaCriatura.ArpiaVendaval ? 2 : 3);
            for (int i = 0; i < pasos; i++)
            {
                estimado = estimado.Desplazar(aviso.Direccion);
                if (estimado == destino)
                {
                    _avanzo = true;
                    AvanceDesde = ahora;
                    // Moving the impact to now makes the special play from the visible step rather
                    // than from the announced instant.
                    Impacto = ahora;
                    return true;
                }
            }
        }

        // Any other movement drops the whole presentation, including the stored aviso.
        Interrumpir();
        return false;
    }

    /// <summary>Curva corta del desplazamiento sin alterar su posición lógica.</summary>
    public static float ElevacionAvance(FormaCriatura forma, ulong ahora, ulong avanceDesde) =>
        forma == FormaCriatura.ArpiaVendaval &&
        avanceDesde > 0 &&
        ahora >= avanceDesde &&
        ahora - avanceDesde < MsAvance
            ? MathF.Sin((ahora - avanceDesde) / (float)MsAvance * MathF.PI) * 0.12f
            : 0f;

    /// <summary>Cancela la presentación en curso.</summary>
    public void Interrumpir()
    {
        Desde = 0;
        Impacto = 0;
        Aviso = null;
        _avanzo = false;
        AvanceDesde = 0;
    }
}
