    #pragma warning disable 1591

    namespace AspNetCoreGeneratedDocument
    {
        using System;
        using System.Linq;
        using System.Threading.Tasks;
        using Microsoft.AspNetCore.Mvc;
        using Microsoft.AspNetCore.Mvc.Rendering;
        using Microsoft.AspNetCore.Mvc.ViewFeatures;
        using Microsoft.AspNetCore.Razor;
        using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
        using global::PeltaVel;
        using global::PeltaVel.Models;
        using global::PeltaVel.ReportViewer;
        using global::PeltaVel.ReportViewer.Models;
        using global::PeltaVel.Themes;
        using global::PeltaVel.ViewComponents;
        #nullable restore
        #line 1 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using Microsoft.Win32;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 2 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 3 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using System.Net.Http;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 4 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using System.Net.Http.Json;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 5 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 6 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using System.Text.Encodings.Web;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 7 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using System.Text.Json;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 8 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using Microsoft.AspNetCore.Html;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 9 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using Microsoft.AspNetCore.Mvc;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 11 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using Microsoft.AspNetCore.Mvc.Rendering;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 12 "C:\Git\Aug 2025\PeltaVel\Views\_ViewImports.cshtml"
        using Microsoft.Win32;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 13 "C:\Git\Aug 2025\PeltaVel\Views\Shared\_AuthorizeModal.cshtml"
        using PeltaVel;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 14 "C:\Git\Aug 2025\PeltaVel\Views\Shared\_AuthorizeModal.cshtml"

        #line default
        #line hidden
        #nullable disable
        #nullable restore
        #line 15 "C:\Git\Aug 2025\PeltaVel\Views\Shared\_AuthorizeModal.cshtml"

        #line default
        #line hidden
        #nullable disable
        [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_AuthorizeModal.cshtml")]
        #nullable restore
        internal sealed class Views_Shared__AuthorizeModal : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
        #nullable disable
        {
            #pragma warning disable 1998
            public async override global::System.Threading.Tasks.Task ExecuteAsync()
            {
                HtmlString nonce = RoleAddingMiddleware.ScriptNonce(Html);
                WriteLiteral("<!-- VIEW: Shared/_AuthorizeModal.cshtml -->\r\n\r\n<!-- _AuthorizeModal.cshtml -->\r\n<div b-txkbinviyk id=\"authorizeModalWrapper\">\r\n    <div b-txkbinviyk class=\"modal fade\" id=\"authorizeModal\" tabindex=\"-1\" aria-modal=\"true\" role=\"dialog\">\r\n        <div b-txkbinviyk class=\"modal-dialog modal-dialog-centered authorize-modal-dialog\">\r\n            <div b-txkbinviyk class=\"modal-content authorize-modal-content\">\r\n                <div b-txkbinviyk class=\"modal-body text-center text-white\">\r\n                    <h3 b-txkbinviyk class=\"display-5 fw-bold\" style=\"color: white !important;\">\r\n                        <span b-txkbinviyk style=\"color: white !important;\">PeltaVel<sup b-txkbinviyk style=\"font-size:0.5em;\">®</sup></span>\r\n                    </h3>\r\n                    <h4 b-txkbinviyk class=\"mt-3\">NOT AUTHORIZED!</h4>\r\n                    <p b-txkbinviyk class=\"mt-4 mb-2\" style=\"color: white !important;\">Serial Number</p>\r\n                    <div b-txkbinviyk id=\"qqq\" class=\"fw-bold text-success fs-5\" style=");
                WriteLiteral("\"color: white !important;\">AR17322185119459</div>\r\n                    <div b-txkbinviyk class=\"mb-3\" style=\"color: white !important;\">\r\n                        If you purchased the PRO version, just enter<br b-txkbinviyk />\r\n                        email address you used for the purchase below\r\n                    </div>\r\n                    <input b-txkbinviyk type=\"email\" class=\"form-control form-control-sm mx-auto mb-3\" style=\"max-width: 320px;\" id=\"emailInput\" placeholder=\"Enter email\" />\r\n\r\n                    <div b-txkbinviyk class=\"d-grid gap-2 d-md-block\">\r\n                        <button b-txkbinviyk class=\"btn btn-danger me-2\" onclick=\"authorize()\">Authorize PRO Version</button>\r\n                        <button b-txkbinviyk class=\"btn btn-primary\" onclick=\"runApp()\">Run Free Version</button>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n\r\n<script");
                BeginWriteAttribute("nonce", " nonce=\"", 1788, "\"", 1808, 1);
                WriteAttributeValue("", 1796, nonce, 1796, 12, false);
                EndWriteAttribute();
                WriteLiteral(">\r\n\r\n    // Handle window resize\r\n    // $(window).on('resize', function() {\r\n    //     if (table1) {\r\n    //         table1.columns.adjust();\r\n    //         $('.dataTables_scrollHeadInner').css('width', '100%');\r\n    //         $('.dataTables_scrollHeadInner table').css('width', '100%');\r\n    //     }\r\n    // });\r\n\r\n</script>\r\n\r\n<script");
                BeginWriteAttribute("nonce", " nonce=\"", 2150, "\"", 2170, 1);
                WriteAttributeValue("", 2158, nonce, 2158, 12, false);
                EndWriteAttribute();
                WriteLiteral(">\r\n    // ✅ Ensure global theme is applied on this view based on saved preference\r\n    (function initGlobalTheme() {\r\n        try {\r\n            const savedTheme = localStorage.getItem('theme') || 'light';\r\n\r\n            if (savedTheme === 'dark') {\r\n                document.body.classList.remove('light-theme');\r\n                document.body.classList.add('dark-theme');\r\n                document.documentElement.setAttribute('data-bs-theme', 'dark'); // Bootstrap 5.3.3 global theme\r\n            } else {\r\n                document.body.classList.remove('dark-theme');\r\n                document.body.classList.add('light-theme');\r\n                document.documentElement.setAttribute('data-bs-theme', 'light'); // Bootstrap 5.3.3 global theme\r\n            }\r\n        } catch (e) {\r\n            console.warn('Theme init failed on Welcome view:', e);\r\n        }\r\n    })();\r\n</script>\r\n\r\n\r\n<style>\r\n    .authorize-modal-content {\r\n        background-image: url('/img/sky.gif');\r\n        background-size: cover;\r\n        bac");
                WriteLiteral("kground-position: center;\r\n        border-radius: 15px;\r\n        border: 2px solid white;\r\n        box-shadow: 0 0 30px rgba(255, 255, 255, 0.3);\r\n        min-height: 300px;\r\n        padding: 10px;\r\n        height: 400px; /* fixed height */\r\n        overflow-y: auto; /* scroll if content exceeds */\r\n    }\r\n\r\n    .authorize-modal-content {\r\n        animation: fadeInUp 0.8s ease-out;\r\n    }\r\n\r\n    .authorize-modal-dialog {\r\n        width: 90%;\r\n        max-width: 600px;\r\n        margin-left: auto;\r\n        margin-right: auto;\r\n    }\r\n\r\n    ");
                WriteLiteral("@media (min-width: 768px) {\r\n        .authorize-modal-dialog {\r\n            max-width: 600px;\r\n        }\r\n    }\r\n\r\n    ");
                WriteLiteral("@media (min-width: 992px) {\r\n        .authorize-modal-dialog {\r\n            max-width: 600px;\r\n        }\r\n    }\r\n\r\n    ");
                WriteLiteral("@keyframes fadeInUp {\r\n        from {\r\n            opacity: 0;\r\n            transform: translateY(40px);\r\n        }\r\n\r\n        to {\r\n            opacity: 1;\r\n            transform: translateY(0);\r\n        }\r\n    }\r\n\r\n    p {\r\n        line-height: .8;\r\n    }\r\n</style>\r\n");
            }
            #pragma warning restore 1998
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
            public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
            public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
            public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
            public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
            [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
            public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        }
    }
    #pragma warning restore 1591
