using MelviVia.Reglas.Combate;

namespace MelviVia.Reglas.Objetos;

/// <summary>Los atributos que da una pieza puesta.</summary>
public readonly record struct AtributosEquipo(int Dano, int Armadura, int Vida, int Recurso)
{
    /// <summary>La suma de dos juegos de atributos, cifra a cifra.</summary>
    public static AtributosEquipo operator +(AtributosEquipo a, AtributosEquipo b) =>
        new(a.Dano + b.Dano, a.Armadura + b.Armadura, a.Vida + b.Vida, a.Recurso + b.Recurso);
}

/// <summary>Reglas del equipo: la ranura que toca a cada clase de objeto que se lleva y si se puede equipar.</summary>
public static class ReglasEquipo
{
    /// <summary>La ranura a la que va una clase de objeto, o nada si la clase no se lleva.</summary>
    public static RanuraEquipo? RanuraDe(ClaseObjeto clase) => clase switch
    {
        ClaseObjeto.Arma => RanuraEquipo.Arma,
        ClaseObjeto.Armadura => RanuraEquipo.Armadura,
        ClaseObjeto.Casco => RanuraEquipo.Casco,
        ClaseObjeto.Pantalones => RanuraEquipo.Pantalones,
        ClaseObjeto.Botas => RanuraEquipo.Botas,
        ClaseObjeto.Escudo => RanuraEquipo.Escudo,
        _ => null,
    };

    /// <summary>Si se puede llevar en una ranura, con lo libre en la bolsa y el nivel: la clase debe llevarse, ir
    /// en esa ranura, tenerse y no pedir más nivel del que tiene el personaje (por defecto, ninguno).</summary>
    public static MotivoEquipo PuedeEquipar(
        ClaseObjeto clase, RanuraEquipo ranura, long existenciasLibres,
        int nivelObjeto = 0, int nivelPersonaje = int.MaxValue)
    {
        // The checks run in this order and the first failure is the reason returned. An unwearable
        // class reports NoSeLleva even if the slot, stock and level also fail.
        RanuraEquipo? ranuraPropia = RanuraDe(clase);
        if (ranuraPropia is null)
            return MotivoEquipo.NoSeLleva;
        if (ranuraPropia != ranura)
            return MotivoEquipo.RanuraEquivocada;
        // Zero or negative free stock both count as not having the item.
        if (existenciasLibres < 1)
            return MotivoEquipo.NoLoTienes;
        // nivelPersonaje defaults to int.MaxValue, so this check only fails when the caller passes
        // a character level.
        if (nivelPersonaje < nivelObjeto)
            return MotivoEquipo.NivelInsuficiente;
        return MotivoEquipo.Permitido;
    }
}
