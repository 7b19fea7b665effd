/*
 * Turns typed WhatsApp numbers into digits-only international form, accepting only shapes it can
 * check. TentarNormalizar cleans the syntax, then sends '+' input to InternacionalValido and other
 * input to the Brazilian rules, prefixing 55 when needed. CanonicoValido re-checks a stored
 * result.
 */
using System.Text.RegularExpressions;

namespace GalsaRen.Contratos;

/// <summary>Normaliza apenas DDD e numeração verificáveis, nunca produzindo um destino válido por coincidência de dígitos.</summary>
public static class TelefoneWhatsApp
{
    private static readonly HashSet<string> Ddds = "11 12 13 14 15 16 17 18 19 21 22 24 27 28 31 32 33 34 35 37 38 41 42 43 44 45 46 47 48 49 51 53 54 55 61 62 63 64 65 66 67 68 69 71 73 74 75 77 79 81 82 83 84 85 86 87 88 89 91 92 93 94 95 96 97 98 99"
        .Split(' ').ToHashSet();

    /// <summary>Marca apenas padrões de planos verificáveis; a superfície de planos do E.164 não torna qualquer dígito válido.</summary>
    private static readonly Dictionary<string, string> Planos = new()
    {
        ["1"] = "[2-9][0-9]{2}[2-9][0-9]{6}",
        ["44"] = "[1-9][0-9]{9}",
        ["47"] = "[2-9][0-9]{7}",
        ["351"] = "[29][0-9]{8}",
        ["33"] = "[1-9][0-9]{8}",
        ["34"] = "[6-9][0-9]{8}",
        ["49"] = "[1-9][0-9]{6,10}",
        ["61"] = "[2-478][0-9]{8}",
        ["64"] = "[2-9][0-9]{7,9}",
        ["81"] = "[1-9][0-9]{8,9}",
        ["82"] = "[1-9][0-9]{7,9}",
        ["91"] = "[1-9][0-9]{9}",
        ["27"] = "[1-9][0-9]{8}",
        ["54"] = "[1-9][0-9]{9,10}",
        ["56"] = "[2-9][0-9]{8}",
        ["57"] = "[1-9][0-9]{9}",
        ["598"] = "[2-9][0-9]{7}",
        ["595"] = "[1-9][0-9]{8}",
    };

    public static bool TentarNormalizar(string? valor, out string numero)
    {
        numero = "";
        var entrada = (valor ?? "").Trim();
        // Allows only digits, spaces, parentheses, dots and hyphens after an optional leading
        // plus, at most 80 characters.
        if (entrada.Length is 0 or > 80 || !Regex.IsMatch(entrada, @"^\+?[0-9 ().-]+$")) return false;
        // At most one pair of parentheses, never nested and never closed before opened.
        int parenteses = 0;
        foreach (var caractere in entrada)
        {
            if (caractere == '(' && ++parenteses > 1) return false;
            if (caractere == ')' && --parenteses < 0) return false;
        }
        if (parenteses != 0) return false;

        string digitos = new(entrada.Where(char.IsAsciiDigit).ToArray());
        if (entrada.StartsWith('+'))
        {
            if (!InternacionalValido(digitos)) return false;
            numero = digitos;
            return true;
        }

        // Example: 5511912345678 has 13 digits and 11912345678 passes BrasileiroValido, so it is
        // kept as is.
        if (digitos.StartsWith("55") && digitos.Length is 12 or 13 && BrasileiroValido(digitos[2..]))
        {
            numero = digitos;
            return true;
        }
        // A 10-digit landline needs its area code in parentheses, as in (11) 3234-5678, while an
        // 11-digit mobile does not. Example: (11) 91234-5678 gives 5511912345678.
        bool ddd = Regex.IsMatch(entrada, @"^\([0-9]{2}\)\s*[0-9]{4,5}[ -]?[0-9]{4}$");
        if (BrasileiroValido(digitos) && (digitos.Length == 11 || ddd))
        {
            numero = "55" + digitos;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Eleven digits must be a mobile number starting with 9, and ten a landline starting with 2 to
    /// 5. Local digits that are all equal, such as 22222222, are refused.
    /// </summary>
    private static bool BrasileiroValido(string n)
        => n.Length is 10 or 11 && Ddds.Contains(n[..2])
           && Regex.IsMatch(n[2..], n.Length == 11 ? "^9[0-9]{8}$" : "^[2-5][0-9]{7}$")
           && n[2..].Any(c => c != n[2]);

    private static bool InternacionalValido(string n)
    {
        // E.164 shape: 8 to 15 digits and no leading zero.
        if (!Regex.IsMatch(n, "^[1-9][0-9]{7,14}$")) return false;
        if (n.StartsWith("55")) return BrasileiroValido(n[2..]);
        // No key in Planos begins another, so at most one plan can apply; a country code with no
        // plan is refused.
        foreach (var (prefixo, plano) in Planos)
        {
            if (!n.StartsWith(prefixo, StringComparison.Ordinal)) continue;
            var local = n[prefixo.Length..];
            return Regex.IsMatch(local, "^" + plano + "$") && local.Any(c => c != local[0]);
        }
        return false;
    }

    /// <summary>
    /// Expects the form without a plus, as TentarNormalizar returns it.
    /// </summary>
    public static bool CanonicoValido(string? numero)
        => numero is not null && InternacionalValido(numero);
}
