/*
 * Checks schema reading at two levels. Through the web app, a posted provider and connection
 * string redirect to a result page, and that page's id then serves a map. The provider readers are
 * also called directly against SQLite files, PostgreSQL and MariaDB. The server databases are
 * shared, so each server test drops and recreates its own tables first, and AssertShopSchema holds
 * the expectations that both server tests share.
 */
using PeltaVel.Schema.Interfaces;
using PeltaVel.Schema.Models;
using PeltaVel.Schema.Services;

namespace PeltaVel.Tests;

[Collection("app")]
public class SchemaTests(AppFactory factory)
{
    [Fact]
    public async Task ReadShowsTheTablesKeysAndMapOfASqliteFile()
    {
        // Each test gets a fresh temporary file, so runs never see each other's tables.
        // Part.SupplierId references Supplier so that the page has a foreign key to mark.
        string connectionString = TestDatabases.CreateSqliteFile(@"
            CREATE TABLE Supplier (SupplierId INTEGER PRIMARY KEY, SupplierName TEXT NOT NULL);
            CREATE TABLE Part (PartId INTEGER PRIMARY KEY, SupplierId INTEGER NOT NULL REFERENCES Supplier (SupplierId), PartName TEXT);");
        var client = factory.CreateClient();

        var response = await client.PostAsync("/Schema/Read", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["providerName"] = "SQLite",
            ["connectionString"] = connectionString
        }));
        var html = await response.Content.ReadAsStringAsync();

        // The client follows the redirect, so RequestMessage carries the final address. Landing on
        // a result page proves the read succeeded rather than re-showing the form.
        Assert.Contains("/Schema/Result/", response.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("Supplier", html);
        Assert.Contains("PartName", html);
        Assert.Contains("PK", html);
        Assert.Contains("FK", html);

        // The result id is the last path segment, so /Schema/Result/abc gives abc, and the map
        // endpoint is looked up by that same id.
        string id = response.RequestMessage.RequestUri.AbsolutePath.Split('/').Last();
        var map = await client.GetStringAsync("/Schema/Map/" + id);
        Assert.Contains("SupplierName", map);
        Assert.Contains("SupplierId", map);
    }

    [Fact]
    public async Task SqliteReaderCountsOnlyASingleIntegerKeyAsIdentity()
    {
        // Pair's composite key of two integers must not count as identity, while Single's lone
        // INTEGER PRIMARY KEY must.
        string connectionString = TestDatabases.CreateSqliteFile(@"
            CREATE TABLE Pair (A INTEGER, B INTEGER, PRIMARY KEY (A, B));
            CREATE TABLE Single (Id INTEGER PRIMARY KEY);");

        var schema = await new SqliteSchemaReader().ReadSchemaAsync(connectionString);

        Assert.DoesNotContain(schema.Tables.Single(t => t.TableName == "Pair").Columns, c => c.IsIdentity);
        Assert.True(schema.Tables.Single(t => t.TableName == "Single").Columns.Single().IsIdentity);
    }

    [Fact]
    public async Task ReadRefusesABlankConnectionString()
    {
        // An empty connection string must come back as the form's validation message, not as a
        // read attempt.
        var response = await factory.CreateClient().PostAsync("/Schema/Read", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["providerName"] = "SQLite",
            ["connectionString"] = ""
        }));

        Assert.Contains("Connection string is required.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PostgreSqlReaderReadsTablesColumnsKeysAndIndexes()
    {
        // schema_orders is dropped before schema_customers because its foreign key would block
        // dropping the referenced table first.
        TestDatabases.ExecutePostgreSql(@"
            DROP TABLE IF EXISTS schema_orders; DROP TABLE IF EXISTS schema_customers;
            CREATE TABLE schema_customers (customer_id INT PRIMARY KEY, name VARCHAR(50) NOT NULL);
            CREATE TABLE schema_orders (order_id INT PRIMARY KEY, customer_id INT NOT NULL REFERENCES schema_customers (customer_id), amount NUMERIC(10,2));
            CREATE INDEX ix_schema_orders_customer ON schema_orders (customer_id);");

        // Only this test pins the amount column's type text, and the expected form includes
        // precision and scale.
        AssertShopSchema(await new PostgreSQLSchemaReader().ReadSchemaAsync(TestDatabases.PostgreSql), "numeric(10,2)");
    }

    [Theory]
    [InlineData(typeof(MariaDBSchemaReader))]
    [InlineData(typeof(MySQLSchemaReader))]
    public async Task MariaDbIsReadByBothMySqlReaders(Type readerType)
    {
        TestDatabases.ExecuteMariaDb(@"
            DROP TABLE IF EXISTS schema_orders; DROP TABLE IF EXISTS schema_customers;
            CREATE TABLE schema_customers (customer_id INT PRIMARY KEY, name VARCHAR(50) NOT NULL);
            CREATE TABLE schema_orders (order_id INT PRIMARY KEY, customer_id INT NOT NULL, amount DECIMAL(10,2),
                FOREIGN KEY (customer_id) REFERENCES schema_customers (customer_id));
            CREATE INDEX ix_schema_orders_customer ON schema_orders (customer_id);");

        // Both reader types need parameterless constructors for Activator to build them. Passing
        // null skips the amount type check for these readers.
        var reader = (IDatabaseSchemaReader)Activator.CreateInstance(readerType)!;
        AssertShopSchema(await reader.ReadSchemaAsync(TestDatabases.MariaDb), null);
    }

    private static void AssertShopSchema(DatabaseSchema schema, string? amountType)
    {
        var orders = schema.Tables.Single(t => t.TableName == "schema_orders");
        var customers = schema.Tables.Single(t => t.TableName == "schema_customers");

        // Columns are compared in ordinal order, so the readers may return them in any sequence as
        // long as the positions are right.
        Assert.Equal(new[] { "order_id", "customer_id", "amount" }, orders.Columns.OrderBy(c => c.OrdinalPosition).Select(c => c.ColumnName));
        Assert.True(orders.Columns.Single(c => c.ColumnName == "order_id").IsPrimaryKey);
        Assert.True(orders.Columns.Single(c => c.ColumnName == "customer_id").IsForeignKey);
        Assert.False(customers.Columns.Single(c => c.ColumnName == "name").IsNullable);
        if (amountType != null)
            Assert.Equal(amountType, orders.Columns.Single(c => c.ColumnName == "amount").FullDataType);

        // Exactly one foreign key may start at schema_orders, because Single throws if a reader
        // reports it twice.
        var foreignKey = schema.ForeignKeys.Single(fk => fk.ParentTableName == "schema_orders");
        Assert.Equal(("customer_id", "schema_customers", "customer_id"), (foreignKey.ParentColumnName, foreignKey.ReferencedTableName, foreignKey.ReferencedColumnName));
        // The index on customer_id must be reported, and it must not be flagged as a primary key.
        Assert.Contains(schema.Indexes, i => i.TableName == "schema_orders" && i.ColumnName == "customer_id" && !i.IsPrimaryKey);
    }
}
