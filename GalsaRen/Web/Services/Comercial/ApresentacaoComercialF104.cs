/*
 * Builds an immutable view model for a monthly-plan checkout screen from a server price table, and
 * maps each purchase state to a fixed status message. Preparar checks its inputs, takes the
 * order's pricing from CalculosMensais.Comprar and the plan list from the price table, then
 * returns the record. ComUpgrade can then be applied to that result to add a prorated upgrade
 * quote. The record itself only formats cent amounts and UTC instants for display.
 */
using System.Globalization;
using GalsaRen.Contratos.Comercial;

namespace GalsaRen.Web.Services.Comercial;

// Modelo puro de apresentação.  Não faz rede, transação, secret,
// pagamento ou sessão.  Valores chegam em centavos e são apenas exibidos.
public sealed record ApresentacaoF104(bool Habilitada,
    IReadOnlyList<OpcaoPlanoF104> Planos, PlanoMensal Plano, int Quantidade,
    long UnitarioCentavos, long TotalCentavos, string Versao, DateTimeOffset? InicioUtc,
    DateTimeOffset? FimUtc, DateTimeOffset? ValidadeCotacaoUtc,
    EstadoApresentacaoF104 Estado, string Mensagem, int LimiteMensagens, int DisponivelMensagens,
    bool Upgrade, long? DiferencaUpgradeCentavos) {
    /// <summary>
    /// Constant false, whatever the state or flags.
    /// </summary>
    public bool PodeGerarCobrancaReal => false;
    /// <summary>
    /// Divides in decimal so cents are not lost: 12345 becomes 123.45, shown with the pt-BR
    /// currency pattern to two places.
    /// </summary>
    public string Moeda(long centavos) => (centavos / 100m).ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// A null instant shows as "A confirmar", so a missing period start or end still renders.
    /// </summary>
    public string Brasilia(DateTimeOffset? data) => data is null ? "A confirmar"
        : TimeZoneInfo.ConvertTime(data.Value, TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo"))
            .ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("pt-BR"));
}

public static class ApresentacaoComercialF104
{
    // Monta catálogo, estado e preço.  Nenhum cálculo é feito na tela.
    public static ApresentacaoF104 Preparar(FlagsComercialF104 flags,
        PedidoCompraMensal pedido,
        IReadOnlyDictionary<PlanoMensal, PrecoMensal> tabelaServidor,
        EstadoApresentacaoF104 estado,
        IReadOnlyList<PeriodoMensal>? periodos = null,
        DateTimeOffset? validade = null,
        int disponivel = 0) {
        // Rejects an undefined state value and a balance outside 0 to 220 before any pricing
        // happens.
        if (!Enum.IsDefined(estado) || disponivel is < 0 or > 220)
            throw new ArgumentException("Estado ou saldo invalido.");
        var total = CalculosMensais.Comprar(pedido, tabelaServidor);
        // Sorted by the plan enum's order; any plan other than Essencial is labelled
        // "Profissional".
        var planos = Array.AsReadOnly(tabelaServidor.Values.OrderBy(x => x.Plano)
            .Select(x => new OpcaoPlanoF104(x.Plano, x.Plano == PlanoMensal.Essencial ? "Essencial" : "Profissional",
                x.Centavos, x.VersaoComercial)).ToArray());
        // The default arm covers every defined state not listed here.
        string message = estado switch {
            EstadoApresentacaoF104.Previa => "Prévia de TESTE. Nenhuma cobrança será gerada.",
            EstadoApresentacaoF104.PendentePagamento => "Aguardando confirmação financeira. Nenhum novo período foi liberado.",
            EstadoApresentacaoF104.EmConciliacao => "Confirmação em conciliação. Não repita o pagamento.",
            EstadoApresentacaoF104.AplicadaSimulacao => "Compra aplicada apenas no ambiente fictício. Não representa pagamento real.",
            EstadoApresentacaoF104.Revisao => "A compra precisa de revisão. O valor comprovado permanece registrado; não será criada cobrança complementar automática.",
            EstadoApresentacaoF104.Expirada => "Cotação expirada. Solicite nova cotação antes de pagar.",
            _ => "Não foi possível concluir. Seus direitos anteriores foram preservados."
        };
        // A apresentação continua neste processo e sem gateway real.
        // Nenhum dos estados emite cobrança.
        bool ativo = flags.InterfaceExperimental && flags.AmbienteFicticio;
        // The start comes from the first period and the end from the last, and a null or empty
        // list leaves both null. The 220 allowance and the available balance are used only for
        // Profissional, and are 0 otherwise. Upgrade starts false with no difference until
        // ComUpgrade sets it.
        return new ApresentacaoF104(ativo, planos, total.Plano, total.Quantidade,
            total.UnitarioCentavos, total.TotalCentavos, total.VersaoComercial,
            periodos?.FirstOrDefault()?.InicioUtc, periodos?.LastOrDefault()?.FimUtc, validade,
            estado, message, total.Plano == PlanoMensal.Profissional ? 220 : 0,
            total.Plano == PlanoMensal.Profissional ? disponivel : 0, false, null);
    }
    /// <summary>
    /// Returns a copy. A quote that is not Calculado, or whose total is null or not above zero (for
    /// example 0), forces Revisao with no difference. Otherwise the state is kept and only the
    /// difference, validity and message change.
    /// </summary>
    public static ApresentacaoF104 ComUpgrade(ApresentacaoF104 modelo, CotacaoUpgrade cotacao)
        => cotacao.Resultado.Situacao != SituacaoUpgrade.Calculado ||
           cotacao.Resultado.TotalCentavos is not > 0
            ? modelo with { Upgrade = true, DiferencaUpgradeCentavos = null,
                Estado = EstadoApresentacaoF104.Revisao,
                Mensagem = "Upgrade requer revisão; nenhum valor será cobrado automaticamente." }
            : modelo with { Upgrade = true,
            DiferencaUpgradeCentavos = cotacao.Resultado.TotalCentavos,
            ValidadeCotacaoUtc = cotacao.ValidaAteUtc,
            Mensagem = "Upgrade proporcional de TESTE: preserva o vencimento e os créditos comprovados. Sem geração de cobrança real." };
}

// Acesso de homologação usa Cpf/Chave/IdDispositivo.
public sealed record AcessoHomologacaoF104(string Cpf, string Chave, string IdDispositivo);
/// <summary>
/// Holds only a token and its UTC expiry; nothing here creates or checks it.
/// </summary>
public sealed record SessaoHomologacaoF104(string Token, DateTimeOffset ExpiraUtc);
