namespace PeltaVel.Models;

/// <summary>
/// The request id that the error page shows.
/// </summary>
public class ErrorViewModel
{
    public string? RequestId { get; set; }

    public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
}
