/*
 * Ties the web app to a launcher. While the app is being built, it refuses to start unless stable
 * mode was requested with complete settings, and it keeps Data Protection keys in the data
 * directory. At run time, it adds a status endpoint and a shutdown endpoint that answer only to
 * loopback callers with the control token. Both steps depend on the same
 * GalsaRen:InicializacaoEstavel flag.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace GalsaRen.Web.Services;

public static class InicializacaoEstavel
{
    public static void Configurar(WebApplicationBuilder builder)
    {
        if (builder.Configuration.GetValue<bool>("GalsaRen:ExigirIniciadorEstavel") && !builder.Configuration.GetValue<bool>("GalsaRen:InicializacaoEstavel"))
            throw new InvalidOperationException(
                "Este pacote exige GalsaRen.Estavel.exe; nao execute Web diretamente.");
        if (!builder.Configuration.GetValue<bool>("GalsaRen:InicializacaoEstavel")) return;
        var dados = builder.Configuration["GalsaRen:DiretorioDados"];
        var id = builder.Configuration["GalsaRen:InstalacaoId"];
        var token = builder.Configuration["GalsaRen:ControleLocalToken"];
        // Stable mode runs only in Production and needs a data directory, an installation id and a
        // control token of exactly 64 characters.
        if (!builder.Environment.IsProduction() || string.IsNullOrEmpty(dados) || string.IsNullOrEmpty(id) || token?.Length != 64)
            throw new InvalidOperationException(
                "Inicializacao estavel incompleta. Utilize GalsaRen.Estavel.exe.");
        // Putting the installation id in the application name means only this installation's key
        // ring can read its protected payloads; on Windows the key files are also encrypted with
        // DPAPI.
        var sistema = builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new(Path.Combine(dados, "Chaves")))
            .SetApplicationName("GalsaRen.Estavel." + id);
        if (OperatingSystem.IsWindows()) sistema.ProtectKeysWithDpapi();
    }

    public static void UsarControleLocal(WebApplication app)
    {
        if (!app.Configuration.GetValue<bool>("GalsaRen:InicializacaoEstavel")) return;
        var token = Encoding.UTF8.GetBytes(app.Configuration["GalsaRen:ControleLocalToken"]!);
        app.Use(async (context, next) =>
        {
            var estado = context.Request.Path == "/__galsaren/estado";
            var encerrar = context.Request.Path == "/__galsaren/encerrar";
            if (!estado && !encerrar) { await next(context); return; }
            // A missing header gives an empty byte array, and FixedTimeEquals returns false on the
            // length difference, so the request gets 403 just like a wrong token.
            var recebido = Encoding.UTF8.GetBytes(context.Request.Headers["X-GalsaRen-Controle"].ToString());
            var remoto = context.Connection.RemoteIpAddress;
            if (remoto is null || !IPAddress.IsLoopback(remoto) ||
                !CryptographicOperations.FixedTimeEquals(token, recebido))
            { context.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
            if (estado && HttpMethods.IsGet(context.Request.Method))
            {
                // The path is made absolute, stripped of its trailing separator and uppercased
                // before hashing, so the same folder always yields the same value regardless of
                // case or trailing slash.
                var diretorio = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
                await context.Response.WriteAsJsonAsync(new
                {
                    instalacao = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(diretorio))),
                    ambiente = app.Environment.EnvironmentName,
                    pid = Environment.ProcessId,
                    versao = Models.VersaoExecutavel.VersaoAplicacao
                });
            }
            else if (encerrar && HttpMethods.IsPost(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status202Accepted;
                // Stopping is deferred to OnCompleted so the 202 response is sent before shutdown
                // begins.
                context.Response.OnCompleted(() => { app.Lifetime.StopApplication(); return Task.CompletedTask; });
                await context.Response.WriteAsync("Encerramento solicitado.");
            }
            else context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
        });
    }
}
