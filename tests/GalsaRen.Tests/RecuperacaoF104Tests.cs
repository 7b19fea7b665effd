/*
 * Password recovery (F14): 404 while off, 503 while the live database lacks its schema, and the
 * whole flow on the fixture that BancoRecuperacao.NovoHomologacaoLinux creates, with a mailbox
 * that reads the code. Commercial homologation (F104): the client as Program registers it,
 * against the stand-in started on a free loopback port, and the checkout presentation.
 */
using System.Net;
using System.Text.Json;
using GalsaRen.Contratos.Comercial;
using GalsaRen.Experimental.F14;
using GalsaRen.Stubs;
using GalsaRen.Web.Controllers;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using GalsaRen.Web.Services.Comercial;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Primitives;
using Xunit;
using static GalsaRen.Tests.ProgramaEmTeste;

namespace GalsaRen.Tests;

/// <summary>
/// Second program instance with the F14 flag set to "true", so one test class can check both the
/// off and the on behaviour.
/// </summary>
public class ProgramaF14() : ProgramaEmTeste(new Dictionary<string, string?> { ["F14__Habilitada"] = "true" });

/// <summary>
/// xUnit shares each class fixture across every test in the class, so the off and on programs and
/// their live databases persist between tests.
/// </summary>
public class RecuperacaoF14Tests(ProgramaEmTeste desligado, ProgramaF14 ligado) : IClassFixture<ProgramaEmTeste>, IClassFixture<ProgramaF14>
{
    private const string Email = "titular@exemplo.com", Origem = "origem-teste";

    /// <summary>
    /// Records each send instead of delivering it; the tests read the recovery code from Enviados.
    /// </summary>
    private sealed class Caixa : IEmailRecuperacao
    {
        public List<(string Para, string Codigo)> Enviados { get; } = [];
        public Task EnviarAsync(string destinatario, string codigo, CancellationToken token) { Enviados.Add((destinatario, codigo)); return Task.CompletedTask; }
    }

    /// <summary>
    /// Settable clock: tests move Agora forward to pass expiry windows without waiting, and it
    /// starts at the real UTC time when it is created.
    /// </summary>
    private sealed class Relogio : TimeProvider
    {
        public DateTimeOffset Agora { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Agora;
    }

    /// <summary>
    /// A fresh fixture. Each request gets its own scope of the program's services in which the
    /// fixture's database and recovery service stand in for the live ones; every AppDbContext asked
    /// for is new, so no stale account is read.
    /// </summary>
    private sealed class Fixture : IDisposable
    {
        private readonly ProgramaEmTeste programa;
        /// <summary>
        /// Every scope handed out by Requisicao, kept so that Dispose can close them and their
        /// contexts.
        /// </summary>
        private readonly List<IDisposable> abertos = [];
        /// <summary>
        /// Each Fixture gets its own database in a folder named by a new Guid, so tests never share
        /// accounts or challenges.
        /// </summary>
        public BancoRecuperacao Banco { get; } = BancoRecuperacao.NovoHomologacaoLinux("/var/lib/galsaren-f14-homologacao/" + Guid.NewGuid().ToString("N"));
        public Caixa Caixa { get; } = new();
        public Relogio Relogio { get; } = new();
        /// <summary>
        /// Built once and returned by every scope, so challenges, pending sends and attempt counts
        /// carry over from one simulated request to the next.
        /// </summary>
        public RecuperacaoSenha Servico { get; }

        public Fixture(ProgramaEmTeste programa)
        {
            this.programa = programa;
            // Goes through a fixture scope, so CadastroVerificacaoService comes from the program
            // while the AppDbContext below is the fixture's own database.
            var servicos = Requisicao().ServiceProvider;
            Servico = new RecuperacaoSenha(Banco, servicos.GetRequiredService<CadastroVerificacaoService>(), Caixa, Relogio);
            var db = servicos.GetRequiredService<AppDbContext>();
            var usuario = new UsuarioAcesso { NomeUsuario = "52998224725", CpfCnpj = "52998224725", NomeRazaoSocial = "Titular Teste", Email = Email, EmailVerificado = true };
            // Hashed with Identity's PasswordHasher, so sign-in through AcessoController can
            // verify "senha-antiga-1".
            usuario.SenhaHash = new PasswordHasher<UsuarioAcesso>().HashPassword(usuario, "senha-antiga-1");
            db.UsuariosAcesso.Add(usuario);
            db.SaveChanges();
        }

        public IServiceScope Requisicao()
        {
            // Wraps a real scope of the program's host so that every other service still resolves
            // normally.
            var escopo = new Escopo(this, programa.Fabrica.Services.CreateScope());
            abertos.Add(escopo);
            return escopo;
        }

        private sealed class Escopo(Fixture fx, IServiceScope escopo) : IServiceScope, IServiceProvider
        {
            private readonly List<AppDbContext> contextos = [];
            public IServiceProvider ServiceProvider => this;
            public object? GetService(Type tipo)
            {
                // Type checks come first: the recovery service and AppDbContext are overridden,
                // and every other type falls through to the program's scope.
                if (tipo == typeof(RecuperacaoSenha)) return fx.Servico;
                if (tipo != typeof(AppDbContext)) return escopo.ServiceProvider.GetService(tipo);
                // A new context for each AppDbContext request, kept so the scope can dispose it.
                contextos.Add(fx.Banco.Contexto());
                return contextos[^1];
            }
            /// <summary>
            /// Disposes the fixture contexts before the wrapped program scope.
            /// </summary>
            public void Dispose() { contextos.ForEach(c => c.Dispose()); escopo.Dispose(); }
        }

        /// <summary>
        /// Requests a code and sends it; returns the challenge and the code the mailbox got.
        /// </summary>
        public async Task<(Guid Desafio, string Codigo)> Pedir()
        {
            // Solicitar alone does not put anything in the mailbox; the test only sees the code
            // after ProcessarEnviosAsync runs.
            var desafio = Servico.Solicitar(Email, Origem).Id;
            await Servico.ProcessarEnviosAsync();
            // Takes the most recent send; if nothing was sent, indexing the empty list throws
            // instead of returning a code.
            return (desafio, Caixa.Enviados[^1].Codigo);
        }

        public void Dispose()
        {
            abertos.ForEach(a => a.Dispose());
            // Closes pooled SQLite connections that could still hold the database files before the
            // folder is deleted recursively.
            SqliteConnection.ClearAllPools();
            Directory.Delete(Banco.Pasta, true);
        }
    }

    /// <summary>
    /// Produces an 8-digit code that always differs from the given one: "00000041" becomes
    /// "00000042", and "99999999" wraps to "00000000".
    /// </summary>
    private static string Outro(string codigo) => ((int.Parse(codigo) + 1) % 100000000).ToString("D8");

    /// <summary>
    /// Signs in through AcessoController.Entrar and returns the sign-in cookie, or null when refused.
    /// </summary>
    private static async Task<string?> Entrar(Fixture fx, string senha)
    {
        var acesso = Controlador<AcessoController>(fx.Requisicao(), null, "Entrar");
        // The form sends the document number with punctuation while the fixture stored digits
        // only, so sign-in must match the two forms.
        acesso.Request.Form = new FormCollection(new Dictionary<string, StringValues> { ["CpfCnpj"] = "529.982.247-25", ["Senha"] = senha });
        // Only a redirect counts as success; Single requires exactly one "GalsaRen.Acesso"
        // Set-Cookie, and Split keeps just name=value, dropping the cookie attributes.
        return await acesso.Entrar() is RedirectToActionResult
            ? acesso.Response.Headers.SetCookie.Single(c => c!.StartsWith("GalsaRen.Acesso="))!.Split(';')[0]
            : null;
    }

    /// <summary>
    /// Authenticates a request carrying the cookie through the program's cookie handler, which
    /// runs IntegracaoF14.ValidarCookie.
    /// </summary>
    private static async Task<bool> CookieValido(Fixture fx, string cookie)
    {
        // Services come from a fixture scope, so the cookie handler checks the account in the
        // fixture database rather than the live one.
        var http = new DefaultHttpContext { RequestServices = fx.Requisicao().ServiceProvider };
        http.Request.Headers.Cookie = cookie;
        return (await http.AuthenticateAsync("Cookies")).Succeeded;
    }

    [Fact]
    public async Task DesligadaResponde404()
    {
        // The program without the flag must hide the recovery route entirely.
        using var cliente = desligado.Fabrica.CreateClient();
        Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("/Acesso/Recuperacao/Solicitar")).StatusCode);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LigadaSemSchemaResponde503(bool tabelaVersoesVazia)
    {
        // Pooling is off so the connection to the live database is really closed before the
        // request. The two cases are a missing version table and a version table with no rows.
        using (var c = new SqliteConnection("Data Source=" + ligado.Banco + ";Pooling=false"))
        {
            c.Open();
            using var q = c.CreateCommand();
            q.CommandText = tabelaVersoesVazia ? "CREATE TABLE IF NOT EXISTS F14_Schema(Versao INTEGER PRIMARY KEY,AplicadaUtc TEXT NOT NULL)" : "DROP TABLE IF EXISTS F14_Schema";
            q.ExecuteNonQuery();
        }
        using var cliente = ligado.Fabrica.CreateClient();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await cliente.GetAsync("/Acesso/Recuperacao/Solicitar")).StatusCode);
        // Even without a usable schema, the background sender stays registered as a hosted
        // service.
        Assert.Contains(ligado.Fabrica.Services.GetServices<IHostedService>(), s => s is EnviosRecuperacaoF14);
    }

    [Fact]
    public async Task CodigoEnviadoRedefineSenhaQueEntraEEncerraCookieAntigo()
    {
        using var fx = new Fixture(ligado);
        var cookieAntigo = await Entrar(fx, "senha-antiga-1");
        // Confirms the old cookie works first, so its later rejection can only come from the
        // password reset.
        Assert.True(await CookieValido(fx, cookieAntigo!));

        var inicio = Controlador<RecuperacaoSenhaController>(fx.Requisicao(), null, "Solicitar");
        Assert.Contains("action=\"/Acesso/Recuperacao/Solicitar\"", await Renderizar(inicio, inicio.Solicitar()));
        var pedido = Controlador<RecuperacaoSenhaController>(fx.Requisicao(), null, "Solicitar");
        var telaCodigo = Assert.IsType<ViewResult>(pedido.Solicitar(Email));
        Assert.Contains("name=\"codigo\"", await Renderizar(pedido, telaCodigo));
        // The challenge id reaches the page through ViewBag, and the code form posts it back.
        Guid desafio = pedido.ViewBag.Desafio;
        await fx.Servico.ProcessarEnviosAsync();
        var (para, codigo) = Assert.Single(fx.Caixa.Enviados);
        Assert.Equal(Email, para);

        var errado = Controlador<RecuperacaoSenhaController>(fx.Requisicao(), null, "Codigo");
        // A wrong code redisplays the same view (no ViewName) with an error instead of moving on
        // to the password step.
        Assert.Null(Assert.IsType<ViewResult>(errado.Codigo(desafio, Email, Outro(codigo))).ViewName);
        Assert.NotNull(errado.ViewBag.Erro);

        var certo = Controlador<RecuperacaoSenhaController>(fx.Requisicao(), null, "Codigo");
        var telaSenha = Assert.IsType<ViewResult>(certo.Codigo(desafio, Email, codigo));
        Assert.Contains("name=\"permissao\"", await Renderizar(certo, telaSenha));
        var fim = Controlador<RecuperacaoSenhaController>(fx.Requisicao(), null, "NovaSenha");
        // The permission token issued on the correct code is the only link between the code step
        // and the new-password step.
        var concluida = Assert.IsType<ViewResult>(await fim.NovaSenha((string)certo.ViewBag.Permissao, "senha-nova-123", "senha-nova-123"));
        Assert.Contains("Senha redefinida", await Renderizar(fim, concluida));

        // After the reset the old cookie, the old password and only the new password are checked
        // in turn.
        Assert.False(await CookieValido(fx, cookieAntigo!));
        Assert.Null(await Entrar(fx, "senha-antiga-1"));
        Assert.True(await CookieValido(fx, (await Entrar(fx, "senha-nova-123"))!));
    }

    [Fact]
    public async Task MesmoEnderecoSoRecebeOutroCodigoAposDezMinutos()
    {
        using var fx = new Fixture(ligado);
        // Two requests from different origins for the same address within the window produce a
        // single email.
        fx.Servico.Solicitar(Email, Origem);
        fx.Servico.Solicitar(Email, "outra-origem");
        await fx.Servico.ProcessarEnviosAsync();
        Assert.Single(fx.Caixa.Enviados);
        // After ten minutes on the fake clock, the same address may receive a second code.
        fx.Relogio.Agora += TimeSpan.FromMinutes(10);
        await fx.Pedir();
        Assert.Equal(2, fx.Caixa.Enviados.Count);
    }

    [Fact]
    public async Task CincoCodigosErradosEncerramODesafio()
    {
        using var fx = new Fixture(ligado);
        var (desafio, codigo) = await fx.Pedir();
        // Five wrong codes, and then even the right code is refused, so the fifth failure closes
        // the challenge.
        for (var i = 0; i < 5; i++) Assert.False(fx.Servico.Verificar(desafio, Email, Outro(codigo), Origem).Concluida);
        Assert.False(fx.Servico.Verificar(desafio, Email, codigo, Origem).Concluida);
    }

    [Fact]
    public async Task CodigoVencidoNaoVale()
    {
        using var fx = new Fixture(ligado);
        var (desafio, codigo) = await fx.Pedir();
        // Ten minutes later the code that was just sent no longer verifies.
        fx.Relogio.Agora += TimeSpan.FromMinutes(10);
        Assert.False(fx.Servico.Verificar(desafio, Email, codigo, Origem).Concluida);
    }

    [Fact]
    public async Task PermissaoVencidaNaoRedefine()
    {
        using var fx = new Fixture(ligado);
        var (desafio, codigo) = await fx.Pedir();
        // Builds a token with the same protector purpose and payload fields as a real permission,
        // expiring one second ago by the real clock and not Relogio, so expiry alone makes it
        // fail.
        var vencida = fx.Requisicao().ServiceProvider.GetRequiredService<IDataProtectionProvider>().CreateProtector("GalsaRen.F14.Redefinicao.v1").ToTimeLimitedDataProtector()
            .Protect(JsonSerializer.Serialize(new { Id = desafio, Email, Codigo = codigo }), DateTimeOffset.UtcNow.AddSeconds(-1));
        var tela = Controlador<RecuperacaoSenhaController>(fx.Requisicao(), null, "NovaSenha");
        Assert.Null(Assert.IsType<ViewResult>(await tela.NovaSenha(vencida, "senha-nova-123", "senha-nova-123")).ViewName);
        Assert.NotNull(tela.ViewBag.Erro);
        // The rejected token leaves the old password in force.
        Assert.NotNull(await Entrar(fx, "senha-antiga-1"));
    }
}

/// <summary>
/// xUnit creates a new instance for each test, so every test starts its own server and service
/// provider in InitializeAsync.
/// </summary>
public class ComercialF104Tests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free loopback port; the bound address is read from Urls after
    /// StartAsync.
    /// </summary>
    private readonly WebApplication substituto = ProgramaStubs.Criar(["--urls", "http://127.0.0.1:0"]);
    private ServiceProvider servicos = null!;

    /// <summary>
    /// The services as Program registers the client, in the homologation environment.
    /// </summary>
    private static IServiceCollection Servicos(string servidor, string ambiente = "HomologacaoF104")
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["F104Cliente:HomologacaoHabilitada"] = "true", ["F104Cliente:Servidor"] = servidor }).Build();
        var env = new HostingEnvironment { EnvironmentName = ambiente };
        // The client is registered by the same extension method the program uses, on top of
        // in-memory configuration and an environment with the given name.
        return new ServiceCollection().AddSingleton<IConfiguration>(config).AddSingleton<IHostEnvironment>(env)
            .RegistrarClienteHomologacaoF104(config, env);
    }

    public async Task InitializeAsync()
    {
        await substituto.StartAsync();
        servicos = Servicos(substituto.Urls.First()).BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The client's services are disposed before the server they talk to.
        await servicos.DisposeAsync();
        await substituto.DisposeAsync();
    }

    private async Task<ClienteHomologacaoF104> Entrar()
    {
        var cliente = servicos.GetRequiredService<ClienteHomologacaoF104>();
        await cliente.EntrarAsync(new AcessoHomologacaoF104("529.982.247-25", "CHAVE-HOMOLOGACAO", "dispositivo-teste"));
        return cliente;
    }

    [Fact]
    public async Task ClienteCotaPeloPrecoProgressivoEPixFicaPendente()
    {
        var cliente = await Entrar();
        var cotacao = await cliente.CotarAsync("ESSENCIAL", 3);
        Assert.Equal(CalculosMensais.ComprarEssencialProgressivo(3).TotalCentavos, cotacao.TotalCentavos);
        var pix = await cliente.CriarPixAsync(cotacao.Id);
        Assert.Equal("PendentePagamento", pix.Estado);
        // A stored quotation reads back equal, and a second Pix request for the same quotation
        // returns the same result.
        Assert.Equal(cotacao, await cliente.ConsultarAsync(cotacao.Id));
        Assert.Equal(pix, await cliente.CriarPixAsync(cotacao.Id));
    }

    [Fact]
    public async Task SemSessaoNaoHaCotacao()
    {
        var cliente = servicos.GetRequiredService<ClienteHomologacaoF104>();
        // Without EntrarAsync, quoting fails with this message instead of calling the server.
        Assert.Equal("F104_SESSAO_AUSENTE", (await Assert.ThrowsAsync<InvalidOperationException>(() => cliente.CotarAsync("ESSENCIAL"))).Message);
    }

    [Fact]
    public void SoAceitaServidorHttpEmIpDeLoopback()
        => Assert.Equal("F104_CLIENTE_EXIGE_LOOPBACK", Assert.Throws<InvalidOperationException>(() => Servicos("http://localhost:5081")).Message);

    [Fact]
    public void ForaDoAmbienteDeHomologacaoNaoHaCliente()
    {
        // Outside the homologation environment, nothing registers the client, so resolving it
        // yields null.
        using var provedor = Servicos(substituto.Urls.First(), "Development").BuildServiceProvider();
        Assert.Null(provedor.GetService<ClienteHomologacaoF104>());
    }

    [Theory]
    [InlineData("PIX-1", EstadoApresentacaoF104.PendentePagamento, 1000L)]
    [InlineData("", EstadoApresentacaoF104.Revisao, null)]
    public void ApresentacaoPrecificaECalculaUpgrade(string evidencia, EstadoApresentacaoF104 estado, long? diferenca)
    {
        var tabela = new Dictionary<PlanoMensal, PrecoMensal>
        {
            [PlanoMensal.Essencial] = new(PlanoMensal.Essencial, 3990, "V1"),
            [PlanoMensal.Profissional] = new(PlanoMensal.Profissional, 5990, "V1")
        };
        var modelo = ApresentacaoComercialF104.Preparar(new FlagsComercialF104 { InterfaceExperimental = true, AmbienteFicticio = true },
            new PedidoCompraMensal("PROFISSIONAL", 2), tabela, EstadoApresentacaoF104.PendentePagamento, disponivel: 100);
        // Expects a total of 11980, which is 2 × 5990 for two months of Profissional, with the
        // given 100 available messages passed through unchanged.
        Assert.Equal((11980L, 220, 100), (modelo.TotalCentavos, modelo.LimiteMensagens, modelo.DisponivelMensagens));
        var inicio = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // A 30-day Essencial period, 5990 as the upgrade price and a 3990 credit whose evidence
        // string is the theory parameter.
        var periodo = new PeriodoUpgrade(new PeriodoMensal(Guid.NewGuid(), inicio, inicio.AddDays(30), PlanoMensal.Essencial), 5990, new CreditoPeriodo(evidencia, 3990));
        var upgrade = CalculosMensais.CotarUpgrade(Guid.NewGuid(), Guid.NewGuid(), "V1", 0, [periodo], inicio.AddDays(15), inicio.AddDays(15).AddMinutes(15));
        var comUpgrade = ApresentacaoComercialF104.ComUpgrade(modelo, upgrade);
        // With evidence "PIX-1" the state stays pending with a difference of 1000; with empty
        // evidence the state is Revisao and no difference is given.
        Assert.Equal((estado, diferenca), (comUpgrade.Estado, comUpgrade.DiferencaUpgradeCentavos));
    }
}
