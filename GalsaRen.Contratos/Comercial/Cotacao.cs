/*
 * Positional records that only carry values: a CotacaoMensal wraps a TotalCompra, while a
 * CotacaoUpgrade holds its own commercial version, periods and result instead.
 */
namespace GalsaRen.Contratos.Comercial;

public sealed record PrecoMensal(
    PlanoMensal Plano,
    long Centavos,
    string VersaoComercial);

/// <summary>
/// Unit and total amounts are stored separately; the record computes neither from Quantidade.
/// </summary>
public sealed record TotalCompra(
    PlanoMensal Plano,
    int Quantidade,
    long UnitarioCentavos,
    long TotalCentavos,
    string VersaoComercial);

public sealed record CotacaoMensal(
    Guid Id,
    Guid OperacaoId,
    FinalidadeCompra Finalidade,
    TotalCompra Compra,
    long RevisaoDireitos,
    DateTimeOffset CriadaUtc,
    DateTimeOffset ValidaAteUtc);

public sealed record CotacaoUpgrade(
    Guid Id,
    Guid OperacaoId,
    string VersaoComercial,
    long RevisaoDireitos,
    DateTimeOffset CriadaUtc,
    DateTimeOffset ValidaAteUtc,
    IReadOnlyList<PeriodoUpgrade> Periodos,
    ResultadoUpgrade Resultado)
{
    /// <summary>
    /// Fixed rather than taken as a constructor parameter, so every upgrade quote reports the
    /// Upgrade purpose.
    /// </summary>
    public FinalidadeCompra Finalidade => FinalidadeCompra.Upgrade;
}

public sealed record PeriodoMensal(
    Guid Id,
    DateTimeOffset InicioUtc,
    DateTimeOffset FimUtc,
    PlanoMensal Plano);
