/*
 * Creates a small procedure or function in the shared PostgreSQL or MariaDB test database. It then
 * checks that the stored procedure endpoints list it under its schema-qualified name and return
 * its source text, including every overload of a PostgreSQL function.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PeltaVel.Tests;

[Collection("app")]
public class StoredProcedureTests(AppFactory factory)
{
    [Theory]
    [InlineData("PostgreSQL", TestDatabases.PostgreSql, "public.sp_test_touch")]
    [InlineData("MariaDB", TestDatabases.MariaDb, "peltavel_test.sp_test_touch")]
    [InlineData("mysql", TestDatabases.MariaDb, "peltavel_test.sp_test_touch")]
    public async Task AProcedureIsListedAndItsTextShown(string provider, string connectionString, string fullName)
    {
        // CREATE OR REPLACE and DROP IF EXISTS make the setup repeatable on the shared database.
        if (provider == "PostgreSQL")
            TestDatabases.ExecutePostgreSql("CREATE OR REPLACE PROCEDURE sp_test_touch(p_id int) LANGUAGE sql AS $$ SELECT p_id + 41 $$;");
        else
            TestDatabases.ExecuteMariaDb("DROP PROCEDURE IF EXISTS sp_test_touch; CREATE PROCEDURE sp_test_touch(p_id INT) SELECT p_id + 41;");
        var client = factory.CreateClient();
        // The connection string contains = and ; so it is escaped to stay one query value.
        string query = "providerName=" + provider + "&connectionString=" + Uri.EscapeDataString(connectionString);

        var names = await client.GetFromJsonAsync<List<string>>("/StoredProcedures/GetStoredProceduresList?" + query);
        Assert.Contains(fullName, names!);

        var text = await client.GetFromJsonAsync<JsonElement>("/StoredProcedures/GetStoredProcedureText?" + query + "&procedureName=" + fullName);
        Assert.Contains("p_id + 41", text.GetProperty("procedureText").GetString());
    }

    [Fact]
    public async Task AnOverloadedPostgreSqlFunctionShowsEveryOverload()
    {
        TestDatabases.ExecutePostgreSql(@"
            CREATE OR REPLACE FUNCTION fn_test_twice(a int) RETURNS int LANGUAGE sql AS $$ SELECT a * 2 $$;
            CREATE OR REPLACE FUNCTION fn_test_twice(a text) RETURNS text LANGUAGE sql AS $$ SELECT a || a $$;");

        // The name is given without argument types, so the returned text must include both
        // overloads.
        var text = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/StoredProcedures/GetStoredProcedureText?providerName=PostgreSQL&connectionString="
            + Uri.EscapeDataString(TestDatabases.PostgreSql) + "&procedureName=public.fn_test_twice");

        Assert.Contains("a * 2", text.GetProperty("procedureText").GetString());
        Assert.Contains("a || a", text.GetProperty("procedureText").GetString());
    }

    [Fact]
    public async Task AMissingConnectionStringIsRefused()
    {
        var response = await factory.CreateClient().GetAsync("/StoredProcedures/GetStoredProceduresList?providerName=PostgreSQL&connectionString=");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The reply body must be exactly this plain message.
        Assert.Equal("Provider and connection string are required.", await response.Content.ReadAsStringAsync());
    }
}
