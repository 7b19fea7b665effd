/*
 * Stand-in for the outside servers that the program calls at Licencas:ServidorUrl and
 * F104Cliente:Servidor, which cannot be had here: the licence server (always refuses), billing
 * (charges priced by CalculosMensais, never paid), the confirmations central and the F104
 * homologation routes. One small program on a loopback port: dotnet run --urls http://127.0.0.1:5081
 */
namespace GalsaRen.Stubs;

public static class ProgramaStubs
{
    /// <summary>
    /// Builds the stand-in with every route group mapped; tests start it on a free loopback port.
    /// </summary>
    public static WebApplication Criar(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapLicencas();
        app.MapPagamentos();
        app.MapConfirmacoes();
        app.MapF104();
        return app;
    }

    public static void Main(string[] args) => Criar(args).Run();
}
