// Sustituto del motor Godot: Node, SceneTree, Viewport, Window, CanvasItem, CanvasLayer, Node2D y Tween.
// Árbol de nodos con el ciclo de vida del motor (_EnterTree padre antes que hijos, _Ready hijos antes que padre, una vez),
// _Process/_PhysicsProcess, llamadas diferidas y QueueFree al final del cuadro. Sin renderizador: el dibujo se descarta
// salvo los textos de DrawString, que se guardan por CanvasItem para el volcado de pantalla del anfitrión.
namespace Godot;

public partial class Node : GodotObject
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Ready = "ready";
        public static readonly StringName TreeEntered = "tree_entered";
        public static readonly StringName TreeExiting = "tree_exiting";
        public static readonly StringName TreeExited = "tree_exited";
        public static readonly StringName Renamed = "renamed";
    }

    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationMovedInParent = 12;
    public const long NotificationReady = 13;
    public const long NotificationParented = 18;
    public const long NotificationUnparented = 19;
    public const long NotificationTranslationChanged = 2010;

    private readonly List<Node> _hijos = new();
    private readonly HashSet<Node> _internos = new();
    private readonly HashSet<Node> _traseros = new();
    private Node? _padre;
    private SceneTree? _arbol;
    private bool _listo;
    private StringName _nombre = "";
    internal bool EnColaLiberar;

    public event Action? Ready;
    public event Action? TreeEntered;
    public event Action? TreeExiting;
    public event Action? TreeExited;
    public event Action? Renamed;

    public StringName Name
    {
        get => _nombre;
        // Setting Name stores the value exactly as given and fires Renamed. Unlike Godot, it does
        // not make the name unique among the node's siblings; that only happens here when the node
        // is added through AddChild.
        set { _nombre = value; Renamed?.Invoke(); }
    }
    public int ProcessPriority { get; set; }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _ShortcutInput(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    public SceneTree GetTree()
    {
        if (_arbol == null) GD.PushError($"GetTree: el nodo '{Name}' no está en el árbol.");
        return _arbol!;
    }
    public bool IsInsideTree() => _arbol != null;
    public Node GetParent() => _padre!;
    public T GetParent<T>() where T : class => (_padre as T)!;
    public Viewport GetViewport()
    {
        for (Node? n = this; n != null; n = n._padre) if (n is Viewport v) return v;
        return null!;
    }
    public Window GetWindow()
    {
        for (Node? n = this; n != null; n = n._padre) if (n is Window w) return w;
        return null!;
    }

    private IEnumerable<Node> Visibles(bool includeInternal) => includeInternal ? _hijos : _hijos.Where(h => !_internos.Contains(h));
    internal List<Node> HijosTodos => _hijos;

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Visibles(includeInternal));
    public int GetChildCount(bool includeInternal = false) => Visibles(includeInternal).Count();
    public Node GetChild(int idx, bool includeInternal = false)
    {
        var lista = Visibles(includeInternal).ToList();
        if (idx < 0) idx += lista.Count;
        return idx >= 0 && idx < lista.Count ? lista[idx] : null!;
    }
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (GetChild(idx, includeInternal) as T)!;
    public int GetIndex(bool includeInternal = false) => _padre == null ? -1 : _padre.Visibles(includeInternal).ToList().IndexOf(this);
    public bool IsAncestorOf(Node node)
    {
        for (var n = node?._padre; n != null; n = n._padre) if (n == this) return true;
        return false;
    }
    public Node GetNode(NodePath path) => BuscarRuta(path) ?? throw new InvalidOperationException($"Nodo no encontrado: {path}");
    public T GetNode<T>(NodePath path) where T : class => (GetNode(path) as T)!;
    private Node? BuscarRuta(string ruta)
    {
        Node? n = this;
        if (ruta.StartsWith('/')) { n = _arbol?.Root; ruta = ruta.TrimStart('/'); if (ruta.StartsWith("root")) ruta = ruta[4..].TrimStart('/'); }
        foreach (var parte in ruta.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (n == null) return null;
            n = parte == ".." ? n._padre : parte == "." ? n : n._hijos.FirstOrDefault(h => h.Name == parte);
        }
        return n;
    }
    public NodePath GetPathTo(Node node, bool useUniquePath = false)
    {
        var mios = new List<Node>(); for (Node? n = this; n != null; n = n._padre) mios.Add(n);
        var suyos = new List<Node>(); for (Node? n = node; n != null; n = n._padre) suyos.Add(n);
        var comun = mios.FirstOrDefault(suyos.Contains);
        if (comun == null) return new NodePath();
        var partes = new List<string>();
        foreach (var n in mios) { if (n == comun) break; partes.Add(".."); }
        var bajada = new List<string>();
        foreach (var n in suyos) { if (n == comun) break; bajada.Insert(0, n.Name); }
        partes.AddRange(bajada);
        return partes.Count == 0 ? "." : string.Join("/", partes);
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._padre != null) { GD.PushError($"No se puede añadir '{node.Name}': ya tiene padre."); return; }
        // Adding a node as its own child returns here without any message, whereas Godot reports
        // an error for it.
        if (node == this) return;
        NombreValido(node);
        switch (@internal)
        {
            case InternalMode.Front:
                _hijos.Insert(_hijos.Count(h => _internos.Contains(h) && !_traseros.Contains(h)), node); _internos.Add(node); break;
            case InternalMode.Back:
                _hijos.Add(node); _internos.Add(node); _traseros.Add(node); break;
            default:
                _hijos.Insert(_hijos.Count - _traseros.Count, node); break;
        }
        node._padre = this;
        node._Notification((int)NotificationParented);
        HijoAnadido(node);
        if (_arbol != null)
        {
            node.EntrarArbol(_arbol);
            node.PrepararListo();
        }
    }

    private void NombreValido(Node node)
    {
        string baseNombre = node.Name.IsEmpty ? $"@{node.GetType().Name}@{node.GetInstanceId()}" : node.Name;
        string nombre = baseNombre;
        int i = 2;
        while (_hijos.Any(h => h != node && h.Name == nombre)) nombre = baseNombre + i++;
        node._nombre = nombre;
    }

    /// <summary>Avisos a la clase al cambiar sus hijos (los contenedores se recolocan).</summary>
    internal virtual void HijoAnadido(Node node) { }
    internal virtual void HijoQuitado(Node node) { }

    public void RemoveChild(Node node)
    {
        if (node._padre != this) { GD.PushError("RemoveChild: no es hijo de este nodo."); return; }
        if (_arbol != null) node.SalirArbol();
        _hijos.Remove(node);
        _internos.Remove(node);
        _traseros.Remove(node);
        node._padre = null;
        node._Notification((int)NotificationUnparented);
        HijoQuitado(node);
    }



    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode._padre != this) return;
        _hijos.Remove(childNode);
        if (toIndex < 0) toIndex += _hijos.Count + 1;
        _hijos.Insert(Math.Clamp(toIndex, 0, _hijos.Count), childNode);
        childNode._Notification((int)NotificationMovedInParent);
        HijoAnadido(childNode);
    }

    internal void EntrarArbol(SceneTree arbol)
    {
        _arbol = arbol;
        Motor.Proteger(() => _Notification((int)NotificationEnterTree));
        AlEntrarArbol();
        Motor.Proteger(_EnterTree);
        Motor.Proteger(() => TreeEntered?.Invoke());
        arbol.AvisarNodoAnadido(this);
        foreach (var h in _hijos.ToList()) if (h._padre == this) h.EntrarArbol(arbol);
    }

    internal void PrepararListo()
    {
        foreach (var h in _hijos.ToList()) if (h._padre == this && h._arbol != null) h.PrepararListo();
        if (_arbol == null || _listo) return;
        // Como en el motor: la notificación, _Ready y la señal ready solo la primera vez que entra al árbol.
        _listo = true;
        Motor.Proteger(() => _Notification((int)NotificationReady));
        Motor.Proteger(_Ready);
        Motor.Proteger(() => Ready?.Invoke());
        ReanudarEsperas(SignalName.Ready, []);
    }

    internal void SalirArbol()
    {
        for (int i = _hijos.Count - 1; i >= 0; i--) if (i < _hijos.Count) _hijos[i].SalirArbol();
        Motor.Proteger(_ExitTree);
        Motor.Proteger(() => TreeExiting?.Invoke());
        Motor.Proteger(() => _Notification((int)NotificationExitTree));
        AlSalirArbol();
        var arbol = _arbol;
        _arbol = null;
        TreeExited?.Invoke();
        arbol?.AvisarNodoQuitado(this);
    }

    internal virtual void AlEntrarArbol() { }
    internal virtual void AlSalirArbol() { }

    public void QueueFree()
    {
        if (Liberado || EnColaLiberar) return;
        EnColaLiberar = true;
        SceneTree.ColaLiberar.Add(this);
    }

    internal override void LiberarAhora()
    {
        if (Liberado) return;
        _padre?.RemoveChild(this);
        foreach (var h in _hijos.ToList()) h.LiberarAhora();
        base.LiberarAhora();
    }

    public Tween CreateTween()
    {
        var t = new Tween(this);
        SceneTree.Tweens.Add(t);
        return t;
    }

    /// <summary>Todos los nodos del subárbol en orden de árbol (preorden).</summary>
    internal List<Node> Recorrer(bool incluirInternos = true)
    {
        var lista = new List<Node>();
        var pila = new Stack<Node>();
        pila.Push(this);
        while (pila.Count > 0)
        {
            var n = pila.Pop();
            lista.Add(n);
            for (int i = n._hijos.Count - 1; i >= 0; i--)
                if (incluirInternos || !n._internos.Contains(n._hijos[i])) pila.Push(n._hijos[i]);
        }
        return lista;
    }

    internal void PropagarNotificacion(int what)
    {
        _Notification(what);
        foreach (var h in _hijos.ToList()) h.PropagarNotificacion(what);
    }


    public override string ToString() => string.IsNullOrEmpty(Name) ? base.ToString() : Name;
}

/// <summary>Bucle principal y árbol de escena. El anfitrión lo crea, añade el nodo de inicio a <see cref="Root"/>
/// y llama a <see cref="Fotograma"/> por cada cuadro.</summary>
public partial class SceneTree : GodotObject
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
        public static readonly StringName PhysicsFrame = "physics_frame";
        public static readonly StringName NodeAdded = "node_added";
        public static readonly StringName NodeRemoved = "node_removed";
        public static readonly StringName TreeChanged = "tree_changed";
    }

    public delegate void NodeAddedEventHandler(Node node);
    public delegate void NodeRemovedEventHandler(Node node);
    public event Action? ProcessFrame;
    public event Action? PhysicsFrame;
    public event Action? TreeChanged;
    public event NodeAddedEventHandler? NodeAdded;
    public event NodeRemovedEventHandler? NodeRemoved;

    // Estado del bucle por hilo: cada hilo que mueve un árbol (p. ej. pruebas en paralelo) tiene el suyo.
    [ThreadStatic] private static SceneTree? _actual;
    [ThreadStatic] private static List<Node>? _colaLiberar;
    [ThreadStatic] private static List<Tween>? _tweens;
    [ThreadStatic] private static Queue<Action>? _diferidas;
    internal static SceneTree? Actual { get => _actual; private set => _actual = value; }
    internal static List<Node> ColaLiberar => _colaLiberar ??= new();
    internal static List<Tween> Tweens => _tweens ??= new();
    private static Queue<Action> Diferidas => _diferidas ??= new();
    private readonly ContextoJuego _contexto = new();

    public Window Root { get; }
    public bool AutoAcceptQuit { get; set; } = true;

    /// <summary>Código pedido con <see cref="Quit"/>; null mientras nadie pidió salir.</summary>
    public int? CodigoSalida { get; private set; }
    /// <summary>Cuadros ejecutados.</summary>
    public ulong Cuadros { get; private set; }

    /// <summary>Árbol con la ventana del tamaño de project.godot (display/window/size/viewport_*) o 1152×648.</summary>
    public SceneTree() : this(new Vector2I(
        int.TryParse(ProjectSettings.Ajuste("display/window/size/viewport_width"), out var ancho) ? ancho : 1152,
        int.TryParse(ProjectSettings.Ajuste("display/window/size/viewport_height"), out var alto) ? alto : 648)) { }

    public SceneTree(Vector2I tamanoVentana)
    {
        Actual = this;
        Root = new Window { Name = "root" };
        Root.EsRaiz = true;
        Root.Size = tamanoVentana;
        EnMotor(() => { Root.EntrarArbol(this); Root.PrepararListo(); });
    }

    /// <summary>Corre código del motor en el hilo del juego: con el contexto de sincronización del juego puesto
    /// (los `await` del cliente vuelven a él y se reanudan al comienzo de un cuadro) y restaura el anterior al acabar.</summary>
    internal void EnMotor(Action accion)
    {
        var previo = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_contexto);
        Actual = this;
        try { accion(); }
        finally { SynchronizationContext.SetSynchronizationContext(previo); }
    }

    /// <summary>Añade el nodo de inicio a <see cref="Root"/>, como hace el motor con la escena principal.</summary>
    public void Iniciar(Node inicio) => EnMotor(() => Root.AddChild(inicio));

    /// <summary>
    /// Quit only records the first exit code and stops nothing, so frames keep running, unlike
    /// Godot, which ends the main loop after the current iteration.
    /// </summary>
    public void Quit(int exitCode = 0) { CodigoSalida ??= exitCode; }


    private readonly List<SceneTreeTimer> _temporizadores = new();

    internal void AvisarNodoAnadido(Node n) { NodeAdded?.Invoke(n); TreeChanged?.Invoke(); }
    internal void AvisarNodoQuitado(Node n) { NodeRemoved?.Invoke(n); TreeChanged?.Invoke(); }

    /// <summary>Encola una llamada para el final del cuadro (cola de mensajes del motor).</summary>
    internal static void Diferir(Action accion) => Diferidas.Enqueue(accion);

    private static void VaciarDiferidas()
    {
        int guarda = 100000;
        while (Diferidas.Count > 0 && guarda-- > 0) Ejecutar(Diferidas.Dequeue());
    }

    private static void Ejecutar(Action a) => Motor.Proteger(a);

    /// <summary>Un cuadro del motor: continuaciones pendientes, física, señal process_frame, _Process, tweens,
    /// llamadas diferidas, liberaciones de QueueFree, colocación de controles, dibujo y frame_post_draw.</summary>
    public void Fotograma(double delta = 1.0 / 60.0) => EnMotor(() => UnCuadro(delta));

    private void UnCuadro(double delta)
    {
        Cuadros++;
        Engine.CuadrosProceso = Cuadros;
        _contexto.Ejecutar();
        VaciarDiferidas();
        Control.ColocarArbol(Root);

        PhysicsFrame?.Invoke();
        ReanudarEsperas(SignalName.PhysicsFrame, []);
        foreach (var n in Ordenados()) if (n.IsInsideTree() && !n.Liberado) EjecutarNodo(() => n._PhysicsProcess(delta));
        VaciarDiferidas();

        ProcessFrame?.Invoke();
        ReanudarEsperas(SignalName.ProcessFrame, []);
        foreach (var n in Ordenados()) if (n.IsInsideTree() && !n.Liberado) EjecutarNodo(() => n._Process(delta));
        foreach (var t in Tweens.ToList()) t.Avanzar(delta);
        AvanzarAudio(delta);
        Tweens.RemoveAll(t => !t.IsValid());
        foreach (var t in _temporizadores.ToList()) t.Avanzar(delta);
        _temporizadores.RemoveAll(t => t.TimeLeft <= 0);
        VaciarDiferidas();
        LiberarCola();
        _contexto.Ejecutar();
        VaciarDiferidas();
        LiberarCola();

        Control.ColocarArbol(Root);
        CanvasItem.DibujarArbol(Root);
        RenderingServer.EmitirFramePostDraw();
    }

    /// <summary>Cierre del motor al salir: los nodos salen del árbol (_ExitTree) y se liberan.</summary>
    public void Finalizar() => EnMotor(() =>
    {
        VaciarDiferidas();
        LiberarCola();
        foreach (var n in Root.GetChildren(true).Reverse()) Root.RemoveChild(n);
        _contexto.Ejecutar();
        VaciarDiferidas();
    });

    private static void EjecutarNodo(Action a) => Motor.Proteger(a);

    private List<Node> Ordenados()
    {
        var lista = Root.Recorrer();
        return lista.Any(n => n.ProcessPriority != 0) ? lista.OrderBy(n => n.ProcessPriority).ToList() : lista;
    }

    private static void LiberarCola()
    {
        while (ColaLiberar.Count > 0)
        {
            var lista = ColaLiberar.ToList();
            ColaLiberar.Clear();
            foreach (var n in lista) { n.EnColaLiberar = false; Ejecutar(n.LiberarAhora); }
        }
    }

    /// <summary>Pasa un evento de entrada por la ventana raíz (_Input, _GuiInput del control, _UnhandledInput).</summary>
    public void InyectarEntrada(InputEvent evento) => EnMotor(() =>
    {
        Control.ColocarArbol(Root);
        if (Input.RatonDesdeToque(evento) is { } raton) Root.PushInput(raton);
        Root.PushInput(evento);
        VaciarDiferidas();
    });

    /// <summary>Volcado de la pantalla como texto: controles visibles y textos dibujados con DrawString
    /// (con <paramref name="conRectangulos"/>, también el rectángulo global de cada control, útil para los clics).</summary>
    public string Volcar(bool conRectangulos = false)
    {
        string texto = "";
        EnMotor(() => { Control.ColocarArbol(Root); texto = Volcado.Generar(Root, conRectangulos); });
        return texto;
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public event Action? Timeout;
    public double TimeLeft { get; set; }
    internal void Avanzar(double delta)
    {
        if (TimeLeft <= 0) return;
        TimeLeft -= delta;
        if (TimeLeft <= 0) { Timeout?.Invoke(); ReanudarEsperas("timeout", []); }
    }
}

public partial class Viewport : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName SizeChanged = "size_changed";
        public static readonly StringName GuiFocusChanged = "gui_focus_changed";
    }
    public delegate void GuiFocusChangedEventHandler(Control node);
    public event Action? SizeChanged;
    public event GuiFocusChangedEventHandler? GuiFocusChanged;

    private bool _manejado;
    internal Control? Foco;
    private Control? _focoRaton;
    /// <summary>El control que recibe cada dedo desde que se apoyó (touch_focus del motor).</summary>
    private readonly Dictionary<int, Control> _focoToque = new();
    private Vector2 _raton;

    public bool Disable3D { get; set; }
    public bool TransparentBg { get; set; }
    public bool UseHdr2D { get; set; }
    public DefaultCanvasItemTextureFilter CanvasItemDefaultTextureFilter { get; set; } = DefaultCanvasItemTextureFilter.Linear;
    public Msaa Msaa2D { get; set; }
    public ScreenSpaceAAEnum ScreenSpaceAA { get; set; }

    internal virtual Vector2 TamanoVisible => Vector2.Zero;
    internal void AvisarTamano() { SizeChanged?.Invoke(); ReanudarEsperas(SignalName.SizeChanged, []); }

    public Rect2 GetVisibleRect() => new(Vector2.Zero, TamanoVisible);
    public Vector2 GetMousePosition() => _raton;
    public Control GuiGetFocusOwner() => (this is Window { EsRaiz: false } ? RaizDeVistas().Foco : Foco)!;
    private Viewport RaizDeVistas() { Viewport v = this; for (Node? n = GetParent(); n != null; n = n.GetParent()) if (n is Viewport vp) v = vp; return v; }
    public void SetInputAsHandled() => _manejado = true;
    public bool IsInputHandled() => _manejado;
    public ViewportTexture GetTexture() => new(this);

    internal void CambiarFoco(Control? nuevo)
    {
        if (Foco == nuevo) return;
        var viejo = Foco;
        Foco = nuevo;
        viejo?.AvisarFoco(false);
        if (nuevo != null) { nuevo.AvisarFoco(true); GuiFocusChanged?.Invoke(nuevo); }
    }

    /// <summary>Reparte un evento como el motor: _Input (orden inverso de árbol), el control enfocado o el que está
    /// bajo el puntero (_GuiInput, subiendo por sus padres), y por último _UnhandledInput.</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _manejado = false;
        if (@event is InputEventMouse m) _raton = m.Position;
        if (@event is InputEventKey k) Input.AnotarTecla(k);
        if (@event is InputEventMouseButton mbt) Input.AnotarBoton(mbt);
        var nodos = Recorrer(false);
        for (int i = nodos.Count - 1; i >= 0 && !_manejado; i--)
            if (nodos[i].IsInsideTree()) { var n = nodos[i]; Motor.Proteger(() => n._Input(@event)); }
        if (!_manejado) EntradaGui(@event);
        if (!_manejado && @event is InputEventKey)
            for (int i = nodos.Count - 1; i >= 0 && !_manejado; i--)
                if (nodos[i].IsInsideTree()) { var n = nodos[i]; Motor.Proteger(() => n._ShortcutInput(@event)); }
        for (int i = nodos.Count - 1; i >= 0 && !_manejado; i--)
            if (nodos[i].IsInsideTree()) { var n = nodos[i]; Motor.Proteger(() => n._UnhandledInput(@event)); }
        if (!_manejado && @event is InputEventKey)
            for (int i = nodos.Count - 1; i >= 0 && !_manejado; i--)
                if (nodos[i].IsInsideTree()) { var n = nodos[i]; Motor.Proteger(() => n._UnhandledKeyInput(@event)); }
    }

    /// <summary>Un clic fuera de una ventana emergente (Popup) la cierra, como en el motor.</summary>
    private void CerrarEmergentesFuera(Vector2 punto, Control? destino)
    {
        foreach (var p in Recorrer().OfType<Popup>().Where(p => p.Visible).ToList())
            if (destino == null || !p.IsAncestorOf(destino)) p.Cerrar();
    }

    private void EntradaGui(InputEvent ev)
    {
        switch (ev)
        {
            case InputEventMouseButton mb:
            {
                Control? destino = mb.Pressed ? Control.BuscarEnPunto(this, mb.Position) : (_focoRaton ?? Control.BuscarEnPunto(this, mb.Position));
                if (mb.Pressed)
                {
                    CerrarEmergentesFuera(mb.Position, destino);
                    _focoRaton = destino;
                    if (destino != null && destino.FocusMode != Control.FocusModeEnum.None && mb.ButtonIndex == MouseButton.Left) destino.GrabFocus();
                }
                else _focoRaton = null;
                if (destino != null) Control.EntregarRaton(destino, mb, this);
                break;
            }
            case InputEventMouse mm:
            {
                var destino = _focoRaton ?? Control.BuscarEnPunto(this, mm.Position);
                if (destino != null) Control.EntregarRaton(destino, mm, this);
                break;
            }
            case InputEventScreenTouch st:
            {
                var destino = st.Pressed ? Control.BuscarEnPunto(this, st.Position) : _focoToque.GetValueOrDefault(st.Index);
                if (st.Pressed && destino != null) _focoToque[st.Index] = destino;
                else if (!st.Pressed) _focoToque.Remove(st.Index);
                if (destino != null) Control.EntregarRaton(destino, st, this);
                break;
            }
            case InputEventScreenDrag sd:
            {
                var destino = _focoToque.GetValueOrDefault(sd.Index) ?? Control.BuscarEnPunto(this, sd.Position);
                if (destino == null) break;
                _focoToque[sd.Index] = destino;
                Control.EntregarRaton(destino, sd, this);
                break;
            }
            case InputEventKey:
            {
                for (var c = Foco; c != null && !_manejado; c = c.GetParent() as Control)
                    c.LlamarGuiInput(ev);
                if (!_manejado && ev is InputEventKey { Pressed: true, Keycode: Key.Tab } tab && Foco != null)
                {
                    Control.MoverFoco(this, Foco, tab.ShiftPressed ? -1 : 1);
                    _manejado = true;
                }
                break;
            }
        }
    }
}

public partial class SubViewport : Viewport
{
    /// <summary>
    /// Changing Size here is a plain assignment that raises neither SizeChanged nor size_changed
    /// awaits, unlike Godot, where resizing a SubViewport emits size_changed.
    /// </summary>
    public Vector2I Size { get; set; } = new(512, 512);
    public ClearMode RenderTargetClearMode { get; set; }
    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
    internal override Vector2 TamanoVisible => Size;
}

public partial class Window : Viewport
{
    public new class SignalName : Viewport.SignalName
    {
        public static readonly StringName CloseRequested = "close_requested";
        public static readonly StringName VisibilityChanged = "visibility_changed";
        public static readonly StringName AboutToPopup = "about_to_popup";
    }
    public event Action? CloseRequested;
    public event Action? VisibilityChanged;
    public event Action? AboutToPopup;
    public event Action? FocusEntered;
    public event Action? FocusExited;

    internal bool EsRaiz;
    private bool _visible = true;
    private Vector2I _tamano = new(100, 100);
    private readonly Dictionary<string, object> _temas = new();

    public Window() { }

    public string Title { get; set; } = "";
    public Vector2I Position { get; set; }
    public Vector2I Size
    {
        get => _tamano;
        set { if (_tamano == value) return; _tamano = value; AvisarTamano(); }
    }
    public Vector2I ContentScaleSize { get; set; }
    /// <summary>Escala del contenido: el área visible de la ventana es su tamaño dividido por ella.</summary>
    public float ContentScaleFactor
    {
        get => _escala;
        set { if (_escala == value) return; _escala = value; AvisarTamano(); }
    }
    private float _escala = 1f;
    public ModeEnum Mode { get; set; }
    public bool Exclusive { get; set; }
    public bool Transient { get; set; }
    public Theme? Theme { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!value && GuiGetFocusOwner() is Control f && IsAncestorOf(f)) f.ReleaseFocus();
            VisibilityChanged?.Invoke();
            ReanudarEsperas(SignalName.VisibilityChanged, []);
            foreach (var n in Recorrer().OfType<CanvasItem>()) n.QueueRedraw();
        }
    }
    public void Hide() => Visible = false;
    /// <summary>
    /// HasFocus reports the window's visibility rather than its focus, unlike Godot, which answers
    /// whether the window currently has input focus.
    /// </summary>
    public bool HasFocus() => _visible;
    /// <summary>
    /// GrabFocus does nothing in this stub, while in Godot it gives the window focus.
    /// </summary>
    public void GrabFocus() { }

    internal override Vector2 TamanoVisible => _escala > 0 ? (Vector2)_tamano / _escala : _tamano;

    public void Popup(Rect2I? rect = null)
    {
        if (rect is Rect2I r) { Position = r.Position; if (r.Size != Vector2I.Zero) Size = r.Size; }
        AboutToPopup?.Invoke();
        var min = GetContentsMinimumSize();
        Size = new Vector2I(Math.Max(Size.X, (int)MathF.Ceiling(min.X)), Math.Max(Size.Y, (int)MathF.Ceiling(min.Y)));
        Visible = true;
    }
    public void PopupCentered(Vector2I? minsize = null)
    {
        var min = minsize ?? Vector2I.Zero;
        var tam = new Vector2I(Math.Max(_tamano.X, min.X), Math.Max(_tamano.Y, min.Y));
        var padre = GetParent()?.GetViewport()?.TamanoVisible ?? Vector2.Zero;
        Popup(new Rect2I((Vector2I)((padre - tam) / 2), tam));
    }

    internal void PedirCierre() { CloseRequested?.Invoke(); ReanudarEsperas(SignalName.CloseRequested, []); }

    public void AddThemeColorOverride(StringName name, Color color) => _temas["c:" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _temas["k:" + name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _temas["s:" + name] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _temas["b:" + name] = stylebox;

    public virtual Vector2 _GetContentsMinimumSize() => Vector2.Zero;
    public Vector2 GetContentsMinimumSize()
    {
        var min = _GetContentsMinimumSize();
        foreach (var c in GetChildren(true).OfType<Control>().Where(c => c.Visible))
            min = min.Max(c.GetCombinedMinimumSize() + c.Position.Max(Vector2.Zero));
        return min;
    }
}

public partial class ViewportTexture : Texture2D
{
    private readonly Viewport _vista;
    internal ViewportTexture(Viewport vista) { _vista = vista; }
    public override int GetWidth() => (int)_vista.TamanoVisible.X;
    public override int GetHeight() => (int)_vista.TamanoVisible.Y;
    /// <summary>Sin renderizador: una imagen transparente del tamaño de la vista.</summary>
    public override Image GetImage() => Image.CreateEmpty(Math.Max(1, GetWidth()), Math.Max(1, GetHeight()), false, Image.Format.Rgba8);
}

public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    /// <summary>
    /// Setting Visible on a CanvasLayer is a plain property that signals nothing and queues no
    /// redraw, unlike Godot, which emits visibility_changed. IsVisibleInTree does read the value.
    /// </summary>
    public bool Visible { get; set; } = true;
    public void Hide() => Visible = false;
}

public partial class CanvasItem : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Draw = "draw";
        public static readonly StringName VisibilityChanged = "visibility_changed";
        public static readonly StringName Hidden = "hidden";
    }
    public const long NotificationDraw = 30;
    public const long NotificationVisibilityChanged = 31;

    public event Action? Draw;
    public event Action? VisibilityChanged;
    public event Action? Hidden;

    private bool _visible = true;
    private bool _redibujar = true;
    private bool _dibujando;
    private List<string> _textos = new();
    private List<string> _textosEnCurso = new();

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            AlCambiarVisibilidad();
            _Notification((int)NotificationVisibilityChanged);
            VisibilityChanged?.Invoke();
            ReanudarEsperas(SignalName.VisibilityChanged, []);
            if (!value) Hidden?.Invoke();
            QueueRedraw();
        }
    }
    public Color Modulate { get; set; } = Colors.White;
    public int ZIndex { get; set; }
    public bool TopLevel { get; set; }
    public Material? Material { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }

    public virtual void _Draw() { }

    public void Hide() => Visible = false;
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem ci && !ci._visible) return false;
            if (n is CanvasLayer cl) return cl.Visible;
            if (n is Window w) return w.Visible;
        }
        return true;
    }

    internal virtual void AlCambiarVisibilidad() { }

    public void QueueRedraw() => _redibujar = true;

    /// <summary>Textos de DrawString del último _Draw (para el volcado).</summary>
    public IReadOnlyList<string> TextosDibujados => _textos;

    internal static void DibujarArbol(Node raiz)
    {
        foreach (var ci in raiz.Recorrer().OfType<CanvasItem>().ToList())
        {
            if (!ci._redibujar || !ci.IsInsideTree() || !ci.IsVisibleInTree()) continue;
            ci._redibujar = false;
            ci._textosEnCurso = new();
            ci._dibujando = true;
            try
            {
                ci._Notification((int)NotificationDraw);
                ci._Draw();
                ci.Draw?.Invoke();
            }
            catch (Exception e) { GD.PushError(e.ToString()); }
            finally { ci._dibujando = false; }
            ci._textos = ci._textosEnCurso;
        }
    }

    internal override void AlEntrarArbol() => _redibujar = true;

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();
    internal virtual Vector2 PosicionGlobalLienzo => Vector2.Zero;
    public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;
    public Vector2 GetLocalMousePosition() => this is Control c ? c.DelLienzo(GetGlobalMousePosition()) : GetGlobalMousePosition() - PosicionGlobalLienzo;

    // Dibujo: se acepta y se descarta (no hay renderizador), salvo los textos de DrawString.
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawColoredPolygon(ReadOnlySpan<Vector2> points, Color color, ReadOnlySpan<Vector2> uvs, Texture2D texture) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawPolygon(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors, ReadOnlySpan<Vector2> uvs, Texture2D texture) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width, bool antialiased) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled, float width) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        if (_dibujando && !string.IsNullOrEmpty(text)) _textosEnCurso.Add(text);
    }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 GlobalPosition
    {
        get => PosicionGlobalLienzo;
        set => Position = value - (GetParent() is CanvasItem ci ? ci.PosicionGlobalLienzo : Vector2.Zero);
    }
    internal override Vector2 PosicionGlobalLienzo => Position + (GetParent() is CanvasItem ci ? ci.PosicionGlobalLienzo : Vector2.Zero);
}

public readonly struct Transform2D
{
    public readonly Vector2 X;
    public readonly Vector2 Y;
    public readonly Vector2 Origin;
    public Transform2D(float rotation, Vector2 origin) { X = new Vector2(MathF.Cos(rotation), MathF.Sin(rotation)); Y = new Vector2(-MathF.Sin(rotation), MathF.Cos(rotation)); Origin = origin; }
}

public partial class Material : Resource { }

public partial class Tweener : RefCounted { }
public partial class PropertyTweener : Tweener { }
public partial class CallbackTweener : Tweener { }

/// <summary>Interpolación de propiedades por pasos en secuencia; avanza tras los _Process del cuadro.</summary>
public partial class Tween : RefCounted
{
    public event Action? Finished;
    private readonly Node _dueno;
    private readonly List<Paso> _pasos = new();
    private int _actual;
    private bool _valido = true;

    private sealed class Paso
    {
        public GodotObject? Objeto;
        public string Propiedad = "";
        public Variant Destino;
        public double Duracion;
        public double Tiempo;
        public Variant? Origen;
        public Callable? Llamada;
    }

    internal Tween(Node dueno) { _dueno = dueno; }
    public bool IsValid() => _valido;
    public void Kill() => _valido = false;
    /// <summary>
    /// Stop invalidates the tween exactly like Kill, so it cannot be resumed. In Godot, Stop resets
    /// the tween to its start while it stays valid, and Play can run it again.
    /// </summary>
    public void Stop() => _valido = false;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        _pasos.Add(new Paso { Objeto = @object, Propiedad = property, Destino = finalVal, Duracion = duration });
        // The returned tweener is not linked to the step just added, so settings made on it cannot
        // reach the step. In Godot, the PropertyTweener configures the step it returns.
        return new PropertyTweener();
    }
    public CallbackTweener TweenCallback(Callable callback)
    {
        _pasos.Add(new Paso { Llamada = callback });
        return new CallbackTweener();
    }

    internal void Avanzar(double delta)
    {
        if (!_valido) return;
        if (!GodotObject.IsInstanceValid(_dueno) || !_dueno.IsInsideTree()) { _valido = false; return; }
        while (_actual < _pasos.Count && delta >= 0)
        {
            var p = _pasos[_actual];
            if (p.Llamada is Callable c) { c.Call(); _actual++; continue; }
            if (p.Objeto == null || !GodotObject.IsInstanceValid(p.Objeto)) { _actual++; continue; }
            var prop = p.Objeto.GetType().GetProperty(Pascal(p.Propiedad));
            if (prop == null) { _actual++; continue; }
            p.Origen ??= Variant.DeObjeto(prop.GetValue(p.Objeto));
            p.Tiempo += delta;
            double t = p.Duracion <= 0 ? 1 : Math.Min(1, p.Tiempo / p.Duracion);
            var origen = p.Origen.Value;
            object valor = origen.Obj switch
            {
                double a => (object)(a + (p.Destino.AsDouble() - a) * t),
                Vector2 a => a.Lerp(p.Destino.AsVector2(), (float)t),
                Color a => a.Lerp(p.Destino.AsColor(), (float)t),
                _ => p.Destino.Obj!,
            };
            prop.SetValue(p.Objeto, Variant.DeObjeto(valor).ConvertirA(prop.PropertyType));
            if (t < 1) return;
            delta = p.Tiempo - p.Duracion;
            _actual++;
        }
        if (_actual >= _pasos.Count) { _valido = false; Finished?.Invoke(); }
    }

    private static string Pascal(string snake) => string.Concat(snake.Split('_').Select(s => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..]));
}

/// <summary>Como la capa de C# del motor: una excepción en una llamada del motor al script se anota y el motor sigue.</summary>
internal static class Motor
{
    internal static void Proteger(Action accion)
    {
        try { accion(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }
}
