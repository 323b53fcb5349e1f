/*
 * Records carrying housing query results under one base: each subtype fixes its Tipo discriminator
 * in the base constructor call and forwards MotivoResultado as Motivo, so readers can switch on
 * Tipo before casting.
 */
using System.Collections.Generic;

namespace MelviVia.Reglas.Protocolo;

public abstract record DatosVivienda(
    TipoDatosVivienda Tipo,
    MotivoOperacionVivienda Motivo);

public sealed record DatosFichaVivienda(
    MotivoOperacionVivienda MotivoResultado,
    VistaViviendaPublica Vivienda) : DatosVivienda(TipoDatosVivienda.Ficha, MotivoResultado);

/// <summary>
/// Only this list carries VistaVivienda; the single card and guild list use the public view
/// instead.
/// </summary>
public sealed record DatosViviendasPropias(
    MotivoOperacionVivienda MotivoResultado,
    IReadOnlyList<VistaVivienda> Viviendas) : DatosVivienda(TipoDatosVivienda.ViviendasPropias, MotivoResultado);

public sealed record DatosViviendasGremio(
    MotivoOperacionVivienda MotivoResultado,
    IReadOnlyList<VistaViviendaPublica> Viviendas) : DatosVivienda(TipoDatosVivienda.ViviendasGremio, MotivoResultado);

public sealed record DatosPermisosVivienda(
    MotivoOperacionVivienda MotivoResultado,
    IReadOnlyList<VistaPermisoVivienda> Permisos) : DatosVivienda(TipoDatosVivienda.Permisos, MotivoResultado);
