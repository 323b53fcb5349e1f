/*
 * Draws up to three quest cards stacked to the left of the minimap, with any extra active quests
 * summed up in a closing line. Quests whose steps are all done sort first. Each card word-wraps
 * its title and objective text. The panel height is sized from the resulting line counts, then the
 * icon, text lines and step counter are drawn downward from a running baseline. All visible text
 * goes through the supplied `tr` lookup.
 */
using System.Collections.Generic;
using System.Linq;
using MelviVia.Reglas.Protocolo;
using MelviVia.Cliente.Arte;
using MelviVia.Cliente.Interfaz;
using Godot;

namespace MelviVia.Cliente.Render;

/// <summary>Fichas breves de misiones activas junto al minimapa.</summary>
public static class RenderSeguimientoMisiones
{
    /// <summary>
    /// Cards past this count are not drawn. They only add to the number shown in the "more" line.
    /// </summary>
    public const int MaximoVisibles = 3;
    private const float Ancho = 270f, Pad = 10f;
    private static readonly BancoDeIconos Iconos = new BancoDeIconos();
    /// <summary>NPC otorgante o, si no lo hay, el Tablon de misiones (entrega opcional del otorgante).</summary>
    internal static string TextoObjetivo(VistaMision m, System.Func<string, string> tr) =>
        m.Paso >= m.Total
            ? (string.IsNullOrEmpty(m.OtorganteId)
                ? tr("mision.seguimiento.entregar_tablon")
                : string.Format(tr("mision.seguimiento.entregar_npc"), tr("npc." + m.OtorganteId + ".nombre")))
            : tr(m.ObjetivoClave);

    public static void Dibujar(CanvasItem lienzo, IReadOnlyList<VistaMision> misiones, Rect2 minimapa,
        System.Func<string, string> tr)
    {
        // Ordering descending on a bool puts quests with Paso >= Total (ready to turn in) first.
        // LINQ ordering is stable, so the input order is otherwise kept.
        VistaMision[] activas = [.. misiones.Where(m => !m.Completada).OrderByDescending(m => m.Paso >= m.Total)];
        if (activas.Length == 0)
        {
            return;
        }
        // The card sits 14px left of the minimap but never starts left of x = 12. For example, a
        // minimap at X = 200 gives 200 - 270 - 14 = -84, which is clamped to 12.
        float x = Mathf.Max(12f, minimapa.Position.X - Ancho - 14f), y = minimapa.Position.Y + 10f;
        Font font = ThemeDB.FallbackFont;
        foreach (VistaMision m in activas.Take(MaximoVisibles))
        {
            // The wrap width of Ancho - 62 = 208 leaves room for the icon column, since text
            // starts at x + 48, plus right padding.
            string[] obj = [.. Envolver(TextoObjetivo(m, tr), font, Ancho - 62f, 14)];
            string[] titulo = [.. Envolver(tr(m.TituloClave), font, Ancho - 62f, 16)];
            // Height is 20 per title line, 18 per objective line and 40 for the top offset and
            // counter. Two title lines and three objective lines give 40 + 54 + 40 = 134.
            int alto = titulo.Length * 20 + obj.Length * 18 + 40;
            // This is taken before y is advanced line by line, so the next card always starts 10px
            // below this card's frame.
            float siguiente = y + alto + 10f;
            TemaCristal.Marco(lienzo, new Rect2(x, y, Ancho, alto), true);
            // The bank's scroll icon is used only when the crystal art icon reports it was not
            // drawn.
            if (!ArteCristal.Icono(lienzo, 13,
                new Rect2(x + Pad, y + 12f, 30f, 30f)))
            {
                Texture2D icono = Iconos.De("pergamino_antiguo");
                if (icono != null)
                {
                    lienzo.DrawTextureRect(icono, new Rect2(x + Pad + 2, y + 17, 24, 24), false);
                }
            }
            // y is a text baseline from here on. The first title line sits 32px below the card
            // top.
            y += 32f;
            foreach (string t in titulo)
            {
                lienzo.DrawString(font, new Vector2(x + 48f, y), t,
                    HorizontalAlignment.Left, -1, 16, new Color("f0dfb4"));
                y += 20f;
            }
            foreach (string l in obj)
            {
                lienzo.DrawString(font, new Vector2(x + 48f, y), l,
                    HorizontalAlignment.Left, -1, 14, new Color("d4dbdc"));
                y += 18f;
            }
            lienzo.DrawString(font, new Vector2(x + 48f, y), $"{m.Paso}/{m.Total}",
                HorizontalAlignment.Left, -1, 13, new Color("bcc8ca"));
            // This resets to the precomputed next card top, discarding the per-line advances.
            y = siguiente;
        }
        // For example, 5 active quests shows a "more" line with 2, placed below the last drawn
        // card. The dark outline is drawn first so the fill text lands on top of it.
        if (activas.Length > MaximoVisibles)
        {
            string mas = string.Format(tr("mision.seguimiento.mas"), activas.Length - MaximoVisibles);
            Vector2 p = new Vector2(x + Pad + 2f, y + 14f);
            lienzo.DrawStringOutline(font, p, mas,
                HorizontalAlignment.Left, -1, 14, 3, new Color(0.03f, 0.03f, 0.04f, 0.85f));
            lienzo.DrawString(font, p, mas,
                HorizontalAlignment.Left, -1, 14, new Color("d4dbdc"));
        }
    }

    /// <summary>Rompe el texto en líneas que caben en el ancho indicado.</summary>
    private static IEnumerable<string> Envolver(string texto, Font fuente, float ancho, int tamano)
    {
        // This is a greedy word wrap. A word is only moved to a new line when the current line is
        // non-empty, so a single word wider than `ancho` still gets its own overflowing line.
        string actual = "";
        // Splitting with RemoveEmptyEntries collapses repeated spaces. Empty or all-space text
        // yields no lines, which gives that part of the card zero height.
        foreach (string palabra in texto.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string prueba = actual.Length == 0 ? palabra : actual + " " + palabra;
            if (actual.Length > 0 && fuente.GetStringSize(prueba,
                HorizontalAlignment.Left, -1, tamano).X > ancho)
            {
                yield return actual;
                actual = palabra;
            }
            else
            {
                actual = prueba;
            }
        }
        if (actual.Length > 0)
        {
            // This flushes the last partial line, which the loop only emits when a following word
            // overflows.
            yield return actual;
        }
    }
}
