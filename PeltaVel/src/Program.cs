/*
 * Sets up and starts the web app. It registers MVC with the report viewer's controllers, the path,
 * database and schema-reader services, and the reporting and AI services, then builds the app.
 * After the build and before any request is served, it creates the saved-reports database and the
 * Settings table in pandata.aidb. It then adds the error handler outside Development, static
 * files, routing and the default route, and runs.
 */
using Microsoft.Data.Sqlite;
using PeltaVel.AI.Interfaces;
using PeltaVel.AI.Services;
using PeltaVel.DataAccess;
using PeltaVel.Reporting.Interfaces;
using PeltaVel.Reporting.Services;
using PeltaVel.ReportViewer.Controllers;
using PeltaVel.Schema.Services;

var builder = WebApplication.CreateBuilder(args);

// The report viewer library brings its own controller and view component.
builder.Services.AddControllersWithViews()
    .AddApplicationPart(typeof(ReportViewerController).Assembly);
builder.Services.AddHttpContextAccessor();

builder.Services.AddSingleton<PathManager>();
builder.Services.AddSingleton<AppDatabaseInitializer>();
builder.Services.AddSingleton<DemoDatabaseInitializer>();

// These are transient, so each resolution makes a new reader, with one type per provider.
builder.Services.AddTransient<SqlServerSchemaReader>();
builder.Services.AddTransient<OracleSchemaReader>();
builder.Services.AddTransient<PostgreSQLSchemaReader>();
builder.Services.AddTransient<MySQLSchemaReader>();
builder.Services.AddTransient<MariaDBSchemaReader>();
builder.Services.AddTransient<SqliteSchemaReader>();

builder.Services.AddSingleton<ZeroTrainingDecisionService>();
builder.Services.AddTransient<IReportOpportunityEngine, AiReportOpportunityEngine>();
// Any request for IReportSqlGenerator gets the SQLite generator; no PostgreSQL generator is
// registered here.
builder.Services.AddTransient<IReportSqlGenerator, AiReportSqliteGenerator>();
builder.Services.AddTransient<IReportPreviewExecutor, ReportPreviewExecutor>();
builder.Services.AddTransient<IReportExportService, ReportExportService>();

// The one PhiSingleton, over the model folder that PathManager names.
builder.Services.AddSingleton<ILocalLlmService>(new PhiSingleton(new PathManager().GetPhiModelFolder()));
builder.Services.AddTransient<IFieldAliasService, FieldAliasService>();

var app = builder.Build();

// The Reports and AiInsights controllers read SavedReports.aidb without creating it.
app.Services.GetRequiredService<AppDatabaseInitializer>().InitializeSavedReportsDatabase();

// The settings (sounds, selected database) live in pandata.aidb, which the Settings actions read
// without creating it.
using (var settings = new SqliteConnection("Data Source=" + Path.Combine(app.Services.GetRequiredService<PathManager>().GetWritableFolder("Libs"), "pandata.aidb")))
{
    settings.Open();
    using var command = settings.CreateCommand();
    // IF NOT EXISTS lets this run on every start, and Key as primary key allows one row per key.
    command.CommandText = "CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT);";
    command.ExecuteNonQuery();
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Home/Error");
}

app.UseStaticFiles();
app.UseRouting();

// With these defaults "/" goes to Home's Index action, and id may be left out.
app.MapControllerRoute(
    name: "default",
    pattern: "{controller=Home}/{action=Index}/{id?}");

app.Run();

public partial class Program { }
