/*
 * Runs licensing from the web interface: a first-run sign-up that turns a confirmed e-mail code
 * into a trial licence and a local login account, activation with an existing key, and Pix
 * renewal. The e-mail confirmation state lives only in IMemoryCache, under keys built from the
 * lowercased address. So EnviarCodigoEmail, then ValidarCodigoEmail, then IniciarTeste must reach
 * the same process within each entry's expiry. When LicencaService.CadastroCentralizado is set,
 * the licence server issues and checks the codes, and the cache holds the server's ticket instead
 * of a local hash. Most actions first check whether a local user or licence exists, and send
 * anonymous visitors to the login page once the installation is set up.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Net.Mail;
using GalsaRen.Contratos.Comercial;
using Microsoft.AspNetCore.RateLimiting;

namespace GalsaRen.Web.Controllers;

/// <summary>
/// Every dependency except configuration and logging is required. Missing configuration leaves the
/// flag below false, and a missing logger silences the error logging in IniciarTeste.
/// </summary>
public class LicencaController(
    LicencaService licencaService,
    AppDbContext banco,
    CadastroVerificacaoService cadastroVerificacao,
    IMemoryCache cache,
    ControleDocumentosLegais documentosLegais,
    Microsoft.Extensions.Configuration.IConfiguration? configuracao = null,
    ILogger<LicencaController>? logger = null) : Controller
{
    private readonly LicencaService _licencaService = licencaService;
    private readonly AppDbContext _banco = banco;
    private readonly CadastroVerificacaoService _cadastroVerificacao = cadastroVerificacao;
    private readonly IMemoryCache _cache = cache;
    private readonly bool _somenteEssencial = configuracao?.GetValue<bool>("Comercial:SomenteEssencial") ?? false;
    private readonly ILogger<LicencaController>? _logger = logger;
    private readonly ControleDocumentosLegais _documentosLegais = documentosLegais;

    [AllowAnonymous]
    [HttpGet]
    public async Task<IActionResult> Ativar()
    {
        // Once any local account exists, only a signed-in user may see the activation page. Before
        // that, the page is open so the first sign-up can take place.
        if (User.Identity?.IsAuthenticated != true && await _banco.UsuariosAcesso.AnyAsync()) return RedirectToAction("Entrar", "Acesso");

        var licenca = await _licencaService.ObterAsync();
        ViewBag.CadastroExistente = await _banco.UsuariosAcesso.AnyAsync();
        ViewBag.PossuiLicenca = licenca is not null;
        ViewBag.PodeRenovar = licenca is not null && licenca.Tipo != "PERMANENTE";

        // A licence that can already be used has nothing to activate, so the user is sent onward:
        // home when signed in, login otherwise.
        if (await _licencaService.PodeUsarAsync())
            return User.Identity?.IsAuthenticated == true ? RedirectToAction("Index", "Home") : RedirectToAction("Entrar", "Acesso");
        return View();
    }

    [Authorize]
    [HttpGet]
    public async Task<IActionResult> Pagamento()
    {
        var licenca = await _licencaService.ObterAsync();
        if (licenca is null) return RedirectToAction(nameof(Ativar));
        // Permanent licences are never renewed, so the payment page is skipped for them.
        if (licenca.Tipo == "PERMANENTE") return RedirectToAction("Index", "Home");
        ViewBag.DataExpiracao = licenca.ValidoAte;
        PrepararPrevisoes(licenca.ValidoAte);
        // The first stored account e-mail pre-fills the form, and is null when no account exists.
        ViewBag.Email = await _banco.UsuariosAcesso.Select(u => u.Email).FirstOrDefaultAsync();
        return View();
    }

    [Authorize]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Pagamento(string? email, string plano = "ESSENCIAL", int quantidade = 1)
    {
        var licenca = await _licencaService.ObterAsync();
        if (licenca is null) return RedirectToAction(nameof(Ativar));
        ViewBag.DataExpiracao = licenca.ValidoAte;
        // The forecasts are prepared before validation, because every error branch below
        // re-renders the same view and needs them.
        PrepararPrevisoes(licenca.ValidoAte, quantidade);
        ViewBag.Email = email;
        if (email?.Length > 254 || !MailAddress.TryCreate(email, out _))
        {
            ViewBag.Erro = "Informe um e-mail válido de até 254 caracteres.";
            return View();
        }
        if (!string.Equals(plano, "ESSENCIAL", StringComparison.Ordinal))
        {
            ViewBag.Erro = "O plano disponível para contratação é o Essencial de R$ 39,90 mensais.";
            return View();
        }
        if (quantidade is < 1 or > 24)
        {
            ViewBag.Erro = "Escolha entre 1 e 24 meses.";
            return View();
        }
        // An approved result means the charge needed no QR code, so the user goes straight home.
        var resultado = await _licencaService.CriarPixAsync(email ?? "", "ESSENCIAL", quantidade);
        if (resultado.Aprovado) return RedirectToAction("Index", "Home");
        if (string.IsNullOrWhiteSpace(resultado.PagamentoId) || string.IsNullOrWhiteSpace(resultado.QrCode))
        {
            ViewBag.Erro = resultado.Mensagem ?? "Não foi possível gerar o Pix.";
            return View();
        }
        // The charge from the service is cross-checked against the locally computed progressive
        // price before any QR code is shown. Valor is parsed with pt-BR rules, so a comma is the
        // decimal mark: an expected TotalCentavos of 3990 requires the string to read 39,90. Any
        // mismatch in month count or amount drops the charge and shows an error.
        var esperado = GalsaRen.Contratos.Comercial.CalculosMensais.ComprarEssencialProgressivo(quantidade);
        if (resultado.Quantidade != esperado.Quantidade || !decimal.TryParse(resultado.Valor, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out var valorRetornado) || valorRetornado != esperado.TotalCentavos / 100m)
        {
            ViewBag.Erro = "A cobrança retornada não corresponde ao período selecionado. Nenhum QR Code foi apresentado; tente gerar uma nova cobrança.";
            return View();
        }
        return View(resultado);
    }

    /// <summary>
    /// Builds 24 expiry forecasts, one for each possible number of months. Each is counted from the
    /// current expiry if that is still in the future, and from now otherwise. AddMonths clamps to
    /// the end of the month, so a base on the 31st plus one month into a 30-day month gives the
    /// 30th. A quantity outside 1 to 24 falls back to 1 for preselection.
    /// </summary>
    private void PrepararPrevisoes(DateTime? vencimentoAtual, int quantidade = 1)
    {
        var hoje = DateTime.Now;
        var baseVigencia = vencimentoAtual.HasValue && vencimentoAtual.Value > hoje ? vencimentoAtual.Value : hoje;
        ViewBag.Quantidade = quantidade is >= 1 and <= 24 ? quantidade : 1;
        ViewBag.PrevisoesVencimento = Enumerable.Range(1, 24)
            .Select(meses => baseVigencia.AddMonths(meses).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
    }

    [Authorize]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ConferirPagamento(string pagamentoId)
    {
        // Returns the service's status for the given payment ID as JSON.
        var resultado = await _licencaService.ConsultarPixAsync(pagamentoId);
        return Json(resultado);
    }

    [AllowAnonymous]
    [HttpGet]
    public async Task<IActionResult> VerificarDuplicidade(string campo, string valor)
    {
        // Answers whether a value already belongs to a stored account. CPF/CNPJ is compared by
        // digits only, e-mail case-insensitively, and the phone number after normalisation. An
        // unknown field name always answers false.
        valor = (valor ?? "").Trim();
        bool existe = campo switch {
            "cpf" => await _banco.UsuariosAcesso.AnyAsync(x => x.CpfCnpj == new string((valor ?? "").Where(char.IsAsciiDigit).ToArray())),
            "email" => await _banco.UsuariosAcesso.AnyAsync(x => x.Email.ToLower() == (valor ?? "").ToLower()),
            "celular" => await _banco.UsuariosAcesso.AnyAsync(x => x.Celular == NormalizarTelefone(valor ?? "")),
            _ => false
        };
        return Json(new { existe });
    }
    
    /// <summary>
    /// Returns the normalised digits only when they are at most 13 long and the raw input passes
    /// FormatacaoCadastro.TelefoneValido. Otherwise it returns an empty string, which IniciarTeste
    /// then rejects as a missing phone number.
    /// </summary>
    private static string NormalizarTelefone(string valor)
    {
        var numero = FormatacaoCadastro.NormalizarTelefone(valor);
        return numero.Length <= 13 && FormatacaoCadastro.TelefoneValido(valor) ? numero : string.Empty;
    }

    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("cadastro")]
    public async Task<IActionResult> EnviarCodigoEmail(string email)
    {
        email = (email ?? "").Trim();
        if (email.Length > 254 || !MailAddress.TryCreate(email, out _)) return BadRequest(new { mensagem = "Informe um e-mail válido." });
        // In centralised mode the server sends the code, and a failure is reported as 503 with the
        // server's message.
        if (_licencaService.CadastroCentralizado)
        {
            var resultado = await _licencaService.CodigoEmailCentralAsync(email, null);
            if (!resultado.Valido) return StatusCode(StatusCodes.Status503ServiceUnavailable, new { mensagem = resultado.Mensagem });
            return Json(new { mensagem = resultado.Mensagem });
        }
        // The code is stored only as a salted hash, with a fresh 16-byte random salt written as 32
        // hex characters. The pair is kept as [hash, salt] for 10 minutes under the lowercased
        // address. Sending again overwrites the entry, so any earlier code stops working.
        var codigo = _cadastroVerificacao.GerarCodigo();
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The entry is written before sending so that a quick reply can already be checked. If the
        // send fails, it is removed again, so no unsent code stays valid.
        _cache.Set($"cadastro-email:{email.ToLowerInvariant()}", new[] { _cadastroVerificacao.HashCodigo(codigo, salt), salt }, TimeSpan.FromMinutes(10));
        try
        {
            await _cadastroVerificacao.EnviarCodigoEmailAsync(email, codigo);
            return Json(new { mensagem = "Código enviado para o e-mail. Ele expira em 10 minutos." });
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERRO SMTP: " + ex);
            _cache.Remove($"cadastro-email:{email.ToLowerInvariant()}");
            return StatusCode(StatusCodes.Status500InternalServerError, new { mensagem = "Não foi possível enviar o código por e-mail." });
        }
    }

    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("cadastro")]
    public async Task<IActionResult> ValidarCodigoEmail(string email, string codigo)
    {
        // The address is lowercased here to match the cache key that EnviarCodigoEmail wrote with
        // ToLowerInvariant.
        email = (email ?? "").Trim().ToLowerInvariant(); codigo = (codigo ?? "").Trim();
        if (_licencaService.CadastroCentralizado)
        {
            var resultado = await _licencaService.CodigoEmailCentralAsync(email, codigo);
            if (!resultado.Valido || string.IsNullOrEmpty(resultado.Ticket)) return BadRequest(new { mensagem = resultado.Mensagem });
            // The server's ticket is cached for 15 minutes and later passed to IniciarTesteAsync
            // as proof of confirmation.
            _cache.Set($"cadastro-email-validado:{email}", resultado.Ticket, TimeSpan.FromMinutes(15));
            return Json(new { valido = true, mensagem = resultado.Mensagem });
        }
        // The entry must be the two-element [hash, salt] array written by EnviarCodigoEmail. A
        // missing entry is reported as expired.
        if (!_cache.TryGetValue($"cadastro-email:{email}", out string[]? informados) || informados is null || informados.Length != 2)
            return BadRequest(new { mensagem = "Código expirado. Envie um novo código." });
        if (!_cadastroVerificacao.CodigoConfere(codigo, informados[0], informados[1])) return BadRequest(new { mensagem = "Código inválido." });
        // On success a boolean flag replaces the pending code, and the code is removed so it
        // cannot be used a second time. In local mode IniciarTeste reads this flag; in centralised
        // mode it reads a string ticket under the same key.
        _cache.Set($"cadastro-email-validado:{email}", true, TimeSpan.FromMinutes(15));
        _cache.Remove($"cadastro-email:{email}");
        return Json(new { valido = true, mensagem = "E-mail validado com sucesso." });
    }

    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("cadastro")]
    public async Task<IActionResult> IniciarTeste(string nomeTitular, string cpf, string crp, string telefone, string email, string senha, string confirmarSenha, bool aceitouTermos)
    {
        // Sign-up is refused once an account or a licence exists, so one installation can hold
        // only one first registration.
        if (await _banco.UsuariosAcesso.AnyAsync() && User.Identity?.IsAuthenticated != true) return RedirectToAction("Entrar", "Acesso");
        if (await _licencaService.ObterAsync() is not null) return RedirectToAction("Entrar", "Acesso");

        // The submitted values are echoed back so the Ativar view can redisplay them after any
        // validation error below.
        ViewBag.CadastroNome = nomeTitular; ViewBag.CadastroCpf = cpf; ViewBag.CadastroCrp = crp; ViewBag.CadastroTelefone = telefone; ViewBag.CadastroEmail = email;
        // In local mode, an incomplete e-mail setup throws InvalidOperationException, and its
        // message is shown as the error.
        try { if (!_licencaService.CadastroCentralizado) _cadastroVerificacao.ValidarConfiguracaoCadastro(); }
        catch (InvalidOperationException ex) { ViewBag.Erro = ex.Message; return View(nameof(Ativar)); }
        var documento = new string((cpf ?? "").Where(char.IsAsciiDigit).ToArray());
        telefone = NormalizarTelefone(telefone);
        var crpLimpo = (crp ?? "").Trim();
        // The check runs after normalisation, so a phone number rejected by NormalizarTelefone
        // arrives here empty and counts as missing.
        if (string.IsNullOrWhiteSpace(nomeTitular) || string.IsNullOrWhiteSpace(cpf) || string.IsNullOrWhiteSpace(telefone) || string.IsNullOrWhiteSpace(email)) { ViewBag.Erro = "Campos obrigatórios não preenchidos. Informe nome, CPF/CNPJ, telefone e e-mail. O CRP é opcional."; return View(nameof(Ativar)); }
        if (nomeTitular.Trim().Length > 120) { ViewBag.Erro = "Nome inválido. Informe até 120 caracteres."; return View(nameof(Ativar)); }
        if (!DocumentoFiscalValidador.Valido(documento)) { ViewBag.Erro = "CPF/CNPJ inválido. Confira os dígitos e tente novamente."; return View(nameof(Ativar)); }
        if (telefone.Length < 7 || telefone.Length > 13 || telefone.StartsWith('0')) { ViewBag.Erro = "Telefone inválido. Informe o número completo com DDD."; return View(nameof(Ativar)); }
        if (crpLimpo.Length > 20) { ViewBag.Erro = "CRP inválido. Informe até 20 caracteres ou deixe o campo vazio."; return View(nameof(Ativar)); }
        if (email.Length > 254 || !MailAddress.TryCreate(email, out _)) { ViewBag.Erro = "E-mail inválido. Corrija o endereço, envie um novo código e confirme-o."; return View(nameof(Ativar)); }
        // CPF/CNPJ, e-mail and phone are checked together, and any single match blocks the
        // sign-up.
        if (await _banco.UsuariosAcesso.AnyAsync(x => x.CpfCnpj == documento || x.Email.ToLower() == email.Trim().ToLower() || x.Celular == telefone)) { ViewBag.Erro = "CPF/CNPJ, e-mail ou celular já cadastrado."; return View(nameof(Ativar)); }
        if (string.IsNullOrEmpty(senha) || senha.Length < 8) { ViewBag.Erro = "Senha inválida. Informe pelo menos 8 caracteres."; return View(nameof(Ativar)); }
        if (senha != confirmarSenha) { ViewBag.Erro = "As senhas estão divergentes. Digite novamente a senha e a confirmação."; return View(nameof(Ativar)); }
        if (!aceitouTermos) { ViewBag.Erro = "É necessário aceitar os Termos de Uso."; return View(nameof(Ativar)); }
        var emailNormalizado = (email ?? "").Trim().ToLowerInvariant();
        // The e-mail must have been confirmed through ValidarCodigoEmail for this exact lowercased
        // address within the last 15 minutes.
        var codigoCentral = _licencaService.CadastroCentralizado ? _cache.Get<string>($"cadastro-email-validado:{emailNormalizado}") : null;
        var emailValidado = _licencaService.CadastroCentralizado
            ? !string.IsNullOrEmpty(codigoCentral)
            : _cache.TryGetValue($"cadastro-email-validado:{emailNormalizado}", out bool validado) && validado;
        if (!emailValidado) { ViewBag.Erro = "E-mail não verificado. Envie o código, informe os quatro dígitos recebidos e clique em Validar antes de concluir."; return View(nameof(Ativar)); }
        ViewBag.EmailValidado = true;
        // The transaction is opened before contacting the server. A rejected response returns
        // without committing, and disposing the transaction through await using then rolls it
        // back.
        await using var transacao = await _banco.Database.BeginTransactionAsync();
        ResultadoValidacaoLicenca resposta;
        try { resposta = await _licencaService.IniciarTesteAsync(nomeTitular.Trim(), documento, telefone, emailNormalizado, codigoCentral); }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Falha inesperada ao consultar o servidor durante o cadastro inicial.");
            await transacao.RollbackAsync(); ViewBag.Erro = "Não foi possível consultar o servidor de licenças. O cadastro não foi concluído; verifique sua conexão e tente novamente. Se persistir, contate o suporte."; return View(nameof(Ativar));
        }
        if (!resposta.Valida) { ViewBag.Erro = resposta.Mensagem ?? "Não foi possível criar a licença de teste."; return View(nameof(Ativar)); }
        var usuario = new UsuarioAcesso { NomeUsuario = documento, CpfCnpj = documento, Crp = crpLimpo, NomeRazaoSocial = nomeTitular.Trim(), Celular = telefone, Email = emailNormalizado, EmailVerificado = emailValidado };
        // The hash is computed against a temporary user that carries only NomeUsuario. The same
        // hash is then copied to the Psicologo record, so both rows hold one password.
        usuario.SenhaHash = new PasswordHasher<UsuarioAcesso>().HashPassword(new UsuarioAcesso { NomeUsuario = documento }, senha);
        usuario.CriadoEm = DateTime.Now; usuario.TermosAceitosEm = DateTime.UtcNow; usuario.TermosVersaoAceita = "2026-09-v1";
        usuario.TermosAceitosIp = HttpContext.Connection.RemoteIpAddress?.ToString();
        _banco.UsuariosAcesso.Add(usuario);
        _banco.Psicologos.Add(new Psicologo { Documento = documento, Nome = nomeTitular.Trim(), Crp = crpLimpo, Telefone1 = telefone, Telefone1Verificado = false, Email = emailNormalizado, SenhaHash = usuario.SenhaHash, CriadoEm = DateTime.Now });
        // SaveChangesAsync runs first because it fills in usuario.Id, which
        // RegistrarCadastroInicialAsync needs. The commit comes only after both calls succeed.
        try { await _banco.SaveChangesAsync(); await _documentosLegais.RegistrarCadastroInicialAsync(usuario.Id, aceitouTermos); await transacao.CommitAsync(); }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Falha ao persistir localmente o cadastro inicial já confirmado pelo servidor.");
            // Clearing the change tracker after the rollback discards the pending user and
            // Psicologo entities, so a retry on this context does not insert them twice.
            await transacao.RollbackAsync(); _banco.ChangeTracker.Clear();
            ViewBag.Erro = "O servidor confirmou o cadastro, mas não foi possível salvá-lo neste computador. Tente novamente para recuperar o mesmo acesso, sem criar outro período gratuito. Se persistir, contate o suporte.";
            return View(nameof(Ativar));
        }
        // The confirmation flag is used up, so a second sign-up needs a new code.
        _cache.Remove($"cadastro-email-validado:{emailNormalizado}");
        // The cookie identifies the session by the new account's Id, and the account name is the
        // CPF/CNPJ digits.
        var claims = new[] { new Claim(ClaimTypes.NameIdentifier, usuario.Id.ToString()), new Claim(ClaimTypes.Name, usuario.NomeUsuario) };
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
        TempData["Sucesso"] = "Cadastro realizado e licença de teste validada com sucesso. Bem-vindo ao Eu, Psi!";
        TempData["AvisarAniversariosLogin"] = true;
        return RedirectToAction("Index", "Home", new { novaSessao = true });
    }

    [AllowAnonymous]
    [HttpGet]
    public IActionResult ConfirmarCadastro(Guid id)
    {
        // Shows the confirmation form for a pending sign-up. The TempData code is present only
        // when something earlier stored it for this request.
        ViewBag.CadastroId = id;
        ViewBag.CodigoEmailTeste = TempData["CodigoEmailTeste"] as string;
        return View();
    }

    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("cadastro")]
    public async Task<IActionResult> ConfirmarCadastro(Guid id, string codigoEmail)
    {
        var pendente = await _banco.CadastrosPendentes.FirstOrDefaultAsync(x => x.Id == id);
        // An expired pending record, or one with five or more failed attempts, is deleted, so the
        // user has to start the sign-up again.
        if (pendente is null || pendente.ExpiraEmUtc <= DateTime.UtcNow || pendente.Tentativas >= 5)
        {
            if (pendente is not null) { _banco.Remove(pendente); await _banco.SaveChangesAsync(); }
            ViewBag.Erro = "Os códigos expiraram ou excederam as tentativas. Inicie o cadastro novamente.";
            return View();
        }
        if (!_cadastroVerificacao.CodigoConfere(codigoEmail ?? "", pendente.CodigoEmailHash, pendente.CodigoSalt))
        {
            // Each wrong code is counted and saved at once. After the fifth failure, Tentativas is
            // 5, so the next post hits the deletion branch above.
            pendente.Tentativas++; await _banco.SaveChangesAsync(); ViewBag.CadastroId = id;
            ViewBag.Erro = $"O código de e-mail não confere. Tentativa {pendente.Tentativas} de 5.";
            return View();
        }
        // This runs again after the code check, so a sign-up that finished elsewhere in the
        // meantime is not repeated.
        if (await _banco.UsuariosAcesso.AnyAsync() || await _licencaService.ObterAsync() is not null) return RedirectToAction("Entrar", "Acesso");
        await using var transacao = await _banco.Database.BeginTransactionAsync();
        // No central ticket is passed here, because this path relies on the code check against the
        // pending record.
        var resposta = await _licencaService.IniciarTesteAsync(pendente.NomeTitular, pendente.Documento, pendente.Telefone, pendente.Email, null);
        if (!resposta.Valida) { ViewBag.CadastroId = id; ViewBag.Erro = resposta.Mensagem ?? "Não foi possível ativar o teste."; return View(); }
        var usuario = new UsuarioAcesso { NomeUsuario = pendente.Documento, CpfCnpj = pendente.Documento, Crp = pendente.Crp, NomeRazaoSocial = pendente.NomeTitular, Celular = pendente.Telefone, Email = pendente.Email, EmailVerificado = true, SenhaHash = pendente.SenhaHash, CriadoEm = DateTime.Now, TermosAceitosEm = DateTime.UtcNow, TermosVersaoAceita = "2026-09-v1", TermosAceitosIp = HttpContext.Connection.RemoteIpAddress?.ToString() };
        _banco.UsuariosAcesso.Add(usuario);
        _banco.Psicologos.Add(new Psicologo { Documento = pendente.Documento, Nome = pendente.NomeTitular, Crp = pendente.Crp, Telefone1 = pendente.Telefone, Email = pendente.Email, SenhaHash = pendente.SenhaHash });
        // The pending record is removed in the same save as the new account, so a committed
        // sign-up leaves no usable pending entry behind.
        _banco.CadastrosPendentes.Remove(pendente);
        await _banco.SaveChangesAsync(); await transacao.CommitAsync();
        var claims = new[] { new Claim(ClaimTypes.NameIdentifier, usuario.Id.ToString()), new Claim(ClaimTypes.Name, usuario.NomeUsuario) };
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
        TempData["Sucesso"] = "Cadastro realizado e licença de teste validada com sucesso. Bem-vindo ao Eu, Psi!";
        return RedirectToAction("Index", "Home", new { novaSessao = true });
    }

    [AllowAnonymous]
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Ativar(string cpf, string chave)
    {
        var cadastroExistente = await _banco.UsuariosAcesso.AnyAsync();
        // After the first sign-up, only a signed-in user may post an activation.
        if (cadastroExistente && User.Identity?.IsAuthenticated != true) return RedirectToAction("Entrar", "Acesso");
        var licenca = await _licencaService.ObterAsync();
        ViewBag.CadastroExistente = cadastroExistente;
        ViewBag.PossuiLicenca = licenca is not null;
        ViewBag.PodeRenovar = licenca is not null && licenca.Tipo != "PERMANENTE";
        // A signed-in user who leaves the key blank re-checks the stored licence with its own
        // CPF/CNPJ and key.
        if (User.Identity?.IsAuthenticated == true && string.IsNullOrWhiteSpace(chave) && licenca is not null)
        {
            cpf = licenca.CpfCnpj;
            chave = licenca.Chave;
        }
        // Only ASCII digits are kept, so punctuated and plain CPF/CNPJ input reach the validator
        // and the server in the same form.
        cpf = new string((cpf ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        chave = (chave ?? string.Empty).Trim();
        if (!DocumentoFiscalValidador.Valido(cpf) || string.IsNullOrWhiteSpace(chave)) { ViewBag.Erro = "Informe o CPF/CNPJ e a chave da licença."; return View(); }
        var resposta = await _licencaService.AtivarNoServidorAsync(cpf, chave);
        // On rejection the cleaned CPF/CNPJ and key are put back so the form shows what was sent.
        if (!resposta.Valida) { ViewBag.Erro = resposta.Mensagem ?? "Licença inválida."; ViewBag.Cpf = cpf; ViewBag.Chave = chave; return View(); }
        TempData["Sucesso"] = "Licença ativada com sucesso.";
        return User.Identity?.IsAuthenticated == true ? RedirectToAction("Index", "Home") : RedirectToAction("Entrar", "Acesso");
    }
}
