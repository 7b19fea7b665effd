/*
 * Issues four-digit verification codes, checks them as keyed hashes, and delivers them by SMTP
 * e-mail and by WhatsApp Cloud API template message. HashCodigo combines a salt and a code into an
 * HMAC-SHA256 keyed by the pepper that LerPepper reads. CodigoConfere recomputes that hash for a
 * submitted code and compares it with the stored one. In development, sending only logs the codes,
 * and a random per-process pepper is used when none is configured. Elsewhere,
 * ValidarConfiguracaoCadastro throws on the first missing setting, and each sending method
 * rechecks its own settings when called.
 */
using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GalsaRen.Web.Services;

public sealed class CadastroVerificacaoService
{
    /// <summary>
    /// Generated once per process, so hashes made with it stop matching after a restart.
    /// </summary>
    private static readonly byte[] SegredoDesenvolvimento = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);

    private readonly IConfiguration _config;
    private readonly IHostEnvironment _ambiente;
    private readonly IHttpClientFactory _clientes;
    private readonly ILogger<CadastroVerificacaoService> _logger;

    public CadastroVerificacaoService(IConfiguration config, IHostEnvironment ambiente,
        IHttpClientFactory clientes, ILogger<CadastroVerificacaoService> logger)
    {
        _config = config;
        _ambiente = ambiente;
        _clientes = clientes;
        _logger = logger;
    }

    /// <summary>
    /// Draws 0 to 9999 inclusive and pads to four digits, so 7 becomes "0007". This keeps every
    /// code acceptable to the length check in CodigoConfere.
    /// </summary>
    public string GerarCodigo() => System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
    public bool AmbienteDesenvolvimento => _ambiente.IsDevelopment();

    public void ValidarConfiguracaoCadastro()
    {
        // Development skips every check because it logs codes and can fall back to
        // SegredoDesenvolvimento.
        if (_ambiente.IsDevelopment()) return;
        // The pepper entry only reports whether a source exists, so the secret itself is never
        // read here.
        var ausente = new[]
        {
            ("Cadastro:OtpPepper", TemPepperConfigurado() ? "protegido" : null), ("Email:Host", _config["Email:Host"]), ("Email:From", _config["Email:From"]),
            ("WhatsApp:AccessToken", _config["WhatsApp:AccessToken"]), ("WhatsApp:PhoneNumberId", _config["WhatsApp:PhoneNumberId"]),
            ("WhatsApp:GraphApiVersion", _config["WhatsApp:GraphApiVersion"]), ("WhatsApp:TemplateVerificacao", _config["WhatsApp:TemplateVerificacao"])
        }.FirstOrDefault(item => string.IsNullOrWhiteSpace(item.Item2));
        // When nothing is blank, FirstOrDefault yields the default tuple with both parts null, so
        // only a real match throws and names its key.
        if (ausente.Item1 is not null || ausente.Item2 is not null) throw new InvalidOperationException($"O cadastro com verificação precisa da configuração {ausente.Item1}.");
    }

    /// <summary>
    /// Hashes the text "salt:code", so salt "ab" with code "0421" hashes "ab:0421". The result is
    /// 64 uppercase hex characters. The pepper is reread on every call.
    /// </summary>
    public string HashCodigo(string codigo, string salt) => Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(LerPepper(), System.Text.Encoding.UTF8.GetBytes($"{salt}:{codigo}")));

    private bool TemPepperConfigurado() =>
        !string.IsNullOrWhiteSpace(_config["Cadastro:OtpPepper"]) || !string.IsNullOrWhiteSpace(_config["Cadastro:OtpPepperArquivo"]);

    private byte[] LerPepper()
    {
        var texto = _config["Cadastro:OtpPepper"];
        var arquivo = _config["Cadastro:OtpPepperArquivo"];
        // Setting both sources is rejected rather than silently preferring one.
        if (!string.IsNullOrWhiteSpace(texto) && !string.IsNullOrWhiteSpace(arquivo)) throw new InvalidOperationException("Configuração duplicada do pepper cadastral.");
        if (!string.IsNullOrWhiteSpace(texto)) return System.Text.Encoding.UTF8.GetBytes(texto);
        if (string.IsNullOrWhiteSpace(arquivo))
            return _ambiente.IsDevelopment() ? SegredoDesenvolvimento : throw new InvalidOperationException("Cadastro:OtpPepper precisa ser configurado.");
        // Only an absolute path to an existing file is accepted.
        if (!Path.IsPathFullyQualified(arquivo) || !File.Exists(arquivo)) throw new InvalidOperationException("Pepper cadastral protegido indisponível.");
        // Walks from the file to its directory and then up through each parent until the root,
        // whose Parent is null. It rejects any link or reparse point along the way.
        for (System.IO.FileSystemInfo? item = new FileInfo(arquivo); item is not null;
            item = item is FileInfo ? new DirectoryInfo(Path.GetDirectoryName(item.FullName)!) : ((DirectoryInfo)item).Parent)
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0 || item.LinkTarget is not null) throw new InvalidOperationException("Pepper cadastral redirecionado.");
        // On Unix, any group or other permission bit fails, so mode 600 passes and 640 is
        // rejected.
        if (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(arquivo) & (UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead | UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead)) != 0)
            throw new InvalidOperationException("Pepper cadastral sem proteção.");
        var segredo = File.ReadAllText(arquivo).Trim();
        // Length is measured after trimming and must be 32 to 4096 characters with no control or
        // whitespace characters.
        if (segredo.Length < 32 || segredo.Length > 4096 || segredo.Any(char.IsControl) || segredo.Any(char.IsWhiteSpace)) throw new InvalidOperationException("Pepper cadastral inválido.");
        return System.Text.Encoding.UTF8.GetBytes(segredo);
    }

    public bool CodigoConfere(string codigo, string esperado, string salt)
    {
        // Anything other than exactly four ASCII digits is refused before any hashing or pepper
        // read.
        if (codigo.Length != 4 || !codigo.All(char.IsAsciiDigit)) return false;
        var recebido = Convert.FromHexString(HashCodigo(codigo, salt));
        // The expected value must be the hex string produced by HashCodigo.
        var correto = Convert.FromHexString(esperado);
        // Compares without early exit and returns false when the lengths differ.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(recebido, correto);
    }

    /// <summary>
    /// Unlike EnviarCodigosAsync, this has no development branch, so it always needs Email:Host and
    /// Email:From.
    /// </summary>
    public async Task EnviarCodigoEmailAsync(string email, string codigo) => await EnviarEmailAsync(email, codigo);

    public async Task EnviarCodigosAsync(string email, string telefone, string codigoEmail, string codigoTelefone)
    {
        // In development the codes are only logged, and no e-mail or WhatsApp message is sent.
        if (_ambiente.IsDevelopment())
        {
            _logger.LogInformation("Eu, Psi cadastro local: códigos de verificação de e-mail={CodigoEmail}; WhatsApp={CodigoTelefone}",
                codigoEmail, codigoTelefone);
            return;
        }
        // E-mail goes first, so if it throws, no WhatsApp message is attempted.
        await EnviarEmailAsync(email, codigoEmail);
        // A missing template throws before the WhatsApp call, after the e-mail has already been
        // sent.
        var template = _config["WhatsApp:TemplateVerificacao"] ?? throw new InvalidOperationException("Configure WhatsApp:TemplateVerificacao.");
        var idioma = _config["WhatsApp:Idioma"] ?? "pt_BR";
        await EnviarWhatsAppTemplateAsync(telefone, template, idioma, codigoTelefone);
    }

    public async Task EnviarCodigoTelefoneAsync(string telefone, string codigo)
    {
        if (_ambiente.IsDevelopment())
        {
            _logger.LogInformation("Eu, Psi verificação de telefone local: WhatsApp={Codigo}", codigo);

            return;
        }
        var template = _config["WhatsApp:TemplateVerificacao"] ?? throw new InvalidOperationException("Configure WhatsApp:TemplateVerificacao.");
        var idioma = _config["WhatsApp:Idioma"] ?? "pt_BR";
        await EnviarWhatsAppTemplateAsync(telefone, template, idioma, codigo);
    }

    /// <summary>
    /// Only builds the message and does not send it. The caller owns and must dispose the returned
    /// MailMessage.
    /// </summary>
    internal MailMessage PrepararMensagemRecuperacao(string destinatario, string codigo)
    {
        var remetente = _config["Email:From"];
        if (string.IsNullOrWhiteSpace(remetente)) throw new InvalidOperationException("Remetente de recuperação não configurado.");
        return new MailMessage(remetente, destinatario)
        {
            Subject = "Eu, Psi — recuperação de senha (TESTE)",
            Body = "Seu código de recuperação é " + codigo + ". Expira em dez minutos contados da solicitação. Se não solicitou, ignore esta mensagem.",
            IsBodyHtml = false
        };
    }

    private async Task EnviarEmailAsync(string destinatario, string codigo)
    {
        var host = _config["Email:Host"];
        var remetente = _config["Email:From"];
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(remetente))
            throw new InvalidOperationException("Configure Email:Host e Email:From para ativar o cadastro.");
        using var mensagem = new MailMessage(remetente, destinatario)
        {
            Subject = "Código de confirmação do Eu, Psi",
            Body = $"Seu código de confirmação é {codigo}. Ele expira em 10 minutos. Se você não iniciou o cadastro, ignore esta mensagem.",
            IsBodyHtml = false
        };
        // Defaults to port 587 with SSL on and a 15,000 ms timeout when these settings are absent.
        using var smtp = new SmtpClient(host, _config.GetValue<int?>("Email:Port") ?? 587)
        {
            EnableSsl = _config.GetValue("Email:EnableSsl", true),
            UseDefaultCredentials = false,
            Timeout = 15_000
        };
        var usuario = _config["Email:User"];
        var senha = _config["Email:Password"];
        // Credentials are attached only when a user is configured, otherwise the server is
        // contacted without login.
        if (!string.IsNullOrWhiteSpace(usuario))
            smtp.Credentials = new System.Net.NetworkCredential(usuario, senha);
        await smtp.SendMailAsync(mensagem);
    }

    public async Task EnviarWhatsAppTemplateAsync(string telefone, string template, string idioma, params string[] valores)
    {
        var token = _config["WhatsApp:AccessToken"];
        var phoneId = _config["WhatsApp:PhoneNumberId"];
        var versao = _config["WhatsApp:GraphApiVersion"];
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(phoneId) || string.IsNullOrWhiteSpace(versao))
            throw new InvalidOperationException("Configure as credenciais da WhatsApp Business Cloud API.");

        var pedido = new
        {
            messaging_product = "whatsapp",
            to = new string(telefone.Where(char.IsAsciiDigit).ToArray()),
            type = "template",
            template = new
            {
                name = template,
                language = new { code = idioma },
                components = valores.Length == 0 ? Array.Empty<object>() : [new
                {
                    type = "body",
                    parameters = valores.Select(valor => new { type = "text", text = valor }).ToArray()
                }]
            }
        };
        using var mensagem = new HttpRequestMessage(HttpMethod.Post, $"https://graph.facebook.com/{versao}/{phoneId}/messages");
        mensagem.Headers.Authorization = new("Bearer", token);
        mensagem.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(pedido), System.Text.Encoding.UTF8, "application/json");
        var http = _clientes.CreateClient();
        // The factory returns a new client, so this timeout applies only to this request.
        http.Timeout = TimeSpan.FromSeconds(15);
        using var resposta = await http.SendAsync(mensagem);
        if (!resposta.IsSuccessStatusCode)
        {
            // Only the numeric status is logged, not the response body or the phone number.
            _logger.LogWarning("WhatsApp API rejeitou o envio (HTTP {Status}).", (int)resposta.StatusCode);
            throw new InvalidOperationException("Não foi possível enviar o código pelo WhatsApp.");
        }
    }
}
