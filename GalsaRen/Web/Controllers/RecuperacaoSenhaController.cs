/*
 * Runs anonymous password reset as three posted steps. Solicitar gets a challenge Id from the
 * service and shows the code form. Codigo checks the code and returns a signed permission that
 * lasts two minutes. NovaSenha unprotects that permission to set the password. Every action
 * answers 404 while IntegracaoF14.Habilitada is false, and OnActionExecuting resolves
 * BancoRecuperacao first, so a store failure becomes a 503 before any action runs. Between
 * requests, state travels only in form fields and the protected permission.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using GalsaRen.Experimental.F14;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;

namespace GalsaRen.Web.Controllers;

[AllowAnonymous]
[Route("Acesso/Recuperacao/{action=Solicitar}")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class RecuperacaoSenhaController(IConfiguration config, IHostEnvironment ambiente, IDataProtectionProvider protecao) : Controller
{
    /// <summary>
    /// The headers are set before the availability probe, so the 503 answer carries them too.
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext contexto)
    {
        Response.Headers["Referrer-Policy"] = "no-referrer";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'; form-action 'self'; frame-ancestors 'none'; base-uri 'none'";
        if (IntegracaoF14.Habilitada(config, ambiente))
        {
            // The resolved instance is discarded because this is only a probe; a listed exception
            // sets contexto.Result, which stops the action from running.
            try { HttpContext.RequestServices.GetRequiredService<BancoRecuperacao>(); }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                contexto.Result = StatusCode(StatusCodes.Status503ServiceUnavailable, "Recuperação temporariamente indisponível. Tente novamente mais tarde.");
                return;
            }
        }
        base.OnActionExecuting(contexto);
    }

    /// <summary>
    /// Returns null when the feature is off, and each POST action turns that null into NotFound.
    /// </summary>
    private RecuperacaoSenha? Servico => IntegracaoF14.Habilitada(config, ambiente) ? HttpContext.RequestServices.GetRequiredService<RecuperacaoSenha>() : null;
    /// <summary>
    /// Client IP is passed to the service as the origin; a fixed placeholder is used when the
    /// connection has no remote address.
    /// </summary>
    private string Origem => HttpContext.Connection.RemoteIpAddress?.ToString() ?? "origem-nao-identificada";
    /// <summary>
    /// The purpose string isolates these payloads, so a string protected under any other purpose
    /// fails here with CryptographicException.
    /// </summary>
    private ITimeLimitedDataProtector Protetor => protecao.CreateProtector("GalsaRen.F14.Redefinicao.v1").ToTimeLimitedDataProtector();

    [HttpGet]
    public IActionResult Solicitar()
        => IntegracaoF14.Habilitada(config, ambiente) ? View() : NotFound();

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult Solicitar(string email)
    {
        var servico = Servico;
        if (servico is null) return NotFound();
        try
        {
            // A null email becomes an empty string; the returned Id goes back to the Codigo form
            // as desafio.
            var resultado = servico.Solicitar(email ?? "", Origem);
            ViewBag.Desafio = resultado.Id;
            ViewBag.Email = email ?? "";
            ViewBag.Mensagem = resultado.Mensagem;
            return View("Codigo");
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
        {
            ViewBag.Erro = "Não foi possível receber a solicitação. Tente novamente.";
            ViewBag.Email = email ?? "";
            return View();
        }
    }

    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult Codigo(Guid desafio, string email, string codigo)
    {
        var servico = Servico;
        if (servico is null) return NotFound();
        ViewBag.Desafio = desafio;
        ViewBag.Email = email ?? "";
        try
        {
            // Store errors fall through to the same generic message as a wrong code, so the reply
            // does not tell the two apart.
            if (servico.Verificar(desafio, email ?? "", codigo ?? "", Origem).Concluida)
            {
                // Carries id, email and code to the next step, and Redefinir receives that same
                // code, so the password form must be posted within the 2-minute lifetime.
                ViewBag.Permissao = Protetor.Protect(JsonSerializer.Serialize(new Permissao(desafio, email!, codigo!)), TimeSpan.FromMinutes(2));
                return View("NovaSenha");
            }
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException) { }
        ViewBag.Erro = "Não foi possível concluir. Confira os dados ou solicite um novo código.";
        return View();
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> NovaSenha(string permissao, string senha, string confirmarSenha)
    {
        var servico = Servico;
        if (servico is null) return NotFound();
        ViewBag.Permissao = permissao ?? "";
        try
        {
            // Unprotect throws CryptographicException for a tampered, foreign or expired payload;
            // that and JSON errors are caught below and end in the generic error.
            var dados = JsonSerializer.Deserialize<Permissao>(Protetor.Unprotect(permissao ?? ""));
            // If the confirmation differs, && short-circuits and Redefinir is never called.
            if (dados is not null && senha == confirmarSenha && servico.Redefinir(dados.Id, dados.Email, dados.Codigo, senha ?? "", Origem).Concluida)
            {
                // A successful reset also ends any "Cookies" session held by this browser.
                await HttpContext.SignOutAsync("Cookies");
                return View("Concluida");
            }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or SqliteException or IOException or InvalidOperationException) { }
        ViewBag.Erro = "Não foi possível redefinir. Confira a confirmação e use uma senha de 8 a 256 caracteres. Se necessário, solicite outro código.";
        return View();
    }
    /// <summary>
    /// Serialized into the protected permission and read back in NovaSenha, so its shape must match
    /// on both sides.
    /// </summary>
    private sealed record Permissao(Guid Id, string Email, string Codigo);
}
