using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;

namespace MelviVia.Reglas.Protocolo;

/// <summary>Una entidad del mundo tal como viaja: id, nombre, posición, orientación, vida, si es criatura, forma y apariencia.</summary>
public sealed record EntidadMundo(
    long Id, string Nombre, Posicion Posicion, Direccion Orientacion,
    int Vida, int VidaMaxima, bool EsCriatura, FormaCriatura Forma, AparienciaPersonaje Apariencia);

/// <summary>
/// Servidor → cliente: la entrada a una zona, las entidades que aparecen, se mueven, se dañan o mueren,
/// y la confirmación de cada paso. El cliente los lee campo a campo en este mismo orden.
/// </summary>
public static class MensajesMundo
{
    /// <summary>Zona, ancho, alto, piso, una casilla por byte, el plano visual en JSON y la entidad propia.</summary>
    public static EscritorBinario Entrada(string zona, sbyte piso, IReadOnlyList<string> filas, string planoJson, EntidadMundo propia)
    {
        var m = new EscritorBinario(TipoMensaje.MundoEntrado, 1024);
        m.EscribirCadena(zona);
        m.EscribirInt32(filas[0].Length);
        m.EscribirInt32(filas.Count);
        m.EscribirByte((byte)piso);
        foreach (var fila in filas)
            foreach (var casilla in fila) m.EscribirByte((byte)casilla);
        m.EscribirCadenaLarga(planoJson);
        EscribirEntidad(m, propia);
        return m;
    }

    public static EscritorBinario Aparece(EntidadMundo entidad)
    {
        var m = new EscritorBinario(TipoMensaje.EntidadAparece, 64);
        EscribirEntidad(m, entidad);
        return m;
    }

    public static EscritorBinario SeMueve(long id, Posicion posicion, Direccion orientacion)
    {
        var m = new EscritorBinario(TipoMensaje.EntidadSeMueve, 32);
        m.EscribirInt64(id);
        m.EscribirInt32(posicion.X);
        m.EscribirInt32(posicion.Y);
        m.EscribirByte((byte)orientacion);
        return m;
    }

    public static EscritorBinario Desaparece(long id) => ConId(TipoMensaje.EntidadDesaparece, id);

    public static EscritorBinario Muere(long id) => ConId(TipoMensaje.EntidadMuere, id);

    /// <summary>Confirma los pasos hasta <paramref name="secuencia"/> con la posición autoritativa y la aceleración vigente.</summary>
    public static EscritorBinario PasoConfirmado(long secuencia, Posicion posicion, Direccion orientacion,
        int aceleracion, long duracionAceleracionMs, long muestraMs)
    {
        var m = new EscritorBinario(TipoMensaje.MovimientoConfirmado, 64);
        m.EscribirInt64(secuencia);
        m.EscribirInt32(posicion.X);
        m.EscribirInt32(posicion.Y);
        m.EscribirByte((byte)orientacion);
        m.EscribirInt32(aceleracion);
        m.EscribirInt64(duracionAceleracionMs);
        PlazoServidor.Escribir(m, muestraMs, duracionAceleracionMs);
        return m;
    }

    public static EscritorBinario AparienciaCambiada(long id, AparienciaPersonaje apariencia)
    {
        var m = new EscritorBinario(TipoMensaje.AparienciaCambiada, 48);
        m.EscribirInt64(id);
        apariencia.Escribir(m);
        return m;
    }

    public static EscritorBinario Dano(long origen, long destino, int cantidad, TipoDano tipo, Afinidad afinidad)
    {
        var m = new EscritorBinario(TipoMensaje.DanoAplicado, 32);
        m.EscribirInt64(origen);
        m.EscribirInt64(destino);
        m.EscribirInt32(cantidad);
        m.EscribirByte((byte)tipo);
        m.EscribirByte((byte)afinidad);
        return m;
    }

    public static EscritorBinario Vida(long id, int vida, int vidaMaxima)
    {
        var m = new EscritorBinario(TipoMensaje.VidaEntidad, 32);
        m.EscribirInt64(id);
        m.EscribirInt32(vida);
        m.EscribirInt32(vidaMaxima);
        return m;
    }

    private static EscritorBinario ConId(TipoMensaje tipo, long id)
    {
        var m = new EscritorBinario(tipo, 16);
        m.EscribirInt64(id);
        return m;
    }

    private static void EscribirEntidad(EscritorBinario m, EntidadMundo e)
    {
        m.EscribirInt64(e.Id);
        m.EscribirCadena(e.Nombre);
        m.EscribirInt32(e.Posicion.X);
        m.EscribirInt32(e.Posicion.Y);
        m.EscribirByte((byte)e.Posicion.Piso);
        m.EscribirByte((byte)e.Orientacion);
        m.EscribirInt32(e.Vida);
        m.EscribirInt32(e.VidaMaxima);
        m.EscribirByte(e.EsCriatura ? (byte)1 : (byte)0);
        m.EscribirByte((byte)e.Forma);
        e.Apariencia.Escribir(m);
    }
}

/// <summary>Servidor → cliente: lo propio del personaje (estado, atributos, habilidades, botín y forja) y las negativas.</summary>
public static class MensajesPropios
{
    /// <summary>Vida, vida máxima, vigor, vigor máximo y experiencia.</summary>
    public static EscritorBinario Estado(int vida, int vidaMaxima, int vigor, int vigorMaximo, long experiencia)
    {
        var m = new EscritorBinario(TipoMensaje.EstadoPropio, 32);
        m.EscribirInt32(vida);
        m.EscribirInt32(vidaMaxima);
        m.EscribirInt32(vigor);
        m.EscribirInt32(vigorMaximo);
        m.EscribirInt64(experiencia);
        return m;
    }

    /// <summary>Los cuatro atributos del equipo, el peso que lleva, su capacidad y su nivel.</summary>
    public static EscritorBinario Atributos(AtributosEquipo atributos, int peso, int capacidad, int nivel)
    {
        var m = new EscritorBinario(TipoMensaje.AtributosPropios, 32);
        m.EscribirInt32(atributos.Dano);
        m.EscribirInt32(atributos.Armadura);
        m.EscribirInt32(atributos.Vida);
        m.EscribirInt32(atributos.Recurso);
        m.EscribirInt32(peso);
        m.EscribirInt32(capacidad);
        m.EscribirInt32(nivel);
        return m;
    }

    /// <summary>Como mucho 255 habilidades, por su id.</summary>
    public static EscritorBinario Habilidades(IReadOnlyList<string> habilidades)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(habilidades.Count, byte.MaxValue);
        var m = new EscritorBinario(TipoMensaje.HabilidadesPropias, 64);
        m.EscribirByte((byte)habilidades.Count);
        foreach (var habilidad in habilidades) m.EscribirCadena(habilidad);
        return m;
    }

    /// <summary>Objeto, cantidad y de dónde cae.</summary>
    public static EscritorBinario Botin(string objetoId, long cantidad, string origen)
    {
        var m = new EscritorBinario(TipoMensaje.BotinConcedido, 64);
        m.EscribirCadena(objetoId);
        m.EscribirInt64(cantidad);
        m.EscribirCadena(origen);
        return m;
    }

    /// <summary>El resultado de una forja, el nivel antes y después y la probabilidad que tenía.</summary>
    public static EscritorBinario Mejora(ResultadoMejora resultado, int antes, int despues, int probabilidad)
    {
        var m = new EscritorBinario(TipoMensaje.ResultadoMejora, 16);
        m.EscribirByte((byte)resultado);
        m.EscribirInt32(antes);
        m.EscribirInt32(despues);
        m.EscribirInt32(probabilidad);
        return m;
    }

    /// <summary>La acción pedida no se hizo; la clave dice por qué.</summary>
    public static EscritorBinario AccionRechazada(string clave)
    {
        var m = new EscritorBinario(TipoMensaje.AccionRechazada, 64);
        m.EscribirCadena(clave);
        return m;
    }
}
