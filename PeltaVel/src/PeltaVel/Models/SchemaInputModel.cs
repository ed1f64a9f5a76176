namespace PeltaVel.Models;

/// <summary>
/// A provider name and connection string, posted from a form.
/// </summary>
public class SchemaInputModel
{
    public string ProviderName { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
}
