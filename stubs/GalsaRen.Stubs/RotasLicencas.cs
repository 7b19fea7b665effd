/*
 * Stands in for the licence server's routes (trial, activation, validation, registration update and
 * the central e-mail codes). This stand-in can issue no licence: it reads each request, answers 400
 * when a required field is missing, and otherwise refuses with the reason.
 */
using System.Text.Json.Nodes;

namespace GalsaRen.Stubs;

public static class RotasLicencas
{
    public static WebApplication MapLicencas(this WebApplication app)
    {
        app.MapPost("/api/licencas/iniciar-teste", (JsonObject pedido) =>
            Recusar(pedido, ["nome", "cpf", "telefone", "email", "idDispositivo"],
                "O período de teste não foi liberado para este CPF/CNPJ pelo servidor de licenças."));
        app.MapPost("/api/licencas/ativar", (JsonObject pedido) =>
            Recusar(pedido, ["cpf", "chave", "idDispositivo"],
                "Chave de licença não reconhecida para este CPF/CNPJ."));
        app.MapPost("/api/licencas/validar", (JsonObject pedido) =>
            Recusar(pedido, ["cpf", "chave", "idDispositivo"],
                "Licença não reconhecida pelo servidor."));
        app.MapPost("/api/licencas/atualizar-cadastro", (JsonObject pedido) =>
            Results.Json(new { valida = false, mensagem = "Licença não reconhecida pelo servidor." }, statusCode: StatusCodes.Status403Forbidden));
        app.MapPost("/api/cadastro/enviar-codigo", (JsonObject pedido) =>
            Results.Json(new { valido = false, mensagem = "Cadastro central indisponível neste servidor." }));
        app.MapPost("/api/cadastro/validar-codigo", (JsonObject pedido) =>
            Results.Json(new { valido = false, mensagem = "Cadastro central indisponível neste servidor." }));
        return app;
    }

    private static IResult Recusar(JsonObject pedido, string[] obrigatorios, string motivo)
    {
        var faltando = obrigatorios.Where(campo => string.IsNullOrWhiteSpace(pedido[campo]?.ToString())).ToArray();
        if (faltando.Length > 0)
            return Results.BadRequest(new { valida = false, mensagem = "Campos obrigatórios ausentes: " + string.Join(", ", faltando) + "." });
        return Results.Json(new { valida = false, mensagem = motivo });
    }
}
