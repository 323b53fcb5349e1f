/*
 * Declares the two client start-up modes, Real and Fixture.
 */
namespace MelviVia.Cliente.Arranque;

public enum ModoArranqueCliente
{
    Real,
    Fixture
}
