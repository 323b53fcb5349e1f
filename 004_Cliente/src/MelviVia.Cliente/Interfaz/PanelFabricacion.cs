/*
 * Builds and drives a Godot crafting panel over the connection's crafting snapshot: it lists
 * professions, filters recipes for the chosen one, adds one material picker per recipe slot,
 * previews cost and result, and sends craft requests. Configurar must run first: it builds every
 * widget, wires buttons to connection requests and subscribes to the change events that _ExitTree
 * removes. A refresh flows Actualizar → ElegirOficio → ElegirReceta → Previsualizar, rebuilding
 * the lists while restoring the previous profession, recipe and slot picks by id. The slot-keyed
 * _eleccion map is shared by the pickers, the chosen-materials lookup and the request sent by
 * Fabricar.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Profesiones;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Pantalla dinámica de fabricación: profesiones, recetas, ranuras y lotes.</summary>
public partial class PanelFabricacion : Control, IPanelHud
{
    private ConexionServidor _conexion = null!;
    /// <summary>
    /// Identity translator until Configurar supplies one, so keys show raw before configuration.
    /// </summary>
    private Func<string, string> _tr = static clave => clave;
    internal OptionButton _oficio = null!, _receta = null!;
    private VBoxContainer _ranuras = null!;
    internal Label _estado = null!, _coste = null!, _vista = null!, _cola = null!, _resultado = null!;
    private SpinBox _cantidad = null!;
    internal Button _fabricar = null!;
    private Button _aprender = null!, _tomarMaestria = null!, _abandonarMaestria = null!;
    private Label _costeCambio = null!;
    /// <summary>
    /// One picker per slot of the current recipe, rebuilt in ElegirReceta; item 0 of each is the
    /// "choose material" placeholder, so item i + 1 stands for Alternativas[i].
    /// </summary>
    internal readonly Dictionary<string, OptionButton> _eleccion = new(StringComparer.Ordinal);
    /// <summary>
    /// Kept parallel to the _oficio items: the selected item index is the array index.
    /// </summary>
    private VistaProfesionFabricacion[] _oficios = Array.Empty<VistaProfesionFabricacion>();
    /// <summary>
    /// Kept parallel to the _receta items, filtered and sorted in ElegirOficio.
    /// </summary>
    private VistaRecetaFabricacion[] _recetas = Array.Empty<VistaRecetaFabricacion>();

    public event Action? CierreSolicitado;

    public void Configurar(ConexionServidor conexion, Func<string, string> traducir)
    {
        _conexion = conexion;
        _tr = traducir;
        MouseFilter = MouseFilterEnum.Stop;
        var marco = new PanelContainer(); AddChild(marco);
        marco.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        marco.AddThemeStyleboxOverride("panel", EstiloPanel());
        var barra = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        marco.AddChild(barra);
        var raiz = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        barra.AddChild(raiz); raiz.AddThemeConstantOverride("separation", 8);
        var cabecera = new HBoxContainer(); raiz.AddChild(cabecera);
        cabecera.AddChild(new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill }.ConTraduccion(control => control.Text = _tr("fabricacion.titulo")));
        var cerrar = new Button { CustomMinimumSize = new Vector2(120, 36) }.ConTraduccion(control => control.Text = _tr("fabricacion.cerrar"));
        cerrar.Pressed += () => CierreSolicitado?.Invoke();
        cabecera.AddChild(cerrar);
        _oficio = new OptionButton { CustomMinimumSize = new Vector2(0, 44) };
        raiz.AddChild(_oficio);
        _oficio.ItemSelected += _ => ElegirOficio();
        _estado = Texto(raiz);
        _aprender = Boton(raiz, "fabricacion.aprender", () => OperarOficio(OperacionFabricacion.Aprender));
        _tomarMaestria = Boton(raiz, "fabricacion.tomar_maestria", () => OperarOficio(OperacionFabricacion.TomarMaestria));
        _costeCambio = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart }.ConTraduccion(control => control.Text = _tr("fabricacion.cambio_coste"));
        raiz.AddChild(_costeCambio);
        _abandonarMaestria = Boton(raiz, "fabricacion.abandonar_maestria", () => OperarOficio(OperacionFabricacion.AbandonarMaestria));
        _receta = new OptionButton { CustomMinimumSize = new Vector2(0, 44) };
        raiz.AddChild(_receta);
        _receta.ItemSelected += _ => ElegirReceta();
        _ranuras = new VBoxContainer();
        raiz.AddChild(_ranuras);
        raiz.AddChild(new Label().ConTraduccion(control => control.Text = _tr("fabricacion.cantidad")));
        // Quantity is limited to 1–100 and only editable for batch recipes (see ElegirReceta).
        _cantidad = new SpinBox { MinValue = 1, MaxValue = 100, Step = 1, Value = 1, CustomMinimumSize = new Vector2(0, 44) };
        raiz.AddChild(_cantidad);
        _cantidad.ValueChanged += _ => Previsualizar();
        _coste = Texto(raiz);
        _vista = Texto(raiz);
        _fabricar = Boton(raiz, "fabricacion.fabricar", Fabricar);
        _cola = Texto(raiz);
        Boton(raiz, "fabricacion.actualizar", _conexion.ConsultarFabricacion);
        // Collecting sends an empty recipe id, one unit and no materials.
        Boton(raiz, "fabricacion.recoger", () => _conexion.EjecutarFabricacion(new PeticionFabricacion(OperacionFabricacion.Recoger, "", 1, new Dictionary<string, string>())));
        _resultado = Texto(raiz);
        // Server replies arrive through these events, so the panel redraws without polling.
        _conexion.FabricacionCambio += Actualizar;
        _conexion.MundoCambio += AlCambiarMundo;
        // Attaches Actualizar through the same ConTraduccion callback used for translated labels,
        // so the panel is rebuilt together with its texts.
        this.ConTraduccion(_ => Actualizar());
    }

    public override void _ExitTree()
    {
        // Guards against a panel that was never configured.
        if (_conexion is null) return;
        _conexion.FabricacionCambio -= Actualizar;
        _conexion.MundoCambio -= AlCambiarMundo;
    }

    public void AbrirDesdeHud()
    {
        // Requests fresh crafting and inventory data, then redraws at once from the cached
        // snapshot; the replies redraw again through FabricacionCambio.
        _conexion.ConsultarFabricacion();
        _conexion.PedirInventario();
        Actualizar();
    }
    private void AlCambiarMundo()
    { if (IsVisibleInTree() && _conexion.Fabricacion is not null) Previsualizar(); }
    /// <summary>
    /// Maps the selected item to the array; -1 (nothing selected) or an index past the end yields
    /// null.
    /// </summary>
    private VistaRecetaFabricacion? Receta => _receta.Selected >= 0 && _receta.Selected < _recetas.Length ? _recetas[_receta.Selected] : null;
    private VistaProfesionFabricacion? Oficio => _oficio.Selected >= 0 && _oficio.Selected < _oficios.Length ? _oficios[_oficio.Selected] : null;
    private Label Texto(VBoxContainer padre)
    {
        var etiqueta = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        padre.AddChild(etiqueta);
        return etiqueta;
    }
    private Button Boton(VBoxContainer padre, string clave, Action accion)
    {
        // The label is computed inside the translation callback, so the craft button reads
        // "encolar" whenever the selected recipe is a batch recipe.
        var boton = new Button { CustomMinimumSize = new Vector2(0, 44) }.ConTraduccion(control => control.Text = _tr(clave == "fabricacion.fabricar" && Receta?.PorLotes == true ? "fabricacion.encolar" : clave));
        padre.AddChild(boton);
        boton.Pressed += accion;
        return boton;
    }
    private void OperarOficio(OperacionFabricacion op)
    {
        var oficio = Oficio;
        // Learn and mastery operations send the profession id with one unit and no materials.
        if (oficio is not null) _conexion.EjecutarFabricacion(new PeticionFabricacion(op, oficio.Id, 1, new Dictionary<string, string>()));
    }
    private void Actualizar()
    {
        // Ids and picks are captured first because Clear below resets the selections and the slot
        // pickers.
        var anterior = Oficio?.Id; var recetaAnterior = Receta?.Id; var elegidos = MaterialesElegidos();
        _oficios = _conexion.Fabricacion?.Profesiones.ToArray() ?? Array.Empty<VistaProfesionFabricacion>();
        _oficio.Clear();
        foreach (var oficio in _oficios) _oficio.AddItem(_tr(oficio.NombreClave));
        // FindIndex gives -1 when the previous id is gone or null, and Math.Max turns that into 0;
        // a previous profession at index 2 stays at 2, a missing one falls back to the first.
        if (_oficios.Length > 0) _oficio.Select(Math.Max(0, Array.FindIndex(_oficios, o => o.Id == anterior)));
        ElegirOficio();
        // Slot picks are restored only if both profession and recipe survived; ElegirReceta has
        // just rebuilt the pickers at their placeholder.
        if (Oficio?.Id == anterior && Receta is { } recetaPersistida && recetaPersistida.Id == recetaAnterior)
        {
            foreach (var ranura in recetaPersistida.Ranuras)
                if (elegidos.TryGetValue(ranura.Id, out var materialId))
                {
                    // A material no longer offered gives -1 and leaves the placeholder; otherwise
                    // +1 skips the placeholder item.
                    var indice = Array.IndexOf(ranura.Alternativas.ToArray(), materialId);
                    if (indice >= 0) _eleccion[ranura.Id].Select(indice + 1);
                }
            Previsualizar();
        }
        var lotes = _conexion.Fabricacion?.Lotes ?? Array.Empty<VistaLoteFabricacion>();
        // One line per batch: recipe name (raw id if the recipe is unknown), delivered/total units
        // and local finish time in short format.
        _cola.Text = _tr("fabricacion.cola") + "\n" + (lotes.Count == 0 ? _tr("fabricacion.cola_vacia")
            : string.Join("\n", lotes.Select(l => $"{_tr(_conexion.Fabricacion!.Recetas.FirstOrDefault(r => r.Id == l.RecetaId)?.NombreClave ?? l.RecetaId)}: {l.Entregadas}/{l.Unidades} · {DateTimeOffset.FromUnixTimeMilliseconds(l.TerminaUnixMs).ToLocalTime():g}")));
        var ultima = _conexion.UltimaFabricacion;
        // A collect reply with null or empty deliveries is shown as "nothing to collect".
        var nadaQueRecoger = ultima?.Clave == "fabricacion.recogido" && ultima.Entregas is not { Count: > 0 };
        // The piece number is appended only when positive, and delivered items are listed one per
        // line.
        _resultado.Text = ultima is null ? "" : nadaQueRecoger ? _tr("fabricacion.nada_que_recoger") : _tr(ultima.Clave) + (ultima.PiezaId > 0 ? $" #{ultima.PiezaId}" : "") + (ultima.Entregas is null ? "" : "\n" + string.Join("\n", ultima.Entregas.Select(e => $"{_tr("objeto." + e.ObjetoId + ".nombre")} × {e.Cantidad}")));
    }
    private void ElegirOficio()
    {
        var anterior = Receta?.Id;
        var oficio = Oficio;
        _estado.Text = oficio is null ? _tr("fabricacion.sincronizando") : $"{_tr("fabricacion.nivel")}: {oficio.Nivel} · {_tr("fabricacion.maestria")}: {_tr(oficio.Maestria ? "fabricacion.si" : "fabricacion.no")}";
        // Learn is enabled only at level 0, take mastery only without mastery and abandon mastery
        // only with it.
        _aprender.Disabled = oficio is null || oficio.Nivel > 0; _tomarMaestria.Disabled = oficio is null || oficio.Maestria; _abandonarMaestria.Disabled = oficio is null || !oficio.Maestria;
        _aprender.Visible = oficio is null || oficio.Nivel == 0; _tomarMaestria.Visible = oficio is not null && oficio.Nivel > 0 && !oficio.Maestria;
        _costeCambio.Visible = _abandonarMaestria.Visible = oficio?.Maestria == true;
        // Recipes are sorted by required level, then by id with ordinal comparison, so the order
        // is stable across refreshes.
        _recetas = _conexion.Fabricacion?.Recetas.Where(r => r.ProfesionId == oficio?.Id).OrderBy(r => r.NivelRequerido).ThenBy(r => r.Id, StringComparer.Ordinal).ToArray() ?? Array.Empty<VistaRecetaFabricacion>();
        _receta.Clear();
        foreach (var receta in _recetas) _receta.AddItem($"{_tr(receta.NombreClave)} ({receta.NivelRequerido})");
        // Same fallback as for professions: the previous recipe if still listed, otherwise the
        // first.
        if (_recetas.Length > 0) _receta.Select(Math.Max(0, Array.FindIndex(_recetas, r => r.Id == anterior)));
        ElegirReceta();
    }
    private void ElegirReceta()
    {
        // Children are detached before QueueFree because freeing is deferred to frame end and the
        // container must be empty now.
        foreach (var hijo in _ranuras.GetChildren()) { _ranuras.RemoveChild(hijo); hijo.QueueFree(); }
        _eleccion.Clear();
        var receta = Receta;
        if (receta is not null)
        {
            foreach (var ranura in receta.Ranuras)
            {
                _ranuras.AddChild(new Label().ConTraduccion(control => control.Text = _tr(ranura.NombreClave)));
                var propias = new OptionButton { CustomMinimumSize = new Vector2(0, 44) };
                TextosLocalizados.AgregarOpcionTraducida(propias, () => _tr("fabricacion.elegir_material"));
                foreach (var alternativa in ranura.Alternativas) TextosLocalizados.AgregarOpcionTraducida(propias, () => _tr("objeto." + alternativa + ".nombre"));
                propias.ItemSelected += _ => Previsualizar();
                _ranuras.AddChild(propias);
                _eleccion[ranura.Id] = propias;
            }
            // Single-piece recipes force the quantity back to 1.
            _cantidad.Editable = receta.PorLotes; if (!receta.PorLotes) _cantidad.Value = 1;
            _fabricar.Text = _tr(receta.PorLotes ? "fabricacion.encolar" : "fabricacion.fabricar");
        }
        Previsualizar();
    }
    /// <summary>
    /// Only slots whose picker is past the placeholder are included, and Selected - 1 converts the
    /// item back to an Alternativas index; this relies on _eleccion holding a picker for every slot
    /// of the current Receta.
    /// </summary>
    private Dictionary<string, string> MaterialesElegidos()
        => Receta?.Ranuras.Where(r => _eleccion[r.Id].Selected > 0).ToDictionary(r => r.Id, r => r.Alternativas[_eleccion[r.Id].Selected - 1], StringComparer.Ordinal)
            ?? new Dictionary<string, string>();
    private void Previsualizar()
    {
        var receta = Receta; if (receta is null) { _fabricar.Disabled = true; _coste.Text = _vista.Text = ""; return; }
        var elegidos = MaterialesElegidos(); var unidades = receta.PorLotes ? (int)_cantidad.Value : 1;
        // Fixed ingredients scale with units, but slot materials count once at the slot quantity:
        // an ingredient of 2 at 3 units needs 6, while a slot of 1 stays at 1.
        var ingredientes = receta.Ingredientes.Select(i => (i.ObjetoId, i.Cantidad * unidades)).Concat(receta.Ranuras.Where(r => elegidos.ContainsKey(r.Id)).Select(r => (elegidos[r.Id], r.Cantidad)));
        // Grouping by object id merges a slot pick equal to a fixed ingredient, so 6 + 1 is shown
        // as 7.
        var coste = ingredientes.GroupBy(i => i.Item1).Select(g =>
        {
            var objeto = _tr("objeto." + g.Key + ".nombre");
            var necesario = g.Sum(i => i.Item2);
            // Availability sums VistaBolsa.Libres over every bag entry of that object.
            var disponible = _conexion.Bolsa.Where(l => l.ObjetoId == g.Key).Sum(l => VistaBolsa.Libres(l));
            return $"{objeto} × {necesario} " + string.Format(_tr("fabricacion.tienes"), disponible);
        });
        _coste.Text = _tr("fabricacion.materiales") + "\n" + string.Join("\n", coste);
        // Enabled only with a profession at the required level, mastery when required, and every
        // slot filled.
        _fabricar.Disabled = Oficio is null || Oficio.Nivel < receta.NivelRequerido || (receta.ExigeMaestria && !Oficio.Maestria ) || elegidos.Count != receta.Ranuras.Count;
        // Only the first failing condition is shown, with level 0 ("learn first") checked before a
        // level shortfall.
        var aviso = Oficio is null ? "" : Oficio.Nivel == 0 ? "\n" + _tr("fabricacion.requiere_aprender") : Oficio.Nivel < receta.NivelRequerido ? "\n" + string.Format(_tr("fabricacion.requiere_nivel"), receta.NivelRequerido) : ((receta.ExigeMaestria && !Oficio.Maestria) ? "\n" + _tr("fabricacion.error.exigemaestria") : "");
        // Batch totals multiply per unit: 30 s per unit at 4 units shows 120 s.
        if (receta.PorLotes) _vista.Text = $"{_tr("fabricacion.duracion")}: {receta.SegundosPorUnidad * unidades}s · {_tr("fabricacion.produce")}: {receta.Cantidad * unidades}" + aviso;
        else
        {
            // Previsualización con la misma fórmula que aplican las reglas.
            var materiales = _conexion.Fabricacion!.Materiales.ToDictionary(m => m.ObjetoId);
            // Only filled slots contribute their material stats to the base values.
            var vista = ReglasFabricacion.Calcular(receta.Base, receta.Ranuras.Where(r => elegidos.ContainsKey(r.Id)).Select(r => materiales[elegidos[r.Id]]));
            _vista.Text = $"{_tr("fabricacion.prevision")}: {_tr("panel_estado.dano")} {vista.Dano} · {_tr("panel_estado.armadura")} {vista.Armadura} · {_tr("panel_estado.vida")} {vista.Vida} · {_tr("panel_estado.recurso_equipo")} {vista.Recurso}" + aviso;
        }
    }
    private void Fabricar()
    {
        // The button is disabled at once so repeated presses send nothing until a refresh
        // recomputes its state.
        var receta = Receta; if (receta is null || _fabricar.Disabled) return; _fabricar.Disabled = true;
        // Batch recipes send Lote with the spin box quantity; others send Pieza with one unit.
        _conexion.EjecutarFabricacion(new PeticionFabricacion(receta.PorLotes ? OperacionFabricacion.Lote : OperacionFabricacion.Pieza, receta.Id, receta.PorLotes ? (int)_cantidad.Value : 1, MaterialesElegidos()));
    }
    /// <summary>
    /// Frame style: themed background, 2 px silver border, rounded corners and inner margins.
    /// </summary>
    private static StyleBoxFlat EstiloPanel() => new()
    {
        BgColor = TemaCristal.Fondo,
        BorderColor = TemaCristal.Plata,
        BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
        CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
        ContentMarginLeft = 14, ContentMarginTop = 10, ContentMarginRight = 14, ContentMarginBottom = 10,
    };
}
