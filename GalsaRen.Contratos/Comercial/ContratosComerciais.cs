/*
 * Defines monthly billing-cycle and upgrade records and an exact cents fraction that stays reduced
 * with a positive denominator, serializes as invariant-culture strings, adds without rounding and
 * rounds half up to whole cents.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Serialization;

namespace GalsaRen.Contratos.Comercial;

public sealed record CicloMensal(Guid Id, DateTimeOffset InicioUtc, DateTimeOffset FimUtc, PlanoMensal Plano, DateTimeOffset? ProfissionalDesdeUtc = null)
{
    /// <summary>
    /// Only the professional plan has a limit, 220; every other plan gets 0.
    /// </summary>
    public int Limite => Plano == PlanoMensal.Profissional ? 220 : 0;
}

public sealed record PeriodoUpgrade(PeriodoMensal Periodo, long PrecoProfissionalCentavos, CreditoPeriodo Credito);
public sealed record CreditoPeriodo(string EvidenciaId, long PagoCentavos);
public sealed record ResultadoUpgrade(SituacaoUpgrade Situacao, long? TotalCentavos, FracaoCentavos DiferencaExata, string Motivo);

public sealed record FracaoCentavos
{
    /// <summary>
    /// JSON carries both parts as strings, so values beyond the range of long keep every digit.
    /// </summary>
    [JsonConstructor]
    public FracaoCentavos(string numeradorExato, string denominadorExato)
        : this(BigInteger.Parse(numeradorExato, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture), BigInteger.Parse(denominadorExato, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture))
    {
    }

    public FracaoCentavos(BigInteger numerador, BigInteger denominador)
    {
        if (denominador <= 0) { throw new ArgumentOutOfRangeException(nameof(denominador)); }
        // Dividing by the gcd keeps the fraction reduced, with the sign on the numerator; 6/4
        // becomes 3/2 and 0/5 becomes 0/1.
        var divisor = BigInteger.GreatestCommonDivisor(BigInteger.Abs(numerador), denominador);
        Numerador = numerador / divisor;
        Denominador = denominador / divisor;
    }

    [JsonIgnore]
    public BigInteger Numerador { get; }
    [JsonIgnore]
    public BigInteger Denominador { get; }
    public string NumeradorExato => Numerador.ToString(CultureInfo.InvariantCulture);
    public string DenominadorExato => Denominador.ToString(CultureInfo.InvariantCulture);

    public FracaoCentavos Somar(FracaoCentavos outra) => new(Numerador * outra.Denominador + outra.Numerador * Denominador, Denominador * outra.Denominador);
    public long ArredondarMetadeParaCima()
    {
        if (Numerador < 0) { throw new InvalidOperationException("Credito excedente exige revisao."); }
        // Adds one half before integer division: 5/2 gives (10+2)/4 = 3, and 7/3 gives (14+3)/6 =
        // 2.
        return (long)((2 * Numerador + Denominador) / (2 * Denominador));
    }
}
