/*
 * Serves only the schema-building page's view, with no model or data.
 */
using Microsoft.AspNetCore.Mvc;

namespace PeltaVel.Controllers;

public class BuildSchemaController : Controller
{
    public IActionResult Index()
    {
        return View();
    }
}
