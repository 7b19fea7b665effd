/*
 * Renders the licence expiry warning for authenticated users, with the system clock as the
 * default.
 */
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace GalsaRen.Web.ViewComponents;

public sealed class AvisoVencimentoViewComponent(LicencaService licencas, TimeProvider? tempo = null) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync()
    {
        if (User.Identity?.IsAuthenticated != true) return Content(string.Empty);
        // The local wall-clock time is passed, so it is compared with ValidoAte as local time.
        var aviso = AvisoVencimentoLicenca.Calcular(await licencas.ObterAsync(), (tempo ?? TimeProvider.System).GetLocalNow().DateTime);
        return aviso is null ? Content(string.Empty) : View(aviso);
    }
}
