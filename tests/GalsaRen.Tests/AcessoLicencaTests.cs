/*
 * Sign-in, licence, home and psychologists as a user runs them: the program joined to the licence
 * and billing stand-in (which always refuses and never reports a charge paid) and to a small SMTP
 * sink that keeps the messages the program sends. Three starts: a new installation, one with an
 * account, and one with a stored licence that cannot be used.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalsaRen.Stubs;
using GalsaRen.Web.Controllers;
using GalsaRen.Web.Data;
using GalsaRen.Web.Middleware;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Xunit;

namespace GalsaRen.Tests;

/// <summary>
/// SMTP sink on a free loopback port: answers every command, keeps each message and gives back the
/// four-digit code of the last one.
/// </summary>
public sealed class CaixaSmtp : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free loopback port; Porta reads the real port back
    /// from the listener, which only works once Start has run in the constructor.
    /// </summary>
    private readonly TcpListener escuta = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Shared between the accept loop, which runs on a pool thread, and UltimoCodigo, which runs on
    /// the calling thread, so every access takes a lock on this list.
    /// </summary>
    private readonly List<string> mensagens = [];
    public int Porta => ((IPEndPoint)escuta.LocalEndpoint).Port;

    /// <summary>
    /// The listener starts before anything can read Porta, and the accept loop runs in the
    /// background for the sink's whole life.
    /// </summary>
    public CaixaSmtp() { escuta.Start(); _ = Task.Run(AtenderAsync); }

    /// <summary>
    /// Serves one connection at a time: the next client is accepted only after the current session
    /// ends with QUIT or with the client closing the stream.
    /// </summary>
    private async Task AtenderAsync()
    {
        while (true)
        {
            // The using disposes each connection when its session ends, before the loop waits for
            // the next client.
            using var conexao = await escuta.AcceptTcpClientAsync();
            var fluxo = conexao.GetStream();
            var leitor = new StreamReader(fluxo, Encoding.ASCII);
            // SMTP replies must end in CRLF, and AutoFlush sends each reply at once so the client
            // is never left waiting on a buffered answer before its next command.
            var escritor = new StreamWriter(fluxo, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            // The client waits for this 220 greeting before it sends its first command.
            await escritor.WriteLineAsync("220 caixa");
            for (var linha = await leitor.ReadLineAsync(); linha is not null; linha = await leitor.ReadLineAsync())
            {
                // Only the first four characters are compared, upper-cased, so "quit" and "QUIT"
                // both match and "EHLO host" becomes "EHLO"; lines shorter than four characters
                // are kept as they are and can never match QUIT or DATA.
                var comando = linha.Length < 4 ? linha : linha[..4].ToUpperInvariant();
                if (comando == "QUIT") { await escritor.WriteLineAsync("221 fim"); break; }
                // Every command other than QUIT and DATA, such as EHLO, MAIL FROM or RCPT TO, is
                // accepted with 250 and nothing is stored.
                if (comando != "DATA") { await escritor.WriteLineAsync("250 ok"); continue; }
                // After 354 the message lines are collected with CRLF until a line holding only a
                // dot, and 250 then tells the client the message was accepted.
                await escritor.WriteLineAsync("354 termine com .");
                var texto = new StringBuilder();
                while ((linha = await leitor.ReadLineAsync()) is not null and not ".") texto.Append(linha).Append("\r\n");
                // The whole message, headers and body together, is kept as one string, in arrival
                // order.
                lock (mensagens) mensagens.Add(texto.ToString());
                await escritor.WriteLineAsync("250 ok");
            }
        }
    }

    /// <summary>
    /// Reads the code from the most recent message only, so it must be called right after the
    /// action that sent the e-mail; with no message stored, the index from the end throws.
    /// </summary>
    public string UltimoCodigo()
    {
        string texto;
        lock (mensagens) texto = mensagens[^1];
        // The body starts after the first blank line that ends the headers, and the line breaks
        // are removed so that a body such as "ABCD\r\nEFGH\r\n" becomes "ABCDEFGH" before it is
        // Base64-decoded.
        var corpo = texto[(texto.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..].Replace("\r\n", "");
        // \b\d{4}\b takes the first run of exactly four digits standing on its own, so "4321"
        // matches but no part of "12345" does; with no such run the result is an empty string.
        return Regex.Match(Encoding.UTF8.GetString(Convert.FromBase64String(corpo)), @"\b\d{4}\b").Value;
    }

    public void Dispose() => escuta.Stop();
}

/// <summary>
/// The program pointed at the stand-in (Licencas:ServidorUrl) and at the SMTP sink (Email:*).
/// </summary>
public class ProgramaComServidores : ProgramaEmTeste, IDisposable
{
    private readonly WebApplication servidor;
    public CaixaSmtp Caixa { get; }

    /// <summary>
    /// Chains to the private constructor so the licence server and the SMTP sink are already
    /// running when the base constructor receives their addresses.
    /// </summary>
    public ProgramaComServidores() : this(IniciarServidor(), new CaixaSmtp()) { }

    /// <summary>
    /// The configuration sends licence calls to the server started here and mail to the sink's
    /// loopback port, so any code the program e-mails can be read back with Caixa.UltimoCodigo.
    /// </summary>
    private ProgramaComServidores(WebApplication servidor, CaixaSmtp caixa) : base(new Dictionary<string, string?>
    {
        ["Licencas__ServidorUrl"] = servidor.Urls.First(),
        ["Email__Host"] = "127.0.0.1",
        ["Email__Port"] = caixa.Porta.ToString(),
    })
    {
        this.servidor = servidor;
        Caixa = caixa;
    }

    /// <summary>
    /// Binding to port 0 picks a free port, and the server is started synchronously so that
    /// servidor.Urls already holds the bound address when the constructor reads its first entry.
    /// </summary>
    private static WebApplication IniciarServidor()
    {
        var servidor = ProgramaStubs.Criar(["--urls", "http://127.0.0.1:0"]);
        servidor.StartAsync().GetAwaiter().GetResult();
        return servidor;
    }

    /// <summary>
    /// Each read opens its own scope and DbContext, so the query sees what the program has
    /// committed rather than entities tracked by an earlier context.
    /// </summary>
    public T Banco<T>(Func<AppDbContext, T> ler)
    {
        using var escopo = Fabrica.Services.CreateScope();
        return ler(escopo.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>
    /// Because the class lists IDisposable again, the interface maps to this method, so disposing
    /// the fixture stops the program first, then the licence server, then the SMTP sink.
    /// </summary>
    public new void Dispose()
    {
        base.Dispose();
        servidor.StopAsync().GetAwaiter().GetResult();
        Caixa.Dispose();
    }
}

public sealed class ProgramaComConta : ProgramaComServidores
{
    public int ContaId { get; }
    /// <summary>
    /// The mixed-case address is stored as the account's e-mail; the duplicate checks below pass it
    /// in other letter cases.
    /// </summary>
    public ProgramaComConta() => ContaId = CriarConta(email: "Titular@Exemplo.com");
}

/// <summary>
/// A stored trial licence, expired two days ago and carrying no proof: it feeds the screens that
/// read the licence's data and fails the licence check. The running check has already seen it.
/// </summary>
public sealed class ProgramaComLicenca : ProgramaComServidores
{
    public ProgramaComLicenca()
    {
        using var escopo = Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        // The licence is TESTE, ATIVA and dated two days ago, so screens can read the holder's
        // name while the licence check still finds it unusable.
        db.LicencasLocais.Add(new LicencaLocal { CpfCnpj = "52998224725", NomeTitular = "Titular Teste", Chave = "CHAVE-TESTE", Tipo = "TESTE", Situacao = "ATIVA", ValidoAte = DateTime.Now.AddDays(-2) });
        db.SaveChanges();
        // forcar: true runs the check at once, so FiscalizacaoLicenca already reports the blocked
        // state when the first test of this class runs.
        Fabrica.Services.GetRequiredService<FiscalizacaoLicenca>().VerificarAsync(forcar: true).GetAwaiter().GetResult();
    }
}

internal static class Navegador
{
    /// <summary>
    /// The pattern expects the attributes in exactly the order name, type, value; if the page has
    /// no such field, the token is an empty string. The GET also leaves the antiforgery cookie in
    /// the client, and the token only works when posted together with that cookie.
    /// </summary>
    public static async Task<string> Token(HttpClient cliente, string url) =>
        Regex.Match(await cliente.GetStringAsync(url), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>
    /// The antiforgery token is sent as one more form field after the given fields, under the name
    /// that the page's hidden field uses.
    /// </summary>
    public static Task<HttpResponseMessage> Postar(HttpClient cliente, string url, string token, params (string Nome, string Valor)[] campos) =>
        cliente.PostAsync(url, new FormUrlEncodedContent(campos.Select(c => KeyValuePair.Create(c.Nome, c.Valor))
            .Append(KeyValuePair.Create("__RequestVerificationToken", token))));

    /// <summary>
    /// The page is HTML-decoded so that assertions can use accented text such as "não" even where
    /// the rendered page encodes those characters.
    /// </summary>
    public static async Task<string> Texto(HttpResponseMessage resposta) => WebUtility.HtmlDecode(await resposta.Content.ReadAsStringAsync());

    /// <summary>
    /// With redirects off, a 302 comes back as it is, so tests can read its Location header instead
    /// of landing on the target page.
    /// </summary>
    public static HttpClient SemRedirecionar(ProgramaEmTeste programa) =>
        programa.Fabrica.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Passing an authentication type makes the identity count as authenticated, and NameIdentifier
    /// carries the account id that the code under test reads.
    /// </summary>
    public static ClaimsPrincipal Usuario(int id) => new(new ClaimsIdentity(
        [new Claim(ClaimTypes.NameIdentifier, id.ToString())], CookieAuthenticationDefaults.AuthenticationScheme));
}

public class AcessoLicencaCadastroTests(ProgramaComServidores programa) : IClassFixture<ProgramaComServidores>
{
    /// <summary>
    /// 529.982.247-25 has valid check digits (529982247 gives 25) and so reaches the licence
    /// server, which refuses it; 123.456.789-00 fails locally, because 123456789 gives check digits
    /// 09.
    /// </summary>
    [Fact]
    public async Task AtivarMostraARecusaDoServidorEAValidacaoDoCpf()
    {
        using var cliente = programa.Fabrica.CreateClient();
        var pagina = await cliente.GetStringAsync("/Licenca/Ativar");
        Assert.Contains("data-mascara=\"documento\"", pagina);
        var token = await Navegador.Token(cliente, "/Licenca/Ativar");

        var recusa = await Navegador.Texto(await Navegador.Postar(cliente, "/Licenca/Ativar", token, ("cpf", "529.982.247-25"), ("chave", "CHAVE-1234")));
        var invalido = await Navegador.Texto(await Navegador.Postar(cliente, "/Licenca/Ativar", token, ("cpf", "123.456.789-00"), ("chave", "CHAVE-1234")));

        Assert.Contains("Chave de licença não reconhecida para este CPF/CNPJ.", recusa);
        Assert.Contains("Informe o CPF/CNPJ e a chave da licença.", invalido);
        // Neither the refusal nor the local rejection may leave a licence stored.
        Assert.Equal(0, programa.Banco(db => db.LicencasLocais.Count()));
    }

    [Fact]
    public async Task CadastroDeTesteConfirmaOEmailEMostraARecusaSemGravarNada()
    {
        using var cliente = programa.Fabrica.CreateClient();
        var token = await Navegador.Token(cliente, "/Licenca/Ativar");

        // The code is sent to a mixed-case address and then validated with the lower-case form, so
        // this passes only if the program compares e-mail addresses without regard to case.
        var envio = await Navegador.Postar(cliente, "/Licenca/EnviarCodigoEmail", token, ("email", "Nova.Pessoa@Exemplo.com"));
        Assert.Equal(HttpStatusCode.OK, envio.StatusCode);
        var validacao = await Navegador.Postar(cliente, "/Licenca/ValidarCodigoEmail", token, ("email", "nova.pessoa@exemplo.com"), ("codigo", programa.Caixa.UltimoCodigo()));
        Assert.Contains("\"valido\":true", await validacao.Content.ReadAsStringAsync());
        // 111.444.777-35 passes the CPF check digits, so the request reaches the licence server,
        // whose refusal is the only thing that stops the trial.
        var conclusao = await Navegador.Texto(await Navegador.Postar(cliente, "/Licenca/IniciarTeste", token,
            ("nomeTitular", "Nova Pessoa"), ("cpf", "111.444.777-35"), ("crp", "06/12345"), ("telefone", "(62) 99876-5432"),
            ("email", "Nova.Pessoa@Exemplo.com"), ("senha", "senha-forte-1"), ("confirmarSenha", "senha-forte-1"), ("aceitouTermos", "true")));

        // The refused form still shows the e-mail as validated, and nothing is written to
        // accounts, psychologists or licences.
        Assert.Contains("O período de teste não foi liberado para este CPF/CNPJ pelo servidor de licenças.", conclusao);
        Assert.Contains("E-mail validado.", conclusao);
        Assert.Equal((0, 0, 0), programa.Banco(db => (db.UsuariosAcesso.Count(), db.Psicologos.Count(), db.LicencasLocais.Count())));
    }

    [Theory]
    [InlineData("/Acesso/Entrar")]
    [InlineData("/Acesso/Configurar")]
    public async Task SemContaNemLicencaOAcessoLevaAAtivar(string url)
    {
        using var cliente = Navegador.SemRedirecionar(programa);
        var resposta = await cliente.GetAsync(url);
        // With neither an account nor a licence, both the sign-in and the setup page send the user
        // to activation; Location is compared as a relative path.
        Assert.Equal("/Licenca/Ativar", resposta.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task ErroAbreSemEntrar()
    {
        using var cliente = Navegador.SemRedirecionar(programa);
        // The error page must open for an anonymous client even though the licence gate blocks
        // other screens.
        var resposta = await cliente.GetAsync("/Home/Error");
        Assert.Equal(HttpStatusCode.OK, resposta.StatusCode);
        Assert.Contains("Ocorreu um erro", await Navegador.Texto(resposta));
    }

    [Fact]
    public async Task ConfirmarCadastroContaTentativasEMostraARecusa()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var verificacao = escopo.ServiceProvider.GetRequiredService<CadastroVerificacaoService>();
        // The pending record is written directly, with the hash of "4321" under salt "AB" worked
        // out by the service itself, so the right code is known without going through e-mail.
        var pendente = new CadastroPendente
        {
            Id = Guid.NewGuid(), Documento = "11144477735", NomeTitular = "Pendente", Telefone = "5562998765432", Email = "pendente@exemplo.com",
            SenhaHash = "x", CodigoSalt = "AB", CodigoEmailHash = verificacao.HashCodigo("4321", "AB"), CriadoEmUtc = DateTime.UtcNow, ExpiraEmUtc = DateTime.UtcNow.AddMinutes(10)
        };
        escopo.ServiceProvider.GetRequiredService<AppDbContext>().Add(pendente);
        await escopo.ServiceProvider.GetRequiredService<AppDbContext>().SaveChangesAsync();

        // Controllers are invoked directly, with no signed-in user, and the results are rendered
        // through ProgramaEmTeste.
        var controlador = ProgramaEmTeste.Controlador<LicencaController>(escopo, null, "ConfirmarCadastro");
        var formulario = await ProgramaEmTeste.Renderizar(controlador, controlador.ConfirmarCadastro(pendente.Id));
        Assert.Contains($"value=\"{pendente.Id}\"", formulario);
        // A wrong code counts as the first of five attempts and keeps the user on the form.
        var errado = await ProgramaEmTeste.Renderizar(controlador, await controlador.ConfirmarCadastro(pendente.Id, "1111"));
        Assert.Contains("Tentativa 1 de 5", WebUtility.HtmlDecode(errado));
        // The right code moves on to the licence server, whose refusal ends up in ViewBag.Erro and
        // creates no account.
        var certo = await controlador.ConfirmarCadastro(pendente.Id, "4321");
        Assert.Equal("O período de teste não foi liberado para este CPF/CNPJ pelo servidor de licenças.", controlador.ViewBag.Erro);
        // A fresh controller is used so that the ViewBag.Erro set by the previous call does not
        // carry over into the unknown-id case.
        var outro = ProgramaEmTeste.Controlador<LicencaController>(escopo, null, "ConfirmarCadastro");
        // An id that matches no pending record asks the user to start over and links back to
        // activation.
        var desconhecido = await ProgramaEmTeste.Renderizar(outro, await outro.ConfirmarCadastro(Guid.NewGuid(), "4321"));
        Assert.Contains("Inicie o cadastro novamente", desconhecido);
        Assert.Contains("href=\"/Licenca/Ativar\"", desconhecido);
        Assert.Equal(0, programa.Banco(db => db.UsuariosAcesso.Count()));
    }
}

public class AcessoLicencaContaTests(ProgramaComConta programa) : IClassFixture<ProgramaComConta>
{
    [Theory]
    [InlineData("123.456.789-00", "senha-forte-1", "Informe um CPF/CNPJ válido.")]
    [InlineData("529.982.247-25", "senha-errada", "CPF/CNPJ ou senha inválidos.")]
    public async Task EntrarRecusaComAMensagemDoCaso(string cpf, string senha, string mensagem)
    {
        using var cliente = programa.Fabrica.CreateClient();
        var token = await Navegador.Token(cliente, "/Acesso/Entrar");
        var pagina = await Navegador.Texto(await Navegador.Postar(cliente, "/Acesso/Entrar", token, ("CpfCnpj", cpf), ("Senha", senha), ("ReturnUrl", "/Pacientes")));
        Assert.Contains(mensagem, pagina);
        // ReturnUrl survives the refusal as a hidden value, so a corrected sign-in still leads to
        // /Pacientes.
        Assert.Contains("value=\"/Pacientes\"", pagina);
    }

    [Fact]
    public async Task EntrarSemLicencaUsavelLevaAAtivarBarraAsTelasESai()
    {
        using var cliente = Navegador.SemRedirecionar(programa);
        var token = await Navegador.Token(cliente, "/Acesso/Entrar");
        // The password is right, but this installation has no usable licence, so sign-in leads to
        // activation; the flag is written "True" because it comes from a bool's ToString.
        var entrada = await Navegador.Postar(cliente, "/Acesso/Entrar", token, ("CpfCnpj", "529.982.247-25"), ("Senha", "senha-forte-1"), ("ReturnUrl", ""));
        Assert.Equal("/Licenca/Ativar?novaSessao=True", entrada.Headers.Location?.OriginalString);

        Assert.Equal("/Licenca/Ativar", (await cliente.GetAsync("/Pacientes")).Headers.Location?.OriginalString);
        // A GET to a screen is redirected to activation, while a POST is refused with 403 and is
        // not redirected.
        Assert.Equal(HttpStatusCode.Forbidden, (await cliente.PostAsync("/Pacientes/Salvar", new FormUrlEncodedContent([]))).StatusCode);

        var sair = await cliente.GetStringAsync("/Acesso/Sair");
        Assert.Contains("action=\"/Acesso/Sair\"", sair);
        // The page is already loaded, so its token is read from it directly; Navegador.Token would
        // have fetched the page again.
        var token2 = Regex.Match(sair, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        await Navegador.Postar(cliente, "/Acesso/Sair", token2);
        // After signing out, the cookie authentication sends an absolute login URL followed by a
        // ReturnUrl query, which is why only its start is compared.
        Assert.StartsWith("http://localhost/Acesso/Entrar", (await cliente.GetAsync("/Licenca/Pagamento")).Headers.Location?.ToString());
    }

    [Theory]
    [InlineData("cpf", "529.982.247-25", true)]
    [InlineData("email", "Titular@Exemplo.COM", true)]
    [InlineData("celular", "(11) 91234-5678", true)]
    [InlineData("email", "outra@exemplo.com", false)]
    public async Task VerificarDuplicidadeComparaComoOCadastro(string campo, string valor, bool existe)
    {
        using var cliente = programa.Fabrica.CreateClient();
        var json = await cliente.GetStringAsync($"/Licenca/VerificarDuplicidade?campo={campo}&valor={Uri.EscapeDataString(valor)}");
        Assert.Equal(existe, JsonDocument.Parse(json).RootElement.GetProperty("existe").GetBoolean());
    }

    [Fact]
    public async Task CadastroRecusaEmailJaUsadoEscritoEmOutraCaixa()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = ProgramaEmTeste.Controlador<LicencaController>(escopo, programa.ContaId, "IniciarTeste");
        // The e-mail is the account's own address in lower case, so the form is refused as a
        // duplicate even though the CPF and phone are new.
        await controlador.IniciarTeste("Outra Pessoa", "111.444.777-35", "", "(62) 99876-5432", "titular@exemplo.com", "senha-forte-1", "senha-forte-1", true);
        Assert.Equal("CPF/CNPJ, e-mail ou celular já cadastrado.", controlador.ViewBag.Erro);
    }

    [Fact]
    public async Task PsicologoECadastradoComEmailConfirmadoEListado()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        PsicologosController Novo(string acao) => ProgramaEmTeste.Controlador<PsicologosController>(escopo, programa.ContaId, acao);
        var criar = Novo("Criar");
        Assert.Contains("data-mascara=\"telefone\"", await ProgramaEmTeste.Renderizar(criar, await criar.Criar()));

        // The JSON value is an anonymous object, so it is serialized and parsed again to read its
        // "id" property.
        var envio = (JsonResult)await Novo("EnviarCodigo").EnviarCodigo("Nova.Psi@Exemplo.com");
        var id = JsonDocument.Parse(JsonSerializer.Serialize(envio.Value)).RootElement.GetProperty("id").GetGuid();
        // The code is verified with the lower-case form of the address it was sent to, read from
        // the SMTP sink.
        Assert.IsType<JsonResult>(await Novo("VerificarCodigo").VerificarCodigo(id, "nova.psi@exemplo.com", programa.Caixa.UltimoCodigo()));
        var salvo = await Novo("Salvar").Salvar(new PsicologoForm
        {
            Documento = "111.444.777-35", Nome = "Nova Psi", Telefone1 = "(62) 99876-5432", Email = "nova.psi@exemplo.com", Senha = "senha-forte-1", ConfirmarSenha = "senha-forte-1"
        });
        Assert.Equal("Index", Assert.IsType<RedirectToActionResult>(salvo).ActionName);

        var indice = Novo("Index");
        var lista = WebUtility.HtmlDecode(await ProgramaEmTeste.Renderizar(indice, await indice.Index()));
        Assert.Contains("Nova Psi", lista);
        // The list shows the phone with the +55 prefix, while the document is stored as digits
        // only, which is how the query below finds the record.
        Assert.Contains("+55 (62) 99876-5432", lista);
        var psicologoId = programa.Banco(db => db.Psicologos.Single(p => p.Documento == "11144477735").Id);
        var editar = Novo("Editar");
        Assert.Contains("value=\"Nova Psi\"", await ProgramaEmTeste.Renderizar(editar, await editar.Editar(psicologoId)));
    }

    [Fact]
    public async Task PsicologoInvalidoVoltaAoFormularioComOsMotivos()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = ProgramaEmTeste.Controlador<PsicologosController>(escopo, programa.ContaId, "Salvar");
        // A form with a bad document, no password and no confirmed e-mail comes back with all
        // three reasons at once and saves nothing.
        var resultado = await controlador.Salvar(new PsicologoForm { Documento = "123", Nome = "Sem Dados", Telefone1 = "123", Email = "sem@exemplo.com" });
        var pagina = WebUtility.HtmlDecode(await ProgramaEmTeste.Renderizar(controlador, resultado));
        Assert.Contains("CPF/CNPJ inválido.", pagina);
        Assert.Contains("Defina uma senha para o cadastro.", pagina);
        Assert.Contains("Envie e confirme o código do e-mail.", pagina);
        Assert.Equal(0, programa.Banco(db => db.Psicologos.Count(p => p.Nome == "Sem Dados")));
    }

    [Fact]
    public async Task JanelaUnicaEmModoEstavelSoAceitaAJanelaQueDetemOControle()
    {
        // Only the stable-start setting is given, and the middleware is built by hand with a next
        // step that just counts the requests it lets through.
        var config = new ConfigurationBuilder().AddInMemoryCollection([KeyValuePair.Create<string, string?>("GalsaRen:InicializacaoEstavel", "true")]).Build();
        var controle = new ControleJanelaUnica(TimeProvider.System);
        var seguiu = 0;
        var janela = new JanelaUnicaMiddleware(_ => { seguiu++; return Task.CompletedTask; }, config);
        async Task<int> Pedir(string caminho, string? cookie)
        {
            var http = new DefaultHttpContext { User = Navegador.Usuario(1) };
            http.Request.Path = caminho;
            if (cookie is not null) http.Request.Headers.Cookie = "GalsaRen.Janela=" + cookie;
            await janela.InvokeAsync(http, controle);
            return http.Response.StatusCode;
        }
        var id = Guid.NewGuid().ToString();
        // Only one window can hold control: a second id cannot acquire it while the first holds
        // it.
        Assert.True(controle.Adquirir(id));
        Assert.False(controle.Adquirir(Guid.NewGuid().ToString()));

        // A signed-in request to a screen with no window cookie, or with another window's id, is
        // answered with 409.
        Assert.Equal(409, await Pedir("/Pacientes", null));
        Assert.Equal(409, await Pedir("/Pacientes", Guid.NewGuid().ToString()));
        // The holder's cookie passes, and /Acesso/Entrar passes without a cookie, so these two are
        // the requests counted below.
        await Pedir("/Pacientes", id);
        await Pedir("/Acesso/Entrar", null);
        Assert.Equal(2, seguiu);
    }
}

public class AcessoLicencaInstaladaTests(ProgramaComLicenca programa) : IClassFixture<ProgramaComLicenca>
{
    [Fact]
    public async Task ConfigurarCriaAContaDoDocumentoDaLicenca()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = ProgramaEmTeste.Controlador<AcessoController>(escopo, null, "Configurar");
        // With a licence stored and no account, the setup page asks for a password and its
        // confirmation.
        Assert.Contains("name=\"ConfirmarSenha\"", await ProgramaEmTeste.Renderizar(controlador, await controlador.Configurar()));

        // The controller runs outside any HTTP request, so the form is placed on Request.Form by
        // hand before ConfigurarPost reads it.
        controlador.HttpContext.Request.Form = Formulario(("CpfCnpj", "111.444.777-35"), ("Senha", "senha-forte-1"), ("ConfirmarSenha", "senha-forte-1"));
        await controlador.ConfigurarPost();
        // A valid CPF other than the one on the licence is refused.
        Assert.Equal("Informe o CPF/CNPJ vinculado à licença.", controlador.ViewBag.Erro);
        controlador.HttpContext.Request.Form = Formulario(("CpfCnpj", "529.982.247-25"), ("Senha", "senha-forte-1"), ("ConfirmarSenha", "senha-forte-1"));
        Assert.Equal("Entrar", Assert.IsType<RedirectToActionResult>(await controlador.ConfigurarPost()).ActionName);
        // The account created for the licence's document takes its digits-only form as the user
        // name.
        Assert.Equal("52998224725", programa.Banco(db => db.UsuariosAcesso.Single().NomeUsuario));
    }

    private static FormCollection Formulario(params (string Nome, string Valor)[] campos) =>
        new(campos.ToDictionary(c => c.Nome, c => new StringValues(c.Valor)));

    [Fact]
    public async Task PagamentoMostraOPixNoPrecoProgressivoQueSegueSemPagar()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controlador = ProgramaEmTeste.Controlador<LicencaController>(escopo, 1, "Pagamento");
        var pagina = WebUtility.HtmlDecode(await ProgramaEmTeste.Renderizar(controlador, await controlador.Pagamento()));
        Assert.Contains("R$ 117,31", pagina);

        // 25 months is outside the accepted range of 1 to 24.
        await controlador.Pagamento("titular@exemplo.com", "ESSENCIAL", 25);
        Assert.Equal("Escolha entre 1 e 24 meses.", controlador.ViewBag.Erro);
        var cobranca = Assert.IsType<ViewResult>(await controlador.Pagamento("titular@exemplo.com", "ESSENCIAL", 3));
        var pix = Assert.IsType<ResultadoPix>(cobranca.Model);
        // The charge keeps the price shown on the page and the three months asked for, and it is
        // not approved.
        Assert.Equal(("117,31", 3, false), (pix.Valor, pix.Quantidade, pix.Aprovado));
        Assert.Contains(pix.QrCode, await ProgramaEmTeste.Renderizar(controlador, cobranca));

        var conferencia = (JsonResult)await controlador.ConferirPagamento(pix.PagamentoId);
        var status = Assert.IsType<StatusPix>(conferencia.Value);
        // The licence server never reports a charge as paid, so the check stays PENDENTE.
        Assert.Equal(("PENDENTE", false), (status.Situacao, status.Aprovado));
    }

    [Theory]
    [InlineData("TESTE", "/Licenca/Pagamento")]
    [InlineData("PERMANENTE", "/Licenca/Ativar")]
    public async Task LicencaNaoUsavelLevaAPagamentoOuAtivarComoNaEntrada(string tipo, string destino)
    {
        // The licence type is changed for one case and set back to TESTE in the finally block,
        // because the other tests of this class share the same stored licence.
        using var escopo = programa.Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        var licenca = db.LicencasLocais.Single();
        licenca.Tipo = tipo;
        db.SaveChanges();
        try
        {
            var http = new DefaultHttpContext { RequestServices = escopo.ServiceProvider, User = Navegador.Usuario(1) };
            http.Request.Path = "/Pacientes";
            http.Request.Method = "GET";
            // The next step throws, so the test fails if the middleware lets the request through
            // instead of redirecting it.
            await new LicencaMiddleware(_ => throw new InvalidOperationException("passou"))
                .InvokeAsync(http, escopo.ServiceProvider.GetRequiredService<LicencaService>());
            // An unusable trial leads to payment, and any other type leads to activation, the same
            // as at sign-in.
            Assert.Equal(destino, http.Response.Headers.Location.ToString());
        }
        finally
        {
            licenca.Tipo = "TESTE";
            db.SaveChanges();
        }
    }

    [Fact]
    public async Task FiscalizacaoEmSegundoPlanoRegistraARecusaDoServidor()
    {
        // Raw SQL resets the row directly, with no tracked entity, so the worker starts from an
        // active licence that has never been checked.
        programa.Banco(db => db.Database.ExecuteSqlRaw("UPDATE LicencasLocais SET Situacao = 'ATIVA', UltimaTentativaValidacao = NULL"));
        var fiscalizacao = ActivatorUtilities.CreateInstance<FiscalizacaoLicencaWorker>(programa.Fabrica.Services);
        await fiscalizacao.StartAsync(default);
        LicencaLocal licenca;
        // Polls up to 100 times with 50 ms between reads, about 5 seconds in all, reading the row
        // without tracking so that each pass sees the worker's latest write.
        for (var i = 0; (licenca = programa.Banco(db => db.LicencasLocais.AsNoTracking().Single())).Situacao != "INVALIDA" && i < 100; i++) await Task.Delay(50);
        await fiscalizacao.StopAsync(default);
        Assert.Equal("INVALIDA", licenca.Situacao);
        Assert.NotNull(licenca.UltimaTentativaValidacao);
        var estado = programa.Fabrica.Services.GetRequiredService<FiscalizacaoLicenca>().Estado();
        // Once the licence server refuses, the shared check state is blocked and gives this
        // reason.
        Assert.Equal((true, "É necessária validação confiável da licença."), (estado.Bloqueado, estado.Motivo));
    }

    [Fact]
    public async Task FiscalizacaoBloqueiaAsTelasEDeixaSoAsRotasLivres()
    {
        var estado = programa.Fabrica.Services.GetRequiredService<FiscalizacaoLicenca>().Estado();
        // The state is blocked but a licence exists, which is why the middleware sends the user to
        // payment and not to activation.
        Assert.True(estado.Bloqueado && !estado.SemLicenca);
        using var escopo = programa.Fabrica.Services.CreateScope();
        var fiscalizacao = new FiscalizacaoLicencaMiddleware(_ => throw new InvalidOperationException("passou"));
        var pagina = new DefaultHttpContext { RequestServices = escopo.ServiceProvider, User = Navegador.Usuario(1) };
        pagina.Request.Path = "/Pacientes";
        pagina.Request.Method = "GET";
        await fiscalizacao.InvokeAsync(pagina, programa.Fabrica.Services.GetRequiredService<FiscalizacaoLicenca>(), escopo.ServiceProvider.GetRequiredService<LicencaService>());
        Assert.Equal("/Licenca/Pagamento", pagina.Response.Headers.Location.ToString());

        using var cliente = Navegador.SemRedirecionar(programa);
        // An anonymous client at the root is sent to sign-in, while the application-state route
        // answers 200 even while the licence is blocked.
        var inicio = await cliente.GetAsync("/");
        Assert.Equal("/Acesso/Entrar", inicio.Headers.Location!.AbsolutePath);
        Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/Acesso/EstadoAplicacao")).StatusCode);
    }

    [Fact]
    public async Task InicioMostraContadoresLicencaEAvisosDoLayout()
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        // Born on today's date thirty years ago, so the patient has a birthday today.
        db.Pacientes.Add(new Paciente { Nome = "Aniversariante", Ativo = true, Nascimento = DateOnly.FromDateTime(DateTime.Today.AddYears(-30)) });
        await db.SaveChangesAsync();
        var controlador = ProgramaEmTeste.Controlador<HomeController>(escopo, 1);
        // This flag in TempData is what makes the home page show the birthday notice.
        controlador.TempData["AvisarAniversariosLogin"] = true;

        var inicio = WebUtility.HtmlDecode(await ProgramaEmTeste.Renderizar(controlador, controlador.Index()));
        // The count of one depends on this patient being the only one in this installation's
        // database.
        Assert.Contains("<strong>1</strong> pacientes", inicio);
        Assert.Contains("Titular Teste", inicio);
        // The stored licence expired two days ago, so the layout shows the expired notice.
        Assert.Contains("Sua licença venceu.", inicio);
        Assert.Contains("Aniversariante", inicio);
        Assert.Contains("href=\"/Home/Sobre\"", inicio);
        var sobre = ProgramaEmTeste.Controlador<HomeController>(escopo, 1, "Sobre");
        Assert.Contains(VersaoExecutavel.Numero, await ProgramaEmTeste.Renderizar(sobre, sobre.Sobre()));
        var privacidade = ProgramaEmTeste.Controlador<HomeController>(escopo, 1, "Privacy");
        Assert.Contains("privacy policy", await ProgramaEmTeste.Renderizar(privacidade, privacidade.Privacy()));
    }
}
