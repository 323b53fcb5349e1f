using System.Buffers.Binary;
using System.Text;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Escribe mensajes del protocolo en binario little-endian.
/// </summary>
public sealed class EscritorBinario
{
    private byte[] _buffer;
    private int _pos;
    private bool _sellado;

    public EscritorBinario(TipoMensaje tipo, int capacidadInicial = 64)
    {
        _buffer = new byte[capacidadInicial];
        // The type byte is written first so that every message starts with it, which is what
        // LeerTipo expects. It also counts toward Longitud.
        EscribirByte((byte)tipo);
    }

    public int Longitud { get => _pos; }

    public void EscribirByte(byte valor)
    {
        Asegurar(1);
        _buffer[_pos++] = valor;
    }

    public void EscribirUInt16(ushort valor)
    {
        Asegurar(2);
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.AsSpan(_pos), valor);
        _pos += 2;
    }

    public void EscribirInt32(int valor)
    {
        Asegurar(4);
        BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(_pos), valor);
        _pos += 4;
    }

    public void EscribirInt64(long valor)
    {
        Asegurar(8);
        BinaryPrimitives.WriteInt64LittleEndian(_buffer.AsSpan(_pos), valor);
        _pos += 8;
    }

    /// <summary>
    /// Cadena corta: u16 de longitud + bytes UTF-8. El tope es 65535 bytes.
    /// </summary>
    public void EscribirCadena(string valor)
    {
        // Null and empty both go out as length 0, and the reader returns string.Empty for 0. A
        // null therefore arrives as an empty string.
        if (string.IsNullOrEmpty(valor))
        {
            EscribirUInt16(0);
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(valor);
        // This is checked before writing the length, so on failure nothing has been written.
        // Without it, the cast to ushort would silently truncate the length.
        if (bytes.Length > ushort.MaxValue)
            throw new ArgumentException($"Cadena de {bytes.Length} bytes; el maximo es {ushort.MaxValue}.", nameof(valor));
        EscribirUInt16((ushort)bytes.Length);
        Asegurar(bytes.Length);
        bytes.CopyTo(_buffer.AsSpan(_pos));
        _pos += bytes.Length;
    }

    /// <summary>
    /// Cadena larga: i32 de longitud + bytes UTF-8, sin el tope de 65535 bytes de la
    /// cadena corta.
    /// </summary>
    public void EscribirCadenaLarga(string valor)
    {
        if (string.IsNullOrEmpty(valor))
        {
            EscribirInt32(0);
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(valor);
        EscribirInt32(bytes.Length);
        Asegurar(bytes.Length);
        bytes.CopyTo(_buffer.AsSpan(_pos));
        _pos += bytes.Length;
    }

    /// <summary>
    /// This always returns a new copy with only the used bytes, sealed or not.
    /// </summary>
    public byte[] AArray() => _buffer.AsSpan(0, _pos).ToArray();

    public bool EstaSellado { get => _sellado; }

    /// <summary>
    /// Congela la longitud actual recortando al uso —el buffer se habra sobredimensionado
    /// por el crecimiento al doble— y prohibe escribir mas: a partir de aqui el
    /// objeto se puede compartir entre conexiones.
    /// </summary>
    public EscritorBinario Sellar()
    {
        // Sealing is idempotent and returns the same object so it can be chained.
        if (_sellado) return this;
        if (_buffer.Length != _pos)
            _buffer = _buffer.AsSpan(0, _pos).ToArray();
        _sellado = true;
        return this;
    }

    private void Asegurar(int extra)
    {
        // After Sellar the buffer length equals _pos, so any write of one byte or more reaches the
        // throw below.
        if (_pos + extra <= _buffer.Length) return;
        if (_sellado)
            throw new InvalidOperationException("El mensaje está sellado: se comparte entre conexiones y no admite más bytes.");
        // This doubles the buffer, or jumps straight to the exact need if doubling is not enough.
        // For example, with 64 bytes and _pos 60, writing 8 bytes grows it to 128. With _pos 10
        // and 500 bytes to write, it grows to 510. A capacity of 0 still grows, to _pos + extra.
        var nuevo = new byte[Math.Max(_buffer.Length * 2, _pos + extra)];
        _buffer.AsSpan(0, _pos).CopyTo(nuevo);
        _buffer = nuevo;
    }
}

/// <summary>
/// Lee mensajes del protocolo. Todo lo que manda el cliente es entrada no confiable:
/// cada lectura comprueba que quedan bytes y los fallos salen como
/// ProtocoloMalFormadoException.
/// </summary>
public ref struct LectorBinario
{
    /// <summary>
    /// Decodificador que lanza ante bytes UTF-8 invalidos en lugar de sustituirlos.
    /// </summary>
    private static readonly UTF8Encoding Utf8Estricto = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    private readonly ReadOnlySpan<byte> _datos;
    private int _pos;

    public LectorBinario(ReadOnlySpan<byte> datos)
    {
        _datos = datos;
        _pos = 0;
    }

    public readonly int Restantes { get => _datos.Length - _pos; }

    /// <summary>
    /// El primer byte de todo mensaje. El resto de lecturas van sobre el cuerpo.
    /// </summary>
    public TipoMensaje LeerTipo() => (TipoMensaje)LeerByte();

    public byte LeerByte()
    {
        Exigir(1);
        return _datos[_pos++];
    }

    public ushort LeerUInt16()
    {
        Exigir(2);
        var valor = BinaryPrimitives.ReadUInt16LittleEndian(_datos[_pos..]);
        _pos += 2;
        return valor;
    }

    public int LeerInt32()
    {
        Exigir(4);
        var valor = BinaryPrimitives.ReadInt32LittleEndian(_datos[_pos..]);
        _pos += 4;
        return valor;
    }

    public long LeerInt64()
    {
        Exigir(8);
        var valor = BinaryPrimitives.ReadInt64LittleEndian(_datos[_pos..]);
        _pos += 8;
        return valor;
    }

    /// <summary>
    /// Cadena corta: u16 de longitud + bytes UTF-8.
    /// </summary>
    /// <param name="maximo">
    /// Longitud maxima admitida en bytes; una longitud mayor se trata como mensaje
    /// malformado.
    /// </param>
    public string LeerCadena(int maximo = 1024)
    {
        var longitud = LeerUInt16();
        // A zero length returns before the limit check, so it is accepted whatever maximo is.
        if (longitud == 0) return string.Empty;
        // The limit is checked before Exigir, so the error names the limit rather than the missing
        // bytes. Any maximo of 65535 or more never triggers here.
        if (longitud > maximo)
            throw new ProtocoloMalFormadoException(
                $"Cadena de {longitud} bytes; el maximo admitido aqui es {maximo}.");
        Exigir(longitud);
        string texto;
        try
        {
            // _pos only advances after decoding succeeds, so the position in the error points to
            // the start of the string bytes.
            texto = Utf8Estricto.GetString(_datos.Slice(_pos, longitud));
        }
        catch (DecoderFallbackException ex)
        {
            // Va como un mensaje malformado normal.
            throw new ProtocoloMalFormadoException(
                $"Cadena de {longitud} bytes en la posicion {_pos} que no es UTF-8 valido: {ex.Message}");
        }
        _pos += longitud;
        return texto;
    }

    /// <summary>
    /// Cadena larga: i32 de longitud + bytes UTF-8, simetrica de
    /// EscritorBinario.EscribirCadenaLarga.
    /// </summary>
    /// <param name="maximo">
    /// Longitud maxima admitida en bytes. Es obligatoria porque la i32 llega de la red y
    /// se comprueba antes de gastar memoria.
    /// </param>
    public string LeerCadenaLarga(int maximo)
    {
        // A negative limit is a caller error, not a malformed message, so it gets a different
        // exception.
        ArgumentOutOfRangeException.ThrowIfNegative(maximo);
        var longitud = LeerInt32();
        // The i32 comes from the network, so a negative length is rejected as malformed.
        if (longitud < 0 || longitud > maximo)
            throw new ProtocoloMalFormadoException(
                $"Cadena larga de {longitud} bytes; el maximo admitido aqui es {maximo}.");
        // This compares against Restantes rather than using Exigir, because _pos + longitud could
        // overflow when maximo is close to int.MaxValue.
        if (longitud > Restantes)
            throw new ProtocoloMalFormadoException(
                $"Cadena larga de {longitud} bytes y solo quedan {Restantes}.");
        string texto;
        try
        {
            texto = Utf8Estricto.GetString(_datos.Slice(_pos, longitud));
        }
        catch (DecoderFallbackException ex)
        {
            // Va como un mensaje malformado normal.
            throw new ProtocoloMalFormadoException(
                $"Cadena larga de {longitud} bytes en la posicion {_pos} que no es UTF-8 valido: {ex.Message}");
        }
        _pos += longitud;
        return texto;
    }

    /// <summary>
    /// Enum de un byte; un valor no declarado es un mensaje malformado.
    /// </summary>
    /// <remarks>
    /// Nada de cast pelado: un byte que no corresponde a un valor del enum corrompe el
    /// estado de juego.
    /// </remarks>
    public T LeerEnum<T>(string campo) where T : struct, Enum =>
        ATipado<T>(LeerByte(), campo);

    public T? LeerEnumOpcional<T>(byte centinela, string campo) where T : struct, Enum
    {
        var bruto = LeerByte();
        // The sentinel is compared before validating, so it may be a byte that is not declared in
        // T. If it matches a declared value, that value can only ever be read as null.
        return bruto == centinela ? null : ATipado<T>(bruto, campo);
    }

    /// <summary>
    /// Enum [Flags] de un byte. Un bit que no corresponde a nada declarado es un mensaje
    /// malformado.
    /// </summary>
    public T LeerBanderas<T>(string campo) where T : struct, Enum
    {
        var bruto = LeerByte();
        // For example, with declared bits 1, 2 and 4 the mask is 7, so 9 is rejected because of
        // bit 8. 0 always passes.
        if ((bruto & ~BanderasDeclaradas<T>.Mascara) != 0)
            throw new ProtocoloMalFormadoException($"{campo}: {bruto} enciende banderas que {typeof(T).Name} no declara.");
        return (T)Enum.ToObject(typeof(T), bruto);
    }

    /// <summary>
    /// Booleano de un solo byte: solo se admiten 0 y 1.
    /// </summary>
    public bool LeerBooleano(string campo)
    {
        var bruto = LeerByte();
        return bruto switch
        {
            0 => false,
            1 => true,
            _ => throw new ProtocoloMalFormadoException($"{campo}: {bruto} no es 0 ni 1."),
        };
    }

    /// <summary>
    /// Cantidad que precede a que un bucle reserve memoria
    /// </summary>
    /// <remarks>
    /// Se acota contra el maximo admitido y contra los bytes que quedan en el mensaje.
    /// </remarks>
    private readonly int ValidarCantidad(int cantidad, int maximo, int bytesMinimosPorElemento, string que)
    {
        if (cantidad < 0 || cantidad > maximo)
            throw new ProtocoloMalFormadoException($"{que}: {cantidad} elemento(s); se admiten entre 0 y {maximo}.");
        // Si no caben ni con el minimo por elemento, el mensaje esta truncado o miente
        if ((long)cantidad * bytesMinimosPorElemento > Restantes)
            throw new ProtocoloMalFormadoException(
                $"{que}: {cantidad} elemento(s) necesitan al menos {(long)cantidad * bytesMinimosPorElemento} byte(s) y solo quedan {Restantes}.");
        return cantidad;
    }

    public int LeerCantidad(int maximo, int bytesMinimosPorElemento, string que) =>
        ValidarCantidad(LeerInt32(), maximo, bytesMinimosPorElemento, que);

    /// <summary>
    /// Como &lt;c&gt;LeerCantidad&lt;/c&gt; pero sobre una cantidad que el emisor lleva
    /// en u16.
    /// </summary>
    public int LeerCantidadUInt16(int maximo, int bytesMinimosPorElemento, string que) =>
        ValidarCantidad(LeerUInt16(), maximo, bytesMinimosPorElemento, que);

    /// <summary>
    /// Convierte un byte bruto al enum &lt;typeparamref name="T"/&gt; salvo que no
    /// corresponda a ningun valor declarado, en cuyo caso es un mensaje malformado
    /// </summary>
    /// <param name="campo">
    /// Nombre del campo que espera ese tipo, para que en el fallo se lea qué valor se rechazó.
    /// </param>
    private static T ATipado<T>(byte bruto, string campo) where T : struct, Enum
    {
        var valor = (T)Enum.ToObject(typeof(T), bruto);
        // This requires an exact match with a declared value. Combinations of [Flags] bits fail
        // here, which is why flags go through LeerBanderas.
        if (!Enum.IsDefined(valor))
            throw new ProtocoloMalFormadoException($"{campo}: {bruto} no es un valor de {typeof(T).Name}.");
        return valor;
    }

    private readonly void Exigir(int bytes)
    {
        if (_pos + bytes > _datos.Length)
            throw new ProtocoloMalFormadoException(
                $"Se necesitaban {bytes} byte(s) en la posicion {_pos} y el mensaje solo tiene {_datos.Length}.");
    }
}

/// <summary>Precalcula una vez, por tipo, la máscara de los bits declarados.</summary>
internal static class BanderasDeclaradas<T> where T : struct, Enum
{
    private static ulong Calcular()
    {
        ulong mascara = 0;
        foreach (var valor in Enum.GetValues<T>())
            mascara |= Convert.ToUInt64(valor);
        return mascara;
    }

    /// <summary>
    /// This is computed once per closed type T, the first time the class is used.
    /// </summary>
    internal static readonly ulong Mascara = Calcular();
}

/// <summary>
/// Mensaje malformado: bytes que faltan, cadenas que no son UTF-8, cantidades
/// fuera de rango, enums que no existen...
/// </summary>
public sealed class ProtocoloMalFormadoException(string mensaje) : Exception(mensaje);
