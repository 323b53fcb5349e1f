using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Cuentas;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Qué funciones trae un módulo según su licencia, y qué vocaciones admite.
/// </summary>
/// <param name="Apagadas">
/// Las funciones que no trae. La superficie que ofrece es el total menos estas.
/// </param>
/// <param name="MascaraVocaciones">
/// Qué vocaciones puede crear. Bit <c>1 &lt;&lt; n</c> por <see cref="Vocacion"/>.
/// </param>
public sealed record PerfilLanzamiento(FuncionJuego Apagadas, byte MascaraVocaciones)
{
    /// <summary>Todas las vocaciones de <see cref="Vocacion"/>.</summary>
    static readonly byte TodasLasVocaciones = (byte)ReglasPersonajesCuenta.Vocaciones
        .Aggregate(0, (mascara, v) => mascara | 1 << (byte)v);

    /// <summary><see cref="FuncionJuego.Ninguna"/> y todas las vocaciones.</summary>
    public static PerfilLanzamiento Completo { get; } =
        new(FuncionJuego.Ninguna, TodasLasVocaciones);

    /// <summary>Las vocaciones que se pueden crear.</summary>
    public IReadOnlyList<Vocacion> Vocaciones => ReglasPersonajesCuenta.Vocaciones.Where(Permite).ToArray();

    /// <summary>¿Tiene la licencia esta función?</summary>
    public bool Activa(FuncionJuego funcion) => (Apagadas & funcion) == 0;

    /// <summary>¿Se puede crear un personaje de esta vocación?</summary>
    public bool Permite(Vocacion vocacion) => (MascaraVocaciones & (1 << (byte)vocacion)) != 0;

    /// <summary>¿Pertenece este tipo de mensaje a una función que la licencia no trae?</summary>
    public bool Bloquea(TipoMensaje tipo) => FuncionDe(tipo) is FuncionJuego f && !Activa(f);

    /// <summary>La función a la que pertenece un tipo de mensaje, o <c>null</c> si no es de ninguna.</summary>
    public static FuncionJuego? FuncionDe(TipoMensaje tipo) => tipo switch
    {
        TipoMensaje.PedirMercado or TipoMensaje.PublicarOrdenMercado or TipoMensaje.CancelarOrdenMercado =>
            FuncionJuego.Mercado,

        TipoMensaje.ConsultarGremio or TipoMensaje.ConsultarLimitesGremio
        or TipoMensaje.ConsultarInvitacionesGremio or TipoMensaje.CrearGremio
        or TipoMensaje.ActuarSobreGremio or TipoMensaje.ActuarSobreMiembroGremio
        or TipoMensaje.AsignarRangoGremio or TipoMensaje.CrearRangoGremio
        or TipoMensaje.CambiarNombreRangoGremio or TipoMensaje.CambiarPermisosRangoGremio
        or TipoMensaje.EliminarRangoGremio or TipoMensaje.ConfigurarLimiteGremio
        or TipoMensaje.QuitarLimiteGremio or TipoMensaje.TransferirAlmacenGremio =>
            FuncionJuego.Gremios,

        TipoMensaje.GestionarPropiedadVivienda or TipoMensaje.TransitarVivienda
        or TipoMensaje.GestionarColocacionVivienda or TipoMensaje.GestionarPermisoVivienda
        or TipoMensaje.GestionarDepositoVivienda or TipoMensaje.ConsultarVivienda =>
            FuncionJuego.Vivienda,

        _ => null,
    };

    /// <summary>
    /// Construye el perfil de un módulo a partir de dos listas de nombres.
    /// </summary>
    /// <param name="apagadas">
    /// Las <see cref="FuncionJuego"/> que no tiene, separadas por comas: <c>"vivienda,gremios,mercado"</c>.
    /// Nulo, ninguna.
    /// </param>
    /// <param name="vocaciones">
    /// Las que crea, por nombre y sin distinguir mayúsculas, separadas por comas. Nulo, todas.
    /// </param>
    /// <exception cref="ArgumentException">Una función o una vocación desconocida, o ninguna vocación.</exception>
    public static PerfilLanzamiento Parsear(string? apagadas, string? vocaciones)
    {
        // With a null or empty list, no function is disabled.
        var apagar = FuncionJuego.Ninguna;
        foreach (var nombre in Nombres(apagadas))
            apagar |= nombre switch
            {
                "vivienda" => FuncionJuego.Vivienda,
                "gremios" => FuncionJuego.Gremios,
                "mercado" => FuncionJuego.Mercado,
                _ => throw new ArgumentException($"Función desconocida '{nombre}': vivienda, gremios o mercado."),
            };

        // With no list, every vocation is allowed.
        var mascara = TodasLasVocaciones;
        if (vocaciones is not null)
        {
            mascara = 0;
            foreach (var nombre in Nombres(vocaciones))
            {
                // Projecting to Vocacion? makes an unmatched name yield null instead of the enum's
                // zero value, so an unknown name throws rather than silently selecting the first
                // vocation.
                var vocacion = ReglasPersonajesCuenta.Vocaciones
                    .Where(v => v.ToString().Equals(nombre, StringComparison.OrdinalIgnoreCase))
                    .Select(v => (Vocacion?)v)
                    .FirstOrDefault()
                    ?? throw new ArgumentException($"Vocación desconocida '{nombre}'.");
                mascara |= (byte)(1 << (byte)vocacion);
            }
            // A non-null list holding only commas or blanks, such as "" or " , ", leaves the mask
            // at zero and is rejected; only a null list means all vocations.
            if (mascara == 0)
                throw new ArgumentException("Hace falta al menos una vocación.");
        }

        return new PerfilLanzamiento(apagar, mascara);
    }

    /// <summary>
    /// Null counts as an empty list. Entries are trimmed, blank ones dropped and lowercased, so "
    /// Vivienda ," gives "vivienda". A repeated name just sets the same bit again.
    /// </summary>
    static IEnumerable<string> Nombres(string? lista) => (lista ?? "")
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Select(n => n.ToLowerInvariant());

    /// <summary>Escribe el perfil; <see cref="Leer"/> lo lee.</summary>
    public void Escribir(EscritorBinario m)
    {
        // The disabled functions travel as a single byte, so FuncionJuego flags above bit 7 would
        // be lost.
        m.EscribirByte((byte)Apagadas);
        m.EscribirByte(MascaraVocaciones);
    }

    /// <summary>
    /// Lee un perfil escrito con <see cref="Escribir"/>; la máscara de vocaciones no puede ir vacía ni
    /// traer vocaciones desconocidas.
    /// </summary>
    public static PerfilLanzamiento Leer(ref LectorBinario l)
    {
        // The read order must match Escribir: the disabled functions first, then the vocation
        // mask.
        var apagadas = l.LeerBanderas<FuncionJuego>("perfil.apagadas");
        var vocaciones = l.LeerByte();
        // Bits outside the known vocations are rejected. If the vocations were 0, 1 and 2,
        // TodasLasVocaciones would be 7 and a byte of 8 would fail here.
        if (vocaciones == 0 || (vocaciones & ~TodasLasVocaciones) != 0)
            throw new ProtocoloMalFormadoException($"perfil.vocaciones: {vocaciones} no es un conjunto de vocaciones.");
        return new PerfilLanzamiento(apagadas, vocaciones);
    }
}
