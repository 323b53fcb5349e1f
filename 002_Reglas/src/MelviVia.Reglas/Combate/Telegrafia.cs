/*
 * Describes a telegraphed area on one floor and answers two questions: which cells it covers,
 * listed by Afectadas, and whether one cell is inside, computed by Alcanza without listing cells.
 * Tamano is the reach in cells, and the Linea and Cono shapes follow whatever step
 * Posicion.Desplazar makes for Direccion.
 */
using MelviVia.Reglas.Mundo;

namespace MelviVia.Reglas.Combate;

public readonly record struct Telegrafia(
    FormaTelegrafia Forma,
    IntencionColor Color,
    Posicion Origen,
    int Milisegundos,
    Direccion Direccion = Direccion.Sur,
    int Tamano = 1)
{
    /// <summary>
    /// Diagonal cones step diagonally and widen along Y, so the reach is 2*Tamano-1 (Tamano 3 gives
    /// 5), computed in long and clamped to int.MaxValue.
    /// </summary>
    public int RadioEnvolvente => Forma switch
    {
        FormaTelegrafia.Casilla => 0,
        FormaTelegrafia.Cono when Direcciones.EsDiagonal(Direccion) && Tamano > 0 => (int)Math.Min(int.MaxValue, 2L * Tamano - 1L),
        _ => Math.Max(0, Tamano)
    };

    public IEnumerable<Posicion> Afectadas()
    {
        switch (Forma)
        {
            case FormaTelegrafia.Circulo:
            case FormaTelegrafia.Anillo:
                // Walks the full square of radius Tamano, (2*Tamano+1)^2 cells; a negative Tamano
                // leaves the loops empty.
                for (int dy = -Tamano; dy <= Tamano; dy++)
                {
                    for (int dx = -Tamano; dx <= Tamano; dx++)
                    {
                        // A ring keeps only cells where |dx| or |dy| equals Tamano, so Tamano 1
                        // yields 8 cells and skips Origen.
                        if (Forma == FormaTelegrafia.Anillo && Math.Abs(dx) != Tamano && Math.Abs(dy) != Tamano)
                        {
                            continue;
                        }

                        yield return Origen with { X = Origen.X + dx, Y = Origen.Y + dy };
                    }
                }
                break;

            case FormaTelegrafia.Linea:
            {
                Posicion celda = Origen;
                // The line begins one step past Origen, so Origen itself is never yielded.
                for (int paso = 0; paso < Tamano; paso++)
                {
                    celda = celda.Desplazar(Direccion);
                    yield return celda;
                }
                break;
            }

            case FormaTelegrafia.Cono:
                for (int distancia = 1; distancia <= Tamano; distancia++)
                {
                    Posicion centro = Origen;
                    for (int paso = 0; paso < distancia; paso++)
                    {
                        centro = centro.Desplazar(Direccion);
                    }

                    // Row d is 2d-1 cells wide, so Tamano 2 yields 1+3 = 4 cells.
                    int lateral = distancia - 1;
                    for (int desplazamiento = -lateral; desplazamiento <= lateral; desplazamiento++)
                    {
                        // Only Norte and Sur spread across X; every other direction, diagonals
                        // included, spreads along Y.
                        yield return Direccion is Direccion.Norte or Direccion.Sur
                            ? centro with { X = centro.X + desplazamiento }
                            : centro with { Y = centro.Y + desplazamiento };
                    }
                }
                break;

            case FormaTelegrafia.Casilla:
                yield return Origen;
                break;
        }
    }

    public bool Alcanza(Posicion posicion)
    {
        // Cells on another floor are never reached, whatever the shape.
        if (posicion.Piso != Origen.Piso)
        {
            return false;
        }

        int dx = posicion.X - Origen.X;
        int dy = posicion.Y - Origen.Y;
        int distancia = Math.Max(Math.Abs(dx), Math.Abs(dy));

        return Forma switch
        {
            FormaTelegrafia.Casilla => dx == 0 && dy == 0,
            FormaTelegrafia.Circulo => Tamano >= 0 && distancia <= Tamano,
            FormaTelegrafia.Anillo => Tamano >= 0 && distancia == Tamano,
            FormaTelegrafia.Linea => EnLinea(dx, dy),
            FormaTelegrafia.Cono => EnCono(dx, dy),
            _ => false
        };
    }

    private bool EnLinea(int dx, int dy)
    {
        if (Tamano <= 0)
        {
            return false;
        }

        // The unit step comes from Desplazar rather than being assumed; a zero step cannot define
        // a line.
        Posicion paso1 = Origen.Desplazar(Direccion);
        int pasoX = paso1.X - Origen.X;
        int pasoY = paso1.Y - Origen.Y;
        if (pasoX == 0 && pasoY == 0)
        {
            return false;
        }

        // Projects the offset onto the step, then requires an exact multiple of it: with step
        // (1,0) and Tamano 3, offset (2,0) is reached and (2,1) is not.
        int distancia = pasoX != 0 ? dx * pasoX : dy * pasoY;
        return distancia >= 1 && distancia <= Tamano && dx == pasoX * distancia && dy == pasoY * distancia;
    }

    private bool EnCono(int dx, int dy)
    {
        if (Tamano <= 0)
        {
            return false;
        }

        Posicion paso1 = Origen.Desplazar(Direccion);
        int pasoX = paso1.X - Origen.X;
        int pasoY = paso1.Y - Origen.Y;
        if (pasoX == 0 && pasoY == 0)
        {
            return false;
        }

        bool vertical = Direccion is Direccion.Norte or Direccion.Sur;
        // Distance runs along Y for Norte and Sur and along X otherwise; the cell may stray at
        // most distance-1 sideways from that row's centre.
        int distancia = vertical ? dy * pasoY : dx * pasoX;
        if (distancia < 1 || distancia > Tamano)
        {
            return false;
        }

        int lateral = vertical ? Math.Abs(dx - pasoX * distancia) : Math.Abs(dy - pasoY * distancia);
        return lateral <= distancia - 1;
    }
}
