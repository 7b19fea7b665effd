/*
 * The program starts on a fresh database: a new user opening / lands on the licence activation and
 * sign-up page, and the application state answers with its JSON.
 */
using System.Text.Json;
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
