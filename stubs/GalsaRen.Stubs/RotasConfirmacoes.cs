/*
 * Stand-in for the confirmations central (routes under api/confirmacoes/ at Licencas:ServidorUrl),
 * which cannot be had here. Keeps each account's state in memory: session tokens issued from the
 * licence data, the agenda revision, lock, operation and confirmed time zone, the published
 * summaries of tomorrow, the confirmation requests with their quota units, and a change log paged
 * by an ascending cursor. Nothing is sent from here: requests wait for a sender. An account that
 * has not paid has no quota; only a test's own call of ConfirmarPagamento grants a paid cycle.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using GalsaRen.Contratos;

namespace GalsaRen.Stubs;

public static class RotasConfirmacoes
{
    private static readonly ConditionalWeakTable<WebApplication, CentralConfirmacoesEmMemoria> Centrais = new();

    /// <summary>
    /// The central state behind the routes of this stand-in.
    /// </summary>
    public static CentralConfirmacoesEmMemoria CentralConfirmacoes(this WebApplication app) => Centrais.GetValue(app, _ => new());

    public static WebApplication MapConfirmacoes(this WebApplication app)
    {
        var central = app.CentralConfirmacoes();
        app.MapPost("api/confirmacoes/sessao", (AutenticarConfirmacoes p) => central.Autenticar(p));
        app.MapPost("api/confirmacoes/agenda/estado", (HttpRequest r) => central.Executar(r, c => central.Estado(c)));
        app.MapPost("api/confirmacoes/agenda/fuso", (HttpRequest r, ConfirmarFusoAgenda p) => central.Executar(r, c => central.ConfirmarFuso(c, p)));
        app.MapPost("api/confirmacoes/agenda/fuso/revisar", (HttpRequest r, RevisarFusoPendencias p) => central.Executar(r, c => central.RevisarFuso(c, p)));
        app.MapPost("api/confirmacoes/agenda/preparar", (HttpRequest r, PrepararAlteracaoAgenda p) => central.Executar(r, c => central.Preparar(c, p)));
        app.MapPost("api/confirmacoes/agenda/concluir", (HttpRequest r, ConcluirAlteracaoAgenda p) => central.Executar(r, c => central.Concluir(c, p)));
        app.MapPost("api/confirmacoes/resumo/snapshot", (HttpRequest r, SnapshotResumoOficial p) => central.Executar(r, c => central.Resumo(c, p)));
        app.MapPost("api/confirmacoes/solicitar", (HttpRequest r, PedidoConfirmacoesOficiais p) => central.Executar(r, c => central.Solicitar(c, p)));
        app.MapPost("api/confirmacoes/franquia", (HttpRequest r) => central.Executar(r, c => central.Franquia(c)));
        app.MapPost("api/confirmacoes/sincronizar", (HttpRequest r, CursorConfirmacoes p) => central.Executar(r, c => central.Sincronizar(c, p)));
        return app;
    }
}

/// <summary>
/// A refusal of the central: 400 for a bad request, 409 for a state that does not allow it.
/// </summary>
public sealed class RecusaCentral(int status, string mensagem) : Exception(mensagem)
{
    public int Status { get; } = status;
}

public sealed class CentralConfirmacoesEmMemoria
{
    public const int LimiteProfissional = 220;
    private const string MarcaRevisaoFuso = "FUSO_ALTERADO_REVISAR";
    private readonly object trava = new();
    private readonly Dictionary<string, (string Conta, DateTime ExpiraUtc)> sessoes = [];
    private readonly Dictionary<string, ContaConfirmacoes> contas = [];

    /// <summary>
    /// The central's clock, sent to the program as the agenda's reference time.
    /// </summary>
    public TimeProvider Relogio { get; set; } = TimeProvider.System;

    private DateTime AgoraUtc => Relogio.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Records a confirmed payment of the holder's document: the new cycle replaces the current one.
    /// </summary>
    public void ConfirmarPagamento(string cpf, PlanoConfirmacoes plano, string pagamentoId, DateTime validoAteUtc)
    {
        lock (trava) Conta(cpf).Ciclo = new(plano, pagamentoId, validoAteUtc);
    }

    public IResult Autenticar(AutenticarConfirmacoes p)
    {
        if (!Regex.IsMatch(p.Cpf ?? "", "^([0-9]{11}|[0-9]{14})$") || string.IsNullOrWhiteSpace(p.Chave) || string.IsNullOrWhiteSpace(p.IdDispositivo))
            return Results.Unauthorized();
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expira = AgoraUtc.AddMinutes(10);
        lock (trava) sessoes[token] = (p.Cpf!, expira);
        return Results.Ok(new SessaoConfirmacoes(token, expira));
    }

    /// <summary>
    /// Runs a route for the account of the bearer token, under one lock: 401 without a live session,
    /// the refusal's status when the central refuses.
    /// </summary>
    public IResult Executar(HttpRequest r, Func<ContaConfirmacoes, object> acao)
    {
        var cabecalho = r.Headers.Authorization.ToString();
        lock (trava)
        {
            if (!cabecalho.StartsWith("Bearer ", StringComparison.Ordinal) || !sessoes.TryGetValue(cabecalho[7..], out var sessao) || sessao.ExpiraUtc <= AgoraUtc)
                return Results.Unauthorized();
            try { return Results.Ok(acao(Conta(sessao.Conta))); }
            catch (RecusaCentral ex) { return Results.Json(new { mensagem = ex.Message }, statusCode: ex.Status); }
        }
    }

    private ContaConfirmacoes Conta(string cpf) => contas.TryGetValue(cpf, out var c) ? c : contas[cpf] = new();

    public EstadoAgendaConfirmacoes Estado(ContaConfirmacoes c) => new(c.Revisao, c.Bloqueada, c.Operacao, c.Fuso, Relogio.GetUtcNow());

    /// <summary>
    /// Confirms the agenda's IANA zone. A change of zone sends every request still waiting to a
    /// review, since its local time may mean another instant now.
    /// </summary>
    public EstadoAgendaConfirmacoes ConfirmarFuso(ContaConfirmacoes c, ConfirmarFusoAgenda p)
    {
        if (!p.ConfirmoHorariosExistentes) throw new RecusaCentral(400, "Confirme que os horarios existentes seguem este fuso.");
        try { FusoAgenda.Iana(p.Fuso); }
        catch (Exception ex) when (ex is ArgumentException or TimeZoneNotFoundException or InvalidTimeZoneException) { throw new RecusaCentral(400, "Fuso IANA invalido."); }
        if (c.Bloqueada) throw new RecusaCentral(409, "Agenda em alteracao.");
        if (c.Fuso is not null && c.Fuso != p.Fuso)
            foreach (var s in c.Solicitacoes.Where(x => x.Estado == EstadoConfirmacao.AguardandoEnvio))
            { s.Falha = MarcaRevisaoFuso; Registrar(c, s); }
        c.Fuso = p.Fuso;
        return Estado(c);
    }

    /// <summary>
    /// Reviews requests held by a zone change: a past session, or a local time that the zone skips
    /// or repeats, fails and frees its unit; the others wait for sending again.
    /// </summary>
    public object RevisarFuso(ContaConfirmacoes c, RevisarFusoPendencias p)
    {
        if (!p.ConfirmoFusoDasOcorrencias || p.Envios is not { Count: > 0 and <= 1000 }) throw new RecusaCentral(400, "Confirme o fuso das ocorrencias.");
        var envios = p.Envios.Distinct().Select(id => c.Solicitacoes.SingleOrDefault(x => x.Id == id)).ToList();
        if (envios.Any(x => x is null || x.Estado != EstadoConfirmacao.AguardandoEnvio || x.Falha != MarcaRevisaoFuso))
            throw new RecusaCentral(409, "Somente pendencias aguardando revisao de fuso podem ser revisadas.");
        var descartadas = 0;
        foreach (var s in envios)
        {
            if (!FusoAgenda.TentarUtc(s!.DataHora, c.Fuso, out var utc) || utc <= AgoraUtc)
            { s.Estado = EstadoConfirmacao.Falha; s.Unidade = EstadoUnidade.Liberada; s.Falha = "Sessao passada ou com horario ambiguo; nao enviada."; descartadas++; }
            else s.Falha = null;
            Registrar(c, s);
        }
        return new { Revisadas = envios.Count - descartadas, Descartadas = descartadas };
    }

    /// <summary>
    /// Locks the agenda for one operation and fails the requests of the changed slots not yet sent.
    /// Repeating an operation answers what it answered the first time.
    /// </summary>
    public ResultadoInvalidacaoAgenda Preparar(ContaConfirmacoes c, PrepararAlteracaoAgenda p)
    {
        if (p.Operacao == Guid.Empty || p.Agendamentos is not { Count: <= 1000 }) throw new RecusaCentral(400, "Operacao invalida.");
        if (c.Preparadas.TryGetValue(p.Operacao, out var anterior)) return anterior;
        if (c.Bloqueada) throw new RecusaCentral(409, "Outra alteracao da agenda esta em andamento.");
        c.Bloqueada = true; c.Operacao = p.Operacao;
        int invalidadas = 0, irreversiveis = 0;
        foreach (var s in c.Solicitacoes.Where(x => p.Agendamentos.Contains(x.AgendamentoId)))
        {
            if (s.Estado == EstadoConfirmacao.AguardandoEnvio)
            { s.Estado = EstadoConfirmacao.Falha; s.Unidade = EstadoUnidade.Liberada; s.Falha = "AGENDA_ALTERADA_ANTES_ENVIO"; Registrar(c, s); invalidadas++; }
            else if (s.Estado != EstadoConfirmacao.Falha) irreversiveis++;
        }
        return c.Preparadas[p.Operacao] = new(invalidadas, irreversiveis);
    }

    /// <summary>
    /// Unlocks the agenda held by this operation and moves its revision on; a repeat changes nothing.
    /// </summary>
    public EstadoAgendaConfirmacoes Concluir(ContaConfirmacoes c, ConcluirAlteracaoAgenda p)
    {
        if (!c.Preparadas.ContainsKey(p.Operacao)) throw new RecusaCentral(409, "Operacao nao preparada.");
        if (c.Bloqueada && c.Operacao == p.Operacao) { c.Bloqueada = false; c.Revisao++; }
        return Estado(c);
    }

    /// <summary>
    /// Keeps the day's sessions as the agenda published them at its current revision and zone.
    /// </summary>
    public object Resumo(ContaConfirmacoes c, SnapshotResumoOficial p)
    {
        ConferirAgenda(c, p.RevisaoAgenda, p.Fuso);
        if (p.Ocorrencias is not { Count: <= 1000 } || p.Ocorrencias.Any(x => DateOnly.FromDateTime(x.DataHora) != p.Data || x.AgendamentoId <= 0 || x.PacienteId <= 0 || !FusoAgenda.TentarUtc(x.DataHora, c.Fuso, out _)))
            throw new RecusaCentral(400, "Resumo de agenda invalido.");
        c.Resumos[p.Data] = (c.Revisao, p.Ocorrencias.ToHashSet());
        return new { p.Data, Ocorrencias = c.Resumos[p.Data].Ocorrencias.Count };
    }

    /// <summary>
    /// Creates one request per published future session not asked before, each reserving a unit of
    /// the quota, earliest sessions first; the rest count as duplicates or without quota.
    /// </summary>
    public ResultadoLoteConfirmacoes Solicitar(ContaConfirmacoes c, PedidoConfirmacoesOficiais p)
    {
        if (!p.ConsentimentoAtestado) throw new RecusaCentral(400, "Consentimento de contato nao atestado.");
        ConferirAgenda(c, p.RevisaoAgenda, p.Fuso);
        if (p.Ocorrencias is not { Count: <= 1000 } || p.Ocorrencias.Any(x => x.AgendamentoId <= 0 || x.PacienteId <= 0 || x.DataHora.Minute != 0 || !Regex.IsMatch(x.Telefone ?? "", "^[1-9][0-9]{7,14}$") || !FusoAgenda.TentarUtc(x.DataHora, c.Fuso, out var utc) || utc <= AgoraUtc))
            throw new RecusaCentral(400, "Ocorrencias invalidas.");
        if (p.Ocorrencias.Any(x => !c.Resumos.TryGetValue(DateOnly.FromDateTime(x.DataHora), out var r) || r.Revisao != c.Revisao || !r.Ocorrencias.Contains(new(x.AgendamentoId, x.PacienteId, x.DataHora))))
            throw new RecusaCentral(409, "Sessao fora do resumo publicado da agenda.");
        var disponiveis = Franquia(c).Disponiveis;
        var vistas = c.Solicitacoes.Select(x => (x.AgendamentoId, x.PacienteId, x.DataHora)).ToHashSet();
        int criadas = 0, duplicadas = 0, semFranquia = 0;
        foreach (var o in p.Ocorrencias.OrderBy(x => x.DataHora).ThenBy(x => x.AgendamentoId))
        {
            if (!vistas.Add((o.AgendamentoId, o.PacienteId, o.DataHora))) duplicadas++;
            else if (criadas >= disponiveis) semFranquia++;
            else
            {
                var s = new SolicitacaoCentral(Guid.NewGuid(), c.Ciclo!.PagamentoId, o.AgendamentoId, o.PacienteId, o.DataHora, o.Telefone!);
                c.Solicitacoes.Add(s); Registrar(c, s); criadas++;
            }
        }
        return new(criadas, duplicadas, semFranquia);
    }

    /// <summary>
    /// Only an unexpired Profissional cycle grants its units; units count within that cycle.
    /// </summary>
    public FranquiaConfirmacoesDto Franquia(ContaConfirmacoes c)
    {
        var ciclo = c.Ciclo;
        var limite = ciclo is { Plano: PlanoConfirmacoes.Profissional } && ciclo.ValidoAteUtc > AgoraUtc ? LimiteProfissional : 0;
        var doCiclo = c.Solicitacoes.Where(x => ciclo is not null && x.PagamentoId == ciclo.PagamentoId).ToList();
        var usadas = doCiclo.Count(x => x.Unidade == EstadoUnidade.Consumida);
        var reservadas = doCiclo.Count(x => x.Unidade == EstadoUnidade.Reservada);
        return new(ciclo?.Plano ?? PlanoConfirmacoes.Nenhum, ciclo?.PagamentoId ?? "", limite, usadas, Math.Max(0, limite - usadas - reservadas), reservadas);
    }

    /// <summary>
    /// Up to 100 changes after the cursor; the answered cursor never goes back.
    /// </summary>
    public PaginaConfirmacoesDto Sincronizar(ContaConfirmacoes c, CursorConfirmacoes p)
    {
        if (p.Cursor < 0) throw new RecusaCentral(400, "Cursor invalido.");
        var pagina = c.Alteracoes.Where(x => x.Sequencia > p.Cursor).Take(100).ToList();
        return new(pagina.Count == 0 ? p.Cursor : pagina[^1].Sequencia, pagina);
    }

    private static void ConferirAgenda(ContaConfirmacoes c, long revisao, string? fuso)
    {
        if (c.Bloqueada) throw new RecusaCentral(409, "Agenda em alteracao.");
        if (c.Fuso is null || fuso != c.Fuso) throw new RecusaCentral(409, "Confirme o fuso da agenda.");
        if (revisao != c.Revisao) throw new RecusaCentral(409, "Revisao da agenda desatualizada.");
    }

    private static void Registrar(ContaConfirmacoes c, SolicitacaoCentral s) =>
        c.Alteracoes.Add(new(c.Alteracoes.Count + 1, new(s.Id, s.AgendamentoId, s.PacienteId, s.DataHora, s.Estado, s.MensagemId, s.Falha)));
}

public sealed record CicloCentral(PlanoConfirmacoes Plano, string PagamentoId, DateTime ValidoAteUtc);

public sealed class ContaConfirmacoes
{
    public long Revisao { get; set; }
    public bool Bloqueada { get; set; }
    public Guid? Operacao { get; set; }
    public string? Fuso { get; set; }
    public CicloCentral? Ciclo { get; set; }
    public Dictionary<Guid, ResultadoInvalidacaoAgenda> Preparadas { get; } = [];
    public Dictionary<DateOnly, (long Revisao, HashSet<OcorrenciaResumo> Ocorrencias)> Resumos { get; } = [];
    public List<SolicitacaoCentral> Solicitacoes { get; } = [];
    public List<AlteracaoConfirmacaoDto> Alteracoes { get; } = [];
}

public sealed class SolicitacaoCentral(Guid id, string pagamentoId, int agendamentoId, int pacienteId, DateTime dataHora, string telefone)
{
    public Guid Id { get; } = id;
    public string PagamentoId { get; } = pagamentoId;
    public int AgendamentoId { get; } = agendamentoId;
    public int PacienteId { get; } = pacienteId;
    public DateTime DataHora { get; } = dataHora;
    public string Telefone { get; } = telefone;
    public EstadoConfirmacao Estado { get; set; } = EstadoConfirmacao.AguardandoEnvio;
    public EstadoUnidade Unidade { get; set; } = EstadoUnidade.Reservada;
    public string? MensagemId { get; set; }
    public string? Falha { get; set; }
}
