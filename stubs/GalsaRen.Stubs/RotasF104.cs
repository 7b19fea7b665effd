/*
 * F104 routes of the stand-in server.
 */
namespace GalsaRen.Stubs;

public static class RotasF104
{
    public static WebApplication MapF104(this WebApplication app)
    {
        return app;
    }
}
