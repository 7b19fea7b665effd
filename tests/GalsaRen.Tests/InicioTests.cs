/*
 * The program starts on a fresh database: a new user opening / lands on the licence activation and
 * sign-up page, and the application state answers with its JSON. Started as the launcher starts it
 * (stable mode), its local control answers only with the control token.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GalsaRen.Tests;

public class InicioTests(ProgramaEmTeste programa) : IClassFixture<ProgramaEmTeste>
{
    [Fact]
    public async Task NovoUsuarioChegaAAtivacaoComFormulario()
    {
        using var cliente = programa.Fabrica.CreateClient();
        var resposta = await cliente.GetAsync("/");
        var html = await resposta.Content.ReadAsStringAsync();
        Assert.Equal("/Licenca/Ativar", resposta.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("action=\"/Licenca/Ativar\"", html);
        Assert.Contains("action=\"/Licenca/IniciarTeste\"", html);
    }

    [Fact]
    public async Task EstadoAplicacaoRespondeJson()
    {
        using var cliente = programa.Fabrica.CreateClient();
        using var json = JsonDocument.Parse(await cliente.GetStringAsync("/Acesso/EstadoAplicacao"));
        Assert.Equal("GalsaRen", json.RootElement.GetProperty("aplicacao").GetString());
    }
}

/// <summary>
/// The program in stable mode, with the data folder, installation id and control token that the
/// launcher passes.
/// </summary>
public sealed class ProgramaEstavel() : ProgramaEmTeste(new Dictionary<string, string?>
{
    ["ASPNETCORE_ENVIRONMENT"] = "Production",
    ["GalsaRen__InicializacaoEstavel"] = "true",
    ["GalsaRen__DiretorioDados"] = Path.Combine(Path.GetTempPath(), "galsaren-estavel-" + Guid.NewGuid().ToString("N")),
    ["GalsaRen__InstalacaoId"] = "instalacao-teste-0001",
    ["GalsaRen__ControleLocalToken"] = Token,
}, kestrel: true)
{
    public const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
}

public class InicializacaoEstavelTests(ProgramaEstavel programa) : IClassFixture<ProgramaEstavel>
{
    [Fact]
    public async Task ControleLocalSoRespondeComOTokenEEncerraAAplicacao()
    {
        using var cliente = programa.Fabrica.CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await cliente.GetAsync("/__galsaren/estado")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await cliente.PostAsync("/__galsaren/encerrar", null)).StatusCode);

        cliente.DefaultRequestHeaders.Add("X-GalsaRen-Controle", ProgramaEstavel.Token);
        using var estado = JsonDocument.Parse(await cliente.GetStringAsync("/__galsaren/estado"));
        Assert.Equal(("Production", Environment.ProcessId), (estado.RootElement.GetProperty("ambiente").GetString(), estado.RootElement.GetProperty("pid").GetInt32()));
        var vida = programa.Fabrica.Services.GetRequiredService<IHostApplicationLifetime>();
        Assert.False(vida.ApplicationStopping.IsCancellationRequested);
        Assert.Equal(HttpStatusCode.Accepted, (await cliente.PostAsync("/__galsaren/encerrar", null)).StatusCode);
        Assert.True(vida.ApplicationStopping.WaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
    }
}
