using System.Collections.Generic;
using MelviVia.Reglas.Interacciones;

namespace MelviVia.Cliente.Interfaz;

// cs-api:ignore - Tipo de valor interno; la API C# de cliente solo cataloga interfaces y clases.
internal readonly record struct ObjetoDelMenu(bool EsContenedor, bool ContenedorAbierto, bool SeLleva);

// cs-api:ignore - Tipo de valor interno; la API C# de cliente solo cataloga interfaces y clases.
internal readonly record struct OpcionesMenu(IReadOnlyList<AccionInteraccion> Acciones, bool Equipar);

// El menú contextual: cuándo recibe el puntero, cuándo se abre y qué opciones ofrece según el objetivo.
// Sin Godot.
internal static class PoliticaMenuContextual
{
  // El ratón recibe la palabra solo donde el menú está pintado.
  internal static bool RecibePuntero(bool visible, RectanguloHud zona, float x, float y)
  {
    // The right and bottom edges are outside, which matches Interseca.
    return visible && x >= zona.X && x < zona.Derecha && y >= zona.Y && y < zona.Abajo;
  }

  // El menú se abre desde cuerpo a cuerpo o desde la tecla; cualquier otro origen lo deja cerrado.
  internal static bool DebeAbrir(OrigenMenuContextual origen)
  {
    return origen is OrigenMenuContextual.ClicDerecho or OrigenMenuContextual.PulsacionLargaTactil;
  }

  /// <summary>
  /// Entities always get the same four actions. Any target that is not an entity or an inventory
  /// object gets only Usar.
  /// </summary>
  internal static OpcionesMenu Opciones(TipoObjetivoInteraccion tipo, ObjetoDelMenu objeto)
  {
    return tipo switch
    {
      TipoObjetivoInteraccion.Entidad =>
        new OpcionesMenu(
          [AccionInteraccion.Usar, AccionInteraccion.Abrir, AccionInteraccion.UsarConObjetivo, AccionInteraccion.Soltar],
          Equipar: false),
      TipoObjetivoInteraccion.ObjetoInventario => OpcionesObjeto(objeto),
      _ => new OpcionesMenu([AccionInteraccion.Usar], Equipar: false),
    };
  }

  /// <summary>
  /// Containers get Abrir or Cerrar according to their state. Carried non-containers get neither
  /// Usar nor Recoger. Soltar and Mover always close the list for every inventory object.
  /// </summary>
  private static OpcionesMenu OpcionesObjeto(ObjetoDelMenu objeto)
  {
    var acciones = new List<AccionInteraccion>();
    if (objeto.EsContenedor)
    {
      acciones.Add(objeto.ContenedorAbierto ? AccionInteraccion.Cerrar : AccionInteraccion.Abrir);
    }
    else if (!objeto.SeLleva)
    {
      acciones.Add(AccionInteraccion.Usar);
      acciones.Add(AccionInteraccion.Recoger);
    }
    acciones.Add(AccionInteraccion.Soltar);
    acciones.Add(AccionInteraccion.Mover);

    // Equipar solo se ofrece para lo que se lleva y no es contenedor.
    bool equipar = objeto.SeLleva && !objeto.EsContenedor;
    return new OpcionesMenu(acciones, equipar);
  }
}
