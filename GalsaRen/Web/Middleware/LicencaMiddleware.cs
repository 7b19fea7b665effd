/*
 * Sends a signed-in user whose licence cannot be used to payment or activation, by the same rule
 * as sign-in: payment only for a stored, non-permanent licence whose validity has passed. Pages
 * are redirected; other requests get 403.
 */
using GalsaRen.Web.Services;

namespace GalsaRen.Web.Middleware;

public sealed class LicencaMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context, LicencaService licencas)
    {
        if (context.User.Identity?.IsAuthenticated != true || RotasLivres.Contem(context.Request.Path) ||
            await licencas.PodeUsarAsync())
        {
            await next(context);
            return;
        }
        if (!HttpMethods.IsGet(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        context.Response.Redirect(await DestinoAsync(licencas));
    }

    /// <summary>
    /// Payment only for a stored, non-permanent licence whose validity has passed; activation
    /// otherwise.
    /// </summary>
    internal static async Task<string> DestinoAsync(LicencaService licencas)
    {
        var licenca = await licencas.ObterAsync();
        return licenca != null &&
               licenca.Tipo != "PERMANENTE" &&
               licenca.ValidoAte.HasValue &&
               licenca.ValidoAte.Value <= DateTime.Now
            ? "/Licenca/Pagamento"
            : "/Licenca/Ativar";
    }
}
