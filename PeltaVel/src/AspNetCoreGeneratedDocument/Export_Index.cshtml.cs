/*
 * Renders the report-viewer export page: a title banner, a destination-folder field with three
 * buttons, several cards of fixed instructions, then an inline script and two style blocks.
 * ExecuteAsync writes the markup in document order. The only values computed at render time are
 * the page title, a script nonce taken from RoleAddingMiddleware.ScriptNonce using the injected
 * Html helper, and the URL of the ExportFiles action on Export from the injected Url helper. In
 * the browser, the script attaches handlers once the DOM is loaded. The main button posts the
 * trimmed folder path as JSON to that URL and shows the reply in the status box. The other two
 * buttons only show a notice.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    #line default
    #line hidden
#nullable restore
#line (1,40)-(1,51) "C:/Users/Owner/Desktop/PeltaVel-main/PeltaVelElectron/Views/Export/Index.cshtml"
using PeltaVel.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,5)-(2,53) "C:/Users/Owner/Desktop/PeltaVel-main/PeltaVelElectron/Views/Export/Index.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
    
    /// <summary>
    /// Class to produce the template output
    /// </summary>
    
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Export/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Export_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<PeltaVel.Models.ReportPreviewViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the response by calling the write methods one after another, so the order of
        /// calls is exactly the order of the HTML sent. Nothing here is awaited, so the method
        /// finishes synchronously even though it returns a Task.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // With Layout set, this output becomes the body of the _Layout view instead of a
            // complete document, so the page has no html or head element of its own.
            Layout = "_Layout";
            // Emits an HTML comment naming the view, which shows up in the page source and helps
            // locate which view produced a given fragment.
            WriteLiteral("<!-- VIEW: Export/Index.cshtml -->\r\n");
            
            #nullable restore
#line (4,1)-(5,1) "C:/Users/Owner/Desktop/PeltaVel-main/PeltaVelElectron/Views/Export/Index.cshtml"
// ViewData is shared with the layout for the same request, so this title can be read there while
// this page only assigns it.
ViewData["Title"] = "Exporting ReportViewer DLL";
// The nonce has to be obtained before the script tag is written further down, where it becomes the
// tag's nonce attribute. Under a Content-Security-Policy that lists the same nonce, that attribute
// is what allows the inline script to run.
var nonce = RoleAddingMiddleware.ScriptNonce(Html);

#line default
#line hidden
#nullable disable
            // The static markup is split across consecutive WriteLiteral calls at arbitrary
            // points, sometimes inside a word or attribute such as "font-siz" and "e:". Any edit
            // must treat neighbouring literals as one continuous string or the HTML will break.
            WriteLiteral(@"
<div style=""margin-top: 50px !important;"">
    <div style=""position: relative; max-width: 800px; margin: 0 auto;"">
        <canvas id=""netcanvas"" width=""800"" height=""70"" style=""display: block; width: 100%; height: 70px; border: none transparent;""></canvas>
        <div style=""text-align: center;"" class=""ztable-block"">
            <h2 class=""ztitle"" style=""margin-top: -50px; white-space: nowrap;"">
                Exporting ReportViewer DLL
            </h2>
        </div>
    </div>
</div>
<br />

<div class=""container"" style=""max-width: 1100px; margin-bottom: 60px;"">

    <div class=""card shadow-sm mb-4"" style=""border-radius: 0.85rem;"">
        <div class=""card-header fw-bold""
             style=""background: linear-gradient(90deg, var(--bs-tertiary-bg) 0%, var(--bs-secondary-bg) 100%); font-size: 1.25rem;"">
            Export Files
        </div>

        <div class=""card-body"" style=""font-size: 1.125rem; line-height: 1.6rem"">

            <div class=""export-intro-text"" style=""font-siz");
            // Intro text for the first card. Here too the anchor element starts in this literal
            // and ends in the next, so its href value is written in two pieces.
            WriteLiteral(@"e: 1.125rem; line-height: 1.6rem; margin-bottom: 1.5rem;"">
                <p style=""line-height: 1.6rem; margin-bottom: 1rem;"">
                    The current export target is <strong>ASP.NET Core MVC</strong>.<br />
                    PeltaVel<sup style=""font-size:0.5em;"">®</sup> will also be adding export DLLs for
                    <strong>iPhone</strong> and <strong>Android</strong> shortly.<br />
                    Choose a folder on this machine where PeltaVel should copy the export files.
                    This works on Windows and Mac as long as the folder path is valid and the application
                    has permission to write to it.
                </p>
                <p style=""line-height: 1.7rem; margin-bottom: 1rem;"">
                    Demos showing how to use exported DLL for <strong>C# .NET</strong>, <strong>iPhone</strong> and <strong>Android</strong> are available on GitHub:
                    <br />
                    <a href=""https://github.com/sellaza/A");
            // The element ids written from here on, such as exportDestinationFolder,
            // btnExportCSharpFiles, btnExportIPhoneFiles, btnExportAndroidFiles and exportStatus,
            // are the only link between this markup and the script. Renaming one without updating
            // the script breaks that handler. Losing btnExportCSharpFiles also stops every handler
            // from being attached.
            WriteLiteral(@"iAnyReports""
                       target=""_blank""
                       rel=""noopener noreferrer""
                       style=""font-weight: 600; text-decoration: none;"">
                        https://github.com/sellaza/PeltaVel
                    </a>
                </p>
            </div>

            <div class=""d-flex align-items-end gap-2 flex-nowrap w-100"">
                <div class=""flex-fill"">
                    <label for=""exportDestinationFolder"" style=""color: gray !important;"" class=""form-label fw-bold mb-1"">
                        Destination Folder
                    </label>

                    <input type=""text""
                           style=""font-size: .5em !important;""
                           id=""exportDestinationFolder""
                           class=""form-control""
                           placeholder=""Windows: C:\Users\Owner\Desktop\PeltaVelExport   Mac: ~/Desktop/PeltaVelExport"" />
                </div>

                <div class=""f");
            // All three buttons carry the soon class, which the style block at the end shrinks to
            // .8em. The main button's label, including its line break, is rebuilt by the script
            // after each request, so changing the wording here also means changing the matching
            // string in the script.
            WriteLiteral(@"lex-shrink-0"">
                    <button type=""button""
                            id=""btnExportCSharpFiles""
                            class=""btn btn-danger fw-bold text-nowrap soon"">
                            Export for<br />
                            Apps & Websites
                    </button>
                </div>

                <div class=""flex-shrink-0"">
                    <button type=""button""
                            id=""btnExportIPhoneFiles""
                            class=""btn btn-secondary fw-bold text-nowrap soon"">
                            iPhone<br />
                            Coming Soon
                    </button>
                </div>

                <div class=""flex-shrink-0"">
                    <button type=""button""
                            id=""btnExportAndroidFiles""
                            class=""btn btn-secondary fw-bold text-nowrap soon"">
                            Android<br />
                            Coming Soon
           ");
            // exportStatus starts hidden with display:none. showExportStatus reveals it by setting
            // display to block and replacing its whole class list with an alert class.
            WriteLiteral(@"         </button>
                </div>
            </div>

            <div id=""exportStatus"" class=""mt-3"" style=""display:none;""></div>

        </div>
    </div>

    <div class=""card shadow-sm mb-4"" style=""border-radius: 0.85rem;"">
        <div class=""card-header fw-bold""
             style=""background: linear-gradient(90deg, var(--bs-tertiary-bg) 0%, var(--bs-secondary-bg) 100%); font-size: 1.25rem;"">
            What This Export Gives You
        </div>
        <div class=""card-body"" style=""font-size: 1.125rem; line-height: 1.6rem;"">

            <p style=""line-height: 1.6rem; margin-bottom: 1rem;"">
                PeltaVel exports the report viewer as a small deployable package that can be added to an ASP.NET Core MVC server project.
                The export is built around two files:
            </p>

            <div class=""row g-3 mt-2"">
                <div class=""col-md-6"">
                    <div class=""border rounded-3 p-3 h-100"">
                        <h5 class");
            // The two file names described in these cards also appear in the numbered steps and
            // the folder layout below, so renaming either file means updating every occurrence by
            // hand.
            WriteLiteral(@"=""fw-bold mb-2"">1. PeltaVel.ReportViewer.dll</h5>
                        <p style=""line-height: 1.6rem; margin-bottom: 0;"">
                            This is the Report Viewer DLL. It contains the viewer logic that displays the finished reports
                            in a browser-based report grid. It is the part your ASP.NET Core MVC project uses to render the reports
                            that were created inside PeltaVel.
                        </p>
                    </div>
                </div>

                <div class=""col-md-6"">
                    <div class=""border rounded-3 p-3 h-100"">
                        <h5 class=""fw-bold mb-2"">2. SavedReports.aidb</h5>
                        <p style=""line-height: 1.6rem; margin-bottom: 0;"">
                            This is the SQLite report database. It contains the saved report definitions, report groups,
                            SQL text, display settings, column settings, ordering, and the saved report head");
            WriteLiteral(@"er layout.
                        </p>
                    </div>
                </div>
            </div>

        </div>
    </div>

    <div class=""card shadow-sm mb-4"" style=""border-radius: 0.85rem;"">
        <div class=""card-header fw-bold""
             style=""background: linear-gradient(90deg, var(--bs-tertiary-bg) 0%, var(--bs-secondary-bg) 100%); font-size: 1.25rem;"">
            How To Add The Exported Files To An ASP.NET Core MVC Server Project
        </div>
        <div class=""card-body"" style=""font-size: 1.125rem; line-height: 1.6rem;"">

            <ol class=""mb-0"" style=""line-height: 1.6rem;"">
                <li style=""line-height: 1.6rem; margin-bottom: 1.35rem;"">
                    <strong>Export the files from PeltaVel.</strong><br />
                    Click <strong>Export Files</strong> above and choose a folder. PeltaVel will copy these two files:
                    <code>PeltaVel.ReportViewer.dll</code> and <code>SavedReports.aidb</code>.
          ");
            // Step text only; nothing in the page checks or enforces where the database file is
            // placed.
            WriteLiteral(@"      </li>

                <li style=""line-height: 1.6rem; margin-bottom: 1.35rem;"">
                    <strong>Add the DLL to the ASP.NET Core MVC project.</strong><br />
                    Copy <code>PeltaVel.ReportViewer.dll</code> into the MVC project and reference it from that project.
                    When the MVC project is published, the DLL must be included with the deployed application files.
                </li>

                <li style=""line-height: 1.6rem; margin-bottom: 1.35rem;"">
                    <strong>Copy SavedReports.aidb to a private server data folder.</strong><br />
                    Place <code>SavedReports.aidb</code> in a private folder the ASP.NET Core MVC application can read.
                    Do not place the database in <code>wwwroot</code> or any public static-file folder.
                </li>

                <li style=""line-height: 1.6rem; margin-bottom: 1.35rem;"">
                    <strong>Give the MVC app permission to read the databas");
            WriteLiteral(@"e.</strong><br />
                    The server application identity must have permission to read the folder containing
                    <code>SavedReports.aidb</code>. If the viewer will update report settings later, the application will also need write permission.
                </li>

                <li style=""line-height: 1.6rem; margin-bottom: 1.35rem;"">
                    <strong>Open the viewer from the MVC project.</strong><br />
                    The ASP.NET Core MVC project uses the Report Viewer DLL to load report definitions from
                    <code>SavedReports.aidb</code> and render the selected report group in the browser.
                </li>

                <li style=""line-height: 1.6rem; margin-bottom: 0;"">
                    <strong>Confirm connection strings.</strong><br />
                    If a saved report connects to SQL Server, PostgreSQL, MySQL, MariaDB, Oracle, or SQLite,
                    the connection string saved with that report must be valid");
            // Folder layout shown as fixed text, with indentation made from non-breaking spaces
            // inside a monospace block rather than from list markup.
            WriteLiteral(@" from the server where the viewer runs.
                </li>
            </ol>

        </div>
    </div>

    <div class=""card shadow-sm mb-4"" style=""border-radius: 0.85rem;"">
        <div class=""card-header fw-bold""
             style=""background: linear-gradient(90deg, var(--bs-tertiary-bg) 0%, var(--bs-secondary-bg) 100%); font-size: 1.25rem;"">
            Recommended ASP.NET Core MVC Server Folder Layout
        </div>
        <div class=""card-body"" style=""font-size: 1.125rem; line-height: 1.6rem;"">

            <p style=""line-height: 1.6rem; margin-bottom: 1.25rem;"">
                Keep the DLL with the application and keep the report database in a private application data folder.
            </p>

            <div class=""bg-dark text-white rounded-3 p-3 mb-3"" style=""font-family: Consolas, Monaco, monospace; font-size: 1rem; line-height: 1.65rem;"">
                /YourMvcServerApp/<br />
                &nbsp;&nbsp;/bin/<br />
                &nbsp;&nbsp;&nbsp;&nbsp;PeltaVel.");
            WriteLiteral(@"ReportViewer.dll<br />
                <br />
                &nbsp;&nbsp;/App_Data/<br />
                &nbsp;&nbsp;&nbsp;&nbsp;/PeltaVel/<br />
                &nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;SavedReports.aidb
            </div>

            <div class=""alert alert-warning mb-0"" style=""line-height: 1.6rem;"">
                <strong>Important:</strong>
                The <code>SavedReports.aidb</code> file should be protected because it can contain report SQL,
                report settings, and database connection information.
            </div>

        </div>
    </div>

    <div class=""card shadow-sm mb-4"" style=""border-radius: 0.85rem;"">
        <div class=""card-header fw-bold""
             style=""background: linear-gradient(90deg, var(--bs-tertiary-bg) 0%, var(--bs-secondary-bg) 100%); font-size: 1.25rem;"">
            What The Customer Gets
        </div>
        <div class=""card-body"" style=""font-size: 1.125rem; line-height: 1.6rem;"">

            <p style=""line-hei");
            // Final card of fixed marketing text; it is the last static markup before the script
            // tag opens.
            WriteLiteral(@"ght: 1.6rem; margin-bottom: 1.25rem;"">
                After the DLL and database are added to the ASP.NET Core MVC server project, the customer gets a finished report viewer
                powered by the reports already created in PeltaVel.
            </p>

            <ul class=""mb-0"" style=""line-height: 1.6rem;"">
                <li style=""line-height: 1.6rem; margin-bottom: 0.65rem;"">They do not need to design the reports again.</li>
                <li style=""line-height: 1.6rem; margin-bottom: 0.65rem;"">They do not need to write SQL by hand.</li>
                <li style=""line-height: 1.6rem; margin-bottom: 0.65rem;"">They can run the saved report groups from their own ASP.NET Core MVC project.</li>
                <li style=""line-height: 1.6rem; margin-bottom: 0.65rem;"">The viewer reads the saved report definitions from <code>SavedReports.aidb</code>.</li>
                <li style=""line-height: 1.6rem; margin-bottom: 0;"">The report header layout saved in PeltaVel is carried with th");
            WriteLiteral(@"e report settings.</li>
            </ul>

        </div>
    </div>

</div>

<script");
            // Opens the nonce attribute with its prefix and closing quote, and declares that one
            // value follows. When that single value is null, Razor drops the whole attribute, so a
            // null nonce yields a plain script tag.
            BeginWriteAttribute("nonce", " nonce=\"", 12685, "\"", 12705, 1);
#nullable restore
#line (192,22)-(192,27) "C:/Users/Owner/Desktop/PeltaVel-main/PeltaVelElectron/Views/Export/Index.cshtml"
// Because the value is an expression and not a literal, it is HTML-encoded before being written
// inside the quotes.
WriteAttributeValue("", 12693, nonce, 12693, 12, false);

#line default
#line hidden
#nullable disable
            // Closes the attribute by writing its closing quote. The next literal then completes
            // the tag with ">".
            EndWriteAttribute();
            // Handlers are attached inside DOMContentLoaded so the elements above exist when they
            // are looked up. If the main button is missing, the script shows an alert and returns
            // before attaching anything, including the two placeholder handlers. The iPhone and
            // Android buttons never contact the server; they only show an info notice.
            WriteLiteral(">\r\n    document.addEventListener(\'DOMContentLoaded\', function () {\r\n        const button = document.getElementById(\'btnExportCSharpFiles\');\r\n        const iPhoneButton = document.getElementById(\'btnExportIPhoneFiles\');\r\n        const androidButton = document.getElementById(\'btnExportAndroidFiles\');\r\n        const input = document.getElementById(\'exportDestinationFolder\');\r\n        const status = document.getElementById(\'exportStatus\');\r\n\r\n        if (!button) {\r\n            alert(\'Export button was not found on the page.\');\r\n            return;\r\n        }\r\n\r\n        if (iPhoneButton) {\r\n            iPhoneButton.addEventListener(\'click\', function () {\r\n                showExportStatus(\'iPhone export is coming soon.\', \'info\');\r\n            });\r\n        }\r\n\r\n        if (androidButton) {\r\n            androidButton.addEventListener(\'click\', function () {\r\n                showExportStatus(\'Android export is coming soon.\', \'info\');\r\n            });\r\n        }\r\n\r\n        button.addEventListener(\'click\', function () {");
            // The click handler trims the folder text, so "  /tmp/out  " is sent as "/tmp/out". A
            // missing input element counts as an empty value. The status box is cleared before
            // validation, so an earlier result never sits beside a new warning. An empty path
            // stops with a warning and no request. Otherwise the button is disabled to block a
            // second submission while the first is still running. The xhr.open call is written in
            // pieces, with the action URL inserted between two literals.
            WriteLiteral("\r\n            const destinationFolder = input ? input.value.trim() : \'\';\r\n\r\n            if (status) {\r\n                status.style.display = \'none\';\r\n                status.className = \'mt-3\';\r\n                status.innerHTML = \'\';\r\n            }\r\n\r\n            if (!destinationFolder) {\r\n                showExportStatus(\'Destination folder is required.\', \'warning\');\r\n                return;\r\n            }\r\n\r\n            button.disabled = true;\r\n            button.textContent = \'Exporting...\';\r\n\r\n            showExportStatus(\'Export started...\', \'warning\');\r\n\r\n            const xhr = new XMLHttpRequest();\r\n            xhr.open(\'POST\', \'");
#nullable restore
#line (238,28)-(238,71) "C:/Users/Owner/Desktop/PeltaVel-main/PeltaVelElectron/Views/Export/Index.cshtml"
// Write HTML-encodes the URL as it is placed inside the single-quoted JavaScript string. If
// Url.Action cannot resolve the route, it returns null, nothing is written, and the string is
// empty, which makes the request go to the current page's URL.
Write(Url.Action("ExportFiles", "Export"));

#line default
#line hidden
#nullable disable
            // readyState 4 means the request has finished, whatever the outcome. Earlier states
            // return early so the button is not re-enabled while the export is still running. A
            // body that is empty or is not valid JSON leaves response null, which the status
            // branches below allow for. On a 2xx status, message, destinationFolder and filesCopied are
            // read from the JSON only when present. Each is escaped before it joins the HTML
            // string, because that string is shown with isHtml set.
            WriteLiteral(@"', true);
            xhr.setRequestHeader('Content-Type', 'application/json');

            xhr.onreadystatechange = function () {
                if (xhr.readyState !== 4) {
                    return;
                }

                button.disabled = false;
                button.innerHTML = 'Export for<br />Apps & Websites';

                let response = null;

                try {
                    response = xhr.responseText ? JSON.parse(xhr.responseText) : null;
                } catch {
                    response = null;
                }

                if (xhr.status >= 200 && xhr.status < 300) {
                    let html = '<strong>' + escapeHtml((response && response.message) || 'Export completed successfully.') + '</strong>';

                    if (response && response.destinationFolder) {
                        html += '<div class=""mt-2""><strong>Folder:</strong> ' + escapeHtml(response.destinationFolder) + '</div>';
                    }

                    if (respon");
            // The file list is added only when filesCopied is present with a non-zero length, so
            // an empty array adds nothing. On a non-2xx status, the message is chosen in this
            // order: the JSON message, then the raw response text, then the fixed "Export failed."
            // text. It is shown without isHtml, so it is escaped. For example, a 500 reply with
            // the plain body "Access denied" fails JSON parsing, leaves response null, and
            // displays "Access denied".
            WriteLiteral(@"se && response.filesCopied && response.filesCopied.length) {
                        html += '<div class=""mt-2""><strong>Files copied:</strong><ul class=""mb-0 mt-1"">';

                        response.filesCopied.forEach(function (file) {
                            html += '<li><code>' + escapeHtml(file) + '</code></li>';
                        });

                        html += '</ul></div>';
                    }

                    showExportStatus(html, 'success', true);
                    return;
                }

                let message = 'Export failed.';

                if (response && response.message) {
                    message = response.message;
                } else if (xhr.responseText) {
                    message = xhr.responseText;
                }

                showExportStatus(message, 'danger');
            };

            xhr.onerror = function () {
                button.disabled = false;
                button.innerHTML = 'Export for<br />Apps & Websites';
               ");
            // onerror restores the button for failures where no response arrives. The request body
            // uses the property name destinationFolder, which is the name the server side must
            // bind. showExportStatus falls back to alert when the status box is absent, and in
            // that case HTML messages appear as raw markup. escapeHtml turns null, undefined and
            // other falsy values into an empty string. It replaces & first so the entities it adds
            // are not escaped again: '<a & "b">' becomes '&lt;a &amp; &quot;b&quot;&gt;'. Both
            // helpers are function declarations, so they are hoisted and callable from the
            // handlers defined above them.
            WriteLiteral(" showExportStatus(\'Export failed because the request could not be sent.\', \'danger\');\r\n            };\r\n\r\n            xhr.send(JSON.stringify({\r\n                destinationFolder: destinationFolder\r\n            }));\r\n        });\r\n\r\n        function showExportStatus(message, type, isHtml) {\r\n            if (!status) {\r\n                alert(message);\r\n                return;\r\n            }\r\n\r\n            status.style.display = \'block\';\r\n            status.className = \'mt-3 alert alert-\' + type;\r\n\r\n            if (isHtml) {\r\n                status.innerHTML = message;\r\n            } else {\r\n                status.innerHTML = \'<strong>\' + escapeHtml(message) + \'</strong>\';\r\n            }\r\n        }\r\n\r\n        function escapeHtml(value) {\r\n            return String(value || \'\')\r\n                .replace(/&/g, \'&amp;\')\r\n                .replace(/</g, \'&lt;\')\r\n                .replace(/>/g, \'&gt;\')\r\n                .replace(/\"/g, \'&quot;\')\r\n                .replace(/\'/g, \'&#39;\');\r\n        }\r\n    });\r\n</script>\r\n\r\n<s");
            // The soon rule shrinks the text of all three buttons. Label colour switches on
            // whether a dark-theme class is present on body or an ancestor, giving light text in
            // dark mode and near-black text otherwise.
            WriteLiteral("tyle>\r\n    .soon {\r\n        font-size: .8em !important;\r\n    }\r\n</style>\r\n<style>\r\n    /* Labels in dark mode */\r\n    .dark-theme label {\r\n        color: #e5e7eb !important;\r\n    }\r\n\r\n    /* Labels in light mode */\r\n    body:not(.dark-theme) label {\r\n        color: #111827 !important;\r\n    }\r\n</style>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled from the request's services before the page
        /// executes. The default! initialiser only satisfies nullable analysis and is never the
        /// value actually used.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// Provides the ExportFiles URL written into the script. The page depends on it being
        /// populated before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// The helper is typed to ReportPreviewViewModel, the same model as the page, and is the
        /// argument passed to RoleAddingMiddleware.ScriptNonce when the nonce is obtained.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<PeltaVel.Models.ReportPreviewViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
