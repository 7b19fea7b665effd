/*
 * Applies the running licence check of FiscalizacaoLicenca to signed-in requests. While the check
 * blocks an installation that had a licence, pages are sent to payment or activation by the same
 * rule as sign-in (ending the session when the check asks for it) and other requests get 403 with
 * the reason.
 */
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace GalsaRen.Web.Middleware;

public sealed class FiscalizacaoLicencaMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, FiscalizacaoLicenca fiscalizacao, LicencaService licencas)
    {
        if (context.User.Identity?.IsAuthenticated != true || RotasLivres.Contem(context.Request.Path))
        {
            await next(context);
            return;
        }
        var estado = fiscalizacao.Estado();
        if (!estado.Bloqueado || estado.SemLicenca)
        {
            await next(context);
            return;
        }
        if (estado.EncerrarSessao)
            await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        if (HttpMethods.IsGet(context.Request.Method))
        {
            context.Response.Redirect(await LicencaMiddleware.DestinoAsync(licencas));
            return;
        }
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsync(estado.Motivo);
    }
}
