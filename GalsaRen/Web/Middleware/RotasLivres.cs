/*
 * Paths that the licence, window and maintenance middlewares let through untouched: sign-in and
 * sign-out, licence activation and trial sign-up, password recovery, legal reading, the error page
 * and the local launcher endpoints. Static files are served before these middlewares run.
 */
namespace GalsaRen.Web.Middleware;

internal static class RotasLivres
{
    private static readonly string[] Prefixos =
    [
        "/Acesso/Entrar", "/Acesso/Sair", "/Acesso/EstadoAplicacao", "/Acesso/Configurar",
        "/Acesso/Recuperacao", "/Licenca", "/DocumentosLegais/Ler", "/Termos/Ler", "/Home/Error", "/__galsaren"
    ];

    public static bool Contem(PathString caminho) =>
        Prefixos.Any(p => caminho.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase));
}
