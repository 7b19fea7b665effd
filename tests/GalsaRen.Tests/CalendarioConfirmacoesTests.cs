/*
 * The weekly calendar and the session confirmations from behind the licence gate: booking, moving,
 * blocking and freeing slots for the series or one week and the week grid that shows them; the
 * allowed hours; the HTTP confirmations mode against the stand-in central (time zone, tomorrow's
 * requests, quota, duplicates, agenda changes and reviews); and the simulated central's jobs run
 * through its own class on a SQLite file.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalsaRen.Contratos;
using GalsaRen.Stubs;
using GalsaRen.Web.Controllers;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services.Confirmacoes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GalsaRen.Tests;

public class CalendarioConfirmacoesTests(ProgramaEmTeste programa) : IClassFixture<ProgramaEmTeste>
{
    /// <summary>
    /// Monday that opens the week the grid tests read; slots are reached by adding days and hours,
    /// so AddDays(4).AddHours(16) is Friday 16:00 and its grid key ends in 07T16:00.
    /// </summary>
    private static readonly DateTime Semana = new(2031, 3, 3);
    /// <summary>
    /// Compared whole with Assert.Equal, so any change to the controller's refusal text for a bad
    /// type, hour or observation breaks the theory below.
    /// </summary>
    private const string HorarioRecusado = "Confira o tipo, o horário e a observação (até 300 caracteres).";

    /// <summary>
    /// Every test in this class shares one ProgramaEmTeste fixture and its database, so each test
    /// makes its own patients and keeps to slots or weeks the others do not read.
    /// </summary>
    [Fact]
    public async Task GradeMostraSeriesSemanaUnicaBloqueioELiberacao()
    {
        var ana = Paciente(programa, "Ana Grade");
        var bruno = Paciente(programa, "Bruno Grade");
        // Erro returns the controller's TempData["Erro"], so null means the action was accepted.
        // With no record id and a patient, this makes a weekly series from Semana, and the next
        // week's grid shows it too.
        Assert.Null(await Erro(programa, c => c.Salvar(null, Semana.AddHours(9), "Presencial", ana, null, Semana)));
        Assert.Null(await Erro(programa, c => c.Salvar(null, Semana.AddDays(2).AddHours(14), "Online", bruno, null, Semana)));
        // Must run before the one-week move below: after the move this patient has two rows and
        // Single would throw.
        var serieAna = Registro(programa, a => a.PacienteId == ana);
        var serieBruno = Registro(programa, a => a.PacienteId == bruno);
        // Ana moves to Tuesday 10:00 for this week only; Friday 16:00 is blocked from now on;
        // Bruno's Wednesday is freed in the next week only.
        Assert.Null(await Erro(programa, c => c.Salvar(serieAna, Semana.AddDays(1).AddHours(10), "Presencial", ana, null, Semana, "Ocorrencia", Semana.AddHours(9))));
        // No patient and the "Indisponivel" type make a block, which the grid shows in this week
        // and the next.
        Assert.Null(await Erro(programa, c => c.Salvar(null, Semana.AddDays(4).AddHours(16), "Indisponivel", null, "Supervisão", Semana)));
        // The "Ocorrencia" scope frees only the week that starts at the second argument; the
        // series stays in every other week.
        Assert.Null(await Erro(programa, c => c.Excluir(serieBruno, Semana.AddDays(7), Semana.AddDays(9).AddHours(14), "Ocorrencia")));

        var estaSemana = await Grade(programa, Semana);
        var proxima = await Grade(programa, Semana.AddDays(7));
        // This week: Monday 09:00 is free because the move was for this week only, Tuesday 10:00
        // holds the moved session, Wednesday keeps the other series and Friday is blocked.
        Assert.Equal(["Livre", "Ana Grade (Presencial)", "Bruno Grade (Online)", "Indisponível"],
            new[] { "03T09", "04T10", "05T14", "07T16" }.Select(d => estaSemana["2031-03-" + d + ":00"]));
        // Next week: the first series is back on Monday 09:00, Tuesday is free again, the freed
        // Wednesday is empty and the block goes on.
        Assert.Equal(["Ana Grade (Presencial)", "Livre", "Livre", "Indisponível"],
            new[] { "10T09", "11T10", "12T14", "14T16" }.Select(d => proxima["2031-03-" + d + ":00"]));
    }

    /// <summary>
    /// Neither time is a slot the agenda accepts: 07:00 is on the hour and 10:30 is not, so both
    /// cases must give the same refusal.
    /// </summary>
    [Theory]
    [InlineData("2031-03-05T07:00")]
    [InlineData("2031-03-05T10:30")]
    public async Task HorarioForaDaAgendaERecusado(string horario)
    {
        var dataHora = DateTime.Parse(horario);
        // The patient is made inside the lambda, with the time in the name, so each case gets its
        // own patient.
        Assert.Equal(HorarioRecusado, await Erro(programa, c => c.Salvar(null, dataHora, "Presencial", Paciente(programa, "Fora " + horario), null, Semana)));
        using var escopo = programa.Fabrica.Services.CreateScope();
        // A refusal must leave nothing stored at that time, not just set the error.
        Assert.False(escopo.ServiceProvider.GetRequiredService<AppDbContext>().Agendamentos.Any(a => a.DataHora == dataHora));
    }

    [Fact]
    public async Task SerieEOcorrenciaRespeitamVigenciasEOcupacoes()
    {
        // Monday two weeks after Semana, so nothing from the grid test shares these weeks; the
        // Thursday below is 11:00 of its first week.
        var inicio = new DateTime(2031, 3, 17);
        var quinta = inicio.AddDays(3).AddHours(11);
        var eva = Paciente(programa, "Eva Regra");
        Assert.Null(await Erro(programa, c => c.Salvar(null, quinta, "Presencial", eva, null, inicio)));
        var serie = Registro(programa, a => a.PacienteId == eva);
        // The series from the first week also fills the same Thursday slot a week later, so
        // another patient's new series there is refused.
        Assert.Equal("Este horário já está ocupado. Reabra a agenda.",
            await Erro(programa, c => c.Salvar(null, quinta.AddDays(7), "Online", Paciente(programa, "Outro Regra"), null, inicio.AddDays(7))));
        // A series change from the third week keeps the weeks before it.
        Assert.Null(await Erro(programa, c => c.Salvar(serie, quinta.AddDays(14), "Online", eva, null, inicio.AddDays(14), "Serie", quinta.AddDays(14))));
        Assert.Equal("Eva Regra (Presencial)", (await Grade(programa, inicio.AddDays(7)))["2031-03-27T11:00"]);
        Assert.Equal("Eva Regra (Online)", (await Grade(programa, inicio.AddDays(21)))["2031-04-10T11:00"]);
        // A one-week exception is edited only as that week.
        Assert.Null(await Erro(programa, c => c.Salvar(serie, quinta.AddDays(7).AddHours(1), "Presencial", eva, null, inicio.AddDays(7), "Ocorrencia", quinta.AddDays(7))));
        // The only one-week row with the first type for this patient, so Single finds the
        // exception just made.
        var excecao = Registro(programa, a => a.PacienteId == eva && a.OcorrenciaUnica && a.Tipo == "Presencial");
        Assert.StartsWith("Este horário é uma exceção.",
            await Erro(programa, c => c.Salvar(excecao, quinta.AddDays(7).AddHours(1), "Online", eva, null, inicio.AddDays(7), "Serie", quinta.AddDays(7).AddHours(1))));
        // A blocked slot cannot receive a session.
        Assert.Null(await Erro(programa, c => c.Salvar(null, quinta.AddHours(2), "Indisponivel", null, null, inicio)));
        // The Online part of the series made by the split above, and not the one-week exception.
        var online = Registro(programa, a => a.PacienteId == eva && !a.OcorrenciaUnica && a.Tipo == "Online");
        // Moving its fourth-week session to 13:00 lands on the block, so the move is refused.
        Assert.StartsWith("O horário de destino possui uma ocupação ou bloqueio.",
            await Erro(programa, c => c.Salvar(online, quinta.AddDays(21).AddHours(2), "Online", eva, null, inicio.AddDays(21), "Ocorrencia", quinta.AddDays(21))));
    }

    [Fact]
    public async Task CentralSimuladaCobraEnviaRecebeRespostasERelataANoite()
    {
        // A separate container outside the web program, holding only what the simulated central
        // needs. Its SQLite file lives in the fixture's folder, and the in-memory data protection
        // keys last only as long as this container.
        await using var servicos = new ServiceCollection().AddLogging().AddSingleton(TimeProvider.System)
            .AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider())
            .AddSingleton(new EscopoConfirmacoes("FICTICIA-TESTE", Guid.NewGuid().ToString(), "America/Sao_Paulo", "5562991234567"))
            .AddDbContext<ConfirmacoesDbContext>(o => o.UseSqlite("Data Source=" + Path.Combine(programa.Pasta, "confirmacoes-simuladas.db")))
            .AddScoped<CentralConfirmacoesSimulada>().BuildServiceProvider();
        using var escopo = servicos.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<ConfirmacoesDbContext>();
        // The tables must exist before the central's first call.
        db.Database.EnsureCreated();
        var central = escopo.ServiceProvider.GetRequiredService<CentralConfirmacoesSimulada>();
        var hoje = central.HojeLocal;
        // Three sessions today at 10:00, 11:00 and 12:00, with record ids 1 to 3 and patient ids
        // 101 to 103; the phone numbers differ only in the last digit.
        var pedido = new PedidoConfirmacoes([.. new[] { 1, 2, 3 }.Select(i => new OcorrenciaConfirmacao(i, 100 + i, hoje.AddHours(9 + i), "556299123456" + i))]);

        // Before any payment, the three counts are 0, 0 and 3: every request falls in the third
        // count, the one without allowance.
        Assert.Equal(new(0, 0, 3), await central.SolicitarAsync(pedido));
        var agora = DateTime.UtcNow;
        // A Profissional payment whose period began a minute ago and lasts 30 days gives the
        // central an allowance.
        await central.AplicarPagamentoConfirmadoSimuladoAsync("PAG-SIMULADO-1", PlanoConfirmacoes.Profissional, 4990, agora.AddMinutes(-1), agora.AddDays(30));
        Assert.Equal(new(3, 0, 0), await central.SolicitarAsync(pedido));
        // The same order again only counts as existing, so a retried request never takes a second
        // unit.
        Assert.Equal(new(0, 3, 0), await central.SolicitarAsync(pedido));
        await central.RegistrarAgendaSimuladaAsync(DateOnly.FromDateTime(hoje), [.. pedido.Ocorrencias.Select(o => new OcorrenciaResumo(o.AgendamentoId, o.PacienteId, o.DataHora))]);
        // Changes agenda record 3 after it was registered and before sending, so its request must
        // fail instead of being sent.
        await central.InvalidarAgendaAsync([3]);
        await central.EnviarPendentesSimuladosAsync();
        var enviadas = await central.ConsultarAsync();
        Assert.Equal([EstadoConfirmacao.Enviada, EstadoConfirmacao.Enviada, EstadoConfirmacao.Falha], enviadas.Select(x => x.Estado));
        Assert.Equal("AGENDA_ALTERADA_ANTES_ENVIO", enviadas[2].Falha);
        // A request that failed because the agenda changed cannot be retried.
        Assert.False(await central.RetentarSimuladoAsync(enviadas[2].Id));
        Assert.True(await central.ReceberRespostaSimuladaAsync(enviadas[0].Id, enviadas[0].MensagemId!, "evento-1", EstadoConfirmacao.Confirmada));
        // The same event id a second time returns false, so a repeated webhook does not apply
        // twice.
        Assert.False(await central.ReceberRespostaSimuladaAsync(enviadas[0].Id, enviadas[0].MensagemId!, "evento-1", EstadoConfirmacao.Confirmada));
        Assert.True(await central.ReceberRespostaSimuladaAsync(enviadas[1].Id, enviadas[1].MensagemId!, "evento-2", EstadoConfirmacao.Recusada));

        // The worker is built from the same container, so it reads and writes the same SQLite
        // file.
        var relatorios = ActivatorUtilities.CreateInstance<RelatoriosConfirmacoesWorker>(servicos);
        await relatorios.StartAsync(default);
        RelatorioConfirmacoes? relatorio = null;
        // Polls up to 100 times with 100 ms between checks, about ten seconds in all, until a
        // report is marked consumed.
        for (var i = 0; i < 100 && relatorio is null; i++, await Task.Delay(100))
            relatorio = await db.Relatorios.AsNoTracking().SingleOrDefaultAsync(x => x.Unidade == EstadoUnidade.Consumida);
        await relatorios.StopAsync(default);
        // The summary holds 1, 1 and 1 for the three sessions, which ended confirmed, refused and
        // failed.
        Assert.Equal(new ResumoConfirmacoes(1, 1, 1), JsonSerializer.Deserialize<ResumoConfirmacoes>(relatorio!.Conteudo));
        // All three requests count as used, including the one that failed before sending.
        Assert.Equal(3, (await central.FranquiaAsync()).Utilizadas);
        var pagina = await central.SincronizarAsync(0);
        // Syncing from 0 returns the cursor of the last change, and syncing from that cursor
        // returns nothing new.
        Assert.Equal(pagina.Alteracoes[^1].Sequencia, pagina.Cursor);
        Assert.Empty((await central.SincronizarAsync(pagina.Cursor)).Alteracoes);
    }

    /// <summary>
    /// Returns the first account's id. FirstOrDefault gives 0 on an empty table, and only then is a
    /// new account created.
    /// </summary>
    internal static int Conta(ProgramaEmTeste programa)
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var id = escopo.ServiceProvider.GetRequiredService<AppDbContext>().UsuariosAcesso.Select(u => u.Id).FirstOrDefault();
        return id > 0 ? id : programa.CriarConta();
    }

    /// <summary>
    /// Saves a patient in its own scope and returns the new id. The phone is optional and is used
    /// by the confirmation tests.
    /// </summary>
    internal static int Paciente(ProgramaEmTeste programa, string nome, string? celular = null)
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        var paciente = new Paciente { Nome = nome, Celular = celular, ValorSessao = 150 };
        db.Pacientes.Add(paciente);
        db.SaveChanges();
        return paciente.Id;
    }

    /// <summary>
    /// AsEnumerable runs the Func in memory instead of translating it. Single throws when no row or
    /// more than one row matches.
    /// </summary>
    internal static int Registro(ProgramaEmTeste programa, Func<Agendamento, bool> filtro)
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        return escopo.ServiceProvider.GetRequiredService<AppDbContext>().Agendamentos.AsNoTracking().AsEnumerable().Single(filtro).Id;
    }

    /// <summary>
    /// Runs a calendar action as the signed-in account and, when asked, renders its view.
    /// </summary>
    internal static async Task<(CalendarioController Controlador, string? Html)> Agenda(ProgramaEmTeste programa, Func<CalendarioController, Task<IActionResult>> acao, bool renderizar = false)
    {
        // The account is resolved before the scope, because Conta opens and disposes a scope of
        // its own.
        var conta = Conta(programa);
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = ProgramaEmTeste.Controlador<CalendarioController>(escopo, conta);
        // An endpoint lets the view's tag helpers build links with the program's own routes.
        controlador.HttpContext.SetEndpoint(new Endpoint(null, null, "Calendario"));
        var resultado = await acao(controlador);
        // The controller is returned as well, so callers can read TempData and ViewBag after the
        // action; rendering happens only when asked.
        return (controlador, renderizar ? await ProgramaEmTeste.Renderizar(controlador, resultado) : null);
    }

    internal static async Task<string?> Erro(ProgramaEmTeste programa, Func<CalendarioController, Task<IActionResult>> acao) =>
        (string?)(await Agenda(programa, acao)).Controlador.TempData["Erro"];

    /// <summary>
    /// The rendered week grid: what each slot shows, by its date and hour.
    /// </summary>
    internal static async Task<Dictionary<string, string>> Grade(ProgramaEmTeste programa, DateTime inicio) =>
        Regex.Matches((await Agenda(programa, c => c.Index(inicio), true)).Html!, "data-horario=\"([^\"]+)\"><span class=\"ocupante\">([^<]*)</span>")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
}

/// <summary>
/// The program in the HTTP confirmations mode, against the stand-in central started on a free
/// loopback port whose clock stands on a Tuesday; the account's licence row only gives the
/// confirmations identity its data (unsigned, the licence check refuses it).
/// </summary>
public sealed class ProgramaComCentral : ProgramaEmTeste, IDisposable
{
    /// <summary>
    /// Fixed instant for the central's clock. Tests below read Wednesday as tomorrow and the Monday
    /// before as the current week.
    /// </summary>
    public static readonly DateTimeOffset Agora = new(2030, 3, 5, 15, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The same document is used in the licence row and in the stub payment, so both point to one
    /// account at the central.
    /// </summary>
    public const string Documento = "52998224725";
    private readonly string bancoCliente;
    public WebApplication Stubs { get; }

    /// <summary>
    /// The stubs start first because the base constructor needs their URL, which exists only after
    /// start.
    /// </summary>
    public ProgramaComCentral() : this(IniciarStubs(), Path.Combine(Path.GetTempPath(), $"galsaren-confirmacoes-{Guid.NewGuid():N}.db")) { }

    /// <summary>
    /// The double-underscore keys are configuration paths; the licence server URL points the
    /// program at the stubs.
    /// </summary>
    private ProgramaComCentral(WebApplication stubs, string banco) : base(new Dictionary<string, string?>
    {
        ["Confirmacoes__CentralHabilitada"] = "true",
        ["Confirmacoes__BancoCliente"] = banco,
        ["Licencas__ServidorUrl"] = stubs.Urls.Single(),
    })
    {
        Stubs = stubs;
        bancoCliente = banco;
        using var escopo = Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        // This row only supplies the document and key that the confirmations identity reads.
        db.LicencasLocais.Add(new LicencaLocal { CpfCnpj = Documento, NomeTitular = "Titular Teste", Chave = "CHAVE-TESTE", Tipo = "TESTE", Situacao = "INVALIDA" });
        db.SaveChanges();
    }

    private static WebApplication IniciarStubs()
    {
        // Port 0 lets the system pick a free port, so fixtures do not clash.
        var stubs = ProgramaStubs.Criar(["--urls", "http://127.0.0.1:0"]);
        // The clock must be replaced before StartAsync, so that no request sees the real time.
        stubs.CentralConfirmacoes().Relogio = new RelogioFixo(Agora);
        // Blocks on start, since it is called from a constructor chain that cannot await.
        stubs.StartAsync().GetAwaiter().GetResult();
        return stubs;
    }

    /// <summary>
    /// Listing IDisposable again on this class maps the interface to this method, so the fixture
    /// disposal reaches it despite the `new`. The base goes first, then the stubs, then every file
    /// whose name begins with the client database's, companions included.
    /// </summary>
    public new void Dispose()
    {
        base.Dispose();
        Stubs.StopAsync().GetAwaiter().GetResult();
        Stubs.DisposeAsync().AsTask().GetAwaiter().GetResult();
        foreach (var arquivo in Directory.GetFiles(Path.GetDirectoryName(bancoCliente)!, Path.GetFileName(bancoCliente) + "*"))
            File.Delete(arquivo);
    }

    /// <summary>
    /// Only the wall clock is fixed; timestamps and timers stay real.
    /// </summary>
    private sealed class RelogioFixo(DateTimeOffset agora) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => agora;
    }
}

public class CalendarioConfirmacoesCentralTests(ProgramaComCentral programa) : IClassFixture<ProgramaComCentral>
{
    /// <summary>
    /// Amanha is the Wednesday after the fixed Tuesday; Semana is the Monday of that week.
    /// </summary>
    private static readonly DateTime Semana = new(2030, 3, 4), Amanha = new(2030, 3, 6);

    [Fact]
    public async Task FusoConfirmadoSolicitacoesDeAmanhaFranquiaEDuplicadas()
    {
        // The reconciliation worker is registered only in this central mode.
        Assert.Contains(programa.Fabrica.Services.GetServices<IHostedService>(), s => s is ReconciliacaoAgendaWorker);
        // The two phones use different formats; both must be accepted, because the page below
        // offers two authorizations.
        var carla = CalendarioConfirmacoesTests.Paciente(programa, "Carla Central", "(11) 98765-4321");
        var davi = CalendarioConfirmacoesTests.Paciente(programa, "Davi Central", "21987654321");
        Assert.Null(await Erro(c => c.Salvar(null, Amanha.AddHours(10), "Presencial", carla, null, Semana)));
        Assert.Null(await Erro(c => c.Salvar(null, Amanha.AddHours(15), "Online", davi, null, Semana)));
        var fuso = await Agenda(c => c.ConfirmarFusoAgenda("America/Sao_Paulo", true, null));
        Assert.StartsWith("Fuso da agenda confirmado.", (string?)fuso.Controlador.TempData["Sucesso"]);

        // Index(null) opens the current week, which must be the Monday of the central's fixed
        // Tuesday.
        var (pagina, html) = await Agenda(c => c.Index(null), true);
        Assert.Equal(Semana, (DateTime)pagina.ViewBag.InicioSemana);
        // Takes one hidden authorization per session tomorrow, to send them back exactly as the
        // page offered them.
        var autorizacoes = Regex.Matches(html!, "name=\"autorizacoes\" value=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(2, autorizacoes.Length);
        // Sends the same authorizations each time it runs, so the three calls show no allowance,
        // then registered, then existing.
        async Task<string?> Solicitar() => (string?)(await Agenda(c => c.ConfirmarAmanha(null, true, autorizacoes))).Controlador.TempData["Sucesso"];
        Assert.StartsWith("0 solicitações registradas; 0 já existentes; 2 sem franquia.", await Solicitar());
        programa.Stubs.CentralConfirmacoes().ConfirmarPagamento(ProgramaComCentral.Documento, PlanoConfirmacoes.Profissional, "PAG-TESTE-1", ProgramaComCentral.Agora.AddDays(30).UtcDateTime);
        Assert.StartsWith("2 solicitações registradas; 0 já existentes; 0 sem franquia.", await Solicitar());
        Assert.StartsWith("0 solicitações registradas; 2 já existentes; 0 sem franquia.", await Solicitar());

        (pagina, html) = await Agenda(c => c.Index(null), true);
        // The Profissional limit of 220, less the 2 reserved requests, leaves 218; none is used
        // before sending.
        Assert.Contains("218 disponíveis de 220; 0 utilizadas; 2 reservadas.", html);
        var confirmacoes = (IReadOnlyList<ConfirmacaoSessaoDto>)pagina.ViewBag.Confirmacoes;
        Assert.Equal([(carla, EstadoConfirmacao.AguardandoEnvio), (davi, EstadoConfirmacao.AguardandoEnvio)], confirmacoes.Select(x => (x.PacienteId, x.Estado)));

        // Moving Carla's session for one week fails her request before sending; a new agenda time
        // zone holds Davi's for review, which the review sends on again once.
        var serieCarla = CalendarioConfirmacoesTests.Registro(programa, a => a.PacienteId == carla);
        // Moves the first patient's session from 10:00 to 11:00 for this week only, after her
        // request was registered.
        Assert.Null(await Erro(c => c.Salvar(serieCarla, Amanha.AddHours(11), "Presencial", carla, null, Semana, "Ocorrencia", Amanha.AddHours(10))));
        // Changing the agenda time zone after the requests holds the ones still waiting.
        await Agenda(c => c.ConfirmarFusoAgenda("America/Manaus", true, null));
        (pagina, html) = await Agenda(c => c.Index(null), true);
        confirmacoes = (IReadOnlyList<ConfirmacaoSessaoDto>)pagina.ViewBag.Confirmacoes;
        // Listed in the same order as before: the moved session failed, and the other waits for
        // review after the zone change.
        Assert.Equal([(EstadoConfirmacao.Falha, "AGENDA_ALTERADA_ANTES_ENVIO"), (EstadoConfirmacao.AguardandoEnvio, "FUSO_ALTERADO_REVISAR")], confirmacoes.Select(x => (x.Estado, x.Falha)));
        // The page's "envio" field carries the id of the pending request to review.
        var envio = Guid.Parse(Regex.Match(html!, "name=\"envio\" value=\"([^\"]+)\"").Groups[1].Value);
        Assert.Equal(confirmacoes[1].Id, envio);
        Assert.StartsWith("Pendencia revisada.", (string?)(await Agenda(c => c.RevisarFusoConfirmacao(envio, true, null))).Controlador.TempData["Sucesso"]);
        // A second review of the same request is refused.
        Assert.StartsWith("Nao foi possivel revisar", await Erro(c => c.RevisarFusoConfirmacao(envio, true, null)));
    }

    [Fact]
    public async Task FusoInvalidoERecusado()
    {
        // "UTC" is not accepted as an agenda time zone, as FusoRecusado in the contract tests also
        // shows.
        Assert.StartsWith("Nao foi possivel confirmar o fuso.", await Erro(c => c.ConfirmarFusoAgenda("UTC", true, Semana)));
    }

    [Fact]
    public async Task AlteracaoDeAgendaInterrompidaEConcluidaNaLeituraSeguinte()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var central = escopo.ServiceProvider.GetRequiredService<CentralConfirmacoesHttp>();
        var cache = escopo.ServiceProvider.GetRequiredService<CacheConfirmacoesCliente>();
        // The revision read before the interrupted operation is added, to measure the step below.
        var antes = await central.EstadoAgendaAsync();
        // The client cache file may not exist yet in this fixture.
        cache.Database.EnsureCreated();
        var operacao = Guid.NewGuid();
        // An operation marked applied but still in the cache is what an interrupted agenda change
        // leaves behind.
        cache.OperacoesAgenda.Add(new OperacaoAgendaCliente { Escopo = await central.EscopoConsentimentoAsync(), Operacao = operacao, Agendamentos = "[]", Aplicada = true });
        await cache.SaveChangesAsync();

        var depois = await central.EstadoAgendaAsync();
        // The next read finishes it: one more revision, agenda unblocked, and the operation id
        // reported.
        Assert.Equal((antes.Revisao + 1, false, operacao), (depois.Revisao, depois.Bloqueada, depois.Operacao));
        Assert.False(await cache.OperacoesAgenda.AnyAsync());
    }

    private Task<(CalendarioController Controlador, string? Html)> Agenda(Func<CalendarioController, Task<IActionResult>> acao, bool renderizar = false) =>
        CalendarioConfirmacoesTests.Agenda(programa, acao, renderizar);

    private Task<string?> Erro(Func<CalendarioController, Task<IActionResult>> acao) => CalendarioConfirmacoesTests.Erro(programa, acao);
}
