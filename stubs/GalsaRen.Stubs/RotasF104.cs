/*
 * Stands in for the F104 commercial homologation server that ClienteHomologacaoF104 calls at
 * F104Cliente:Servidor (/api/f104/...). A session is opened for a licence access (document, key,
 * device) and its bearer token then prices quotes on the progressive Essencial table of
 * CalculosMensais and issues Pix charges for them. No payment is ever confirmed here: every charge
 * stays PendentePagamento.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using GalsaRen.Contratos.Comercial;

namespace GalsaRen.Stubs;

public static class RotasF104
{
    private sealed record Acesso(string? Cpf, string? Chave, string? IdDispositivo);
    private sealed record PedidoCotacao(string? Plano, int Quantidade);
    private sealed record PedidoCotacaoId(Guid CotacaoId);
    private sealed record Sessao(string Cpf, DateTimeOffset ExpiraUtc);
    private sealed record CotacaoGuardada(string Titular, CotacaoMensal Cotacao);
    private sealed record Cobranca(string Estado, string Codigo, string Ordem);

    public static WebApplication MapF104(this WebApplication app)
    {
        var sessoes = new ConcurrentDictionary<string, Sessao>();
        var cotacoes = new ConcurrentDictionary<Guid, CotacaoGuardada>();
        var cobrancas = new ConcurrentDictionary<Guid, Cobranca>();

        // The session owner is the bearer token's document, while the token is unexpired.
        string? Titular(HttpRequest req)
        {
            var cabecalho = req.Headers.Authorization.ToString();
            return cabecalho.StartsWith("Bearer ", StringComparison.Ordinal)
                && sessoes.TryGetValue(cabecalho["Bearer ".Length..], out var s) && s.ExpiraUtc > DateTimeOffset.UtcNow ? s.Cpf : null;
        }
        object Resposta(CotacaoMensal c) => new { id = c.Id, plano = "ESSENCIAL", quantidade = c.Compra.Quantidade, totalCentavos = c.Compra.TotalCentavos, validaAteUtc = c.ValidaAteUtc };

        app.MapPost("/api/f104/sessao", (Acesso a) =>
        {
            var cpf = new string((a.Cpf ?? "").Where(char.IsAsciiDigit).ToArray());
            if (cpf.Length is not (11 or 14) || string.IsNullOrWhiteSpace(a.Chave) || string.IsNullOrWhiteSpace(a.IdDispositivo))
                return Results.BadRequest(new { mensagem = "Acesso de homologação incompleto." });
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var sessao = sessoes[token] = new Sessao(cpf, DateTimeOffset.UtcNow.AddMinutes(30));
            return Results.Ok(new { token, expiraUtc = sessao.ExpiraUtc });
        });

        app.MapPost("/api/f104/cotacoes", (HttpRequest req, PedidoCotacao p) =>
        {
            if (Titular(req) is not string titular) return Results.Unauthorized();
            if (p.Plano is not (null or "ESSENCIAL") || p.Quantidade is < 1 or > CalculosMensais.QuantidadeMaximaEssencial)
                return Results.BadRequest(new { mensagem = "Plano ou quantidade fora da tabela de homologação." });
            var agora = DateTimeOffset.UtcNow;
            var cotacao = CalculosMensais.CotarEssencialProgressivo(Guid.NewGuid(), Guid.NewGuid(), p.Quantidade, 0, agora, agora.AddMinutes(15));
            cotacoes[cotacao.Id] = new CotacaoGuardada(titular, cotacao);
            return Results.Ok(Resposta(cotacao));
        });

        // One charge per quote: asking again returns the same order, still unpaid.
        app.MapPost("/api/f104/pix", (HttpRequest req, PedidoCotacaoId p) =>
        {
            if (Titular(req) is not string titular) return Results.Unauthorized();
            if (!cotacoes.TryGetValue(p.CotacaoId, out var guardada) || guardada.Titular != titular) return Results.NotFound();
            if (guardada.Cotacao.ValidaAteUtc <= DateTimeOffset.UtcNow && !cobrancas.ContainsKey(p.CotacaoId))
                return Results.Conflict(new { mensagem = "Cotação expirada." });
            return Results.Ok(cobrancas.GetOrAdd(p.CotacaoId, _ =>
            {
                var ordem = Guid.NewGuid().ToString("N");
                return new Cobranca("PendentePagamento", $"PIX-HOMOLOGACAO-F104:{ordem}:{guardada.Cotacao.Compra.TotalCentavos}", ordem);
            }));
        });

        app.MapPost("/api/f104/consultar", (HttpRequest req, PedidoCotacaoId p) =>
        {
            if (Titular(req) is not string titular) return Results.Unauthorized();
            return cotacoes.TryGetValue(p.CotacaoId, out var guardada) && guardada.Titular == titular ? Results.Ok(Resposta(guardada.Cotacao)) : Results.NotFound();
        });
        return app;
    }
}
