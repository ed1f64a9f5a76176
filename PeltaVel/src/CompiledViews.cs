using Microsoft.AspNetCore.Razor.Hosting;

// The views in AspNetCoreGeneratedDocument are compiled already; these attributes let MVC find
// them, as the Razor SDK does for the .cshtml views under Views/.
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views__ViewStart), "mvc.1.0.view", "/Views/_ViewStart.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shared__AuthorizeModal), "mvc.1.0.view", "/Views/Shared/_AuthorizeModal.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shared__SchemaPartial), "mvc.1.0.view", "/Views/Shared/_SchemaPartial.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Shared__SplashModal), "mvc.1.0.view", "/Views/Shared/_SplashModal.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Schema_Map), "mvc.1.0.view", "/Views/Schema/Map.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Export_Index), "mvc.1.0.view", "/Views/Export/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Voice2SQL_Index), "mvc.1.0.view", "/Views/Voice2SQL/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Test_Index), "mvc.1.0.view", "/Views/Test/Index.cshtml")]
// BuildReports/Index is the same page as Test/Index: its script calls /BuildReports/*.
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Test_Index), "mvc.1.0.view", "/Views/BuildReports/Index.cshtml")]
