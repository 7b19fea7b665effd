/*
 * Session payments and diagnostic classification, run from behind the licence gate: two patients
 * with three saved session notes show up pending with their totals, move to received when toggled,
 * are settled from the patient's pending list and listed in the pending PDF; a diagnosis found in
 * the shipped ICD-11 catalogue with or without accents is created, updated and deleted with a
 * hash-chained history, and a stale version is refused.
 */
using System.Globalization;
using System.Text.Json;
using GalsaRen.Web.Controllers;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalsaRen.Tests;

/// <summary>
/// Checks the session payments panel and the diagnostic classification controllers against one
/// running program and database, shared by every test in this class through the class fixture.
/// Since the rows pile up across tests, each test seeds its own patients with CriarSessoes and
/// checks only its own rows, or counts taken before and after a change. A test opens a fresh scope,
/// builds controllers with ProgramaEmTeste.Controlador and calls actions directly. It then reads
/// view models, TempData messages, JSON payloads or HTML rendered by the program's view engine.
/// Painel re-queries the panel so totals are seen after each change.
/// </summary>
public class RecebimentosClassificacaoTests(ProgramaEmTeste programa) : IClassFixture<ProgramaEmTeste>
{
    /// <summary>
    /// Expected money text is formatted with pt-BR currency so it equals the strings in the pages
    /// and JSON; another culture would change the symbol and separators.
    /// </summary>
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Two patients (150 and 200 a session) and three pending session notes dated <paramref name="data"/>:
    /// two of the first patient, one of the second. Returns the patients and the payment ids.
    /// </summary>
    private (Paciente A, Paciente B, int[] Recebimentos) CriarSessoes(DateTime data)
    {
        // A scope of its own saves the seed data and disposes this context before the test reads
        // through a different scope, so the controllers see database rows, not objects this
        // context tracks.
        using var escopo = programa.Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        // The random suffix keeps patient names distinct in the shared database, so checks such as
        // finding a.Nome in the HTML match only this test's patient.
        var sufixo = Guid.NewGuid().ToString("N")[..6];
        var a = new Paciente { Nome = "Ana " + sufixo, ValorSessao = 150m };
        var b = new Paciente { Nome = "Bruno " + sufixo, ValorSessao = 200m };
        db.Pacientes.AddRange(a, b);
        // This first save gives the patients their Ids, which the notes and payments below copy
        // into PacienteId; without it they would all carry 0.
        db.SaveChanges();
        // Each pair is (patient, session number), which gives sessions 1 and 2 for A and session 1
        // for B. DataHora is data plus that many hours: from midnight, 01:00 and 02:00 on the same
        // day.
        var recebimentos = new[] { (a, 1), (a, 2), (b, 1) }.Select(x =>
        {
            var evolucao = new EvolucaoProntuario { PacienteId = x.Item1.Id, NumeroSessao = x.Item2, DataHora = data.AddHours(x.Item2), Evolucao = "Sessão " + x.Item2 };
            // The payment points at its note through the navigation property, so one save inserts
            // both and fills the key. Valor copies the patient's price, giving A 150 + 150 = 300
            // pending and B 200.
            var recebimento = new RecebimentoSessao { PacienteId = x.Item1.Id, EvolucaoProntuario = evolucao, DataSessao = evolucao.DataHora, NumeroSessao = x.Item2, Valor = x.Item1.ValorSessao };
            db.AddRange(evolucao, recebimento);
            return recebimento;
        }).ToList();
        db.SaveChanges();
        return (a, b, recebimentos.Select(r => r.Id).ToArray());
    }

    /// <summary>
    /// This is midnight on the first day of the current month, so sessions seeded here fall in the
    /// current month's panel.
    /// </summary>
    private static DateTime InicioMes => new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// The panel is loaded with no signed-in user, and mes and mesPizza pass straight through as
    /// the month filters.
    /// </summary>
    private static async Task<ControleRecebimentosViewModel> Painel(IServiceScope escopo, DateTime? mes = null, DateTime? mesPizza = null)
    {
        var controlador = ProgramaEmTeste.Controlador<RecebimentosController>(escopo, null);
        return (ControleRecebimentosViewModel)((ViewResult)await controlador.Index(mes, mesPizza)).Model!;
    }

    /// <summary>
    /// Web options give camelCase names, so tests read "paciente", "total" and "pendencias"
    /// whatever the casing of the controller's object.
    /// </summary>
    private static JsonElement Json(IActionResult resultado) =>
        JsonSerializer.SerializeToElement(((JsonResult)resultado).Value, JsonSerializerOptions.Web);

    [Fact]
    public async Task IndexMostraPendentesComTotaisENumerosCorridos()
    {
        var usuario = programa.CriarConta();
        var (a, b, ids) = CriarSessoes(InicioMes);
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = ProgramaEmTeste.Controlador<RecebimentosController>(escopo, usuario);
        var resultado = await controlador.Index(null, null);
        var modelo = (ControleRecebimentosViewModel)((ViewResult)resultado).Model!;

        // Other tests' payments may also be pending, so only containment of this test's ids is
        // required.
        Assert.Subset(modelo.Pendentes.Select(r => r.Id).ToHashSet(), ids.ToHashSet());
        var resumoA = modelo.ResumoMensal.Single(r => r.PacienteId == a.Id);
        // A has two pending sessions at 150 and none received: 0 received, 300 pending.
        Assert.Equal((0m, 300m), (resumoA.TotalRecebido, resumoA.TotalPendente));
        Assert.Equal(200m, modelo.ResumoMensal.Single(r => r.PacienteId == b.Id).TotalPendente);
        // The series has 12 entries, the last for the current month; the test asks for at least 3
        // there because other tests add sessions to the same month.
        Assert.Equal(12, modelo.SessoesRealizadasUltimos12Meses.Count);
        Assert.True(modelo.SessoesRealizadasUltimos12Meses[^1].Quantidade >= 3);
        var corridos = modelo.Pendentes.Where(r => ids.Contains(r.Id)).Select(r => modelo.SessaoCorrida(r)).ToList();
        // The per-patient numbers are 1, 2 and 1, only two distinct values. Requiring three
        // distinct numeric values shows SessaoCorrida numbers the sessions across patients.
        Assert.Equal(3, corridos.Where(n => long.TryParse(n, out _)).Distinct().Count());

        var html = await ProgramaEmTeste.Renderizar(controlador, resultado);
        Assert.Contains(a.Nome, html);
        Assert.Contains(300m.ToString("C2", Br), html);
        // Each pending row posts to AlternarRecebido with its id, and the form carries the
        // antiforgery field.
        Assert.Contains("action=\"/Recebimentos/AlternarRecebido/" + ids[0], html);
        Assert.Contains("__RequestVerificationToken", html);
        Assert.Contains("href=\"/Recebimentos/PdfPendencias\"", html);
    }

    [Fact]
    public async Task AlternarRecebidoMoveEntreListasETotaisEVolta()
    {
        var usuario = programa.CriarConta();
        var (a, _, ids) = CriarSessoes(InicioMes);
        using var escopo = programa.Fabrica.Services.CreateScope();
        // This snapshot lets the month counters be compared as differences, since the shared
        // database makes absolute values unknown.
        var antes = await Painel(escopo);

        var controlador = ProgramaEmTeste.Controlador<RecebimentosController>(escopo, usuario, "AlternarRecebido");
        var redirecionamento = Assert.IsType<RedirectToActionResult>(await controlador.AlternarRecebido(ids[0], InicioMes));
        Assert.Equal("Index", redirecionamento.ActionName);
        Assert.Equal("Recebimento confirmado.", controlador.TempData["Sucesso"]);

        var depois = await Painel(escopo);
        Assert.Contains(depois.Recebidos, r => r.Id == ids[0]);
        Assert.DoesNotContain(depois.Pendentes, r => r.Id == ids[0]);
        var resumoA = depois.ResumoMensal.Single(r => r.PacienteId == a.Id);
        // After one of A's two sessions is received, each side holds 150.
        Assert.Equal((150m, 150m), (resumoA.TotalRecebido, resumoA.TotalPendente));
        Assert.Equal(antes.SessoesRealizadasPagasMesAtual + 1, depois.SessoesRealizadasPagasMesAtual);
        Assert.Equal(antes.SessoesRealizadasAReceberMesAtual - 1, depois.SessoesRealizadasAReceberMesAtual);

        // A second toggle returns the session to pending with a different message.
        await controlador.AlternarRecebido(ids[0], null);
        Assert.Equal("Recebimento marcado como pendente.", controlador.TempData["Sucesso"]);
        Assert.Contains((await Painel(escopo)).Pendentes, r => r.Id == ids[0]);
        // An id with no row gives NotFound, not a redirect.
        Assert.IsType<NotFoundResult>(await controlador.AlternarRecebido(-1, null));
    }

    [Fact]
    public async Task PendenciasDoPacienteSaoQuitadasUmaAUma()
    {
        var usuario = programa.CriarConta();
        var (a, b, ids) = CriarSessoes(InicioMes);
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = ProgramaEmTeste.Controlador<RecebimentosController>(escopo, usuario, "PendenciasPaciente");

        var pendencias = Json(await controlador.PendenciasPaciente(a.Id));
        Assert.Equal(a.Nome, pendencias.GetProperty("paciente").GetString());
        Assert.Equal(300m.ToString("C2", Br), pendencias.GetProperty("total").GetString());
        // Only this patient's sessions are listed, in session order 1 then 2.
        Assert.Equal([1, 2], pendencias.GetProperty("pendencias").EnumerateArray().Select(p => p.GetProperty("numero").GetInt32()));

        // Settling twice leaves the session received: it never toggles back.
        for (var vez = 0; vez < 2; vez++)
        {
            var quitado = Json(await controlador.QuitarPendente(ids[0]));
            // Each call returns the patient's remaining list: 150 and only the second session, on
            // the first call and on the repeat.
            Assert.Equal(150m.ToString("C2", Br), quitado.GetProperty("total").GetString());
            Assert.Equal(ids[1], quitado.GetProperty("pendencias").EnumerateArray().Single().GetProperty("id").GetInt32());
        }
        var painel = await Painel(escopo);
        Assert.Contains(painel.Recebidos, r => r.Id == ids[0]);
        // Settling A's session leaves B's 200 pending unchanged.
        Assert.Equal(200m, painel.ResumoMensal.Single(r => r.PacienteId == b.Id).TotalPendente);
        Assert.IsType<NotFoundResult>(await controlador.PendenciasPaciente(-1));
        Assert.IsType<NotFoundResult>(await controlador.QuitarPendente(-1));
    }

    [Fact]
    public async Task PdfPendenciasBaixaUmPdf()
    {
        CriarSessoes(InicioMes);
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = ProgramaEmTeste.Controlador<RecebimentosController>(escopo, programa.CriarConta(), "PdfPendencias");
        var arquivo = Assert.IsType<FileContentResult>(await controlador.PdfPendencias());
        Assert.Equal("application/pdf", arquivo.ContentType);
        Assert.StartsWith("GalsaRen-sessoes-a-receber-", arquivo.FileDownloadName);
        // The first four bytes must be the ASCII signature every PDF file starts with.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(arquivo.FileContents, 0, 4));
    }

    [Fact]
    public async Task FiltrosDeMesSomamSoOMesEscolhido()
    {
        var mesPassado = InicioMes.AddMonths(-1);
        // The sessions fall two days into last month, outside the default current-month panel.
        var (a, _, ids) = CriarSessoes(mesPassado.AddDays(2));
        using var escopo = programa.Fabrica.Services.CreateScope();

        Assert.DoesNotContain((await Painel(escopo)).ResumoMensal, r => r.PacienteId == a.Id);
        // Both filters set to last month bring A's 300 pending into the summary, and the pie month
        // echoes back.
        var antes = await Painel(escopo, mesPassado, mesPassado);
        Assert.Equal(300m, antes.ResumoMensal.Single(r => r.PacienteId == a.Id).TotalPendente);
        Assert.Equal(mesPassado, antes.MesReferenciaPizza);

        var controlador = ProgramaEmTeste.Controlador<RecebimentosController>(escopo, null, "AlternarRecebido");
        // This receives B's session in last month.
        await controlador.AlternarRecebido(ids[2], mesPassado);
        // A date ten days into the month still gives last month's first day as MesReferencia, so
        // the filter is reduced to its month.
        var depois = await Painel(escopo, mesPassado.AddDays(10), mesPassado);
        Assert.Equal(mesPassado, depois.MesReferencia);
        Assert.Equal(antes.SessoesRealizadasPagasMesAtual + 1, depois.SessoesRealizadasPagasMesAtual);
        // [^2] is last month in the 12-month series. Receiving a session leaves its count
        // unchanged, and the value holds at least this test's 150 + 150 + 200 = 500.
        Assert.Equal(antes.SessoesRealizadasUltimos12Meses[^2].Quantidade, depois.SessoesRealizadasUltimos12Meses[^2].Quantidade);
        Assert.True(depois.SessoesRealizadasUltimos12Meses[^2].ValorTotal >= 500m);
    }

    [Fact]
    public async Task ClassificacaoCriadaAlteradaEExcluidaComHistoricoEncadeado()
    {
        var usuario = programa.CriarConta();
        var (a, _, _) = CriarSessoes(InicioMes);
        using var escopo = programa.Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        // Each action gets a fresh controller, so its TempData and route values belong to that
        // call alone.
        ClassificacaoDiagnosticaController Controlador(string acao) =>
            ProgramaEmTeste.Controlador<ClassificacaoDiagnosticaController>(escopo, usuario, acao);

        // The search term has no accent yet still finds the catalogue entry, whose code and uri
        // are taken for the create call.
        var achado = Json(Controlador("Pesquisar").Pesquisar("panico")).EnumerateArray().First();
        var criar = Controlador("Criar");
        await criar.Criar(a.Id, achado.GetProperty("codigo").GetString()!, achado.GetProperty("uri").GetString()!,
            "Hipotese", "", "Crises recorrentes.", DateOnly.FromDateTime(DateTime.Today), default);
        Assert.Equal("Classificação diagnóstica registrada.", criar.TempData["Sucesso"]);
        var registro = await db.RegistrosClassificacaoDiagnostica.AsNoTracking().SingleAsync(r => r.PacienteId == a.Id);
        // The title is stored from the catalogue, not from the request, and a new record starts at
        // version 1.
        Assert.Equal(("6B01", "Transtorno de pânico", 1), (registro.Codigo, registro.TituloOficial, registro.VersaoConcorrencia));

        var edicao = Controlador("Index");
        // Index with a record id renders the edit form, carrying the current version as a hidden
        // field.
        var html = await ProgramaEmTeste.Renderizar(edicao, await edicao.Index(a.Id, registro.Id));
        Assert.Contains("action=\"/ClassificacaoDiagnostica/Atualizar\"", html);
        Assert.Contains("name=\"versaoConcorrencia\" value=\"1\"", html);

        var atualizar = Controlador("Atualizar");
        // An update sent with the current version 1 succeeds and moves the record to version 2.
        await atualizar.Atualizar(registro.Id, a.Id, 1, "Estabelecido", "F41.0", "Confirmado.", registro.DataRegistro, default);
        Assert.Equal("Classificação diagnóstica atualizada.", atualizar.TempData["Sucesso"]);
        var obsoleta = Controlador("Atualizar");
        // Sending version 1 again is stale and is refused with an error, leaving the record at
        // version 2.
        await obsoleta.Atualizar(registro.Id, a.Id, 1, "Hipotese", null!, null!, registro.DataRegistro, default);
        Assert.Equal("O registro foi alterado em outra operação. Reabra-o antes de salvar.", obsoleta.TempData["Erro"]);
        var excluirObsoleto = Controlador("Excluir");
        await excluirObsoleto.Excluir(registro.Id, a.Id, 1, default);
        Assert.Equal("O registro foi alterado em outra operação. Reabra-o antes de excluir.", excluirObsoleto.TempData["Erro"]);
        var excluir = Controlador("Excluir");
        // Deleting with the current version 2 succeeds.
        await excluir.Excluir(registro.Id, a.Id, 2, default);
        Assert.Equal("Registro excluído; histórico preservado.", excluir.TempData["Sucesso"]);

        var historico = await db.HistoricosClassificacaoDiagnostica.AsNoTracking()
            .Where(h => h.RegistroId == registro.Id).OrderBy(h => h.Revisao).ToListAsync();
        Assert.Equal(["Inclusao", "Alteracao", "Exclusao"], historico.Select(h => h.Operacao));
        Assert.Equal("", historico[0].HashAnterior);
        // Each revision's HashAnterior equals the HashAtual before it, and the record keeps the
        // last one, so the three operations form one chain.
        Assert.Equal(historico[0].HashAtual, historico[1].HashAnterior);
        Assert.Equal(historico[1].HashAtual, historico[2].HashAnterior);
        Assert.Equal(historico[2].HashAtual, (await db.RegistrosClassificacaoDiagnostica.AsNoTracking().SingleAsync(r => r.Id == registro.Id)).HashHistoricoAtual);

        var indice = Controlador("Index");
        html = await ProgramaEmTeste.Renderizar(indice, await indice.Index(a.Id));
        var catalogo = escopo.ServiceProvider.GetRequiredService<ICatalogoCid11>();
        Assert.Contains(catalogo.HashArtefato, html);
        Assert.Contains("action=\"/ClassificacaoDiagnostica/Criar\"", html);
        // All three revision hashes appear as table cells on the patient's page, after the record
        // itself was deleted.
        Assert.Equal(3, historico.Count(h => html.Contains(h.HashAtual + "</code></td>")));
        // The deleted record is gone from the model while its history is still shown.
        Assert.Empty((List<RegistroClassificacaoDiagnostica>)((ViewResult)await indice.Index(a.Id)).Model!);
        Assert.IsType<NotFoundResult>(await indice.Index(-1));
    }

    [Fact]
    public async Task CriarRecusaCodigoForaDoCatalogo()
    {
        var (a, _, _) = CriarSessoes(InicioMes);
        using var escopo = programa.Fabrica.Services.CreateScope();
        var criar = ProgramaEmTeste.Controlador<ClassificacaoDiagnosticaController>(escopo, 1, "Criar");
        // A catalogue code paired with a uri that doesn't match the catalogue is refused.
        await criar.Criar(a.Id, "6B01", "http://id.who.int/icd/entity/1", "Hipotese", "", "", DateOnly.FromDateTime(DateTime.Today), default);
        Assert.Equal("O diagnóstico selecionado não pertence ao catálogo oficial instalado.", criar.TempData["Erro"]);
        // A type outside the accepted values is refused.
        await criar.Criar(a.Id, "6B01", "", "Outro", "", "", DateOnly.FromDateTime(DateTime.Today), default);
        Assert.Equal("Tipo inválido.", criar.TempData["Erro"]);
        // Neither refused call saved a record for the patient.
        Assert.False(await escopo.ServiceProvider.GetRequiredService<AppDbContext>().RegistrosClassificacaoDiagnostica.AnyAsync(r => r.PacienteId == a.Id));
    }
}
