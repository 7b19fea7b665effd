/*
 * Starts the real program in-process on a fresh SQLite file, and runs controller actions from
 * behind the licence gate: a controller made from the program's own services, a signed-in account
 * of that database, and views rendered by the program's own view engine.
 */
using System.Security.Claims;
using GalsaRen.Web.Data;
using GalsaRen.Web.Models;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace GalsaRen.Tests;

public class ProgramaEmTeste : IDisposable
{
    private static readonly object Inicio = new();
    public string Pasta { get; } = Path.Combine(Path.GetTempPath(), "galsaren-teste-" + Guid.NewGuid().ToString("N"));
    public string Banco => Path.Combine(Pasta, "galsaren.db");
    public WebApplicationFactory<Program> Fabrica { get; }

    public ProgramaEmTeste() : this(new Dictionary<string, string?>()) { }

    /// <summary>
    /// Settings go in as environment variables while the program starts, under one lock, so each
    /// test class gets its own database and settings. With kestrel the program listens on a free
    /// loopback port instead of the in-memory test server.
    /// </summary>
    protected ProgramaEmTeste(IDictionary<string, string?> configuracao, bool kestrel = false)
    {
        Directory.CreateDirectory(Pasta);
        var valores = new Dictionary<string, string?>(configuracao) { ["ConnectionStrings__DefaultConnection"] = "Data Source=" + Banco };
        lock (Inicio)
        {
            foreach (var (chave, valor) in valores) Environment.SetEnvironmentVariable(chave, valor);
            try
            {
                Fabrica = new WebApplicationFactory<Program>();
                if (kestrel) Fabrica.UseKestrel(0);
                _ = Fabrica.Services;
            }
            finally
            {
                foreach (var chave in valores.Keys) Environment.SetEnvironmentVariable(chave, null);
            }
        }
    }

    /// <summary>
    /// Creates an account with a known password and returns its id.
    /// </summary>
    public int CriarConta(string documento = "52998224725", string senha = "senha-forte-1", string email = "titular@exemplo.com")
    {
        using var escopo = Fabrica.Services.CreateScope();
        var db = escopo.ServiceProvider.GetRequiredService<AppDbContext>();
        var usuario = new UsuarioAcesso { NomeUsuario = documento, CpfCnpj = documento, NomeRazaoSocial = "Titular Teste", Email = email, EmailVerificado = true, Celular = "5511912345678" };
        usuario.SenhaHash = new PasswordHasher<UsuarioAcesso>().HashPassword(usuario, senha);
        db.UsuariosAcesso.Add(usuario);
        db.SaveChanges();
        return usuario.Id;
    }

    /// <summary>
    /// Builds the controller from the scope's services with a signed-in user (or anonymous when
    /// usuarioId is null), a route for the view lookup and TempData.
    /// </summary>
    public static T Controlador<T>(IServiceScope escopo, int? usuarioId, string? acao = null) where T : Controller
    {
        var controlador = ActivatorUtilities.CreateInstance<T>(escopo.ServiceProvider);
        var http = new DefaultHttpContext { RequestServices = escopo.ServiceProvider };
        http.Response.Body = new MemoryStream();
        // An endpoint makes views build their links with the program's endpoint routing.
        http.SetEndpoint(new Endpoint(null, null, null));
        if (usuarioId is int id)
            http.User = new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, id.ToString()), new Claim(ClaimTypes.Name, "Titular Teste")],
                CookieAuthenticationDefaults.AuthenticationScheme));
        var rota = new RouteData();
        rota.Values["controller"] = typeof(T).Name[..^"Controller".Length];
        rota.Values["action"] = acao ?? "Index";
        controlador.ControllerContext = new ControllerContext(new ActionContext(http, rota, new ControllerActionDescriptor
        {
            ControllerName = (string)rota.Values["controller"]!,
            ActionName = (string)rota.Values["action"]!
        }));
        controlador.TempData = escopo.ServiceProvider.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(http);
        controlador.Url = escopo.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Mvc.Routing.IUrlHelperFactory>().GetUrlHelper(controlador.ControllerContext);
        return controlador;
    }

    /// <summary>
    /// Executes the result as MVC would and returns the response body as text.
    /// </summary>
    public static async Task<string> Renderizar(Controller controlador, IActionResult resultado)
    {
        var http = controlador.HttpContext;
        http.Response.Body = new MemoryStream();
        await resultado.ExecuteResultAsync(controlador.ControllerContext);
        http.Response.Body.Position = 0;
        return await new StreamReader(http.Response.Body).ReadToEndAsync();
    }

    public void Dispose()
    {
        Fabrica.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
        GC.SuppressFinalize(this);
    }
}
