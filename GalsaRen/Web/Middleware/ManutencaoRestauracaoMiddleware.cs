/*
 * Holds an access handle of CoordenadorRestauracao for the whole request, so a restore or the
 * backup at exit waits for it to end. While maintenance, a licence block (for signed-in requests)
 * or shutdown refuses entry the request gets 503; the free paths pass without a handle.
 */
namespace GalsaRen.Web.Middleware;

public sealed class ManutencaoRestauracaoMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, CoordenadorRestauracao coordenador)
    {
        if (RotasLivres.Contem(context.Request.Path))
        {
            await next(context);
            return;
        }
        // The licence block concerns signed-in work; an anonymous request goes on to sign-in.
        using var acesso = coordenador.Entrar(context.User.Identity?.IsAuthenticated == true);
        if (acesso is null)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            context.Response.Headers.RetryAfter = "30";
            await context.Response.WriteAsync("Manutenção ou encerramento em andamento. Tente novamente em instantes.");
            return;
        }
        await next(context);
    }
}
