/*
 * Imports session notes in two steps. The POST to Prontuarios reads an uploaded .md or .txt file
 * or resubmitted text, resolves the patient, builds a preview through ImportacaoProntuarioService
 * and renders it. ConfirmarProntuarios reopens the preview token for the same user, recomputes
 * conflicts and saves. Failures in the first step re-render the form with status 422 and keep the
 * text. Failures at confirmation are put in TempData before a redirect to the form.
 */
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Controllers;

[Authorize]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public class ImportacoesController(AppDbContext context, IDataProtectionProvider? protecao = null) : Controller
{
    private readonly AppDbContext _context = context;
    private readonly IDataProtectionProvider? _protecao = protecao;

    /// <summary>
    /// Each access builds a new service over the shared context. Without a data protection
    /// provider, every use throws InvalidOperationException.
    /// </summary>
    private ImportacaoProntuarioService Service =>
        new(_context, _protecao ?? throw new InvalidOperationException("Proteção da prévia indisponível."));

    /// <summary>
    /// A missing claim gives "", which both POST actions reject with 401.
    /// </summary>
    private string Usuario => User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";

    [HttpGet]
    public async Task<IActionResult> Prontuarios()
    {
        await PacientesAsync();
        return View();
    }

    private async Task PacientesAsync() =>
        ViewBag.Pacientes = await _context.Pacientes
            .AsNoTracking()
            .OrderBy(p => p.Nome)
            .ToListAsync();

    [HttpPost, ValidateAntiForgeryToken, RequestSizeLimit(8 * 1024 * 1024),
     RequestFormLimits(ValueCountLimit = 5000, ValueLengthLimit = 4 * 1024 * 1024)]
    public async Task<IActionResult> Prontuarios(
        IFormFile? arquivo,
        DateTime dataUltimaSessao = default,
        DateTime? dataAusencia = null,
        int? pacienteId = null,
        string? textoOriginal = null)
    {
        if (string.IsNullOrWhiteSpace(Usuario)) return Unauthorized();
        // Text kept from a failed attempt can be resent without uploading again. A non-empty
        // upload replaces it.
        var texto = textoOriginal ?? "";
        try
        {
            if (arquivo is { Length: > 0 })
            {
                // The limit is 256 KB, that is 262144 bytes. The extension is lowercased first, so
                // ".TXT" passes.
                if (arquivo.Length > 256 * 1024 ||
                    Path.GetExtension(arquivo.FileName).ToLowerInvariant() is not (".md" or ".txt"))
                    throw new ImportacaoRevisaoException("Use arquivo .md ou .txt de até 256 KB.");
                // The strict UTF-8 decoder throws DecoderFallbackException on invalid bytes, which
                // the handler below catches. A byte order mark may still switch the encoding.
                using var leitor = new StreamReader(
                    arquivo.OpenReadStream(),
                    new UTF8Encoding(false, true),
                    true);
                texto = await leitor.ReadToEndAsync();
            }
            // This also covers resubmitted text, where the length is counted in characters.
            if (string.IsNullOrWhiteSpace(texto) || texto.Length > 256 * 1024)
                throw new ImportacaoRevisaoException("Selecione um documento válido de até 256 KB. O original não será alterado.");
            if (!ModelState.IsValid)
                throw new ImportacaoRevisaoException("Confira os campos informados, incluindo a data de ausência. Nenhuma sessão foi importada.");
            // An explicit pacienteId wins. Otherwise the document's name is compared
            // case-insensitively, and Take(2) lets only a single match through. For example, two
            // patients named "Ana Lima" give null, which leads to the error below.
            Paciente? paciente = pacienteId is int id
                ? await _context.Pacientes.SingleOrDefaultAsync(p => p.Id == id)
                : await _context.Pacientes.Where(
                    p => p.Nome.ToLower() == (ImportacaoProntuarioService.NomeDocumento(texto) ?? "").ToLower())
                    .Take(2).ToListAsync() is [var unico]
                    ? unico
                    : null;
            if (paciente is null) throw new ImportacaoRevisaoException(
                "Selecione explicitamente o paciente correto. O nome do documento está ausente, ambíguo ou não foi encontrado.");
            var previa = Service.Preparar(texto, paciente, Usuario, dataAusencia);
            // The token just issued is opened for the same user to get the document that
            // ConflitosAsync compares the preview against.
            var documento = Service.Abrir(previa.Token, Usuario);
            await Service.ConflitosAsync(previa, documento);
            return View("PreviaProntuarios", previa);
        }
        catch (Exception exc) when (exc is ImportacaoRevisaoException or DecoderFallbackException
                                   or RegexMatchTimeoutException)
        {
            ViewBag.Erro = exc is ImportacaoRevisaoException
                ? exc.Message
                : "Não foi possível interpretar o documento. Preserve o original e revise sua codificação e formato.";
            // The text returns to the form so it can be resent as textoOriginal.
            ViewBag.TextoOriginal = texto;
            await PacientesAsync();
            Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
            return View("Prontuarios");
        }
    }

    [HttpPost, ValidateAntiForgeryToken, RequestSizeLimit(8 * 1024 * 1024),
     RequestFormLimits(ValueCountLimit = 5000, ValueLengthLimit = 4 * 1024 * 1024)]
    public async Task<IActionResult> ConfirmarProntuarios(PreviaImportacaoProntuario previa)
    {
        if (string.IsNullOrWhiteSpace(Usuario)) return Unauthorized();
        DocumentoImportacao documento;
        // The posted token must open for the current user, otherwise the user is sent back to the
        // form with the message.
        try { documento = Service.Abrir(previa.Token, Usuario); }
        catch (ImportacaoRevisaoException exc) { TempData["Erro"] = exc.Message; return RedirectToAction(nameof(Prontuarios)); }
        IReadOnlyList<SessaoImportadaResultado> sessoes;
        try
        {
            // Conflicts are computed again against current data before anything is saved.
            await Service.ConflitosAsync(previa, documento);
            previa.Sessoes.ForEach(o => o.Sessao = null!);
            sessoes = await Service.ConfirmarAsync(previa, Usuario, true);
        }
        catch (Exception exc) when (exc is ImportacaoRevisaoException or InvalidOperationException or DbUpdateException)
        {
            // Review and invalid-operation errors show their own message, while database update
            // failures get a generic one.
            TempData["Erro"] = exc is ImportacaoRevisaoException or InvalidOperationException
                ? exc.Message
                : "O paciente selecionado mudou ou não pôde ser alterado com segurança; nenhuma sessão foi importada.";
            return RedirectToAction(nameof(Prontuarios));
        }
        TempData["Importacao"] = $"{sessoes.Count} sessões importadas e aguardando revisão.";
        return RedirectToAction(nameof(Prontuarios));
    }
}
