using System;

namespace MelviVia.Reglas.Social;

/// <summary>Destinatarios aceptados por un mensaje.</summary>
public enum CanalChat : byte
{
    /// <summary>
    /// Proximidad is zero, so an unset channel defaults to it.
    /// </summary>
    Proximidad,
    General,
    Comercio,
    Grupo,
    Privado,
    /// <summary>Avisos del mundo o del servidor, sin remitente jugador.</summary>
    Sistema,
}

/// <summary>Categorías retenidas por el filtro del lenguaje.</summary>
[Flags]
public enum CategoriasFiltroLenguaje : byte
{
    /// <summary>
    /// Ninguna is zero, so a default value filters nothing.
    /// </summary>
    Ninguna = 0,
    InsultoFuerte = 1 << 0,
    VulgaridadLeve = 1 << 1,
    /// <summary>
    /// Todas is 3. A new category bit has to be added here as well, or Todas will leave it out.
    /// </summary>
    Todas = InsultoFuerte | VulgaridadLeve,
}

/// <summary>Motivos neutrales de denuncia.</summary>
public enum MotivoDenuncia : byte
{
    Insultos,
    Acoso,
    Estafa,
    Publicidad,
    NombreInadecuado,
    ConductaAutomatizada,
}

/// <summary>Visibilidad de la información social.</summary>
public enum VisibilidadSocial : byte
{
    Nadie,
    Amigos,
    Todos,
}

/// <summary>Actividad expresada por el jugador.</summary>
public enum ActividadSocial : byte
{
    Oculta,
    Disponible,
    EnGrupo,
    EnCombate,
}

/// <summary>Motivo de aceptación o rechazo de un mensaje de chat.</summary>
public enum MotivoRechazoChat : byte
{
    Permitido,
    Silenciado,
    DemasiadoRapido,
    CanalNoDisponible,
    Vacio,
    DemasiadoLargo,
    SinGrupo,
    SinDestinatarioPrivado,
}
