/*
 * A Godot control that shows the player's combat tactics (stance, movement mode and safe mode) and
 * sends each change through the server connection. Configurar must be called first. It stores the
 * connection and translator, then builds either a strip of six icon buttons (non-touch) or a form
 * with two dropdowns and a checkbox (touch), positions it, and subscribes to TacticaCambio. Each
 * user change copies the connection's TacticaFormulario with one field replaced and sends it.
 * Sincronizar then rewrites every widget from that state while _sincronizando mutes the handlers.
 * On touch, visibility comes from a user toggle and from whether the bag or another panel is open.
 */
using System;
using Godot;
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Combate;

namespace MelviVia.Cliente.Interfaz;

public partial class PanelTacticas : Control
{
    private ConexionServidor _conexion = null!;
    private Func<string, string> _tr = null!;
    internal OptionButton _postura = null!;
    internal OptionButton _movimiento = null!;
    internal CheckBox _seguro = null!;
    /// <summary>
    /// True only while Sincronizar writes widget state, so any handler fired by those writes
    /// returns early instead of sending the configuration back to the server.
    /// </summary>
    private bool _sincronizando;
    internal Control _panel = null!;
    internal BotonTacticaHud[] _iconos = [];
    /// <summary>
    /// _pedidosTactil is the player's own show/hide request on touch; the other two flags report
    /// what else is open. All of them matter only when _tactil is set.
    /// </summary>
    private bool _tactil, _pedidosTactil, _bolsaAbierta, _hayPanelAbierto;

    /// <summary>
    /// In strip mode both dropdowns stay null, so the null-conditional calls make this false rather
    /// than throwing.
    /// </summary>
    public bool DesplegableAbierto => _postura?.GetPopup().Visible == true ||
        _movimiento?.GetPopup().Visible == true;

    /// <summary>
    /// Takes a point in global coordinates and is false whenever the panel is hidden or not yet
    /// built.
    /// </summary>
    public bool RecibePuntero(Vector2 punto) => _panel is not null &&
        _panel.IsVisibleInTree() && _panel.GetGlobalRect().HasPoint(punto);

    public void AlternarTactil()
    {
        // In strip mode the call does nothing, so the strip is never toggled this way.
        if (_tactil)
        {
            _pedidosTactil = !_pedidosTactil;
            AplicarVisibilidadTactil();
        }
    }

    public void EstablecerTapado(bool bolsaAbierta, bool hayPanelAbierto)
    {
        _bolsaAbierta = bolsaAbierta;
        _hayPanelAbierto = hayPanelAbierto;
        AplicarVisibilidadTactil();
    }

    private void AplicarVisibilidadTactil()
    {
        if (!_tactil || _panel is null)
        {
            return;
        }
        // Takes the panel's current visibility and leaves before hiding popups when nothing would
        // change.
        var visible = DisposicionTactil.MostrarTacticas(_pedidosTactil, _bolsaAbierta, _hayPanelAbierto);
        if (_panel.Visible == visible)
        {
            return;
        }
        // Closes any open dropdown list first, so it is not left floating on screen after its
        // panel disappears.
        if (!visible)
        {
            _postura.GetPopup().Hide();
            _movimiento.GetPopup().Hide();
        }
        _panel.Visible = visible;
    }

    private void BotonCerrarPulsado()
    {
        _pedidosTactil = false;
        AplicarVisibilidadTactil();
    }

    public void Configurar(ConexionServidor conexion, Func<string, string> traducir, bool tactil)
    {
        _conexion = conexion;
        _tr = traducir;
        _tactil = tactil;
        // The full-rect root lets clicks pass through, so only the inner panel catches input. It
        // gives AjustarPosicion a Size equal to the parent's area.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Construir(tactil);
        Resized += AjustarPosicion;
        AjustarPosicion();
        // Paired with the unsubscribe in _ExitTree. The first Sincronizar fills the widgets before
        // any server event arrives.
        _conexion.TacticaCambio += Sincronizar;
        Sincronizar();
    }

    public override void _ExitTree()
    {
        // Guards the case where the node leaves the tree without Configurar ever having run.
        if (_conexion is not null)
        {
            _conexion.TacticaCambio -= Sincronizar;
        }
    }

    private void Construir(bool tactil)
    {
        if (!tactil)
        {
            ConstruirFranja();
            return;
        }
        ConstruirFormularios(tactil);
    }

    private void ConstruirFranja()
    {
        var panel = new Panel { MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", EstiloPanel());
        _panel = panel;
        AddChild(panel);
        // One slot per IconoTactica value. Casting the index assumes the enum runs 0 to 5, and
        // slot 5 falls to the default arms, which mean safe mode.
        _iconos = new BotonTacticaHud[6];
        for (var indice = 0; indice < _iconos.Length; indice++)
        {
            var icono = (IconoTactica)indice;
            var boton = new BotonTacticaHud
            {
                Icono = icono,
                Flat = true,
                FocusMode = FocusModeEnum.None
            }.ConTraduccion(control =>
                control.TooltipText = _tr(ClaveDe(icono)));
            _iconos[indice] = boton;
            // icono is declared inside the loop, so each lambda captures its own value rather than
            // the last one.
            boton.Pressed += () => Elegir(icono);
            panel.AddChild(boton);
        }
    }

    private static string ClaveDe(IconoTactica icono) => icono switch
    {
        IconoTactica.Equilibrada => "tactica.postura.equilibrada",
        IconoTactica.Ofensiva => "tactica.postura.ofensiva",
        IconoTactica.Defensiva => "tactica.postura.defensiva",
        IconoTactica.MantenerPosicion => "tactica.movimiento.mantener",
        IconoTactica.Perseguir => "tactica.movimiento.perseguir",
        _ => "tactica.modo_seguro"
    };

    private void Elegir(IconoTactica icono)
    {
        if (_sincronizando)
        {
            return;
        }
        var configuracion = _conexion.TacticaFormulario;
        // Stance and movement icons set a fixed value, while the safe-mode icon flips the current
        // flag. For example, ModoSeguro false sends true.
        _conexion.ConfigurarTactica(icono switch
        {
            IconoTactica.Equilibrada => configuracion with { Postura = PosturaCombate.Equilibrada },
            IconoTactica.Ofensiva => configuracion with { Postura = PosturaCombate.Ofensiva },
            IconoTactica.Defensiva => configuracion with { Postura = PosturaCombate.Defensiva },
            IconoTactica.MantenerPosicion => configuracion with { Movimiento = ModoMovimientoCombate.MantenerPosicion },
            IconoTactica.Perseguir => configuracion with { Movimiento = ModoMovimientoCombate.Perseguir },
            _ => configuracion with { ModoSeguro = !configuracion.ModoSeguro }
        });
        // Refreshes the highlights at once from TacticaFormulario instead of waiting for
        // TacticaCambio.
        Sincronizar();
    }

    private void ConstruirFormularios(bool tactil)
    {
        // Both anchors sit on the right edge, so negative offsets measure from it. On touch that
        // gives 318 px wide (-330 to -12), though AjustarPosicion later replaces the horizontal
        // offsets.
        var panel = new PanelContainer
        {
            Visible = !tactil,
            MouseFilter = MouseFilterEnum.Stop,
            AnchorLeft = 1,
            AnchorRight = 1,
            OffsetLeft = tactil ? -330 : -286,
            OffsetRight = -12,
            OffsetTop = tactil ? MandoTactil.InicioFormularios : 12,
            OffsetBottom = tactil ? 348 : 250
        };
        panel.AddThemeStyleboxOverride("panel", EstiloPanel());
        _panel = panel;
        AddChild(panel);
        var contenido = new VBoxContainer();
        contenido.AddThemeConstantOverride("separation", tactil ? 3 : 5);
        panel.AddChild(contenido);
        contenido.AddChild(Etiqueta("tactica.titulo", true));
        if (tactil)
        {
            var cabecera = new Control { MouseFilter = MouseFilterEnum.Ignore };
            var cerrar = new Button { Text = "✕", FocusMode = FocusModeEnum.None };
            cerrar.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
            cerrar.OffsetLeft = -48;
            cerrar.OffsetRight = 0;
            cerrar.OffsetTop = 0;
            cerrar.OffsetBottom = 48;
            cerrar.Pressed += BotonCerrarPulsado;
            cabecera.AddChild(cerrar);
            // The header goes into the PanelContainer rather than the VBox, so it overlaps the
            // content and its 48×48 close button stays in the top-right corner.
            panel.AddChild(cabecera);
        }
        contenido.AddChild(Etiqueta("tactica.postura"));
        _postura = new OptionButton
        {
            CustomMinimumSize = new Vector2(0, tactil ? 52 : 40)
        };
        _postura.AgregarOpcionTraducida(() => _tr("tactica.postura.equilibrada"));
        _postura.AgregarOpcionTraducida(() => _tr("tactica.postura.ofensiva"));
        _postura.AgregarOpcionTraducida(() => _tr("tactica.postura.defensiva"));
        _postura.ItemSelected += indice =>
        {
            if (_sincronizando)
            {
                return;
            }
            // The item index is cast straight to the enum, so the option order above must match
            // PosturaCombate's values. Sincronizar relies on the same mapping in reverse.
            _conexion.ConfigurarTactica(_conexion.TacticaFormulario with
            {
                Postura = (PosturaCombate)(byte)indice
            });
            Sincronizar();
        };
        contenido.AddChild(_postura);
        contenido.AddChild(Etiqueta("tactica.movimiento"));
        _movimiento = new OptionButton
        {
            CustomMinimumSize = new Vector2(0, tactil ? 52 : 40)
        };
        _movimiento.AgregarOpcionTraducida(() => _tr("tactica.movimiento.mantener"));
        _movimiento.AgregarOpcionTraducida(() => _tr("tactica.movimiento.perseguir"));
        _movimiento.ItemSelected += indice =>
        {
            if (_sincronizando)
            {
                return;
            }
            // The same rule holds here: option 0 must be MantenerPosicion and option 1 Perseguir.
            _conexion.ConfigurarTactica(_conexion.TacticaFormulario with
            {
                Movimiento = (ModoMovimientoCombate)(byte)indice
            });
            Sincronizar();
        };
        contenido.AddChild(_movimiento);
        _seguro = new CheckBox
        {
            CustomMinimumSize = new Vector2(0, tactil ? 52 : 40),
        }.ConTraduccion(control =>
            control.Text = _tr("tactica.modo_seguro"));
        _seguro.Toggled += activo =>
        {
            if (_sincronizando)
            {
                return;
            }
            _conexion.ConfigurarTactica(_conexion.TacticaFormulario with
            {
                ModoSeguro = activo
            });
            Sincronizar();
        };
        contenido.AddChild(_seguro);
    }

    private void AjustarPosicion()
    {
        if (_panel is null || Size.X <= 0 || Size.Y <= 0)
        {
            return;
        }
        if (!_tactil)
        {
            AjustarFranja();
            return;
        }
        // Aligns the panel's right edge with the central zone's right edge, capped at 318 px wide
        // and at least 12 px from the left. Example: on a screen 1000 wide, a zone ending at 900
        // with a width of 500 gives ancho 318. OffsetLeft becomes max(12, 582) - 1000 = -418, and
        // OffsetRight becomes -100.
        var zona = MandoTactil.ZonaCentralPredeterminada(Size);
        var derecha = zona.End.X;
        var ancho = Mathf.Min(318f, zona.Size.X);
        _panel.OffsetLeft = Mathf.Max(12, derecha - ancho) - Size.X;
        _panel.OffsetRight = _panel.OffsetLeft + ancho;
    }

    private void AjustarFranja()
    {
        // The strip's frame and slots come from the shared layout measured with the initial bag
        // rows. Slot positions are made relative to the frame because the icons are its children.
        var tacticas = DisposicionMaqueta.Medir(Size, DisposicionMaqueta.FilasMochilaIniciales, null).Tacticas;
        _panel.Position = tacticas.Marco.Position;
        _panel.Size = tacticas.Marco.Size;
        // The loop is bounded by both counts, so a layout with fewer slots leaves the extra icons
        // where they were.
        for (var indice = 0; indice < _iconos.Length && indice < tacticas.Ranuras.Count; indice++)
        {
            _iconos[indice].Position = tacticas.Ranuras[indice].Position - tacticas.Marco.Position;
            _iconos[indice].Size = tacticas.Ranuras[indice].Size;
        }
    }

    private Label Etiqueta(string clave, bool titulo = false) => new Label
    {
        HorizontalAlignment = titulo ? HorizontalAlignment.Center : HorizontalAlignment.Left
    }.ConTraduccion(control => control.Text = _tr(clave));

    private void Sincronizar()
    {
        _sincronizando = true;
        var configuracion = _conexion.TacticaFormulario;
        if (_postura is not null)
        {
            // The enum's byte value is used as the option index, the inverse of the cast in the
            // ItemSelected handlers.
            _postura.Selected = (byte)configuracion.Postura;
        }
        if (_movimiento is not null)
        {
            _movimiento.Selected = (byte)configuracion.Movimiento;
        }
        if (_seguro is not null)
        {
            _seguro.ButtonPressed = configuracion.ModoSeguro;
        }
        // In touch mode _iconos is empty and this loop does nothing. In strip mode the dropdown
        // and checkbox branches above are skipped.
        foreach (var boton in _iconos)
        {
            boton.Activo = boton.Icono switch
            {
                IconoTactica.Equilibrada => configuracion.Postura == PosturaCombate.Equilibrada,
                IconoTactica.Ofensiva => configuracion.Postura == PosturaCombate.Ofensiva,
                IconoTactica.Defensiva => configuracion.Postura == PosturaCombate.Defensiva,
                IconoTactica.MantenerPosicion => configuracion.Movimiento == ModoMovimientoCombate.MantenerPosicion,
                IconoTactica.Perseguir => configuracion.Movimiento == ModoMovimientoCombate.Perseguir,
                _ => configuracion.ModoSeguro
            };
            // Activo is custom button state, so a redraw is queued to show the new highlight.
            boton.QueueRedraw();
        }
        _sincronizando = false;
    }

    /// <summary>
    /// Returns a new style box on each call, so the strip and the form never share one instance.
    /// </summary>
    private static StyleBoxFlat EstiloPanel() => new()
    {
        BgColor = new Color(0.025f, 0.055f, 0.075f, 0.94f),
        BorderColor = new Color(0.18f, 0.72f, 0.76f, 0.8f),
        BorderWidthLeft = 1,
        BorderWidthTop = 1,
        BorderWidthRight = 1,
        BorderWidthBottom = 1,
        CornerRadiusTopLeft = 6,
        CornerRadiusTopRight = 6,
        CornerRadiusBottomLeft = 6,
        CornerRadiusBottomRight = 6,
        ContentMarginLeft = 10,
        ContentMarginRight = 10,
        ContentMarginTop = 8,
        ContentMarginBottom = 8
    };
}
