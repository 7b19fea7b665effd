/*
 * Patients, clinical notes, record import and birthdays, run from behind the licence gate on a
 * fresh database: each job through its controller and view, then the rules the jobs rest on
 * (per-patient numbering, replay and mismatch of an operation key, clinical date validation,
 * import parsing and conflicts).
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalsaRen.Web.Controllers;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace GalsaRen.Tests;

/// <summary>
/// Exercises the patient, clinical-note, import and birthday controllers against the shared program
/// fixture. Each request goes through Pedido, which opens a fresh scope and builds the controller
/// for the test's account, so state carries between requests only through the database. Results are
/// read back through Banco in another scope. Patients and notes are created through the same
/// controller actions the tests check, so each test builds its own data step by step. Import tests
/// send text as an uploaded file, take the preview model and post back only its token and editable
/// row fields, as the preview form does.
/// </summary>
public class PacientesProntuariosTests(ProgramaEmTeste programa) : IClassFixture<ProgramaEmTeste>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own account in the shared
    /// database.
    /// </summary>
    private readonly int usuario = programa.CriarConta();

    /// <summary>
    /// One request: a fresh scope, the controller with the signed-in user and, when given, the
    /// posted form.
    /// </summary>
    private async Task<R> Pedido<T, R>(Func<T, Task<R>> corpo, string acao = "Index", Dictionary<string, string>? form = null) where T : Controller
    {
        await using var escopo = programa.Fabrica.Services.CreateAsyncScope();
        var controlador = ProgramaEmTeste.Controlador<T>(escopo, usuario, acao);
        // Only when a form is given is it attached, with a form content type so the request
        // reports a form body alongside the preset Form.
        if (form is not null)
        {
            controlador.Request.ContentType = "application/x-www-form-urlencoded";
            controlador.Request.Form = new FormCollection(form.ToDictionary(x => x.Key, x => new StringValues(x.Value)));
        }
        // The scope lives until the body finishes, so TempData and the response can be read inside
        // the body but not afterwards.
        return await corpo(controlador);
    }

    private Task<string> Html<T>(Func<T, Task<IActionResult>> acao, string nome = "Index") where T : Controller =>
        Pedido<T, string>(async c => await ProgramaEmTeste.Renderizar(c, await acao(c)), nome);

    /// <summary>
    /// Reads in a scope of their own, so the query sees what earlier requests saved rather than any
    /// entity tracked by a request's context.
    /// </summary>
    private R Banco<R>(Func<AppDbContext, R> consulta)
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        return consulta(escopo.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    private async Task<int> CriarPaciente(string nome, DateOnly? nascimento = null, decimal valor = 150m)
    {
        await Pedido<PacientesController, IActionResult>(c => c.Criar(new Paciente { Nome = nome, Nascimento = nascimento, ValorSessao = valor }), "Criar");
        // Takes the highest id with that name, so when a theory creates the same name in each run,
        // the latest patient is returned.
        return Banco(db => db.Pacientes.Where(p => p.Nome == nome).Max(p => p.Id));
    }

    /// <summary>
    /// Posts the operation key, note text and date, and returns the action's result together with
    /// TempData["Sucesso"], read inside the same request scope.
    /// </summary>
    private Task<(IActionResult Resultado, object? Sucesso)> Salvar(int pacienteId, string chave, string texto, string data, bool recebido = false) =>
        Pedido<ProntuariosController, (IActionResult, object?)>(async c => (await c.Salvar(pacienteId, recebido), c.TempData["Sucesso"]), "Salvar",
            new() { ["OperacaoId"] = chave, ["Evolucao"] = texto, ["DataHora"] = data });

    /// <summary>
    /// Notes ordered by session number, so an index in the list is a position in that order and not
    /// the number itself.
    /// </summary>
    private List<EvolucaoProntuario> Sessoes(int pacienteId) =>
        Banco(db => db.EvolucoesProntuario.Where(e => e.PacienteId == pacienteId).OrderBy(e => e.NumeroSessao).ToList());

    [Fact]
    public async Task PacientesCriarValidarEditarInativarReativar()
    {
        var vazio = await Pedido<PacientesController, string>(async c =>
        {
            var paciente = new Paciente { Nome = "" };
            // No model binding runs here, so validation is triggered by hand to fill ModelState
            // before calling Criar.
            c.TryValidateModel(paciente);
            return await ProgramaEmTeste.Renderizar(c, await c.Criar(paciente));
        }, "Criar");
        Assert.Contains("Informe o nome do paciente.", vazio);
        // Editar copies every posted value, so the form must carry every field.
        foreach (var campo in typeof(Paciente).GetProperties())
            Assert.Contains($"name=\"{campo.Name}\"", vazio);

        var ana = await CriarPaciente("Ana Cadastro");
        var bruno = await CriarPaciente("Bruno Cadastro");
        Assert.Contains("value=\"Ana Cadastro\"", await Html<PacientesController>(c => c.Editar(ana), "Editar"));
        // Ativo = false is posted, yet the check below expects the patient to stay active: the
        // edit does not change activation, which Inativar and Reativar handle.
        await Pedido<PacientesController, IActionResult>(c => c.Editar(ana, new Paciente
        {
            Id = ana, Nome = "Ana Editada", Celular = "11912345678", Filhos = 2, Nascimento = new DateOnly(1990, 5, 10),
            DemandaQueixa = "Ansiedade", ValorSessao = 180m, Ativo = false
        }), "Editar");
        await Pedido<PacientesController, IActionResult>(c => c.Inativar(bruno), "Inativar");

        var editada = Banco(db => db.Pacientes.Find(ana)!);
        Assert.Equal(("Ana Editada", 2, "Ansiedade", 180m, true), (editada.Nome, editada.Filhos!.Value, editada.DemandaQueixa, editada.ValorSessao, editada.Ativo));
        Assert.False(Banco(db => db.Pacientes.Find(bruno)!.Ativo));
        // The birth date is rendered back in yyyy-MM-dd form, as a date input expects.
        Assert.Contains("value=\"1990-05-10\"", await Html<PacientesController>(c => c.Editar(ana), "Editar"));
        var lista = await Html<PacientesController>(c => c.Index());
        Assert.Contains("Ana Editada", lista);
        // The list shows the inactive patient with a reactivation form posting to its id.
        Assert.Contains($"action=\"/Pacientes/Reativar/{bruno}\"", lista);

        await Pedido<PacientesController, IActionResult>(c => c.Reativar(bruno), "Reativar");
        Assert.True(Banco(db => db.Pacientes.Find(bruno)!.Ativo));
    }

    [Fact]
    public async Task SalvarNumeraPorPacienteRepeteAOperacaoERecusaDivergencia()
    {
        var carla = await CriarPaciente("Carla Sessões", valor: 200m);
        var outro = await CriarPaciente("Davi Sessões");
        Assert.Contains("name=\"OperacaoId\"", await Html<ProntuariosController>(c => c.Criar(carla), "Criar"));
        var chave = Guid.NewGuid().ToString("N");

        // The first save with the received flag redirects to the patient's note list and reports
        // session number 1.
        var (primeira, sucesso) = await Salvar(carla, chave, "Primeira sessão registrada.", "2025-03-10T14:00", true);
        Assert.Equal(carla, Assert.IsType<RedirectToActionResult>(primeira).RouteValues!["pacienteId"]);
        Assert.Contains("Sessão Nº 1", (string)sucesso!);
        // A day-first date with a single-digit month and no leading zero is accepted as well.
        await Salvar(carla, Guid.NewGuid().ToString("N"), "Segunda sessão registrada.", "11/3/2025 15:30");
        // The other patient's first note is numbered 1, independent of Carla's numbering.
        await Salvar(outro, Guid.NewGuid().ToString("N"), "Outro paciente.", "2025-03-10T16:00");

        // The same key and data, resent in another letter case and with outer spaces, is the same
        // operation: the stored result comes back and nothing new is written.
        var (repetida, sucessoRepetida) = await Salvar(carla, chave.ToUpperInvariant(), "  Primeira sessão registrada. ", "2025-03-10T14:00", true);
        Assert.IsType<RedirectToActionResult>(repetida);
        Assert.Equal(sucesso, sucessoRepetida);

        // The same key with other data is refused with 409 and writes nothing.
        var divergente = await Pedido<ProntuariosController, (IActionResult, string)>(async c =>
        {
            var resultado = await c.Salvar(carla, true);
            return (resultado, System.Net.WebUtility.HtmlDecode(await ProgramaEmTeste.Renderizar(c, resultado)));
        }, "Salvar", new() { ["OperacaoId"] = chave, ["Evolucao"] = "Texto alterado.", ["DataHora"] = "2025-03-10T14:00" });
        // The same key with a changed text is refused with a 409 view.
        Assert.Equal(409, Assert.IsType<ViewResult>(divergente.Item1).StatusCode);
        Assert.Contains("Esta identificação já foi utilizada com outros dados.", divergente.Item2);
        // The refused view shows the posted text again, so the user does not lose it.
        Assert.Contains("Texto alterado.", divergente.Item2);

        // Only numbers 1 and 2 exist, so neither the replay nor the refused post wrote a note.
        Assert.Equal([1, 2], Sessoes(carla).Select(e => e.NumeroSessao));
        Assert.Equal([1], Sessoes(outro).Select(e => e.NumeroSessao));
        var recebimentos = Banco(db => db.RecebimentosSessoes.Where(r => r.PacienteId == carla).OrderBy(r => r.NumeroSessao).ToList());
        // Each note has a receipt at the patient's session value of 200. The received flag follows
        // each save: true for the first, false for the second.
        Assert.Equal([(1, 200m, true), (2, 200m, false)], recebimentos.Select(r => (r.NumeroSessao, r.Valor, r.Recebido)));
        // The receipts point to the notes in the same order, one receipt per note.
        Assert.Equal(Sessoes(carla).Select(e => e.Id), recebimentos.Select(r => r.EvolucaoProntuarioId));
    }

    /// <summary>
    /// A date and time is accepted in ISO or day-first form. A date alone, a time alone, 31
    /// February and the minimum date are refused with 400, and no note is stored.
    /// </summary>
    [Theory]
    [InlineData("2025-03-10T14:00", true)]
    [InlineData("10/3/2025 14:00", true)]
    [InlineData("2025-03-10", false)]
    [InlineData("14:00", false)]
    [InlineData("31/02/2025 10:00", false)]
    [InlineData("0001-01-01T00:00", false)]
    public async Task SalvarAceitaSomenteDataClinicaCompleta(string data, bool aceita)
    {
        var paciente = await CriarPaciente("Data " + Guid.NewGuid().ToString("N"));
        var (resultado, _) = await Salvar(paciente, Guid.NewGuid().ToString("N"), "Relato da sessão.", data);
        if (aceita) Assert.IsType<RedirectToActionResult>(resultado);
        else Assert.Equal(400, Assert.IsType<ViewResult>(resultado).StatusCode);
        Assert.Equal(aceita ? 1 : 0, Sessoes(paciente).Count);
    }

    [Fact]
    public async Task ListarAbrirAtualizarEExcluirSessoes()
    {
        var paciente = await CriarPaciente("Elisa Edição");
        await Salvar(paciente, Guid.NewGuid().ToString("N"), "Relato um.", "2025-04-01T10:00", true);
        await Salvar(paciente, Guid.NewGuid().ToString("N"), "Relato dois.", "2025-04-08T10:00", true);
        var (um, dois) = (Sessoes(paciente)[0].Id, Sessoes(paciente)[1].Id);

        var lista = await Html<ProntuariosController>(c => c.Index(paciente));
        Assert.Contains("Relato um.", lista);
        Assert.Contains("Relato dois.", lista);
        var detalhe = System.Net.WebUtility.HtmlDecode(await Html<ProntuariosController>(c => c.Detalhe(dois), "Detalhe"));
        Assert.Contains("Relato dois.", detalhe);
        Assert.Contains("Elisa Edição", detalhe);

        // The edited text has its outer spaces trimmed. The edit redirects to the note's Detalhe
        // page and is stored with the new date.
        var atualizado = await Pedido<ProntuariosController, IActionResult>(c => c.Atualizar(dois, false), "Atualizar",
            new() { ["Evolucao"] = " Relato dois revisto. ", ["DataHora"] = "2025-04-09T11:30" });
        Assert.Equal("Detalhe", Assert.IsType<RedirectToActionResult>(atualizado).ActionName);
        Assert.Equal(("Relato dois revisto.", new DateTime(2025, 4, 9, 11, 30, 0)), (Sessoes(paciente)[1].Evolucao, Sessoes(paciente)[1].DataHora));
        // The receipt follows the note's new date and the received flag posted with the edit.
        var recebimento = Banco(db => db.RecebimentosSessoes.Single(r => r.EvolucaoProntuarioId == dois));
        Assert.Equal((new DateTime(2025, 4, 9, 11, 30, 0), false), (recebimento.DataSessao, recebimento.Recebido));
        // Back on the session page the edit's message is shown once, not again by the layout.
        var reaberto = await Pedido<ProntuariosController, string>(async c =>
        {
            // The edit's message is placed in TempData before rendering, and the rendered page
            // must contain it exactly once.
            c.TempData["Sucesso"] = "Sessao alterada.";
            return await ProgramaEmTeste.Renderizar(c, await c.Detalhe(dois));
        }, "Detalhe");
        Assert.Single(Regex.Matches(reaberto, "Sessao alterada."));

        // An edit with an incomplete date renders the note again with 400 and keeps it unchanged.
        var invalido = await Pedido<ProntuariosController, (IActionResult, string)>(async c =>
        {
            // A date with no time is refused on edit, as on save, and the stored text stays at the
            // earlier revision.
            var resultado = await c.Atualizar(dois, true);
            return (resultado, await ProgramaEmTeste.Renderizar(c, resultado));
        }, "Atualizar", new() { ["Evolucao"] = "Outro texto.", ["DataHora"] = "09/04/2025" });
        Assert.Equal(400, Assert.IsType<ViewResult>(invalido.Item1).StatusCode);
        Assert.Contains(DatasClinicas.Mensagem, System.Net.WebUtility.HtmlDecode(invalido.Item2));
        Assert.Equal("Relato dois revisto.", Sessoes(paciente)[1].Evolucao);

        // Deleting session 1 keeps the remaining note at number 2, with no renumbering, and
        // removes the deleted note's receipt.
        await Pedido<ProntuariosController, IActionResult>(c => c.Excluir(um), "Excluir");
        Assert.Equal([2], Sessoes(paciente).Select(e => e.NumeroSessao));
        Assert.False(Banco(db => db.RecebimentosSessoes.Any(r => r.EvolucaoProntuarioId == um)));
        // A new note follows the highest number kept.
        await Salvar(paciente, Guid.NewGuid().ToString("N"), "Relato três.", "2025-04-15T10:00");
        Assert.Equal([2, 3], Sessoes(paciente).Select(e => e.NumeroSessao));
    }

    [Fact]
    public async Task SupervisaoEPdfClinico()
    {
        var paciente = await CriarPaciente("Fabio Supervisão");
        // Exporting a patient with no notes redirects to the list and sets an error message.
        var semSessoes = await Pedido<ProntuariosController, (IActionResult, object?)>(async c => (await c.ExportarPdfCompleto(paciente), c.TempData["Erro"]), "ExportarPdfCompleto");
        Assert.Equal("Index", Assert.IsType<RedirectToActionResult>(semSessoes.Item1).ActionName);
        Assert.NotNull(semSessoes.Item2);

        // 150 repetitions of the sentence make a note long enough to span more than one PDF page.
        var relato = string.Join(" ", Enumerable.Repeat("Relato clínico extenso da sessão para o documento.", 150));
        await Salvar(paciente, Guid.NewGuid().ToString("N"), relato, "2025-05-02T09:00");
        var sessao = Sessoes(paciente)[0].Id;
        Assert.Contains("name=\"Observacoes\"", await Html<ProntuariosController>(c => c.Supervisionado(sessao), "Supervisionado"));
        // Blank observations are refused with an error, and the valid observation saved next
        // appears on the page.
        var vazia = await Pedido<ProntuariosController, object?>(async c => { await c.SalvarSupervisao(sessao); return c.TempData["Erro"]; }, "SalvarSupervisao", new() { ["Observacoes"] = " " });
        Assert.NotNull(vazia);
        await Pedido<ProntuariosController, IActionResult>(c => c.SalvarSupervisao(sessao), "SalvarSupervisao", new() { ["Observacoes"] = "Orientação da supervisora." });
        Assert.Contains("Orientação da supervisora.", System.Net.WebUtility.HtmlDecode(await Html<ProntuariosController>(c => c.Supervisionado(sessao), "Supervisionado")));

        // The full export redirects to ExportarPdf for the patient's single note, where the text,
        // the supervision and a privacy-review field are shown for review.
        var exportar = Assert.IsType<RedirectToActionResult>(await Pedido<ProntuariosController, IActionResult>(c => c.ExportarPdfCompleto(paciente), "ExportarPdfCompleto"));
        Assert.Equal(("ExportarPdf", sessao), (exportar.ActionName, exportar.RouteValues!["id"]));
        var revisao = System.Net.WebUtility.HtmlDecode(await Html<ProntuariosController>(c => c.ExportarPdf(sessao), "ExportarPdf"));
        Assert.Contains("Relato clínico extenso", revisao);
        Assert.Contains("Orientação da supervisora.", revisao);
        Assert.Contains("name=\"revisaoPrivacidade\"", revisao);

        // Without the privacy-review confirmation, PDF generation answers 400; with it, the action
        // returns the file.
        Assert.IsType<BadRequestObjectResult>(await Pedido<ProntuariosController, IActionResult>(c => c.GerarPdfClinico(sessao), "GerarPdfClinico"));
        var arquivo = Assert.IsType<FileContentResult>(await Pedido<ProntuariosController, IActionResult>(c => c.GerarPdfClinico(sessao, true), "GerarPdfClinico"));
        Assert.Equal("application/pdf", arquivo.ContentType);
        // Latin1 maps each byte to one character, so the header and the end-of-file marker can be
        // checked as text.
        var pdf = Encoding.Latin1.GetString(arquivo.FileContents);
        Assert.StartsWith("%PDF-", pdf);
        Assert.EndsWith("%%EOF", pdf.TrimEnd());
        // The text is stored compressed and glyph-coded; the long note is what takes the document
        // past the first page.
        var paginas = System.Text.RegularExpressions.Regex.Match(pdf, @"/Type /Pages\s*/Count (\d+)");
        // The page count is taken from the /Count entry of the page tree object.
        Assert.True(int.Parse(paginas.Groups[1].Value) >= 2);
    }

    /// <summary>
    /// A heading, a name line matching the patient, and two bold session headers, one with an ISO
    /// date and one with a day-first date.
    /// </summary>
    private const string DocumentoDuasSessoes = """
        # Prontuário
        Nome: Gabi Importada Sexo: F

        **Sessão 1 — 2024-05-06 14:00**
        Primeiro relato importado.

        **Sessão 2 — 13/05/2024 14:00**
        Segundo relato importado.
        """;

    /// <summary>Uploads the text as a file and renders the answer.</summary>
    private Task<(IActionResult Resultado, string Html, int Status)> Enviar(string texto, string nomeArquivo = "prontuario.md", int? pacienteId = null) =>
        Pedido<ImportacoesController, (IActionResult, string, int)>(async c =>
        {
            var bytes = Encoding.UTF8.GetBytes(texto);
            // The upload goes to the Prontuarios action as the form field "arquivo", with the
            // patient id passed only when the test gives one.
            var resultado = await c.Prontuarios(new FormFile(new MemoryStream(bytes), 0, bytes.Length, "arquivo", nomeArquivo), pacienteId: pacienteId);
            // The status code is read before rendering so that it reflects the action's own
            // choice, such as 422.
            var status = c.Response.StatusCode;
            return (resultado, System.Net.WebUtility.HtmlDecode(await ProgramaEmTeste.Renderizar(c, resultado)), status);
        }, "Prontuarios");

    /// <summary>
    /// Confirms a preview and returns the result with TempData["Importacao"] (the success message)
    /// and TempData["Erro"].
    /// </summary>
    private Task<(IActionResult, object?, object?)> Confirmar(PreviaImportacaoProntuario previa) =>
        Pedido<ImportacoesController, (IActionResult, object?, object?)>(async c =>
            (await c.ConfirmarProntuarios(previa), c.TempData["Importacao"], c.TempData["Erro"]), "ConfirmarProntuarios");

    /// <summary>What the preview form posts: the token and the editable fields of each row.</summary>
    private static PreviaImportacaoProntuario Postado(PreviaImportacaoProntuario previa) => new()
    {
        Token = previa.Token,
        Linhas = previa.Linhas.Select(l => new RevisaoSessaoImportada { Numero = l.Numero, Data = l.Data }).ToList()
    };

    [Fact]
    public async Task ImportarPrevisualizarConfirmarEListar()
    {
        var paciente = await CriarPaciente("Gabi Importada");
        Assert.Contains("name=\"arquivo\"", await Html<ImportacoesController>(c => c.Prontuarios(), "Prontuarios"));

        // The patient is found by the name in the document.
        var (enviado, html, _) = await Enviar(DocumentoDuasSessoes);
        // Without an explicit patient id, the name line in the document picks the patient, and the
        // answer is the PreviaProntuarios view.
        var resultado = Assert.IsType<ViewResult>(enviado);
        Assert.Equal("PreviaProntuarios", resultado.ViewName);
        var previa = Assert.IsType<PreviaImportacaoProntuario>(resultado.Model);
        // Row numbers come back as text, one row per session header.
        Assert.Equal(["1", "2"], previa.Linhas.Select(l => l.Numero));
        Assert.Contains("Segundo relato importado.", html);
        // Row dates are editable fields indexed for binding, here the second row's Data.
        Assert.Contains("name=\"Linhas[1].Data\"", html);

        var (confirmado, mensagem, _) = await Confirmar(Postado(previa));
        Assert.IsType<RedirectToActionResult>(confirmado);
        Assert.Equal("2 sessões importadas e aguardando revisão.", mensagem);
        var lista = await Html<ProntuariosController>(c => c.Index(paciente));
        Assert.Contains("Primeiro relato importado.", lista);
        Assert.Contains("Segundo relato importado.", lista);
        // Both date forms become notes 1 and 2 at 14:00 on 6 and 13 May 2024.
        Assert.Equal([(1, new DateTime(2024, 5, 6, 14, 0, 0)), (2, new DateTime(2024, 5, 13, 14, 0, 0))], Sessoes(paciente).Select(e => (e.NumeroSessao, e.DataHora)));
        var registro = Banco(db => db.ImportacoesProntuario.Single(i => i.PacienteId == paciente));
        // The import record stores each created note's id, in note order, and a non-empty source
        // for each.
        var gravado = JsonSerializer.Deserialize<List<SessaoImportadaResultado>>(registro.ResultadoJson)!;
        Assert.Equal(Sessoes(paciente).Select(e => e.Id), gravado.Select(g => g.EvolucaoId));
        Assert.All(gravado, g => Assert.False(string.IsNullOrEmpty(g.Origem)));

        // The same preview confirmed again returns the stored result; with other rows it is refused.
        Assert.Equal("2 sessões importadas e aguardando revisão.", (await Confirmar(Postado(previa))).Item2);
        // Changing one row's date under the same token is refused as different data. A non-token
        // string reads as an expired preview, and dropping a row reports a changed block count.
        // None of these adds a note.
        var alterada = Postado(previa);
        alterada.Linhas[0].Data = "2024-05-07T14:00";
        Assert.Contains("já foi importada com outros dados", (string)(await Confirmar(alterada)).Item3!);
        var alheia = Postado(previa);
        alheia.Token = "nao-e-um-token";
        Assert.Contains("A prévia expirou", (string)(await Confirmar(alheia)).Item3!);
        var incompleta = Postado(previa);
        incompleta.Linhas.RemoveAt(1);
        Assert.StartsWith("A quantidade de blocos mudou", (string)(await Confirmar(incompleta)).Item3!);
        Assert.Equal(2, Sessoes(paciente).Count);
    }

    [Fact]
    public async Task ImportacaoApontaConflitosEDatasDuvidosas()
    {
        var paciente = await CriarPaciente("Hugo Conflitos");
        await Salvar(paciente, Guid.NewGuid().ToString("N"), "Sessão já gravada.", "2024-04-29T14:00");
        const string texto = """
            Sessão 1 - 2024-05-06 14:00
            Já existe.
            Sessão 3
            Sem data.
            Sessão 3 - 2024-05-12T10:00Z
            Fuso no cabeçalho.
            Sessão 4 - 20/05/2024
            Somente a data.
            """;
        // The patient is passed explicitly, and the .txt extension is accepted.
        var previa = Assert.IsType<PreviaImportacaoProntuario>(Assert.IsType<ViewResult>((await Enviar(texto, "prontuario.txt", paciente)).Resultado).Model);
        var avisos = previa.Linhas.Select(l => l.Aviso).ToList();
        // Row 0 repeats number 1, already saved for this patient. Row 1 has no date and shares
        // number 3 with row 2. Row 2's time-zone suffix makes its date refused. Row 3 has only a
        // date and is kept at midnight with a warning.
        Assert.Contains("Número já cadastrado para este paciente.", avisos[0]);
        Assert.StartsWith("Data desconhecida", avisos[1]);
        Assert.Contains("Número repetido", avisos[1]);
        Assert.StartsWith("Data inválida ou ambígua", avisos[2]);
        Assert.Contains("somente a data", avisos[3]);
        // Dates that could not be taken are left empty, and the rest come back in ISO form with
        // seconds.
        Assert.Equal(["2024-05-06T14:00:00", "", "", "2024-05-20T00:00:00"], previa.Linhas.Select(l => l.Data));

        // Conflicting numbers block the whole import.
        var (_, _, erro) = await Confirmar(Postado(previa));
        // With conflicting numbers the confirmation is refused as a whole, and only the earlier
        // saved note exists.
        Assert.Contains("corrija a numeração", (string)erro!);
        Assert.Single(Sessoes(paciente));
    }

    /// <summary>
    /// A .pdf file, a name matching no patient with none selected, and a text without session
    /// headers are each refused, re-rendering the upload view with 422 and the given message.
    /// </summary>
    [Theory]
    [InlineData("prontuario.pdf", true, "Sessão 1 - 2024-05-06 14:00\nTexto.", "Use arquivo .md ou .txt")]
    [InlineData("prontuario.md", false, "Nome: Ninguém Cadastrado\nSessão 1 - 2024-05-06 14:00\nTexto.", "Selecione explicitamente o paciente")]
    [InlineData("prontuario.md", true, "Nome: Lia Recusa\nSem cabeçalhos de sessão.", "entre 1 e 500 blocos")]
    public async Task ImportacaoRecusaDocumentoInvalido(string nome, bool comPaciente, string texto, string mensagem)
    {
        var paciente = await CriarPaciente("Lia Recusa");
        var (resultado, html, status) = await Enviar(texto, nome, comPaciente ? paciente : null);
        Assert.Equal(("Prontuarios", 422), (Assert.IsType<ViewResult>(resultado).ViewName, status));
        Assert.Contains(mensagem, html);
    }

    [Fact]
    public async Task AniversariosListaProximosESemNascimento()
    {
        // Dates are taken from the service's own today, so the birthdays below fall one and ten
        // days after it.
        var hoje = AniversariosService.Hoje;
        await CriarPaciente("Iris Amanhã", hoje.AddDays(1).AddYears(-30));
        await CriarPaciente("Joana Depois", hoje.AddDays(10).AddYears(-40));
        await CriarPaciente("Karla Sem Data");
        var pagina = System.Net.WebUtility.HtmlDecode(await Html<AniversariosController>(c => c.Index()));
        // The page body, past the layout's reminder of the next days' birthdays.
        var html = pagina[pagina.IndexOf("<h1>Aniversários</h1>", StringComparison.Ordinal)..];
        var iris = html.IndexOf("Iris Amanhã", StringComparison.Ordinal);
        // InRange from 0 up to Joana's position requires Iris to be found and to come before
        // Joana.
        Assert.InRange(iris, 0, html.IndexOf("Joana Depois", StringComparison.Ordinal));
        Assert.Contains(hoje.AddDays(1).ToString("dd/MM/yyyy"), html);
        // The patient without a birth date is listed after the heading for patients with no birth
        // date.
        Assert.True(html.IndexOf("Karla Sem Data", StringComparison.Ordinal) > html.IndexOf("sem data de nascimento", StringComparison.Ordinal));
    }
}
