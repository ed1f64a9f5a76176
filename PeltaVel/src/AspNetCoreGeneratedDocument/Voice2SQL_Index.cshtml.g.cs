#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    #line hidden
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.TagHelpers;

    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Voice2SQL/Index.cshtml")]
    
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Voice2SQL_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<PeltaVel.Models.ReportPreviewViewModel>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            
            #nullable restore
  
    Layout = "_Layout";

#line default
#line hidden
#nullable disable
            WriteLiteral("<!-- VIEW: Voice2SQL/Index.cshtml -->\r\n");
            ViewData["Title"] = "Ai Voice-2-SQL";

#nullable restore
global::Microsoft.AspNetCore.Html.HtmlString scriptNonce = RoleAddingMiddleware.ScriptNonce(Html);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
<div style=""margin-top: 50px !important;"">
    <div style=""position: relative; max-width: 800px; margin: 0 auto;"">
        <canvas id=""netcanvas"" width=""800"" height=""70"" style=""display: block; width: 100%; height: 70px; border: none transparent;""></canvas>
        <div style=""text-align: center;"" class=""ztable-block"">
            <h2 class=""ztitle"" style=""margin-top: -50px; white-space: nowrap;"">
                Ai Voice-2-SQL
            </h2>
        </div>
    </div>
</div>
<br />

<!-- === COMING SOON SECTION === -->
<div class=""text-center mt-4"">
    <span class=""badge bg-warning text-dark fs-4 px-4 py-2 rounded-pill"" style=""font-weight: 600; letter-spacing: 0.5px;"">
        COMING SOON
    </span>

    <h3 class=""mt-4 mb-3 text-primary"" style=""font-size: 1.75rem;"">
        Talk to Your Data — Get Instant Reports
    </h3>

    <p class=""lead mx-auto"" style=""text-align: left;max-width: 680px; font-size: 1.15rem; line-height: 1.5;"">
        Simply speak your idea out l");
            WriteLiteral(@"oud — like “Show me total revenue by customer last quarter” —
        and watch as PeltaVel instantly turns your words into a beautiful, ready-to-use report.
    </p>

    <p class=""lead mx-auto"" style=""text-align: left;max-width: 680px; font-size: 1.15rem; line-height: 1.5;"">
        No typing. No guessing. Just speak naturally and get the exact insights you need —
        complete with preview, charts, and export options.
    </p>

    <div class=""mt-5 pt-4 border-top"" style=""max-width: 600px; margin: 0 auto;"">
        <p class=""text-success fw-semibold"" style=""font-size: 1.1rem;line-height: 1.5;"">
            ✅ We currently have team members and select customers testing our new AI Voice2SQL feature —
            and it is looking really good.
        </p>
        <p class=""text-muted small mt-2"">
            Stay tuned… this is going to change the way you work with your data forever.
        </p>
    </div>
</div>
<!-- === END COMING SOON SECTION === -->
<!-- You can add any future interactive elements (mic button, etc.) here later -->");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<PeltaVel.Models.ReportPreviewViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
