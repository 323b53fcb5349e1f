namespace MelviVia.Cliente.Arte;

using MelviVia.Cliente.Red;
using MelviVia.Reglas.Arte;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;

/// <summary>
/// Secuenciación de las animaciones de los actores: resolución base, preparación, especial,
/// herida y fotograma de andar, calculados sobre el resultado de <see cref="Resolver"/> sin
/// tocarlo. Todo es cálculo puro, sin gráficos ni conexión.
/// </summary>
public static class SecuenciaAnimacion
{
    /// <summary>Zancadas por casilla que se suponen cuando no hay medida propia.</summary>
    public const double ZancadasSinMedir = 5.0 / 3.0;

    /// <summary>
    /// Duración de un paso visual, en milisegundos, según la forma y si el paso es en
    /// diagonal. Los NPC comparten una duración común.
    /// </summary>
    public static int DuracionPasoVisual(FormaCriatura forma, bool diagonal)
    {
        // The NPC guard runs first, so an NPC form takes 1333 ms even if it also matches a branch
        // below; unlisted forms use the movement rules, diagonal or not.
        return forma switch
        {
            _ when FormasNpc.EsNpc(forma) => 1333,
            FormaCriatura.JabaliPedernal => 750,
            FormaCriatura.GuardianEscarcha => 1417,
            FormaCriatura.MiconidoEsporoso => 1167,
            FormaCriatura.ArpiaVendaval => 833,
            FormaCriatura.Lobo => 1000,
            _ => diagonal ? ReglasMovimiento.MilisegundosPasoDiagonal : ReglasMovimiento.MilisegundosPasoBase,
        };
    }

    /// <summary>
    /// Anula las marcas temporales del especial de una bestia elemental que se desplaza;
    /// en cualquier otro caso las devuelve intactas.
    /// </summary>
    public static (ulong DesdeMs, ulong ImpactaEnMs) TrasDesplazamiento(
        FormaCriatura forma,
        Posicion origen,
        Posicion destino,
        ulong desde,
        ulong impacto) =>
        EsBestiaElemental(forma) && origen != destino ? (0, 0) : (desde, impacto);

    /// <summary>Indica si la forma es una de las dos bestias elementales.</summary>
    public static bool EsBestiaElemental(FormaCriatura forma) =>
        forma is FormaCriatura.JabaliPedernal or FormaCriatura.GuardianEscarcha;

    /// <summary>Indica si una forma tiene la preparación animada tratada por el cliente.</summary>
    public static bool TienePreparacionAnimada(FormaCriatura forma) =>
        forma is FormaCriatura.EscorpionAmbar or
            FormaCriatura.JabaliPedernal or
            FormaCriatura.GuardianEscarcha or
            FormaCriatura.Lobo or
            FormaCriatura.ArpiaVendaval or
            FormaCriatura.MiconidoEsporoso;

    /// <summary>Indica si la forma es una de las tres especialidades regionales con presentación de especial.</summary>
    public static bool EsRegional(FormaCriatura forma) =>
        forma is FormaCriatura.Lobo or FormaCriatura.ArpiaVendaval or FormaCriatura.MiconidoEsporoso;

    /// <summary>Indica si una forma tiene la presentación del especial tratada por el cliente.</summary>
    public static bool TieneEspecialAnimado(FormaCriatura forma) => EsBestiaElemental(forma) || EsRegional(forma);

    /// <summary>Indica si el especial de la forma avanza hacia su objetivo.</summary>
    public static bool TieneAvanceEspecial(FormaCriatura forma) =>
        forma is FormaCriatura.Lobo or FormaCriatura.ArpiaVendaval;

    /// <summary>
    /// Indica si se anima el golpe que acaba de recibirse. La bestia de tierra sólo lo anima
    /// con daño cortante; la gélida y la pequeña, con daño romo; el resto, siempre.
    /// </summary>
    public static bool DebeAnimarGolpe(FormaCriatura forma, TipoDano tipo) => forma switch
    {
        FormaCriatura.JabaliPedernal => tipo == TipoDano.Corte,
        FormaCriatura.GuardianEscarcha => tipo == TipoDano.Contundencia,
        FormaCriatura.MiconidoEsporoso => tipo == TipoDano.Contundencia,
        _ => true,
    };

    /// <summary>
    /// Encadena la preparación y el especial tras la acción normal. La muerte conserva
    /// siempre la prioridad.
    /// </summary>
    public static (EstadoAnimacion Estado, ulong DesdeMs) AplicarEspecial(
        (EstadoAnimacion Estado, ulong DesdeMs) normal,
        ulong ahora,
        ulong preparandoDesde,
        ulong impactaEn,
        ulong msPreparacion,
        ulong msEspecial)
    {
        // Nothing changes without a preparation, before it starts, or when the impact does not
        // come after its start; that last check also keeps the division below from dividing by
        // zero.
        if (normal.Estado == EstadoAnimacion.Muriendo ||
            preparandoDesde == 0 ||
            ahora < preparandoDesde ||
            impactaEn <= preparandoDesde)
        {
            return normal;
        }

        if (ahora < impactaEn)
        {
            // The preparation is stretched over the announced window: start 1000, impact 2000, now
            // 1500 and 600 ms of preparation give a frame time of 300.
            double progreso = (ahora - preparandoDesde) / (double)(impactaEn - preparandoDesde);
            return (EstadoAnimacion.Preparando, (ulong)(progreso * msPreparacion));
        }

        // After the impact the special plays for msEspecial and then yields to the normal state.
        return ahora - impactaEn < msEspecial
            ? (EstadoAnimacion.Especial, ahora - impactaEn)
            : normal;
    }

    /// <summary>
    /// Mantiene la postura del golpe mientras la preparación del mismo ataque siga en curso,
    /// y acepta hasta un segundo y medio tras el impacto anunciado. Si no, orienta al actor
    /// hacia su objetivo.
    /// </summary>
    public static (ulong DesdeMs, Direccion Orientacion) ResolverPresentacionGolpe(
        FormaCriatura forma,
        Posicion origen,
        Posicion objetivo,
        Direccion orientacion,
        ulong ataqueDesde,
        ulong ahora,
        ulong preparandoDesde,
        ulong impactaEn)
    {
        // The pose holds from the preparation until 1500 ms after the impact, and only forms with
        // an animated preparation qualify.
        bool ataqueEnCurso =
            TienePreparacionAnimada(forma) &&
            preparandoDesde > 0 &&
            impactaEn > preparandoDesde &&
            ahora >= preparandoDesde &&
            (ahora < impactaEn || ahora - impactaEn < 1500);
        if (ataqueEnCurso)
        {
            return (ataqueDesde, orientacion);
        }

        int dx = objetivo.X - origen.X;
        int dy = objetivo.Y - origen.Y;
        // When origin and target are the same tile, the incoming orientation is kept.
        if (dx != 0 || dy != 0)
        {
            // Characters use HaciaDe; other forms pick one of four axes, and ties go to the
            // horizontal one, so dx 2 and dy -2 face Este.
            orientacion = FormasPersonaje.EsPersonaje(forma)
                ? MovimientoPropioCliente.HaciaDe(dx, dy)
                : Math.Abs(dx) >= Math.Abs(dy)
                    ? dx >= 0 ? Direccion.Este : Direccion.Oeste
                    : dy >= 0 ? Direccion.Sur : Direccion.Norte;
        }

        // Now becomes the new start of the hit pose.
        return (ahora, orientacion);
    }

    /// <summary>
    /// Incorpora la finta del junco sobre la resolución normal del combate.
    /// El salto prevalece sobre una preparación anterior o simultánea.
    /// </summary>
    public static (EstadoAnimacion Estado, ulong DesdeMs) AplicarAccionJunco(
        (EstadoAnimacion Estado, ulong DesdeMs) normal,
        ulong ahora,
        ulong preparandoDesde,
        ulong impactaEn,
        ulong saltoDesde,
        ulong msPreparacion,
        ulong msAtaque,
        ulong msSalto)
    {
        if (normal.Estado == EstadoAnimacion.Muriendo)
        {
            return normal;
        }

        // The jump wins only if it started at or after the preparation, so a preparation that
        // starts after the jump takes over.
        if (saltoDesde > 0 && saltoDesde >= preparandoDesde && ahora >= saltoDesde &&
            ahora - saltoDesde < msSalto)
        {
            return (EstadoAnimacion.Esquivando, ahora - saltoDesde);
        }

        if (preparandoDesde == 0 || ahora < preparandoDesde || impactaEn <= preparandoDesde)
        {
            return normal;
        }

        if (ahora < impactaEn)
        {
            double progreso = (ahora - preparandoDesde) / (double)(impactaEn - preparandoDesde);
            return (EstadoAnimacion.Preparando, (ulong)(progreso * msPreparacion));
        }

        return ahora - impactaEn < msAtaque
            ? (EstadoAnimacion.Atacando, ahora - impactaEn)
            : normal;
    }

    /// <summary>
    /// <para>Fila de una orientación en la hoja de la criatura: 4 filas ortogonales
    /// (<c>direcciones = 4</c>), o una fila diagonal propia con <c>direcciones = 8</c>.</para>
    /// <para>Orden de las cuatro ortogonales: S, O, E, N. Orden de las diagonales:
    /// SO, SE, NO, NE.</para>
    /// </summary>
    public static int FilaDireccion(Direccion d, int direcciones = 4)
    {
        // Diagonal rows 4 to 7 exist only in eight-direction sheets; with four directions,
        // diagonals fold into the west and east rows.
        if (direcciones >= 8 && Direcciones.EsDiagonal(d))
        {
            return d switch
            {
                Direccion.Suroeste => 4,
                Direccion.Sureste => 5,
                Direccion.Noroeste => 6,
                _ => 7,
            };
        }

        // Row 3 is the fallback for Norte and any direction not listed.
        return d switch
        {
            Direccion.Sur => 0,
            Direccion.Oeste or Direccion.Suroeste or Direccion.Noroeste => 1,
            Direccion.Este or Direccion.Noreste or Direccion.Sureste => 2,
            _ => 3,
        };
    }

    /// <summary>Milisegundos de un acontecimiento, o cero si el reloj no ha llegado a él.</summary>
    public static ulong Transcurrido(ulong ahora, ulong desde) =>
        ahora < desde ? 0 : ahora - desde;

    /// <summary>
    /// <para>Milisegundos que dura una lectura completa de <paramref name="fotogramas"/> a
    /// <paramref name="ms"/> cada uno, o cero si alguno de los dos no es positivo.</para>
    /// <para>Modelo único: <see cref="Resolver"/> y <see cref="AplicarHerido"/> lo comparten.</para>
    /// </summary>
    public static ulong Duracion(int fotogramas, int ms)
    {
        if (fotogramas <= 0 || ms <= 0)
        {
            return 0;
        }

        // The product is taken in ulong so large counts cannot overflow int.
        return (ulong)fotogramas * (ulong)ms;
    }

    /// <summary>
    /// <para>Estado de animación que corresponde a un instante, a partir de los datos que
    /// el render lee de cada criatura. El ataque prevalece sobre el movimiento mientras dura.</para>
    /// <para>La muerte no usa <see cref="Duracion"/>: cuenta el tiempo transcurrido desde
    /// que empezó.</para>
    /// </summary>
    public static (EstadoAnimacion Estado, ulong DesdeMs) Resolver(
        bool muerto,
        bool moviendose,
        ulong ahora,
        ulong ataqueDesde,
        ulong muerteDesde,
        int fotogramasAtaque,
        int msAtaque,
        float progresoPaso = -1f,
        int paso = 0,
        int fotogramasAndar = 0,
        int msAndar = 0,
        double pasosPorCasilla = 1.0)
    {
        if (muerto)
        {
            // Death counts from its own start, and a clock still behind that start gives 0.
            return (EstadoAnimacion.Muriendo, Transcurrido(ahora, muerteDesde));
        }

        // A zero attack duration means the attack is never shown, and it outranks walking while it
        // lasts.
        if (ataqueDesde > 0 &&
            ahora >= ataqueDesde &&
            ahora - ataqueDesde < Duracion(fotogramasAtaque, msAtaque))
        {
            return (EstadoAnimacion.Atacando, ahora - ataqueDesde);
        }

        if (moviendose && progresoPaso >= 0 && fotogramasAndar > 0 && msAndar > 0)
        {
            // For walking, DesdeMs is the frame index times msAndar, so Fotograma with the same
            // msAndar lands back on that frame: frame 3 at 100 ms gives 300, and 300 / 100 is 3.
            return (
                EstadoAnimacion.Andando,
                (ulong)FotogramaAndar(
                    fotogramasAndar,
                    paso,
                    progresoPaso,
                    pasosPorCasilla) * (ulong)msAndar);
        }

        // Without a usable step the clock itself drives the loop.
        return (moviendose ? EstadoAnimacion.Andando : EstadoAnimacion.Quieto, ahora);
    }

    /// <summary>
    /// Superpone el gesto de herido sobre la quietud o el paso, nunca sobre otro estado.
    /// Cuando <paramref name="fotogramas"/> u <paramref name="ms"/> son 0 el estado
    /// queda intacto.
    /// </summary>
    public static (EstadoAnimacion Estado, ulong DesdeMs) AplicarHerido(
        (EstadoAnimacion Estado, ulong DesdeMs) actual,
        ulong ahora,
        ulong danoDesde,
        int fotogramas,
        int ms)
    {
        // Hurt overlays only idle or walking; every other state keeps its pose.
        if (actual.Estado is not (EstadoAnimacion.Quieto or EstadoAnimacion.Andando) ||
            fotogramas <= 0 ||
            ms <= 0 ||
            danoDesde == 0 ||
            ahora < danoDesde)
        {
            return actual;
        }

        ulong transcurrido = ahora - danoDesde;
        return transcurrido < Duracion(fotogramas, ms)
            ? (EstadoAnimacion.Herido, transcurrido)
            : actual;
    }

    /// <summary>
    /// Fotograma de andar en curso. Una secuencia de número par de
    /// <paramref name="fotogramas"/> cubre medio tramo por casilla; una impar, el tramo
    /// entero. El progreso llega dentro de cada casilla; el <paramref name="paso"/> desde
    /// el inicio.
    /// </summary>
    public static int FotogramaAndar(int fotogramas, int paso, float progreso, double pasosPorCasilla = 1.0)
    {
        if (fotogramas <= 1)
        {
            return 0;
        }

        // Worked example: 8 frames give tramo 4; with pasosPorCasilla 1, paso 2 and progress 0.5,
        // relativo is 10, the cap is 11, and the frame is 10 % 8 = 2.
        double tramo = fotogramas % 2 == 0 ? fotogramas / 2.0 : fotogramas;
        // Values of pasosPorCasilla below 1 count as 1.
        double zancadas = Math.Max(1.0, pasosPorCasilla) * tramo;
        double relativo = (paso + Math.Clamp(progreso, 0f, 1f)) * zancadas;
        // El redondeo binario puede dejar un valor entero justo por debajo de sí mismo:
        // la tolerancia evita entregar el fotograma anterior.
        const double tolerancia = 1e-6;
        double minimo = Math.Floor(relativo + tolerancia);
        // The cap is the last frame of the current tile, so progress clamped to 1 never shows the
        // first frame of the next tile.
        double maximo = Math.Ceiling((paso + 1) * zancadas - tolerancia) - 1.0;
        return (int)(Math.Min(minimo, maximo) % fotogramas);
    }

    /// <summary>
    /// Fotograma que corresponde a un instante dentro de una secuencia. Repetir da la
    /// vuelta sobre ella; no repetir se queda en el último hasta que el estado cambie.
    /// <paramref name="cantidad"/> 0 o 1 dibuja el primero.
    /// </summary>
    public static int Fotograma(ulong reloj, int cantidad, int ms, bool repetir)
    {
        if (cantidad <= 1 || ms <= 0)
        {
            return 0;
        }

        // With ms 100 and clock 950 the index is 9: six repeating frames give 3, and six
        // non-repeating frames give 5.
        ulong indice = reloj / (ulong)ms;
        return (int)(repetir ? indice % (ulong)cantidad : Math.Min(indice, (ulong)cantidad - 1));
    }
}
