namespace MelviVia.Reglas.Combate;

/// <summary>
/// Clasificación de <see cref="TipoEstadoCombate"/> por sus bandas numeradas:
/// 0–9 daño prolongado, 10–19 control de movimiento, 20–29 interrupción y 30–39 debilitamiento.
/// </summary>
public static class ReglasEstadosCombate
{
    /// <summary>Familia de control del estado; los rendimientos decrecientes se cuentan por familia.</summary>
    public static FamiliaControl FamiliaDe(TipoEstadoCombate tipo) => (byte)tipo switch
    {
        >= 10 and < 20 => FamiliaControl.Movimiento,
        >= 20 and < 30 => FamiliaControl.Interrupcion,
        _ => FamiliaControl.Ninguna,
    };

    public static bool EsDanoProlongado(TipoEstadoCombate tipo) => (byte)tipo < 10;

    public static bool EsDebilitamiento(TipoEstadoCombate tipo) => (byte)tipo is >= 30 and < 40;

    /// <summary>Todo estado de las cuatro bandas perjudica a quien lo sufre.</summary>
    public static bool EsPerjudicial(TipoEstadoCombate tipo)
        => EsDanoProlongado(tipo) || FamiliaDe(tipo) != FamiliaControl.Ninguna || EsDebilitamiento(tipo);

    /// <summary>El estado impide dar pasos propios mientras dura.</summary>
    public static bool BloqueaMovimiento(TipoEstadoCombate tipo) => tipo == TipoEstadoCombate.Inmovilizacion;
}
