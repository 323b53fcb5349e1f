/*
 * Tests validation of character names, account credentials and chat text, each check reporting a
 * motive key for the refusal.
 */
using MelviVia.Reglas.Cuentas;
using MelviVia.Reglas.Social;

namespace MelviVia.Pruebas.Reglas;

public class CuentasPruebas
{
    [Theory]
    [InlineData("Ana María", "")]
    [InlineData(" Ana", "nombre.error.espacios_alrededor")]
    [InlineData("A", "nombre.error.longitud")]
    [InlineData("Ana3", "nombre.error.caracteres")]
    [InlineData("Ana de Luz", "nombre.error.demasiados_espacios")]
    [InlineData("Ádmin Jefe", "nombre.error.reservado")]
    public void El_nombre_de_personaje_se_valida_con_su_motivo(string nombre, string motivo)
        => Assert.Equal(motivo, ReglasNombre.Comprobar(nombre).MotivoClave);

    [Theory]
    [InlineData("ana@puerto.es", "secreto12", "")]
    [InlineData("ana@puerto", "secreto12", "cuenta.error.correo_invalido")]
    [InlineData("ana @puerto.es", "secreto12", "cuenta.error.correo_invalido")]
    [InlineData("@puerto.es", "secreto12", "cuenta.error.correo_invalido")]
    [InlineData("ana@puerto.es", "corta", "cuenta.error.contrasena_corta")]
    [InlineData("ana@puerto.es", "secreto\n12", "cuenta.error.contrasena_invalida")]
    public void Las_credenciales_se_validan_con_su_motivo(string correo, string contrasena, string motivo)
    {
        var c = ReglasCredenciales.ComprobarCorreo(correo);
        var p = ReglasCredenciales.ComprobarContrasena(contrasena);
        // The email motive wins when both fail, so rows testing the password use a valid email.
        Assert.Equal(motivo, !c.Valido ? c.MotivoClave : p.MotivoClave);
    }

    [Fact]
    public void El_chat_normaliza_blancos_y_controles_y_corta_al_maximo()
    {
        // Tabs and newlines collapse to single spaces, the bell character is dropped and the ends
        // are trimmed.
        Assert.Equal("hola a todos", ReglasChat.Normalizar("  hola \t a\u0007 todos \n"));
        // A 500-character input is cut to exactly LongitudMaxima.
        Assert.Equal(ReglasChat.LongitudMaxima, ReglasChat.Normalizar(new string('x', 500)).Length);
    }
}
