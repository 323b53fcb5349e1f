// Suplente del servidor de juego: el estado de una conexión y la respuesta a cada mensaje del cliente, en el orden
// de shared/huecos/protocolo.md §4. Todo se calcula de la petición y del almacén; nada va enlatado.
using System.Threading.Channels;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Grupos;
using MelviVia.Reglas.Interacciones;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;
using MelviVia.Reglas.Profesiones;
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Social;
using Claves = MelviVia.Reglas.ClavesTraduccion;

namespace MelviVia.Servidor;

internal sealed partial class Conexion(ServidorJuego servidor, Almacen almacen)
{
    /// <summary>Un marco de salida: datos binarios o, sin datos, el cierre con su código y su razón.</summary>
    internal readonly record struct Marco(byte[]? Datos, int Codigo = 0, string Razon = "");

    /// <summary>El perfil del servidor: el más estrecho salvo que una prueba lo arranque con otro.</summary>
    private PerfilLanzamiento Perfil => servidor.Perfil;

    private static readonly DetalleHabilidadProtocolo GolpeVigoroso = new("golpe_vigoroso",
        Claves.Habilidad.GolpeVigoroso, "habilidad.golpe_vigoroso.descripcion", 0, 1500, 1, 0, true);
    private const string Encargo = "espadin";
    private const int CapacidadBolsa = 40;
    private static readonly string[] SeVendenEnTienda = ["pocion_menor", "lingote_hierro", "bolsa_cuero", "daga_hierro"];
    private static readonly string[] SeCompranEnTienda = ["piel_lobo", "espada_corta", "jubon_cuero", "daga_hierro"];

    public Channel<Marco> Salida { get; } = Channel.CreateUnbounded<Marco>(new() { SingleReader = true });
    public Personaje? Personaje { get; private set; }
    private Cuenta? _cuenta;
    private bool _saludado, _cerrada;
    private (string Token, PeticionInteraccion Peticion)? _confirmacion;
    /// <summary>El cliente ya pidió la bolsa (contenedor 0): desde entonces se le manda al cambiar.</summary>
    private bool _bolsaPedida;

    private long Yo => _cuenta!.Id;

    private void Enviar(EscritorBinario mensaje)
    {
        if (!_cerrada) Salida.Writer.TryWrite(new(mensaje.AArray()));
    }

    public void Cerrar(int codigo, string razon)
    {
        if (_cerrada) return;
        _cerrada = true;
        Salida.Writer.TryWrite(new(null, codigo, razon));
    }

    private void Rechazar(string clave) => Enviar(MensajesPropios.AccionRechazada(clave));

    private IEnumerable<Conexion> EnMundo => servidor.EnMundo;

    private Conexion? ConexionDe(long cuentaId) => EnMundo.FirstOrDefault(c => c._cuenta!.Id == cuentaId);

    private void Difundir(EscritorBinario mensaje, bool tambienAMi = true)
    {
        foreach (var otra in EnMundo)
            if (tambienAMi || otra != this) otra.Enviar(mensaje);
    }

    /// <summary>Lee un mensaje entero, lo atiende y exige que no sobre ningún byte.</summary>
    public void Atender(byte[] datos)
    {
        if (_cerrada) return;
        var l = new LectorBinario(datos);
        var tipo = l.LeerTipo();
        if (!_saludado && tipo != TipoMensaje.Hola)
            throw new ProtocoloMalFormadoException($"{tipo} antes de Hola.");
        if (Perfil.Bloquea(tipo))
        {
            Rechazar(Claves.Funcion.NoDisponible);
            return;
        }
        if (tipo is TipoMensaje.Hola or TipoMensaje.Registrar or TipoMensaje.Autenticar or TipoMensaje.Reconectar
            or TipoMensaje.SincronizarReloj)
            AtenderAcceso(tipo, ref l);
        else if (_cuenta is null)
            throw new ProtocoloMalFormadoException($"{tipo} sin sesión.");
        else if (tipo is TipoMensaje.CambiarContrasena or TipoMensaje.PedirPersonajes or TipoMensaje.CrearPersonaje
                 or TipoMensaje.SeleccionarPersonaje)
            AtenderCuenta(tipo, ref l);
        else if (Personaje is { } personaje)
            AtenderMundo(tipo, ref l, personaje);
        else
            return;
        if (l.Restantes != 0)
            throw new ProtocoloMalFormadoException($"{tipo}: sobran {l.Restantes} byte(s).");
    }

    private void AtenderAcceso(TipoMensaje tipo, ref LectorBinario l)
    {
        var ahora = ServidorJuego.AhoraMs;
        switch (tipo)
        {
            case TipoMensaje.Hola:
            {
                var compatibilidad = Protocolo.Comprobar(new(l.LeerInt32(), l.LeerInt32()));
                l.LeerCadena(128);
                var envio = l.LeerInt64();
                if (!compatibilidad.Aceptado) { Cerrar(1000, compatibilidad.MotivoClave); break; }
                _saludado = true;
                Enviar(MensajesAcceso.Bienvenida(null, new MuestraReloj(Math.Max(-1, envio), ahora, ahora), null, Perfil));
                break;
            }
            case TipoMensaje.Registrar:
            {
                var (correo, contrasena) = (l.LeerCadena(), l.LeerCadena());
                var validoCorreo = ReglasCredenciales.ComprobarCorreo(correo);
                var validaContrasena = ReglasCredenciales.ComprobarContrasena(contrasena);
                var motivo = !validoCorreo.Valido ? validoCorreo.MotivoClave
                    : !validaContrasena.Valido ? validaContrasena.MotivoClave
                    : almacen.Cuentas.ContainsKey(correo) ? Claves.Cuenta.CorreoEnUso : null;
                if (motivo is not null) { Enviar(MensajesAcceso.Rechazo(motivo)); break; }
                almacen.Cuentas[correo] = new Cuenta { Id = almacen.NuevoId(), Correo = correo, Contrasena = contrasena };
                Enviar(MensajesAcceso.Bienvenida(null, null, null, Perfil));
                break;
            }
            case TipoMensaje.Autenticar:
            {
                var (correo, contrasena) = (l.LeerCadena(), l.LeerCadena());
                if (almacen.Cuentas.GetValueOrDefault(correo) is { } cuenta && cuenta.Contrasena == contrasena)
                    IniciarSesion(cuenta);
                else
                    Enviar(MensajesAcceso.Rechazo(Claves.Sesion.Credenciales));
                break;
            }
            case TipoMensaje.Reconectar:
            {
                var token = l.LeerCadena(128);
                if (token.Length > 0 && almacen.Cuentas.Values.FirstOrDefault(c => c.Token == token) is { } cuenta)
                    IniciarSesion(cuenta);
                else
                    Enviar(MensajesAcceso.Rechazo(Claves.Sesion.TokenInvalido));
                break;
            }
            default:
                Enviar(MensajesAcceso.ResponderReloj(new MuestraReloj(Math.Max(-1, l.LeerInt64()), ahora, ahora)));
                break;
        }
    }

    /// <summary>Una sesión por cuenta: la que entra desplaza a la que estaba.</summary>
    private void IniciarSesion(Cuenta cuenta)
    {
        foreach (var otra in EnMundo.Where(c => c._cuenta == cuenta && c != this).ToList())
        {
            otra.Salir();
            otra.Cerrar(CierreSesionProtocolo.Terminal, Claves.Sesion.ExpulsadoOtraSesion);
        }
        Salir();
        _cuenta = cuenta;
        cuenta.Token = Guid.NewGuid().ToString("N");
        Enviar(MensajesAcceso.SesionIniciada(cuenta.Id, cuenta.Token));
    }

    private void AtenderCuenta(TipoMensaje tipo, ref LectorBinario l)
    {
        var cuenta = _cuenta!;
        switch (tipo)
        {
            case TipoMensaje.CambiarContrasena:
            {
                var (actual, nueva) = (l.LeerCadena(), l.LeerCadena());
                var valida = ReglasCredenciales.ComprobarContrasena(nueva);
                if (actual != cuenta.Contrasena) Rechazar(Claves.Sesion.Credenciales);
                else if (!valida.Valido) Rechazar(valida.MotivoClave);
                else
                {
                    (cuenta.Contrasena, cuenta.Token) = (nueva, "");
                    Salir();
                    Cerrar(1000, Claves.Sesion.ContrasenaCambiada);
                }
                break;
            }
            case TipoMensaje.PedirPersonajes:
                Enviar(ListaPersonajes(0));
                break;
            case TipoMensaje.CrearPersonaje:
            {
                var peticion = MensajesPersonajes.LeerCreacion(ref l);
                var nombre = ReglasNombre.Comprobar(peticion.Nombre);
                var plegado = ReglasNombre.Normalizar(peticion.Nombre);
                var motivo = !nombre.Valido ? nombre.MotivoClave
                    : !Perfil.Permite(peticion.Vocacion) ? Claves.Personaje.VocacionNoDisponible
                    : cuenta.Personajes.Any(p => p.Vocacion == peticion.Vocacion) ? Claves.Personaje.VocacionEnUso
                    : almacen.Cuentas.Values.SelectMany(c => c.Personajes).Any(p => ReglasNombre.Normalizar(p.Nombre) == plegado)
                        ? Claves.Personaje.NombreEnUso : null;
                if (motivo is not null) { Enviar(MensajesAcceso.Rechazo(motivo)); break; }
                var nuevo = new Personaje
                {
                    Id = almacen.NuevoId(), Cuenta = cuenta, Nombre = peticion.Nombre, Vocacion = peticion.Vocacion,
                    Origen = peticion.Origen, Apariencia = peticion.Apariencia,
                };
                cuenta.Personajes.Add(nuevo);
                almacen.Dar(nuevo, "moneda", 50);
                almacen.Dar(nuevo, "espada_corta", 1).Puesta = RanuraEquipo.Arma;
                almacen.Dar(nuevo, "jubon_cuero", 1).Puesta = RanuraEquipo.Armadura;
                almacen.Dar(nuevo, "pocion_menor", 3);
                almacen.Dar(nuevo, "bolsa_cuero", 1);
                Enviar(ListaPersonajes(nuevo.Id));
                break;
            }
            default:
            {
                var id = MensajesPersonajes.LeerSeleccion(ref l);
                if (cuenta.Personajes.FirstOrDefault(p => p.Id == id) is { } elegido) Entrar(elegido);
                else Enviar(MensajesAcceso.Rechazo(Claves.Personaje.NoPertenece));
                break;
            }
        }
    }

    private EscritorBinario ListaPersonajes(long recienCreado) => MensajesPersonajes.Lista(new InstantaneaPersonajes(4, recienCreado,
        _cuenta!.Personajes.OrderBy(p => p.Vocacion).Select(p => p.Resumen).ToList()));

    /// <summary>MundoEntrado, lo propio que el cliente espera al entrar y lo que ya hay en la zona.</summary>
    private void Entrar(Personaje personaje)
    {
        Salir();
        Personaje = personaje;
        _cuenta!.EnMundo = personaje;
        personaje.UltimaConexionUnixSegundos = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        personaje.Vida = Math.Max(personaje.Vida, 1);
        Enviar(MensajesMundo.Entrada(personaje.Zona, 0, Almacen.Zonas[personaje.Zona].Filas, Almacen.PlanoVisual, personaje.Entidad));
        EnviarEstado();
        Enviar(MensajesPropios.Habilidades([GolpeVigoroso.Id]));
        Enviar(MensajesHabilidades.EscribirDetalles([GolpeVigoroso]));
        EnviarInventario();
        Enviar(MensajesTacticos.Estado(personaje.Tactica));
        EnviarMisiones();
        EnviarSocial();
        Enviar(MensajesChat.Bloqueados(_cuenta.Bloqueados));
        Enviar(MensajesGrupo.Estado(null));
        VerZona(personaje);
        foreach (var amigo in _cuenta.Amigos) ConexionDe(amigo)?.EnviarSocial();
    }

    /// <summary>Lo que ya hay en la zona del personaje, y él para quien está en ella.</summary>
    private void VerZona(Personaje personaje)
    {
        foreach (var criatura in almacen.Criaturas.Where(c => c.Vida > 0 && personaje.Zona == Almacen.Zona))
            Enviar(MensajesMundo.Aparece(criatura.Entidad));
        foreach (var otra in EnMundo.Where(c => c != this && c.Personaje!.Zona == personaje.Zona))
        {
            Enviar(MensajesMundo.Aparece(otra.Personaje!.Entidad));
            otra.Enviar(MensajesMundo.Aparece(personaje.Entidad));
        }
    }

    /// <summary>Deja el mundo: los demás lo ven desaparecer y sale de su grupo.</summary>
    public void Salir()
    {
        if (Personaje is null) return;
        Difundir(MensajesMundo.Desaparece(Yo), tambienAMi: false);
        if (GrupoDe(Yo) is not null) SalirDelGrupo(Yo);
        almacen.Invitaciones.Remove(Yo);
        (Personaje, _cuenta!.EnMundo, _confirmacion, _bolsaPedida) = (null, null, null, false);
        foreach (var amigo in _cuenta.Amigos) ConexionDe(amigo)?.EnviarSocial();
    }

    private void AtenderMundo(TipoMensaje tipo, ref LectorBinario l, Personaje yo)
    {
        switch (tipo)
        {
            case TipoMensaje.Mover or TipoMensaje.MoverConSecuencia:
                Mover(yo, l.LeerEnum<Direccion>("direccion de un paso"), l.LeerInt64());
                break;
            case TipoMensaje.PedirObjetosSuelo:
                Enviar(MensajesObjetosSuelo.Instantanea(almacen.Suelo));
                break;
            case TipoMensaje.PersonalizarApariencia:
                yo.Apariencia = AparienciaPersonaje.Leer(ref l);
                Difundir(MensajesMundo.AparienciaCambiada(Yo, yo.Apariencia));
                break;
            case TipoMensaje.FijarObjetivo:
            {
                var id = l.LeerInt64();
                var permitido = id == 0 || almacen.Criaturas.Any(c => c.Id == id && c.Vida > 0 && !FormasNpc.EsNpc(c.Forma));
                if (permitido) yo.Objetivo = id == 0 ? null : id;
                Enviar(MensajesObjetivo.Confirmar(new(id == 0 ? null : id, yo.Objetivo, permitido)));
                break;
            }
            case TipoMensaje.UsarHabilidad:
                UsarHabilidad(yo, l.LeerByte());
                break;
            case TipoMensaje.ConfigurarTactica:
                yo.Tactica = MensajesTacticos.LeerSolicitud(ref l);
                Enviar(MensajesTacticos.Estado(yo.Tactica));
                break;
            case TipoMensaje.Hablar:
                Hablar(yo, l.LeerEnum<CanalChat>("canal de chat"), ReglasChat.Normalizar(l.LeerCadena()));
                break;
            case TipoMensaje.HablarPrivado:
                HablarPrivado(yo, l.LeerInt64(), ReglasChat.Normalizar(l.LeerCadena()));
                break;
            case TipoMensaje.Bloquear or TipoMensaje.Desbloquear:
            {
                var id = l.LeerInt64();
                if (id == Yo) { Rechazar(Claves.Social.MismaCuenta); break; }
                if (almacen.CuentaDe(id) is null) { Rechazar(Claves.Social.CuentaInvalida); break; }
                _cuenta!.Bloqueados.Remove(id);
                if (tipo == TipoMensaje.Bloquear) _cuenta.Bloqueados.Add(id);
                Enviar(MensajesChat.Bloqueados(_cuenta.Bloqueados));
                break;
            }
            case TipoMensaje.Denunciar:
            {
                var id = l.LeerInt64();
                l.LeerEnum<MotivoDenuncia>("motivo de denuncia");
                if (id == Yo || almacen.CuentaDe(id) is null) Rechazar(Claves.Chat.DenunciaNoAceptada);
                else Enviar(MensajesChat.DenunciaRecibida(++almacen.Denuncias));
                break;
            }
            case TipoMensaje.PedirInventario:
                EnviarInventario();
                break;
            case TipoMensaje.Equipar:
                Equipar(yo, l.LeerEnum<RanuraEquipo>("ranura"), l.LeerCadena(), l.LeerInt64());
                break;
            case TipoMensaje.Desequipar:
            {
                var ranura = l.LeerEnum<RanuraEquipo>("ranura");
                if (yo.Bolsa.FirstOrDefault(p => p.Puesta == ranura) is not { } puesta) { Rechazar(Claves.Equipo.NoLoTienes); break; }
                puesta.Puesta = null;
                EnviarInventario();
                EnviarEstado(); // la vida máxima sale del equipo
                break;
            }
            case TipoMensaje.Reparar or TipoMensaje.Restaurar:
                Reparar(yo, l.LeerInt64());
                break;
            case TipoMensaje.Mejorar:
                Mejorar(yo, l.LeerInt64());
                break;
            case TipoMensaje.PedirContenedor:
                EnviarContenedor(yo, MensajesContenedores.LeerPedir(ref l));
                break;
            case TipoMensaje.MoverObjetoContenedor:
            {
                var peticion = MensajesContenedores.LeerMover(ref l);
                MoverAContenedor(yo, peticion.InstanciaId, peticion.ContenedorDestinoId, peticion.Cantidad);
                break;
            }
            case TipoMensaje.ReordenarObjetoContenedor:
            {
                var peticion = MensajesContenedores.LeerReordenar(ref l);
                var pieza = yo.Bolsa.FirstOrDefault(p => p.Id == peticion.InstanciaId && p.ContenedorId == peticion.ContenedorId);
                if (pieza is null) Rechazar(Claves.Contenedores.NoPertenece);
                else if (peticion.PosicionDestino < 0) Rechazar(Claves.Contenedores.CantidadInvalida);
                else
                {
                    // Lo que ocupaba la casilla de destino pasa a la que deja la pieza.
                    foreach (var ocupante in yo.Bolsa.Where(p => p != pieza && p.ContenedorId == pieza.ContenedorId && p.Posicion == peticion.PosicionDestino))
                        ocupante.Posicion = pieza.Posicion;
                    pieza.Posicion = peticion.PosicionDestino;
                    Enviar(MensajesContenedores.Confirmacion(new(peticion.ContenedorId, peticion.ContenedorId)));
                    EnviarContenedor(yo, peticion.ContenedorId);
                }
                break;
            }
            case TipoMensaje.InvitarAlGrupo:
                InvitarAlGrupo(yo, l.LeerInt64());
                break;
            case TipoMensaje.AceptarGrupo:
                AceptarGrupo();
                break;
            case TipoMensaje.RechazarGrupo:
                almacen.Invitaciones.Remove(Yo);
                break;
            case TipoMensaje.SalirDelGrupo:
                if (GrupoDe(Yo) is null) Rechazar(Claves.Grupo.NoEsMiembro);
                else SalirDelGrupo(Yo);
                break;
            case TipoMensaje.ExpulsarDelGrupo:
            {
                var id = l.LeerInt64();
                var grupo = GrupoDe(Yo);
                if (grupo is null || grupo.Lider != Yo) Rechazar(Claves.Grupo.NoLidera);
                else if (id == Yo || !grupo.Miembros.Contains(id)) Rechazar(Claves.Grupo.NoEsMiembro);
                else SalirDelGrupo(id);
                break;
            }
            case TipoMensaje.CambiarReglaBotin:
            {
                var regla = l.LeerEnum<ReglaBotin>("regla de botin");
                var grupo = GrupoDe(Yo);
                if (grupo is null || grupo.Lider != Yo) { Rechazar(Claves.Grupo.NoLidera); break; }
                grupo.Regla = regla;
                DifundirGrupo(grupo);
                break;
            }
            case TipoMensaje.PedirAmigos:
                EnviarSocial();
                break;
            case TipoMensaje.SolicitarAmistad:
                SolicitarAmistad(l.LeerInt64());
                break;
            case TipoMensaje.SolicitarAmistadPorNombre:
            {
                var plegado = ReglasNombre.Normalizar(MensajesSociales.LeerSolicitudPorNombre(ref l).Trim());
                var cuenta = almacen.Cuentas.Values.FirstOrDefault(c => c.Personajes.Any(p => ReglasNombre.Normalizar(p.Nombre) == plegado));
                if (cuenta is null) Rechazar(Claves.Social.CuentaInvalida);
                else SolicitarAmistad(cuenta.Id);
                break;
            }
            case TipoMensaje.AceptarAmistad or TipoMensaje.RechazarSolicitudAmistad:
            {
                var id = l.LeerInt64();
                if (!_cuenta!.Solicitudes.Remove(id)) { Rechazar(Claves.Social.NoHaySolicitud); break; }
                var aceptada = tipo == TipoMensaje.AceptarAmistad && almacen.CuentaDe(id) is not null;
                if (aceptada) { _cuenta.Amigos.Add(id); almacen.CuentaDe(id)!.Amigos.Add(Yo); }
                Enviar(MensajesSociales.AccionConfirmada(aceptada ? Claves.Social.AmistadAceptada : Claves.Social.SolicitudProcesada));
                EnviarSocial();
                ConexionDe(id)?.EnviarSocial();
                break;
            }
            case TipoMensaje.QuitarAmigo:
            {
                var id = l.LeerInt64();
                if (!_cuenta!.Amigos.Remove(id)) { Rechazar(Claves.Social.CuentaInvalida); break; }
                almacen.CuentaDe(id)?.Amigos.Remove(Yo);
                _cuenta.Notas.Remove(id);
                Enviar(MensajesSociales.AccionConfirmada(Claves.Social.AmistadEliminada));
                EnviarSocial();
                ConexionDe(id)?.EnviarSocial();
                break;
            }
            case TipoMensaje.ActualizarPreferenciasSociales:
                _cuenta!.Preferencias = MensajesSociales.LeerPreferencias(ref l);
                EnviarSocial();
                Enviar(MensajesSociales.AccionConfirmada(Claves.Social.PreferenciasGuardadas));
                break;
            case TipoMensaje.ActualizarNotaAmigo:
            {
                var (id, nota) = MensajesSociales.LeerActualizacionNota(ref l);
                if (!_cuenta!.Amigos.Contains(id)) { Rechazar(Claves.Social.CuentaInvalida); break; }
                _cuenta.Notas[id] = nota.Trim();
                Enviar(MensajesSociales.AccionConfirmada(Claves.Social.NotaGuardada));
                EnviarSocial();
                break;
            }
            case TipoMensaje.ComprarEnTienda or TipoMensaje.VenderEnTienda:
                Comerciar(yo, tipo == TipoMensaje.ComprarEnTienda, MensajesTienda.LeerPeticion(ref l));
                break;
            case TipoMensaje.ConsultarFabricacion:
                Enviar(MensajesFabricacion.Estado(Fabricacion(yo)));
                break;
            case TipoMensaje.EjecutarFabricacion:
                Enviar(MensajesFabricacion.Resultado(Fabricar(yo, MensajesFabricacion.LeerPeticion(ref l))));
                Enviar(MensajesFabricacion.Estado(Fabricacion(yo)));
                break;
            case TipoMensaje.Examinar:
                Examinar(yo, MensajesInteracciones.LeerExamen(ref l).Objetivo);
                break;
            case TipoMensaje.Interactuar:
                Interactuar(yo, MensajesInteracciones.LeerInteraccion(ref l), confirmada: false);
                break;
            case TipoMensaje.ConfirmarInteraccion:
            {
                var token = MensajesInteracciones.LeerConfirmacion(ref l).Token;
                if (_confirmacion is { } pendiente && pendiente.Token == token)
                {
                    _confirmacion = null;
                    Interactuar(yo, pendiente.Peticion, confirmada: true);
                }
                else Enviar(MensajesInteracciones.Resultado(new(AccionInteraccion.Usar, false, false, Claves.Interaccion.ConfirmacionInvalida)));
                break;
            }
            case TipoMensaje.UsarEncargo:
                UsarEncargo(yo, MensajesInteracciones.LeerUsarEncargo(ref l));
                break;
            case var _ when PerfilLanzamiento.FuncionDe(tipo) == FuncionJuego.Gremios:
                AtenderGremio(yo, MensajesGremios.LeerPeticion(tipo, ref l));
                break;
            case var _ when PerfilLanzamiento.FuncionDe(tipo) == FuncionJuego.Vivienda:
                AtenderVivienda(yo, MensajesVivienda.LeerPeticion(tipo, ref l));
                break;
            case var _ when PerfilLanzamiento.FuncionDe(tipo) == FuncionJuego.Mercado:
                AtenderMercado(yo, tipo, ref l);
                break;
            default:
                throw new ProtocoloMalFormadoException($"{tipo} no es un mensaje del cliente.");
        }
    }

    // ---- Movimiento y combate

    private bool Ocupada(Posicion casilla) =>
        almacen.Criaturas.Any(c => c.Vida > 0 && c.Posicion == casilla) || EnMundo.Any(c => c.Personaje!.Posicion == casilla);

    /// <summary>Cada paso recibe su confirmación, con la posición autoritativa aunque se rechace.</summary>
    private void Mover(Personaje yo, Direccion direccion, long secuencia)
    {
        var ahora = ServidorJuego.AhoraMs;
        var resultado = ReglasMovimiento.Comprobar(Almacen.Zonas[yo.Zona].Mapa, yo.Posicion, direccion, Ocupada);
        if (resultado == ReglasMovimiento.Resultado.Permitido
            && !ReglasMovimiento.RecargaCumplidaEnServidor(yo.UltimoPasoMs, ahora, yo.CosteUltimoPasoMs))
            resultado = ReglasMovimiento.Resultado.EnRecarga;
        if (resultado == ReglasMovimiento.Resultado.Permitido)
        {
            yo.UltimoPasoMs = ReglasMovimiento.CobrarPaso(yo.UltimoPasoMs, ahora, yo.CosteUltimoPasoMs);
            yo.CosteUltimoPasoMs = ReglasMovimiento.CostePaso(direccion, ReglasPeso.Penalizacion(yo.Peso, ReglasPeso.Capacidad(yo.Nivel)));
            (yo.Posicion, yo.Orientacion) = (yo.Posicion.Desplazar(direccion), direccion);
            Difundir(MensajesMundo.SeMueve(Yo, yo.Posicion, direccion), tambienAMi: false);
        }
        Enviar(MensajesMundo.PasoConfirmado(Math.Max(1, secuencia), yo.Posicion, yo.Orientacion, 0, 0, ahora));
        if (!Almacen.Pasos.TryGetValue((yo.Zona, yo.Posicion), out var paso)) return;
        Difundir(MensajesMundo.Desaparece(Yo), tambienAMi: false);
        (yo.Zona, yo.Posicion, yo.Objetivo) = (paso.Zona, paso.Llegada, null);
        Enviar(MensajesMundo.Entrada(yo.Zona, 0, Almacen.Zonas[yo.Zona].Filas, Almacen.PlanoVisual, yo.Entidad));
        VerZona(yo);
    }

    private void UsarHabilidad(Personaje yo, byte ranura)
    {
        var ahora = ServidorJuego.AhoraMs;
        var objetivo = almacen.Criaturas.FirstOrDefault(c => c.Id == yo.Objetivo);
        var motivo = ranura != 0 ? Claves.Combate.SinEfecto
            : ahora < yo.RecargaHastaMs ? Claves.Combate.EnRecarga
            : objetivo is null ? Claves.Combate.SinObjetivo
            : objetivo.Vida <= 0 ? Claves.Combate.ObjetivoMuerto
            : yo.Posicion.DistanciaEn(objetivo.Posicion) > GolpeVigoroso.Alcance ? Claves.Combate.FueraDeAlcance
            : null;
        if (motivo is not null) { Rechazar(motivo); return; }
        yo.RecargaHastaMs = ahora + GolpeVigoroso.RecargaMs;
        if (yo.Bolsa.FirstOrDefault(p => p.Puesta == RanuraEquipo.Arma) is { Durabilidad: > 0 } arma)
            arma.Durabilidad -= ReglasDurabilidad.DesgastePorUso(altoRiesgo: false);
        var dano = Math.Min(objetivo!.Vida, 5 + yo.Atributos.Dano);
        objetivo.Vida -= dano;
        Difundir(MensajesMundo.Dano(Yo, objetivo.Id, dano, TipoDano.Corte, Afinidad.Normal));
        Difundir(MensajesMundo.Vida(objetivo.Id, objetivo.Vida, objetivo.VidaMaxima));
        Enviar(MensajesHabilidades.Escribir(new EstadoRecargasHabilidad(ranura,
            [new(ranura, GolpeVigoroso.RecargaMs, GolpeVigoroso.RecargaMs)], ahora)));
        if (objetivo.Vida == 0) Vencer(yo, objetivo);
        else Morder(yo, objetivo);
    }

    /// <summary>La criatura devuelve el golpe. Quien cae pierde la experiencia que marca el riesgo de la zona
    /// y vuelve a la salida con la vida entera.</summary>
    private void Morder(Personaje yo, Criatura criatura)
    {
        var mordisco = Math.Min(yo.Vida, 20);
        yo.Vida -= mordisco;
        Difundir(MensajesMundo.Dano(criatura.Id, Yo, mordisco, TipoDano.Perforacion, Afinidad.Normal));
        EnviarEstado();
        if (yo.Vida > 0) return;
        var conservada = ReglasRiesgo.ExperienciaTrasMorir(yo.Experiencia, 0, NivelRiesgo.Normal);
        Enviar(MensajesCaida.Escribir(ReglasRiesgo.ClaveAvisoMuerte(NivelRiesgo.Normal), yo.Experiencia - conservada, criatura.Nombre));
        (yo.Experiencia, yo.Vida, yo.Objetivo, yo.Posicion) = (conservada, yo.VidaMaxima, null, Almacen.Salida);
        EnviarEstado();
        var correccion = new EscritorBinario(TipoMensaje.CorreccionPosicion, 16);
        correccion.EscribirInt32(yo.Posicion.X);
        correccion.EscribirInt32(yo.Posicion.Y);
        correccion.EscribirByte((byte)yo.Orientacion);
        Enviar(correccion);
        Difundir(MensajesMundo.SeMueve(Yo, yo.Posicion, yo.Orientacion), tambienAMi: false);
    }

    /// <summary>La criatura cae: experiencia, botín, el encargo avanza y vuelve a aparecer al rato.</summary>
    private void Vencer(Personaje yo, Criatura criatura)
    {
        Difundir(MensajesMundo.Muere(criatura.Id));
        yo.Objetivo = null;
        yo.Experiencia += 20;
        almacen.Dar(yo, "piel_lobo", 1);
        Enviar(MensajesPropios.Botin("piel_lobo", 1, criatura.Nombre));
        EnviarEstado();
        EnviarInventario();
        if (PasoDeEncargo(yo) is { } paso && Almacen.ObjetivosEncargo[paso] is { Encuentro: true } meta
            && meta.Zona == yo.Zona && meta.Punto == criatura.Posicion)
            AvanzarEncargo(yo);
        _ = Task.Delay(10_000).ContinueWith(_ =>
        {
            lock (almacen)
            {
                criatura.Vida = criatura.VidaMaxima;
                Difundir(MensajesMundo.Desaparece(criatura.Id));
                Difundir(MensajesMundo.Aparece(criatura.Entidad));
            }
        });
    }

    // ---- Chat

    private void Hablar(Personaje yo, CanalChat canal, string texto)
    {
        var grupo = GrupoDe(Yo);
        var motivo = texto.Length == 0 ? Claves.Chat.NoSePudoDecir
            : canal is CanalChat.Privado or CanalChat.Sistema ? Claves.Chat.CanalNoDisponible
            : canal == CanalChat.Grupo && grupo is null ? Claves.Chat.SinGrupo
            : null;
        if (motivo is not null) { Rechazar(motivo); return; }
        var dicho = MensajesChat.Dijo(new MensajeChat(Yo, yo.Nombre, canal, texto, DateTimeOffset.UtcNow, 0, ""));
        foreach (var otra in EnMundo.Where(c => canal != CanalChat.Grupo || grupo!.Miembros.Contains(c.Yo)))
            if (!otra._cuenta!.Bloqueados.Contains(Yo)) otra.Enviar(dicho);
    }

    private void HablarPrivado(Personaje yo, long destino, string texto)
    {
        var otra = ConexionDe(destino);
        var admite = otra is not null && (otra._cuenta!.Preferencias.PermitirPrivadosDesconocidos || otra._cuenta.Amigos.Contains(Yo));
        if (texto.Length == 0) { Rechazar(Claves.Chat.NoSePudoDecir); return; }
        if (otra is null || destino == Yo || !admite) { Rechazar(Claves.Chat.SinDestinatarioPrivado); return; }
        var mensaje = MensajesChat.Recibido(new MensajeChat(Yo, yo.Nombre, CanalChat.Privado, texto, DateTimeOffset.UtcNow,
            destino, otra.Personaje!.Nombre));
        if (!otra._cuenta!.Bloqueados.Contains(Yo)) otra.Enviar(mensaje);
        Enviar(mensaje);
    }

    // ---- Inventario, equipo y contenedores

    private void EnviarEstado() =>
        Enviar(MensajesPropios.Estado(Personaje!.Vida, Personaje.VidaMaxima, Personaje.Vigor, Almacen.VigorBase, Personaje.Experiencia));

    private void EnviarAtributos() =>
        Enviar(MensajesPropios.Atributos(Personaje!.Atributos, Personaje.Peso, ReglasPeso.Capacidad(Personaje.Nivel), Personaje.Nivel));

    private void EnviarInventario()
    {
        var yo = Personaje!;
        Enviar(MensajesInventario.Inventario(yo.Bolsa.Select(p => p.Linea).ToList()));
        Enviar(MensajesInventario.Equipo(yo.Bolsa.Where(p => p.Puesta is not null).Select(p => new PiezaEquipada(p.Puesta!.Value,
            p.Articulo.Id, p.Id, p.Efectivos, p.Durabilidad, p.Articulo.Durabilidad, p.Mejora, ReglasVinculacion.Libre)).ToList()));
        EnviarAtributos(); // el peso y lo que suma el equipo salen de la bolsa
        if (_bolsaPedida) EnviarContenedor(yo, 0);
    }

    private static string ClaveEquipo(MotivoEquipo motivo) => motivo switch
    {
        MotivoEquipo.NoSeLleva => Claves.Equipo.NoSeLleva,
        MotivoEquipo.RanuraEquivocada => Claves.Equipo.RanuraEquivocada,
        MotivoEquipo.YaEquipado => Claves.Equipo.YaEquipado,
        MotivoEquipo.NivelInsuficiente => Claves.Equipo.NivelInsuficiente,
        _ => Claves.Equipo.NoLoTienes,
    };

    private void Equipar(Personaje yo, RanuraEquipo ranura, string objetoId, long piezaId)
    {
        var pieza = yo.Bolsa.FirstOrDefault(p => p.Id == piezaId && p.Articulo.Id == objetoId);
        var motivo = pieza is null ? MotivoEquipo.NoLoTienes
            : pieza.Puesta is not null ? MotivoEquipo.YaEquipado
            : ReglasEquipo.PuedeEquipar(pieza.Articulo.Clase, ranura, pieza.Cantidad, 0, yo.Nivel);
        if (motivo != MotivoEquipo.Permitido) { Rechazar(ClaveEquipo(motivo)); return; }
        foreach (var puesta in yo.Bolsa.Where(p => p.Puesta == ranura)) puesta.Puesta = null;
        pieza!.Puesta = ranura;
        EnviarInventario();
        EnviarEstado();
    }

    /// <summary>Devuelve la durabilidad entera a cambio de monedas, con el descuento del artesano si lo es.</summary>
    private void Reparar(Personaje yo, long piezaId)
    {
        var pieza = yo.Bolsa.FirstOrDefault(p => p.Id == piezaId && p.Articulo.Durabilidad > 0);
        var coste = pieza is null ? 0
            : ReglasDurabilidad.CosteReparacion(pieza.Articulo.Valor, pieza.Durabilidad, pieza.Articulo.Durabilidad, yo.NivelOficio > 0);
        if (pieza is null) Rechazar(Claves.Interaccion.ObjetivoInvalido);
        else if (coste == 0) Rechazar(Claves.Interaccion.EstadoInvalido);
        else if (!Almacen.Quitar(yo, "moneda", coste)) Rechazar(Claves.Tienda.SinMoneda);
        else
        {
            pieza.Durabilidad = pieza.Articulo.Durabilidad;
            EnviarInventario();
            EnviarEstado();
        }
    }

    /// <summary>La forja de <see cref="ReglasMejora"/>: lingotes según el nivel y una tirada con su probabilidad.</summary>
    private void Mejorar(Personaje yo, long piezaId)
    {
        if (yo.Bolsa.FirstOrDefault(p => p.Id == piezaId && p.Articulo.Durabilidad > 0) is not { } pieza)
        {
            Rechazar(Claves.Interaccion.ObjetivoInvalido);
            return;
        }
        var antes = pieza.Mejora;
        var probabilidad = ReglasMejora.Probabilidad(antes, yo.FallosMejora);
        if (antes >= ReglasMejora.NivelMaximo)
            Enviar(MensajesPropios.Mejora(ResultadoMejora.NivelMaximo, antes, antes, probabilidad));
        else if (!Almacen.Quitar(yo, "lingote_hierro", ReglasMejora.MaterialesPara(antes)))
            Enviar(MensajesPropios.Mejora(ResultadoMejora.SinMateriales, antes, antes, probabilidad));
        else
        {
            var subio = Random.Shared.Next(100) < probabilidad;
            pieza.Mejora = subio ? antes + 1 : ReglasMejora.NivelTrasFallar(antes);
            yo.FallosMejora = subio ? 0 : yo.FallosMejora + 1;
            Enviar(MensajesPropios.Mejora(subio ? ResultadoMejora.Subio : ResultadoMejora.Fallo, antes, pieza.Mejora, probabilidad));
            EnviarInventario();
            EnviarEstado();
        }
    }

    /// <summary>El contenedor 0 es la bolsa; los demás, piezas de la bolsa que guardan cosas.</summary>
    private void EnviarContenedor(Personaje yo, long contenedorId)
    {
        var contenedor = yo.Bolsa.FirstOrDefault(p => p.Id == contenedorId && p.Articulo.Capacidad > 0);
        if (contenedorId != 0 && contenedor is null) { Rechazar(Claves.Contenedores.NoExiste); return; }
        _bolsaPedida |= contenedorId == 0;
        Enviar(MensajesContenedores.Instantanea(new VistaContenedor(contenedorId, contenedor?.Articulo.Id ?? "bolsa",
            contenedor?.Articulo.Capacidad ?? CapacidadBolsa, [],
            yo.Bolsa.Where(p => p.ContenedorId == contenedorId).Select(p =>
                new ElementoContenedor(p.Id, p.Linea, p.Articulo.Capacidad, []) { Posicion = p.Posicion }).ToList())));
    }

    private bool MoverAContenedor(Personaje yo, long piezaId, long destino, long cantidad)
    {
        var pieza = yo.Bolsa.FirstOrDefault(p => p.Id == piezaId);
        var capacidad = destino == 0 ? CapacidadBolsa : yo.Bolsa.FirstOrDefault(p => p.Id == destino)?.Articulo.Capacidad ?? 0;
        var motivo = pieza is null ? Claves.Contenedores.NoExiste
            : capacidad == 0 ? Claves.Contenedores.NoEsContenedor
            : cantidad < 1 || cantidad > pieza.Cantidad || pieza.Puesta is not null ? Claves.Contenedores.CantidadInvalida
            : destino == pieza.Id ? Claves.Contenedores.Ciclo
            : destino != 0 && pieza.Articulo.Capacidad > 0 ? Claves.Contenedores.ProfundidadMaxima
            : yo.Bolsa.Count(p => p.ContenedorId == destino) >= capacidad ? Claves.Contenedores.CapacidadAgotada
            : null;
        if (motivo is not null) { Rechazar(motivo); return false; }
        var origen = pieza!.ContenedorId;
        if (cantidad < pieza.Cantidad)
        {
            pieza.Cantidad -= cantidad;
            yo.Bolsa.Add(new Pieza { Id = almacen.NuevoId(), Articulo = pieza.Articulo, Cantidad = cantidad, ContenedorId = destino,
                Posicion = Almacen.SiguientePosicion(yo, destino) });
        }
        else (pieza.ContenedorId, pieza.Posicion) = (destino, Almacen.SiguientePosicion(yo, destino));
        Enviar(MensajesContenedores.Confirmacion(new(origen, destino)));
        foreach (var id in new[] { origen, destino }.Distinct()) EnviarContenedor(yo, id);
        return true;
    }

    // ---- Grupo

    private Grupo? GrupoDe(long cuentaId) => almacen.Grupos.FirstOrDefault(g => g.Miembros.Contains(cuentaId));

    private void DifundirGrupo(Grupo grupo)
    {
        var vista = new VistaGrupo(grupo.Regla, false, grupo.Miembros.Select(m =>
            new MiembroGrupo(m, almacen.PersonajeDe(m)?.Nombre ?? "", m == grupo.Lider, false, default)).ToList());
        foreach (var miembro in grupo.Miembros) ConexionDe(miembro)?.Enviar(MensajesGrupo.Estado(vista));
    }

    private void InvitarAlGrupo(Personaje yo, long id)
    {
        var grupo = GrupoDe(Yo);
        var motivo = id == Yo || ConexionDe(id) is null ? Claves.Grupo.NoEstaCerca
            : GrupoDe(id) is not null ? Claves.Grupo.YaEnUnGrupo
            : grupo is not null && grupo.Lider != Yo ? Claves.Grupo.NoLidera
            : grupo?.Miembros.Count >= 6 ? Claves.Grupo.Lleno
            : null;
        if (motivo is not null) { Rechazar(motivo); return; }
        almacen.Invitaciones[id] = Yo;
        ConexionDe(id)!.Enviar(MensajesGrupo.Invitacion(Yo, yo.Nombre));
    }

    private void AceptarGrupo()
    {
        if (!almacen.Invitaciones.Remove(Yo, out var quien) || ConexionDe(quien) is null || GrupoDe(Yo) is not null)
        {
            Rechazar(Claves.Grupo.NoTeInvitaron);
            return;
        }
        var grupo = GrupoDe(quien);
        if (grupo is null)
        {
            grupo = new Grupo { Lider = quien, Miembros = { quien } };
            almacen.Grupos.Add(grupo);
        }
        if (grupo.Miembros.Count >= 6) { Rechazar(Claves.Grupo.Lleno); return; }
        grupo.Miembros.Add(Yo);
        DifundirGrupo(grupo);
    }

    /// <summary>Saca a un miembro; con uno solo dentro, el grupo se deshace.</summary>
    private void SalirDelGrupo(long cuentaId)
    {
        var grupo = GrupoDe(cuentaId)!;
        grupo.Miembros.Remove(cuentaId);
        ConexionDe(cuentaId)?.Enviar(MensajesGrupo.Estado(null));
        if (grupo.Miembros.Count < 2)
        {
            almacen.Grupos.Remove(grupo);
            foreach (var miembro in grupo.Miembros) ConexionDe(miembro)?.Enviar(MensajesGrupo.Estado(null));
            return;
        }
        if (grupo.Lider == cuentaId) grupo.Lider = grupo.Miembros[0];
        DifundirGrupo(grupo);
    }

    // ---- Amigos

    private string NombreDe(Cuenta cuenta) => cuenta.EnMundo?.Nombre ?? cuenta.Personajes.FirstOrDefault()?.Nombre ?? "";

    /// <summary>Lo que un amigo deja ver según sus propias preferencias.</summary>
    private VistaAmigo Amigo(long id)
    {
        var amigo = almacen.CuentaDe(id)!;
        var enMundo = amigo.EnMundo;
        bool Ve(VisibilidadSocial visibilidad) => enMundo is not null && visibilidad != VisibilidadSocial.Nadie;
        return new VistaAmigo(id, NombreDe(amigo), Ve(amigo.Preferencias.Presencia),
            Ve(amigo.Preferencias.Ubicacion) ? Claves.Zona.PuertoInicial : "",
            !Ve(amigo.Preferencias.Actividad) ? ActividadSocial.Oculta
                : GrupoDe(id) is null ? ActividadSocial.Disponible : ActividadSocial.EnGrupo,
            enMundo?.Id ?? 0, enMundo?.Nivel ?? 0,
            enMundo is null ? "" : $"vocacion.{enMundo.Vocacion.ToString().ToLowerInvariant()}.nombre",
            0, "", _cuenta!.Notas.GetValueOrDefault(id, ""));
    }

    private void EnviarSocial()
    {
        var cuenta = _cuenta!;
        Enviar(MensajesSociales.Estado(new EstadoSocial(cuenta.Preferencias, cuenta.Amigos.Select(Amigo).ToList(),
            cuenta.Solicitudes.Select(s => new VistaSolicitudAmistad(s.Key, NombreDe(almacen.CuentaDe(s.Key)!), s.Value)).ToList())));
    }

    private void SolicitarAmistad(long id)
    {
        var otra = almacen.CuentaDe(id);
        var motivo = otra is null || !otra.Preferencias.PermitirSolicitudesAmistad ? Claves.Social.CuentaInvalida
            : id == Yo ? Claves.Social.MismaCuenta
            : _cuenta!.Amigos.Count >= 100 ? Claves.Social.MaximoAmigos
            : null;
        if (motivo is not null) { Rechazar(motivo); return; }
        if (!otra!.Amigos.Contains(Yo)) otra.Solicitudes[Yo] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Enviar(MensajesSociales.AccionConfirmada(Claves.Social.SolicitudProcesada));
        ConexionDe(id)?.EnviarSocial();
    }

    // ---- Tienda y fabricación

    private VistaTienda Tienda(Personaje yo) => new(almacen.Tendero.Id, "tienda_albor", Claves.Tienda.Titulo,
        SeVendenEnTienda.Select(id => new VistaArticuloTienda(id, Almacen.Catalogo[id].Valor)).ToList(),
        yo.Bolsa.Where(p => p.Puesta is null && SeCompranEnTienda.Contains(p.Articulo.Id))
            .Select(p => new VistaOfertaTienda(p.Articulo.Id, p.Id, p.Cantidad, Math.Max(1, p.Articulo.Valor / 2))).ToList(),
        yo.Monedas);

    private void Comerciar(Personaje yo, bool compra, PeticionTienda peticion)
    {
        var pieza = yo.Bolsa.FirstOrDefault(p => p.Id == peticion.PiezaId && p.Articulo.Id == peticion.ObjetoId && p.Puesta is null);
        var oferta = compra ? null : Tienda(yo).Compra.FirstOrDefault(o => o.PiezaId == peticion.PiezaId);
        var motivo = peticion.EntidadId != almacen.Tendero.Id || yo.Posicion.DistanciaEn(almacen.Tendero.Posicion) > 2
                ? Claves.Tienda.FueraDeAlcance
            : compra && !SeVendenEnTienda.Contains(peticion.ObjetoId) ? Claves.Tienda.NoLoVende
            : !compra && (oferta is null || pieza is null) ? Claves.Tienda.NoLoCompra
            : peticion.Cantidad < 1 || peticion.Cantidad > (compra ? 100 : pieza!.Cantidad) ? Claves.Tienda.CantidadInvalida
            : compra && !Almacen.Quitar(yo, "moneda", Almacen.Catalogo[peticion.ObjetoId].Valor * peticion.Cantidad)
                ? Claves.Tienda.SinMoneda
            : null;
        if (motivo is not null) { Rechazar(motivo); return; }
        if (compra) almacen.Dar(yo, peticion.ObjetoId, peticion.Cantidad);
        else
        {
            Almacen.Quitar(yo, pieza!, peticion.Cantidad);
            almacen.Dar(yo, "moneda", oferta!.PrecioUnitario * peticion.Cantidad);
        }
        Enviar(MensajesTienda.Vista(Tienda(yo)));
        EnviarInventario();
    }

    private static readonly VistaRecetaFabricacion Daga = new("daga_hierro", "objeto.daga_hierro.nombre", "herreria", 1, false,
        false, 0, 1, new EstadisticasPieza(4, 0, 0, 0, null), [new("lingote_hierro", 2)], []);

    private static VistaFabricacion Fabricacion(Personaje yo) => new(
        [new VistaProfesionFabricacion("herreria", "profesion.herreria.nombre", yo.NivelOficio, false)], [Daga], [], []);

    private ConfirmacionFabricacion Fabricar(Personaje yo, PeticionFabricacion peticion)
    {
        if (peticion.Operacion == OperacionFabricacion.Aprender && peticion.Id == Daga.ProfesionId && yo.NivelOficio == 0)
        {
            yo.NivelOficio = 1;
            return new(true, "fabricacion.aprendida");
        }
        if (peticion.Operacion != OperacionFabricacion.Pieza || peticion.Id != Daga.Id || peticion.Unidades < 1)
            return new(false, Claves.Interaccion.AccionNoDisponible);
        var motivo = ReglasMaestria.PuedeFabricar(yo.NivelOficio, false, Daga.NivelRequerido, Daga.ExigeMaestria);
        if (motivo != MotivoProfesion.Permitido)
            return new(false, $"fabricacion.error.{motivo.ToString().ToLowerInvariant()}");
        var ingrediente = Daga.Ingredientes[0];
        if (!Almacen.Quitar(yo, ingrediente.ObjetoId, ingrediente.Cantidad * peticion.Unidades))
            return new(false, "fabricacion.error.sinmateriales");
        var piezas = Enumerable.Range(0, peticion.Unidades).Select(_ => almacen.Dar(yo, Daga.Id, 1)).ToList();
        EnviarInventario();
        return new(true, "fabricacion.fabricada", piezas[0].Id, 0, ReglasFabricacion.Calcular(Daga.Base, []),
            [new(Daga.Id, peticion.Unidades)]);
    }

    // ---- Interacciones y encargos

    private static LineaExamen Linea(string clave, params ArgumentoExamen[] argumentos) => new(clave, argumentos);

    private void Examinar(Personaje yo, ObjetivoInteraccion objetivo)
    {
        var entidad = objetivo.Tipo == TipoObjetivoInteraccion.Entidad ? almacen.EntidadDe(objetivo.Id) : null;
        var pieza = objetivo.Tipo == TipoObjetivoInteraccion.ObjetoInventario ? yo.Bolsa.FirstOrDefault(p => p.Id == objetivo.Id)?.Articulo
            : objetivo.Tipo == TipoObjetivoInteraccion.ObjetoMundo
                ? almacen.Suelo.Where(o => o.Id == objetivo.Id).Select(o => Almacen.Catalogo[o.Linea.ObjetoId]).FirstOrDefault()
                : null;
        List<LineaExamen>? lineas = null;
        if (entidad is not null)
            lineas =
            [
                Linea(Claves.Interaccion.FormatoNombre, entidad.Nombre.Contains('.') ? ArgumentoExamen.Clave(entidad.Nombre) : ArgumentoExamen.DeUsuario(entidad.Nombre)),
                Linea(Claves.Interaccion.FormatoSalud, ArgumentoExamen.Clave(entidad.Vida * 3 >= entidad.VidaMaxima * 2 ? Claves.Interaccion.SaludIntacta
                    : entidad.Vida * 3 >= entidad.VidaMaxima ? Claves.Interaccion.SaludHerida : Claves.Interaccion.SaludMalherida)),
            ];
        else if (pieza is not null)
            lineas =
            [
                Linea(Claves.Interaccion.FormatoNombre, ArgumentoExamen.Clave($"objeto.{pieza.Id}.nombre")),
                Linea(Claves.Interaccion.FormatoClase, ArgumentoExamen.Clave($"contenedor.categoria.{pieza.Clase.ToString().ToLowerInvariant()}")),
                Linea(Claves.Interaccion.FormatoPeso, ArgumentoExamen.DeNumero(pieza.Peso / 10)), // en las unidades de la bolsa
                Linea(Claves.Interaccion.FormatoValor, ArgumentoExamen.DeNumero(pieza.Valor)),
            ];
        else if (objetivo.Tipo == TipoObjetivoInteraccion.Casilla && Almacen.Mapa.Contiene(objetivo.Posicion))
            lineas =
            [
                Linea(Claves.Interaccion.FormatoCasilla, ArgumentoExamen.DeNumero(objetivo.Posicion.X), ArgumentoExamen.DeNumero(objetivo.Posicion.Y)),
                Linea(Claves.Interaccion.FormatoTerreno, ArgumentoExamen.Clave(Almacen.Mapa.EsTransitable(objetivo.Posicion)
                    ? Claves.Interaccion.TerrenoTransitable : Claves.Interaccion.TerrenoBloqueado)),
            ];
        if (entidad is not null && entidad.Id == almacen.Tendero.Id) lineas!.Add(Linea(Claves.Tienda.Comerciar));
        if (lineas is null) Rechazar(Claves.Interaccion.NoExiste);
        else Enviar(MensajesInteracciones.Examen(new VistaExamen(objetivo.Tipo, lineas)));
    }

    private void Interactuar(Personaje yo, PeticionInteraccion peticion, bool confirmada)
    {
        var objetivo = peticion.Objetivo;
        var pieza = objetivo.Tipo == TipoObjetivoInteraccion.ObjetoInventario ? yo.Bolsa.FirstOrDefault(p => p.Id == objetivo.Id) : null;
        var enSuelo = objetivo.Tipo == TipoObjetivoInteraccion.ObjetoMundo ? almacen.Suelo.FirstOrDefault(o => o.Id == objetivo.Id) : null;
        var (aceptada, clave) = (true, Claves.Interaccion.AccionCompletada);
        switch (peticion.Accion)
        {
            case AccionInteraccion.Usar when objetivo.Tipo == TipoObjetivoInteraccion.Entidad && objetivo.Id == almacen.Tendero.Id:
                if (yo.Posicion.DistanciaEn(almacen.Tendero.Posicion) > 2) (aceptada, clave) = (false, Claves.Interaccion.FueraDeAlcance);
                else
                {
                    Enviar(MensajesTienda.Vista(Tienda(yo)));
                    clave = Claves.Tienda.Abierta;
                }
                break;
            case AccionInteraccion.Usar when objetivo.Tipo == TipoObjetivoInteraccion.Casilla && PasoDeEncargo(yo) is { } paso
                && Almacen.ObjetivosEncargo[paso] is { Encuentro: false } meta && meta.Zona == yo.Zona && meta.Punto == objetivo.Posicion:
                if (!AlcanceInteraccion.AlcanzaAccion(yo.Posicion, objetivo.Posicion)) (aceptada, clave) = (false, Claves.Interaccion.FueraDeAlcance);
                else AvanzarEncargo(yo);
                break;
            case AccionInteraccion.Usar when pieza?.Articulo.Clase == ClaseObjeto.Consumible:
                Almacen.Quitar(yo, pieza, 1);
                yo.Vida = Math.Min(yo.VidaMaxima, yo.Vida + 30);
                EnviarEstado();
                EnviarInventario();
                break;
            case AccionInteraccion.Abrir when pieza?.Articulo.Capacidad > 0:
                EnviarContenedor(yo, pieza.Id);
                break;
            case AccionInteraccion.Cerrar:
                break;
            case AccionInteraccion.Mover when pieza is not null:
                aceptada = MoverAContenedor(yo, pieza.Id, peticion.ContenedorDestinoId, peticion.Cantidad);
                clave = aceptada ? clave : Claves.Interaccion.EstadoInvalido;
                break;
            case AccionInteraccion.Recoger when enSuelo is not null:
                if (yo.Posicion.DistanciaEn(enSuelo.Posicion) > 1) { (aceptada, clave) = (false, Claves.Interaccion.FueraDeAlcance); break; }
                almacen.Suelo.Remove(enSuelo);
                almacen.Dar(yo, enSuelo.Linea.ObjetoId, enSuelo.Linea.Cantidad);
                Difundir(MensajesObjetosSuelo.Cambio(TipoCambioSuelo.Baja, enSuelo));
                EnviarInventario();
                break;
            case AccionInteraccion.Soltar when pieza is not null:
                if (pieza.Puesta is not null || peticion.Cantidad < 1 || peticion.Cantidad > pieza.Cantidad
                    || yo.Bolsa.Any(p => p.ContenedorId == pieza.Id))
                {
                    (aceptada, clave) = (false, Claves.Interaccion.EstadoInvalido);
                    break;
                }
                // En la casilla de lo que diga la petición (casilla, objeto del suelo o entidad; si no, la propia), al alcance de la mano.
                var secundario = peticion.ObjetivoSecundario;
                var casilla = secundario.Tipo switch
                {
                    TipoObjetivoInteraccion.Casilla or TipoObjetivoInteraccion.ObjetoMundo => secundario.Posicion,
                    TipoObjetivoInteraccion.Entidad => almacen.EntidadDe(secundario.Id)?.Posicion ?? yo.Posicion,
                    _ => yo.Posicion,
                };
                if (!AlcanceInteraccion.AlcanzaAccion(yo.Posicion, casilla))
                {
                    (aceptada, clave) = (false, Claves.Interaccion.FueraDeAlcance);
                    break;
                }
                if (!confirmada && pieza.Articulo.Valor * peticion.Cantidad >= 20)
                {
                    _confirmacion = (Guid.NewGuid().ToString("N"), peticion);
                    Enviar(MensajesInteracciones.PedirConfirmacion(new(_confirmacion.Value.Token, peticion.Accion,
                        Claves.Interaccion.ConfirmarSoltarValioso)));
                    return;
                }
                var soltado = new ObjetoSueloVista(almacen.NuevoId(), yo.Zona, casilla, pieza.Linea with { Cantidad = peticion.Cantidad, Equipados = 0 });
                Almacen.Quitar(yo, pieza, peticion.Cantidad);
                almacen.Suelo.Add(soltado);
                Difundir(MensajesObjetosSuelo.Cambio(TipoCambioSuelo.Alta, soltado));
                EnviarInventario();
                break;
            default:
                (aceptada, clave) = (false, Claves.Interaccion.AccionNoDisponible);
                break;
        }
        Enviar(MensajesInteracciones.Resultado(new(peticion.Accion, aceptada, aceptada && peticion.Accion != AccionInteraccion.Cerrar, clave)));
    }

    /// <summary>El paso en curso del encargo aceptado y aún sin cumplir; null si no lo hay.</summary>
    private static int? PasoDeEncargo(Personaje yo) => yo.Misiones.FirstOrDefault(m => m.Id == Encargo && m.Paso < m.Total)?.Paso;

    /// <summary>Cumple el paso en curso del encargo: pasa al siguiente objetivo de su ficha.</summary>
    private void AvanzarEncargo(Personaje yo)
    {
        var indice = yo.Misiones.FindIndex(m => m.Id == Encargo && m.Paso < m.Total);
        var mision = yo.Misiones[indice];
        yo.Misiones[indice] = mision with { Paso = mision.Paso + 1, ObjetivoClave = $"mision.{Encargo}.objetivo{Math.Min(mision.Paso + 2, mision.Total)}" };
        EnviarMisiones();
    }

    private void EnviarMisiones()
    {
        var yo = Personaje!;
        var aceptables = yo.Misiones.Any(m => m.Id == Encargo) || yo.MisionesHechas.Contains(Encargo) ? [] : new[] { Encargo };
        Enviar(MensajesMisiones.Estado(new EstadoMisiones(yo.Misiones.ToList(), aceptables)));
    }

    /// <summary>El encargo del tendero: se acepta, avanza por los objetivos de su ficha y se entrega a cambio de lo que ésta promete.</summary>
    private void UsarEncargo(Personaje yo, PeticionInteraccion peticion)
    {
        var activa = yo.Misiones.FirstOrDefault(m => m.Id == peticion.MisionId);
        var cerca = peticion.Objetivo.Id == almacen.Tendero.Id && yo.Posicion.DistanciaEn(almacen.Tendero.Posicion) <= 2;
        var (aceptada, clave) = (true, Claves.EncargoNpc.AceptarUno);
        if (!cerca) (aceptada, clave) = (false, Claves.Interaccion.FueraDeAlcance);
        else if (peticion.MisionId != Encargo) (aceptada, clave) = (false, Claves.Interaccion.SinRegla);
        else if (activa is null && !yo.MisionesHechas.Contains(Encargo))
            yo.Misiones.Add(new VistaMision(Encargo, "capitana_puerto", "mision.espadin.nombre", "mision.espadin.objetivo1", 0,
                Almacen.ObjetivosEncargo.Length, false));
        else if (activa is { Completada: false } && activa.Paso >= activa.Total)
        {
            yo.Misiones[yo.Misiones.IndexOf(activa)] = activa with { Completada = true };
            yo.MisionesHechas.Add(Encargo);
            yo.Experiencia += Almacen.FichaEncargo.GetProperty("experiencia").GetInt64();
            foreach (var recompensa in Almacen.FichaEncargo.GetProperty("recompensas").EnumerateArray())
                almacen.Dar(yo, recompensa.GetProperty("objetoId").GetString()!, recompensa.GetProperty("cantidad").GetInt64());
            EnviarEstado();
            EnviarInventario();
            clave = Claves.EncargoNpc.EntregarUno;
        }
        else (aceptada, clave) = (false, Claves.Interaccion.EstadoInvalido);
        EnviarMisiones();
        Enviar(MensajesInteracciones.Resultado(new(AccionInteraccion.Usar, aceptada, aceptada, clave)));
    }
}
