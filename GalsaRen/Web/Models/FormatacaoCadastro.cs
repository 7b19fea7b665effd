/*
 * Phone formatting for the registration forms, on top of the contract's WhatsApp rules:
 * NormalizarTelefone gives the digits with country code (unchanged when applied to its own
 * output), TelefoneValido accepts only numbers the contract can check, and Telefone gives the
 * display form.
 */
using GalsaRen.Contratos;

namespace GalsaRen.Web.Models
{
    public static class FormatacaoCadastro
    {
        /// <summary>
        /// A number the contract does not recognise keeps only its digits.
        /// </summary>
        public static string NormalizarTelefone(string? valor)
        {
            if (TelefoneWhatsApp.TentarNormalizar(valor, out var numero)) return numero;
            if (TelefoneWhatsApp.CanonicoValido(valor)) return valor!;
            return new string((valor ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        }

        public static bool TelefoneValido(string? valor) =>
            TelefoneWhatsApp.CanonicoValido(NormalizarTelefone(valor));

        /// <summary>
        /// Brazilian numbers show as +55 (11) 91234-5678; others as + and their digits; text that
        /// is no phone number is shown as typed.
        /// </summary>
        public static string Telefone(string? valor)
        {
            var numero = NormalizarTelefone(valor);
            if (!TelefoneWhatsApp.CanonicoValido(numero)) return (valor ?? string.Empty).Trim();
            if (numero.StartsWith("55") && numero.Length is 12 or 13)
            {
                var local = numero[4..];
                return $"+55 ({numero[2..4]}) {local[..^4]}-{local[^4..]}";
            }
            return "+" + numero;
        }
    }
}
