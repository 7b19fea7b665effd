/*
 * Serves the home, about and privacy pages, and an uncached error page that shows the current
 * Activity id or, lacking one, the request trace identifier.
 */
using System.Diagnostics;
using GalsaRen.Web.Models;
using Microsoft.AspNetCore.Mvc;

namespace GalsaRen.Web.Controllers;

public class HomeController : Controller
{
    public IActionResult Index() => View();

    public IActionResult Sobre() => View();

    public IActionResult Privacy() => View();

    [Microsoft.AspNetCore.Authorization.AllowAnonymous]
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error() =>
        View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
}
