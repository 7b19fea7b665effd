/*
 * Decides whether the app may run, and keeps one local licence row in step with a central licence
 * server. Every server call builds its client through CriarClienteLicencas. Licence answers pass
 * through LerValidacaoAsync, which authenticates them and folds any signed offline proof into the
 * result before SalvarAsync stores it. PodeUsarAsync is the gate: it trusts a signed proof or a
 * local SHA-256 digest for limited windows, and it calls ValidarNoServidorAsync when those windows
 * lapse. Trial, activation and validation stamp UltimaTentativaValidacao before contacting the
 * server, and PodeUsarAsync reads that stamp to limit how often it retries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text;
using GalsaRen.Web.Models;
using GalsaRen.Web.Data;
using GalsaRen.Contratos;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Services;

public class LicencaService
{
    /// <summary>
    /// Static, so one instance is shared by every LicencaService in the process; PodeUsarAsync
    /// refuses use whenever its TentarAgora returns false.
    /// </summary>
    private static readonly RelogioLicenca Relogio = new();
    /// <summary>
    /// Maps "cpf|chave" to the Assinatura of a TESTE licence that the server confirmed during this
    /// process. The map is static and lives only in memory, so after a restart a trial must be
    /// confirmed online again before it passes offline.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> TestesConfirmados = new();
    private readonly AppDbContext _context;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DispositivoService _dispositivoService;
    private readonly string _servidorLicencas;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<LicencaService> _logger;
    /// <summary>
    /// Read once from Cadastro:Centralizado; a missing setting reads as false.
    /// </summary>
    public bool CadastroCentralizado { get; }

    public LicencaService(AppDbContext context, IHttpClientFactory httpClientFactory, DispositivoService dispositivoService, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.Extensions.Logging.ILogger<LicencaService> logger)
    {
        _configuration = configuration;
        _context = context;
        _httpClientFactory = httpClientFactory;
        _dispositivoService = dispositivoService;
        // The trailing slash is trimmed because every call appends a path that starts with "/", so
        // a configured value ending in "/" would otherwise yield a double slash.
        _servidorLicencas = (configuration["Licencas:ServidorUrl"] ?? string.Empty).TrimEnd('/');
        _logger = logger;
        CadastroCentralizado = configuration.GetValue<bool>("Cadastro:Centralizado");
    }

    /// <summary>
    /// Refuses to build a client unless the configured server is an absolute URI with no user info,
    /// query or fragment, using HTTPS, or plain HTTP to a loopback host. An empty setting fails the
    /// parse and throws too.
    /// </summary>
    private HttpClient CriarClienteLicencas()
    {
        var limpa = Uri.TryCreate(_servidorLicencas, UriKind.Absolute, out var uri) && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);
        // The && binds tighter than ||, so the check reads: not clean, or neither HTTPS nor
        // loopback HTTP. For example, HTTP to a non-loopback host throws, while HTTP to a loopback
        // address passes.
        if (!limpa || uri!.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new HttpRequestException("Configure Licencas:ServidorUrl: HTTPS central ou HTTP loopback de testes.");
        return _httpClientFactory.CreateClient();
    }

    /// <summary>
    /// Adds a fresh 64-hex-character nonce (32 random bytes) to every request this client sends;
    /// LerValidacaoAsync later reads it back from the request to check the signed answer. Calling
    /// it twice on one client would make the Single() read throw.
    /// </summary>
    private static void PrepararNonce(HttpClient cliente)
        => cliente.DefaultRequestHeaders.Add("X-GalsaRen-Nonce", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));

    /// <summary>
    /// Parses the body as a JSON object and returns null when it is something else. When a
    /// signature is required or any public key is configured, it throws CryptographicException if
    /// the body does not verify against the request's nonce and path. The licence fields that
    /// callers save are then taken from the authenticated proof, not from the plain body.
    /// </summary>
    private async Task<ResultadoValidacaoLicenca?> LerValidacaoAsync(HttpResponseMessage resposta)
    {
        var corpo = await JsonNode.ParseAsync(await resposta.Content.ReadAsStreamAsync()) as JsonObject;
        if (corpo is null) return null;
        var chavesPublicas = _configuration.GetSection("Licencas:ChavesPublicas").Get<Dictionary<string, string>>() ?? new();
        var exigir = _configuration.GetValue<bool>("Licencas:ExigirAssinaturaDigital");
        if (exigir || chavesPublicas.Count > 0)
        {
            var request = resposta.RequestMessage;
            // HttpClient copies its default headers onto the sent request, so the nonce from
            // PrepararNonce is found here. A request without one is verified against an empty
            // nonce.
            var nonce = request?.Headers.TryGetValues("X-GalsaRen-Nonce", out var nonces) == true ? nonces.Single() : "";
            if (!VerificadorLicencaDigital.Verificar(corpo, nonce, request?.RequestUri?.AbsolutePath ?? "", chavesPublicas, DateTimeOffset.UtcNow))
                throw new CryptographicException("Resposta de licenca nao autenticada.");
        }
        var resultado = corpo.Deserialize<ResultadoValidacaoLicenca>(new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        if (resultado is null) return null;
        // A proof is only unpacked when keys exist. With ExigirAssinaturaDigital set but no keys
        // configured, a valid answer always falls to the throw in the else branch below.
        if (chavesPublicas.Count > 0 && corpo["licencaOffline"] is not null)
        {
            var prova = corpo["licencaOffline"].Deserialize<ProvaLicenca>(LicencaOfflineDigital.Json);
            var conteudo = LicencaOfflineDigital.Autenticar(prova, chavesPublicas) ?? throw new CryptographicException("Comprovante offline nao autenticado.");
            // The proof is accepted only if it names this device and was issued between 5 minutes
            // before and 1 minute after this machine's UTC clock. Its Autorizada flag must equal
            // Valida, and for a valid answer cpf, key, type, status and expiry must all match the
            // plain body.
            if (conteudo.IdDispositivo != await _dispositivoService.ObterOuCriarIdAsync() ||
                conteudo.EmitidoEmUtc > DateTimeOffset.UtcNow.AddMinutes(1) ||
                conteudo.EmitidoEmUtc < DateTimeOffset.UtcNow.AddMinutes(-5) ||
                conteudo.Autorizada != resultado.Valida ||
                resultado.Valida &&
                    (conteudo.Cpf != resultado.Cpf || conteudo.Chave != resultado.Chave ||
                     conteudo.Tipo != resultado.Tipo || conteudo.Situacao != resultado.Situacao ||
                     conteudo.ValidadeUtc != (resultado.ValidoAte is null ? (DateTimeOffset?)null : new DateTimeOffset(resultado.ValidoAte.Value))))
                throw new CryptographicException("Comprovante nao corresponde a licenca ou dispositivo.");
            // From here on, the result carries the proof's values. Callers store
            // AssinaturaPersistida as Assinatura, and ValidoAte is taken from the proof's
            // round-trip ValidadeLocal text; when that text is empty, ValidoAte becomes null.
            resultado.AssinaturaPersistida = LicencaOfflineDigital.Persistir(prova);
            resultado.ValidoAte = !string.IsNullOrEmpty(conteudo.ValidadeLocal) ? DateTime.ParseExact(conteudo.ValidadeLocal, "O", System.Globalization.CultureInfo.InvariantCulture) : null;
            resultado.Cpf = conteudo.Cpf;
            resultado.Chave = conteudo.Chave;
            resultado.Tipo = conteudo.Tipo;
            resultado.Situacao = conteudo.Situacao;
        }
        else if ((exigir || chavesPublicas.Count > 0) && resultado.Valida)
        {
            throw new CryptographicException("Servidor precisa fornecer o comprovante offline.");
        }
        return resultado;
    }

    /// <summary>
    /// Builds the local digest as the uppercase hex SHA-256 of the fields joined by "|". For
    /// example, CpfCnpj "123", Chave "K", Tipo "TESTE", Situacao "ATIVA" and no expiry hash the
    /// text "123|K|TESTE|ATIVA|". Changing any of these fields makes the stored Assinatura stop
    /// matching.
    /// </summary>
    private static string GerarAssinatura(LicencaLocal l)
    {
        // The Kind is forced to Unspecified so the "O" format writes no offset or "Z". The digest
        // then stays the same whether the value was read back as Local, Utc or Unspecified.
        var val = l.ValidoAte.HasValue
            ? DateTime.SpecifyKind(l.ValidoAte.Value, DateTimeKind.Unspecified).ToString("O")
            : "";
        var bruto = $"{l.CpfCnpj}|{l.Chave}|{l.Tipo}|{l.Situacao}|{val}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bruto)));
    }

    /// <summary>
    /// Only the row with the highest Id counts as the licence; SalvarAsync updates that same row
    /// rather than adding more.
    /// </summary>
    public async Task<LicencaLocal?> ObterAsync()
        => await _context.LicencasLocais.OrderByDescending(x => x.Id).FirstOrDefaultAsync();

    /// <summary>
    /// A null codigo asks the server to send a code; a non-null codigo asks it to check one.
    /// Failures come back as a result carrying only a message, never as an exception from the
    /// filtered types.
    /// </summary>
    public async Task<ResultadoCodigoCentral> CodigoEmailCentralAsync(string email, string? codigo = null)
    {
        try
        {
            using var cliente = CriarClienteLicencas();
            cliente.Timeout = TimeSpan.FromSeconds(20);
            using var resposta = await cliente.PostAsJsonAsync(_servidorLicencas + (codigo is null ? "/api/cadastro/enviar-codigo" : "/api/cadastro/validar-codigo"), new { email, codigo, idDispositivo = await _dispositivoService.ObterOuCriarIdAsync() });
            // 429 is handled before the body is read, so a throttling reply with no JSON still
            // yields the wait message.
            if (resposta.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return new ResultadoCodigoCentral { Mensagem = "Você fez várias tentativas em pouco tempo. Aguarde um minuto e tente novamente." };
            var resultado = await resposta.Content.ReadFromJsonAsync<ResultadoCodigoCentral>();
            // On an error status, a message the server put in the body is passed through; the
            // fixed text is used only when there is none.
            return resposta.IsSuccessStatusCode && resultado is not null
                ? resultado
                : new ResultadoCodigoCentral { Mensagem = resultado?.Mensagem ?? "Não foi possível confirmar o e-mail no servidor." };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return new ResultadoCodigoCentral { Mensagem = "Servidor de cadastro indisponível. Tente novamente." };
        }
    }

    /// <summary>
    /// Returns without doing anything when there is no licence or it belongs to another document.
    /// The server must accept the update before any local field changes. Nothing is saved here: the
    /// changes are tracked on the context and persist only when the caller calls SaveChangesAsync.
    /// </summary>
    public async Task SincronizarPsicologoAsync(Psicologo pessoa, string documentoOriginal, int usuarioId, bool senhaAlterada, string? ticketEmail = null)
    {
        var licenca = await ObterAsync();
        if (licenca is null || licenca.CpfCnpj != documentoOriginal) return;
        if (pessoa.Documento != documentoOriginal) throw new InvalidOperationException("O CPF/CNPJ da licença não pode ser trocado pelo cadastro. Solicite a correção ao suporte.");
        var usuario = await _context.UsuariosAcesso.FirstOrDefaultAsync(u => u.Id == usuarioId)
            ?? throw new InvalidOperationException("Conta de acesso não encontrada.");
        // An account with an empty CpfCnpj is allowed through and gets the licence document below.
        if (usuario.CpfCnpj.Length > 0 && usuario.CpfCnpj != documentoOriginal) throw new InvalidOperationException("Este cadastro não corresponde à conta autenticada.");
        try
        {
            using var cliente = CriarClienteLicencas();
            cliente.Timeout = TimeSpan.FromSeconds(10);
            using var resposta = await cliente.PostAsJsonAsync($"{_servidorLicencas}/api/licencas/atualizar-cadastro",
                new { cpf = licenca.CpfCnpj, chave = licenca.Chave, idDispositivo = await _dispositivoService.ObterOuCriarIdAsync(), nomeTitular = pessoa.Nome, telefone = pessoa.Telefone1, email = pessoa.Email, ticketEmail });
            // An error status throws, so the local assignments after the try block only run after
            // the server has accepted the update.
            if (!resposta.IsSuccessStatusCode)
                throw new InvalidOperationException("O servidor não confirmou a atualização. Nenhum dado local foi gravado; tente novamente.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("Servidor indisponível. Nenhum dado local foi gravado; tente novamente.", ex);
        }
        // NomeUsuario is set to the document, and EmailVerificado is set to true unconditionally
        // once the server has accepted the update.
        usuario.CpfCnpj = pessoa.Documento; usuario.NomeUsuario = pessoa.Documento;
        usuario.NomeRazaoSocial = pessoa.Nome; usuario.Crp = pessoa.Crp; usuario.Celular = pessoa.Telefone1; usuario.Email = pessoa.Email; usuario.EmailVerificado = true;
        // The password hash is copied only when the caller says it changed, so an unchanged
        // Psicologo hash never overwrites the account.
        if (senhaAlterada) usuario.SenhaHash = pessoa.SenhaHash;
        licenca.NomeTitular = pessoa.Nome;
    }

    /// <summary>
    /// Unless the incoming Assinatura is a "ES256-OFFLINE-V1:" proof, it is replaced by the local
    /// digest. Storing a digest over a stored proof is refused with CryptographicException. The
    /// latest row is updated in place, or a row is added when none exists.
    /// </summary>
    public async Task SalvarAsync(LicencaLocal licenca)
    {
        if (!licenca.Assinatura.StartsWith("ES256-OFFLINE-V1:", StringComparison.Ordinal))
        {
            var atual = await ObterAsync();
            if (atual?.Assinatura.StartsWith("ES256-OFFLINE-V1:", StringComparison.Ordinal) == true)
                throw new CryptographicException("Nao e permitido rebaixar uma licenca assinada.");
            // The digest is computed after the caller's fields are set, so it always covers
            // exactly the values being stored.
            licenca.Assinatura = GerarAssinatura(licenca);
        }
        var existente = await ObterAsync();
        if (existente is null)
        {
            _context.LicencasLocais.Add(licenca);
        }
        else
        {
            existente.CpfCnpj             = licenca.CpfCnpj;
            // A blank incoming name keeps the stored one; this matters because activation and
            // validation pass an empty string when the server sends no name.
            existente.NomeTitular         = string.IsNullOrWhiteSpace(licenca.NomeTitular)
                                                ? existente.NomeTitular
                                                : licenca.NomeTitular;
            existente.Chave                = licenca.Chave;
            existente.Tipo                 = licenca.Tipo;
            existente.Situacao             = licenca.Situacao;
            existente.ValidoAte            = licenca.ValidoAte;
            existente.UltimaValidacao      = licenca.UltimaValidacao;
            // UltimaTentativaValidacao is not copied, so the attempt time stamped before the
            // server call survives the save.
            existente.Assinatura           = licenca.Assinatura;
        }
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Asks the server to start a trial, and stores the licence only when the answer is valid.
    /// Refusals, unreadable answers and failures all return a result instead of throwing.
    /// ServidorDisponivel tells a refusal (true) apart from no usable reply (false).
    /// </summary>
    public async Task<ResultadoValidacaoLicenca> IniciarTesteAsync(string nome, string cpf, string telefone, string email, string? ticketEmail = null)
    {
        var idDispositivo = await _dispositivoService.ObterOuCriarIdAsync();
        var licencaAntesDaTentativa = await ObterAsync();
        if (licencaAntesDaTentativa is not null)
        {
            // Stamped and saved before the call, so even an attempt that times out counts toward
            // PodeUsarAsync's hourly limit.
            licencaAntesDaTentativa.UltimaTentativaValidacao = DateTime.Now;
            await _context.SaveChangesAsync();
        }
        try
        {
            using var cliente = CriarClienteLicencas();
            cliente.Timeout = TimeSpan.FromSeconds(5);
            PrepararNonce(cliente);
            var resposta = await cliente.PostAsJsonAsync($"{_servidorLicencas}/api/licencas/iniciar-teste",
                new { nome = nome.Trim(), cpf = cpf.Trim(), telefone = telefone.Trim(),
                      email = email.Trim(), idDispositivo, ticketEmail });
            if (!resposta.IsSuccessStatusCode)
            {
                _logger.LogWarning("Servidor de licenças recusou o teste com HTTP {Status}.", (int)resposta.StatusCode);
                return new ResultadoValidacaoLicenca
                {
                    Valida = false, ServidorDisponivel = true,
                    Mensagem = "Servidor de licenças recusou a solicitação."
                };
            }
            var resultado = await LerValidacaoAsync(resposta);
            if (resultado is null) return new ResultadoValidacaoLicenca
            {
                Valida = false, ServidorDisponivel = true,
                Mensagem = "Resposta inválida do servidor de licenças."
            };
            resultado.ServidorDisponivel = true;
            // Server values win, and the caller's cpf and name fill gaps. An empty Assinatura from
            // a missing proof is turned into the local digest by SalvarAsync.
            if(resultado.Valida) await SalvarAsync(new LicencaLocal { CpfCnpj = resultado.Cpf ?? cpf,
                NomeTitular = resultado.NomeTitular ?? nome, Chave = resultado.Chave ?? string.Empty,
                Tipo = resultado.Tipo ?? string.Empty, Situacao = resultado.Situacao ?? "ATIVA",
                ValidoAte = resultado.ValidoAte, Assinatura = resultado.AssinaturaPersistida ?? string.Empty,
                UltimaValidacao = DateTime.Now });
            else _logger.LogWarning("Teste rejeitado pelo servidor; licença local não alterada.");
            return resultado;
        }
        catch(Exception ex)
        {
            // Every exception ends here, including the CryptographicException raised by
            // LerValidacaoAsync, and all are reported with ServidorDisponivel = false.
            _logger.LogWarning("Falha ao comunicar com o servidor de licenças: {Tipo}.", ex.GetType().Name);
            return new ResultadoValidacaoLicenca
            {
                Valida = false, ServidorDisponivel = false,
                Mensagem = "Servidor de licenças indisponível."
            };
        }
    }

    /// <summary>
    /// Requests a PIX payment. With no local licence, cpfCnpj and chaveAtual are sent as null. The
    /// plan defaults to "ESSENCIAL" and the quantity to 1.
    /// </summary>
    public async Task<ResultadoPix> CriarPixAsync(string email, string plano = "ESSENCIAL", int quantidade = 1)
    {
        try
        {
            var licenca = await ObterAsync();
            using var cliente = CriarClienteLicencas();
            cliente.Timeout = TimeSpan.FromSeconds(20);
            PrepararNonce(cliente);
            var resposta = await cliente.PostAsJsonAsync(_servidorLicencas + "/api/pagamentos/criar",
                new { email, cpfCnpj = licenca?.CpfCnpj, chaveAtual = licenca?.Chave,
                      idDispositivo = await _dispositivoService.ObterOuCriarIdAsync(), plano, quantidade });
            var resultado = await resposta.Content.ReadFromJsonAsync<ResultadoPix>();
            // A server-supplied message is kept on failure; the fixed text is used only when the
            // body had none.
            return resposta.IsSuccessStatusCode && resultado is not null
                ? resultado
                : new ResultadoPix { Mensagem = resultado?.Mensagem ?? "Não foi possível criar o PIX no momento." };
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            return new ResultadoPix { Mensagem = "Servidor indisponível. Tente novamente em instantes." };
        }
    }

    /// <summary>
    /// Returns true only when the server reports an approved renewal payment and a fresh validation
    /// of the same cpf and key then succeeds; that validation also saves the renewed licence.
    /// PERMANENTE licences are never checked.
    /// </summary>
    public async Task<bool> RecuperarRenovacaoAsync(LicencaLocal licenca)
    {
        if (string.Equals(licenca.Tipo, "PERMANENTE", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var cliente = CriarClienteLicencas();
            cliente.Timeout = TimeSpan.FromSeconds(10);
            PrepararNonce(cliente);
            using var r = await cliente.PostAsJsonAsync(
                $"{_servidorLicencas}/api/pagamentos/recuperar",
                new { cpf = licenca.CpfCnpj, chave = licenca.Chave,
                      idDispositivo = await _dispositivoService.ObterOuCriarIdAsync() });
            // An error status means no recovered renewal; it does not throw.
            if (!r.IsSuccessStatusCode) return false;
            var status = await r.Content.ReadFromJsonAsync<StatusPix>();
            // Approval alone is not enough; the second call must also report Valida.
            return status?.Aprovado == true &&
                   (await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave)).Valida;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
        { return false; }
        catch (TaskCanceledException)
        { return false; }
    }

    /// <summary>
    /// Shortcut that reports only whether ConsultarPixAsync came back with Aprovado true.
    /// </summary>
    public async Task<bool> ConferirPixAsync(string pagamentoId)
        => (await ConsultarPixAsync(pagamentoId)).Aprovado;

    /// <summary>
    /// Without a licence or with a blank payment id, it returns an empty StatusPix without calling
    /// the server. An approved status is kept only if a following server validation succeeds, so
    /// Aprovado = true always means the renewed licence was confirmed and saved.
    /// </summary>
    public async Task<StatusPix> ConsultarPixAsync(string pagamentoId)
    {
        var licenca = await ObterAsync();
        if (licenca is null || string.IsNullOrWhiteSpace(pagamentoId))
            return new StatusPix();
        try
        {
            var cliente = CriarClienteLicencas();
            cliente.Timeout = TimeSpan.FromSeconds(20);
            var resposta = await cliente.PostAsJsonAsync(
                $"{_servidorLicencas}/api/pagamentos/status",
                new { cpf = licenca.CpfCnpj, chave = licenca.Chave,
                      idDispositivo = await _dispositivoService.ObterOuCriarIdAsync(), pagamentoId });
            if (!resposta.IsSuccessStatusCode) return new StatusPix();
            var status = await resposta.Content.ReadFromJsonAsync<StatusPix>() ?? new StatusPix();
            if (status.Aprovado)
            {
                var validacao = await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave);
                // Overwrites the server's approval with the validation outcome; an approved
                // payment whose licence does not validate is reported as not approved.
                status.Aprovado = validacao.Valida;
            }
            return status;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        { return new StatusPix(); }
    }

    /// <summary>
    /// Activates cpf and key on this device. A valid answer binds the machine and stores the
    /// licence. A refusal leaves the local row alone unless it carries an authenticated proof for
    /// the same cpf and key. As in IniciarTesteAsync, any exception reports ServidorDisponivel =
    /// false.
    /// </summary>
    public async Task<ResultadoValidacaoLicenca> AtivarNoServidorAsync(string cpf, string chave)
    {
        var idDispositivo = await _dispositivoService.ObterOuCriarIdAsync();
        var licencaAntesDaTentativa = await ObterAsync();
        if (licencaAntesDaTentativa is not null)
        {
            // The attempt is stamped before the call, as in IniciarTesteAsync, so failed
            // activations also count toward the retry limits.
            licencaAntesDaTentativa.UltimaTentativaValidacao = DateTime.Now;
            await _context.SaveChangesAsync();
        }
        try
        {
            var cliente = CriarClienteLicencas();
            cliente.Timeout = TimeSpan.FromSeconds(5);
            PrepararNonce(cliente);
            var resposta = await cliente.PostAsJsonAsync(
                $"{_servidorLicencas}/api/licencas/ativar",
                new { cpf = cpf.Trim(), chave = chave.Trim(), idDispositivo });
            if (!resposta.IsSuccessStatusCode)
            {
                _logger.LogWarning("Servidor de licenças recusou a ativação com HTTP {Status}.", (int)resposta.StatusCode);
                return new ResultadoValidacaoLicenca
                {
                    Valida = false,
                    ServidorDisponivel = true,
                    Mensagem = "Servidor de licenças recusou a solicitação."
                };
            }
            var resultado = await LerValidacaoAsync(resposta);
            if (resultado is null) return new ResultadoValidacaoLicenca
            {
                Valida = false, ServidorDisponivel = true,
                Mensagem = "Resposta inválida do servidor de licenças."
            };
            resultado.ServidorDisponivel = true;
            if (resultado.Valida)
            {
                // The machine binding is confirmed before the licence is saved, so a stored active
                // licence is never left without it.
                await _dispositivoService.ConfirmarVinculoDaMaquinaAsync();
                await SalvarAsync(new LicencaLocal
                {
                    CpfCnpj = resultado.Cpf ?? cpf,
                    NomeTitular = resultado.NomeTitular ?? string.Empty,
                    Chave = resultado.Chave ?? chave,
                    Tipo = resultado.Tipo ?? string.Empty,
                    Situacao = resultado.Situacao ?? "ATIVA",
                    ValidoAte = resultado.ValidoAte,
                    Assinatura = resultado.AssinaturaPersistida ?? string.Empty,
                    UltimaValidacao = DateTime.Now
                });
            }
            else
            {
                // Comprovante autenticado de outro cpf nao pode gravar no local.
                if (resultado.AssinaturaPersistida is not null && licencaAntesDaTentativa is not null &&
                    licencaAntesDaTentativa.CpfCnpj == resultado.Cpf && licencaAntesDaTentativa.Chave == resultado.Chave)
                {
                    // resultado.Cpf and Chave here came from the authenticated proof in
                    // LerValidacaoAsync, so only a proof for the stored licence replaces its
                    // signature, type, status and expiry.
                    licencaAntesDaTentativa.Assinatura = resultado.AssinaturaPersistida;
                    licencaAntesDaTentativa.Tipo = resultado.Tipo;
                    licencaAntesDaTentativa.Situacao = resultado.Situacao;
                    licencaAntesDaTentativa.ValidoAte = resultado.ValidoAte;
                    await _context.SaveChangesAsync();
                }
                _logger.LogWarning("Ativacao recusada; dados existentes preservados.");
            }
            return resultado;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Falha ao comunicar com o servidor de licencas: {Tipo}.", ex.GetType().Name);
            return new ResultadoValidacaoLicenca
            {
                Valida = false, ServidorDisponivel = false,
                Mensagem = "Servidor de licenças indisponível."
            };
        }
    }

    /// <summary>
    /// Revalidates cpf and key, sending the application version as well. A valid answer is saved
    /// through SalvarAsync and confirms a trial in TestesConfirmados. A refusal marks the local row
    /// instead. Any exception, including an unauthenticated answer, returns ServidorDisponivel =
    /// false without touching the row.
    /// </summary>
    public async Task<ResultadoValidacaoLicenca> ValidarNoServidorAsync(string cpf, string chave)
    {
        var idDispositivo = await _dispositivoService.ObterOuCriarIdAsync();
        var licencaAntesDaTentativa = await ObterAsync();
        if (licencaAntesDaTentativa is not null)
        {
            licencaAntesDaTentativa.UltimaTentativaValidacao = DateTime.Now;
            await _context.SaveChangesAsync();
        }
        try
        {
            var cliente = CriarClienteLicencas();
            cliente.Timeout = TimeSpan.FromSeconds(5);
            PrepararNonce(cliente);
            var resposta = await cliente.PostAsJsonAsync(
                $"{_servidorLicencas}/api/licencas/validar",
                new { cpf = cpf.Trim(), chave = chave.Trim(), idDispositivo,
                      versaoAplicacao = VersaoExecutavel.VersaoAplicacao });

            if (!resposta.IsSuccessStatusCode)
            {
                _logger.LogWarning("Servidor de licenças recusou a validação com HTTP {Status}.", (int)resposta.StatusCode);
                return new ResultadoValidacaoLicenca
                {
                    Valida = false,
                    ServidorDisponivel = true,
                    Mensagem = "Servidor de licenças recusou a solicitação."
                };
            }

            var resultado = await LerValidacaoAsync(resposta);
            if (resultado is null) return new ResultadoValidacaoLicenca
            {
                Valida = false, ServidorDisponivel = true,
                Mensagem = "Resposta inválida do servidor de licenças."
            };
            resultado.ServidorDisponivel = true;

            // The row is read again after the call, because it is the row the refusal branch
            // edits.
            var licencaLocal = await ObterAsync();
            if (resultado.Valida)
            {
                await SalvarAsync(new LicencaLocal
                {
                    CpfCnpj = resultado.Cpf ?? cpf,
                    NomeTitular = resultado.NomeTitular ?? string.Empty,
                    Chave = resultado.Chave ?? chave,
                    Tipo = resultado.Tipo ?? string.Empty,
                    Situacao = resultado.Situacao ?? "ATIVA",
                    ValidoAte = resultado.ValidoAte,
                    Assinatura = resultado.AssinaturaPersistida ?? string.Empty,
                    UltimaValidacao = DateTime.Now
                });
            }
            else if (licencaLocal is not null)
            {
                _logger.LogWarning("Validacao de licenca recusada pelo servidor.");
                // A refusal without a status becomes "INVALIDA", which PodeUsarAsync retries at
                // most once a minute.
                licencaLocal.Situacao = string.IsNullOrWhiteSpace(resultado.Situacao)
                    ? "INVALIDA" : resultado.Situacao;
                if (resultado.AssinaturaPersistida is not null)
                {
                    licencaLocal.Assinatura = resultado.AssinaturaPersistida;
                    licencaLocal.Tipo = resultado.Tipo;
                    licencaLocal.ValidoAte = resultado.ValidoAte;
                }
                else if (!licencaLocal.Assinatura.StartsWith("ES256-OFFLINE-V1:", StringComparison.Ordinal))
                {
                    // The local digest covers Situacao, so it is recomputed after the status
                    // changes. Without this, the next PodeUsarAsync would find a mismatch and
                    // require the server.
                    licencaLocal.Assinatura = GerarAssinatura(licencaLocal);
                }
                await _context.SaveChangesAsync();
            }
            // Runs after SalvarAsync, so the cache records the Assinatura that was just stored.
            if (resultado.Valida) await RegistrarTesteConfirmadoAsync();
            return resultado;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Falha ao comunicar com o servidor de licencas: {Tipo}.", ex.GetType().Name);
            return new ResultadoValidacaoLicenca
            {
                Valida = false,
                ServidorDisponivel = false,
                Mensagem = "Servidor de licenças indisponível."
            };
        }
    }

    /// <summary>
    /// Decides whether the app may be used now. It needs a working clock, a local licence and this
    /// computer's binding. After that, it follows the signed-proof path or the local-digest path.
    /// Apart from the clock, licence and device checks, each path either trusts local data inside a
    /// time window or asks the server.
    /// </summary>
    public async Task<bool> PodeUsarAsync()
    {
        if (!Relogio.TentarAgora(out var agora)) return false;
        var licenca = await ObterAsync();
        if (licenca is null) return false;
        if (!await _dispositivoService.PertenceAEsteComputadorAsync()) return false;
        var chavesPublicas = _configuration.GetSection("Licencas:ChavesPublicas")
            .Get<Dictionary<string, string>>() ?? new();
        if (licenca.Assinatura.StartsWith("ES256-OFFLINE-V1:", StringComparison.Ordinal))
        {
            // The proof is read back from the stored text and checked against the stored fields,
            // this device's id and the clock value from TentarAgora.
            var prova = LicencaOfflineDigital.Ler(licenca.Assinatura, chavesPublicas);
            var conteudo = prova;
            var autorizadaLocalmente = LicencaOfflineDigital.PodeUsar(
                prova,
                licenca.CpfCnpj,
                licenca.Chave,
                await _dispositivoService.ObterOuCriarIdAsync(),
                licenca.Tipo,
                licenca.Situacao,
                licenca.ValidoAte,
                agora);
            // Reconfirma no servidor periodicamente mesmo enquanto a prova local ainda aparenta valer.
            if (autorizadaLocalmente && conteudo.EmitidoEmUtc > DateTimeOffset.UtcNow.AddHours(-24))
                return true;
            // Uma unica tentativa (mesmo falha) por hora: nao queremos
            // martelar o servidor de licencas a cada requisicao quando ele
            // ja nao respondeu antes.
            var tentativaRecente = false;
            // A negative elapsed time, for example after the clock was set back, does not count as
            // recent, so the server is tried again.
            if (licenca.UltimaTentativaValidacao is not null)
            {
                var decorrido = DateTime.Now - licenca.UltimaTentativaValidacao.Value;
                tentativaRecente = decorrido >= TimeSpan.Zero && decorrido < TimeSpan.FromHours(1);
            }
            if (!tentativaRecente)
            {
                var revalidacao = await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave);
                // When the server answers, its verdict decides. The only exception is an expired
                // ValidoAte, where a recovered renewal can still grant use. For example, a proof
                // issued 30 hours ago with the last attempt 2 hours ago triggers a call; if the
                // server is down, control falls through to the local answer.
                if (revalidacao.ServidorDisponivel)
                    return revalidacao.Valida ||
                           licenca.ValidoAte is { } vencimento && vencimento <= DateTime.Now &&
                           await RecuperarRenovacaoAsync(licenca);
            }
            // Reached when the server was not asked or was unreachable: an expired, locally
            // rejected proof can still pass through a renewal recovery.
            if (!autorizadaLocalmente && licenca.ValidoAte is { } validadeVencida && validadeVencida <= DateTime.Now)
                return await RecuperarRenovacaoAsync(licenca);
            return autorizadaLocalmente;
        }
        // Once keys exist or signatures are required, a digest-only licence is decided by the
        // server whenever it answers. Offline, it passes only until Licencas:LegadoOfflineAteUtc,
        // which must end in "Z" and parse as UTC; a missing, malformed or past limit returns
        // false.
        if (chavesPublicas.Count > 0 || _configuration.GetValue<bool>("Licencas:ExigirAssinaturaDigital"))
        {
            var validacao = await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave);
            if (validacao.ServidorDisponivel) return validacao.Valida;
            var limite = _configuration["Licencas:LegadoOfflineAteUtc"];
            if (string.IsNullOrEmpty(limite) || !limite.EndsWith("Z", StringComparison.Ordinal) ||
                !DateTimeOffset.TryParse(limite, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var ate) ||
                DateTimeOffset.UtcNow >= ate)
                return false;
        }
        // The stored Assinatura must equal the digest of the current fields; any edited field
        // makes them differ.
        if (!string.Equals(licenca.Assinatura, GerarAssinatura(licenca), StringComparison.Ordinal))
        {
            // Assinatura local invalida nunca concede offline; o servidor apenas migra/corrige.
            var migracao = await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave);
            return migracao.ServidorDisponivel && migracao.Valida;
        }

        // An expired date or an "EXPIRADA" status is handed to renewal recovery, which returns
        // false for PERMANENTE licences.
        if (licenca.ValidoAte.HasValue && licenca.ValidoAte.Value <= DateTime.Now
            || string.Equals(licenca.Situacao, "EXPIRADA", StringComparison.OrdinalIgnoreCase))
            return await RecuperarRenovacaoAsync(licenca);
        // A trial passes offline only after this process has seen the server confirm it with this
        // exact Assinatura; otherwise the server must answer now.
        if (licenca.Tipo == "TESTE" &&
            (!TestesConfirmados.TryGetValue(licenca.CpfCnpj + "|" + licenca.Chave, out var confirmada) ||
             confirmada != licenca.Assinatura))
        {
            var migracao = await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave);
            return migracao.ServidorDisponivel && migracao.Valida;
        }

        // Other statuses are refused outright. Only "INVALIDA" gets a new server check, and not
        // within one minute of the last attempt.
        if (!string.Equals(licenca.Situacao, "ATIVA", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(licenca.Situacao, "INVALIDA", StringComparison.OrdinalIgnoreCase))
                return false;
            if (licenca.UltimaTentativaValidacao is not null &&
                DateTime.Now - licenca.UltimaTentativaValidacao.Value < TimeSpan.FromMinutes(1))
                return false;
            var recuperacao = await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave);
            return recuperacao.ServidorDisponivel && recuperacao.Valida;
        }
        if (licenca.ValidoAte is not null && licenca.ValidoAte.Value < DateTime.Now)
            return false;
        // Validacao ausente, no futuro ou com mais de 72h: so passa se o servidor confirmar.
        if (licenca.UltimaValidacao is null ||
            licenca.UltimaValidacao.Value > DateTime.Now.AddMinutes(1) ||
            DateTime.Now - licenca.UltimaValidacao.Value >= TimeSpan.FromHours(72))
        {
            var confirmacao = await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave);
            return confirmacao.ServidorDisponivel && confirmacao.Valida;
        }
        // The windows here are measured from UltimaValidacao. For example, a validation 30 hours
        // ago with an attempt 20 minutes ago passes below without a call. With the attempt 3 hours
        // ago, the server is asked; an unreachable server still passes, and a refusal fails.
        if (DateTime.Now - licenca.UltimaValidacao.Value < TimeSpan.FromHours(24))
            return true;
        // Entre 24h e 72h: no maximo uma tentativa por hora; se o servidor
        // estiver fora, a validacao recente continua valendo.
        if (licenca.UltimaTentativaValidacao is not null &&
            DateTime.Now - licenca.UltimaTentativaValidacao.Value < TimeSpan.FromHours(1))
            return true;

        var recheck = await ValidarNoServidorAsync(licenca.CpfCnpj, licenca.Chave);
        if (!recheck.ServidorDisponivel) return true; // offline: prazo de tolerancia
        return recheck.Valida;
    }

    /// <summary>
    /// Caches the Assinatura of the current licence under "cpf|chave" when it is a TESTE licence,
    /// and does nothing for other types or when no row exists.
    /// </summary>
    private async Task RegistrarTesteConfirmadoAsync()
    {
        var licenca = await ObterAsync();
        if (licenca?.Tipo == "TESTE")
            TestesConfirmados[licenca.CpfCnpj + "|" + licenca.Chave] = licenca.Assinatura;
    }
}
