/*
 * Plain data carriers for license validation, central code, instant payment and payment status
 * results. They hold values and contain no logic.
 */
namespace GalsaRen.Web.Services;

public class ResultadoValidacaoLicenca
{
    /// <summary>
    /// JsonIgnore leaves the stored signature out of JSON output and unset when deserializing.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string AssinaturaPersistida { get; set; }
    public bool Valida { get; set; }
    public bool ServidorDisponivel { get; set; }
    public string Mensagem { get; set; }
    public string NomeTitular { get; set; }
    public string Cpf { get; set; }
    public string Chave { get; set; }
    public string Tipo { get; set; }
    public string Situacao { get; set; }
    public DateTime? ValidoAte { get; set; }
    public string VersaoComercialAtual { get; set; }
    /// <summary>
    /// Nullable, so a missing answer stays distinct from false.
    /// </summary>
    public bool? AtualizacaoDisponivel { get; set; }
}

public sealed class ResultadoCodigoCentral
{
    public bool Valido { get; set; }
    public string Ticket { get; set; }
    public string Mensagem { get; set; }
}

public class ResultadoPix
{
    public bool Aprovado { get; set; }
    public string PagamentoId { get; set; }
    public string QrCode { get; set; }
    public string QrCodeBase64 { get; set; }
    public string Valor { get; set; }
    public string Plano { get; set; }
    public bool Teste { get; set; }
    public string Situacao { get; set; }
    public string Mensagem { get; set; }
    /// <summary>
    /// Starts at 1 unless another quantity is assigned.
    /// </summary>
    public int Quantidade { get; set; } = 1;
}

public class StatusPix
{
    public string Situacao { get; set; }
    public string Plano { get; set; }
    public bool Aprovado { get; set; }
    public DateTime? ValidoAte { get; set; }
}
