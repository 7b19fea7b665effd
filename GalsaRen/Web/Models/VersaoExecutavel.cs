/*
 * Version of the running executable, read from its assembly: the version number, the build
 * (informational version) and when the file was generated, in Brasília time.
 */
using System;
using System.Reflection;

namespace GalsaRen.Web.Models
{
    public static class VersaoExecutavel
    {
        private static readonly Assembly Assembly = typeof(VersaoExecutavel).Assembly;

        public static string Numero { get; } = Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        public static string Compilacao { get; } =
            Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Numero;

        public static string VersaoAplicacao => Numero;

        public static string Geracao { get; } = GeracaoBrasilia();

        private static string GeracaoBrasilia()
        {
            var arquivo = Assembly.Location;
            if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo)) return "—";
            var utc = File.GetLastWriteTimeUtc(arquivo);
            return utc.AddHours(-3).ToString("dd/MM/yyyy HH:mm");
        }
    }
}
