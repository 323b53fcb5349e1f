using System.Text.Json;

namespace MelviVia.Reglas.Mundo;

    /// <summary>Capa de elementos del mapa de autor (forma compacta): "piezas" [Id, X, Y] con diccionario de
    /// ids y "detalle" (por pared/objeto) con propiedades indexadas en un array posicional. Lo consume la
    /// capa de contenido (CompiladorPlanoVisualZona), y el editor la genera.</summary>
    public sealed record CapaDetalleAutor
    {
        public string Id { get; }
        public CapaVisual Capa { get; }
        public IReadOnlyList<ColocacionPiezaAutor> Elementos { get; }
        /// <summary>Geometría del tejado en casillas para generar `tejado` en JSON (la lee CompiladorPlanoVisualZona).</summary>
        public TejadoVisual? Tejado { get; }

        public CapaDetalleAutor(string id, CapaVisual capa, IReadOnlyList<ColocacionPiezaAutor> elementos, TejadoVisual? tejado = null)
        {
            Id = id;
            Capa = capa;
            // The elements are copied before wrapping, so later edits to the caller's list are not
            // seen. A null list throws.
            Elementos = Array.AsReadOnly((elementos ?? throw new ArgumentNullException(nameof(elementos))).ToArray());
            Tejado = tejado;
        }
    }
