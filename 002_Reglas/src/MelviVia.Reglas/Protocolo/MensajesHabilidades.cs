/*
 * Defines the cooldown and skill-detail records and turns them into binary messages and back.
 * Escribir and EscribirDetalles check their input, throwing ArgumentException, then write a
 * one-byte count followed by fixed-order fields. Leer and LeerDetalles read the same layout and
 * run the same validation, throwing ProtocoloMalFormadoException instead. Each cooldown entry also
 * carries an absolute expiry, the sample time plus the remaining milliseconds, which Leer uses as
 * a consistency check. Lists are limited to 255 entries because the count is a single byte.
 */
namespace MelviVia.Reglas.Protocolo;

/// <summary>Una recarga pendiente. Los milisegundos son lógicos y nunca llevan nombres de habilidad.</summary>
public readonly record struct RecargaHabilidadProtocolo(byte Indice, int TotalMs, int RestanteMs);

/// <summary>Estado visible por el servidor para la vista personal activa.</summary>
public sealed record EstadoRecargasHabilidad(
    byte? UltimaUsada,
    IReadOnlyList<RecargaHabilidadProtocolo> Recargas,
    long MuestreadoEnMs = 0);

/// <summary>Apariencia estructurada de una habilidad propia. Los nombres se resuelven localmente.</summary>
public sealed record DetalleHabilidadProtocolo(
    string Id,
    string NombreClave,
    string DescripcionClave,
    int Coste,
    int RecargaMs,
    int Alcance,
    int Radio,
    bool NecesitaObjetivo);

/// <summary>Serializador compacto de máximo 255 habilidades propias y del estado de recargas que las usa.</summary>
public static class MensajesHabilidades
{
    /// <summary>
    /// Character limits for an id and for a name or description key; LeerCadena receives them when
    /// reading, and ValidarDetalles enforces them on both sides.
    /// </summary>
    public const int MaximoId = 128;
    public const int MaximoClave = 256;

    public static EscritorBinario Escribir(EstadoRecargasHabilidad estado)
    {
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(estado.Recargas);
        // The count is written as one byte, so more than 255 entries cannot be encoded.
        if (estado.Recargas.Count > byte.MaxValue)
        {
            throw new ArgumentException($"Hay {estado.Recargas.Count} recargas; el máximo es {byte.MaxValue}.", nameof(estado));
        }
        Validar(estado, false);
        EscritorBinario escritor = new(TipoMensaje.EstadoRecargasHabilidad, 64);
        escritor.EscribirInt64(estado.MuestreadoEnMs);
        // A flag byte of 0 or 1 says whether an index byte follows; Leer rejects any other flag
        // value.
        escritor.EscribirByte((byte)(estado.UltimaUsada.HasValue ? 1 : 0));
        if (estado.UltimaUsada.HasValue) { escritor.EscribirByte(estado.UltimaUsada.GetValueOrDefault()); }
        escritor.EscribirByte((byte)estado.Recargas.Count);
        foreach (RecargaHabilidadProtocolo recarga in estado.Recargas)
        {
            escritor.EscribirByte(recarga.Indice);
            escritor.EscribirInt32(recarga.TotalMs);
            escritor.EscribirInt32(recarga.RestanteMs);
            // Absolute expiry: with a sample at 1000 ms and 250 ms remaining, this writes 1250.
            // checked makes a sum past Int64.MaxValue throw OverflowException instead of wrapping.
            escritor.EscribirInt64(checked(estado.MuestreadoEnMs + recarga.RestanteMs));
        }
        return escritor;
    }

    public static EstadoRecargasHabilidad Leer(ref LectorBinario lector)
    {
        long muestreado = lector.LeerInt64();
        if (muestreado < 0) { throw new ProtocoloMalFormadoException("Muestra temporal negativa."); }
        byte indicador = lector.LeerByte();
        if (indicador > 1) { throw new ProtocoloMalFormadoException($"Indicador de habilidad usada inválido: {indicador}."); }
        byte? ultimaUsada = indicador == 1 ? lector.LeerByte() : null;
        byte cantidad = lector.LeerByte();
        // cantidad is a byte, so the array holds at most 255 entries whatever the payload says.
        RecargaHabilidadProtocolo[] recargas = new RecargaHabilidadProtocolo[cantidad];
        for (int i = 0; i < cantidad; i++)
        {
            recargas[i] = new RecargaHabilidadProtocolo(lector.LeerByte(), lector.LeerInt32(), lector.LeerInt32());
            long vencimiento = lector.LeerInt64();
            // The expiry must equal the sample plus the remaining time exactly: a sample of 1000
            // and 250 remaining accept only 1250. A negative RestanteMs can never pass this check.
            if (vencimiento < muestreado || vencimiento - muestreado != recargas[i].RestanteMs)
            {
                throw new ProtocoloMalFormadoException("Vencimiento de recarga incoherente.");
            }
        }
        EstadoRecargasHabilidad estado = new(ultimaUsada, recargas, muestreado);
        // Validation runs after all entries are read, in hostile mode, so bad values surface as
        // ProtocoloMalFormadoException.
        Validar(estado, true);
        return estado;
    }

    public static EscritorBinario EscribirDetalles(IReadOnlyList<DetalleHabilidadProtocolo> detalles)
    {
        ArgumentNullException.ThrowIfNull(detalles);
        if (detalles.Count > byte.MaxValue)
        {
            throw new ArgumentException($"Hay {detalles.Count} habilidades; el máximo es {byte.MaxValue}.", nameof(detalles));
        }
        ValidarDetalles(detalles, false);
        EscritorBinario escritor = new(TipoMensaje.DetallesHabilidadesPropias, 64);
        escritor.EscribirByte((byte)detalles.Count);
        foreach (DetalleHabilidadProtocolo detalle in detalles)
        {
            escritor.EscribirCadena(detalle.Id);
            escritor.EscribirCadena(detalle.NombreClave);
            escritor.EscribirCadena(detalle.DescripcionClave);
            escritor.EscribirInt32(detalle.Coste);
            escritor.EscribirInt32(detalle.RecargaMs);
            escritor.EscribirInt32(detalle.Alcance);
            escritor.EscribirInt32(detalle.Radio);
            escritor.EscribirByte(detalle.NecesitaObjetivo ? (byte)1 : (byte)0);
        }
        return escritor;
    }

    public static IReadOnlyList<DetalleHabilidadProtocolo> LeerDetalles(ref LectorBinario lector)
    {
        byte cantidad = lector.LeerByte();
        DetalleHabilidadProtocolo[] resultado = new DetalleHabilidadProtocolo[cantidad];
        for (int i = 0; i < cantidad; i++)
        {
            string id = lector.LeerCadena(MaximoId);
            string nombre = lector.LeerCadena(MaximoClave);
            string descripcion = lector.LeerCadena(MaximoClave);
            int coste = lector.LeerInt32();
            int recarga = lector.LeerInt32();
            int alcance = lector.LeerInt32();
            int radio = lector.LeerInt32();
            byte objetivo = lector.LeerByte();
            // Only 0 or 1 is accepted for the target flag, matching what EscribirDetalles writes.
            if (objetivo > 1) { throw new ProtocoloMalFormadoException($"Indicador de objetivo inválido: {objetivo}."); }
            resultado[i] = new DetalleHabilidadProtocolo(id, nombre, descripcion, coste, recarga, alcance, radio, objetivo == 1);
        }
        ValidarDetalles(resultado, true);
        return resultado;
    }

    /// <summary>
    /// Shared by writer and reader: every TotalMs must be non-negative, with RestanteMs between 0
    /// and TotalMs, and slot indices must be unique. UltimaUsada, when set, must name one of the
    /// listed slots, so an empty list with a last-used index fails.
    /// </summary>
    private static void Validar(EstadoRecargasHabilidad estado, bool protocoloHostil)
    {
        HashSet<byte> ranuras = [];
        foreach (RecargaHabilidadProtocolo recarga in estado.Recargas)
        {
            if (recarga.TotalMs < 0 || recarga.RestanteMs < 0 || recarga.RestanteMs > recarga.TotalMs)
            {
                Fallar($"Recarga imposible en la ranura {recarga.Indice}: {recarga.RestanteMs}/{recarga.TotalMs} ms.", protocoloHostil);
            }
            if (!ranuras.Add(recarga.Indice))
            {
                Fallar($"La ranura {recarga.Indice} está repetida.", protocoloHostil);
            }
        }
        if (estado.UltimaUsada is { } ultima && !ranuras.Contains(ultima))
        {
            Fallar($"La habilidad usada {ultima} no figura en la instantánea.", protocoloHostil);
        }
    }

    private static void ValidarDetalles(IReadOnlyList<DetalleHabilidadProtocolo> detalles, bool protocoloHostil)
    {
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (DetalleHabilidadProtocolo d in detalles)
        {
            // IsNullOrWhiteSpace is checked first and Fallar always throws, so a null Id never
            // reaches the Length check or the HashSet.
            if (string.IsNullOrWhiteSpace(d.Id) || d.Id.Length > MaximoId)
            {
                Fallar("Identificador de habilidad vacío o demasiado largo.", protocoloHostil);
            }
            if (string.IsNullOrWhiteSpace(d.NombreClave) || d.NombreClave.Length > MaximoClave || string.IsNullOrWhiteSpace(d.DescripcionClave) || d.DescripcionClave.Length > MaximoClave)
            {
                Fallar($"Claves inválidas para {d.Id}.", protocoloHostil);
            }
            if (d.Coste < 0 || d.RecargaMs < 0 || d.Alcance < 0 || d.Radio < 0)
            {
                Fallar($"Valores negativos para {d.Id}.", protocoloHostil);
            }
            // Ids are compared ordinally, so ids that differ only in case count as distinct.
            if (!ids.Add(d.Id)) { Fallar($"La habilidad {d.Id} está repetida.", protocoloHostil); }
        }
    }

    /// <summary>
    /// Always throws: a ProtocoloMalFormadoException in hostile mode (received data), otherwise an
    /// ArgumentException (values supplied to the writers).
    /// </summary>
    private static void Fallar(string mensaje, bool protocoloHostil)
    {
        if (protocoloHostil) { throw new ProtocoloMalFormadoException(mensaje); }
        throw new ArgumentException(mensaje);
    }
}
