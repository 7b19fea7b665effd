/*
 * Serves the legal-document screens. Index and a rejected Aceitar both go through Tela, which
 * marks each current document as pending or not for the signed-in user. Ler shows one current
 * document to anyone. Aceitar records a set of presentations and leaves the screen once nothing is
 * pending. Historico flags stored records that fail the integrity check.
 */
using System.Security.Claims;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GalsaRen.Web.Controllers;

[Authorize]
public class DocumentosLegaisController(ControleDocumentosLegais controle) : Controller
{
    private readonly ControleDocumentosLegais _controle = controle;
    /// <summary>
    /// A missing or non-numeric NameIdentifier claim throws UnauthorizedAccessException instead of
    /// yielding a default id.
    /// </summary>
    private int Usuario => int.TryParse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var id) ? id : throw new UnauthorizedAccessException();

    [HttpGet]
    public async Task<IActionResult> Index(string? returnUrl = null) => await Tela(returnUrl, null);

    private async Task<IActionResult> Tela(string? retorno, string? erro)
    {
        if (!_controle.Ativo)
            return StatusCode(StatusCodes.Status503ServiceUnavailable, "Controle novo indisponivel: documentos definitivos aguardam aprovacao.");
        var pendentes = await _controle.PendentesAsync(Usuario);
        var fichas = new List<FichaAceiteLegal>();
        foreach (var d in _controle.Atuais())
            fichas.Add(new FichaAceiteLegal(d, await _controle.ApresentarAsync(Usuario, d), pendentes.Any(x => x.Id == d.Id)));
        return View("Index", new TelaAceitesLegais(fichas, Url.IsLocalUrl(retorno) ? retorno : null, erro));
    }

    [HttpGet, AllowAnonymous]
    public IActionResult Ler(string documento, string? versao = null)
    {
        if (!_controle.Ativo) return StatusCode(StatusCodes.Status503ServiceUnavailable, "Documentos definitivos ainda nao ativados.");
        // A null versao matches any version. SingleOrDefault throws if two current documents
        // match.
        var d = _controle.Atuais().SingleOrDefault(x => x.Id == documento && (versao is null || x.Versao == versao));
        return d is null ? NotFound() : View("Ler", d);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Aceitar(string[] apresentacoes, bool aceitou, string? returnUrl = null)
    {
        try { await _controle.RegistrarConjuntoAsync(Usuario, apresentacoes, aceitou); }
        catch (ArgumentException exc)
        {
            // The status is set before rendering, so the screen returns with the error message
            // under 400.
            Response.StatusCode = StatusCodes.Status400BadRequest;
            return await Tela(returnUrl, exc.Message);
        }
        catch (Exception exc) when (exc is Microsoft.EntityFrameworkCore.DbUpdateException or Microsoft.Data.Sqlite.SqliteException or IOException or InvalidOperationException)
        {
            Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            ViewBag.Retorno = Url.IsLocalUrl(returnUrl) ? returnUrl : null;
            return View("Falha");
        }
        // This redirect runs only when nothing is pending. Returns into this controller are
        // replaced by Home. For example, "/Agenda" is followed, but "/documentoslegais/Historico"
        // goes Home because the prefix check ignores case.
        if ((await _controle.PendentesAsync(Usuario)).Count == 0)
            return Url.IsLocalUrl(returnUrl) && !returnUrl!.StartsWith("/DocumentosLegais", StringComparison.OrdinalIgnoreCase) ? LocalRedirect(returnUrl!) : RedirectToAction(nameof(HomeController.Index), "Home");
        return RedirectToAction(nameof(Index), new { returnUrl });
    }

    [HttpGet]
    public async Task<IActionResult> Historico()
    {
        var h = await _controle.HistoricoAsync(Usuario);
        // The ids of records failing IntegridadeValida are passed to the view for marking.
        ViewBag.Invalidos = h.Where(x => !_controle.IntegridadeValida(x)).Select(x => x.Id).ToArray();
        return View(h);
    }
}
