/*
 * Test-only HTTP client that opens a session with a local server and then posts quote,
 * Pix-creation and lookup requests, sending the stored session token as a bearer header.
 * Registration and every call check the same gate. The host environment must be "HomologacaoF104"
 * and the F104Cliente:HomologacaoHabilitada flag must be true. The base address must be plain http
 * to a loopback IP literal. EntrarAsync must run first, because the other calls throw
 * F104_SESSAO_AUSENTE until it has stored a token.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GalsaRen.Web.Services.Comercial
{
    /// <summary>HTTP é intencionalmente simples: o servidor F104 é isolado em loopback e sem autenticação de produção.</summary>
    public sealed class ClienteHomologacaoF104
    {
        private readonly HttpClient _http;
        private readonly IHostEnvironment _ambiente;
        private readonly IConfiguration _configuracao;

        /// <summary>
        /// Written only by EntrarAsync and read by EnviarAsync, so it is shared by every call on
        /// this instance and is null until a session has been opened.
        /// </summary>
        private string token;

        public ClienteHomologacaoF104(HttpClient http, IHostEnvironment ambiente, IConfiguration configuracao)
        {
            _http = http;
            _ambiente = ambiente;
            _configuracao = configuracao;
        }

        /// <summary>
        /// Both conditions must hold; a missing configuration key reads as false through
        /// GetValue&lt;bool&gt;, so the client stays disabled unless the flag is set explicitly.
        /// </summary>
        public static bool PerfilPermitido(IHostEnvironment ambiente, IConfiguration configuracao)
        {
            return ambiente.IsEnvironment("HomologacaoF104") && configuracao.GetValue<bool>("F104Cliente:HomologacaoHabilitada");
        }

        /// <summary>
        /// Repeats the registration checks before every request, against the address the HttpClient
        /// actually holds.
        /// </summary>
        private void ValidarDestino()
        {
            if (!PerfilPermitido(_ambiente, _configuracao))
                throw new InvalidOperationException("F104_CLIENTE_FORA_DA_HOMOLOGACAO");

            Uri endereco = _http.BaseAddress ?? throw new InvalidOperationException("F104_DESTINO_AUSENTE");
            if (endereco.Scheme != Uri.UriSchemeHttp || !IPAddress.TryParse(endereco.Host, out IPAddress ip) || !IPAddress.IsLoopback(ip))
                throw new InvalidOperationException("F104_DESTINO_NAO_ISOLADO");
        }

        public async Task EntrarAsync(AcessoHomologacaoF104 acesso, CancellationToken ct = default)
        {
            ValidarDestino();
            using HttpResponseMessage resposta = await _http.PostAsJsonAsync("/api/f104/sessao", acesso, ct);
            resposta.EnsureSuccessStatusCode();
            // A non-success status has already thrown an HttpRequestException; here a JSON null
            // body becomes F104_SESSAO_INVALIDA.
            SessaoHomologacaoF104 sessao = await resposta.Content.ReadFromJsonAsync<SessaoHomologacaoF104>(ct)
                ?? throw new InvalidOperationException("F104_SESSAO_INVALIDA");
            // Each successful login replaces the token; a blank token still makes later calls fail
            // with F104_SESSAO_AUSENTE.
            token = sessao.Token;
        }

        public Task<CotacaoHomologacaoF104> CotarAsync(string plano, int quantidade = 1, CancellationToken ct = default)
            => EnviarAsync<CotacaoHomologacaoF104>("cotacoes", new { plano = plano, quantidade = quantidade }, ct);

        public Task<CriacaoPixHomologacaoF104> CriarPixAsync(Guid cotacaoId, CancellationToken ct = default)
            => EnviarAsync<CriacaoPixHomologacaoF104>("pix", new { cotacaoId = cotacaoId }, ct);

        public Task<CotacaoHomologacaoF104> ConsultarAsync(Guid cotacaoId, CancellationToken ct = default)
            => EnviarAsync<CotacaoHomologacaoF104>("consultar", new { cotacaoId = cotacaoId }, ct);

        /// <summary>
        /// All three operations post a JSON body to /api/f104/{rota}; a non-2xx status throws from
        /// EnsureSuccessStatusCode, and a null body throws F104_RESPOSTA_INVALIDA.
        /// </summary>
        private async Task<T> EnviarAsync<T>(string rota, object corpo, CancellationToken ct)
        {
            ValidarDestino();
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("F104_SESSAO_AUSENTE");

            using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, "/api/f104/" + rota) { Content = JsonContent.Create(corpo) };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage resposta = await _http.SendAsync(req, ct);
            resposta.EnsureSuccessStatusCode();
            return await resposta.Content.ReadFromJsonAsync<T>(ct) ?? throw new InvalidOperationException("F104_RESPOSTA_INVALIDA");
        }
    }

    public static class RegistroClienteHomologacaoF104
    {
        public static IServiceCollection RegistrarClienteHomologacaoF104(this IServiceCollection servicos, IConfiguration configuracao, IHostEnvironment ambiente)
        {
            // When the gate fails the collection is returned untouched, so the client is never
            // registered and resolving it fails.
            if (!ClienteHomologacaoF104.PerfilPermitido(ambiente, configuracao))
                return servicos;

            // Applies the same loopback rule at startup, so a missing or non-loopback
            // F104Cliente:Servidor value stops the application instead of failing on the first
            // call.
            if (!Uri.TryCreate(configuracao["F104Cliente:Servidor"], UriKind.Absolute, out Uri uri)
                || uri.Scheme != Uri.UriSchemeHttp
                || !IPAddress.TryParse(uri.Host, out IPAddress ip)
                || !IPAddress.IsLoopback(ip))
                throw new InvalidOperationException("F104_CLIENTE_EXIGE_LOOPBACK");

            // The 20-second timeout bounds each call; the handler skips any system proxy, does not
            // follow redirects that could move the request to another host, and keeps no cookies.
            servicos.AddHttpClient<ClienteHomologacaoF104>(c =>
            {
                c.BaseAddress = uri;
                c.Timeout = TimeSpan.FromSeconds(20);
            }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false,
                UseCookies = false
            });
            return servicos;
        }
    }
}
