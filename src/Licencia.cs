using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace SelraRix.AutoCAD;

/// <summary>Resultado de verificar un par correo + clave.</summary>
internal sealed record ResultadoLicencia(EstadoClave Estado, bool EsPrueba, DateTime Vence)
{
    /// <summary>True si la clave deja usar el plugin (compra o prueba vigente).</summary>
    public bool Habilita => Estado is EstadoClave.Permanente or EstadoClave.PruebaVigente;
}

/// <summary>
/// Licencia del plugin. La clave se verifica sin conexión contra la clave pública RSA de abajo.
///
/// Formato de la clave: base64url (sin relleno) de los bytes de carga + firma, donde la carga es el
/// texto ASCII "P|" (compra) o "T|aaaaMMdd|" (prueba hasta esa fecha, inclusive) y la firma es
/// RSA PKCS#1 v1.5 con SHA-256 sobre el UTF-8 de carga + correo normalizado (sin espacios en los
/// extremos y en minúsculas); p. ej. "T|20270315|ana@ejemplo.com".
///
/// Se guardan el correo y la clave, en texto plano, en %APPDATA%\SelraRix\licencia.txt.
/// </summary>
internal static class Licencia
{
    private const string ModuloPublico =
        "5axIQc4sgGJIjYupqp7wsAjnXRNntKC290uD+oqJCOL22exD5Jag8vw4rlszNOASU9DvmjblETqxwlIvZO8aUZo4mdydiOOb" +
        "CS6rp1ACZpZN2f3PTVAH1ySXoEm6EX6E52CtuxiS9uoWH/oKHrHv1hd8G6Mgzi/lAbPgg0z0LPyv60cCKK4HsAPgg9AGcmU9" +
        "+WopfsF/Z3PIgYmwJ7R7BZcntr2116/H6GqCX4qsZPZkEjNe86LWZICmdnpW+z8/W7Czx9pN+i0GHUhf4QVziYU5S0UfD7f3" +
        "tiYsIhTutINpoPqP038awBswxs5sWJPJS4L3oTd+5VikAlY2E8gluQ==";
    private const string ExponentePublico = "AQAB";

    private static readonly string[] Meses =
    {
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre",
    };

    /// <summary>Carpeta donde se guarda la licencia (las pruebas la apuntan a una carpeta temporal).</summary>
    internal static string Carpeta = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelraRix");

    private static string Archivo => Path.Combine(Carpeta, "licencia.txt");

    /// <summary>Lee la licencia guardada y deja su estado en PluginState.</summary>
    public static void Cargar()
    {
        string[] lineas = File.Exists(Archivo) ? File.ReadAllLines(Archivo) : new string[0];
        string correo = lineas.Length > 0 ? lineas[0] : "";
        string clave  = lineas.Length > 1 ? lineas[1] : "";
        Aplicar(correo, Verificar(correo, clave));
    }

    /// <summary>
    /// True si el plugin está activado y, si es de prueba, no pasó su fecha. Si no, explica en la
    /// línea de comandos cómo activarlo.
    /// </summary>
    public static bool Exigir()
    {
        bool vencida = PluginState.LicenciaEsPrueba
            && PluginState.LicenciaVence is DateTime vence && vence.Date < DateTime.Today;
        if (PluginState.LicenciaActiva && !vencida) return true;

        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
            "\n[SelraRix] " + (vencida ? "La prueba venció. " : "El plugin no está activado. ") +
            "Actívalo en la cinta SelraRix › Activar con el correo y la clave de tu compra.\n");
        return false;
    }

    /// <summary>Verifica el par correo + clave; lo guarda y actualiza PluginState solo si habilita.</summary>
    public static ResultadoLicencia ActivarYGuardar(string correo, string clave)
    {
        var r = Verificar(correo, clave);
        if (!r.Habilita) return r;

        Directory.CreateDirectory(Carpeta);
        File.WriteAllLines(Archivo, new[] { correo.Trim(), clave.Trim() });
        Aplicar(correo.Trim(), r);
        return r;
    }

    /// <summary>Fecha en español, p. ej. "15 de marzo de 2027".</summary>
    public static string FechaLegible(DateTime fecha) =>
        $"{fecha.Day} de {Meses[fecha.Month - 1]} de {fecha.Year}";

    private static void Aplicar(string correo, ResultadoLicencia r)
    {
        PluginState.LicenciaActiva   = r.Habilita;
        PluginState.CorreoLicencia   = r.Habilita ? correo : null;
        PluginState.LicenciaEsPrueba = r.Habilita && r.EsPrueba;
        PluginState.LicenciaVence    = r.Habilita && r.EsPrueba ? r.Vence : null;
    }

    private static ResultadoLicencia Verificar(string correo, string clave)
    {
        var invalida = new ResultadoLicencia(EstadoClave.Invalida, false, default);
        byte[] bytes;
        try
        {
            string b64 = clave.Trim().Replace('-', '+').Replace('_', '/');
            bytes = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        }
        catch (FormatException) { return invalida; }

        bool esPrueba = bytes.Length > 11 && bytes[0] == 'T' && bytes[1] == '|' && bytes[10] == '|';
        bool esCompra = bytes.Length > 2 && bytes[0] == 'P' && bytes[1] == '|';
        DateTime vence = default;
        if (esPrueba && !DateTime.TryParseExact(Encoding.ASCII.GetString(bytes, 2, 8), "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out vence))
            return invalida;
        if (!esPrueba && !esCompra) return invalida;

        int largoCarga = esPrueba ? 11 : 2;
        byte[] firmado = Encoding.UTF8.GetBytes(
            Encoding.ASCII.GetString(bytes, 0, largoCarga) + correo.Trim().ToLowerInvariant());
        byte[] firma = bytes.Skip(largoCarga).ToArray();

        bool valida;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus  = Convert.FromBase64String(ModuloPublico),
                Exponent = Convert.FromBase64String(ExponentePublico),
            });
            valida = rsa.VerifyData(firmado, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException) { valida = false; }

        if (!valida) return invalida;
        if (!esPrueba) return new ResultadoLicencia(EstadoClave.Permanente, false, default);
        return new ResultadoLicencia(
            vence < DateTime.Today ? EstadoClave.PruebaVencida : EstadoClave.PruebaVigente, true, vence);
    }
}
