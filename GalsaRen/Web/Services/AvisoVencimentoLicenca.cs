/*
 * Decides whether a licence's end date is close enough to show a warning, and builds the number of
 * days and the message.
 */
using GalsaRen.Web.Models;

namespace GalsaRen.Web.Services;

public sealed record AvisoVencimentoLicenca(DateTime Vencimento, int DiasRestantes, bool Expirada, string Mensagem)
{
    public static AvisoVencimentoLicenca? Calcular(LicencaLocal? licenca, DateTime agora)
    {
        // Returns null when there is no licence, no ValidoAte date, or the type is "PERMANENTE" in
        // any case.
        if (licenca?.ValidoAte is not { } vencimento
            || string.Equals(licenca.Tipo, "PERMANENTE", StringComparison.OrdinalIgnoreCase))
            return null;
        var ate = vencimento - agora;
        // Exactly 7 days still warns.
        if (ate > TimeSpan.FromDays(7)) return null;
        var expirada = ate <= TimeSpan.Zero;
        // Partial days round up, so 2.1 days shows 3 and 0.2 days shows 1.
        var dias = expirada ? 0 : (int)Math.Ceiling(ate.TotalDays);
        // A date on the same calendar day says "today" even when several hours remain.
        var mensagem = expirada ? "Sua licença venceu. O acesso depende de revalidação."
            : vencimento.Date == agora.Date ? "Sua licença vence hoje."
            : dias == 1 ? "Sua licença vence em até 1 dia."
            : $"Sua licença vence em até {dias} dias.";
        return new AvisoVencimentoLicenca(vencimento, dias, expirada, mensagem);
    }
}
