/*
 * Stands in for the billing server's Pix routes. A charge is created for the Essencial plan at the
 * progressive price of CalculosMensais and kept in memory; status and recovery report it, always
 * unpaid, since no payment can be received here.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using GalsaRen.Contratos.Comercial;

namespace GalsaRen.Stubs;

public static class RotasPagamentos
{
    private sealed record Cobranca(string Id, string? Cpf, string Plano, int Quantidade, string Valor);

    private static readonly ConcurrentDictionary<string, Cobranca> Cobrancas = new();

    public static WebApplication MapPagamentos(this WebApplication app)
    {
        app.MapPost("/api/pagamentos/criar", (JsonObject pedido) =>
        {
            var plano = pedido["plano"]?.ToString() ?? "ESSENCIAL";
            var quantidade = pedido["quantidade"]?.GetValue<int>() ?? 1;
            if (plano != "ESSENCIAL")
                return Results.BadRequest(new { mensagem = "Plano indisponível para contratação." });
            if (quantidade is < 1 or > CalculosMensais.QuantidadeMaximaEssencial)
                return Results.BadRequest(new { mensagem = "Quantidade de meses inválida." });
            var total = CalculosMensais.ComprarEssencialProgressivo(quantidade);
            var valor = (total.TotalCentavos / 100m).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
            var cobranca = new Cobranca(Guid.NewGuid().ToString("N"), pedido["cpfCnpj"]?.ToString(), plano, quantidade, valor);
            Cobrancas[cobranca.Id] = cobranca;
            return Results.Json(new
            {
                aprovado = false, pagamentoId = cobranca.Id, valor, plano, quantidade, teste = true, situacao = "PENDENTE",
                qrCode = $"PIX-TESTE|{cobranca.Id}|{total.TotalCentavos}|{total.VersaoComercial}"
            });
        });
        app.MapPost("/api/pagamentos/status", (JsonObject pedido) =>
            Cobrancas.TryGetValue(pedido["pagamentoId"]?.ToString() ?? "", out var cobranca)
                ? Results.Json(Situacao(cobranca))
                : Results.NotFound(new { situacao = "DESCONHECIDO", aprovado = false }));
        app.MapPost("/api/pagamentos/recuperar", (JsonObject pedido) =>
        {
            var cpf = pedido["cpf"]?.ToString();
            var cobranca = Cobrancas.Values.LastOrDefault(c => c.Cpf is not null && c.Cpf == cpf);
            return cobranca is null ? Results.NotFound(new { situacao = "DESCONHECIDO", aprovado = false }) : Results.Json(Situacao(cobranca));
        });
        return app;
    }

    private static object Situacao(Cobranca cobranca) =>
        new { situacao = "PENDENTE", plano = cobranca.Plano, aprovado = false, validoAte = (DateTime?)null };
}
