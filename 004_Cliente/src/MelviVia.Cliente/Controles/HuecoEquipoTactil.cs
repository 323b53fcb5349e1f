/*
 * Declares two touch access targets and nine touch equipment slots.
 */
namespace MelviVia.Cliente.Controles;

internal enum AccesoTactil
{
    Amigos,
    Ajustes
}

internal enum HuecoEquipoTactil
{
    Amuleto,
    Casco,
    Escudo,
    Armadura,
    Arma,
    Piernas,
    Mochila,
    Botas,
    Anillo
}
