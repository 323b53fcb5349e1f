using System;
using System.Collections.Generic;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Un actor visible en el fotograma: jugador o criatura con la posición del
/// snapshot ya INTERPOLADA entre los dos últimos recibidos. X/Y son
/// fraccionarias porque la rejilla ya no salta casilla a casilla — un
/// desplazamiento suave necesita casillas reales intermedias. Es la posición
/// EN EL MUNDO, no en pantalla: la cámara se aplica al pintar. <see
/// cref="Moviendose"/> consulta la última casilla a la que se llegó (entera)
/// para la balanceo del sprite; <see cref="FraccionVida"/> es la barra de
/// vida sobre la cabeza. Coordenadas conservadas como flotantes en lugar de
/// enteros para que la cámara y el sprite accedan a la posición fraccional
/// sin volver a redondear.
/// </summary>
public sealed record ActorFotograma(
    long Id,
    float X,
    float Y,
    Direccion Orientacion,
    float FraccionVida,
    bool EsCriatura,
    bool EsPropio,
    /// <summary>
    /// Si el jugador TIENE fijada a esta criatura (su objetivo). Sólo el
    /// cercado: la marca es efímera y no se sincroniza, así que entre jugadores
    /// no tiene sentido y no es parte del estado del mundo. <c>EsPropio</c>
    /// resalta a la criatura MÁS CERCANA; ésta queda marcada hasta abatirla.
    /// </summary>
    bool EsObjetivo,
    /// <summary>
    /// Con qué se dibuja: <c>Nada</c> para todo lo que no sean criaturas (los
    /// jugadores llegan con su variante y prenda del servidor), y la de la
    /// especie si lo es; en una convocada va el BLANCO, que no es una criatura
    /// sino una instancia: de cuál es, lo dice su <c>Restos</c>.
    /// </summary>
    FormaCriatura Forma,
    bool Moviendose,
    ulong UltimoAtaqueMs,
    /// <summary>
    /// Cuándo se puso a morir, si se puso: arranca el desvanecimiento del
    /// marco. 0 si sigue de pie.
    /// </summary>
    ulong MuerteDesdeMs = 0,
    /// <summary>Cuándo se preparó el golpe, si está preparándolo.</summary>
    ulong PreparacionDesdeMs = 0,
    /// <summary>Cuándo previó dónde le cae a su objetivo, si cargó sabiendo.</summary>
    ulong ImpactoPrevistoMs = 0,
    /// <summary>Cuándo arrancó a esquivar, si está esquivando.</summary>
    ulong EsquivaDesdeMs = 0,
    /// <summary>Cuándo arrancó el avance del arremetimiento, si está arremetiendo.</summary>
    ulong AvanceDesdeMs = 0,
    /// <summary>
    /// Cuándo le pegó por última vez, si le pegó: la marca da el retroceso del
    /// golpe en pantalla.
    /// </summary>
    ulong UltimoDanoRecibidoMs = 0,
    /// <summary>
    /// Dónde está ENTRE una casilla y la otra, si está entre ellas: 0 el
    /// origen, 1 la casilla a la que va. Negativo si está parada. Es lo que da
    /// el paso físico al animar el sprite — dos pies fijos sobre una casilla
    /// que se desliza sólo se ven deslizar.
    /// </summary>
    float ProgresoPaso = -1f,
    /// <summary>
    /// Hacia qué semipaso camina: sentido en el que giran las rótulas. Se fija
    /// al entrar a la casilla, no por cuál le toque — por paridad se repetiría
    /// la misma zancada todo el camino.
    /// </summary>
    int Paso = 0,
    /// <summary>
    /// Con qué se dibuja el PERSONAJE: el arte de los sprites. <c>null</c> si
    /// es una criatura o si todavía no llegó su apariencia — y el cuerpo improvisado
    /// lee la forma, no los colores, así que ningún color choca con el del local en
    /// el rombo del minimapa.
    /// </summary>
    AparienciaPersonaje? Apariencia = null,
    /// <summary>
    /// El nombre que la etiqueta dibuja sobre la cabeza. <c>null</c> si no
    /// lleva (aquí nadie mira a nadie) o si no es un personaje del mundo. Dato
    /// VISIBLE del arquetipo, igual que el color: el cliente nunca lleva el
    /// mapa <c>Id</c> → arquetipo entero para sólo leer el nombre.
    /// </summary>
    string? Nombre = null,
    /// <summary>
    /// A cuántos puntos de vida está hoy el actor (los de su rombo), para los
    /// números flotantes del daño heredado: <c>Vida</c> es el saldo anterior al
    /// golpe. Si la entidad no está en el estado al armar el snapshot,
    /// <c>EfectosDeStats</c> se salta el actor y no dibuja números: mandar 0 a
    /// ciegas haría que el primer daño de cada entidad los eligiera como "antes
    /// del golpe" y voláramos "0 − daño". Ver también
    /// <see cref="ClienteRender.Fotogramas"/>.
    /// </summary>
    int Vida = 0,
    /// <summary>
    /// Su tope en puntos de vida — mismo comodín que <c>Vida</c> para las
    /// prendas de sonido.
    /// </summary>
    int VidaMaxima = 0
);

/// <summary>
/// Un aviso de telegrafía en el fotograma, convertido de
/// <see cref="Telegrafia"/> (sólo-reglas) a datos de pintado. Sin
/// <c>Godot.Vector2</c>; queda listo para que la capa de nodos lo dibuje
/// sobre cada casilla que afecta el aviso.
/// </summary>
public sealed record TelegrafiaFotograma(
    /// <summary>
    /// El <c>Id</c> del <see cref="Telegrafia"/>: identifica al aviso a lo
    /// largo de SU ciclo de vida, de que arranca hasta que cae. Lo pide la
    /// capa de nodos para crear, actualizar y borrar el que le corresponde —
    /// con un número por casilla, el aviso que cambiaba de casillas se le
    /// hacía borrar y duplicar cada vez.
    /// </summary>
    long Id,
    Telegrafia Aviso,
    ulong ImpactaEnMs,
    /// <summary>El aviso es de hielo que avanza (<see cref="Telegrafia.Avance"/>).</summary>
    bool OndaHielo = false,
    /// <summary>
    /// Respeta la línea de vista al pintar (<see cref="Telegrafia.Visto"/>):
    /// se deshace cada fotograma, no al armar el snapshot.
    /// </summary>
    bool RespetaVision = false,
    /// <summary>Lo que promete el aviso, de dónde sale (<see cref="EfectoTelegrafia"/>).</summary>
    EfectoTelegrafia Efecto = EfectoTelegrafia.Normal
) {
    /// <summary>
    /// Casillas del aviso que el jugador ve. Con línea de vista, quita las
    /// que la pared le corta del origen: pintar lo que le cae encima pelado
    /// lo delataría.
    /// </summary>
    public IEnumerable<Posicion> Afectadas(RejillaVisibleMundo rejilla)
    {
        // The sequence is lazy: the line-of-sight test runs on every enumeration. Cells outside
        // the grid's region read as '#', so the grid must cover the warning's envelope.
        // RejillaVisibleMundo.De widens it for exactly that reason.
        foreach (var casilla in Aviso.Afectadas())
        {
            // Without RespetaVision every cell of the warning is returned. With it, a cell is
            // dropped when a wall glyph sits between the warning's origin and that cell.
            if (RespetaVision && !ReglasVision.HayLineaDeVista(
                    rejilla,
                    Aviso.Origen,
                    casilla,
                    (r, pos) => MapaZona.Terreno(r.AdornoEn(pos.X, pos.Y)) == '#'))
                continue;
            // Surviving cells come out in the same order as Aviso.Afectadas().
            yield return casilla;
        }
    }

    /// <summary>
    /// Progreso de 0 (acaba de aparecer) a 1 (a punto de impactar) — un
    /// realce que se cierra o crece sobre la casilla.
    /// </summary>
    public float Progreso(ulong ahoraMs, int duracionMs)
    {
        // A duration of zero or less counts as about to hit. This also avoids dividing by zero.
        if (duracionMs <= 0) return 1f;
        // falta: tiempo restante / duración total, invertido = transcurrido
        var falta = (float)ImpactaEnMs - ahoraMs;
        // Example: impact at 5000 ms, now 4000 ms, duration 2000 ms gives falta = 1000 and
        // progress 0.5. After the impact falta turns negative and the clamp holds the value at 1.
        // Before the warning's window begins, the clamp holds it at 0.
        return Math.Clamp(1f - (falta / duracionMs), 0f, 1f);
    }

    /// <summary>
    /// ¿Ya cayó el impacto al momento del snapshot? Un aviso resuelto se
    /// deja de pintar. Sólo el reloj decide — la permanencia del fogonazo
    /// la guarda la capa de nodos.
    /// </summary>
    public bool Resuelta(ulong ahoraMs) => ahoraMs >= ImpactaEnMs;
}
