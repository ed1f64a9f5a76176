using Microsoft.AspNetCore.Mvc.Testing;

namespace PeltaVel.Tests;

/// <summary>
/// The real program, with its writable data (XDG_DATA_HOME) in a temporary folder.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "peltavel-tests-" + Guid.NewGuid().ToString("N"));

    static AppFactory()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public string WritableFolder(string name) => Path.Combine(DataHome, "PeltaVel", name);

    public string SavedReports => "Data Source=" + Path.Combine(WritableFolder("Libs"), "SavedReports.aidb");
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFactory>
{
}
