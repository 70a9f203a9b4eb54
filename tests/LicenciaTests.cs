/*
 * Tests the license gate. Each test points Licencia.Carpeta at a fresh temporary folder and resets
 * the PluginState license flags in both the constructor and Dispose. The tests check several
 * behaviors: commands only ask for activation when no license is stored, keys that fail to
 * validate are neither saved nor activated, and Cargar leaves the plug-in inactive when the file
 * is missing or altered. They also check that Exigir follows PluginState, including when a trial
 * expires.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using SelraRix.AutoCAD;
using Xunit;

namespace SelraRix.Tests;

[Collection("AutoCAD")]
public class LicenciaTests : IDisposable
{
    public LicenciaTests()
    {
        // Redirecting the folder keeps the tests away from any real license file, and Dispose
        // deletes the folder only if a test created it.
        Licencia.Carpeta = Path.Combine(Path.GetTempPath(), "selrarix-lic-" + Guid.NewGuid().ToString("N"));
        PluginState.LicenciaActiva = false;
    }

    public void Dispose()
    {
        if (Directory.Exists(Licencia.Carpeta)) Directory.Delete(Licencia.Carpeta, true);
        PluginState.LicenciaActiva = false;
        PluginState.LicenciaEsPrueba = false;
        PluginState.LicenciaVence = null;
    }

    // Carga + 256 bytes que no son la firma; sin la clave privada no hay clave válida con la que
    // probar un correo equivocado, así que "correo o firma que no corresponden" es un mismo caso.
    private static string ConFirmaFalsa(string carga) =>
        Convert.ToBase64String(Encoding.ASCII.GetBytes(carga).Concat(Enumerable.Repeat((byte)0x5A, 256)).ToArray())
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void SinLicenciaGuardada_CadaComandoSoloPideActivar()
    {
        Anfitrion.Iniciar();
        Anfitrion.CargarPlugin(typeof(PluginApp).Assembly); // Initialize → Licencia.Cargar() de la carpeta vacía
        // Command names are collected by reflection from the CommandMethod attributes, so any new
        // command is checked too.
        var comandos = typeof(PluginCommands).GetMethods()
            .Select(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName).Where(n => n != null).ToList();

        Assert.Contains("SELRARIX", comandos);
        foreach (string comando in comandos)
        {
            // Output is cleared before each command, so the exact-match assertion sees only that
            // command's message.
            Anfitrion.LimpiarSalida();
            Anfitrion.Ejecutar(comando);
            Assert.Equal("\n[SelraRix] El plugin no está activado. Actívalo en la cinta SelraRix › Activar " +
                         "con el correo y la clave de tu compra.\n", Anfitrion.Salida);
        }
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("ana@ejemplo.com", "esto no es una clave!")]
    [InlineData("ana@ejemplo.com", "P|")]
    [InlineData("ana@ejemplo.com", "T|20991399|")]
    [InlineData("ana@ejemplo.com", "T|20991231|")]
    public void ClaveRechazada_NoSeGuardaNiActiva(string correo, string carga)
    {
        // Payloads containing '|' get the fake signature. The other keys, one empty and one with
        // characters outside base64url, are passed as they are.
        string clave = carga.Contains("|") ? ConFirmaFalsa(carga) : carga;

        var r = Licencia.ActivarYGuardar(correo, clave);

        Assert.Equal(EstadoClave.Invalida, r.Estado);
        Assert.False(r.Habilita);
        // Not even the folder may exist, which shows nothing was written for a rejected key.
        Assert.False(Directory.Exists(Licencia.Carpeta));
        Assert.False(PluginState.LicenciaActiva);
        Assert.False(Licencia.Exigir());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Cargar_SinLicenciaOConClaveAlterada_QuedaInactivo(bool guardada)
    {
        // The flag is set to active first, so the test shows that Cargar itself turns it off.
        PluginState.LicenciaActiva = true;
        if (guardada)
        {
            Directory.CreateDirectory(Licencia.Carpeta);
            // The stored file has the email on its first line and the key on its second.
            File.WriteAllLines(Path.Combine(Licencia.Carpeta, "licencia.txt"),
                new[] { "ana@ejemplo.com", ConFirmaFalsa("P|") });
        }

        Licencia.Cargar();

        Assert.False(PluginState.LicenciaActiva);
        Assert.Null(PluginState.CorreoLicencia);
        Assert.False(Licencia.Exigir());
    }

    [Theory]
    [InlineData(false, false, 0, false)]
    [InlineData(true, false, 0, true)]
    [InlineData(true, true, 0, true)]    // la prueba vale hasta el día de vencimiento, inclusive
    [InlineData(true, true, -1, false)]  // prueba pasada de fecha
    public void Exigir_SigueAPluginState(bool activa, bool esPrueba, int diasHastaVencer, bool esperado)
    {
        PluginState.LicenciaActiva = activa;
        PluginState.LicenciaEsPrueba = esPrueba;
        // A license that is not a trial has no expiry date, so LicenciaVence is null.
        PluginState.LicenciaVence = esPrueba ? DateTime.Today.AddDays(diasHastaVencer) : null;

        Assert.Equal(esperado, Licencia.Exigir());
    }
}
