namespace MelviVia.Reglas.Profesiones;

/// <summary>
/// Desplazamiento en cuatro dimensiones enteras; cambio bruto de materiales
/// por ciclo de repetición.
/// </summary>
public readonly record struct DesplazamientoMaterial(
    int Dano,
    int Armadura,
    int Vida,
    int Recurso)
{
    /// <summary>Suma sin redondeo de las cuatro dimensiones.</summary>
    public int Suma => Dano + Armadura + Vida + Recurso;

    /// <summary>
    /// Equilibrio exacto: la suma de las cuatro dimensiones es cero, sin
    /// margen de redondeo.
    /// </summary>
    public bool Equilibrado => Suma == 0;

    /// <summary>Suma término a término, para componer desplazamientos.</summary>
    public static DesplazamientoMaterial operator +(
        DesplazamientoMaterial a,
        DesplazamientoMaterial b)
    {
        // Each dimension adds independently, so composing two balanced displacements stays
        // balanced. In the default unchecked context an int overflow wraps silently.
        return new DesplazamientoMaterial(
            a.Dano + b.Dano,
            a.Armadura + b.Armadura,
            a.Vida + b.Vida,
            a.Recurso + b.Recurso);
    }

    /// <summary>
    /// Amplifica un desplazamiento por un número entero de repeticiones.
    /// </summary>
    public static DesplazamientoMaterial operator *(DesplazamientoMaterial d, int veces)
    {
        // Scaling keeps balance. For example, (2,-1,0,-1) * 3 = (6,-3,0,-3), whose sum is still
        // zero. A zero or negative count yields all zeros or an inverted displacement.
        return new DesplazamientoMaterial(
            d.Dano * veces,
            d.Armadura * veces,
            d.Vida * veces,
            d.Recurso * veces);
    }
}
