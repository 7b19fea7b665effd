/*
 * Keeps three signed-in endpoints only to redirect every GET or POST to the Index action of
 * BackupController, so old links and forms reach the backup page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace GalsaRen.Web.Controllers;

[Authorize]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class RecuperacaoBackupController : Controller
{
    [HttpGet]
    public IActionResult Index()
    {
        return RedirectToAction("Index", "Backup");
    }

    /// <summary>
    /// Both POSTs still pass the antiforgery check, the "login" rate-limit policy and an 8 KiB body
    /// cap before the redirect is returned.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken, EnableRateLimiting("login"), RequestSizeLimit(8 * 1024)]
    public IActionResult Configurar()
    {
        return RedirectToAction("Index", "Backup");
    }

    [HttpPost, ValidateAntiForgeryToken, EnableRateLimiting("login"), RequestSizeLimit(8 * 1024)]
    public IActionResult Validar()
    {
        return RedirectToAction("Index", "Backup");
    }
}
