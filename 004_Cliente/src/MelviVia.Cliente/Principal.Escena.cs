using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;

namespace MelviVia.Cliente;

public partial class Principal
{
    /// <summary>Devuelve la escena a su estado inicial: oculta el mundo, vacía las cachés y muestra la entrada otra vez.</summary>
    internal void DesactivarMundo()
    {
        // Before the interface is built the surfaces are still null, so setting their visibility
        // would throw; with nothing built there is nothing to hide.
        if (!_superficiesConstruidas)
        {
            return;
        }
        _mapaDeComposicion = null;
        _minimapaFotograma = default;
        _cacheFotograma.Invalidar();
        _vistaTiles.Invalidar();
        OlvidarTiles();
        _superficieFondo.Visible = false;
        _superficieMundo.Visible = false;
        _superficieEfectos.Visible = false;
        _superficieHud.Visible = false;
        if (_tactil != null)
        {
            _tactil.Visible = false;
        }
        if (_flujoEntrada != null)
        {
            _flujoEntrada.Visible = true;
        }
    }

    /// <summary>Deja la escena de juego a la vista: recupera las cuatro superficies y manda un redibujo.</summary>
    internal void ActivarMundo()
    {
        // Las teclas que seguían pulsadas al volver de la entrada se sueltan aquí: si no,
        // quedarían colgadas y el personaje seguiría andando hasta soltarlas físicamente.
        CancelarEntradaCliente();
        _superficieFondo.Visible = true;
        _superficieMundo.Visible = true;
        _superficieEfectos.Visible = true;
        _superficieHud.Visible = true;
        if (_tactil != null)
        {
            _tactil.Visible = true;
        }
        if (_flujoEntrada != null)
        {
            _flujoEntrada.Visible = false;
        }
        Redibujar();
    }

    /// <summary>Coloca el bloque de la pista del combate justo debajo de la ficha de la criatura atacada;
    /// sin objetivo vuelve arriba.</summary>
    private void ColocarPista()
    {
        if (_panelPista == null || EsTactil || !HudDeMaqueta)
        {
            return;
        }
        // Solo vale cuando la escena ya se ha maquetado: sin contenedor ni superficie del mundo
        // no hay caja contra la que medir.
        if (_contenedorMundo == null && _superficieMundo == null)
        {
            return;
        }
        // With a target, the panel sits 10 px below the target card; a card ending at Y=120 puts
        // it at 130. With no target it goes back to 0.
        _panelPista.BajarHasta(_conexion?.ObjetivoId.HasValue == true
            ? HudMaqueta.CajaFichaObjetivo(DisposicionMarea()).End.Y + 10f
            : 0f);
    }

    /// <summary>Sitúa el diálogo de interacciones entre la tira de estado y la hotbar, a la derecha del
    /// riel izquierdo. El punto lo decide la maqueta (`HudMaqueta`).</summary>
    private void ColocarDialogoInteracciones()
    {
        if (_panelInteracciones == null || EsTactil || !HudDeMaqueta)
        {
            return;
        }
        // Solo vale con la escena maquetada: ver `ColocarPista` arriba.
        if (_contenedorMundo == null && _superficieMundo == null)
        {
            return;
        }
        DisposicionMaqueta maqueta = DisposicionMarea();
        // The dialog starts 14 px right of the left rail and is 14 px clear of the status strip
        // and the hotbar. With the strip ending at 100 and the hotbar at 600, it spans 114..586, a
        // height of 472 at a fixed width of 372.
        float x = maqueta.RielIzquierdo.End.X + 14f;
        float arriba = maqueta.Estado.End.Y + 14f;
        float abajo = maqueta.Hotbar.Position.Y - 14f;
        _panelInteracciones.ColocarDialogo(new Rect2(x, arriba, 372f, abajo - arriba));
    }

    /// <summary>Ancho que ocupa el riel izquierdo de la maqueta; en táctil no hay riel.</summary>
    private float MargenIzq => EsTactil ? 0f : Activa().RielIzquierdo.End.X;

    /// <summary>Rectángulo del minimapa táctil, medido para no tapar los controles visibles del mando
    /// ni las etiquetas de estado.</summary>
    internal Rect2 RectMinimapaTactil()
    {
        // Any of these conditions means no touch minimap, and the result is a zero-sized rect.
        if (!EsTactil || !_navegacionMinimapa.Visible || _minimapaFotograma.Textura == null || EstadoDelFotograma() == null || _conexion.BolsaAbierta || _panelesHud.HayPanelAbierto)
        {
            return default;
        }
        // Only visible children of the touch controller count as obstacles. With no controller the
        // list is empty.
        Rect2[] obstaculos = _tactil?.GetChildren(false).OfType<Control>().Where(c => c.Visible).Select(c => c.GetRect()).ToArray() ?? Array.Empty<Rect2>();
        IEnumerable<Rect2> barras = new[] { _estado, _barras }.Where(c => c != null && c.Visible).Select(c => c.GetRect());
        return MinimapaTactilHud.Medir(RectLienzo.Size, obstaculos.Concat(barras).ToArray());
    }

    /// <summary>Arma la barra de EXP del nivel actual.
    /// En el 200 no hay barra que llenar: manda el rótulo (`nivel_maximo`) en vez de 0/0.</summary>
    private BarraHud BarraExperiencia()
    {
        // A level from the connection outside 1..NivelMaximo is clamped first, so the max-level
        // check and the lookup below only ever see a valid level.
        int nivel = Math.Clamp(_conexion.Nivel, 1, ReglasProgreso.NivelMaximo);
        if (nivel >= ReglasProgreso.NivelMaximo)
        {
            return new BarraHud(1f, Tr("panel_estado.nivel_maximo"));
        }
        // Negative experience is treated as 0.
        BarraPanelEstado barra = ModeloPanelEstado.ExperienciaEnNivel(Math.Max(0L, _conexion.Experiencia), nivel);
        return new BarraHud(barra.Fraccion, $"{barra.Actual}/{barra.Maximo}");
    }

    /// <summary>Reúne el estado de la red y de la interfaz en la foto que dibuja el HUD.</summary>
    internal EstadoHud FotoDelHud(ulong ahoraMs)
    {
        (string Mensaje, SeveridadAviso Severidad)? aviso = _conexion.AvisoEnBanda(ahoraMs);
        // Empty equipment slots are left out of the dictionary, not stored as Nada.
        Dictionary<RanuraEquipo, CasillaHud> equipado = new();
        foreach ((RanuraEquipo ranura, PiezaEquipada? valor) in _conexion.Equipado)
        {
            if (valor != null)
            {
                equipado[ranura] = new CasillaHud(valor.ObjetoId, valor.PiezaId, 1);
            }
        }
        // `CasillasMochila` decide qué hueco lleva cada línea respetando el tamaño de cada objeto.
        List<CasillaHud> inventario = new(ReglasMochila.CapacidadMaxima);
        IReadOnlyList<ElementoContenedor> mochila = CasillasMochila.EnOrden(ElementosRaiz());
        // Sin mochila se usa la bolsa plana, sin las monedas, que tienen su propia ficha.
        IReadOnlyList<LineaInventario> lineasBolsa = mochila.Count == 0
            ? CasillasMochila.SinMoneda(_conexion.Bolsa)
            : Array.Empty<LineaInventario>();
        // Always exactly CapacidadMaxima entries, with empty slots as Nada, so index i in the list
        // is slot i on screen.
        for (int i = 0; i < ReglasMochila.CapacidadMaxima; i++)
        {
            // A backpack slot wins. The bag fallback only applies when the backpack is empty,
            // because otherwise lineasBolsa has no lines.
            LineaInventario? linea = CasillasMochila.En(mochila, i)?.Linea;
            if (linea == null && i < lineasBolsa.Count)
            {
                linea = lineasBolsa[i];
            }
            if (linea == null)
            {
                inventario.Add(CasillaHud.Nada);
                continue;
            }
            // La pieza agarrada se dibuja en el cursor y solo cuando hay arrastre de verdad:
            // si el clic no se ha movido, la casilla de origen sigue ahí.
            inventario.Add(_arrastre.EsArrastreDeVerdad && ReferenceEquals(_arrastre.Agarrado, linea)
                ? CasillaHud.Nada
                : new CasillaHud(linea.ObjetoId, linea.PiezaId, linea.Cantidad));
        }
        List<CasillaHud> habilidades = new(12);
        List<EstadoRecargaHotbar> recargas = new(12);
        // The hotbar is fixed at 12 slots. Skills beyond the twelfth are not shown, and missing
        // ones become Nada. Cooldowns are queried for all 12 indices either way.
        for (int i = 0; i < 12; i++)
        {
            habilidades.Add(i < _conexion.Habilidades.Count ? new CasillaHud($"habilidad_{_conexion.Habilidades[i]}", 0, 1) : CasillaHud.Nada);
            recargas.Add(_conexion.RecargaHabilidadEn(i, ahoraMs));
        }
        ImageTexture? fotograma = _minimapaFotograma.Textura;
        Vector2 posicionFotograma = _minimapaFotograma.Posicion;
        EncuadreMinimapaHud encuadre = _minimapaFotograma.Textura == null
            ? EncuadreMinimapaHud.Vacio
            : new EncuadreMinimapaHud(
                new Vector2I(_minimapaFotograma.Ancho, _minimapaFotograma.Alto),
                posicionFotograma,
                _navegacionMinimapa.Centro,
                _navegacionMinimapa.Zoom,
                _navegacionMinimapa.Visible,
                _cacheMinimapa.Generacion);

        // Sin fotograma los botones del minimapa y el del mapa arrancan deshabilitados;
        // con él, el zoom se apaga en cada extremo.
        HashSet<TipoAccionHud> deshabilitadas = new();
        if (_minimapaFotograma.Textura == null)
        {
            deshabilitadas.Add(TipoAccionHud.MinimapaAlternar);
            deshabilitadas.Add(TipoAccionHud.MinimapaCentrar);
            deshabilitadas.Add(TipoAccionHud.MinimapaAcercar);
            deshabilitadas.Add(TipoAccionHud.MinimapaAlejar);
            deshabilitadas.Add(TipoAccionHud.Mapa);
        }
        else
        {
            // Zoom is a float, so the limits are compared approximately; an exact == could miss
            // the limit and leave the button enabled.
            if (Mathf.IsEqualApprox(_navegacionMinimapa.Zoom, NavegacionMinimapaHud.ZoomMinimo))
            {
                deshabilitadas.Add(TipoAccionHud.MinimapaAlejar);
            }
            if (Mathf.IsEqualApprox(_navegacionMinimapa.Zoom, NavegacionMinimapaHud.ZoomMaximo))
            {
                deshabilitadas.Add(TipoAccionHud.MinimapaAcercar);
            }
        }

        // La auditoría de la hotbar fija a mano hover, pulsada, usada, una deshabilitada y cuatro
        // recargas para ver todos los estados del HUD sin combate.
        IReadOnlySet<int> deshabilitadasHotbar = new HashSet<int>();
        int hoverHotbar = _hotbarHover;
        int pulsadaHotbar = _hotbarPulsada;
        int usadaHotbar = _conexion.HabilidadUsadaReciente(ahoraMs);
        // The fixture overrides hover, pressed, used, disabled and the first four cooldowns.
        // Everything else still comes from the connection.
        if (_solicitudFixture.AuditoriaEstadosHotbar)
        {
            hoverHotbar = 1;
            pulsadaHotbar = 2;
            usadaHotbar = 0;
            deshabilitadasHotbar = new HashSet<int> { 3 };
            recargas[0] = new EstadoRecargaHotbar(6_000, 6_000);
            recargas[1] = new EstadoRecargaHotbar(9_000, 4_500);
            recargas[2] = new EstadoRecargaHotbar(15_000, 1_000);
            recargas[3] = new EstadoRecargaHotbar(12_000, 8_000);
        }

        TooltipHabilidadHud? tooltipHabilidad = null;
        DetalleHabilidadProtocolo? ficha = _conexion.DetalleHabilidadEn(hoverHotbar);
        if (ficha != null)
        {
            List<string> lineas = new()
            {
                string.Format(Tr("habilidad.tooltip.coste"), ficha.Coste),
                string.Format(Tr("habilidad.tooltip.recarga"), (ficha.RecargaMs + 999) / 1000),
            };
            if (ficha.Alcance > 0)
            {
                // Range is hidden only for a skill with no target whose radius is above zero and
                // equal to its range; the radius line below already shows that number.
                if (ficha.NecesitaObjetivo || ficha.Radio == 0 || ficha.Alcance != ficha.Radio)
                {
                    lineas.Add(string.Format(Tr("habilidad.tooltip.alcance"), ficha.Alcance));
                }
            }
            if (ficha.Radio > 0)
            {
                lineas.Add(string.Format(Tr("habilidad.tooltip.radio"), ficha.Radio));
            }
            if (ficha.Alcance == 0 && ficha.Radio == 0)
            {
                lineas.Add(Tr("habilidad.tooltip.personal"));
            }
            tooltipHabilidad = new TooltipHabilidadHud(Tr(ficha.NombreClave), Tr(ficha.DescripcionClave), string.Join(" · ", lineas));
        }
        TooltipObjetoHud? tooltipObjeto = null;
        // An item tooltip appears only with the backpack open, nothing held and the interaction
        // menu closed. A missing panel counts as closed.
        if (_mochilaAbierta && !_arrastre.HayAlgo && _panelInteracciones?.MenuVisible != true)
        {
            ElementoContenedor? hover = CasillasMochila.En(mochila, _mochilaHover);
            if (hover != null)
            {
                tooltipObjeto = new TooltipObjetoHud(Tr($"objeto.{hover.Linea.ObjetoId}.nombre"), ResumenObjeto(hover.Linea));
            }
        }
        // Con un anuncio a la vista, el aviso informativo se calla para no pisarlo.
        (AnuncioCentral Anuncio, float ProgresoCierre)? anuncio = _anuncios.Vigente(ahoraMs);
        // Only informational notices are muted; warnings and errors still show under an
        // announcement.
        if (anuncio != null && aviso?.Severidad == SeveridadAviso.Informacion)
        {
            aviso = null;
        }

        return new EstadoHud
        {
            Vida = BarraHud.De(_conexion.Vida, _conexion.VidaMaxima),
            Vigor = BarraHud.De(_conexion.Vigor, _conexion.VigorMaximo),
            Experiencia = BarraExperiencia(),
            Nivel = _conexion.Nivel,
            Orientacion = EstadoDelFotograma()?.Propio?.Orientacion ?? Direccion.Norte,
            EnCombate = _conexion.EnCombate,
            BolsaAbierta = _conexion.BolsaAbierta,
            MochilaAbierta = _mochilaAbierta,
            GrupoAbierta = _conexion.GrupoAbierto,
            PrivacidadAbierta = _privacidadAbierta,
            TituloContenedor = Tr("contenedor.raiz"),
            TituloMinimapa = Tr("hud.titulo.minimapa"),
            TituloEquipo = Tr("hud.titulo.equipo"),
            TituloMochila = string.Format(
                CultureInfo.CurrentCulture,
                Tr("hud.formato.mochila"),
                Tr("hud.titulo.mochila"),
                mochila.Count,
                CasillasAbiertasMochila),
            CasillasAbiertas = CasillasAbiertasMochila,
            Monedas = Monedero.Saldo(_conexion.Bolsa),
            LetraOeste = Tr("hud.brujula.oeste"),
            Equipado = equipado,
            Inventario = inventario,
            Hotbar = habilidades,
            HotbarHover = hoverHotbar,
            HotbarPulsada = pulsadaHotbar,
            HotbarSeleccionada = usadaHotbar,
            Deshabilitadas = deshabilitadas,
            RecargasHotbar = recargas,
            TextoHabilidadUsada = _conexion.TextoHabilidadUsada,
            Minimapa = fotograma,
            EncuadreMinimapa = encuadre,
            ObjetivosMinimapa = ObjetivosEnMinimapa(),
            CaminoMinimapa = _minimapaFotograma.Camino ?? Array.Empty<Vector2>(),
            AvisoAccion = aviso?.Mensaje ?? "",
            SeveridadAvisoAccion = aviso?.Severidad ?? SeveridadAviso.Informacion,
            TooltipHabilidad = tooltipHabilidad,
            MochilaHover = _mochilaHover,
            TooltipObjeto = tooltipObjeto,
            HotbarDeshabilitadas = deshabilitadasHotbar,
            EquipoRecogido = EquipoRecogido,
            FichaObjetivo = FichaDelObjetivo(),
            Anuncio = anuncio,
            BarraHover = _barraHover,
            FichaVigor = Tr("hud.ficha.vigor"),
        };
    }

    /// <summary>Aplica la acción de una zona del marco del HUD.</summary>
    private void Aplicar(AccionHud accion)
    {
        switch (accion.Tipo)
        {
            case TipoAccionHud.AbrirEstado:
                _panelesHud.Alternar(TipoPanelHud.Estado);
                break;
            case TipoAccionHud.AlternarBolsa:
                _conexion.BolsaAbierta = !_conexion.BolsaAbierta;
                // Inventory and container 0 are requested only when opening, not when closing.
                if (_conexion.BolsaAbierta)
                {
                    _conexion.PedirInventario();
                    _conexion.PedirContenedor(0);
                }
                break;
            case TipoAccionHud.AlternarMochila:
                _mochilaAbierta = !_mochilaAbierta;
                // Any backpack toggle ends a move or resize in progress, so a drag cannot outlive
                // the panel.
                _moviendoMochila = false;
                _redimensionandoMochila = false;
                if (!_mochilaAbierta)
                {
                    // Closing drops the grid and slot zones so clicks do not land on slots that
                    // are no longer drawn.
                    _zonasRejilla.Clear();
                    _zonasCasillasMochila.Clear();
                }
                if (_mochilaAbierta)
                {
                    _conexion.PedirInventario();
                    _conexion.PedirContenedor(0);
                }
                // The open or closed state is saved on every toggle.
                GuardarPreferenciasHud();
                break;
            case TipoAccionHud.AbrirBolsaGrande:
                _panelesHud.Alternar(TipoPanelHud.Contenedor);
                break;
            case TipoAccionHud.AlternarGrupo:
                _conexion.GrupoAbierto = !_conexion.GrupoAbierto;
                break;
            case TipoAccionHud.AlternarPrivacidad:
                _privacidadAbierta = !_privacidadAbierta;
                break;
            case TipoAccionHud.AlternarAjustes:
                _panelesHud.Alternar(TipoPanelHud.Ajustes);
                break;
            case TipoAccionHud.Escudo:
                _panelesHud.Alternar(TipoPanelHud.Gremio);
                break;
            case TipoAccionHud.Combate:
                _panelesHud.Alternar(TipoPanelHud.Mercado);
                break;
            case TipoAccionHud.AbrirAmigos:
                _panelesHud.Alternar(TipoPanelHud.Amigos);
                break;
            case TipoAccionHud.AbrirMenu:
                if (_menuJuego.Visible)
                {
                    _menuJuego.Cerrar();
                }
                else
                {
                    _menuJuego.Abrir();
                }
                break;
            case TipoAccionHud.AbrirVivienda:
                _panelesHud.Alternar(TipoPanelHud.Vivienda);
                break;
            case TipoAccionHud.MinimapaAcercar:
            case TipoAccionHud.MinimapaAlejar:
            case TipoAccionHud.MinimapaCentrar:
            case TipoAccionHud.MinimapaAlternar:
                _navegacionMinimapa.Aplicar(accion.Tipo, PosicionMinimapa());
                break;
            case TipoAccionHud.Mapa:
                AbrirDiario(PanelDiario.PestanaMapa);
                break;
            case TipoAccionHud.UsarHotbar:
                // Un hueco sin habilidad no hace nada.
                if (accion.Indice >= 0 && accion.Indice < _conexion.Habilidades.Count)
                {
                    _conexion.UsarHabilidad(accion.Indice);
                }
                break;
            case TipoAccionHud.UsarInventario:
                // Usar una casilla del inventario abre la bolsa y pide el inventario.
                _conexion.BolsaAbierta = true;
                _conexion.PedirInventario();
                break;
        }
    }

    /// <summary>Dibuja el marco del HUD y registra sus zonas de clic: en táctil solo el minimapa;
    /// si no, la maqueta o el HUD de escritorio.</summary>
    private void DibujarMarco(ulong ahoraMs)
    {
        // In touch mode only the minimap is drawn, and no frame, grid or hotbar zones are
        // registered here.
        if (EsTactil)
        {
            MinimapaTactilHud.Dibujar(_lienzo, RectMinimapaTactil(), FotoDelHud(ahoraMs));
            return;
        }

        // The grid and backpack slot zones are rebuilt from this frame's draw result, so the
        // previous frame's are cleared first.
        _zonasRejilla.Clear();
        _zonasCasillasMochila.Clear();
        if (HudDeMaqueta)
        {
            // Las zonas del marco se llenan al dibujar.
            EstadoHud estado = FotoDelHud(ahoraMs);
            DisposicionMaqueta maqueta = DisposicionMarea();
            _zonasHotbar.Clear();
            // Hotbar zones come from the layout slots. On the desktop path they stay empty.
            _zonasHotbar.AddRange(maqueta.RanurasHotbar);
            foreach (AccionHud accion in HudMaqueta.Dibujar(_lienzo, maqueta, estado))
            {
                if (accion.Tipo == TipoAccionHud.UsarInventario && accion.Indice >= 0)
                {
                    _zonasCasillasMochila.Add((accion.Zona, accion.Indice));
                    // Cada casilla de la mochila se asocia a su elemento del árbol.
                    ElementoContenedor? lineaCasilla = CasillasMochila.En(CasillasMochila.EnOrden(ElementosRaiz()), accion.Indice);
                    if (lineaCasilla != null)
                    {
                        _zonasRejilla.Add((accion.Zona, lineaCasilla));
                    }
                }
                // Disabled actions are still drawn and their backpack slots are still registered
                // above, but they get no click zone.
                if (!accion.Habilitada)
                {
                    continue;
                }
                // The lambda captures the foreach variable, which is a fresh variable on each
                // pass, so every zone applies its own action and not the last one drawn.
                _zonasMarco.Add((accion.Zona, () => Aplicar(accion)));
            }
            RegistrarMunecoMarea(maqueta);
            return;
        }
        _zonasHotbar.Clear();
        DisposicionHud disposicion = Disposicion();
        foreach (AccionHud accion in HudEscritorio.Dibujar(_lienzo, FotoDelHud(ahoraMs), disposicion))
        {
            if (accion.Tipo == TipoAccionHud.UsarInventario && accion.Indice >= 0)
            {
                _zonasCasillasMochila.Add((accion.Zona, accion.Indice));
                ElementoContenedor? casilla = CasillasMochila.En(CasillasMochila.EnOrden(ElementosRaiz()), accion.Indice);
                if (casilla != null)
                {
                    _zonasRejilla.Add((accion.Zona, casilla));
                }
            }
            if (!accion.Habilitada)
            {
                continue;
            }
            _zonasMarco.Add((accion.Zona, () => Aplicar(accion)));
        }
        RegistrarMunecoDelMarco(disposicion);
    }

    /// <summary>Registra las ranuras del muñeco del HUD de escritorio; los huecos sin ranura avisan
    /// de que están reservados.</summary>
    private void RegistrarMunecoDelMarco(DisposicionHud disposicion)
    {
        PanelEquipo.Trazado trazado = HudEscritorio.TrazadoEquipo(disposicion);
        foreach (PanelEquipo.Hueco hueco in trazado.Huecos)
        {
            // A hole with a slot becomes a doll zone. One without a slot only raises the reserved
            // notice.
            if (hueco.Ranura is { } ranura)
            {
                _zonasMuneco.Add((hueco.Caja, ranura));
                continue;
            }
            _zonasMarco.Add((hueco.Caja, MarcarHuecoReservado));
        }
    }

    /// <summary>El aviso pasajero de `RegistrarMunecoDelMarco`.</summary>
    private void MarcarHuecoReservado()
    {
        // The notice is stored with the visual time at which it was raised.
        _avisoEquipo = (Tr("equipo.hueco.reservado"), AhoraVisualMs());
    }

    /// <summary>Registra las ranuras del muñeco de la maqueta, salvo con el equipo recogido.</summary>
    internal void RegistrarMunecoMarea(DisposicionMaqueta maqueta)
    {
        // A collapsed equipment panel registers no doll zones, so its hidden slots take no clicks.
        if (EquipoRecogido)
        {
            return;
        }
        // Only these three RanurasEquipo entries become clickable; the rest register nothing.
        _zonasMuneco.Add((maqueta.RanurasEquipo[1], RanuraEquipo.Casco));
        _zonasMuneco.Add((maqueta.RanurasEquipo[3], RanuraEquipo.Arma));
        _zonasMuneco.Add((maqueta.RanurasEquipo[4], RanuraEquipo.Escudo));
    }
}
