/*
 * Collects tomorrow's sessions for active patients, publishes them as a summary to the injected
 * confirmation hub (simulated or HTTP), and asks that hub to request confirmations. On the HTTP
 * hub, requests go only to patients whose signed consent tokens from PrepararConsentimentosAsync
 * still match the current phone, sessions, time zone, scope, date and expiry. Each public
 * operation takes the static TravaAgenda lock, pins Amanha in amanhaOperacao for the run and
 * clears both in finally. AlterarAsync runs schedule saves under the same lock, so a save never
 * lands in the middle of a publication.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalsaRen.Contratos;
using GalsaRen.Web.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
namespace GalsaRen.Web.Services.Confirmacoes;
public sealed partial class ConfirmacoesAgendaService(AppDbContext agenda, IConfirmacoesCentral central, TimeProvider relogio, IDataProtectionProvider? protecao = null)
{
    /// <summary>
    /// Static with a count of 1, so every instance of the service in the process shares one holder
    /// at a time.
    /// </summary>
    private static readonly SemaphoreSlim TravaAgenda = new(1, 1);
    /// <summary>
    /// Set only while the lock is held, so the query, the token checks and the publication all use
    /// one date even if midnight passes mid-run; null outside a run.
    /// </summary>
    private DateTime? amanhaOperacao;
    public IConfirmacoesCentral Central => central;
    public TimeZoneInfo FusoHorario => central is CentralConfirmacoesSimulada s ? s.FusoHorario : ((CentralConfirmacoesHttp)central).FusoHorario;
    /// <summary>
    /// The HTTP hub's clock wins over the TimeProvider. For example, 23:30 on the 10th in the hub's
    /// zone gives Date the 10th, so Amanha is midnight on the 11th.
    /// </summary>
    public DateTime Amanha => amanhaOperacao ?? TimeZoneInfo.ConvertTime((central as CentralConfirmacoesHttp)?.AgoraCentral ?? relogio.GetUtcNow(), FusoHorario).Date.AddDays(1);
    private async Task<List<HorarioAgenda>> HorariosAmanhaAsync(CancellationToken token)
    {
        var amanha = Amanha;
        // Only an upper bound is applied in the query; the cut to tomorrow's date, Consulta slots
        // and active patients happens on ResumoAgenda's Horarios.
        var consultas = await agenda.Agendamentos.AsNoTracking().Include(x => x.Paciente)
            .Where(x => x.DataHora < amanha.AddDays(1))
            .ToListAsync(token);
        return new ResumoAgenda(amanha, consultas).Horarios.Where(x => x.DataHora.Date == amanha && x.Consulta && x.Agendamento.Paciente is { Ativo: true }).ToList();
    }
    private async Task PublicarAsync(IReadOnlyList<HorarioAgenda> horarios, CancellationToken token, long? revisao = null)
    {
        // PacienteId!.Value relies on HorariosAmanhaAsync having kept only slots whose Paciente is
        // non-null.
        var ocorrencias = horarios.Select(x => new OcorrenciaResumo(x.Agendamento.Id, x.Agendamento.PacienteId!.Value, x.DataHora)).ToArray();
        if (central is CentralConfirmacoesSimulada simulada)
        {
            await simulada.RegistrarAgendaSimuladaAsync(DateOnly.FromDateTime(Amanha), ocorrencias, token);
            return;
        }
        if (central is CentralConfirmacoesHttp remoto)
        {
            // The hub's state is re-read so a lock set since the caller started still stops
            // publication; a caller-supplied revision takes precedence over the fresh one.
            var estado = await remoto.EstadoAgendaAsync(token);
            if (estado.Bloqueada) throw new InvalidOperationException("Agenda em alteracao.");
            await remoto.PublicarResumoAsync(new SnapshotResumoOficial(DateOnly.FromDateTime(Amanha), ocorrencias, revisao ?? estado.Revisao, remoto.FusoId), token);
        }
    }
    public async Task AtualizarResumoAmanhaAsync(CancellationToken token = default)
    {
        await TravaAgenda.WaitAsync(token);
        try
        {
            // Captures the revision before querying; the Bloqueada check for this path happens
            // inside PublicarAsync.
            var estado = central is CentralConfirmacoesHttp remoto ? await remoto.EstadoAgendaAsync(token) : null;
            amanhaOperacao = Amanha;
            var horarios = await HorariosAmanhaAsync(token);
            await PublicarAsync(horarios, token, estado?.Revisao);
        }
        finally { amanhaOperacao = null; TravaAgenda.Release(); }
    }
    public async Task<ResultadoLoteConfirmacoes> SolicitarAmanhaAsync(CancellationToken token = default, bool consentimento = false, IReadOnlyList<string>? autorizacoes = null)
    {
        await TravaAgenda.WaitAsync(token);
        try
        {
            var estado = central is CentralConfirmacoesHttp remoto ? await remoto.EstadoAgendaAsync(token) : null;
            if (estado?.Bloqueada == true) throw new InvalidOperationException("Agenda em alteracao.");
            amanhaOperacao = Amanha;
            var horarios = await HorariosAmanhaAsync(token);
            HashSet<int>? permitidos = null;
            if (central is CentralConfirmacoesHttp oficial)
            {
                // The HTTP path requires the consent flag and between 1 and 220 tokens.
                if (!consentimento || autorizacoes is not { Count: > 0 } || autorizacoes.Count > 220) throw new ArgumentException("Selecione os pacientes que autorizaram o contato.");
                var escopo = await oficial.EscopoConsentimentoAsync(token); permitidos = [];
                foreach (var protegido in autorizacoes)
                {
                    if (string.IsNullOrWhiteSpace(protegido) || protegido.Length > 8192) throw new ArgumentException("Autorizacao invalida.");
                    ConsentimentoRevisado c;
                    // Tampered tokens, tokens from another protector purpose, bad JSON and null
                    // results all collapse into one ArgumentException.
                    try { c = JsonSerializer.Deserialize<ConsentimentoRevisado>(Protetor().Unprotect(protegido)) ?? throw new ArgumentException(); }
                    catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException or ArgumentException) { throw new ArgumentException("Autorizacao invalida. Revise novamente os destinatarios."); }
                    var atual = horarios.Where(x => x.Agendamento.PacienteId == c.PacienteId).ToArray();
                    // A token is stale if any field differs from now. For example, one issued with
                    // ExpiraUtc 10:15 fails at 10:16 on the hub clock, and a session added after
                    // review changes Chaves.
                    var mudou = c.Sessoes is null || c.Fuso != oficial.FusoId || c.Escopo != escopo || c.ExpiraUtc <= oficial.AgoraCentral || c.Data != DateOnly.FromDateTime(Amanha) || atual.Length == 0 || atual.Any(x => Telefone(x.Agendamento.Paciente!.Celular) != c.Telefone) || !c.Sessoes!.SequenceEqual(Chaves(atual));
                    if (mudou) throw new ArgumentException("Telefone ou sessoes alterados. Revise novamente a autorizacao de contato.");
                    // Duplicate tokens for one patient just re-add the same id.
                    permitidos.Add(c.PacienteId);
                }
            }
            await PublicarAsync(horarios, token, estado?.Revisao);
            // A null permitidos (non-HTTP hub) allows everyone; an empty phone from failed
            // normalization fails the regex and is dropped.
            var ocorrencias = horarios.Where(x => permitidos is null || permitidos.Contains(x.Agendamento.PacienteId!.Value)).Select(x => new OcorrenciaConfirmacao(x.Agendamento.Id, x.Agendamento.PacienteId!.Value, x.DataHora, Telefone(x.Agendamento.Paciente!.Celular))).Where(x => TelefoneValida().IsMatch(x.Telefone)).ToList();
            // estado is non-null here because it was read whenever central is the HTTP hub.
            return central is CentralConfirmacoesHttp remota ? await remota.SolicitarOficialAsync(new(ocorrencias), consentimento, token, estado!.Revisao) : await central.SolicitarAsync(new(ocorrencias), token);
        }
        finally { amanhaOperacao = null; TravaAgenda.Release(); }
    }
    /// <summary>
    /// The purpose string binds tokens to this protector; a missing provider fails only when tokens
    /// are made or read.
    /// </summary>
    private IDataProtector Protetor() => (protecao ?? throw new InvalidOperationException("Protecao de consentimento indisponivel.")).CreateProtector("GalsaRen.Confirmacoes.ConsentimentoPorSolicitacao.v1");
    /// <summary>
    /// Each key is the id, "|" and the round-trip ISO 8601 time, sorted ordinally so the comparison
    /// ignores slot order.
    /// </summary>
    private static string[] Chaves(IEnumerable<HorarioAgenda> horarios) => horarios.Select(x => x.Agendamento.Id + "|" + x.DataHora.ToString("O", CultureInfo.InvariantCulture)).Order(StringComparer.Ordinal).ToArray();
    private sealed record ConsentimentoRevisado(string Escopo, int PacienteId, string Telefone, string Fuso, DateOnly Data, string[] Sessoes, DateTimeOffset ExpiraUtc);
    public sealed record ContatoAutorizavel(string Nome, string FinalTelefone, string Horarios, string Autorizacao);
    public async Task<IReadOnlyList<ContatoAutorizavel>> PrepararConsentimentosAsync(CancellationToken t = default)
    {
        // Consent tokens are only used with the HTTP hub, so other hubs get an empty list.
        if (central is not CentralConfirmacoesHttp http) return [];
        await TravaAgenda.WaitAsync(t);
        try
        {
            if ((await http.EstadoAgendaAsync(t)).Bloqueada) throw new InvalidOperationException("Agenda em alteracao.");
            amanhaOperacao = Amanha;
            var horarios = await HorariosAmanhaAsync(t);
            var escopo = await http.EscopoConsentimentoAsync(t);
            return horarios.GroupBy(x => x.Agendamento.PacienteId!.Value).Select(g =>
            {
                var p = g.First().Agendamento.Paciente!; var tel = Telefone(p.Celular);
                // Patients whose phone does not normalize get no token.
                if (tel.Length == 0) return null;
                // Expires 15 minutes ahead on the hub clock, which is the clock the check in
                // SolicitarAmanhaAsync uses.
                var revisado = new ConsentimentoRevisado(escopo, p.Id, tel, http.FusoId, DateOnly.FromDateTime(Amanha), Chaves(g), http.AgoraCentral.AddMinutes(15));
                return new ContatoAutorizavel(p.Nome, tel[^4..], string.Join(", ", g.Select(x => x.DataHora.ToString("HH:mm")).Order()), Protetor().Protect(JsonSerializer.Serialize(revisado)));
            }).Where(x => x is not null).OrderBy(x => x!.Nome).Cast<ContatoAutorizavel>().ToArray();
        }
        finally { amanhaOperacao = null; TravaAgenda.Release(); }
    }
    public async Task<string?> AlterarAsync(int[] ids, Func<Task> salvar, CancellationToken t = default, bool protegerCriacao = false)
    {
        // With no ids and no creation protection, the save runs with no lock and no hub call.
        if (ids.Length == 0 && !protegerCriacao) { await salvar(); return null; }
        await TravaAgenda.WaitAsync(t);
        try
        {
            // The HTTP hub runs the save through the callback and returns its own result string.
            if (central is CentralConfirmacoesHttp http) return await http.AlterarAgendaAsync(ids, salvar, t);
            // The simulated hub is invalidated before the save runs.
            if (central is CentralConfirmacoesSimulada simulada) await simulada.InvalidarAgendaAsync(ids, t);
            await salvar();
            return null;
        }
        finally { amanhaOperacao = null; TravaAgenda.Release(); }
    }
    /// <summary>
    /// Failed normalization yields "", which the regex rejects and the consent preparation skips.
    /// </summary>
    private static string Telefone(string? valor) => TelefoneWhatsApp.TentarNormalizar(valor, out var telefone) ? telefone : "";
    [GeneratedRegex("^[1-9][0-9]{7,14}$")] private static partial Regex TelefoneValida();
}
