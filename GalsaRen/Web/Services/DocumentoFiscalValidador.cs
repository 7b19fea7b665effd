/*
 * Checks a Brazilian tax document given as digits only: an 11-digit CPF or a 14-digit CNPJ whose
 * two check digits are correct. Sequences of one repeated digit are refused.
 */
namespace GalsaRen.Web.Services;

public static class DocumentoFiscalValidador
{
    public static bool Valido(string? digitos)
    {
        if (digitos is null || !digitos.All(char.IsAsciiDigit) || digitos.Distinct().Count() == 1) return false;
        return digitos.Length switch
        {
            11 => Confere(digitos, [10, 9, 8, 7, 6, 5, 4, 3, 2]) && Confere(digitos, [11, 10, 9, 8, 7, 6, 5, 4, 3, 2]),
            14 => Confere(digitos, [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2]) && Confere(digitos, [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2]),
            _ => false
        };
    }

    /// <summary>
    /// The check digit after the weighted prefix is 11 minus the sum modulo 11, or 0 when that
    /// gives 10 or 11.
    /// </summary>
    private static bool Confere(string digitos, int[] pesos)
    {
        var soma = pesos.Select((peso, i) => (digitos[i] - '0') * peso).Sum();
        var resto = soma % 11;
        return digitos[pesos.Length] - '0' == (resto < 2 ? 0 : 11 - resto);
    }
}
