/*
 * Serves the Voice2SQL page by rendering its view with an empty report preview model.
 */
using Microsoft.AspNetCore.Mvc;
using PeltaVel.Models;

namespace PeltaVel.Controllers;

public class Voice2SQLController : Controller
{
    public IActionResult Index()
    {
        return View(new ReportPreviewViewModel());
    }
}
