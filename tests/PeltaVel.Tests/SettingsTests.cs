/*
 * Drives the settings endpoints end to end. Action sounds are saved, read back, played and
 * cleared. The selected database is set by writing straight into the app's settings file. The SQL
 * check runs against an executable copied into the app's writable folder, and URL opening is
 * caught by a script placed first on PATH. Tests that change environment variables or start
 * processes undo that in finally blocks, because those belong to the whole test process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PeltaVel.Tests;

[Collection("app")]
public class SettingsTests(AppFactory factory)
{
    [Fact]
    public async Task ASoundIsSavedReadBackPlayedAndCleared()
    {
        var client = factory.CreateClient();

        // The list of sound files must already offer help.wav before it can be assigned to the
        // help action.
        Assert.Contains("help.wav", await client.GetStringAsync("/Settings/GetSounds"));
        (await client.PostAsJsonAsync("/Settings/SaveSoundSetting", new { action = "help", file = "help.wav" })).EnsureSuccessStatusCode();
        Assert.Equal("help.wav", (await client.GetFromJsonAsync<JsonElement>("/Settings/GetActionSounds")).GetProperty("help").GetString());

        // PlaySound answers with a URL rather than playing anything, and fetching that URL proves
        // the file is actually served.
        var play = await (await client.PostAsJsonAsync("/Settings/PlaySound", new { SoundKey = "help" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(play.GetProperty("url").GetString())).StatusCode);

        (await client.PostAsJsonAsync("/Settings/SaveSoundSetting", new { action = "help", file = "NO SOUND" })).EnsureSuccessStatusCode();
        // Saving the NO SOUND choice clears the action, so the single-action lookup returns an
        // empty file name.
        Assert.Equal("", (await client.GetFromJsonAsync<JsonElement>("/Settings/GetActionSound?zaction=help")).GetProperty("fileName").GetString());
    }

    [Theory]
    [InlineData("jump", "save.wav", "Invalid action")]
    [InlineData("save", "missing.wav", "Sound file not found")]
    public async Task ASoundSettingIsRefused(string action, string file, string message)
    {
        // Each case breaks one rule: jump is not a known action, and missing.wav names no existing
        // file. Both must be refused with 400 and the given message.
        var response = await factory.CreateClient().PostAsJsonAsync("/Settings/SaveSoundSetting", new { action, file });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(message, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TheSelectedDatabaseShowsItsCompany()
    {
        var client = factory.CreateClient();
        Directory.CreateDirectory(factory.WritableFolder("Databases"));
        // The company file is created in the writable Databases folder. The DELETE before the
        // INSERT keeps exactly one company row when the test reruns.
        using (var company = new SqliteConnection("Data Source=" + Path.Combine(factory.WritableFolder("Databases"), "Acme.aidb")))
        {
            company.Open();
            using var command = company.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS Company (CompanyName TEXT); DELETE FROM Company; INSERT INTO Company VALUES ('Acme Ltd');";
            command.ExecuteNonQuery();
        }
        using (var settings = new SqliteConnection("Data Source=" + Path.Combine(factory.WritableFolder("Libs"), "pandata.aidb")))
        {
            settings.Open();
            using var command = settings.CreateCommand();
            // The selection is written straight into the Settings table, and INSERT OR REPLACE
            // overwrites any earlier choice.
            command.CommandText = "INSERT OR REPLACE INTO Settings (Key, Value) VALUES ('SelectedDatabase', 'Acme.aidb');";
            command.ExecuteNonQuery();
        }

        // The answer must give both the stored file name and the company name read from inside
        // that file.
        var selected = await client.GetFromJsonAsync<JsonElement>("/Settings/GetSelectedDatabase");

        Assert.Equal("Acme.aidb", selected.GetProperty("dbPath").GetString());
        Assert.Equal("Acme Ltd", selected.GetProperty("company").GetString());
        Assert.Contains("Acme.aidb", await client.GetStringAsync("/Settings/Index"));
    }

    [Fact]
    public async Task TheVoice2SqlCheckStartsTheStandInAndJudgesTheModelsSql()
    {
        var client = factory.CreateClient();
        string exe = Path.Combine(factory.WritableFolder("Ollama"), "ollama");
        // This runs before anything is copied in, so the check has no executable and must report
        // that.
        var missing = await client.PostAsJsonAsync("/Settings/TestQwenReportModel", new { VoiceText = "revenue by region" });
        Assert.Equal("Ollama executable was not found.", (await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorMessage").GetString());

        // Walks up from the test output folder until a directory holds stubs, which locates the
        // repository root.
        string repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo)!;
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy(Path.Combine(repo, "stubs", "ollama"), exe);
        // The copied file is given user execute permission so that the app can start it.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The model is a plain file named after the model under Ollama/Models. The text written
        // into it below is the SQL the check is expected to judge.
        string model = Path.Combine(factory.WritableFolder(Path.Combine("Ollama", "Models")), "qwen2.5-coder:3b");
        Directory.CreateDirectory(Path.GetDirectoryName(model)!);

        // Binding port 0 lets the system pick a free port. The port is released at once and handed
        // to the started process through OLLAMA_HOST.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("OLLAMA_HOST", "127.0.0.1:" + port);
        try
        {
            // This query joins, filters, groups and avoids SELECT *, so the check passes, and the
            // test expects three result rows.
            File.WriteAllText(model, "SELECT c.Region, SUM(i.Total) AS Revenue FROM Customers c JOIN Invoices i ON i.CustomerId = c.CustomerId " +
                "WHERE c.Status = 'Active' GROUP BY c.Region ORDER BY Revenue DESC;");
            var passed = await (await client.PostAsJsonAsync("/Settings/TestQwenReportModel", new { VoiceText = "revenue by region" })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(passed.GetProperty("success").GetBoolean());
            Assert.Equal(3, passed.GetProperty("rows").GetArrayLength());

            // SELECT * FROM Customers uses a star and has no join, so those two checks must fail.
            // This call goes through the second endpoint name.
            File.WriteAllText(model, "SELECT * FROM Customers");
            var failed = await (await client.PostAsJsonAsync("/Settings/TestOllamaVoice2Sql", new { VoiceText = "revenue by region" })).Content.ReadFromJsonAsync<JsonElement>();
            Assert.False(failed.GetProperty("success").GetBoolean());
            Assert.False(failed.GetProperty("checks").GetProperty("noSelectStar").GetBoolean());
            Assert.False(failed.GetProperty("checks").GetProperty("hasJoin").GetBoolean());
        }
        finally
        {
            // Clears the variable and kills any process whose command line contains the copied
            // executable's path, since the app started it and it would outlive the test.
            Environment.SetEnvironmentVariable("OLLAMA_HOST", null);
            foreach (var pid in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p!.All(char.IsDigit)))
            {
                try
                {
                    // A process can exit between listing /proc and reading its cmdline, or be
                    // unreadable. Those errors are ignored.
                    if (File.ReadAllText($"/proc/{pid}/cmdline").Contains(exe))
                        Process.GetProcessById(int.Parse(pid!)).Kill();
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    [Fact]
    public async Task TheLocalModelCheckSaysItIsNotConfigured()
    {
        // With no local model configured, the check page must say so.
        var page = await (await factory.CreateClient().PostAsync("/Setting/Test", null)).Content.ReadAsStringAsync();

        Assert.Contains("Phi model is NOT configured.", page);
    }

    [Fact]
    public async Task OpenUrlAndHelpStartTheBrowserWithTheirAddress()
    {
        string bin = Directory.CreateTempSubdirectory("peltavel-browser").FullName;
        string record = Path.Combine(bin, "opened.txt");
        string browser = Path.Combine(bin, "google-chrome");
        // The script appends its arguments to opened.txt, one line per launch, and sits first on
        // PATH so the app runs it instead of a real browser.
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$@\" >> '{record}'\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var client = factory.CreateClient();
            await client.PostAsync("/External/OpenUrl", new FormUrlEncodedContent(new Dictionary<string, string> { ["url"] = "http://127.0.0.1/report" }));
            await client.GetAsync("/Settings/LaunchHelp");

            // Launches happen in the background, so this waits up to 50 × 100 ms, about five
            // seconds, for both lines to appear.
            for (int i = 0; i < 50 && (!File.Exists(record) || File.ReadAllLines(record).Length < 2); i++)
                await Task.Delay(100);
            var opened = File.ReadAllLines(record);
            Assert.Contains("http://127.0.0.1/report", opened);
            // The help launch must open an https address, but its exact value is not pinned.
            Assert.Contains(opened, line => line.StartsWith("https://"));
        }
        finally
        {
            // PATH is restored so later tests find the real programs.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
