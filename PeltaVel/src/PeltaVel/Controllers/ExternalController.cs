/*
 * Opens a posted URL through BrowserHelper; blank URLs are skipped, yet the response reports
 * success either way.
 */
using PeltaVel.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace PeltaVel.Controllers;

[Route("External")]
public class ExternalController : Controller
{
    [HttpPost("OpenUrl")]
    public IActionResult OpenUrl([FromForm] string url)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            BrowserHelper.OpenUrlInChromeOrDefault(url);
        }

        return Ok(new { success = true });
    }
}
