/*
 * Checks that the authorize endpoint, as the test app runs it, answers a well-formed email with
 * success false and a message beginning NOT AUTHORIZED. It must write no licence file and leave
 * the pro flag off. A blank email gets status 400.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PeltaVel.Tests;

[Collection("app")]
public class LicenseTests(AppFactory factory)
{
    [Fact]
    public async Task AuthorizingIsRefusedWithoutTheLicenceServerAndWritesNoLicence()
    {
        var client = factory.CreateClient();

        var refused = await (await client.PostAsJsonAsync("/Settings/Authorize", new { Email = "buyer@example.com" })).Content.ReadFromJsonAsync<JsonElement>();

        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.StartsWith("NOT AUTHORIZED", refused.GetProperty("message").GetString());
        // The licence file would sit in the License folder under the test data home.
        Assert.False(File.Exists(Path.Combine(factory.WritableFolder("License"), "lic.lic")));
        var license = await client.GetFromJsonAsync<JsonElement>("/ReportViewer/GetLicenseInfo");
        Assert.False(license.GetProperty("license").GetProperty("hasPro").GetBoolean());
    }

    [Fact]
    public async Task AnEmptyEmailIsRefused()
    {
        var response = await factory.CreateClient().PostAsJsonAsync("/Settings/Authorize", new { Email = "  " });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
