/*
 * Serves the patient's diagnostic classification screen against the versioned CID-11 catalogue.
 * Index reads everything the view needs without tracking, and Pesquisar returns catalogue matches
 * as JSON for the code search. The three POST actions pass form values and the signed-in user's
 * identifier to the service. They turn expected exceptions into TempData messages, then redirect
 * to Index for the same patient, so the message survives one redirect.
 */
using System.Security.Claims;
using GalsaRen.Web.Data;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Controllers;

/// <summary>
/// Classificação diagnóstica do paciente contra o corpo CID-11 versionado.
/// </summary>
[Authorize]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class ClassificacaoDiagnosticaController : Controller
{
    private readonly AppDbContext _db;
    private readonly ICatalogoCid11 _catalogo;
    private readonly ClassificacaoDiagnosticaService _servico;

    public ClassificacaoDiagnosticaController(AppDbContext db, ICatalogoCid11 catalogo, ClassificacaoDiagnosticaService servico) {
        _db = db;
        _catalogo = catalogo;
        _servico = servico;
    }

    [HttpGet]
    public async Task<IActionResult> Index(int pacienteId, long? editar = null) {
        // An unknown patient ends with 404 before any other query runs.
        var paciente = await _db.Pacientes.AsNoTracking().SingleOrDefaultAsync(x => x.Id == pacienteId);
        if (paciente == null) return NotFound();
        ViewBag.Paciente = paciente;
        // Version and artefact hash come from the injected catalogue, so the screen shows which
        // catalogue edition the search uses.
        ViewBag.CatalogoVersao = _catalogo.Versao;
        ViewBag.CatalogoHash = _catalogo.HashArtefato;
        // A record is offered for editing only if it belongs to this patient and is not excluded;
        // any other id leaves ViewBag.Editar null rather than failing.
        ViewBag.Editar = editar == null
            ? null
            : await _db.RegistrosClassificacaoDiagnostica.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == editar && x.PacienteId == pacienteId && !x.Excluido);

        // History has no Excluido filter, so entries of excluded records stay visible here, newest
        // first.
        ViewBag.Historico = await _db.HistoricosClassificacaoDiagnostica.AsNoTracking()
            .Where(x => x.Registro.PacienteId == pacienteId)
            .OrderByDescending(x => x.RegistradoEmUtc)
            .ToListAsync();

        // Only active records are listed: newest DataRegistro first, and records sharing a date
        // are ordered by Codigo.
        var registros = await _db.RegistrosClassificacaoDiagnostica.AsNoTracking()
            .Where(x => x.PacienteId == pacienteId && !x.Excluido)
            .OrderByDescending(x => x.DataRegistro)
            .ThenBy(x => x.Codigo)
            .ToListAsync();
        return View(registros);
    }

    [HttpGet]
    public IActionResult Pesquisar(string termo) {
        // At most 40 matches are requested from the catalogue.
        var itens = _catalogo.Pesquisar(termo, 40);
        // Only these five fields reach the client; anything else on the catalogue items is
        // dropped.
        return Json(itens.Select(x => new { x.Codigo, x.Titulo, x.IdiomaTitulo, x.Uri, x.Caminho }));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Criar(int pacienteId, string codigo, string uri, string tipo,
        string referenciaDsmLivre, string fundamentacaoClinica, DateOnly dataRegistro, CancellationToken ct)
    {
        try {
            await _servico.CriarAsync(pacienteId, codigo, uri, tipo, referenciaDsmLivre,
                fundamentacaoClinica, dataRegistro, Usuario(), ct);
            TempData["Sucesso"] = "Classificação diagnóstica registrada.";
        } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) {
            // Validation and rule failures from the service reach the user as their own message
            // text.
            TempData["Erro"] = ex.Message;
        }
        return RedirectToAction(nameof(Index), new { pacienteId });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Atualizar(long id, int pacienteId, int versaoConcorrencia,
        string tipo, string referenciaDsmLivre, string fundamentacaoClinica, DateOnly dataRegistro,
        CancellationToken ct)
    {
        try {
            // versaoConcorrencia comes from the form and lets the service detect that another
            // operation changed the record after the page was loaded.
            await _servico.AtualizarAsync(id, pacienteId, versaoConcorrencia, tipo, referenciaDsmLivre,
                fundamentacaoClinica, dataRegistro, Usuario(), ct);
            TempData["Sucesso"] = "Classificação diagnóstica atualizada.";
        } catch (DbUpdateConcurrencyException) {
            TempData["Erro"] = "O registro foi alterado em outra operação. Reabra-o antes de salvar.";
        } catch (Exception ex) when (ex is ArgumentException or KeyNotFoundException) {
            // A missing record gets a fixed message instead of the exception text.
            TempData["Erro"] = ex is KeyNotFoundException ? "Registro não encontrado." : ex.Message;
        }
        return RedirectToAction(nameof(Index), new { pacienteId });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Excluir(long id, int pacienteId, int versaoConcorrencia, CancellationToken ct) {
        try {
            await _servico.ExcluirAsync(id, pacienteId, versaoConcorrencia, Usuario(), ct);
            TempData["Sucesso"] = "Registro excluído; histórico preservado.";
        } catch (DbUpdateConcurrencyException) {
            TempData["Erro"] = "O registro foi alterado em outra operação. Reabra-o antes de excluir.";
        } catch (KeyNotFoundException) {
            TempData["Erro"] = "Registro não encontrado.";
        }
        return RedirectToAction(nameof(Index), new { pacienteId });
    }

    /// <summary>
    /// With no NameIdentifier claim this throws, so no service call runs without a user identifier.
    /// </summary>
    private string Usuario() => User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier) ?? throw new UnauthorizedAccessException();
}
