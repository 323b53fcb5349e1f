// Suplente del servidor de juego: las peticiones de vivienda (FuncionJuego.Vivienda), solo con un perfil que las trae.
// Cada una se lee y se responde con MensajesVivienda, del almacén; las colocaciones pasan por ReglasVivienda y un rechazo
// lleva el motivo de su regla.
using MelviVia.Reglas.Protocolo;
using MelviVia.Reglas.Vivienda;
using Motivo = MelviVia.Reglas.Protocolo.MotivoOperacionVivienda;

namespace MelviVia.Servidor;

internal sealed partial class Conexion
{
    /// <summary>La casa en la que está el personaje de esta conexión; 0, ninguna.</summary>
    private long _viviendaDentro;

    private Vivienda? ViviendaPorId(long id) => almacen.Viviendas.FirstOrDefault(v => v.Id == id);

    /// <summary>La casa la administra su dueño o, si es una sede, el líder de su gremio.</summary>
    private bool Administra(Vivienda v, Personaje yo) => v.Personaje == yo.Id || v.Gremio is { } g && GremioDe(yo) is { } propio && propio.Id == g && propio.Lider == yo.Id;

    private Motivo SinAdministrar(Vivienda v) => v.Gremio is null ? Motivo.SoloPropietarioPuedeAdministrar : Motivo.SoloLiderPuedeAdministrarSede;

    /// <summary>Quien administra puede todo; a una sede entran sus miembros; los demás, con un permiso de esa acción
    /// (si su alcance es una zona o una colocación, la de la petición).</summary>
    private bool Puede(Vivienda v, Personaje yo, AccionPermisoViviendaProtocolo accion, string? zona = null, long colocacion = 0)
    {
        var gremio = GremioDe(yo)?.Id;
        return Administra(v, yo) || accion == AccionPermisoViviendaProtocolo.Entrar && v.Gremio is { } g && g == gremio
            || v.Permisos.Any(p => p.Accion == accion && (p.SujetoPersonajeId == yo.Id || p.SujetoGremioId is { } sujeto && sujeto == gremio)
                && (p.Alcance != AlcancePermisoViviendaProtocolo.Area || p.ZonaId == zona)
                && (p.Alcance != AlcancePermisoViviendaProtocolo.Colocacion || p.ColocacionId == colocacion));
    }

    private string NombrePropietario(Vivienda v) => v.Gremio is { } g
        ? almacen.Gremios.FirstOrDefault(x => x.Id == g)?.Nombre ?? "" : NombrePersonaje(v.Personaje ?? 0);

    private VistaViviendaPublica Publica(Vivienda v) => new(v.Id, v.Identidad, Almacen.PlantillaCasa, v.Puerta,
        v.Gremio is null ? UsoViviendaProtocolo.Personal : UsoViviendaProtocolo.SedeGremio, v.Tipo, v.Personaje, v.Gremio,
        NombrePropietario(v), v.CreadaEn);

    private VistaVivienda Propia(Vivienda v)
    {
        var (p, pago) = (Publica(v), Pago(v));
        return new(p.Id, p.Identidad, p.PlantillaId, p.PuertaId, p.Uso, p.Tipo, p.PropietarioPersonajeId, p.PropietarioGremioId,
            p.NombrePropietario, p.CreadaEn, p.CreadaEn, pago.MantenimientoPagadoHasta, pago.EstadoCumplimiento, pago.IncumplimientoDesde, null, 0);
    }

    private static VistaEstadoPagoVivienda Pago(Vivienda v)
    {
        var impago = v.PagadaHasta < DateTimeOffset.UtcNow;
        return new(v.Id, v.Tipo, v.PagadaHasta, impago ? EstadoCumplimientoViviendaProtocolo.GraciaImpago : EstadoCumplimientoViviendaProtocolo.AlDia,
            impago ? v.PagadaHasta : null, null, 0);
    }

    private static VistaInteriorVivienda Interior(Vivienda v) => new(v.Id, Almacen.PlantillaCasa, 0, Almacen.InteriorCasa,
        Almacen.EntradaCasa, Almacen.SalidaCasa, v.Colocaciones.Select(c => c.Vista with { Cantidad = c.Apartada.Pieza.Cantidad }).ToList(), []);

    private static ColocacionVivienda ComoRegla(VistaColocacionVivienda c) => new(c.Id.ToString(), c.Categoria,
        [new OcupacionCasillaVivienda(new(c.PosX, c.PosY), c.OcupacionCasilla, c.BloqueaPaso, c.ZonaId)], c.EmiteLuz);

    /// <summary><see cref="ReglasVivienda.ValidarColocacion"/> con la plantilla de la casa; sus motivos tienen el mismo
    /// nombre en <see cref="MotivoOperacionVivienda"/>.</summary>
    private static Motivo Validar(Vivienda v, VistaColocacionVivienda candidata) =>
        ReglasVivienda.ValidarColocacion(Almacen.ColocacionCasa, v.Colocaciones.Where(c => c.Vista.Id != candidata.Id).Select(c => ComoRegla(c.Vista)).ToList(),
            ComoRegla(candidata)) is var motivo && motivo == MotivoColocacionVivienda.Valida ? Motivo.Permitida : Enum.Parse<Motivo>(motivo.ToString());

    private void AtenderVivienda(Personaje yo, PeticionVivienda peticion)
    {
        var ahora = DateTimeOffset.UtcNow;
        switch (peticion)
        {
            case PeticionConsultaVivienda consulta:
                ConsultarVivienda(yo, consulta);
                return;
            case PeticionEntrarVivienda p:
            {
                var v = ViviendaPorId(p.ViviendaId);
                var motivo = v is null ? Motivo.ViviendaNoEncontrada : !Puede(v, yo, AccionPermisoViviendaProtocolo.Entrar) ? Motivo.AccesoDenegado : Motivo.Permitida;
                if (motivo == Motivo.Permitida) _viviendaDentro = v!.Id;
                Enviar(MensajesVivienda.Datos(new DatosInteriorVivienda(motivo, motivo == Motivo.Permitida ? Interior(v!) : null!)));
                return;
            }
            case PeticionListarDepositoPersonalVivienda or PeticionListarDepositoGremioVivienda:
            {
                var gremioId = (peticion as PeticionListarDepositoGremioVivienda)?.GremioId;
                var motivo = gremioId is { } g && GremioDe(yo)?.Id != g ? Motivo.GremioNoEncontrado : Motivo.Permitida;
                var existencias = motivo != Motivo.Permitida ? [] : almacen.DepositoVivienda
                    .Where(d => gremioId is null ? d.Origen.Personaje == yo.Id : d.Origen.Gremio == gremioId)
                    .Select(d => new VistaExistenciaDepositoVivienda(d.Apartada.Pieza.Id, d.Origen.Id, d.Origen.Identidad, d.Origen.Personaje,
                        d.Origen.Gremio, d.Apartada.Pieza.Articulo.Id, d.Apartada.Pieza.Cantidad, null, null, null, null,
                        (short)d.Apartada.Pieza.Mejora, 0, d.Apartada.Desde, d.Apartada.Desde)).ToList();
                Enviar(MensajesVivienda.Datos(gremioId is null ? new DatosDepositoPersonalVivienda(motivo, existencias)
                    : new DatosDepositoGremioVivienda(motivo, existencias)));
                return;
            }
        }
        var resultado = peticion switch
        {
            PeticionPropiedadVivienda p => Propiedad(yo, p, ahora),
            PeticionSalirVivienda => new(OperacionVivienda.Salir, _viviendaDentro == 0 ? Motivo.NoEstaEnVivienda : Motivo.Permitida, _viviendaDentro),
            PeticionColocacionVivienda p => Colocacion(yo, p, ahora),
            PeticionGestionarPermisoVivienda p => Permiso(yo, p, ahora),
            PeticionRecuperarDepositoVivienda p => Recuperar(yo, p),
            _ => throw new ProtocoloMalFormadoException($"{peticion} no es una petición de vivienda."),
        };
        if (resultado.Operacion == OperacionVivienda.Salir) _viviendaDentro = 0;
        Enviar(MensajesVivienda.Resultado(resultado));
    }

    private void ConsultarVivienda(Personaje yo, PeticionConsultaVivienda consulta)
    {
        if (consulta is PeticionViviendasPropias)
        {
            Enviar(MensajesVivienda.Datos(new DatosViviendasPropias(Motivo.Permitida,
                almacen.Viviendas.Where(v => v.Personaje == yo.Id).Select(Propia).ToList())));
            return;
        }
        if (consulta is PeticionViviendasGremio sedes)
        {
            var gremio = almacen.Gremios.FirstOrDefault(g => g.Id == sedes.GremioId);
            Enviar(MensajesVivienda.Datos(new DatosViviendasGremio(gremio is null ? Motivo.GremioNoEncontrado : Motivo.Permitida,
                almacen.Viviendas.Where(v => gremio is not null && v.Gremio == gremio.Id).Select(Publica).ToList())));
            return;
        }
        var (viviendaId, tipo) = consulta switch
        {
            PeticionFichaVivienda p => (p.ViviendaId, TipoDatosVivienda.Ficha),
            PeticionInteriorVivienda p => (p.ViviendaId, TipoDatosVivienda.Interior),
            PeticionEstadoPagoVivienda p => (p.ViviendaId, TipoDatosVivienda.EstadoPago),
            PeticionPermisosVivienda p => (p.ViviendaId, TipoDatosVivienda.Permisos),
            _ => throw new ProtocoloMalFormadoException($"{consulta} no es una consulta de vivienda."),
        };
        // La ficha es pública; el interior, de quien puede entrar; el pago y los permisos, de quien la administra.
        var v = ViviendaPorId(viviendaId);
        var motivo = v is null ? Motivo.ViviendaNoEncontrada
            : tipo == TipoDatosVivienda.Interior && !Puede(v, yo, AccionPermisoViviendaProtocolo.Entrar) ? Motivo.AccesoDenegado
            : tipo is TipoDatosVivienda.EstadoPago or TipoDatosVivienda.Permisos && !Administra(v, yo) ? SinAdministrar(v)
            : Motivo.Permitida;
        var si = motivo == Motivo.Permitida;
        Enviar(MensajesVivienda.Datos(tipo switch
        {
            TipoDatosVivienda.Ficha => new DatosFichaVivienda(motivo, si ? Publica(v!) : null!),
            TipoDatosVivienda.Interior => new DatosInteriorVivienda(motivo, si ? Interior(v!) : null!),
            TipoDatosVivienda.EstadoPago => new DatosEstadoPagoVivienda(motivo, si ? Pago(v!) : null!),
            _ => new DatosPermisosVivienda(motivo, si ? v!.Permisos.ToList() : []),
        }));
    }

    /// <summary>Adquirir cobra la primera semana de mantenimiento; pagar, una semana más; renunciar deja lo colocado en el
    /// depósito de su dueño.</summary>
    private ResultadoOperacionViviendaProtocolo Propiedad(Personaje yo, PeticionPropiedadVivienda peticion, DateTimeOffset ahora)
    {
        if (peticion is PeticionRenunciarVivienda or PeticionPagarVivienda)
        {
            var (viviendaId, paga) = peticion is PeticionPagarVivienda pago ? (pago.ViviendaId, true) : (((PeticionRenunciarVivienda)peticion).ViviendaId, false);
            var operacion = paga ? OperacionVivienda.PagarMantenimiento : OperacionVivienda.Renunciar;
            var v = ViviendaPorId(viviendaId);
            var motivo = v is null ? Motivo.ViviendaNoEncontrada : !Administra(v, yo) ? SinAdministrar(v)
                : paga && !Almacen.Quitar(yo, "moneda", Almacen.MantenimientoSemanal) ? Motivo.SinMoneda : Motivo.Permitida;
            if (motivo != Motivo.Permitida) return new(operacion, motivo, viviendaId);
            if (paga)
            {
                v!.PagadaHasta = (v.PagadaHasta > ahora ? v.PagadaHasta : ahora).AddDays(7);
                EnviarInventario();
                return new(operacion, motivo, viviendaId, 0, 0, v.Identidad, v.PagadaHasta);
            }
            almacen.DepositoVivienda.AddRange(v!.Colocaciones.Select(c => new Depositada { Apartada = new Apartada { Pieza = c.Apartada.Pieza }, Origen = v }));
            almacen.Viviendas.Remove(v);
            if (_viviendaDentro == v.Id) _viviendaDentro = 0;
            return new(operacion, motivo, viviendaId, 0, 0, v.Identidad);
        }
        var gremio = (peticion as PeticionAdquirirSedeVivienda)?.GremioId is { } gremioId ? almacen.Gremios.FirstOrDefault(g => g.Id == gremioId) : null;
        var (op, plantilla, puerta) = peticion switch
        {
            PeticionAdquirirViviendaPersonal p => (OperacionVivienda.AdquirirPersonal, p.PlantillaId, p.PuertaId),
            PeticionAdquirirSedeVivienda p => (OperacionVivienda.AdquirirSedeGremio, p.PlantillaId, p.PuertaId),
            _ => (OperacionVivienda.AdquirirSingular, Almacen.PlantillaCasa, Almacen.PuertaSingular),
        };
        var singular = op == OperacionVivienda.AdquirirSingular;
        var motivoAdquirir = op == OperacionVivienda.AdquirirSedeGremio && gremio is null ? Motivo.GremioNoEncontrado
            : op == OperacionVivienda.AdquirirSedeGremio && (gremio!.Lider != yo.Id) ? Motivo.SoloLiderPuedeAdministrarSede
            : plantilla != Almacen.PlantillaCasa ? Motivo.PlantillaNoEncontrada
            : !singular && !Almacen.PuertasVivienda.Contains(puerta) ? Motivo.PuertaInvalida
            : singular && almacen.Viviendas.Any(v => v.Tipo == TipoViviendaProtocolo.Singular && yo.Cuenta.Personajes.Any(p => p.Id == v.Personaje))
                ? Motivo.LimiteSingularesCuenta
            : almacen.Viviendas.Any(v => v.Puerta == puerta) ? (singular ? Motivo.AdjudicacionSingularNoDisponible : Motivo.ViviendaYaAdquirida)
            : !Almacen.Quitar(yo, "moneda", Almacen.MantenimientoSemanal) ? Motivo.SinMoneda
            : Motivo.Permitida;
        if (motivoAdquirir != Motivo.Permitida) return new(op, motivoAdquirir);
        var nueva = new Vivienda
        {
            Id = almacen.NuevoId(), Puerta = puerta, Tipo = singular ? TipoViviendaProtocolo.Singular : TipoViviendaProtocolo.Estandar,
            Personaje = gremio is null ? yo.Id : null, Gremio = gremio?.Id, PagadaHasta = ahora.AddDays(7),
        };
        almacen.Viviendas.Add(nueva);
        EnviarInventario();
        return new(op, motivoAdquirir, nueva.Id, 0, 0, nueva.Identidad, nueva.PagadaHasta);
    }

    /// <summary>Colocar, mover y recoger, siempre desde dentro de la casa.</summary>
    private ResultadoOperacionViviendaProtocolo Colocacion(Personaje yo, PeticionColocacionVivienda peticion, DateTimeOffset ahora)
    {
        if (peticion is PeticionRecogerColocacionVivienda recoger)
        {
            var casa = almacen.Viviendas.FirstOrDefault(v => v.Colocaciones.Any(c => c.Vista.Id == recoger.ColocacionId));
            var colocada = casa?.Colocaciones.First(c => c.Vista.Id == recoger.ColocacionId);
            var motivoRecoger = casa is null ? Motivo.ColocacionNoEncontrada
                : _viviendaDentro != casa.Id ? Motivo.NoEstaEnVivienda
                : !Administra(casa, yo) && colocada!.Vista.ColocadaPorPersonajeId != yo.Id ? Motivo.SinPermiso
                : recoger.Cantidad <= 0 ? Motivo.CantidadInvalida
                : recoger.Cantidad > colocada!.Apartada.Pieza.Cantidad ? Motivo.CantidadNoDisponible
                : Motivo.Permitida;
            if (motivoRecoger != Motivo.Permitida) return new(OperacionVivienda.Recoger, motivoRecoger, casa?.Id ?? 0, recoger.ColocacionId);
            var queda = colocada!.Apartada.Pieza.Cantidad - recoger.Cantidad;
            if (almacen.Devolver(yo, colocada.Apartada, recoger.Cantidad)) casa!.Colocaciones.Remove(colocada);
            return new(OperacionVivienda.Recoger, motivoRecoger, casa!.Id, recoger.ColocacionId, queda);
        }
        var (operacion, viviendaId, referencia, cantidad, categoria, zona, x, y, ocupacion, bloquea, luz) = peticion switch
        {
            PeticionColocarVivienda p => (OperacionVivienda.Colocar, p.ViviendaId, p.InstanciaInventarioId, p.Cantidad, p.Categoria, p.ZonaId,
                p.PosX, p.PosY, p.OcupacionCasilla, p.BloqueaPaso, p.EmiteLuz),
            PeticionMoverColocacionVivienda p => (OperacionVivienda.Mover, p.ViviendaId, p.ColocacionId, 0L, p.Categoria, p.ZonaId,
                p.PosX, p.PosY, p.OcupacionCasilla, p.BloqueaPaso, p.EmiteLuz),
            _ => throw new ProtocoloMalFormadoException($"{peticion} no es una colocación de vivienda."),
        };
        var coloca = operacion == OperacionVivienda.Colocar;
        var v = ViviendaPorId(viviendaId);
        var pieza = coloca ? yo.Bolsa.FirstOrDefault(b => b.Id == referencia) : null;
        var movida = coloca ? null : v?.Colocaciones.FirstOrDefault(c => c.Vista.Id == referencia);
        var zonaCasilla = Almacen.ColocacionCasa.Zonas.GetValueOrDefault(new(x, y))?.Id ?? "";
        var motivo = v is null ? Motivo.ViviendaNoEncontrada
            : _viviendaDentro != v.Id ? Motivo.NoEstaEnVivienda
            : !coloca && movida is null ? Motivo.ColocacionNoEncontrada
            : !Puede(v, yo, coloca ? AccionPermisoViviendaProtocolo.Colocar : AccionPermisoViviendaProtocolo.MoverDecorativo, zonaCasilla, referencia)
                ? Motivo.SinPermiso
            : coloca && pieza is null ? Motivo.InstanciaInventarioNoEncontrada
            : coloca && yo.Bolsa.Any(b => b.ContenedorId == pieza!.Id) ? Motivo.ContenedorInventarioNoAdmitido
            : coloca && cantidad <= 0 ? Motivo.CantidadInvalida
            : coloca && (pieza!.Puesta is not null || cantidad > pieza.Cantidad) ? Motivo.CantidadNoDisponible
            : Motivo.Permitida;
        if (motivo != Motivo.Permitida) return new(operacion, motivo, viviendaId, coloca ? 0 : referencia);
        var articulo = coloca ? pieza!.Articulo : movida!.Apartada.Pieza.Articulo;
        var unica = !articulo.SeApila;
        var vista = movida?.Vista ?? new VistaColocacionVivienda(almacen.NuevoId(), Guid.NewGuid(), v!.Id, articulo.Id, cantidad,
            unica ? pieza!.Id : null, null, articulo.Durabilidad > 0 ? pieza!.Durabilidad : null, articulo.Durabilidad > 0 ? articulo.Durabilidad : null,
            (short)pieza!.Mejora, 0, ahora, "", 0, 0, categoria, 0, false, false, yo.Id, ahora);
        // La zona pedida (si la hay) va en la huella que mira la regla; la colocación guarda la de su casilla.
        vista = vista with { ZonaId = zona ?? "", PosX = x, PosY = y, Categoria = categoria, OcupacionCasilla = ocupacion, BloqueaPaso = bloquea, EmiteLuz = luz };
        motivo = Validar(v!, zona is null ? vista with { ZonaId = null! } : vista);
        if (motivo != Motivo.Permitida) return new(operacion, motivo, v!.Id, coloca ? 0 : referencia);
        vista = vista with { ZonaId = zonaCasilla };
        if (movida is not null) movida.Vista = vista;
        else v!.Colocaciones.Add(new Colocada { Apartada = almacen.Apartar(yo, pieza!, cantidad), Vista = vista });
        return new(operacion, motivo, v!.Id, vista.Id, cantidad, vista.Identidad, null, 0, x, y);
    }

    private ResultadoOperacionViviendaProtocolo Permiso(Personaje yo, PeticionGestionarPermisoVivienda peticion, DateTimeOffset ahora)
    {
        var concede = peticion.Accion == AccionGestionPermisoVivienda.Conceder;
        var operacion = concede ? OperacionVivienda.ConcederPermiso : OperacionVivienda.RevocarPermiso;
        var (v, s) = (ViviendaPorId(peticion.ViviendaId), peticion.Permiso);
        var igual = v?.Permisos.FirstOrDefault(p => p.SujetoPersonajeId == s.SujetoPersonajeId && p.SujetoGremioId == s.SujetoGremioId
            && p.Alcance == s.Alcance && p.ZonaId == s.ZonaId && p.ColocacionId == s.ColocacionId && p.Accion == s.Accion);
        var motivo = v is null ? Motivo.ViviendaNoEncontrada
            : !Administra(v, yo) ? SinAdministrar(v)
            : (s.SujetoPersonajeId is null) == (s.SujetoGremioId is null) ? Motivo.PermisoInvalido
            : s.SujetoPersonajeId is { } pj && almacen.PersonajePorId(pj) is null || s.SujetoGremioId is { } g && almacen.Gremios.All(x => x.Id != g)
                ? Motivo.SujetoNoEncontrado
            : s.Alcance == AlcancePermisoViviendaProtocolo.Area && Almacen.ColocacionCasa.Zonas.Values.All(z => z.Id != s.ZonaId) ? Motivo.ZonaInvalida
            : s.Alcance == AlcancePermisoViviendaProtocolo.Colocacion && v.Colocaciones.All(c => c.Vista.Id != s.ColocacionId) ? Motivo.ColocacionNoEncontrada
            : concede && igual is not null ? Motivo.PermisoYaConcedido
            : !concede && igual is null ? Motivo.PermisoNoEncontrado
            : Motivo.Permitida;
        if (motivo == Motivo.Permitida && concede)
            v!.Permisos.Add(new(almacen.NuevoId(), v.Id, s.SujetoPersonajeId, s.SujetoGremioId, s.Alcance, s.ZonaId, s.ColocacionId, s.Accion, yo.Id, ahora));
        else if (motivo == Motivo.Permitida) v!.Permisos.Remove(igual!);
        return new(operacion, motivo, peticion.ViviendaId);
    }

    /// <summary>Del depósito propio, o del de su gremio si lo lidera, a la bolsa.</summary>
    private ResultadoOperacionViviendaProtocolo Recuperar(Personaje yo, PeticionRecuperarDepositoVivienda peticion)
    {
        var lidera = GremioDe(yo) is { } g && g.Lider == yo.Id ? g.Id : (long?)null;
        var d = almacen.DepositoVivienda.FirstOrDefault(x => x.Apartada.Pieza.Id == peticion.DepositoId
            && (x.Origen.Personaje == yo.Id || x.Origen.Gremio is { } gremio && gremio == lidera));
        var motivo = d is null ? Motivo.ExistenciaNoEncontrada
            : peticion.Cantidad <= 0 ? Motivo.CantidadInvalida
            : peticion.Cantidad > d.Apartada.Pieza.Cantidad ? Motivo.CantidadNoDisponible
            : Motivo.Permitida;
        if (motivo != Motivo.Permitida) return new(OperacionVivienda.RecuperarDeposito, motivo);
        var queda = d!.Apartada.Pieza.Cantidad - peticion.Cantidad;
        if (almacen.Devolver(yo, d.Apartada, peticion.Cantidad)) almacen.DepositoVivienda.Remove(d);
        return new(OperacionVivienda.RecuperarDeposito, motivo, d.Origen.Id, 0, queda);
    }
}
