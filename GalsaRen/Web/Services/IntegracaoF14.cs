/*
 * Joins password recovery (F14) to the web host. It stays off unless F14:Habilitada is set; when on,
 * it requires a stable pepper, registers the recovery database and service, the e-mail relay and
 * its identity, and a background loop that sends queued codes. Each sign-in cookie carries a mark
 * of the password hash, so a session whose password changed since sign-in is ended.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using GalsaRen.Web.Data;
using GalsaRen.Experimental.F14;
using GalsaRen.Web.Services.Confirmacoes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalsaRen.Web.Services;

public static class IntegracaoF14
{
    internal const string ClaimCredencial = "GalsaRen.F14.Credencial";

    public static bool Habilitada(IConfiguration config, IHostEnvironment ambiente) =>
        config.GetValue<bool>("F14:Habilitada");

    /// <summary>
    /// Code hashes are stored between requests, so the per-process development pepper cannot serve:
    /// with F14 on, a configured pepper (text or protected file) is required at start.
    /// </summary>
    public static void CarregarPepperProtegido(IConfiguration config, IHostEnvironment ambiente)
    {
        if (!Habilitada(config, ambiente)) return;
        if (string.IsNullOrWhiteSpace(config["Cadastro:OtpPepper"]) && string.IsNullOrWhiteSpace(config["Cadastro:OtpPepperArquivo"]))
            throw new InvalidOperationException("F14 exige Cadastro:OtpPepper ou Cadastro:OtpPepperArquivo configurado.");
    }

    /// <summary>
    /// With operacional true the recovery runs on the live database, which must already hold the
    /// F14 schema (otherwise resolving BancoRecuperacao throws and the pages answer 503); with
    /// false it runs only on an isolated fixture.
    /// </summary>
    public static void AdicionarF14(IServiceCollection services, IConfiguration config, IHostEnvironment ambiente, bool operacional)
    {
        if (!Habilitada(config, ambiente)) return;
        services.AddScoped(sp => operacional
            ? BancoRecuperacao.ConectarOperacional(sp.GetRequiredService<AppDbContext>())
            : BancoRecuperacao.ConectarFicticio(sp.GetRequiredService<AppDbContext>()));
        services.AddScoped<RecuperacaoSenha>();
        services.TryAddScoped<IIdentidadeConfirmacoesCliente, IdentidadeConfirmacoesCliente>();
        services.AddScoped<IEmailRecuperacao, RelayRecuperacaoF14>();
        services.AddHttpClient("F14Relay");
        services.AddHostedService<EnviosRecuperacaoF14>();
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the stored password hash.
    /// </summary>
    public static string Marca(string senhaHash) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(senhaHash ?? string.Empty)));

    /// <summary>
    /// A cookie with the mark is rejected, and signed out, once the account is gone or its
    /// password hash no longer gives the same mark. Cookies without the mark pass.
    /// </summary>
    public static async Task ValidarCookie(CookieValidatePrincipalContext contexto)
    {
        var servicos = contexto.HttpContext.RequestServices;
        if (!Habilitada(servicos.GetRequiredService<IConfiguration>(), servicos.GetRequiredService<IHostEnvironment>())) return;
        var marca = contexto.Principal?.FindFirstValue(ClaimCredencial);
        if (marca is null) return;
        var db = servicos.GetRequiredService<AppDbContext>();
        var usuario = int.TryParse(contexto.Principal!.FindFirstValue(ClaimTypes.NameIdentifier), out var id)
            ? await db.UsuariosAcesso.FindAsync(id)
            : null;
        if (usuario is not null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Marca(usuario.SenhaHash)), Encoding.ASCII.GetBytes(marca)))
            return;
        contexto.RejectPrincipal();
        await contexto.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    }
}

/// <summary>
/// Sends the queued recovery codes every few seconds; a database without the F14 schema or a
/// failed delivery is logged and tried again on the next round.
/// </summary>
internal sealed class EnviosRecuperacaoF14(IServiceScopeFactory escopos, ILogger<EnviosRecuperacaoF14> log, TimeProvider tempo) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var escopo = escopos.CreateScope();
                await escopo.ServiceProvider.GetRequiredService<RecuperacaoSenha>().ProcessarEnviosAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning("Envio F14 aguardando: {Tipo}", ex.GetType().Name); }
            await Task.Delay(TimeSpan.FromSeconds(10), tempo, token);
        }
    }
}
