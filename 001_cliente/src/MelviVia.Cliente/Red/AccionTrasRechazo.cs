namespace MelviVia.Cliente.Red;

/// <summary>
/// Lo que decide, ante un rechazo del sitio al entrar, qué hay de olvidar y qué hay que esperar del servidor.
/// </summary>
/// <param name="OlvidarToken">Dejar el token guardado: sin él no se puede reconectar nunca.</param>
/// <param name="EsRechazoDeJuego">Si lo rechazó el juego y no la red.</param>
/// <param name="PorReinicio">Si lo expulsó el reinicio por arrancar de cero, y no por rechazarlo el juego.</param>
/// <param name="EsperarSitioTrasReinicio">Si hay que callarse a la espera del sitio y no tocar el token.</param>
internal readonly record struct AccionTrasRechazo(
    bool OlvidarToken, bool EsRechazoDeJuego, bool PorReinicio = false, bool EsperarSitioTrasReinicio = false);
