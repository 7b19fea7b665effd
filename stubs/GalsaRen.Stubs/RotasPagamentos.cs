/*
 * Pagamentos routes of the stand-in server.
 */
namespace GalsaRen.Stubs;

public static class RotasPagamentos
{
    public static WebApplication MapPagamentos(this WebApplication app)
    {
        return app;
    }
}
