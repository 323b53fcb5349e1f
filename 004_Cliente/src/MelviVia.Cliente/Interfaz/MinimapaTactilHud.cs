using System.Collections.Generic;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// El minimapa de la interfaz táctil: un recuadro en una esquina libre del lienzo con el mapa, la marca del
/// jugador y las de los encargos. En táctil es lo único que se dibuja del marco del HUD.
/// </summary>
internal static class MinimapaTactilHud
{
    private const float Margen = 12f;

    /// <summary>
    /// El recuadro del minimapa: la primera esquina (arriba a la derecha, arriba a la izquierda, abajo a la
    /// derecha, abajo a la izquierda) donde no tapa ningún obstáculo; vacío si no cabe en ninguna.
    /// </summary>
    public static Rect2 Medir(Vector2 lienzo, IReadOnlyList<Rect2> obstaculos)
    {
        // The side is 28% of the shorter axis, kept between 96 and 220. For example, 1280x720
        // gives 201.6, and 400x300 gives 84, which is raised to 96.
        var lado = Mathf.Clamp(Mathf.Min(lienzo.X, lienzo.Y) * 0.28f, 96f, 220f);
        // The box needs its side plus 12 px on each side along both axes. Otherwise the result is
        // the zero rectangle, which Dibujar treats as no minimap.
        if (lienzo.X < lado + Margen * 2f || lienzo.Y < lado + Margen * 2f)
        {
            return default;
        }
        var derecha = lienzo.X - lado - Margen;
        var abajo = lienzo.Y - lado - Margen;
        foreach (var esquina in new[]
        {
            new Vector2(derecha, Margen), new Vector2(Margen, Margen),
            new Vector2(derecha, abajo), new Vector2(Margen, abajo),
        })
        {
            var candidato = new Rect2(esquina, new Vector2(lado, lado));
            var libre = true;
            foreach (var obstaculo in obstaculos)
            {
                // A corner is only taken if it overlaps no obstacle at all. The order of the array
                // is the order of preference.
                if (obstaculo.Intersects(candidato))
                {
                    libre = false;
                    break;
                }
            }
            if (libre)
            {
                return candidato;
            }
        }
        return default;
    }

    /// <summary>Dibuja el minimapa en <paramref name="zona"/>; sin zona o sin mapa no dibuja nada.</summary>
    public static void Dibujar(CanvasItem lienzo, Rect2 zona, EstadoHud estado)
    {
        // A zero or negative zone, like the one Medir returns when nothing fits, draws nothing at
        // all, not even the background.
        if (zona.Size.X <= 0f || zona.Size.Y <= 0f || estado.Minimapa == null)
        {
            return;
        }
        lienzo.DrawRect(zona, new Color(0.020f, 0.027f, 0.025f, 0.92f));
        var trazado = HudMaqueta.CalcularMinimapa(zona, estado.EncuadreMinimapa);
        if (trazado.Destino.Size.X > 0f && trazado.Fuente.Size.X > 0f)
        {
            lienzo.DrawTextureRectRegion(estado.Minimapa, trazado.Destino, trazado.Fuente);
            // Screen pixels per map cell on each axis, used to project cell coordinates into the
            // zone.
            var porCasilla = trazado.Destino.Size / trazado.Fuente.Size;
            foreach (var objetivo in estado.ObjetivosMinimapa)
            {
                // Adding half a cell puts the mark in the middle of its cell. Targets that project
                // outside the zone are skipped and get no edge mark here.
                var punto = trazado.Destino.Position + (objetivo + Vector2.One * 0.5f - trazado.Fuente.Position) * porCasilla;
                if (zona.HasPoint(punto))
                {
                    lienzo.DrawCircle(punto, 5f, new Color(0.95f, 0.79f, 0.30f));
                }
            }
            if (trazado.MarcaJugador.Size.X > 0f)
            {
                // The player dot keeps a radius of at least 3 px, so it stays visible when the
                // marker rectangle is tiny.
                lienzo.DrawCircle(trazado.MarcaJugador.GetCenter(), Mathf.Max(3f, trazado.MarcaJugador.Size.X / 2f), new Color("e5e7df"));
            }
        }
        lienzo.DrawRect(zona, new Color(0.62f, 0.52f, 0.34f), false, 2f);
    }
}
