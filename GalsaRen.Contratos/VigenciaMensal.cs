/*
 * Computes the new due date after mensalidades paid months. Zero or negative counts, a default
 * confirmation and overly large counts are refused before anything changes.
 */
namespace GalsaRen.Contratos;

/// <summary>Rolls monthly validity forward from the later of the current due date and the confirmation date.</summary>
public static class VigenciaMensal
{
    public static DateTime Renovar(DateTime? vencimento, DateTime confirmacao, int mensalidades = 1)
    {
        if (confirmacao == default || mensalidades < 1) throw new ArgumentOutOfRangeException(nameof(mensalidades));
        var baseMeses = vencimento is { } v && v > confirmacao ? v : confirmacao;
        // Counts the months left up to December 9999; a base in October 9999 allows 2. Adding one
        // month at a time keeps any end-of-month clamp, so day 31 can drift to 28.
        int maximo = (9999 - baseMeses.Year) * 12 + 12 - baseMeses.Month;
        if (mensalidades > maximo) throw new ArgumentOutOfRangeException(nameof(mensalidades),
            "Periodo ultrapassa o limite tecnico de datas; nenhuma renovacao foi aplicada.");
        for (int i = 0; i < mensalidades; i++) baseMeses = baseMeses.AddMonths(1);
        return baseMeses;
    }
}
