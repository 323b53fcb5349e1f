namespace MelviVia.Reglas.Cuentas;

/// <summary>Resultado puro de una comprobación; nunca habla con la red ni con la base de datos.</summary>
public readonly record struct Validacion(bool Valido, string MotivoClave)
{
    /// <summary>
    /// Ok is the only shown value with Valido true.
    /// </summary>
    public static readonly Validacion Ok = new(true, "");

    /// <summary>
    /// Every failure carries a reason key for the caller.
    /// </summary>
    public static Validacion Fallo(string clave) => new(false, clave);
}
