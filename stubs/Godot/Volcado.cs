// Sustituto del motor Godot: ayudas del anfitrión sin equivalente en el motor — el volcado de pantalla en texto y
// las órdenes de su guion (actúan como lo haría un clic, un dedo o el teclado).
using System.Text;

namespace Godot;

internal static class Volcado
{
    /// <summary>Cada control visible en orden de árbol (tipo, nombre y texto) y los textos que dibujó con DrawString.</summary>
    public static string Generar(Window raiz, bool conRectangulos)
    {
        var sb = new StringBuilder();
        void Visitar(Node n, int nivel)
        {
            if (n is CanvasItem ci && !ci.Visible) return;
            if (n is CanvasLayer cl && !cl.Visible) return;
            if (n is Window w && n != raiz && !w.Visible) return;
            bool escribe = n is Control or Window && n != raiz;
            if (escribe || (n is CanvasItem c2 && c2.TextosDibujados.Count > 0))
            {
                sb.Append(new string(' ', nivel * 2)).Append(Tipo(n)).Append(' ').Append(n.Name);
                if (conRectangulos && n is Control cr) { var r = cr.GetGlobalRect(); sb.Append(FormattableString.Invariant($" @({r.Position.X:0},{r.Position.Y:0} {r.Size.X:0}x{r.Size.Y:0})")); }
                var texto = n switch
                {
                    OptionButton ob => ob.Selected >= 0 ? Mostrar(ob.GetItemText(ob.Selected)) : "",
                    Control c => c.TextoVolcado is { } t ? Mostrar(t) : null,
                    Window w2 => Mostrar(w2.Title),
                    _ => null,
                };
                if (!string.IsNullOrEmpty(texto)) sb.Append(": ").Append(texto.Replace("\n", "\\n"));
                if (n is BaseButton { Disabled: true }) sb.Append(" [desactivado]");
                if (n is Control cf && cf.HasFocus()) sb.Append(" [foco]");
                sb.Append('\n');
                if (n is ItemList il) foreach (var e in il.TextosVolcado()) sb.Append(new string(' ', nivel * 2 + 2)).Append(Mostrar(e)).Append('\n');
                if (n is CanvasItem ci2) foreach (var d in ci2.TextosDibujados) sb.Append(new string(' ', nivel * 2 + 2)).Append("« ").Append(d.Replace("\n", "\\n")).Append(" »\n");
            }
            foreach (var h in n.HijosTodos.ToList()) Visitar(h, escribe ? nivel + 1 : nivel);
        }
        Visitar(raiz, 0);
        return sb.ToString();
    }

    private static string Tipo(Node n)
    {
        var t = n.GetType();
        while (t != null && t.Namespace != "Godot") t = t.BaseType;
        return t == n.GetType() ? t!.Name : $"{t!.Name}({n.GetType().Name})";
    }

    /// <summary>Como lo mostraría el motor con la traducción automática de los controles.</summary>
    private static string Mostrar(string texto) => texto.Length == 0 ? texto : TranslationServer.Translate(texto);

    internal static bool Coincide(string? valor, string buscado) =>
        !string.IsNullOrEmpty(valor) && (valor == buscado || Mostrar(valor) == buscado);
}

public partial class SceneTree
{
    private IEnumerable<T> Visibles<T>() where T : Control =>
        Root.Recorrer().OfType<T>().Where(c => c.IsVisibleInTree());

    /// <summary>Pulsa (como un clic) el botón visible y activo cuyo texto, ayuda o nombre es <paramref name="texto"/>.</summary>
    public bool Pulsar(string texto)
    {
        bool hecho = false;
        EnMotor(() => hecho = PulsarEnMotor(texto));
        return hecho;
    }

    private bool PulsarEnMotor(string texto)
    {
        Control.ColocarArbol(Root);
        var boton = Visibles<BaseButton>().LastOrDefault(b => !b.Disabled &&
            (Volcado.Coincide((b as Button)?.Text, texto) || Volcado.Coincide((b as LinkButton)?.Text, texto) || Volcado.Coincide(b.TooltipText, texto) || b.Name == texto));
        if (boton == null) return false;
        if (boton.FocusMode != Control.FocusModeEnum.None) boton.GrabFocus();
        Motor.Proteger(boton.Accionar);
        VaciarDiferidas();
        return true;
    }

    /// <summary>Escribe en el LineEdit visible cuyo texto de ayuda o nombre es <paramref name="campo"/>, como al teclear.</summary>
    public bool Escribir(string campo, string texto)
    {
        bool hecho = false;
        EnMotor(() => hecho = EscribirEnMotor(campo, texto));
        return hecho;
    }

    private bool EscribirEnMotor(string campo, string texto)
    {
        var linea = Visibles<LineEdit>().FirstOrDefault(l => Volcado.Coincide(l.PlaceholderText, campo) || l.Name == campo);
        if (linea == null || !linea.Editable) return false;
        linea.GrabFocus();
        linea.Text = "";
        linea.CaretColumn = 0;
        Motor.Proteger(() => linea.InsertTextAtCaret(texto));
        VaciarDiferidas();
        return true;
    }

    /// <summary>Pulsa y suelta una tecla pasando por _Input, el control con foco y _UnhandledInput.</summary>
    public void Tecla(Key tecla, bool mayusculas = false)
    {
        long unicode = tecla switch
        {
            >= Key.A and <= Key.Z => mayusculas ? (long)tecla : (long)tecla + 32,
            >= Key.Key0 and <= Key.Key9 or Key.Space => (long)tecla,
            _ => 0,
        };
        InyectarEntrada(new InputEventKey { Keycode = tecla, PhysicalKeycode = tecla, KeyLabel = tecla, Pressed = true, ShiftPressed = mayusculas, Unicode = unicode });
        InyectarEntrada(new InputEventKey { Keycode = tecla, PhysicalKeycode = tecla, KeyLabel = tecla, Pressed = false, ShiftPressed = mayusculas });
    }

    /// <summary>Clic (pulsar y soltar) en un punto de la ventana con el botón izquierdo o el derecho.</summary>
    public void Clic(Vector2 punto, bool derecho = false)
    {
        var boton = derecho ? MouseButton.Right : MouseButton.Left;
        var mascara = derecho ? MouseButtonMask.Right : MouseButtonMask.Left;
        InyectarEntrada(new InputEventMouseMotion { Position = punto, GlobalPosition = punto });
        InyectarEntrada(new InputEventMouseButton { Position = punto, GlobalPosition = punto, ButtonIndex = boton, ButtonMask = mascara, Pressed = true });
        InyectarEntrada(new InputEventMouseButton { Position = punto, GlobalPosition = punto, ButtonIndex = boton, Pressed = false });
    }

    /// <summary>Apoya (o levanta) en un punto el botón izquierdo o, <paramref name="tactil"/>, un dedo.</summary>
    public void Apoyar(Vector2 punto, bool pulsado, bool tactil)
    {
        if (tactil) { InyectarEntrada(new InputEventScreenTouch { Position = punto, Pressed = pulsado }); return; }
        if (pulsado) InyectarEntrada(new InputEventMouseMotion { Position = punto, GlobalPosition = punto });
        InyectarEntrada(new InputEventMouseButton { Position = punto, GlobalPosition = punto, ButtonIndex = MouseButton.Left,
            ButtonMask = pulsado ? MouseButtonMask.Left : 0, Pressed = pulsado });
    }

    /// <summary>Lleva el botón izquierdo pulsado (o el dedo) de un punto a otro.</summary>
    public void Deslizar(Vector2 desde, Vector2 hasta, bool tactil) => InyectarEntrada(tactil
        ? new InputEventScreenDrag { Position = hasta, Relative = hasta - desde }
        : new InputEventMouseMotion { Position = hasta, GlobalPosition = hasta, Relative = hasta - desde, ButtonMask = MouseButtonMask.Left });
}
