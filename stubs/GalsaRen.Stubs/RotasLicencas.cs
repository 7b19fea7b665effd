/*
 * Licencas routes of the stand-in server.
 */
namespace GalsaRen.Stubs;

public static class RotasLicencas
{
    public static WebApplication MapLicencas(this WebApplication app)
    {
        return app;
    }
}
