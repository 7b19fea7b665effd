/*
 * Serves a patient's clinical session notes: listing, viewing, creating, editing and deleting
 * them, adding supervision entries, and exporting a PDF after a review page. Creating a note
 * starts in Criar, which proposes the nearest future appointment that has no note yet and issues a
 * hex GUID operation key. Salvar then validates the form, hashes the input, and inside a
 * transaction either replays a stored operation with that key or numbers a new session, writes the
 * note and its payment record, and records the operation before committing. Edit and delete keep
 * the linked payment record in step with the note. Export runs ExportarPdfCompleto, then the
 * ExportarPdf review page, then the GerarPdfClinico POST.
 */
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace GalsaRen.Web.Controllers;

/// <summary>
/// Every action needs an authenticated user, and every response tells browsers and proxies not to
/// store it, which covers both the clinical pages and the PDF.
/// </summary>
[Authorize]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class ProntuariosController : Controller
{
    /// <summary>
    /// Request-scoped context shared by all actions. Falha and the invalid-date branch of Atualizar
    /// clear its change tracker.
    /// </summary>
    private readonly AppDbContext _context;

    public ProntuariosController(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// A missing id redirects to the patient list and an unknown patient gives 404. Notes are
    /// listed with the highest session number first.
    /// </summary>
    public async Task<IActionResult> Index(int? pacienteId)
    {
        if (pacienteId is null) return RedirectToAction("Index", "Pacientes");
        var paciente = await _context.Pacientes.FindAsync(pacienteId.Value);
        if (paciente is null) return NotFound();
        var registros = await _context.EvolucoesProntuario.Where(e => e.PacienteId == pacienteId.Value)
            .OrderByDescending(e => e.NumeroSessao).ToListAsync();
        ViewBag.Paciente = paciente;
        return View(registros);
    }

    /// <summary>
    /// Loads the note together with its patient so the view can show both. An unknown id gives 404.
    /// </summary>
    public async Task<IActionResult> Detalhe(int id)
    {
        var e = await _context.EvolucoesProntuario.Include(x => x.Paciente).FirstOrDefaultAsync(x => x.Id == id);
        return e is null ? NotFound() : View(e);
    }

    [HttpGet]
    public async Task<IActionResult> Criar(int pacienteId, string? operacaoId = null)
    {
        var paciente = await _context.Pacientes.FindAsync(pacienteId);
        if (paciente is null) return NotFound();
        ViewBag.Paciente = paciente;
        // Uses the local clock, as CriadoEm does elsewhere in this controller.
        var agora = DateTime.Now;
        // Keeps only future in-person or online appointments whose exact DataHora has no note for
        // this patient, so an appointment that already has a note is never proposed again.
        var futuros = await _context.Agendamentos.AsNoTracking()
            .Where(a => a.PacienteId == pacienteId && (a.Tipo == "Presencial" || a.Tipo == "Online") && a.DataHora > agora && !_context.EvolucoesProntuario.Any(e => e.PacienteId == pacienteId && e.DataHora == a.DataHora))
            .Select(a => a.DataHora).ToListAsync();
        // All candidates are in the future, so the one nearest to now is the earliest. For
        // example, appointments 5 hours and 2 days ahead give the 5-hour one. With no candidates,
        // FirstOrDefault returns default(DateTime), which the next line turns into a false flag.
        var data = futuros.OrderBy(d => Math.Abs((d - agora).TotalSeconds)).FirstOrDefault();
        ViewBag.DataAgendada = data != default;
        // A valid incoming key is kept and rewritten as 32 lowercase hex digits, so a form
        // reopened with its key submits as the same operation. Any other value gets a fresh key.
        ViewBag.OperacaoId = Guid.TryParseExact(operacaoId, "N", out var g) ? g.ToString("N") : Guid.NewGuid().ToString("N");
        return View(new EvolucaoProntuario { PacienteId = pacienteId, DataHora = data });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Salvar(int pacienteId, bool recebido)
    {
        // Stays null until it is loaded inside the transaction, so failures before that point
        // render Criar without patient data.
        Paciente? paciente = null;
        // The raw text is kept only for redisplay. The trimmed text is what gets validated, hashed
        // and stored.
        var textoOriginal = Request.Form["Evolucao"].ToString();
        var textoNormalizado = textoOriginal.Trim();
        var chave = Request.Form["OperacaoId"].ToString();
        var usuarioId = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // The user id is stored with the operation and compared on replay, so a request without it
        // is refused before any work is done.
        if (string.IsNullOrWhiteSpace(usuarioId) || User.Identity?.IsAuthenticated != true) return Unauthorized();
        var dataTexto = Request.Form["DataHora"].ToString();
        // Parsed before Falha is declared so Falha can echo the raw date text and the invalid
        // flag.
        var dataValida = DatasClinicas.Tentar(dataTexto, out var data);

        // Detaches every entity tracked in this request, so a note, payment or operation added
        // before a failure cannot be saved later by this context. It then re-renders Criar with
        // the given status, the posted text and the same key, so resubmitting stays the same
        // operation.
        IActionResult Falha(string mensagem, int status)
        {
            _context.ChangeTracker.Clear();
            ViewBag.Paciente = paciente;
            ViewBag.OperacaoId = chave;
            ViewBag.DataHoraTexto = dataTexto;
            ViewBag.DataHoraInvalida = !dataValida;
            ViewBag.RecebidoPost = recebido;
            ViewBag.LayoutSemBanco = true;
            ModelState.AddModelError(string.Empty, mensagem);
            // Builds a fresh model that carries the date only when it parsed, so an invalid date
            // is shown through DataHoraTexto instead.
            return new ViewResult { ViewName = "Criar", StatusCode = status, ViewData = new ViewDataDictionary<EvolucaoProntuario>(ViewData, new EvolucaoProntuario { PacienteId = pacienteId, DataHora = dataValida ? data : default, Evolucao = textoOriginal }) };
        }

        // All three input checks run before the database is touched. Each one answers 400.
        if (!Guid.TryParseExact(chave, "N", out var guid)) return Falha("A identificação desta operação está ausente ou inválida. Preserve o texto e abra uma nova sessão antes de salvar.", 400);
        // Guid parsing ignores letter case, so this canonical form maps the same key typed in any
        // case to one stored Id.
        chave = guid.ToString("N");
        if (!dataValida) return Falha("Informe uma data completa válida (dia/mês/ano ou ano-mês-dia) e a hora. Horário isolado, datas inexistentes e valores padrão não são aceitos.", 400);
        if (string.IsNullOrWhiteSpace(textoNormalizado)) return Falha("Informe a evolução antes de salvar.", 400);
        // Covers patient, trimmed text, date and received flag. Resubmitting the same form gives
        // the same hash, and a change to any of these fields gives a different hash.
        var hash = IdempotenciaProntuarioService.Hash(pacienteId, textoNormalizado, data, recebido);

        try
        {
            // The transaction comes from the numbering service. Because of await using, any return
            // or exception before CommitAsync disposes it uncommitted, which rolls it back.
            await using var tx = await NumeracaoIndividualSessoesService.IniciarAsync(_context);
            // Runs before the first query on OperacoesProntuario.
            await IdempotenciaProntuarioService.GarantirEstruturaAsync(_context);
            var existente = await _context.OperacoesProntuario.AsNoTracking().SingleOrDefaultAsync(o => o.Id == chave);
            if (existente is not null)
            {
                // A key already used by the same user for the same patient with the same hash is a
                // repeat and gets the stored result. Any mismatch gives 409 with nothing written.
                // For example, text edited after a timeout and resent with the old key produces a
                // different hash and is refused.
                if (existente.UsuarioId != usuarioId || existente.PacienteId != pacienteId || existente.HashEntrada != hash)
                    return Falha("Esta identificação já foi utilizada com outros dados. Nenhuma nova sessão foi gravada. Confira o resultado anterior; para outra sessão, abra um novo formulário.", 409);
                return ResultadoGravado(existente);
            }
            // The patient is loaded inside the transaction. A patient who no longer exists gives
            // 404, and nothing is committed.
            paciente = await _context.Pacientes.FindAsync(pacienteId);
            if (paciente is null) return NotFound();
            // Numbering runs inside the same transaction. A NumeracaoHistoricaException from it
            // surfaces as 409 below.
            var numero = await NumeracaoIndividualSessoesService.ProximoAsync(_context, pacienteId);
            var evolucao = new EvolucaoProntuario { PacienteId = pacienteId, NumeroSessao = numero, DataHora = data, Evolucao = textoNormalizado, CriadoEm = DateTime.Now, ConteudoApagado = false };
            // Copies the patient's current ValorSessao, the session date and the session number.
            // Linking the note through the navigation property lets EF set the foreign key.
            var recebimento = new RecebimentoSessao { PacienteId = pacienteId, EvolucaoProntuario = evolucao, DataSessao = data, NumeroSessao = numero, Valor = paciente.ValorSessao, Recebido = recebido, CriadoEm = DateTime.Now };
            _context.Add(evolucao); _context.Add(recebimento);
            // This first save assigns the note and payment Ids that the operation row has to
            // store.
            await _context.SaveChangesAsync();
            var op = new OperacaoProntuario { Id = chave, UsuarioId = usuarioId, PacienteId = pacienteId, HashEntrada = hash, EvolucaoId = evolucao.Id, RecebimentoId = recebimento.Id, NumeroSessao = numero, Recebido = recebido, ConcluidaEmUtc = DateTime.UtcNow };
            _context.OperacoesProntuario.Add(op);
            // Both saves commit together or not at all, so an operation row exists only when its
            // note and payment do. If the process stops after the first save, the rollback means a
            // retry with the same key finds no operation and writes the session once.
            await _context.SaveChangesAsync();
            await tx.CommitAsync();
            // The same redirect as a replay, so a repeat and the first save look identical to the
            // user.
            return ResultadoGravado(op);
        }
        catch (GalsaRen.Web.Services.NumeracaoHistoricaException e)
        {
            return Falha(e.Message, 409);
        }
        catch (Exception ex)
        {
            // Logs only the exception type name, so no clinical text or message reaches the log.
            // The 503 view keeps the text and the key. If the failed attempt had in fact
            // committed, resubmitting is answered from the stored operation.
            HttpContext.RequestServices?.GetService<ILogger<ProntuariosController>>()?.LogWarning("Falha no salvamento clínico ({Tipo}); repetir somente com a mesma identificação.", ex.GetType().Name);
            ViewBag.LayoutSemBanco = true;
            return Falha("Não foi possível confirmar o resultado. Seu texto e a identificação foram preservados. Tente novamente nesta mesma tela: uma operação já concluída não será gravada outra vez.", 503);
        }
    }

    /// <summary>
    /// Shared by fresh saves and replays. TempData carries the message across the redirect to the
    /// list.
    /// </summary>
    private IActionResult ResultadoGravado(GalsaRen.Web.Models.OperacaoProntuario resultado)
    {
        TempData["Sucesso"] = $"Prontuário da Sessão Nº {resultado.NumeroSessao} gravado com sucesso. Recebimento: {(resultado.Recebido ? "recebido" : "a receber")}.";
        return RedirectToAction("Index", new { pacienteId = resultado.PacienteId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Atualizar(int id, bool recebido)
    {
        var evolucao = await _context.EvolucoesProntuario.FindAsync(id);
        if (evolucao is null) return NotFound();

        var textoOriginal = Request.Form["Evolucao"].ToString();
        var texto = textoOriginal.Trim();
        var dataHoraTexto = Request.Form["DataHora"].ToString();
        // An invalid date re-renders Detalhe with 400. It shows the submitted text and the stored
        // values for every other field, and saves nothing.
        if (!DatasClinicas.Tentar(dataHoraTexto, out var dataHora))
        {
            // The patient is read without tracking before the tracker is cleared, so the failed
            // edit leaves nothing pending in the context.
            var paciente = await _context.Pacientes.AsNoTracking().SingleOrDefaultAsync(p => p.Id == evolucao.PacienteId);
            _context.ChangeTracker.Clear();
            ViewBag.DataHoraTexto = dataHoraTexto;
            ViewBag.DataHoraInvalida = true;
            ViewBag.RecebidoPost = recebido;
            ViewBag.LayoutSemBanco = true;
            ModelState.AddModelError(string.Empty, "Informe uma data completa válida (dia/mês/ano ou ano-mês-dia) e a hora. Horário isolado, datas inexistentes e valores padrão não são aceitos.");
            return new ViewResult
            {
                ViewName = "Detalhe",
                StatusCode = StatusCodes.Status400BadRequest,
                ViewData = new ViewDataDictionary<EvolucaoProntuario>(ViewData, new EvolucaoProntuario
                {
                    Id = evolucao.Id,
                    PacienteId = evolucao.PacienteId,
                    Paciente = paciente,
                    NumeroSessao = evolucao.NumeroSessao,
                    DataHora = evolucao.DataHora,
                    Evolucao = textoOriginal,
                    CriadoEm = evolucao.CriadoEm,
                    ConteudoApagado = evolucao.ConteudoApagado,
                    ConteudoApagadoEm = evolucao.ConteudoApagadoEm
                })
            };
        }

        // Blank text keeps the stored note. Non-blank text replaces it and clears the
        // erased-content flag and its timestamp.
        if (!string.IsNullOrWhiteSpace(texto))
        {
            evolucao.Evolucao = texto;
            evolucao.ConteudoApagado = false;
            evolucao.ConteudoApagadoEm = null;
        }
        // The date is always replaced with the posted value.
        evolucao.DataHora = dataHora;

        // The payment record mirrors the note's date and number, and its received flag takes the
        // posted value. A note with no payment record is still saved.
        var recebimento = await _context.RecebimentosSessoes.FirstOrDefaultAsync(item => item.EvolucaoProntuarioId == evolucao.Id);
        if (recebimento is not null)
        {
            recebimento.DataSessao = evolucao.DataHora;
            recebimento.NumeroSessao = evolucao.NumeroSessao;
            recebimento.Recebido = recebido;
        }

        // One save covers both the note and the payment change.
        await _context.SaveChangesAsync();
        var situacaoRecebimento = recebido ? "recebido" : "a receber";
        TempData["Sucesso"] = $"Prontuário da Sessão Nº {evolucao.NumeroSessao} alterado com sucesso. " +
                              $"Recebimento: {situacaoRecebimento}.";
        return RedirectToAction(nameof(Detalhe), new { id = evolucao.Id });
    }

    /// <summary>
    /// Captures the ids it needs, removes the supervision entries and payment tied to the note,
    /// then removes the note, all in one save. Other sessions keep their numbers.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Excluir(int id)
    {
        var evolucao = await _context.EvolucoesProntuario.FindAsync(id);
        if (evolucao is null) return NotFound();

        var pacienteId = evolucao.PacienteId;
        var numeroSessao = evolucao.NumeroSessao;
        var recebimento = await _context.RecebimentosSessoes.FirstOrDefaultAsync(item => item.EvolucaoProntuarioId == evolucao.Id);
        var supervisoes = await _context.SupervisoesProntuario
            .Where(supervisao => supervisao.SessaoReferenciaId == evolucao.Id)
            .ToListAsync();

        if (supervisoes.Count > 0)
            _context.SupervisoesProntuario.RemoveRange(supervisoes);
        if (recebimento is not null)
            _context.RecebimentosSessoes.Remove(recebimento);

        _context.EvolucoesProntuario.Remove(evolucao);
        await _context.SaveChangesAsync();

        TempData["Sucesso"] = $"Sessão Nº {numeroSessao}, recebimento e registros de supervisão relacionados foram excluídos.";
        return Redirect($"/Prontuarios?pacienteId={pacienteId}");
    }

    [HttpGet]
    public async Task<IActionResult> Supervisionado(int id)
    {
        var sessao = await _context.EvolucoesProntuario
            .Include(e => e.Paciente)
            .FirstOrDefaultAsync(e => e.Id == id);
        if (sessao is null) return NotFound();

        ViewBag.Sessao = sessao;
        ViewBag.Supervisoes = await _context.SupervisoesProntuario
            .Where(s => s.PacienteId == sessao.PacienteId)
            .OrderByDescending(s => s.CriadoEm)
            .ToListAsync();

        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SalvarSupervisao(int sessaoReferenciaId)
    {
        var sessao = await _context.EvolucoesProntuario.FirstOrDefaultAsync(e => e.Id == sessaoReferenciaId);
        if (sessao is null) return NotFound();

        var observacoes = Request.Form["Observacoes"].ToString().Trim();
        if (string.IsNullOrWhiteSpace(observacoes))
        {
            TempData["Erro"] = "Digite as orientações da supervisora antes de gravar.";
            return RedirectToAction(nameof(Supervisionado), new { id = sessaoReferenciaId });
        }

        _context.SupervisoesProntuario.Add(new SupervisaoProntuario
        {
            PacienteId = sessao.PacienteId,
            SessaoReferenciaId = sessaoReferenciaId,
            Observacoes = observacoes,
            CriadoEm = DateTime.Now
        });
        await _context.SaveChangesAsync();
        TempData["Sucesso"] = "Orientações da supervisora gravadas com sucesso.";
        return RedirectToAction(nameof(Supervisionado), new { id = sessaoReferenciaId });
    }

    [HttpGet]
    public async Task<IActionResult> ExportarPdfCompleto(int pacienteId, bool anonimizado = false)
    {
        if (anonimizado) return StatusCode(StatusCodes.Status410Gone, "Exportação para compartilhamento desabilitada: textos clínicos podem identificar pessoas. Utilize o fluxo clínico confidencial com revisão de privacidade.");

        var ultimaSessao = await _context.EvolucoesProntuario
            .Where(e => e.PacienteId == pacienteId)
            .OrderByDescending(e => e.DataHora)
            .ThenByDescending(e => e.Id)
            .FirstOrDefaultAsync();
        if (ultimaSessao is null)
        {
            TempData["Erro"] = "Não há sessões registradas para gerar o PDF.";
            return RedirectToAction(nameof(Index), new { pacienteId });
        }
        return RedirectToAction(nameof(ExportarPdf), new { id = ultimaSessao.Id, anonimizado });
    }

    [HttpGet]
    public async Task<IActionResult> ExportarPdf(int id, bool anonimizado = false)
    {
        if (anonimizado) return StatusCode(StatusCodes.Status410Gone, "Exportação para compartilhamento desabilitada: não há garantia de anonimização de textos livres.");

        var sessao = await _context.EvolucoesProntuario
            .AsNoTracking()
            .Include(e => e.Paciente)
            .FirstOrDefaultAsync(e => e.Id == id);
        // A missing note or patient gives 404.
        if (sessao?.Paciente is null) return NotFound();

        var sessoes = await _context.EvolucoesProntuario
            .AsNoTracking()
            .Where(e => e.PacienteId == sessao.PacienteId && e.DataHora <= sessao.DataHora)
            .OrderBy(e => e.NumeroSessao)
            .ToListAsync();
        var ids = sessoes.Select(e => e.Id).ToList();
        var supervisoes = await _context.SupervisoesProntuario.AsNoTracking()
            .Where(s => s.PacienteId == sessao.PacienteId && ids.Contains(s.SessaoReferenciaId))
            .OrderBy(s => s.CriadoEm)
            .ToListAsync();

        ViewBag.Sessoes = sessoes;
        ViewBag.Supervisoes = supervisoes;
        return View("RevisarPdfClinico", sessao);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> GerarPdfClinico(int id, bool revisaoPrivacidade = false, bool anonimizado = false)
    {
        if (anonimizado) return StatusCode(StatusCodes.Status410Gone, "Exportação para compartilhamento desabilitada.");
        if (!revisaoPrivacidade) return BadRequest("Revise o conteúdo clínico e confirme a revisão de privacidade antes de exportar.");

        var sessaoReferencia = await _context.EvolucoesProntuario
            .Include(e => e.Paciente)
            .FirstOrDefaultAsync(e => e.Id == id);
        if (sessaoReferencia?.Paciente is null) return NotFound();

        var paciente = sessaoReferencia.Paciente;
        var sessoes = await _context.EvolucoesProntuario
            .Where(e => e.PacienteId == paciente.Id && e.DataHora <= sessaoReferencia.DataHora)
            .OrderBy(e => e.NumeroSessao)
            .ToListAsync();
        var idsSessoes = sessoes.Select(e => e.Id).ToList();
        var supervisoes = await _context.SupervisoesProntuario
            .Where(s => s.PacienteId == paciente.Id && idsSessoes.Contains(s.SessaoReferenciaId))
            .OrderBy(s => s.CriadoEm)
            .ToListAsync();
        var nomePaciente = paciente.Nome;
        var codigoPaciente = paciente.Id.ToString();

        // The header repeats the confidentiality notice on every page. The body lists the patient
        // fields, the initial clinical data, each session and then the supervision entries. The
        // footer shows generation time and page X of Y.
        var documento = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(35);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                page.Header().Column(cabecalho =>
                {
                    cabecalho.Item().Text("PRONTUÁRIO PSICOLÓGICO").SemiBold().FontSize(16);
                    cabecalho.Item().Text("DOCUMENTO CLÍNICO COMPLETO — CONFIDENCIAL").FontSize(8).FontColor(Colors.Grey.Darken1);
                    cabecalho.Item().Text("Contém dados pessoais e clínicos, inclusive identificadores indiretos nos relatos. Não anonimizado. Revisão humana de privacidade obrigatória antes de qualquer compartilhamento.").FontSize(8);
                    cabecalho.Item().PaddingTop(5).LineHorizontal(1);
                });

                page.Content().PaddingVertical(15).Column(coluna =>
                {
                    coluna.Spacing(7);

                    coluna.Item().Text("Dados do paciente").SemiBold().FontSize(12);
                    AdicionarCampo(coluna, "Código", codigoPaciente);
                    AdicionarCampo(coluna, "Nome", nomePaciente);
                    // Null values reach AdicionarCampo, which prints "Não informado" for them.
                    AdicionarCampo(coluna, "Nascimento", paciente.Nascimento?.ToString("dd/MM/yyyy"));
                    AdicionarCampo(coluna, "Sexo", paciente.Sexo);
                    AdicionarCampo(coluna, "Celular", paciente.Celular);
                    AdicionarCampo(coluna, "Contato de apoio", paciente.EmergenciaNomeRelacao);
                    AdicionarCampo(coluna, "Telefone de apoio", paciente.EmergenciaTelefone);
                    AdicionarCampo(coluna, "Estado civil", paciente.EstadoCivil);
                    AdicionarCampo(coluna, "Filhos", paciente.Filhos?.ToString());
                    AdicionarCampo(coluna, "Escolaridade", paciente.Escolaridade);
                    AdicionarCampo(coluna, "Local de trabalho", paciente.LocalTrabalho);
                    AdicionarCampo(coluna, "Função", paciente.Funcao);
                    AdicionarCampo(coluna, "Tempo no trabalho", paciente.TempoNesteTrabalho);

                    coluna.Item().PaddingTop(5).Text("Dados clínicos iniciais").SemiBold().FontSize(12);
                    AdicionarCampo(coluna, "Demanda / Queixa", paciente.DemandaQueixa);
                    AdicionarCampo(coluna, "Medicação / Diagnóstico", paciente.MedicacaoDiagnostico);
                    AdicionarCampo(coluna, "Tratamento terapêutico anterior", paciente.TratamentoTerapeuticoAnterior);
                    AdicionarCampo(coluna, "Tempo desde tratamento psicológico", paciente.TempoDesdeTratamentoPsicologico);
                    AdicionarCampo(coluna, "Pretensão com esta Psicoterapia", paciente.PretensaoComATerapia);

                    coluna.Item().PaddingTop(8).Text("Sessões registradas").SemiBold().FontSize(12);
                    foreach (var sessao in sessoes)
                    {
                        coluna.Item().PaddingTop(7).Text($"Sessão Nº {sessao.NumeroSessao} — {sessao.DataHora:dd/MM/yyyy HH:mm}")
                            .SemiBold().FontSize(14).FontColor(Colors.Red.Darken2);
                        coluna.Item().Text(texto =>
                        {
                            texto.Justify();
                            texto.Span(sessao.Evolucao).LineHeight(1.5f);
                        });
                    }

                    // The supervision section is added only when entries exist.
                    if (supervisoes.Count > 0)
                    {
                        coluna.Item().PaddingTop(8).Text("Prontuário Supervisionado").SemiBold().FontSize(12);
                        foreach (var supervisao in supervisoes)
                        {
                            // The entries were already filtered to these sessions' Ids, so a match
                            // is normally found. The fallback label covers a missing one.
                            var refSessao = sessoes.FirstOrDefault(e => e.Id == supervisao.SessaoReferenciaId);
                            var referencia = refSessao is null ? "Sessão não localizada" : $"Sessão {refSessao.NumeroSessao}";
                            coluna.Item().PaddingTop(5).Text($"{referencia} — {supervisao.CriadoEm:dd/MM/yyyy HH:mm}").SemiBold();
                            coluna.Item().Text(texto =>
                            {
                                texto.Justify();
                                texto.Span(supervisao.Observacoes).LineHeight(1.5f);
                            });
                        }
                    }
                });

                page.Footer().AlignCenter().Text(texto =>
                {
                    texto.Span("Gerado em ");
                    texto.Span($"{DateTime.Now:dd/MM/yyyy HH:mm}");
                    texto.Span(" — Página ");
                    texto.CurrentPageNumber();
                    texto.Span(" de ");
                    texto.TotalPages();
                });
            });
        });

        // The PDF is rendered in memory and returned as a download named after the reference
        // session number.
        var bytes = documento.GeneratePdf();
        return File(bytes, "application/pdf", $"Prontuario_clinico_confidencial_sessao_{sessaoReferencia.NumeroSessao}.pdf");
    }

    /// <summary>
    /// Writes one line with a bold label. A null value prints as "Não informado".
    /// </summary>
    private static void AdicionarCampo(ColumnDescriptor coluna, string titulo, string? valor)
    {
        coluna.Item().Text(texto =>
        {
            texto.Span(titulo + ": ").SemiBold();
            texto.Span(valor ?? "Não informado");
        });
    }
}
