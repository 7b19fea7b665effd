/*
 * In stable (desktop) mode only the browser window that holds ControleJanelaUnica may use the
 * signed-in pages: its identifier travels in the GalsaRen.Janela cookie, which each request
 * validates (a valid one also refreshes the hold's pulse). Another window gets 409. Outside stable
 * mode the middleware does nothing.
 */
using GalsaRen.Web.Services;

namespace GalsaRen.Web.Middleware;

public sealed class JanelaUnicaMiddleware(RequestDelegate next, IConfiguration config)
{
    internal const string Cookie = "GalsaRen.Janela";
    private readonly bool estavel = config.GetValue<bool>("GalsaRen:InicializacaoEstavel");

    public async Task InvokeAsync(HttpContext context, ControleJanelaUnica controle)
    {
        if (!estavel || context.User.Identity?.IsAuthenticated != true || RotasLivres.Contem(context.Request.Path) ||
            controle.Validar(context.Request.Cookies[Cookie]))
        {
            await next(context);
            return;
        }
        context.Response.StatusCode = StatusCodes.Status409Conflict;
        await context.Response.WriteAsync("O GalsaRen já está aberto em outra janela. Feche esta janela e use a janela ativa.");
    }
}
