/*
 * Serves the birthdays page to signed-in users, passing the service's list unchanged to the view
 * as its model.
 */
using GalsaRen.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GalsaRen.Web.Controllers;

/// <summary>
/// Serve a página de aniversariantes.
/// </summary>
[Authorize]
public sealed class AniversariosController(AniversariosService aniversarios) : Controller
{
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var lista = await aniversarios.ObterTodosAsync();
        return View(lista);
    }
}
