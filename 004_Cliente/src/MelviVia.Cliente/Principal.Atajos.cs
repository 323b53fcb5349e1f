/*
 * Routes each Godot key press to the client's game shortcuts, acting on the shared connection
 * state in _conexion and on the open menus and panels. RutaAtajos reads the key code and checks
 * which windows and modes are active. It then calls a connection request or toggles a panel flag,
 * and returns Consumir or Soltar for the key. Many keys change meaning with that state, and digit
 * keys are resolved through AtajosNumericos against the world and bag flags.
 */
using System;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Controles;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;

namespace MelviVia.Cliente;

public partial class Principal : Control
    {
        // ---- Entrada y configuración ----
        /// Reparte cada tecla entre los atajos del juego y el mundo.
        private DecisionEntrada RutaAtajos(InputEvent evento)
        {
            InputEventKey tecla = Tecla(evento);

            switch (tecla.Keycode)
            {
                // Only the first open item in this order is closed per press, and Escape returns
                // Soltar on every branch, even after closing something.
                case Key.Escape:
                    // Cierra la ventana modal que esté abierta antes que abrir el menú del juego.
                    if (_menuJuego.Visible) _menuJuego.Cerrar();
                    else if (_panelInteracciones.MenuVisible) _panelInteracciones.CerrarMenu();
                    else if (_menuSobre != null) _menuSobre = null;
                    else if (_conexion.BolsaAbierta) _conexion.BolsaAbierta = false;
                    else if (_conexion.ObjetivoId != null) _conexion.FijarObjetivo(null);
                    else if (_conexion.EnMundo) _menuJuego.Abrir();
                    return DecisionEntrada.Soltar;
                case Key.Enter:
                case Key.KpEnter:
                    // Outside the world, Enter is released without opening the chat input.
                    if (!_conexion.EnMundo) return DecisionEntrada.Soltar;
                    AbrirEntrada();
                    return DecisionEntrada.Consumir;
                // The modulo wraps the channel just before Sistema back to value 0, so cycling
                // never lands on Sistema.
                case Key.Tab:
                    // Con Mayúsculas cambia el canal del chat (Sistema, el último, no es de jugadores); sin ellas pasa al siguiente objetivo.
                    if (tecla.ShiftPressed)
                        _conexion.CanalActivo = (CanalChat)(((int)_conexion.CanalActivo + 1) % (int)CanalChat.Sistema);
                    else _conexion.SiguienteObjetivo();
                    return DecisionEntrada.Consumir;
                case Key.Space:
                    _conexion.UsarHabilidad(0);
                    return DecisionEntrada.Consumir;
                case Key.G:
                    _conexion.GrupoAbierto = !_conexion.GrupoAbierto;
                    return DecisionEntrada.Consumir;
                case Key.L:
                    // L, Y and N are consumed only when there is a group or a pending invitation;
                    // otherwise they are released as ordinary keys.
                    if (_conexion.EnGrupo) _conexion.SalirDelGrupo();
                    else return DecisionEntrada.Soltar;
                    return DecisionEntrada.Consumir;
                case Key.Y:
                    if (_conexion.Invitacion != null) _conexion.AceptarGrupo();
                    else return DecisionEntrada.Soltar;
                    return DecisionEntrada.Consumir;
                case Key.N:
                    if (_conexion.Invitacion != null) _conexion.RechazarGrupo();
                    else return DecisionEntrada.Soltar;
                    return DecisionEntrada.Consumir;
                case Key.P:
                    _privacidadAbierta = !_privacidadAbierta;
                    return DecisionEntrada.Consumir;
                case Key.I:
                    _conexion.BolsaAbierta = !_conexion.BolsaAbierta;
                    // Inventory and container 0 are requested only when this toggle opens the bag;
                    // closing it sends no request.
                    if (_conexion.BolsaAbierta)
                    {
                        _conexion.PedirInventario();
                        _conexion.PedirContenedor(0);
                    }
                    return DecisionEntrada.Consumir;
                case Key.Q:
                    // Q and E unequip the weapon or armour only with the bag open, yet return
                    // Soltar in both cases.
                    if (_conexion.BolsaAbierta) _conexion.Desequipar(RanuraEquipo.Arma);
                    return DecisionEntrada.Soltar;
                case Key.E:
                    if (_conexion.BolsaAbierta) _conexion.Desequipar(RanuraEquipo.Armadura);
                    return DecisionEntrada.Soltar;
                case Key.R:
                    // A PiezaElegida of 0 counts as no selection, so repair, upgrade and restore
                    // need both the bag open and a nonzero piece.
                    if (_conexion.BolsaAbierta && _conexion.PiezaElegida != 0)
                        _conexion.ActuarSobrePieza(TipoMensaje.Reparar, _conexion.PiezaElegida);
                    else return DecisionEntrada.Soltar;
                    return DecisionEntrada.Consumir;
                case Key.M:
                    // When no piece action applies, M falls back to diary page 0 in the world,
                    // while J opens page 1.
                    if (_conexion.BolsaAbierta && _conexion.PiezaElegida != 0)
                        _conexion.ActuarSobrePieza(TipoMensaje.Mejorar, _conexion.PiezaElegida);
                    else if (_conexion.EnMundo) AlternarDiario(0);
                    else return DecisionEntrada.Soltar;
                    return DecisionEntrada.Consumir;
                case Key.V:
                    if (_conexion.BolsaAbierta && _conexion.PiezaElegida != 0)
                        _conexion.ActuarSobrePieza(TipoMensaje.Restaurar, _conexion.PiezaElegida);
                    else return DecisionEntrada.Soltar;
                    return DecisionEntrada.Consumir;
                case Key.J:
                    if (_conexion.EnMundo) AlternarDiario(1);
                    else return DecisionEntrada.Soltar;
                    return DecisionEntrada.Consumir;
                default:
                    // Key1 through Key9 are consecutive key codes, so subtracting Key1 and adding
                    // 1 gives 1 to 9; for example, Key4 yields 4. Key0 is outside this range and
                    // is released.
                    if (tecla.Keycode >= Key.Key1 && tecla.Keycode <= Key.Key9)
                    {
                        int numero = (int)tecla.Keycode - (int)Key.Key1 + 1;
                        ResolucionAtajoNumerico resolución = AtajosNumericos.Resolver(
                            numero, _conexion.EnMundo, _conexion.BolsaAbierta);

                        // Any resolved action other than Habilidad or Equipar releases the key.
                        if (resolución.Accion == AccionAtajoNumerico.Habilidad)
                            _conexion.UsarHabilidad(resolución.Indice);
                        else if (resolución.Accion == AccionAtajoNumerico.Equipar) EquiparPorNumero(resolución.Indice);
                        else return DecisionEntrada.Soltar;

                        return DecisionEntrada.Consumir;
                    }
                    return DecisionEntrada.Soltar;
            }
        }
    }
