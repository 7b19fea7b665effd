/*
 * Shows the login birthday reminder once, and only to an authenticated user outside the Acesso,
 * Licenca and Termos controllers.
 */
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace GalsaRen.Web.ViewComponents;

public sealed class AniversariosLoginViewComponent(AniversariosService aniversarios) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var controlador = ViewContext.RouteData.Values["controller"]?.ToString();
        // Renders nothing unless the TempData flag is set.
        if (User.Identity?.IsAuthenticated != true || controlador is "Acesso" or "Licenca" or "Termos" || !TempData.ContainsKey("AvisarAniversariosLogin"))
            return Content(string.Empty);
        // Removing the flag before loading keeps the reminder from appearing again on later pages.
        TempData.Remove("AvisarAniversariosLogin");
        var modelo = await aniversarios.ObterLembretesAsync();
        return modelo.Pacientes.Count == 0 ? Content(string.Empty) : View(modelo);
    }
}
