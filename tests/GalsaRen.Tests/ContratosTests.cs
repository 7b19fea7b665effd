/*
 * Rules of the contracts library that the jobs rest on: progressive prices, paid periods in
 * Brasília months, upgrade proration, cycles and allowances, exact cent fractions, monthly
 * renewal, agenda time zones, WhatsApp numbers, and the refusals of the offline and online licence
 * proofs and of the licence clock. No proof here is signed: no key is made for the licence check.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GalsaRen.Contratos;
using GalsaRen.Contratos.Comercial;
using Xunit;

namespace GalsaRen.Tests;

/// <summary>
/// Pure calculations with no fixture and no shared state, so the tests can run in any order.
/// </summary>
public class ContratosTests
{
    /// <summary>
    /// Parses any offset and turns it into UTC, as the period functions refuse other offsets.
    /// </summary>
    private static DateTimeOffset U(string s) => DateTimeOffset.Parse(s).ToUniversalTime();

    [Theory]
    [InlineData(1, 3990)]     // no discount
    [InlineData(3, 11731)]    // 11970 less 2% = 11730.6, half up
    public void EssencialProgressivo(int quantidade, long total)
    {
        var compra = CalculosMensais.ComprarEssencialProgressivo(quantidade);
        Assert.Equal((total, 3990L, PlanoMensal.Essencial), (compra.TotalCentavos, compra.UnitarioCentavos, compra.Plano));
        // Recomputing from the stored plan, quantity, unit price and version must give an equal
        // record, which is how a stored purchase can be checked again.
        Assert.Equal(compra, CalculosMensais.RecalcularCompra(PlanoMensal.Essencial, quantidade, 3990, CalculosMensais.VersaoEssencialProgressivo));
    }

    [Fact]
    public void CompraRecusaForaDaTabela()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => CalculosMensais.ComprarEssencialProgressivo(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => CalculosMensais.ComprarEssencialProgressivo(25));
        // The progressive version belongs to Essencial only.
        Assert.Throws<ArgumentException>(() => CalculosMensais.RecalcularCompra(PlanoMensal.Profissional, 2, 3990, CalculosMensais.VersaoEssencialProgressivo));
        // A stored unit price other than the table's 3990 is refused, not used.
        Assert.Throws<ArgumentException>(() => CalculosMensais.RecalcularCompra(PlanoMensal.Essencial, 2, 3000, CalculosMensais.VersaoEssencialProgressivo));
        var tabela = new Dictionary<PlanoMensal, PrecoMensal> { [PlanoMensal.Profissional] = new(PlanoMensal.Profissional, 5990, "V1") };
        // Two at 5990 with no progressive rule give 2 × 5990 = 11980.
        Assert.Equal(11980, CalculosMensais.Comprar(new PedidoCompraMensal("PROFISSIONAL", 2), tabela).TotalCentavos);
        Assert.Throws<ArgumentException>(() => CalculosMensais.Comprar(new PedidoCompraMensal("PROFISSIONAL", 2, FinalidadeCompra.Upgrade), tabela));
        Assert.Throws<ArgumentException>(() => CalculosMensais.Comprar(new PedidoCompraMensal(null, 1), tabela));
        // Three times half of long.MaxValue is over long's range, and the result must be an
        // exception, not a wrapped total.
        Assert.Throws<OverflowException>(() => CalculosMensais.Comprar(new PrecoMensal(PlanoMensal.Essencial, long.MaxValue / 2, "V1"), 3));
    }

    [Theory]
    [InlineData(null, "2025-01-15T15:00Z", "2025-02-15T15:00Z|2025-03-15T15:00Z|2025-04-15T15:00Z")]
    [InlineData("2025-01-01T00:00Z", "2025-01-15T15:00Z", "2025-02-15T15:00Z")]   // expired: from payment
    [InlineData("2025-03-31T02:00Z", "2025-03-20T12:00Z", "2025-05-01T02:00Z")]   // 30 March 23:00 in Brasília
    [InlineData(null, "2025-02-01T01:00Z", "2025-03-01T01:00Z|2025-03-29T01:00Z")] // 31 January drifts to 28
    public void PeriodosEmMesesDeBrasilia(string? vencimento, string confirmacao, string fins)
    {
        var origem = Guid.NewGuid();
        // The fourth row starts at 22:00 on the last day of January in Brasília. The next ends
        // fall on the 28th at 22:00 local, which is 01:00 UTC on the first of March and on the
        // 29th, so the day stays at 28.
        var periodos = CalculosMensais.Periodos(origem, PlanoMensal.Essencial, vencimento is null ? null : U(vencimento), U(confirmacao), fins.Split('|').Length);
        // The first period starts at the due date if that is still ahead of the confirmation,
        // otherwise at the confirmation.
        var inicio = vencimento is not null && U(vencimento) > U(confirmacao) ? U(vencimento) : U(confirmacao);
        Assert.Equal(fins.Split('|').Select(U), periodos.Select(x => x.FimUtc));
        // The periods chain: each one starts where the previous one ends.
        Assert.Equal(new[] { inicio }.Concat(periodos.SkipLast(1).Select(x => x.FimUtc)), periodos.Select(x => x.InicioUtc));
        // The ids depend only on the origin and the position, so the same origin with no due date
        // gives the same ids.
        Assert.Equal(periodos.Select(x => x.Id), CalculosMensais.Periodos(origem, PlanoMensal.Essencial, null, U(confirmacao), periodos.Count).Select(x => x.Id));
        // A new origin gives all-new ids: 2n distinct values for n periods from each origin.
        Assert.Equal(2 * periodos.Count, periodos.Select(x => x.Id).Concat(CalculosMensais.Periodos(Guid.NewGuid(), PlanoMensal.Essencial, null, U(confirmacao), periodos.Count).Select(x => x.Id)).Distinct().Count());
    }

    [Fact]
    public void PeriodosRecusamEntradasInvalidas()
    {
        var utc = U("2025-01-15T15:00Z");
        // An empty origin is refused.
        Assert.Throws<ArgumentException>(() => CalculosMensais.Periodos(Guid.Empty, PlanoMensal.Essencial, null, utc));
        // The same instant with a −3 offset is refused, as the confirmation must carry a zero
        // offset.
        Assert.Throws<ArgumentException>(() => CalculosMensais.Periodos(Guid.NewGuid(), PlanoMensal.Essencial, null, utc.ToOffset(TimeSpan.FromHours(-3))));
        Assert.Throws<ArgumentException>(() => CalculosMensais.Periodos(Guid.NewGuid(), PlanoMensal.Essencial, null, default));
        Assert.Throws<ArgumentOutOfRangeException>(() => CalculosMensais.Periodos(Guid.NewGuid(), PlanoMensal.Essencial, null, utc, 0));
    }

    /// <summary>
    /// Builds one upgrade period from a start, a length in days, the new plan's price and the
    /// credit paid. A null paid amount gives no credit at all.
    /// </summary>
    private static PeriodoUpgrade P(string inicio, int dias, long preco = 5990, long? pago = 3990, PlanoMensal plano = PlanoMensal.Essencial) =>
        new(new PeriodoMensal(Guid.NewGuid(), U(inicio), U(inicio).AddDays(dias), plano), preco, pago is long p ? new CreditoPeriodo("pix-1", p) : null!);

    /// <summary>
    /// Worked at the 16th of a 30-day period from the 1st, with 15 days left: (5990 − 3990) × 15/30
    /// = 1000. A future period adds the whole 2000. A 1-cent gap gives 0.5, which rounds up to 1.
    /// In a 3-day period with 1 day left, 1/3 rounds to 0, which goes to review rather than vanish.
    /// </summary>
    public static TheoryData<string, PeriodoUpgrade[], SituacaoUpgrade, long?, string?> Upgrades => new()
    {
        { "metade do periodo: 2000*15/30", [P("2025-01-01T00:00Z", 30)], SituacaoUpgrade.Calculado, 1000, null },
        { "periodo futuro cobrado inteiro", [P("2025-01-01T00:00Z", 30), P("2025-01-31T00:00Z", 30)], SituacaoUpgrade.Calculado, 3000, null },
        { "meio centavo sobe", [P("2025-01-01T00:00Z", 30, 3991, 3990)], SituacaoUpgrade.Calculado, 1, null },
        { "positivo nao some", [P("2025-01-14T00:00Z", 3, 3991, 3990)], SituacaoUpgrade.Revisao, null, "POSITIVO_ARREDONDADO_A_ZERO" },
        { "ja pago", [P("2025-01-01T00:00Z", 30, 3990)], SituacaoUpgrade.SemDiferenca, 0, null },
        { "sem credito", [P("2025-01-01T00:00Z", 30, pago: null)], SituacaoUpgrade.Revisao, null, "CREDITO_NAO_COMPROVADO" },
        { "credito excedente", [P("2025-01-01T00:00Z", 30, 3990, 5990)], SituacaoUpgrade.Revisao, null, "CREDITO_EXCEDENTE_SEM_POLITICA_DE_REEMBOLSO" },
    };

    [Theory]
    [MemberData(nameof(Upgrades))]
    public void UpgradeProporcional(string caso, PeriodoUpgrade[] periodos, SituacaoUpgrade situacao, long? total, string? motivo)
    {
        var r = CalculosMensais.Upgrade(periodos, U("2025-01-16T00:00Z"));
        // Assert.True carries the row's name, so a failure shows which case broke.
        Assert.True((situacao, total, motivo) == (r.Situacao, r.TotalCentavos, r.Motivo), caso);
    }

    [Theory]
    [InlineData("sobrepostos")]
    [InlineData("encerrado")]
    [InlineData("profissional")]
    [InlineData("vazio")]
    public void UpgradeRecusaPeriodoInelegivel(string caso)
    {
        // The first two periods overlap by one day. The December period ended before the
        // evaluation instant. The Profissional one is already upgraded.
        PeriodoUpgrade[] periodos = caso switch
        {
            "sobrepostos" => [P("2025-01-01T00:00Z", 30), P("2025-01-30T00:00Z", 30)],
            "encerrado" => [P("2024-12-01T00:00Z", 30)],
            "profissional" => [P("2025-01-01T00:00Z", 30, plano: PlanoMensal.Profissional)],
            _ => []
        };
        Assert.Throws<ArgumentException>(() => CalculosMensais.Upgrade(periodos, U("2025-01-16T00:00Z")));
    }

    [Fact]
    public void CicloConvertidoLiberaFranquiaSoNaJanela()
    {
        var periodo = CalculosMensais.Periodos(Guid.NewGuid(), PlanoMensal.Essencial, null, U("2025-01-15T15:00Z"))[0];
        var ciclo = CalculosMensais.Ciclo(periodo);
        // An Essencial cycle starts with no confirmation allowance.
        Assert.Equal(0, ciclo.Limite);
        var desde = U("2025-01-20T00:00Z");
        var convertido = CalculosMensais.ConverterCiclo(ciclo, desde);
        Assert.Equal((periodo.Id, PlanoMensal.Profissional, desde, 220), (convertido.Id, convertido.Plano, convertido.ProfissionalDesdeUtc, convertido.Limite));
        // 220 less 3 and 2 leaves 215 at the moment of conversion.
        Assert.Equal(215, CalculosMensais.Disponivel(convertido, desde, 3, 2));
        // One tick before the conversion, and at the period end, nothing is available, so the end
        // is exclusive.
        Assert.Equal(0, CalculosMensais.Disponivel(convertido, desde.AddTicks(-1), 3, 2));
        Assert.Equal(0, CalculosMensais.Disponivel(convertido, periodo.FimUtc, 3, 2));
        // 200 + 21 = 221 exceeds the 220 limit, so it is refused instead of giving a negative
        // amount.
        Assert.Throws<ArgumentOutOfRangeException>(() => CalculosMensais.Disponivel(convertido, desde, 200, 21));
        Assert.Throws<ArgumentOutOfRangeException>(() => CalculosMensais.Disponivel(convertido, desde, -1, 0));
        Assert.Throws<ArgumentException>(() => CalculosMensais.ConverterCiclo(ciclo, periodo.FimUtc));
        // A cycle that is already converted cannot be converted again.
        Assert.Throws<ArgumentException>(() => CalculosMensais.ConverterCiclo(convertido, desde));
    }

    /// <summary>
    /// 5/2 = 2.5 rounds up to 3; 7/3 ≈ 2.33 rounds down to 2.
    /// </summary>
    [Theory]
    [InlineData(5, 2, 3)]
    [InlineData(7, 3, 2)]
    public void FracaoArredondaMetadeParaCima(long numerador, long denominador, long centavos) =>
        Assert.Equal(centavos, new FracaoCentavos(numerador, denominador).ArredondarMetadeParaCima());

    [Fact]
    public void FracaoExataReduzidaSomadaESerializada()
    {
        var f = new FracaoCentavos(-6, 4);
        // −6/4 is stored reduced as −3/2, with the sign kept on the numerator.
        Assert.Equal(("-3", "2"), (f.NumeradorExato, f.DenominadorExato));
        // Zero always becomes 0/1, whatever its denominator.
        Assert.Equal(("0", "1"), (new FracaoCentavos(0, 5).NumeradorExato, new FracaoCentavos(0, 5).DenominadorExato));
        // Equality holds after reduction: 1/3 + 1/6 = 3/6 = 1/2.
        Assert.Equal(new FracaoCentavos(1, 2), new FracaoCentavos(1, 3).Somar(new FracaoCentavos(1, 6)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new FracaoCentavos(1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new FracaoCentavos(1, -2));
        // Rounding a negative fraction is refused.
        Assert.Throws<InvalidOperationException>(() => f.ArredondarMetadeParaCima());
        // 10^30 + 1 does not fit a long. It is written as a JSON string, so it returns without
        // loss.
        var grande = new FracaoCentavos(System.Numerics.BigInteger.Pow(10, 30) + 1, 3);
        var json = JsonSerializer.Serialize(grande);
        Assert.Contains("\"1000000000000000000000000000001\"", json);
        Assert.Equal(grande.Numerador, JsonSerializer.Deserialize<FracaoCentavos>(json)!.Numerador);
    }

    [Theory]
    [InlineData("2025-03-10", "2025-03-01", 1, "2025-04-10")]  // unexpired: from the due date
    [InlineData("2025-02-10", "2025-03-01", 1, "2025-04-01")]  // expired: from the confirmation
    [InlineData(null, "2025-01-31", 2, "2025-03-28")]          // month by month: 31 Jan, 28 Feb, 28 Mar
    [InlineData(null, "9999-10-05", 2, "9999-12-05")]          // last months that fit
    public void VigenciaRenovadaMesAMes(string? vencimento, string confirmacao, int meses, string esperado) =>
        Assert.Equal(DateTime.Parse(esperado), VigenciaMensal.Renovar(vencimento is null ? null : DateTime.Parse(vencimento), DateTime.Parse(confirmacao), meses));

    /// <summary>
    /// Refused: zero months, a default confirmation, and three months past 9999-10-05, which would
    /// pass the largest DateTime.
    /// </summary>
    [Theory]
    [InlineData(null, "2025-03-01", 0)]
    [InlineData(null, null, 1)]
    [InlineData(null, "9999-10-05", 3)]
    public void VigenciaRecusada(string? vencimento, string? confirmacao, int meses) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => VigenciaMensal.Renovar(vencimento is null ? null : DateTime.Parse(vencimento), confirmacao is null ? default : DateTime.Parse(confirmacao), meses));

    [Theory]
    [InlineData("UTC")]
    [InlineData("America/Atlantida")]
    public void FusoRecusado(string? fuso)
    {
        // Any exception is accepted, because the type thrown is not pinned.
        Assert.ThrowsAny<Exception>(() => FusoAgenda.Iana(fuso));
        Assert.False(FusoAgenda.TentarUtc(new DateTime(2025, 1, 15, 12, 0, 0), fuso, out _));
    }

    [Theory]
    [InlineData("America/Sao_Paulo", "2025-01-15 12:00", "2025-01-15T15:00Z")]
    [InlineData("Etc/UTC", "2025-01-15 12:00", "2025-01-15T12:00Z")]
    [InlineData("America/New_York", "2025-03-09 02:30", null)]   // skipped hour
    [InlineData("America/New_York", "2025-11-02 01:30", null)]   // repeated hour
    public void FusoConverteHoraLocalSemAmbiguidade(string fuso, string local, string? utc)
    {
        // Success must match whether a UTC value is expected. A skipped or repeated local hour has
        // no single UTC value, so it fails.
        Assert.Equal(utc is not null, FusoAgenda.TentarUtc(DateTime.Parse(local), fuso, out var convertido));
        // On failure the out value is default.
        Assert.Equal(utc is null ? default : U(utc).UtcDateTime, convertido);
        // A value whose Kind is already Utc is refused: only local wall time is accepted.
        Assert.False(FusoAgenda.TentarUtc(DateTime.SpecifyKind(DateTime.Parse(local), DateTimeKind.Utc), fuso, out _));
    }

    /// <summary>
    /// 01:30 UTC is 22:30 of the previous day in Brasília, so tomorrow there is a day earlier than
    /// in UTC.
    /// </summary>
    [Theory]
    [InlineData("America/Sao_Paulo", "2025-01-16")]  // 22:30 of the 15th in Brasília
    [InlineData("Etc/UTC", "2025-01-17")]
    public void FusoAmanhaLocal(string fuso, string amanha) =>
        Assert.Equal(DateTime.Parse(amanha), FusoAgenda.Amanha(U("2025-01-16T01:30Z"), fuso));

    [Theory]
    [InlineData("55 11 91234-5678", "5511912345678")]
    [InlineData("+55 (11) 91234-5678", "5511912345678")]
    [InlineData("(11) 3234-5678", "551132345678")]
    [InlineData("1132345678", null)]          // landline without (DDD)
    [InlineData("((11)) 91234-5678", null)]
    [InlineData("11) 91234-5678", null)]
    [InlineData("11 91234-5678 r", null)]
    [InlineData("+44 7911 123456", "447911123456")]
    [InlineData("+44 0911 123456", null)]
    [InlineData("+86 138 1234 5678", null)]   // country without a plan
    public void TelefoneWhatsAppNormalizado(string entrada, string? esperado)
    {
        Assert.Equal(esperado is not null, TelefoneWhatsApp.TentarNormalizar(entrada, out var numero));
        // On failure the out value is an empty string, not null.
        Assert.Equal(esperado ?? "", numero);
        // Every normalized result must also pass the canonical check.
        if (esperado is not null) Assert.True(TelefoneWhatsApp.CanonicoValido(numero));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("+5511912345678")]
    public void TelefoneCanonicoRecusado(string? numero) => Assert.False(TelefoneWhatsApp.CanonicoValido(numero));

    private static readonly DateTimeOffset Emissao = U("2026-01-10T12:00Z");
    private static readonly DateTime ValidadeLocal = new(2026, 2, 9, 9, 0, 0);
    /// <summary>
    /// PodeUsar checks these fields against the caller's values; the cases below change one field
    /// or argument at a time.
    /// </summary>
    private static readonly ConteudoLicencaOffline Offline = new(1, "GalsaRen/licenca-offline", "52998224725", "CHAVE-TESTE", "disp-1", "MENSAL", "ATIVA",
        true, LicencaOfflineDigital.RepresentarValidade(ValidadeLocal), Emissao.AddDays(30), Emissao, Emissao.AddDays(7));

    [Fact]
    public void LicencaOfflineRecusaProvaSemChaveConhecidaOuMalformada()
    {
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Offline, LicencaOfflineDigital.Json));
        // The signature is 64 bytes that no loaded key produced.
        var persistida = LicencaOfflineDigital.Persistir(new ProvaLicenca("k1", payload, Convert.ToBase64String(new byte[64])));
        var semChaves = new Dictionary<string, string>();
        Assert.Null(LicencaOfflineDigital.Ler(persistida, semChaves));
        // The same text without the prefix is refused, as is the prefix followed by malformed
        // JSON.
        Assert.Null(LicencaOfflineDigital.Ler(persistida[LicencaOfflineDigital.Prefixo.Length..], semChaves));
        Assert.Null(LicencaOfflineDigital.Ler(LicencaOfflineDigital.Prefixo + "{", semChaves));
        // A key text that cannot be read makes Ler return null instead of throwing.
        Assert.Null(LicencaOfflineDigital.Ler(persistida, new Dictionary<string, string> { ["k1"] = "nao e uma chave" }));
    }

    [Theory]
    [InlineData("outroCpf", 60)]
    [InlineData("outroDispositivo", 60)]
    [InlineData("outraValidade", 60)]
    [InlineData("suspensa", 60)]
    [InlineData("naoAutorizada", 60)]
    [InlineData("tempo", -2)]           // before issue
    [InlineData("tempo", 7 * 24 * 60)]  // window over
    [InlineData("tempo", 72 * 60 + 1)]  // past 72 h without outage
    [InlineData("vencida", 60)]
    public void LicencaOfflinePodeUsarSoOQueCasa(string caso, int minutos)
    {
        var c = caso switch
        {
            "suspensa" => Offline with { Situacao = "SUSPENSA" },
            "naoAutorizada" => Offline with { Autorizada = false },
            "vencida" => Offline with { ValidadeUtc = Emissao.AddMinutes(30) },
            _ => Offline
        };
        // Every case must be refused: a different document, device or local validity, a changed
        // status, authorization or expiry, or a time outside the allowed window.
        Assert.False(LicencaOfflineDigital.PodeUsar(c, caso == "outroCpf" ? "11144477735" : c.Cpf, c.Chave, caso == "outroDispositivo" ? "disp-2" : c.IdDispositivo,
            c.Tipo, c.Situacao, caso == "outraValidade" ? ValidadeLocal.AddDays(1) : ValidadeLocal, Emissao.AddMinutes(minutos)));
    }

    [Fact]
    public void RespostaOnlineRecusadaSemProvaOuSemChaveConhecida()
    {
        var resposta = new JsonObject { ["valida"] = true, ["mensagem"] = "ok" };
        var (nonce, semChaves) = (new string('a', 64), new Dictionary<string, string>());
        // A response that claims validity but carries no proof is refused.
        Assert.False(VerificadorLicencaDigital.Verificar(resposta, nonce, "/api/licencas/validar", semChaves, Emissao));
        resposta["provaLicenca"] = new JsonObject { ["kid"] = "k1", ["payload"] = "e30=", ["assinatura"] = Convert.ToBase64String(new byte[64]) };
        // A proof under a kid with no known key is refused as well.
        Assert.False(VerificadorLicencaDigital.Verificar(resposta, nonce, "/api/licencas/validar", semChaves, Emissao));
    }

    /// <summary>
    /// The wall clock and the monotonic counter are set separately. With TicksPerSecond as the
    /// frequency, Monotonico is counted in TimeSpan ticks.
    /// </summary>
    private sealed class Relogio(DateTimeOffset parede) : TimeProvider
    {
        public DateTimeOffset Parede = parede;
        public long Monotonico;
        public override DateTimeOffset GetUtcNow() => Parede;
        public override long GetTimestamp() => Monotonico;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    }

    [Fact]
    public void RelogioLicencaNaoVolta()
    {
        var dez = U("2026-01-10T10:00Z");
        var tempo = new Relogio(dez);
        var relogio = new RelogioLicenca(tempo);
        // Thirty minutes have passed on the monotonic counter, so the expected time is 10:30.
        tempo.Monotonico = TimeSpan.FromMinutes(30).Ticks;
        bool Ler(int minutos, int segundos = 0) { tempo.Parede = dez.AddMinutes(minutos).AddSeconds(segundos); return relogio.TentarAgora(out _); }
        // 10:20 is ten minutes behind the expected 10:30, so it is refused.
        Assert.False(Ler(20));
        Assert.True(Ler(29, 30));   // within a minute of the expected 10:30
        Assert.True(Ler(40));       // forward: becomes the reference
        // 10:38 with no time elapsed since the 10:40 reference falls behind it.
        Assert.False(Ler(38));      // behind 10:40 with no time elapsed
        tempo.Monotonico += TimeSpan.FromMinutes(5).Ticks;
        // Five more minutes give 10:45 expected, and 10:44:30 is within a minute of it.
        Assert.True(Ler(44, 30));
    }
}
