/*
 * Exposes acquire, heartbeat and release endpoints for a single-window lock keyed by an
 * identifier, delegating to ControleJanelaUnica. Acquire and renew answer 204 on success and 409
 * otherwise, and release always answers 204. Every endpoint answers 404 unless
 * GalsaRen:InicializacaoEstavel is true and the caller is on loopback.
 */
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GalsaRen.Web.Controllers;

[AllowAnonymous, AutoValidateAntiforgeryToken, Route("__galsaren/janela")]
public sealed class JanelaUnicaController(
    ControleJanelaUnica controle,
    Microsoft.Extensions.Configuration.IConfiguration configuracao) : Controller
{
    private readonly ControleJanelaUnica _controle = controle;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuracao = configuracao;

    [HttpPost("adquirir")]
    public IActionResult Adquirir([FromForm] string? identificador)
    {
        if (!LocalEstavel()) return NotFound();
        return _controle.Adquirir(identificador) ? NoContent() : Conflict();
    }

    [HttpPost("pulso")]
    public IActionResult Pulso([FromForm] string? identificador)
    {
        if (!LocalEstavel()) return NotFound();
        return _controle.Renovar(identificador) ? NoContent() : Conflict();
    }

    [HttpPost("liberar")]
    public IActionResult Liberar([FromForm] string? identificador)
    {
        if (!LocalEstavel()) return NotFound();
        _controle.Liberar(identificador); return NoContent();
    }

    /// <summary>
    /// A missing setting reads as false, and a connection without a remote address fails the check.
    /// </summary>
    private bool LocalEstavel() =>
        _configuracao.GetValue<bool>("GalsaRen:InicializacaoEstavel") &&
        HttpContext.Connection.RemoteIpAddress is { } origem &&
        System.Net.IPAddress.IsLoopback(origem);
}
