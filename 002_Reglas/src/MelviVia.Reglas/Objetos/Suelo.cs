namespace MelviVia.Reglas.Objetos;

/// <summary>Los límites del suelo: dieciséis filas por casilla, mil veinticuatro por zona y diez minutos antes de
/// la caducidad.</summary>
public static class LimitesSuelo
{
    /// <summary>Las filas de una casilla del suelo.</summary>
    public const int MaximoFilasPorCasilla = 16;

    /// <summary>Las filas del suelo de la zona entera.</summary>
    public const int MaximoFilasPorZona = 1024;

    /// <summary>Lo que dura en el suelo lo que se suelta.</summary>
    public static readonly TimeSpan Caducidad = TimeSpan.FromMinutes(10);
}

/// <summary>El monedero: las monedas son las filas de la bolsa con el objeto <c>moneda</c>, y el saldo se dice
/// abreviado en millones cuando son muchas.</summary>
public static class Monedero
{
    /// <summary>La clave del objeto de las monedas.</summary>
    public const string ObjetoId = "moneda";

    /// <summary>Desde esta cifra (diez millones) el saldo se dice en millones.</summary>
    public const long LimiteCifraEntera = 10_000_000;

    /// <summary>Si un objeto son monedas.</summary>
    public static bool EsMoneda(string objetoId) => objetoId == ObjetoId;

    /// <summary>El saldo de la bolsa: la suma de sus filas que son monedas.</summary>
    public static long Saldo(IEnumerable<Protocolo.LineaInventario> bolsa) =>
        bolsa.Where(l => EsMoneda(l.ObjetoId)).Sum(l => l.Cantidad);

    /// <summary>El texto de una cifra de saldo: desde diez millones se dice en millones enteros (<c>12M</c>); lo que
    /// no llega se expresa con el separador de miles de la cultura, y un saldo negativo como cero.</summary>
    public static string Texto(long saldo, IFormatProvider cultura) =>
        saldo >= LimiteCifraEntera
            ? (saldo / 1_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "M"
            : Math.Max(0, saldo).ToString("N0", cultura);
}
