/*
 * Prices monthly plan purchases, flat or on the progressive Essencial table, and wraps totals in
 * quotes with identity, rights revision and a UTC validity window. Periodos turns paid months into
 * Brasília-calendar periods with stable IDs, which Ciclo, ConverterCiclo and Upgrade then consume.
 * Every instant must carry a zero offset, enforced by the shared Utc check.
 */
namespace GalsaRen.Contratos.Comercial;
public static class CalculosMensais
{
    public const long PrecoEssencialCentavos = 3990;
    public const int QuantidadeMaximaEssencial = 24;
    public const string VersaoEssencialProgressivo = "F104-ESSENCIAL-PROGRESSIVO-V1";
    /// <summary>
    /// The discount in percent is quantity minus one, so one unit pays full price, and adding 50
    /// before dividing by 100 rounds half a cent up. For 2 units: 3990*2*99 = 790020, plus 50 is
    /// 790070, divided by 100 gives 7900 cents.
    /// </summary>
    public static TotalCompra ComprarEssencialProgressivo(int quantidade){
        if(quantidade<1||quantidade>QuantidadeMaximaEssencial) throw new ArgumentOutOfRangeException(nameof(quantidade));
        // O desconto aumenta em um ponto percentual a cada unidade.
        var aliquota=101-quantidade;var total=checked(PrecoEssencialCentavos*quantidade*aliquota+50)/100;return new TotalCompra(PlanoMensal.Essencial,quantidade,PrecoEssencialCentavos,total,VersaoEssencialProgressivo);
    }
    /// <summary>
    /// Same checks as CotarCompra, but the total comes from the progressive table.
    /// </summary>
    public static CotacaoMensal CotarEssencialProgressivo(Guid id,Guid operacao,int quantidade,long revisaoDireitos,DateTimeOffset criadaUtc,DateTimeOffset validaAteUtc){
        Utc(criadaUtc);Utc(validaAteUtc);if(id==Guid.Empty||operacao==Guid.Empty||revisaoDireitos<0||validaAteUtc<=criadaUtc)throw new ArgumentException("Identidade, revisao ou validade da cotacao invalida.");
        return new CotacaoMensal(id,operacao,FinalidadeCompra.Renovacao,ComprarEssencialProgressivo(quantidade),revisaoDireitos,criadaUtc,validaAteUtc);
    }
    /// <summary>
    /// Rebuilds a total from stored purchase fields. The progressive version is recomputed from
    /// quantity alone, so a quantity outside 1..24 throws before the plan and unit price are
    /// checked against the table. Any other version is priced flat.
    /// </summary>
    public static TotalCompra RecalcularCompra(PlanoMensal plano,int quantidade,long unitarioCentavos,string versaoComercial){
        if(versaoComercial==VersaoEssencialProgressivo){var progressivo=ComprarEssencialProgressivo(quantidade);if(plano!=PlanoMensal.Essencial||unitarioCentavos!=PrecoEssencialCentavos)throw new ArgumentException("Tabela progressiva divergente.");return progressivo;}
        return Comprar(new PrecoMensal(plano,unitarioCentavos,versaoComercial),quantidade);}
    /// <summary>
    /// Only renewals are accepted, and a missing plan name means Essencial. The price always comes
    /// from the server table, whose entry must carry the same plan as its key.
    /// </summary>
    public static TotalCompra Comprar(PedidoCompraMensal pedido,IReadOnlyDictionary<PlanoMensal,PrecoMensal> tabelaServidor)
    {
        ArgumentNullException.ThrowIfNull(pedido);ArgumentNullException.ThrowIfNull(tabelaServidor);
        if(pedido.Finalidade!=FinalidadeCompra.Renovacao) throw new ArgumentException("Upgrade exige calculo especifico, nao compra de meses.");
        var plano=pedido.Plano switch{null or "ESSENCIAL"=>PlanoMensal.Essencial,"PROFISSIONAL"=>PlanoMensal.Profissional,_=>throw new ArgumentException("Plano invalido.")};
        if(!tabelaServidor.TryGetValue(plano,out var preco)||preco.Plano!=plano) throw new ArgumentException("Preco do plano indisponivel.");
        return Comprar(preco,pedido.Quantidade);
    }
    /// <summary>
    /// The product is computed inside checked, so an overflowing total throws OverflowException
    /// instead of wrapping.
    /// </summary>
    public static TotalCompra Comprar(PrecoMensal precoServidor,int quantidade=1)
    {
        ArgumentNullException.ThrowIfNull(precoServidor);
        ValidarPlano(precoServidor.Plano);
        if(quantidade<1) throw new ArgumentOutOfRangeException(nameof(quantidade));
        if(precoServidor.Centavos<=0||string.IsNullOrWhiteSpace(precoServidor.VersaoComercial)) throw new ArgumentException("Tabela comercial invalida.");
        checked{return new TotalCompra(precoServidor.Plano,quantidade,precoServidor.Centavos,precoServidor.Centavos*quantidade,precoServidor.VersaoComercial);}
    }
    public static CotacaoMensal CotarCompra(Guid id,Guid operacao,PrecoMensal precoServidor,int quantidade,long revisaoDireitos,DateTimeOffset criadaUtc,DateTimeOffset validaAteUtc)
    {
        Utc(criadaUtc);Utc(validaAteUtc);
        if(id==Guid.Empty||operacao==Guid.Empty||revisaoDireitos<0||validaAteUtc<=criadaUtc) throw new ArgumentException("Identidade, revisao ou validade da cotacao invalida.");
        return new CotacaoMensal(id,operacao,FinalidadeCompra.Renovacao,Comprar(precoServidor,quantidade),revisaoDireitos,criadaUtc,validaAteUtc);
    }
    /// <summary>
    /// Periods start at the later of the current expiry and the payment confirmation, so new paid
    /// time extends an unexpired term instead of overlapping it. Month boundaries are computed in
    /// Brasília civil time and converted back to UTC, and consecutive periods share their boundary
    /// instants.
    /// </summary>
    public static IReadOnlyList<PeriodoMensal> Periodos(Guid origemPeriodos,PlanoMensal plano,DateTimeOffset? vencimentoUtc,DateTimeOffset confirmacaoFinanceiraUtc,int quantidade=1)
    {
        // A origem estavel deriva os IDs dos periodos; novas tentativas do mesmo pagamento reproduzem a mesma trilha.
        Utc(confirmacaoFinanceiraUtc);if(vencimentoUtc is not null)Utc(vencimentoUtc.Value);ValidarPlano(plano);
        if(origemPeriodos==Guid.Empty) throw new ArgumentException("Origem estavel obrigatoria.");
        var termo=vencimentoUtc is not null&&vencimentoUtc.Value>confirmacaoFinanceiraUtc?vencimentoUtc.Value:confirmacaoFinanceiraUtc;
        // The offset is added as a BigInteger so that a date near the DateTime limits is reported
        // before ConvertTime runs.
        var zona=TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo");var civilTicks=new System.Numerics.BigInteger(termo.UtcTicks)+zona.GetUtcOffset(termo).Ticks;
        if(civilTicks<DateTime.MinValue.Ticks||civilTicks>DateTime.MaxValue.Ticks)throw new ArgumentOutOfRangeException(nameof(confirmacaoFinanceiraUtc),"Data civil fora do limite representavel.");
        var brasilia=TimeZoneInfo.ConvertTime(termo,zona);
        // The value returned for the full quantity is discarded; the loop advances one month at a
        // time from each previous boundary.
        var cursor=DateTime.SpecifyKind(brasilia.DateTime,DateTimeKind.Unspecified);VigenciaMensal.Renovar(cursor,cursor,quantidade);
        var periodos=new List<PeriodoMensal>();var inicio=termo;
        // Each ID is the SHA-256 of the origin in N format plus the invariant-culture index, with
        // its first 16 bytes read as a big-endian Guid. The same origin and index therefore always
        // give the same ID.
        for(var i=0;i<quantidade;i++)
        {
            // A boundary in a skipped or repeated local hour has no single UTC instant, so it is
            // rejected.
            var proximo=VigenciaMensal.Renovar(cursor,cursor,1);if(zona.IsInvalidTime(proximo)||zona.IsAmbiguousTime(proximo))throw new ArgumentException("Limite mensal ambiguo ou inexistente em Brasilia exige revisao.");
            // Local time minus its offset gives UTC ticks, range-checked as a BigInteger before
            // the cast to long.
            var utcTicks=new System.Numerics.BigInteger(proximo.Ticks)-zona.GetUtcOffset(proximo).Ticks;
            if(utcTicks<DateTime.MinValue.Ticks||utcTicks>DateTime.MaxValue.Ticks)throw new ArgumentOutOfRangeException(nameof(quantidade),"Limite mensal UTC nao representavel.");
            var fim=new DateTimeOffset((long)utcTicks,TimeSpan.Zero);
            // Cada mês é um direito próprio e fica ligado à cobrança pelo ID da compra e pela ordem do período.
            var material=System.Text.Encoding.UTF8.GetBytes($"{origemPeriodos:N}:{i.ToString(System.Globalization.CultureInfo.InvariantCulture)}");var hash=System.Security.Cryptography.SHA256.HashData(material);var estavel=new Guid(hash.AsSpan(0,16),true);periodos.Add(new PeriodoMensal(estavel,inicio,fim,plano));cursor=proximo;inicio=fim;
        }
        return periodos.AsReadOnly();
    }
    public static CicloMensal Ciclo(PeriodoMensal p){ValidarPeriodo(p);return new CicloMensal(p.Id,p.InicioUtc,p.FimUtc,p.Plano,null);}
    /// <summary>
    /// Only the current Essencial cycle converts, with the effective instant in [InicioUtc,
    /// FimUtc). The copy keeps the id and bounds and records when professional benefits begin.
    /// </summary>
    public static CicloMensal ConverterCiclo(CicloMensal c,DateTimeOffset efetivoUtc)
    {
        ValidarCiclo(c);Utc(efetivoUtc);
        if(c.Plano!=PlanoMensal.Essencial||efetivoUtc<c.InicioUtc||efetivoUtc>=c.FimUtc) throw new ArgumentException("Conversao exige ciclo Essencial corrente.");
        return c with{Plano=PlanoMensal.Profissional,ProfissionalDesdeUtc=efetivoUtc};
    }
    /// <summary>
    /// Returns 0 outside the window that runs from ProfissionalDesdeUtc (or InicioUtc) up to
    /// FimUtc. The sum is widened to long so that large counts cannot wrap. With a limit of 10, 3
    /// consumed and 2 reserved, the result is 5.
    /// </summary>
    public static int Disponivel(CicloMensal c,DateTimeOffset agoraUtc,int consumidas,int reservadas)
    {
        ValidarCiclo(c);Utc(agoraUtc);
        if(consumidas<0||reservadas<0||(long)consumidas+reservadas>c.Limite) throw new ArgumentOutOfRangeException(nameof(consumidas),"Consumo e reservas invalidos.");
        if(agoraUtc<(c.ProfissionalDesdeUtc??c.InicioUtc)||agoraUtc>=c.FimUtc) return 0;
        return c.Limite-consumidas-reservadas;
    }
    /// <summary>
    /// The frozen copy makes the stored periods and the result computed at creation time come from
    /// the same snapshot.
    /// </summary>
    public static CotacaoUpgrade CotarUpgrade(Guid id,Guid operacao,string versaoComercial,long revisaoDireitos,IReadOnlyList<PeriodoUpgrade> periodos,DateTimeOffset criadaUtc,DateTimeOffset validaAteUtc)
    {
        Utc(criadaUtc);Utc(validaAteUtc);ArgumentNullException.ThrowIfNull(periodos);
        if(id==Guid.Empty||operacao==Guid.Empty||string.IsNullOrWhiteSpace(versaoComercial)||revisaoDireitos<0||validaAteUtc<=criadaUtc) throw new ArgumentException("Cotacao invalida.");
        var congelado=Array.AsReadOnly(periodos.ToArray());
        return new CotacaoUpgrade(id,operacao,versaoComercial,revisaoDireitos,criadaUtc,validaAteUtc,congelado,Upgrade(congelado,criadaUtc));
    }
    /// <summary>
    /// Prorates the professional price difference over the unused part of each period, kept as an
    /// exact fraction until one final rounding. Structural errors throw, while credit or rounding
    /// doubts return Revisao with a reason code.
    /// </summary>
    public static ResultadoUpgrade Upgrade(IReadOnlyList<PeriodoUpgrade> periodos,DateTimeOffset efetivoUtc)
    {
        ArgumentNullException.ThrowIfNull(periodos);Utc(efetivoUtc);
        if(periodos.Count==0)throw new ArgumentException("Informe os periodos convertidos.");
        if(periodos.Any(x=>x==null||x.Periodo==null))throw new ArgumentException("Periodo ausente.");
        // Sorting by start lets overlap be found by comparing each start with the previous end, so
        // touching periods pass. On the first period fim is null and the comparison is false.
        var ordenados=periodos.OrderBy(x=>x.Periodo.InicioUtc).ToArray();var ids=new HashSet<Guid>();DateTimeOffset? fim=null;
        foreach(var x in ordenados){ValidarPeriodo(x.Periodo);if(!ids.Add(x.Periodo.Id)||fim>x.Periodo.InicioUtc)throw new ArgumentException("Periodos duplicados ou sobrepostos.");
            if(x.Periodo.Plano!=PlanoMensal.Essencial||x.Periodo.FimUtc<=efetivoUtc||x.PrecoProfissionalCentavos<=0)throw new ArgumentException("Periodo nao elegivel para upgrade.");fim=x.Periodo.FimUtc;}
        FracaoCentavos total=new(0,1);
        foreach(var x in ordenados)
        {
            // Credit checks run only after every period has passed validation.
            if(x.Credito==null||string.IsNullOrWhiteSpace(x.Credito.EvidenciaId)||x.Credito.PagoCentavos<0)
                return new ResultadoUpgrade(SituacaoUpgrade.Revisao,null,null,"CREDITO_NAO_COMPROVADO");
            if(x.Credito.PagoCentavos>x.PrecoProfissionalCentavos)
                return new ResultadoUpgrade(SituacaoUpgrade.Revisao,null,null,"CREDITO_EXCEDENTE_SEM_POLITICA_DE_REEMBOLSO");
            // A period that starts after the effective instant is charged in full. Example: a
            // 30-day period effective at day 15, with a professional price of 5990 and 3990 paid,
            // adds 2000*15/30 = 1000 cents.
            var inicioCalculo=efetivoUtc>x.Periodo.InicioUtc?efetivoUtc:x.Periodo.InicioUtc;
            var restante=(x.Periodo.FimUtc-inicioCalculo).Ticks;var vigente=(x.Periodo.FimUtc-x.Periodo.InicioUtc).Ticks;
            total=total.Somar(new FracaoCentavos(((System.Numerics.BigInteger)x.PrecoProfissionalCentavos-x.Credito.PagoCentavos)*restante,vigente));
        }
        // If half-up rounding to long overflows, the result becomes Revisao and carries the exact
        // fraction.
        long arredondado;try{arredondado=total.ArredondarMetadeParaCima();}catch(OverflowException)
        {return new ResultadoUpgrade(SituacaoUpgrade.Revisao,null,total,"LIMITE_MONETARIO");}
        if(total.Numerador>0&&arredondado==0)
        {
            // Frações positivas não somem silenciosamente; exigem uma decisão operacional explícita.
            return new ResultadoUpgrade(SituacaoUpgrade.Revisao,null,total,"POSITIVO_ARREDONDADO_A_ZERO");
        }
        // A zero numerator means nothing is owed; otherwise both the rounded cents and the exact
        // fraction are returned.
        return new ResultadoUpgrade(total.Numerador==0?SituacaoUpgrade.SemDiferenca:SituacaoUpgrade.Calculado,arredondado,total,null);
    }
    /// <summary>
    /// The default value is rejected explicitly because it also has a zero offset.
    /// </summary>
    static void Utc(DateTimeOffset instante){if(instante==default||instante.Offset!=TimeSpan.Zero)throw new ArgumentException("Instante UTC explicito obrigatorio.");}
    static void ValidarPlano(PlanoMensal p){if(!Enum.IsDefined(p))throw new ArgumentException("Plano invalido.");}
    static void ValidarPeriodo(PeriodoMensal p){ArgumentNullException.ThrowIfNull(p);Utc(p.InicioUtc);Utc(p.FimUtc);ValidarPlano(p.Plano);if(p.Id==Guid.Empty||p.FimUtc<=p.InicioUtc)throw new ArgumentException("Periodo invalido.");}
    /// <summary>
    /// A professional start is valid only on Profissional cycles and must fall inside the cycle.
    /// </summary>
    static void ValidarCiclo(CicloMensal c){ArgumentNullException.ThrowIfNull(c);ValidarPeriodo(new(c.Id,c.InicioUtc,c.FimUtc,c.Plano));if(c.ProfissionalDesdeUtc is {} mudanca){Utc(mudanca);if(c.Plano!=PlanoMensal.Profissional||mudanca<c.InicioUtc||mudanca>=c.FimUtc)throw new ArgumentException("Inicio de beneficio invalido.");}}
}
public enum PlanoMensal{Essencial,Profissional}
/// <summary>
/// Comprar rejects Upgrade, which is priced through Upgrade and CotarUpgrade instead.
/// </summary>
public enum FinalidadeCompra{Renovacao,Upgrade}
public enum SituacaoUpgrade{Calculado,Revisao,SemDiferenca}
