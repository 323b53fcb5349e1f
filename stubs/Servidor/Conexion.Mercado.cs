// Suplente del servidor de juego: el mercado (FuncionJuego.Mercado), solo con un perfil que lo trae. Cada petición se
// lee y se responde con MensajesMercado, del almacén; una orden pasa por ReglasMercado y un rechazo lleva la clave de
// su motivo. Las órdenes quedan en el libro hasta que se cancelan: el suplente no las cruza.
using MelviVia.Reglas.Mercado;
using MelviVia.Reglas.Protocolo;
using Claves = MelviVia.Reglas.ClavesTraduccion;

namespace MelviVia.Servidor;

internal sealed partial class Conexion
{
    /// <summary>Todo el catálogo se comercia salvo la moneda, que es con lo que se paga.</summary>
    private static readonly List<string> Comerciables = [.. Almacen.Catalogo.Keys.Where(id => id != "moneda")];

    private static string ClaveMercado(MotivoOrden motivo) => motivo switch
    {
        MotivoOrden.CantidadInvalida => Claves.Mercado.CantidadInvalida,
        MotivoOrden.PrecioInvalido => Claves.Mercado.PrecioInvalido,
        MotivoOrden.PrecioFueraDeRango => Claves.Mercado.PrecioFueraDeRango,
        MotivoOrden.ImporteFueraDeRango => Claves.Mercado.ImporteFueraDeRango,
        MotivoOrden.SinExistencias => Claves.Mercado.SinExistencias,
        MotivoOrden.SinMoneda => Claves.Mercado.SinMoneda,
        MotivoOrden.ObjetoNoComerciable => Claves.Mercado.ObjetoNoComerciable,
        MotivoOrden.PiezaInvalida => Claves.Mercado.PiezaInvalida,
        MotivoOrden.SoloCiudadPrincipal => Claves.Mercado.SoloCiudadPrincipal,
        MotivoOrden.OrdenNoEncontrada => Claves.Mercado.OrdenNoEncontrada,
        MotivoOrden.OrdenAjena => Claves.Mercado.OrdenAjena,
        _ => Claves.Mercado.ErrorPersistencia,
    };

    private void AtenderMercado(Personaje yo, TipoMensaje tipo, ref LectorBinario l)
    {
        switch (tipo)
        {
            case TipoMensaje.PedirMercado:
                EnviarMercado(yo, MensajesMercado.LeerPeticion(ref l));
                break;
            case TipoMensaje.PublicarOrdenMercado:
                Publicar(yo, MensajesMercado.LeerPublicacion(ref l));
                break;
            default:
            {
                var id = MensajesMercado.LeerCancelacion(ref l);
                var orden = almacen.Ordenes.FirstOrDefault(o => o.Id == id);
                var motivo = orden is null || orden.Estado != EstadoOrdenMercado.Vigente ? MotivoOrden.OrdenNoEncontrada
                    : orden.Dueno != yo ? MotivoOrden.OrdenAjena : MotivoOrden.Permitida;
                if (motivo != MotivoOrden.Permitida) { Rechazar(ClaveMercado(motivo)); break; }
                // Se devuelve lo retenido por lo que queda: las unidades de la venta o el depósito de la compra.
                var (p, restante) = (orden!.Peticion, orden.Restante);
                if (orden.Prenda is { } prenda) almacen.Devolver(yo, prenda, restante);
                else almacen.Dar(yo, "moneda", ReglasMercado.Devolucion(p.Tipo, restante, p.PrecioUnitario));
                (orden.Restante, orden.Estado) = (0, EstadoOrdenMercado.Cancelada);
                Enviar(MensajesMercado.Confirmar(new(OperacionMercadoConfirmada.Cancelacion, orden.Id, restante)));
                break;
            }
        }
    }

    /// <summary>El libro junta las órdenes vigentes por objeto, tipo, pieza (solo la de un objeto que no se apila) y precio;
    /// con filtro, solo las de ese objeto.</summary>
    private void EnviarMercado(Personaje yo, string filtro)
    {
        var vigentes = almacen.Ordenes.Where(o => o.Estado == EstadoOrdenMercado.Vigente && (filtro.Length == 0 || o.Peticion.ObjetoId == filtro));
        Enviar(MensajesMercado.Instantanea(new VistaMercado(filtro, Comerciables,
            vigentes.GroupBy(o => o.Peticion with
                {
                    Cantidad = 0, PiezaId = Almacen.Catalogo[o.Peticion.ObjetoId].SeApila ? 0 : o.Peticion.PiezaId,
                })
                .Select(g => new VistaLineaMercado(g.Key.ObjetoId, g.Key.Tipo, g.Key.PiezaId, g.Key.PrecioUnitario, g.Sum(o => o.Restante), g.Count()))
                .OrderBy(x => x.ObjetoId).ThenBy(x => x.Tipo).ThenBy(x => x.PrecioUnitario).ToList(),
            almacen.Ordenes.Where(o => o.Dueno == yo).Select(o => new VistaOrdenMercado(o.Id, o.Peticion.Tipo, o.Peticion.ObjetoId,
                o.Peticion.PiezaId, o.Peticion.Cantidad, o.Restante, o.Peticion.PrecioUnitario, o.PublicadaMs,
                o.PublicadaMs + (long)TimeSpan.FromDays(ReglasMercado.DiasVigencia).TotalMilliseconds, o.Estado)).ToList(),
            [])));
    }

    /// <summary>Una venta retiene sus unidades: las de la pieza elegida o, sin pieza, las libres de un objeto que se apila;
    /// una compra, su depósito en monedas.</summary>
    private void Publicar(Personaje yo, PeticionOrdenMercado p)
    {
        var venta = p.Tipo == TipoOrden.Venta;
        var pieza = yo.Bolsa.FirstOrDefault(b => b.Id == p.PiezaId && b.Articulo.Id == p.ObjetoId && b.Puesta is null
            && yo.Bolsa.All(dentro => dentro.ContenedorId != b.Id));
        var apilable = Almacen.Catalogo.GetValueOrDefault(p.ObjetoId) is { SeApila: true };
        var libres = pieza?.Cantidad ?? yo.Bolsa.Where(b => b.Articulo.Id == p.ObjetoId && b.Puesta is null).Sum(b => b.Cantidad);
        var motivo = yo.Zona != Almacen.Zona ? MotivoOrden.SoloCiudadPrincipal
            : !Comerciables.Contains(p.ObjetoId) ? MotivoOrden.ObjetoNoComerciable
            : ReglasMercado.Comprobar(p.Cantidad, p.PrecioUnitario, Almacen.Catalogo[p.ObjetoId].Valor) is var regla && regla != MotivoOrden.Permitida ? regla
            : venta && (p.PiezaId == 0 ? !apilable : pieza is null) || !venta && p.PiezaId != 0 ? MotivoOrden.PiezaInvalida
            : venta && p.Cantidad > libres ? MotivoOrden.SinExistencias
            : !venta && !Almacen.Quitar(yo, "moneda", ReglasMercado.DepositoDeCompra(p.Cantidad, p.PrecioUnitario)) ? MotivoOrden.SinMoneda
            : MotivoOrden.Permitida;
        if (motivo != MotivoOrden.Permitida) { Rechazar(ClaveMercado(motivo)); return; }
        var unidades = ReglasMercado.DepositoDeVenta(p.Cantidad);
        var prenda = !venta ? null : pieza is not null ? almacen.Apartar(yo, pieza, unidades)
            : Almacen.Quitar(yo, p.ObjetoId, unidades) ? new Apartada { Pieza = new Pieza { Id = almacen.NuevoId(), Articulo = Almacen.Catalogo[p.ObjetoId], Cantidad = unidades } }
            : null;
        var orden = new OrdenMercado { Id = almacen.NuevoId(), Dueno = yo, Peticion = p, Restante = p.Cantidad, Prenda = prenda };
        almacen.Ordenes.Add(orden);
        Enviar(MensajesMercado.Confirmar(new(OperacionMercadoConfirmada.Publicacion, orden.Id, p.Cantidad)));
    }
}
