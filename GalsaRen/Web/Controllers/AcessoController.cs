/*
 * Handles account setup, sign-in and sign-out for an installation tied to one licence tax ID, and
 * returns an anonymous install fingerprint. Tax IDs are reduced to digits by Documento before
 * every comparison, so formatted and bare input match. With no accounts, visitors are sent to
 * licence activation or to Configurar, which creates the single account from the licence's
 * document. Entrar then verifies the password and the licence document, issues the cookie, and
 * uses LicencaService to pick payment, activation or the requested page.
 */
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace GalsaRen.Web.Controllers;

public class AcessoController : Controller
{
    private readonly AppDbContext _context;
    private readonly LicencaService _licencaService;
    /// <summary>
    /// Creates the hash in ConfigurarPost and verifies it in Entrar.
    /// </summary>
    private readonly PasswordHasher<UsuarioAcesso> _passwordHasher = new();

    public AcessoController(AppDbContext context, LicencaService licencaService)
    {
        _context = context;
        _licencaService = licencaService;
    }

    /// <summary>
    /// Keeps only ASCII digits, and null gives an empty string, e.g. "12.345.678/0001-90" becomes
    /// "12345678000190" (14 digits).
    /// </summary>
    private static string Documento(string valor) => new(valor?.Where(char.IsAsciiDigit).ToArray() ?? []);

    [AllowAnonymous]
    [HttpGet]
    public IActionResult EstadoAplicacao()
    {
        // Normalising to an upper-case full path without trailing separators makes "C:\app\" and
        // "c:\APP" hash alike, giving a stable 64-character hex value per install folder.
        var caminho = Path.GetFullPath(AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(caminho));
        return Json(new { aplicacao = "GalsaRen", instalacao = Convert.ToHexString(bytes) });
    }

    [AllowAnonymous]
    [HttpGet]
    public async Task<IActionResult> Entrar(string? returnUrl = null)
    {
        // Before any account exists the login form is never shown.
        var existeUsuario = await _context.UsuariosAcesso.AnyAsync();
        if (!existeUsuario)
        {
            var licenca = await _licencaService.ObterAsync();
            return licenca == null ? RedirectToAction("Ativar", "Licenca") : RedirectToAction("Configurar");
        }

        ViewBag.ReturnUrl = returnUrl;
        return View();
    }

    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> Entrar()
    {
        // Fields are read straight from the form, and the tax ID is reduced to digits before
        // validation.
        var cpfCnpj = Documento(Request.Form["CpfCnpj"].ToString());
        var senha = Request.Form["Senha"].ToString();
        var returnUrl = Request.Form["ReturnUrl"].ToString();

        if (!DocumentoFiscalValidador.Valido(cpfCnpj))
        {
            ViewBag.Erro = "Informe um CPF/CNPJ válido.";
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        var licenca = await _licencaService.ObterAsync();
        // Taking at most two rows is enough to tell whether exactly one account exists.
        var usuarios = await _context.UsuariosAcesso.Take(2).ToListAsync();
        // Accounts created by Configurar hold the document in NomeUsuario, so both columns are
        // matched.
        var usuario = await _context.UsuariosAcesso
            .FirstOrDefaultAsync(u => u.CpfCnpj == cpfCnpj || u.NomeUsuario == cpfCnpj);

        // With one account whose NomeUsuario has neither 11 nor 14 digits, typing the licence's
        // document (e.g. "123.456.789-01" against licence "12345678901") selects that account even
        // though no column matches.
        if (usuario == null &&
            usuarios.Count == 1 &&
            licenca != null &&
            (cpfCnpj.Length is 11 or 14) &&
            Documento(licenca.CpfCnpj) == cpfCnpj &&
            (Documento(usuarios[0].NomeUsuario).Length is not (11 or 14)
                || Documento(usuarios[0].NomeUsuario) == cpfCnpj))
        {
            usuario = usuarios[0];
        }

        // Unknown account and wrong password give the same message; any result other than Failed
        // counts as a match.
        if (usuario == null || _passwordHasher.VerifyHashedPassword(usuario, usuario.SenhaHash, senha) == PasswordVerificationResult.Failed)
        {
            ViewBag.Erro = "CPF/CNPJ ou senha inválidos.";
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        // Even with a correct password, the typed document must equal the licence's when a licence
        // is installed.
        if (licenca != null && Documento(licenca.CpfCnpj) != cpfCnpj)
        {
            ViewBag.Erro = "Esta conta não corresponde ao documento da licença instalada.";
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        // The display name falls back to NomeUsuario when NomeRazaoSocial is empty.
        var identidade = new ClaimsIdentity(
            new[]
            {
                new Claim(ClaimTypes.NameIdentifier, usuario.Id.ToString()),
                new Claim(ClaimTypes.Name, usuario.NomeRazaoSocial.Length > 0 ? usuario.NomeRazaoSocial : usuario.NomeUsuario)
            },
            CookieAuthenticationDefaults.AuthenticationScheme);
        // The extra claim is added only when IntegracaoF14.Habilitada returns true for the current
        // configuration and environment.
        if (IntegracaoF14.Habilitada(
            HttpContext.RequestServices.GetRequiredService<IConfiguration>(),
            HttpContext.RequestServices.GetRequiredService<IHostEnvironment>()))
            identidade.AddClaim(new Claim(IntegracaoF14.ClaimCredencial, IntegracaoF14.Marca(usuario.SenhaHash)));
        // Sign-in happens before the licence check, so users with an unusable licence reach the
        // payment or activation pages already authenticated.
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(identidade));
        TempData["AvisarAniversariosLogin"] = true;

        var licencaValida = await _licencaService.PodeUsarAsync();
        if (!licencaValida)
        {
            // Payment is chosen only for an existing licence whose Tipo is not "PERMANENTE" and
            // whose ValidoAte has passed; any other unusable state goes to activation.
            return licenca != null &&
                   licenca.Tipo != "PERMANENTE" &&
                   licenca.ValidoAte.HasValue &&
                   licenca.ValidoAte.Value <= DateTime.Now
                ? RedirectToAction("Pagamento", "Licenca", new { novaSessao = true })
                : RedirectToAction("Ativar", "Licenca", new { novaSessao = true });
        }

        // Only local URLs are followed, e.g. "/Pacientes?x=1" becomes
        // "/Pacientes?x=1&novaSessao=true".
        if (!string.IsNullOrWhiteSpace(returnUrl) && Url.IsLocalUrl(returnUrl))
            return LocalRedirect(Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(returnUrl, "novaSessao", "true"));

        return RedirectToAction("Index", "Home", new { novaSessao = true });
    }

    [AllowAnonymous]
    [HttpGet]
    public async Task<IActionResult> Configurar()
    {
        if (await _context.UsuariosAcesso.AnyAsync())
            return RedirectToAction(nameof(Entrar));

        var licenca = await _licencaService.ObterAsync();
        if (licenca == null)
            return RedirectToAction("Ativar", "Licenca");

        return View();
    }

    [AllowAnonymous]
    [HttpPost]
    [ActionName("Configurar")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ConfigurarPost()
    {
        // Rechecked on POST so a posted form cannot add a second account once one exists.
        if (await _context.UsuariosAcesso.AnyAsync())
            return RedirectToAction(nameof(Entrar));

        var cpfCnpj = Documento(Request.Form["CpfCnpj"].ToString());
        var senha = Request.Form["Senha"].ToString();
        var confirmarSenha = Request.Form["ConfirmarSenha"].ToString();
        var licenca = await _licencaService.ObterAsync();

        if (!DocumentoFiscalValidador.Valido(cpfCnpj) || licenca == null || Documento(licenca.CpfCnpj) != cpfCnpj)
        {
            ViewBag.Erro = "Informe o CPF/CNPJ vinculado à licença.";
            return View();
        }

        if (senha.Length < 8)
        {
            ViewBag.Erro = "A senha deve ter pelo menos 8 caracteres.";
            return View();
        }

        if (senha != confirmarSenha)
        {
            ViewBag.Erro = "A confirmação da senha não confere.";
            return View();
        }

        // The document is stored in NomeUsuario, which the sign-in lookup also matches.
        var usuario = new UsuarioAcesso { NomeUsuario = cpfCnpj, CriadoEm = DateTime.Now };
        usuario.SenhaHash = _passwordHasher.HashPassword(usuario, senha);
        _context.UsuariosAcesso.Add(usuario);
        await _context.SaveChangesAsync();
        TempData["Sucesso"] = "Conta criada. Entre com seu CPF/CNPJ e senha.";
        // Account creation does not sign the user in.
        return RedirectToAction(nameof(Entrar));
    }

    [Authorize]
    [HttpGet]
    public IActionResult Sair() => View();

    [Authorize]
    [HttpPost]
    [ActionName("Sair")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SairComBackup()
    {
        // The backup at exit runs before the cookie is cleared; its message is shown on the
        // sign-in page.
        var saida = await HttpContext.RequestServices.GetRequiredService<ServicoBackupEncerramento>().PrepararSaidaAsync(HttpContext.RequestAborted);
        TempData["Sucesso"] = saida.Mensagem;
        return await FinalizarSaida();
    }

    [Authorize]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> FinalizarSaida()
    {
        // Clears the authentication cookie, and the redirect shows the login form because an
        // account already exists.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return RedirectToAction(nameof(Entrar));
    }
}
