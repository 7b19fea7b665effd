/*
 * Confirmacoes routes of the stand-in server.
 */
namespace GalsaRen.Stubs;

public static class RotasConfirmacoes
{
    public static WebApplication MapConfirmacoes(this WebApplication app)
    {
        return app;
    }
}
