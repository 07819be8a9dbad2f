/*
 * Holds compile-time string constants shared by the program: a default server base address and an
 * RSA public key in the XML form that .NET's RSA FromXmlString reads. It also names the product,
 * the executables, the game process, the marker and URL files, the temporary download suffix and
 * the uninstall registry key.
 */
namespace PelneTor
{
    internal static class BuildInfo
    {
        public const string DefaultBaseUrl = "http://203.0.113.10/syrorio/";
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>tWlE/uMKrPPWNcj8uaZN6ybf9HLOkEILuU8fs8jopupcsQ/vTlWHqSwZRYEO2MaPX9N31AdRhtVY74YQDFVezqrOsvKuYJ+U2AbZZyV5FgOc/XHzEkCZSEX0tXJgfyebVC+YVjTAaDN63bDP7AWxtclsib4PH4ISaBsSBsZG6txg02HOqKnJX5tGLSOG/4jaZhPoFgCB+soqceyq9j0cdE2dbPRDHohHPU+oFFatSrbQRPIra/xzj8PfrNcExblT+Q3jpdVXwjUroUjFK1xbOTLXnxsu99QCygCwOFim+RJk328etAo1dTsUmAwP4gWzUcmpA6cjUrDc636qpCKs1PlFkUyByLqCshXQiydLVskCQGZcjYHc5OS++byL0G6JMmdR7Iq/ksJozrdh8sYIXy/Vn3kNtXsBvA/GiOlzUW6nanMPUctYG4tb+kWYzajv4/wUbuwFs4wbUakdmd5FJJdZK/DWkxuTJsrIJnnZBoqZ0CMhSYxsLMQ8glrtL4rt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    internal static class Const
    {
        public const string ProductName = "Brick-Force Remastered";
        public const string SetupTitle = "Brick-Force Remastered Setup";
        public const string LauncherExe = "Brick-Force Remastered.exe";
        public const string GameExe = "BrickForce.exe";
        public const string GameProcess = "BrickForce";
        /// <summary>
        /// MainForm checks for this same file name as a literal string, so renaming it here does
        /// not change that check.
        /// </summary>
        public const string StateFile = "syrorio-installed.txt";
        /// <summary>
        /// MainForm also spells this name out literally when it copies the file into a new install
        /// folder.
        /// </summary>
        public const string UrlFile = "update-url.txt";
        public const string TempSuffix = ".bfr-download";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SyroRio";
    }
}
