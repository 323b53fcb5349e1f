// Suplente del servidor de juego: las peticiones de gremio (FuncionJuego.Gremios), solo con un perfil que las trae.
// Cada una se lee y se responde con MensajesGremios, del almacén; un rechazo lleva el motivo de su regla.
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Gremios;
using MelviVia.Reglas.Protocolo;
using Motivo = MelviVia.Reglas.Protocolo.MotivoOperacionGremio;

namespace MelviVia.Servidor;

internal sealed partial class Conexion
{
    private static readonly PermisosRangoGremio TodosLosPermisos = new(true, true, true, true);
    private static readonly TimeSpan VigenciaInvitacion = TimeSpan.FromDays(3);

    private Gremio? GremioDe(Personaje personaje) => almacen.Gremios.FirstOrDefault(g => g.Miembros.ContainsKey(personaje.Id));

    private string NombrePersonaje(long personajeId) => almacen.PersonajePorId(personajeId)?.Nombre ?? "";

    private static VistaFichaGremio Ficha(Gremio g, Func<long, string> nombre) => new(g.Id, g.Identidad, g.Nombre, g.CreadoEn, g.Lider,
        g.Miembros.Select(m => new VistaMiembroGremio(m.Key, nombre(m.Key), m.Value.Rango,
            g.Rangos.First(r => r.Id == m.Value.Rango).Nombre, m.Value.Ingreso)).ToList());

    private static VistaExistenciaAlmacenGremio Existencia(Gremio g, Apartada e)
    {
        var pieza = e.Pieza;
        var unica = !pieza.Articulo.SeApila;
        return new(pieza.Id, g.Id, pieza.Articulo.Id, pieza.Cantidad, unica ? pieza.Id : null, "", null,
            pieza.Articulo.Durabilidad > 0 ? pieza.Durabilidad : null, pieza.Articulo.Durabilidad > 0 ? pieza.Articulo.Durabilidad : null,
            (short)pieza.Mejora, 0, e.Desde, e.Desde);
    }

    private void AtenderGremio(Personaje yo, PeticionGremio peticion)
    {
        var ahora = DateTimeOffset.UtcNow;
        var propio = GremioDe(yo);
        switch (peticion)
        {
            case PeticionConsultaGremio consulta:
                ConsultarGremio(yo, consulta.Consulta, consulta.GremioId == 0 ? propio : almacen.Gremios.FirstOrDefault(g => g.Id == consulta.GremioId));
                return;
            case PeticionLimitesGremio consulta:
            {
                var motivo = propio is null || propio.Id != consulta.GremioId ? Motivo.PersonajeNoPerteneceAlGremio
                    : propio.Rangos.All(r => r.Id != consulta.RangoId) ? Motivo.RangoNoEncontrado : Motivo.Permitida;
                Enviar(MensajesGremios.Limites(new(motivo, motivo != Motivo.Permitida ? []
                    : propio!.Limites.Values.Where(l => l.RangoId == consulta.RangoId).ToList())));
                return;
            }
            case PeticionInvitacionesGremio:
                Enviar(MensajesGremios.Invitaciones(new(Motivo.Permitida,
                [
                    .. from g in almacen.Gremios
                       where g.Invitaciones.ContainsKey(yo.Id)
                       let i = g.Invitaciones[yo.Id]
                       where i.Caduca > ahora
                       select new VistaInvitacionGremio(g.Id, g.Identidad, g.Nombre, i.Por, NombrePersonaje(i.Por), i.Rango,
                           g.Rangos.First(r => r.Id == i.Rango).Nombre, i.Creada, i.Caduca),
                ])));
                return;
        }
        var (operacion, gremioId) = (OperacionGremio.Crear, propio?.Id ?? 0);
        var motivoOperacion = Motivo.Permitida;
        void Resolver(OperacionGremio op, Motivo motivo) => (operacion, motivoOperacion) = (op, motivo);
        // Lo que no es crear ni responder a una invitación pide ser miembro del gremio nombrado.
        var ajeno = peticion is not PeticionCrearGremio and not PeticionAccionGremio { Accion: AccionGremio.AceptarInvitacion or AccionGremio.RechazarInvitacion }
            && (propio is null || propio.Id != GremioPedido(peticion));
        var rango = propio?.Rangos.FirstOrDefault(r => r.Id == propio.Miembros[yo.Id].Rango);
        var lider = propio?.Lider == yo.Id;
        switch (peticion)
        {
            case PeticionCrearGremio p:
            {
                var nombre = p.Nombre.Trim();
                Resolver(OperacionGremio.Crear, propio is not null ? Motivo.YaPerteneceAGremio
                    : nombre.Length == 0 ? Motivo.NombreInvalido
                    : almacen.Gremios.Any(g => ReglasNombre.Normalizar(g.Nombre) == ReglasNombre.Normalizar(nombre)) ? Motivo.NombreYaUsado
                    : Motivo.Permitida);
                if (motivoOperacion != Motivo.Permitida) break;
                var gremio = new Gremio { Id = almacen.NuevoId(), Nombre = nombre, Lider = yo.Id };
                gremio.Rangos.Add(new(gremio.Id, almacen.NuevoId(), "Líder", TodosLosPermisos, ahora));
                gremio.Miembros[yo.Id] = (gremio.Rangos[0].Id, ahora);
                almacen.Gremios.Add(gremio);
                gremioId = gremio.Id;
                break;
            }
            case PeticionAccionGremio { Accion: AccionGremio.AceptarInvitacion or AccionGremio.RechazarInvitacion } p:
            {
                var gremio = almacen.Gremios.FirstOrDefault(g => g.Id == p.GremioId);
                var acepta = p.Accion == AccionGremio.AceptarInvitacion;
                var invitacion = gremio?.Invitaciones.GetValueOrDefault(yo.Id);
                Resolver(acepta ? OperacionGremio.AceptarInvitacion : OperacionGremio.RechazarInvitacion,
                    gremio is null ? Motivo.GremioNoEncontrado
                    : invitacion is null || invitacion.Value.Por == 0 ? Motivo.InvitacionNoEncontrada
                    : invitacion.Value.Caduca <= ahora ? Motivo.InvitacionCaducada
                    : acepta && propio is not null ? Motivo.YaPerteneceAGremio
                    : Motivo.Permitida);
                gremioId = p.GremioId;
                if (motivoOperacion != Motivo.Permitida) break;
                gremio!.Invitaciones.Remove(yo.Id);
                if (acepta) gremio.Miembros[yo.Id] = (invitacion!.Value.Rango, ahora);
                break;
            }
            case PeticionAccionGremio p:
                Resolver(p.Accion == AccionGremio.Disolver ? OperacionGremio.Disolver : OperacionGremio.Salir,
                    ajeno ? Motivo.PersonajeNoPerteneceAlGremio
                    : p.Accion == AccionGremio.Disolver && !lider ? Motivo.SoloLiderPuedeDisolver
                    : p.Accion == AccionGremio.Disolver && propio!.Existencias.Count > 0 ? Motivo.AlmacenNoVacio
                    : p.Accion == AccionGremio.Salir && lider ? Motivo.LiderDebeTraspasarAntes
                    : Motivo.Permitida);
                if (motivoOperacion != Motivo.Permitida) break;
                if (p.Accion == AccionGremio.Disolver) almacen.Gremios.Remove(propio!);
                else propio!.Miembros.Remove(yo.Id);
                break;
            case PeticionAccionMiembroGremio p:
            {
                var expulsa = p.Accion == AccionMiembroGremio.Expulsar;
                var miembro = propio?.Miembros.ContainsKey(p.MiembroId) == true;
                Resolver(expulsa ? OperacionGremio.Expulsar : OperacionGremio.TraspasarLiderazgo,
                    ajeno ? Motivo.PersonajeNoPerteneceAlGremio
                    : expulsa && (rango!.Permisos.PuedeExpulsar != true || p.MiembroId == propio!.Lider) ? Motivo.SinPermisoExpulsar
                    : expulsa && !miembro ? Motivo.MiembroNoEncontrado
                    : !expulsa && !lider ? Motivo.SoloLiderActualPuedeTraspasar
                    : !expulsa && (!miembro || p.MiembroId == yo.Id) ? Motivo.NuevoLiderNoEsMiembro
                    : Motivo.Permitida);
                if (motivoOperacion != Motivo.Permitida) break;
                if (expulsa) propio!.Miembros.Remove(p.MiembroId);
                else
                {
                    // El nuevo líder toma el rango del líder y el anterior, el suyo.
                    var (suyo, mio) = (propio!.Miembros[p.MiembroId], propio.Miembros[yo.Id]);
                    (propio.Miembros[p.MiembroId], propio.Miembros[yo.Id], propio.Lider) = (suyo with { Rango = mio.Rango }, mio with { Rango = suyo.Rango }, p.MiembroId);
                }
                break;
            }
            case PeticionAsignacionRangoGremio { Accion: AccionAsignacionRangoGremio.CambiarRango } p:
                Resolver(OperacionGremio.CambiarRangoMiembro, ajeno ? Motivo.PersonajeNoPerteneceAlGremio
                    : !lider ? Motivo.SoloLiderPuedeAdministrarRangos
                    : !propio!.Miembros.ContainsKey(p.MiembroId) ? Motivo.MiembroNoEncontrado
                    : p.MiembroId == propio.Lider ? Motivo.LiderDebeTraspasarAntes
                    : propio.Rangos.All(r => r.Id != p.RangoId) ? Motivo.RangoNoEncontrado
                    : p.RangoId == propio.RangoLider ? Motivo.RangoSuperiorAlInvitador
                    : Motivo.Permitida);
                if (motivoOperacion == Motivo.Permitida) propio!.Miembros[p.MiembroId] = propio.Miembros[p.MiembroId] with { Rango = p.RangoId };
                break;
            case PeticionAsignacionRangoGremio p:
            {
                // Se invita a un personaje por su id o, a la vista, por el id de su entidad (la cuenta).
                var invitado = p.Accion == AccionAsignacionRangoGremio.Invitar ? almacen.PersonajePorId(p.MiembroId)
                    : almacen.PersonajeDe(p.MiembroId) is { } visto && visto.Zona == yo.Zona ? visto : null;
                var ofrecido = propio?.Rangos.FirstOrDefault(r => r.Id == p.RangoId);
                Resolver(OperacionGremio.Invitar, ajeno ? Motivo.PersonajeNoPerteneceAlGremio
                    : rango!.Permisos.PuedeInvitar != true ? Motivo.SinPermisoInvitar
                    : invitado is null ? Motivo.IdentificadorInvalido
                    : invitado == yo ? Motivo.InvitacionPropia
                    : GremioDe(invitado) is not null ? Motivo.InvitadoYaPerteneceAGremio
                    : ofrecido is null ? Motivo.RangoNoEncontrado
                    : ofrecido.Id == propio!.RangoLider || !lider && !Contenidos(ofrecido.Permisos, rango.Permisos)
                        ? Motivo.RangoSuperiorAlInvitador
                    : Motivo.Permitida);
                if (motivoOperacion == Motivo.Permitida) propio!.Invitaciones[invitado!.Id] = (yo.Id, p.RangoId, ahora, ahora + VigenciaInvitacion);
                break;
            }
            case PeticionCrearRangoGremio or PeticionCambiarNombreRangoGremio or PeticionCambiarPermisosRangoGremio
                or PeticionEliminarRangoGremio:
                GestionarRango(peticion, propio, ajeno, lider, Resolver);
                break;
            case PeticionConfigurarLimiteGremio or PeticionQuitarLimiteGremio:
                GestionarLimite(peticion, propio, ajeno, lider, Resolver);
                break;
            case PeticionTransferenciaAlmacenGremio p:
                TransferirAlmacen(yo, p, propio, ajeno, rango, Resolver);
                break;
        }
        Enviar(MensajesGremios.Resultado(new(operacion, motivoOperacion, gremioId)));
    }

    private static long GremioPedido(PeticionGremio peticion) => peticion switch
    {
        PeticionAccionGremio p => p.GremioId,
        PeticionAccionMiembroGremio p => p.GremioId,
        PeticionAsignacionRangoGremio p => p.GremioId,
        PeticionCrearRangoGremio p => p.GremioId,
        PeticionCambiarNombreRangoGremio p => p.GremioId,
        PeticionCambiarPermisosRangoGremio p => p.GremioId,
        PeticionEliminarRangoGremio p => p.GremioId,
        PeticionConfigurarLimiteGremio p => p.GremioId,
        PeticionQuitarLimiteGremio p => p.GremioId,
        PeticionTransferenciaAlmacenGremio p => p.GremioId,
        _ => 0,
    };

    /// <summary>¿Concede el rango ofrecido solo permisos que el propio ya tiene?</summary>
    private static bool Contenidos(PermisosRangoGremio ofrecidos, PermisosRangoGremio propios) =>
        (!ofrecidos.PuedeInvitar || propios.PuedeInvitar) && (!ofrecidos.PuedeExpulsar || propios.PuedeExpulsar)
        && (!ofrecidos.PuedePublicarAnuncios || propios.PuedePublicarAnuncios) && (!ofrecidos.PuedeDeclararGuerras || propios.PuedeDeclararGuerras);

    /// <summary>La ficha y los rangos los ve cualquiera; el almacén, sus miembros y quien tiene invitación.</summary>
    private void ConsultarGremio(Personaje yo, ConsultaGremio consulta, Gremio? gremio)
    {
        var motivo = gremio is null ? Motivo.GremioNoEncontrado
            : consulta == ConsultaGremio.Existencias && !gremio.Miembros.ContainsKey(yo.Id) && !gremio.Invitaciones.ContainsKey(yo.Id)
                ? Motivo.PersonajeNoPerteneceAlGremio
            : Motivo.Permitida;
        var visible = motivo == Motivo.Permitida;
        Enviar(consulta switch
        {
            ConsultaGremio.Ficha => MensajesGremios.Ficha(new(motivo, visible ? Ficha(gremio!, NombrePersonaje) : null)),
            ConsultaGremio.Rangos => MensajesGremios.Rangos(new(motivo, visible ? gremio!.Rangos.ToList() : [])),
            _ => MensajesGremios.Existencias(new(motivo, visible ? gremio!.Existencias.Select(e => Existencia(gremio, e)).ToList() : [])),
        });
    }

    private void GestionarRango(PeticionGremio peticion, Gremio? gremio, bool ajeno, bool lider, Action<OperacionGremio, Motivo> resolver)
    {
        var (operacion, rangoId, nombre) = peticion switch
        {
            PeticionCrearRangoGremio p => (OperacionGremio.CrearRango, 0L, p.Nombre.Trim()),
            PeticionCambiarNombreRangoGremio p => (OperacionGremio.CambiarNombreRango, p.RangoId, p.Nombre.Trim()),
            PeticionCambiarPermisosRangoGremio p => (OperacionGremio.CambiarPermisosRango, p.RangoId, (string?)null),
            PeticionEliminarRangoGremio p => (OperacionGremio.EliminarRango, p.RangoId, null),
            _ => throw new ArgumentOutOfRangeException(nameof(peticion)),
        };
        var indice = gremio?.Rangos.FindIndex(r => r.Id == rangoId) ?? -1;
        var motivo = ajeno ? Motivo.PersonajeNoPerteneceAlGremio
            : !lider ? Motivo.SoloLiderPuedeAdministrarRangos
            : operacion != OperacionGremio.CrearRango && indice < 0 ? Motivo.RangoNoEncontrado
            : nombre?.Length == 0 ? Motivo.NombreRangoInvalido
            : nombre is not null && gremio!.Rangos.Any(r => r.Id != rangoId && ReglasNombre.Normalizar(r.Nombre) == ReglasNombre.Normalizar(nombre))
                ? Motivo.NombreRangoYaUsado
            : operacion == OperacionGremio.EliminarRango && (gremio!.Miembros.Values.Any(m => m.Rango == rangoId)
                || gremio.Invitaciones.Values.Any(i => i.Rango == rangoId)) ? Motivo.RangoEnUso
            : Motivo.Permitida;
        resolver(operacion, motivo);
        if (motivo != Motivo.Permitida) return;
        switch (peticion)
        {
            case PeticionCrearRangoGremio p:
                gremio!.Rangos.Add(new(gremio.Id, almacen.NuevoId(), nombre!, p.Permisos, DateTimeOffset.UtcNow));
                break;
            case PeticionCambiarNombreRangoGremio:
                gremio!.Rangos[indice] = gremio.Rangos[indice] with { Nombre = nombre! };
                break;
            case PeticionCambiarPermisosRangoGremio p:
                gremio!.Rangos[indice] = gremio.Rangos[indice] with { Permisos = p.Permisos };
                break;
            default:
                gremio!.Rangos.RemoveAt(indice);
                foreach (var clave in gremio.Limites.Keys.Where(k => k.Rango == rangoId).ToList()) gremio.Limites.Remove(clave);
                break;
        }
    }

    private static void GestionarLimite(PeticionGremio peticion, Gremio? gremio, bool ajeno, bool lider, Action<OperacionGremio, Motivo> resolver)
    {
        var (operacion, rangoId, objeto, limite) = peticion switch
        {
            PeticionConfigurarLimiteGremio { Accion: AccionConfiguracionLimiteGremio.Declarar } p =>
                (OperacionGremio.DeclararLimiteRetirada, p.RangoId, p.Limite.ObjetoId, p.Limite),
            PeticionConfigurarLimiteGremio p => (OperacionGremio.CambiarLimiteRetirada, p.RangoId, p.Limite.ObjetoId, p.Limite),
            PeticionQuitarLimiteGremio p => (OperacionGremio.QuitarLimiteRetirada, p.RangoId, p.ObjetoId, (LimiteRetiradaGremio?)null),
            _ => throw new ArgumentOutOfRangeException(nameof(peticion)),
        };
        var existe = gremio?.Limites.ContainsKey((rangoId, objeto)) == true;
        var motivo = ajeno ? Motivo.PersonajeNoPerteneceAlGremio
            : !lider ? Motivo.SoloLiderPuedeAdministrarRangos
            : gremio!.Rangos.All(r => r.Id != rangoId) ? Motivo.RangoNoEncontrado
            : objeto.Trim().Length == 0 ? Motivo.ObjetoInvalido
            : !Almacen.Catalogo.ContainsKey(objeto) ? Motivo.ObjetoNoEncontrado
            : limite?.CantidadMaxima <= 0 ? Motivo.CantidadInvalida
            : limite?.Periodo <= TimeSpan.Zero ? Motivo.PeriodoInvalido
            : operacion == OperacionGremio.DeclararLimiteRetirada && existe ? Motivo.LimiteRetiradaYaDeclarado
            : operacion != OperacionGremio.DeclararLimiteRetirada && !existe ? Motivo.LimiteRetiradaNoEncontrado
            : Motivo.Permitida;
        resolver(operacion, motivo);
        if (motivo != Motivo.Permitida) return;
        if (limite is null) gremio!.Limites.Remove((rangoId, objeto));
        else gremio!.Limites[(rangoId, objeto)] = new(gremio.Id, rangoId, objeto, limite.CantidadMaxima, limite.Periodo);
    }

    /// <summary>Depositar saca de la bolsa al almacén; retirar devuelve a la bolsa dentro del límite del rango
    /// (<see cref="ReglasGremios.PuedeRetirar"/>, con lo ya retirado en el periodo). La bolsa cambiada se manda.</summary>
    private void TransferirAlmacen(Personaje yo, PeticionTransferenciaAlmacenGremio p, Gremio? gremio, bool ajeno, VistaRangoGremio? rango,
        Action<OperacionGremio, Motivo> resolver)
    {
        var ahora = DateTimeOffset.UtcNow;
        if (p.Accion == AccionTransferenciaAlmacenGremio.Depositar)
        {
            var pieza = yo.Bolsa.FirstOrDefault(b => b.Id == p.ExistenciaId);
            var motivo = ajeno ? Motivo.PersonajeNoPerteneceAlGremio
                : pieza is null ? Motivo.InstanciaNoEncontrada
                : yo.Bolsa.Any(b => b.ContenedorId == pieza.Id) ? Motivo.ContenedorNoAdmitido
                : p.Cantidad <= 0 ? Motivo.CantidadInvalida
                : pieza.Puesta is not null || p.Cantidad > pieza.Cantidad ? Motivo.CantidadNoDisponible
                : Motivo.Permitida;
            resolver(OperacionGremio.DepositarAlmacen, motivo);
            if (motivo != Motivo.Permitida) return;
            var apartada = almacen.Apartar(yo, pieza!, p.Cantidad);
            // Lo que se apila se suma a su existencia; una pieza única es una existencia propia.
            if (apartada.Pieza.Articulo is { SeApila: true } articulo
                && gremio!.Existencias.FirstOrDefault(e => e.Pieza.Articulo == articulo) is { } misma)
                misma.Pieza.Cantidad += apartada.Pieza.Cantidad;
            else gremio!.Existencias.Add(new Apartada { Pieza = apartada.Pieza });
        }
        else
        {
            var existencia = gremio?.Existencias.FirstOrDefault(e => e.Pieza.Id == p.ExistenciaId);
            var objeto = existencia?.Pieza.Articulo.Id ?? "";
            var limite = rango is null ? null : gremio!.Limites.GetValueOrDefault((rango.Id, objeto));
            var retirado = limite is null ? 0 : gremio!.Retiradas
                .Where(r => r.Personaje == yo.Id && r.Objeto == objeto && r.Cuando > ahora - limite.Periodo).Sum(r => r.Cantidad);
            var motivo = ajeno ? Motivo.PersonajeNoPerteneceAlGremio
                : existencia is null ? Motivo.ExistenciaNoEncontrada
                : ReglasGremios.PuedeRetirar(limite is null ? null : new(objeto, limite.CantidadMaxima, limite.Periodo), retirado, p.Cantidad) switch
                {
                    MotivoRetiradaGremio.Permitida => p.Cantidad > existencia.Pieza.Cantidad ? Motivo.CantidadNoDisponible : Motivo.Permitida,
                    MotivoRetiradaGremio.CantidadInvalida => Motivo.CantidadInvalida,
                    MotivoRetiradaGremio.SinPermiso => Motivo.SinPermisoRetirar,
                    MotivoRetiradaGremio.LimiteAgotado => Motivo.LimiteAgotado,
                    _ => Motivo.PeriodoInvalido,
                };
            resolver(OperacionGremio.RetirarAlmacen, motivo);
            if (motivo != Motivo.Permitida) return;
            if (almacen.Devolver(yo, existencia!, p.Cantidad)) gremio!.Existencias.Remove(existencia!);
            gremio!.Retiradas.Add((yo.Id, objeto, p.Cantidad, ahora));
        }
        EnviarInventario();
    }
}
