using System;

namespace MelviVia.Cliente.Red;

public sealed partial record AvisoCliente
{
    /// <summary>Con qué se ve, según la tabla de su tipo.</summary>
    public SeveridadAviso Severidad => ParidadAvisos.Tabla[Tipo].Severidad;

    /// <summary>Hasta cuándo se ve: la emisión más el plazo fijado de su tipo.</summary>
    public ulong HastaMs => EmitidoMs + ParidadAvisos.Tabla[Tipo].PlazoEscritorioMs;

    /// <summary>Hasta cuándo se ve, sin bajar del mínimo de lectura del texto traducido.</summary>
    public ulong HastaMsLeyendo(Func<string, string> traducir) =>
        EmitidoMs + Math.Max(ParidadAvisos.Tabla[Tipo].PlazoEscritorioMs, LecturaMs(Texto(traducir)));
}
