/*
 * Shows the terms of use and records a signed-in user's acceptance of them. Anonymous readers get
 * the same Aceitar view with a read-only flag. The GET Aceitar skips the page when the stored
 * version equals TermosUso.VersaoAtual and an acceptance time exists. The POST saves the UTC time,
 * the version and the client address, then redirects to a local return URL or to Home.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GalsaRen.Web.Data;

namespace GalsaRen.Web.Controllers
{
    [Authorize]
    public class TermosController : Controller
    {
        private readonly AppDbContext _banco;

        public TermosController(AppDbContext banco)
        {
            _banco = banco;
        }

        [AllowAnonymous]
        [HttpGet]
        public IActionResult Ler()
        {
            ViewBag.SomenteLeitura = true;
            return View("Aceitar");
        }

        [HttpGet]
        public async Task<IActionResult> Aceitar(string? returnUrl = null)
        {
            ViewBag.ReturnUrl = LocalUrl(returnUrl);
            var id = int.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
            var usuario = await _banco.UsuariosAcesso.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);
            // Both a matching version and a timestamp are required, so a user who accepted an
            // older version sees the page again.
            if (usuario?.TermosVersaoAceita == GalsaRen.Web.Services.TermosUso.VersaoAtual && usuario.TermosAceitosEm.HasValue)
                return RedirectToAction("Index", "Home");
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Aceitar(bool aceitou, string? returnUrl = null)
        {
            if (!aceitou)
            {
                ViewBag.Erro = "Para continuar, confirme que leu e aceita os termos de uso.";
                ViewBag.ReturnUrl = LocalUrl(returnUrl);
                return View();
            }
            var id = int.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
            var usuario = await _banco.UsuariosAcesso.FirstOrDefaultAsync(x => x.Id == id);
            // A signed-in identity with no matching row is sent back to authentication and nothing
            // is saved.
            if (usuario == null) return Challenge();
            usuario.TermosAceitosEm = DateTime.UtcNow;
            usuario.TermosVersaoAceita = GalsaRen.Web.Services.TermosUso.VersaoAtual;
            usuario.TermosAceitosIp = HttpContext.Connection.RemoteIpAddress?.ToString();
            await _banco.SaveChangesAsync();
            var destino = LocalUrl(returnUrl);
            return string.IsNullOrWhiteSpace(destino) ? RedirectToAction("Index", "Home") : LocalRedirect(destino);
        }

        /// <summary>
        /// A null or non-local return URL becomes null, so redirects stay on this site and fall
        /// back to Home.
        /// </summary>
        private string? LocalUrl(string? value) => Url.IsLocalUrl(value) ? value : null;
    }
}
