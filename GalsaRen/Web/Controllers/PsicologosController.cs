/*
 * Manages psychologist registrations: it lists them, shows the shared "Cadastro" form for creating
 * or editing, and saves after normalizing and validating the input. Saving requires a verified
 * email. Either the signed-in access user already has that email verified, or a ten-minute cache
 * flag was set by the two-step code flow (EnviarCodigo, then VerificarCodigo). When the license
 * service reports centralized registration, both code steps are handed to that service, and its
 * ticket is cached for Salvar to pass along. Synchronization with the license service runs before
 * SaveChangesAsync, so an InvalidOperationException there returns the form without saving.
 */
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System.Security.Claims;

namespace GalsaRen.Web.Controllers;

public sealed class PsicologosController(
    AppDbContext context,
    LicencaService licencas,
    CadastroVerificacaoService verificacao,
    IMemoryCache cache) : Controller
{
    private readonly PasswordHasher<Psicologo> _hasher = new();
    /// <summary>
    /// Lifetime of a pending code entry; it matches the ten minutes promised in EnviarCodigo's
    /// message.
    /// </summary>
    private static readonly TimeSpan PrazoCodigo = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Pending entry holds the lowercased email and a salted hash of the code, never the plain code
    /// itself.
    /// </summary>
    private sealed record VerificacaoPendente(string Email, string Hash, string Salt);

    public async Task<IActionResult> Index()
    {
        ViewBag.Licenca = await licencas.ObterAsync();
        var emailsVerificados = await context.UsuariosAcesso
            .AsNoTracking()
            .Where(x => x.EmailVerificado)
            .Select(x => x.Email)
            .ToListAsync();
        // Case-insensitive so the view finds a psychologist's email regardless of how its letters
        // are cased.
        ViewBag.EmailsVerificados = new HashSet<string>(emailsVerificados, StringComparer.OrdinalIgnoreCase);
        var psicologos = await context.Psicologos.OrderBy(x => x.Nome).ToListAsync();
        return View(psicologos);
    }

    [HttpGet]
    public async Task<IActionResult> Criar()
    {
        var form = new PsicologoForm();
        await PreencherLicencaAsync(form);
        return View("Cadastro", form);
    }

    [HttpGet]
    public async Task<IActionResult> Editar(int id)
    {
        var pessoa = await context.Psicologos.FindAsync(id);
        if (pessoa == null) return NotFound();
        // A missing or non-numeric NameIdentifier claim falls back to 0.
        var usuarioId = int.TryParse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var valor) ? valor : 0;
        var emailVerificado = await context.UsuariosAcesso
            .AsNoTracking()
            .AnyAsync(x => x.Id == usuarioId && x.EmailVerificado && x.Email == pessoa.Email);
        var form = new PsicologoForm
        {
            Id = pessoa.Id,
            Documento = pessoa.Documento,
            Nome = pessoa.Nome,
            Crp = pessoa.Crp,
            Telefone1 = pessoa.Telefone1,
            Telefone2 = pessoa.Telefone2,
            Email = pessoa.Email,
            LembreteSenha = pessoa.LembreteSenha,
            EmailJaVerificado = emailVerificado
        };
        await PreencherLicencaAsync(form);
        return View("Cadastro", form);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Salvar(PsicologoForm form)
    {
        // Normalizing first means validation and the duplicate lookup see the stored form, e.g.
        // "123.456.789-09" becomes "12345678909".
        form.Documento = Digitos(form.Documento);
        form.Nome = (form.Nome ?? string.Empty).Trim();
        form.Crp = (form.Crp ?? string.Empty).Trim();
        form.Telefone1 = NormalizarTelefone(form.Telefone1);
        // A blank second phone stays empty, skips validation below, and is stored as null.
        form.Telefone2 = string.IsNullOrWhiteSpace(form.Telefone2) ? string.Empty : NormalizarTelefone(form.Telefone2);
        form.Email = (form.Email ?? string.Empty).Trim();
        form.LembreteSenha = string.IsNullOrWhiteSpace(form.LembreteSenha) ? null : form.LembreteSenha.Trim();

        // Id > 0 means edit; an unknown id returns 404 before any validation runs.
        var existente = form.Id > 0 ? await context.Psicologos.FindAsync(form.Id) : null;
        if (form.Id > 0 && existente == null) return NotFound();
        if (!DocumentoFiscalValidador.Valido(form.Documento))
            ModelState.AddModelError(nameof(form.Documento), "CPF/CNPJ inválido.");
        // Accepts lengths 2 through 120 inclusive.
        if (form.Nome.Length is < 2 or > 120)
            ModelState.AddModelError(nameof(form.Nome), "Informe um nome de até 120 caracteres.");
        if (form.Crp.Length > 20)
            ModelState.AddModelError(nameof(form.Crp), "O CRP aceita até 20 caracteres ou pode ficar vazio.");
        if (!TelefoneValido(form.Telefone1)) ModelState.AddModelError(nameof(form.Telefone1), "Informe o código do país e o telefone completo.");
        if (!string.IsNullOrEmpty(form.Telefone2) && !TelefoneValido(form.Telefone2)) ModelState.AddModelError(nameof(form.Telefone2), "Informe o código do país e o telefone completo ou deixe vazio.");
        // Excludes the record being edited so keeping its own document is not a duplicate.
        if (await context.Psicologos.AnyAsync(x => x.Documento == form.Documento && x.Id != form.Id))
            ModelState.AddModelError(nameof(form.Documento), "Este CPF/CNPJ já está cadastrado.");
        var senhaInformada = !string.IsNullOrEmpty(form.Senha);
        // A password is mandatory only on create; on edit a blank password leaves SenhaHash
        // untouched.
        if (existente == null && !senhaInformada) ModelState.AddModelError(nameof(form.Senha), "Defina uma senha para o cadastro.");
        if (senhaInformada && form.Senha.Length < 8) ModelState.AddModelError(nameof(form.Senha), "A senha deve ter pelo menos 8 caracteres.");
        if (senhaInformada && !string.Equals(form.Senha, form.ConfirmarSenha, StringComparison.Ordinal))
            ModelState.AddModelError(nameof(form.ConfirmarSenha), "A confirmação não corresponde à senha.");
        if (form.LembreteSenha?.Length > 120) ModelState.AddModelError(nameof(form.LembreteSenha), "O lembrete aceita até 120 caracteres.");
        var usuarioAtualId = int.TryParse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var valorAtual) ? valorAtual : 0;
        var emailJaVerificadoDoUsuario = await context.UsuariosAcesso
            .AsNoTracking()
            .AnyAsync(x => x.Id == usuarioAtualId && x.EmailVerificado && x.Email == form.Email);
        // A new record always counts as a changed email; edits compare ignoring case.
        var emailMudou = existente == null || !string.Equals(existente.Email, form.Email, StringComparison.OrdinalIgnoreCase);
        // The key uses the lowercased email, matching the key VerificarCodigo writes after
        // lowercasing its input.
        var emailVerificado = emailJaVerificadoDoUsuario || (cache.TryGetValue($"psicologo-email-verificado:{form.Email.ToLowerInvariant()}", out bool cacheVerificado) && cacheVerificado);
        if (!emailVerificado) ModelState.AddModelError(nameof(form.Email), "Envie e confirme o código do e-mail.");
        if (!ModelState.IsValid)
        {
            // Carries the verification state back into the form so a re-render does not ask for
            // the code again.
            form.EmailJaVerificado = emailVerificado;
            await PreencherLicencaAsync(form);
            return View("Cadastro", form);
        }

        var pessoa = existente ?? new Psicologo { CriadoEm = DateTime.Now };
        var documentoAnterior = pessoa.Documento;
        pessoa.Documento = form.Documento; pessoa.Nome = form.Nome; pessoa.Crp = form.Crp;
        // Phone verification survives only if the old phone was verified and, once normalized,
        // equals the new one; otherwise, including on create, it resets to false.
        var telefoneManteveVerificado = existente != null && existente.Telefone1Verificado && NormalizarTelefone(existente.Telefone1) == form.Telefone1;
        pessoa.Telefone1 = form.Telefone1;
        pessoa.Telefone1Verificado = telefoneManteveVerificado;
        pessoa.Telefone2 = string.IsNullOrEmpty(form.Telefone2) ? null : form.Telefone2; pessoa.Email = form.Email; pessoa.LembreteSenha = form.LembreteSenha;
        // The hash is computed against the entity, which must already be assigned above.
        if (senhaInformada) pessoa.SenhaHash = _hasher.HashPassword(pessoa, form.Senha);
        if (existente == null) context.Psicologos.Add(pessoa);
        try
        {
            // Synchronization runs only for a numeric user claim; it receives the document from
            // before this edit and the cached ticket, which is null outside the centralized flow.
            if (int.TryParse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var usuarioSincronizacaoId))
                await licencas.SincronizarPsicologoAsync(
                    pessoa,
                    documentoAnterior,
                    usuarioSincronizacaoId,
                    senhaInformada,
                    cache.Get<string>($"psicologo-email-ticket:{form.Email.ToLowerInvariant()}"));
        }
        catch (InvalidOperationException ex)
        {
            // The service's message is shown as a form-level error.
            ModelState.AddModelError(string.Empty, ex.Message);
            await PreencherLicencaAsync(form);
            return View("Cadastro", form);
        }

        // Persists only after synchronization succeeded.
        await context.SaveChangesAsync();
        // The verified flag is consumed only when the email changed; an unchanged email on edit
        // leaves any flag to expire on its own.
        if (emailMudou) cache.Remove($"psicologo-email-verificado:{form.Email.ToLowerInvariant()}");
        TempData["Sucesso"] = existente == null ? "Psicólogo cadastrado." : "Cadastro atualizado.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken, EnableRateLimiting("cadastro")]
    public async Task<IActionResult> EnviarCodigo(string email)
    {
        // Lowercasing keeps the cache keys and the later comparison in VerificarCodigo consistent.
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        // 254 characters is the cap checked before address parsing.
        if (email.Length > 254 || !System.Net.Mail.MailAddress.TryCreate(email, out _))
            return BadRequest(new { erro = "Informe um e-mail válido antes de enviar o código." });
        if (licencas.CadastroCentralizado)
        {
            var central = await licencas.CodigoEmailCentralAsync(email, null);
            // Centralized mode has no local pending entry, so Guid.Empty is returned; a failed
            // central call maps to 503.
            return central.Valido ? Json(new { id = Guid.Empty, mensagem = central.Mensagem }) : StatusCode(StatusCodes.Status503ServiceUnavailable, new { erro = central.Mensagem });
        }

        var codigo = verificacao.GerarCodigo();
        // 16 random bytes give a 32-character hex salt.
        var salt = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var id = Guid.NewGuid();
        // Stored before sending so the entry exists when the user replies; it is removed below if
        // sending fails.
        cache.Set(ChaveCodigo(id), new VerificacaoPendente(email, verificacao.HashCodigo(codigo, salt), salt), PrazoCodigo);
        try
        {
            await verificacao.EnviarCodigoEmailAsync(email, codigo);
            return Json(new { id, mensagem = "Código enviado para o e-mail. Ele expira em 10 minutos." });
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
        {
            cache.Remove(ChaveCodigo(id));
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { erro = "Não foi possível enviar o código agora." });
        }
    }

    [HttpPost, ValidateAntiForgeryToken, EnableRateLimiting("cadastro")]
    public async Task<IActionResult> VerificarCodigo(Guid id, string email, string codigo)
    {
        email = (email ?? string.Empty).Trim().ToLowerInvariant();
        if (licencas.CadastroCentralizado)
        {
            var central = await licencas.CodigoEmailCentralAsync(email, codigo ?? "");
            if (!central.Valido) return BadRequest(new { erro = central.Mensagem });
            // The flag and ticket share the same ten-minute life; Salvar reads both.
            cache.Set($"psicologo-email-verificado:{email}", true, TimeSpan.FromMinutes(10));
            cache.Set($"psicologo-email-ticket:{email}", central.Ticket, TimeSpan.FromMinutes(10));
            return Json(new { mensagem = central.Mensagem });
        }
        // A missing entry, an expired entry and an entry issued for another email all get the same
        // reply.
        if (!cache.TryGetValue(ChaveCodigo(id), out VerificacaoPendente? pendente) || pendente == null || !string.Equals(pendente.Email, email, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { erro = "Código expirado. Envie outro código." });
        if (!verificacao.CodigoConfere(codigo ?? string.Empty, pendente.Hash, pendente.Salt))
            return BadRequest(new { erro = "Código incorreto." });
        // Removing the entry after success makes each code single-use; a wrong code leaves it, so
        // retries stay possible until expiry under the "cadastro" rate limit.
        cache.Remove(ChaveCodigo(id));
        cache.Set($"psicologo-email-verificado:{email}", true, TimeSpan.FromMinutes(10));
        return Json(new { mensagem = "E-mail verificado." });
    }

    private async Task PreencherLicencaAsync(PsicologoForm form)
    {
        var licenca = await licencas.ObterAsync();
        // With no license, validity is null and the access key is empty.
        form.ValidadeCopia = licenca?.ValidoAte;
        form.ChaveAcesso = licenca?.Chave ?? string.Empty;
    }
    /// <summary>
    /// Keeps ASCII digits only; null yields an empty string.
    /// </summary>
    private static string Digitos(string valor) => new((valor ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
    private static string NormalizarTelefone(string valor) => FormatacaoCadastro.NormalizarTelefone(valor);
    /// <summary>
    /// Adds a 13-character cap on top of the shared phone rule.
    /// </summary>
    private static bool TelefoneValido(string telefone) => telefone.Length <= 13 && FormatacaoCadastro.TelefoneValido(telefone);
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    private static string ChaveCodigo(Guid id) => "psicologo-codigo:" + id.ToString("N");
    private static string ChaveTelefoneVerificado(string telefone) => "psicologo-verificado:" + telefone;
}
