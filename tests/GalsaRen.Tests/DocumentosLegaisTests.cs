/*
 * Legal documents, terms and resources, tried from behind the licence gate: the acceptance gate,
 * the documents screen (accept, history, reading), the sign-up acceptance, the terms pages and the
 * resources page and manual; then the rules they rest on (tokens, checkbox, tampered rows and the
 * catalogue).
 */
using System.Security.Claims;
using System.Text.Json;
using GalsaRen.Web.Controllers;
using GalsaRen.Web.Data;
using GalsaRen.Web.Middleware;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using static GalsaRen.Web.Services.NaturezaAlteracaoLegal;

namespace GalsaRen.Tests;

/// <summary>
/// Drives the legal-document acceptance flow against the shared program fixture. Each test creates
/// an account, opens a fresh service scope and calls the gate middleware, a controller or the
/// acceptance control directly; the anonymous reading pages go through an HTTP client instead. A
/// new account has accepted nothing, so the gate diverts it until ContaAceita or an accepted post
/// records both documents. Presentation tokens from Index or ApresentarAsync are handed back
/// unchanged to Aceitar or RegistrarAsync, which ties each acceptance to what was shown. The
/// catalogue tests replace the registered catalogue with a hand-built history from D and expect
/// Atuais to throw when that history breaks one of its rules.
/// </summary>
public class DocumentosLegaisTests(ProgramaEmTeste programa) : IClassFixture<ProgramaEmTeste>
{
    /// <summary>
    /// In-memory catalogue whose Ativo is fixed to true, so the catalogue tests turn only on the
    /// contents of the history they pass.
    /// </summary>
    private sealed record Catalogo(IReadOnlyList<DocumentoLegal> Historico) : ICatalogoDocumentosLegais
    {
        public bool Ativo => true;
    }

    /// <summary>
    /// Resolves the control as the program registers it, with the program's own catalogue.
    /// </summary>
    private static ControleDocumentosLegais Controle(IServiceScope escopo) => escopo.ServiceProvider.GetRequiredService<ControleDocumentosLegais>();

    /// <summary>
    /// Builds a control by hand from the scope's database, data protection and host environment,
    /// with the given history in place of the registered catalogue. Controls built this way share
    /// one database, so an acceptance written through one control built on an older history can be
    /// read by another control built on a newer one.
    /// </summary>
    private static ControleDocumentosLegais Controle(IServiceScope escopo, params DocumentoLegal[] historico) =>
        new(escopo.ServiceProvider.GetRequiredService<AppDbContext>(), new Catalogo(historico),
            escopo.ServiceProvider.GetRequiredService<IDataProtectionProvider>(), escopo.ServiceProvider.GetRequiredService<IHostEnvironment>());

    /// <summary>
    /// The id is also passed as the second constructor argument, and the id and version are
    /// appended to the text, so entries differ in content even with the default text. For example,
    /// D("TERMOS", "1.1", "1.0", Editorial) carries the text "Texto TERMOS 1.1".
    /// </summary>
    private static DocumentoLegal D(string id, string versao, string material, NaturezaAlteracaoLegal natureza = Material,
        string texto = "Texto", bool teste = false, bool aprovado = true) =>
        new(id, id, versao, material, natureza, $"{texto} {id} {versao}", teste, aprovado);

    /// <summary>
    /// Runs TermosUsoMiddleware once on a synthetic request for the given user id. The next
    /// delegate only records that it was reached. The result is "segue" when the request was passed
    /// on, and otherwise the status code and Location header, such as "302
    /// /DocumentosLegais?returnUrl=%2FPacientes", or "428 " when no Location is set.
    /// </summary>
    private static async Task<string> Requisicao(IServiceScope escopo, int usuario, string metodo, string caminho)
    {
        var http = new DefaultHttpContext { RequestServices = escopo.ServiceProvider };
        http.Request.Method = metodo;
        http.Request.Path = caminho;
        // Giving the identity an authentication type makes it count as authenticated, so the
        // middleware sees a signed-in user whose NameIdentifier is the account id.
        http.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, usuario.ToString())], "Cookies"));
        var seguiu = false;
        await new TermosUsoMiddleware(_ => { seguiu = true; return Task.CompletedTask; })
            .InvokeAsync(http, escopo.ServiceProvider.GetRequiredService<AppDbContext>());
        return seguiu ? "segue" : $"{http.Response.StatusCode} {http.Response.Headers.Location}";
    }

    /// <summary>
    /// Creates an account and records the sign-up acceptance with the checkbox ticked, in a scope
    /// that is disposed before the caller opens its own.
    /// </summary>
    private async Task<int> ContaAceita()
    {
        var id = programa.CriarConta();
        using var escopo = programa.Fabrica.Services.CreateScope();
        await Controle(escopo).RegistrarCadastroInicialAsync(id, true);
        return id;
    }

    /// <summary>
    /// A new account's GET of a protected page is redirected to the documents screen with its path
    /// as an encoded returnUrl, and a POST gets 428 with no Location. The documents screen itself
    /// is let through so the account can accept.
    /// </summary>
    [Theory]
    [InlineData("GET", "/Pacientes", "302 /DocumentosLegais?returnUrl=%2FPacientes")]
    [InlineData("POST", "/Pacientes", "428 ")]
    [InlineData("GET", "/DocumentosLegais", "segue")]
    public async Task PortaoDeAceiteDesviaContaNova(string metodo, string caminho, string esperado)
    {
        var id = programa.CriarConta();
        using var escopo = programa.Fabrica.Services.CreateScope();
        Assert.Equal(esperado, await Requisicao(escopo, id, metodo, caminho));
    }

    [Fact]
    public async Task PortaoDeixaPassarQuemAceitou()
    {
        var id = await ContaAceita();
        using var escopo = programa.Fabrica.Services.CreateScope();
        Assert.Equal("segue", await Requisicao(escopo, id, "POST", "/Pacientes"));
    }

    [Fact]
    public async Task TelaDeAceiteRecusaSemMarcarEAceitaDevolvendoAoRetorno()
    {
        var id = programa.CriarConta();
        using var escopo = programa.Fabrica.Services.CreateScope();
        var tela = ProgramaEmTeste.Controlador<DocumentosLegaisController>(escopo, id);
        // Index is called twice, once to render and once to read the model; nothing is accepted in
        // between, so both reflect the same pending state.
        var html = await ProgramaEmTeste.Renderizar(tela, await tela.Index("/Pacientes"));
        var modelo = (TelaAceitesLegais)((ViewResult)await tela.Index("/Pacientes")).Model!;
        // The accept screen lists PRIVACIDADE before TERMOS, whereas the resources page in
        // ConsultaMostraDocumentosComHoraDoAceite lists TERMOS first.
        Assert.Equal(new[] { "PRIVACIDADE", "TERMOS" }, modelo.Documentos.Select(x => x.Documento.Id));
        Assert.All(modelo.Documentos, x => Assert.True(x.Pendente));
        Assert.Contains("TERMOS DE USO DO GALSAREN", html);
        // Splitting on a marker gives one more piece than the number of occurrences, so this
        // expects exactly two presentation fields, one per pending document.
        Assert.Equal(2, html.Split("name=\"apresentacoes\"").Length - 1);
        Assert.Contains("type=\"checkbox\" name=\"aceitou\"", html);
        var tokens = modelo.Documentos.Select(x => x.Token).ToArray();

        var post = ProgramaEmTeste.Controlador<DocumentosLegaisController>(escopo, id, "Aceitar");
        // Posting without the checkbox re-renders with 400 and a message, and records nothing. The
        // second post succeeds with the same tokens.
        var recusa = await ProgramaEmTeste.Renderizar(post, await post.Aceitar(tokens, false, "/Pacientes"));
        Assert.Equal(400, post.Response.StatusCode);
        Assert.Contains("Confirme expressamente a concord", recusa);

        post = ProgramaEmTeste.Controlador<DocumentosLegaisController>(escopo, id, "Aceitar");
        Assert.Equal("/Pacientes", Assert.IsType<LocalRedirectResult>(await post.Aceitar(tokens, true, "/Pacientes")).Url);

        var historico = ProgramaEmTeste.Controlador<DocumentosLegaisController>(escopo, id, "Historico");
        var resultado = await historico.Historico();
        var lista = await ProgramaEmTeste.Renderizar(historico, resultado);
        // Two records, no ids in ViewBag.Invalidos (both seals check out) and the post-form
        // evidence marker twice, one per document; the sign-up path stores a different marker.
        Assert.Equal(2, ((IReadOnlyList<AceiteDocumentoLegal>)((ViewResult)resultado).Model!).Count);
        Assert.Empty((string[])historico.ViewBag.Invalidos);
        Assert.Equal(2, lista.Split("CHECKBOX_EXPLICITO_POST_ANTIFORGERY_V1").Length - 1);
        Assert.DoesNotContain("Selo violado", lista);
    }

    [Fact]
    public async Task CadastroInicialRegistraOsDoisAceites()
    {
        var id = programa.CriarConta();
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controle = Controle(escopo);
        // An unticked sign-up throws ArgumentException and leaves both documents pending.
        await Assert.ThrowsAsync<ArgumentException>(() => controle.RegistrarCadastroInicialAsync(id, false));
        Assert.Equal(2, (await controle.PendentesAsync(id)).Count);
        await controle.RegistrarCadastroInicialAsync(id, true);
        Assert.Empty(await controle.PendentesAsync(id));
        var historico = await controle.HistoricoAsync(id);
        Assert.Equal(2, historico.Count);
        // Each record carries the sign-up evidence marker and passes IntegridadeValida.
        Assert.All(historico, x => Assert.True(x.Evidencia == "CHECKBOX_EXPLICITO_CADASTRO_INICIAL_V1" && controle.IntegridadeValida(x)));
    }

    [Theory]
    [InlineData("TERMOS", 200, "TERMOS DE USO DO GALSAREN")]
    [InlineData("OUTRO", 404, "")]
    public async Task LeituraAnonimaDoDocumentoVigente(string documento, int status, string trecho)
    {
        // The client carries no sign-in, so the current document is readable anonymously. An
        // unknown id gives 404, and its empty expected text is contained in any body.
        using var cliente = programa.Fabrica.CreateClient();
        var resposta = await cliente.GetAsync("/DocumentosLegais/Ler?documento=" + documento);
        Assert.Equal(status, (int)resposta.StatusCode);
        Assert.Contains(trecho, await resposta.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TermosLerEAceitar()
    {
        using var cliente = programa.Fabrica.CreateClient();
        var leitura = await cliente.GetStringAsync("/Termos/Ler");
        Assert.Contains("Uso responsável dos dados clínicos", leitura);
        // The anonymous reading page shows the text without the accept checkbox; the Aceitar page
        // for a signed-in account shows it.
        Assert.DoesNotContain("name=\"aceitou\"", leitura);

        var id = programa.CriarConta();
        using var escopo = programa.Fabrica.Services.CreateScope();
        var termos = ProgramaEmTeste.Controlador<TermosController>(escopo, id, "Aceitar");
        Assert.Contains("name=\"aceitou\"", await ProgramaEmTeste.Renderizar(termos, await termos.Aceitar("/Pacientes")));
        termos = ProgramaEmTeste.Controlador<TermosController>(escopo, id, "Aceitar");
        // An unticked post re-renders with a prompt. The ticked post then redirects to the return
        // address and stores TermosUso.VersaoAtual on the account.
        Assert.Contains("Para continuar, confirme", await ProgramaEmTeste.Renderizar(termos, await termos.Aceitar(false, "/Pacientes")));
        Assert.Equal("/Pacientes", Assert.IsType<LocalRedirectResult>(await termos.Aceitar(true, "/Pacientes")).Url);
        var usuario = await escopo.ServiceProvider.GetRequiredService<AppDbContext>().UsuariosAcesso.AsNoTracking().SingleAsync(x => x.Id == id);
        Assert.Equal(TermosUso.VersaoAtual, usuario.TermosVersaoAceita);
        // With a null return address, the one-argument overload answers with a redirect to an
        // action rather than a local redirect.
        Assert.IsType<RedirectToActionResult>(await termos.Aceitar((string?)null));
    }

    [Fact]
    public async Task ManualEmPdfComIntervalo()
    {
        var id = programa.CriarConta();
        using var escopo = programa.Fabrica.Services.CreateScope();
        var recursos = ProgramaEmTeste.Controlador<RecursosController>(escopo, id, "Manual");
        recursos.Request.Method = "GET";
        // Asks for bytes 0 to 7, that is the first 8 bytes, which the check below expects to be
        // the 8-character header "%PDF-1.4", answered as 206 Partial Content with the PDF content
        // type.
        recursos.Request.Headers.Range = "bytes=0-7";
        var corpo = await ProgramaEmTeste.Renderizar(recursos, recursos.Manual());
        Assert.Equal(206, recursos.Response.StatusCode);
        Assert.Equal("application/pdf", recursos.Response.ContentType);
        Assert.Equal("%PDF-1.4", corpo);
    }

    [Fact]
    public async Task ConsultaMostraDocumentosComHoraDoAceite()
    {
        var id = await ContaAceita();
        using var escopo = programa.Fabrica.Services.CreateScope();
        var recursos = ProgramaEmTeste.Controlador<RecursosController>(escopo, id, "DocumentosLegais");
        var resultado = await recursos.DocumentosLegais();
        var html = await ProgramaEmTeste.Renderizar(recursos, resultado);
        var modelo = (ConsultaJuridicaViewModel)((ViewResult)resultado).Model!;
        var aceites = await Controle(escopo).HistoricoAsync(id);
        // Both documents are reported at version 1.2 with confirmed integrity. Each shows the
        // recorded acceptance time, rendered as dd/MM/yyyy HH:mm:ss followed by (UTC).
        Assert.Equal(new[] { "TERMOS", "PRIVACIDADE" }, modelo.Documentos.Select(x => x.Id));
        Assert.All(modelo.Documentos, d =>
        {
            Assert.Equal("1.2", d.Versao);
            Assert.True(d.IntegridadeConfirmada);
            Assert.Equal(aceites.Single(x => x.Documento == d.Id).AceitoUtc, d.AceitoUtc);
            Assert.Contains($"{d.AceitoUtc:dd/MM/yyyy HH:mm:ss} (UTC)", html);
        });
        Assert.Contains("TERMOS DE USO DO GALSAREN", html);
    }

    /// <summary>
    /// Four unusable tokens: one issued to another account, one built by hand whose expiry is a
    /// minute past, one for the older TERMOS 1.1 from the registered history, and a string that is
    /// not a token. Each refusal must name its own cause.
    /// </summary>
    [Theory]
    [InlineData("alheio", "de outro usuario")]
    [InlineData("expirado", "expirada")]
    [InlineData("antigo", "O documento mudou")]
    [InlineData("invalido", "Apresentacao invalida")]
    public async Task ApresentacaoRecusada(string caso, string mensagem)
    {
        var id = programa.CriarConta();
        using var escopo = programa.Fabrica.Services.CreateScope();
        var controle = Controle(escopo);
        var termos = controle.Atuais().Single(x => x.Id == "TERMOS");
        var usuario = await escopo.ServiceProvider.GetRequiredService<AppDbContext>().UsuariosAcesso.AsNoTracking().SingleAsync(x => x.Id == id);
        var token = caso switch
        {
            "alheio" => await controle.ApresentarAsync(programa.CriarConta(), termos),
            "expirado" => escopo.ServiceProvider.GetRequiredService<IDataProtectionProvider>().CreateProtector("GalsaRen.DocumentosLegais.Apresentacao.v1")
                .Protect(JsonSerializer.Serialize(new { Usuario = id, Identidade = ControleDocumentosLegais.Identidade(usuario), Documento = "TERMOS", termos.Versao, termos.Hash, ExpiraUtc = DateTime.UtcNow.AddMinutes(-1) })),
            "antigo" => await controle.ApresentarAsync(id, escopo.ServiceProvider.GetRequiredService<ICatalogoDocumentosLegais>().Historico.First(x => x.Id == "TERMOS" && x.Versao == "1.1")),
            _ => "nao-e-um-token"
        };
        Assert.Contains(mensagem, (await Assert.ThrowsAsync<ArgumentException>(() => controle.RegistrarAsync(id, token, true))).Message);
        // Even a valid token is refused when the checkbox is not ticked. The empty history then
        // shows that none of the refusals wrote anything.
        var valido = await controle.ApresentarAsync(id, termos);
        await Assert.ThrowsAsync<ArgumentException>(() => controle.RegistrarAsync(id, valido, false));
        Assert.Empty(await controle.HistoricoAsync(id));
    }

    [Fact]
    public async Task AceiteAdulteradoQuebraOSeloEBloqueiaNovoAceite()
    {
        var id = await ContaAceita();
        using var escopo = programa.Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        var aceite = await db.AceitesDocumentosLegais.SingleAsync(x => x.UsuarioId == id && x.Documento == "TERMOS");
        aceite.Evidencia = "OUTRA";
        // A change to a stored acceptance through the context is refused on save with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.SaveChangesAsync());
        // Drops the rejected change so the raw update below and later queries start from an empty
        // tracker.
        db.ChangeTracker.Clear();
        // Appends a space to the stored content in SQL, outside the context, so the row no longer
        // matches its seal.
        await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE AceitesDocumentosLegais SET Conteudo = Conteudo || ' ' WHERE Id = {aceite.Id}");

        var historico = ProgramaEmTeste.Controlador<DocumentosLegaisController>(escopo, id, "Historico");
        Assert.Contains("Selo violado", await ProgramaEmTeste.Renderizar(historico, await historico.Historico()));
        // The history marks the seal as broken and lists exactly the tampered row's id.
        Assert.Equal(new[] { aceite.Id }, (string[])historico.ViewBag.Invalidos);

        var tela = (TelaAceitesLegais)((ViewResult)await ProgramaEmTeste.Controlador<DocumentosLegaisController>(escopo, id).Index()).Model!;
        var post = ProgramaEmTeste.Controlador<DocumentosLegaisController>(escopo, id, "Aceitar");
        var resultado = await post.Aceitar(tela.Documentos.Select(x => x.Token).ToArray(), true, "/Pacientes");
        // While a tampered acceptance is stored, a new acceptance with fresh tokens and a ticked
        // checkbox renders the Falha view with 503 instead of redirecting.
        Assert.Equal("Falha", ((ViewResult)resultado).ViewName);
        Assert.Contains("Aceite não registrado", await ProgramaEmTeste.Renderizar(post, resultado));
        Assert.Equal(503, post.Response.StatusCode);
    }

    [Theory]
    [InlineData("rascunho")]
    [InlineData("naoPublicar")]
    [InlineData("idDesconhecido")]
    [InlineData("repetida")]
    [InlineData("materialDivergente")]
    [InlineData("editorialSemAnterior")]
    [InlineData("editorialOutraMaterial")]
    [InlineData("semPrivacidade")]
    [InlineData("testeMisturado")]
    [InlineData("testeForaDaFixture")]
    public void CatalogoInvalidoNaoAtiva(string caso)
    {
        using var escopo = programa.Fabrica.Services.CreateScope();
        // Each case breaks one rule: an unapproved draft, a "do not publish" text, an unknown id,
        // a duplicated version, a TERMOS 1.1 that is Material but names material version 1.0, an
        // Editorial first version, an Editorial 1.1 naming a new material version, a missing
        // PRIVACIDADE, and a test entry mixed with real ones.
        DocumentoLegal[] historico = caso switch
        {
            "rascunho" => [D("TERMOS", "1.0", "1.0", aprovado: false), D("PRIVACIDADE", "1.0", "1.0")],
            "naoPublicar" => [D("TERMOS", "1.0", "1.0", texto: "NÃO PUBLICAR"), D("PRIVACIDADE", "1.0", "1.0")],
            "idDesconhecido" => [D("TERMOS", "1.0", "1.0"), D("PRIVACIDADE", "1.0", "1.0"), D("COOKIES", "1.0", "1.0")],
            "repetida" => [D("TERMOS", "1.0", "1.0"), D("TERMOS", "1.0", "1.0", texto: "Outro"), D("PRIVACIDADE", "1.0", "1.0")],
            "materialDivergente" => [D("TERMOS", "1.0", "1.0"), D("TERMOS", "1.1", "1.0"), D("PRIVACIDADE", "1.0", "1.0")],
            "editorialSemAnterior" => [D("TERMOS", "1.0", "1.0", Editorial), D("PRIVACIDADE", "1.0", "1.0")],
            "editorialOutraMaterial" => [D("TERMOS", "1.0", "1.0"), D("TERMOS", "1.1", "1.1", Editorial), D("PRIVACIDADE", "1.0", "1.0")],
            "semPrivacidade" => [D("TERMOS", "1.0", "1.0")],
            "testeMisturado" => [D("TERMOS", "1.0", "1.0", teste: true), D("PRIVACIDADE", "1.0", "1.0")],
            _ => [D("TERMOS", "1.0", "1.0", teste: true, aprovado: false), D("PRIVACIDADE", "1.0", "1.0", teste: true, aprovado: false)]
        };
        Assert.Throws<InvalidOperationException>(() => Controle(escopo, historico).Atuais());
    }

    [Theory]
    [InlineData(Editorial, new string[0])]
    [InlineData(Material, new[] { "TERMOS" })]
    public async Task SoAlteracaoMaterialPedeNovoAceite(NaturezaAlteracaoLegal natureza, string[] pendentes)
    {
        var id = programa.CriarConta();
        using var escopo = programa.Fabrica.Services.CreateScope();
        DocumentoLegal[] anteriores = [D("TERMOS", "1.0", "1.0"), D("PRIVACIDADE", "1.0", "1.0")];
        // The account accepts version 1.0 of both documents under the older history.
        await Controle(escopo, anteriores).RegistrarCadastroInicialAsync(id, true);
        // Adds TERMOS 1.1. An Editorial change keeps material version 1.0, so nothing becomes
        // pending; a Material change names 1.1, so only TERMOS asks for a new acceptance.
        var controle = Controle(escopo, [.. anteriores, D("TERMOS", "1.1", natureza == Material ? "1.1" : "1.0", natureza)]);
        Assert.Equal(new[] { "PRIVACIDADE", "TERMOS" }, controle.Atuais().Select(x => x.Id));
        // Since PRIVACIDADE sorts first, index 1 is TERMOS, now at 1.1.
        Assert.Equal("1.1", controle.Atuais()[1].Versao);
        Assert.Equal(pendentes, (await controle.PendentesAsync(id)).Select(x => x.Id));
    }
}
