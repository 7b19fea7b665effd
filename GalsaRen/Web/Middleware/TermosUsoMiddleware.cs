/*
 * Gates every signed-in request on legal acceptance before it reaches later middleware. When the
 * ControleDocumentosLegais service is registered and active, it imports any installer acceptance,
 * asks for the user's pending documents, and then passes the request on, refuses it, or redirects
 * GET pages to the legal-documents page. Otherwise it checks the user's UsuariosAcesso row against
 * a fixed terms version and redirects to the terms page when that check fails. Storage failures in
 * the first path end the request with 503 and never reach the next middleware.
 */
using System.Security.Claims;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using GalsaRen.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace GalsaRen.Web.Middleware;

public sealed class TermosUsoMiddleware
{
    private readonly RequestDelegate _next;

    public TermosUsoMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// The banco parameter is resolved from the request scope on each call, unlike the constructor,
    /// which runs once.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, AppDbContext banco)
    {
        // GetService returns null when the service is not registered, which sends the request to
        // the fallback terms check below.
        var controle = context.RequestServices?.GetService<ControleDocumentosLegais>();
        if (controle?.Ativo == true && context.User.Identity?.IsAuthenticated == true)
        {
            var caminho = context.Request.Path;
            // These paths stay reachable while documents are pending, so the user can still
            // accept, sign out or open licence pages without a redirect loop.
            if (caminho.StartsWithSegments("/DocumentosLegais") ||
                caminho.Equals("/Acesso/Sair") ||
                caminho.StartsWithSegments("/Licenca") ||
                caminho.StartsWithSegments("/__galsaren/janela"))
            {
                await _next(context);
                return;
            }

            bool pendente;
            try
            {
                // A missing or non-numeric NameIdentifier claim gets 403 here instead of being
                // treated as pending.
                if (!int.TryParse(context.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var uid))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }

                // The import runs before the pending query so an acceptance recorded by the
                // installer already counts for this request.
                await controle.ImportarAceiteInstaladorAsync(uid);
                pendente = (await controle.PendentesAsync(uid)).Count != 0;
            }
            catch (UnauthorizedAccessException)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            catch (Exception excecao) when (
                excecao is DbUpdateException ||
                excecao is Microsoft.Data.Sqlite.SqliteException ||
                excecao is InvalidOperationException ||
                excecao is IOException)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync(
                    "Nao foi possivel verificar os aceites. Tente novamente. Nenhuma operacao foi autorizada.");
                return;
            }

            if (!pendente)
            {
                await _next(context);
                return;
            }

            // Non-GET requests and anything under /api get 428 with a message instead of a
            // redirect; for example, a POST to /Pacientes with pending documents returns 428.
            if (context.Request.Method != HttpMethods.Get || caminho.StartsWithSegments("/api"))
            {
                context.Response.StatusCode = StatusCodes.Status428PreconditionRequired;
                await context.Response.WriteAsync("Aceite os documentos legais antes de continuar.");
                return;
            }

            // The original path and query are escaped into returnUrl; for example, /Agenda?dia=3
            // becomes returnUrl=%2FAgenda%3Fdia%3D3.
            var destino = "/DocumentosLegais?returnUrl=" +
                          Uri.EscapeDataString(context.Request.Path + context.Request.QueryString);
            // A novaSessao=true flag, matched case-insensitively, is carried onto the redirect so
            // the documents page still receives it.
            if (string.Equals((string?)context.Request.Query["novaSessao"], "true",
                    StringComparison.OrdinalIgnoreCase))
            {
                destino = Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(
                    destino, "novaSessao", "true");
            }

            context.Response.Redirect(destino);
            return;
        }

        if (context.User.Identity?.IsAuthenticated != true ||
            context.Request.Path.StartsWithSegments("/Termos") ||
            context.Request.Path.StartsWithSegments("/Acesso/Sair") ||
            context.Request.Path.StartsWithSegments("/css") ||
            context.Request.Path.StartsWithSegments("/js") ||
            context.Request.Path.StartsWithSegments("/lib") ||
            context.Request.Path.StartsWithSegments("/images") ||
            context.Request.Path.StartsWithSegments("/favicon.ico"))
        {
            await _next(context);
            return;
        }

        // A user id that cannot be parsed skips the lookup and falls through to the redirect.
        if (int.TryParse(context.User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), out var usuarioId))
        {
            // Acceptance counts only when a timestamp is set and the stored version equals this
            // exact string, so any older version is treated as not accepted.
            var aceite = await banco.UsuariosAcesso.AsNoTracking()
                .AnyAsync(x => x.Id == usuarioId &&
                               x.TermosAceitosEm != null &&
                               x.TermosVersaoAceita == TermosUso.VersaoAtual);

            if (aceite)
            {
                await _next(context);
                return;
            }
        }

        var retorno = context.Request.Path + context.Request.QueryString;
        context.Response.Redirect("/Termos/Aceitar?returnUrl=" + Uri.EscapeDataString(retorno));
    }
}
