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
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Test/Index.cshtml")]
    
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Test_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            ViewData["Title"] = "Ai Reports";
            
            #nullable restore
global::Microsoft.AspNetCore.Html.HtmlString scriptNonce = RoleAddingMiddleware.ScriptNonce(Html);

#line default
#line hidden
#nullable disable
            WriteLiteral("<!-- VIEW: BuildReports/Index.cshtml -->\r\n\r\n\r\n\r\n<div class=\"container py-5\" style=\"margin-top: -40px !important;\">\r\n    <div class=\"row justify-content-center\">\r\n        <div class=\"col-lg-11 col-xl-9\">\r\n            <div class=\"card shadow-sm border-0\" style=\"background-color: #f3f4f6; border-radius: .85rem;\">\r\n                <div class=\"card-body px-3 py-2\" style=\"font-size: 0.82rem;\">\r\n                    <form method=\"post\">\r\n                    <div class=\"row g-2 align-items-start\">\r\n\r\n                        <div class=\"col-md-5\">\r\n                            <div style=\"display: flex; flex-direction: column;\">\r\n                                <label for=\"savedGroupNameSelect\"\r\n                                       class=\"form-label fw-semibold\"\r\n                                       style=\"font-size: 0.82rem; height: 18px; line-height: 18px; margin: 0 0 4px 0; padding: 0px 0px 0px 4px; white-space: nowrap;\">\r\n                                    Saved Report Groups\r\n                                ");
            WriteLiteral(@"</label>

                                <select id=""savedGroupNameSelect""
                                        class=""form-select form-select-sm""
                                        style=""font-size: 0.82rem; height: 31px; line-height: 1.2; padding-top: 3px; padding-bottom: 3px;"">
                                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8cfa7b8bb381cde7a20eb27b13c4eb5e745d4f1a26787406b8a6d564f3758cfd5024", async() => {
                WriteLiteral("Loading saved report groups...");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"
                                </select>
                            </div>
                        </div>

                        <div class=""col-md-5"">
                            <div style=""display: flex; flex-direction: column;"">
                                <label for=""groupName""
                                       class=""form-label fw-semibold""
                                       style=""font-size: 0.82rem; height: 18px; line-height: 18px; margin: 0 0 4px 0; padding: 0px 0px 0px 8px; white-space: nowrap;"">
                                    Reports Name
                                </label>

                                <input id=""groupName""
                                       name=""groupName""
                                       type=""text""
                                       class=""form-control form-control-sm""
                                       style=""font-size: 0.82rem; height: 31px; line-height: 1.2; padding-top: 1px; padding-bottom: 5px; margin-top: ");
            WriteLiteral("0px;\"");
            BeginWriteAttribute("value", "\r\n                                       value=\"", 2488, "\"", 2574, 1);
#nullable restore
WriteAttributeValue("", 2536, ViewBag.ReportsName ?? string.Empty, 2536, 38, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\r\n                                       maxlength=\"200\"\r\n                                       placeholder=\"Enter a unique name for this group of reports\"\r\n                                       autocomplete=\"off\"\r\n                                       required />\r\n                                <div id=\"reportsNameStatus\" class=\"small mt-1 text-danger\">");
#nullable restore
            Write(ViewBag.ReportsNameError);
#nullable disable
            WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div class=\"col-md-2\">\r\n                            <div style=\"display: flex; flex-direction: column;\">\r\n                                <label class=\"form-label fw-semibold\"\r\n                                       style=\"font-size: 0.82rem; height: 18px; line-height: 18px; margin: 0 0 4px 0; padding: 0; visibility: hidden; white-space: nowrap;\">\r\n                                    Save\r\n                                </label>\r\n\r\n                                <button type=\"submit\"\r\n                                        id=\"saveGroupButton\"\r\n                                        class=\"btn btn-primary btn-sm w-100\"\r\n                             ");
            WriteLiteral("           style=\"font-size: 0.82rem; height: 31px; line-height: 1.2; font-weight: 600; border-radius: .45rem; padding-top: 3px; padding-bottom: 3px;\">\r\n                                    Save\r\n                                </button>\r\n                            </div>\r\n                        </div>\r\n\r\n                    </div>\r\n                    </form>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n<br />\r\n<br />\r\n<br />\r\n<br />\r\n<br />\r\n<br />\r\n<br />\r\n<br />\r\n<br />\r\n");
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n    <script");
                BeginWriteAttribute("nonce", " nonce=\"", 4120, "\"", 4140, 1);
#nullable restore
WriteAttributeValue("", 4128, scriptNonce, 4128, 12, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@">
        (function () {
            const reportsNameInput = document.getElementById('groupName');
            const reportsNameStatus = document.getElementById('reportsNameStatus');
            const goToReportsButton = document.getElementById('goToReportsButton');
            const savedGroupNameSelect = document.getElementById('savedGroupNameSelect');



            const openSelectedSavedReportButton = document.getElementById('openSelectedSavedReportButton');
            const openSelectedSavedReportForm = document.getElementById('openSelectedSavedReportForm');
            const openSelectedReportKey = document.getElementById('openSelectedReportKey');
            const openSelectedProviderName = document.getElementById('openSelectedProviderName');
            const openSelectedConnectionString = document.getElementById('openSelectedConnectionString');
            const openSelectedReportsName = document.getElementById('openSelectedReportsName');
            let lastCheckedValue = '';
        ");
                WriteLiteral(@"    let activeRequestNumber = 0;
            let savedReportsLookup = {};

            function setStatus(message, cssClass, isError) {
                reportsNameStatus.textContent = message;
                reportsNameStatus.className = 'small mt-1 ' + cssClass;
                reportsNameInput.classList.toggle('is-invalid', isError);
            }

            async function checkReportsNameAvailability() {
                const groupName = reportsNameInput.value.trim();
                if (groupName === lastCheckedValue) {
                    return;
                }
                lastCheckedValue = groupName;
                const requestNumber = ++activeRequestNumber;

                try {
                    const response = await fetch(`/BuildReports/CheckReportsName?groupName=${encodeURIComponent(groupName)}`, {
                        method: 'GET',
                        headers: {
                            'X-Requested-With': 'XMLHttpRequest'
                        }
                    });
                    const data = await response.json();
                    if (requestNumber !== activeRequestNumber) {
                        return;
                    }
                    if (!response.ok || !data.success) {
                        setStatus(data.message || 'Unable to validate Reports Name" +
                " right now.', 'text-danger', true);\r\n                        return;\r\n                    }\r\n                    if (data.exists) {\r\n                        setStatus(\'That Reports Name already exists. Please enter a different name.\', \'text-danger\', true);\r\n                        return;\r\n                    }\r\n                    setStatus(\'That Reports Name is available.\', \'text-success\', false);\r\n                } catch (error) {\r\n                    if (requestNumber !== activeRequestNumber) {\r\n                        return;\r\n                    }\r\n                    setStatus(\'Unable to validate Reports Name right now.\', \'text-danger\', true);\r\n                }\r\n            }\r\n\r\n            async function loadSavedReportGroups() {\r\n                savedGroupNameSelect.innerHTML = \'\';\r\n                const loadingOption = document.createElement(\'option\');\r\n                loadingOption.value = \'\';\r\n                loadingOption.textContent = \'Loading saved report groups...\';\r\n                savedGrou");
                WriteLiteral(@"pNameSelect.appendChild(loadingOption);
                savedGroupNameSelect.disabled = true;
                try {
                    const response = await fetch('/SavedReports/GetGroupNames', {
                        method: 'GET',
                        headers: {
                            'X-Requested-With': 'XMLHttpRequest'
                        }
                    });
                    const data = await response.json();
                    if (!response.ok || !data.success || !Array.isArray(data.groups)) {
                        savedGroupNameSelect.innerHTML = '';
                        const errorOption = document.createElement('option');
                        errorOption.value = '';
                        errorOption.textContent = 'Unable to load saved report groups';
                        savedGroupNameSelect.appendChild(errorOption);
                        savedGroupNameSelect.disabled = true;

                        return;
                    }
    ");
                WriteLiteral(@"                savedGroupNameSelect.innerHTML = '';
                    const defaultOption = document.createElement('option');
                    defaultOption.value = '';
                    defaultOption.textContent = data.groups.length > 0
                        ? 'Select a saved report group'
                        : 'No saved report groups found';
                    savedGroupNameSelect.appendChild(defaultOption);
                    data.groups.forEach(function (groupName) {
                        const option = document.createElement('option');
                        option.value = groupName;
                        option.textContent = groupName;
                        savedGroupNameSelect.appendChild(option);
                    });
                    savedGroupNameSelect.disabled = data.groups.length === 0;


                } catch (error) {
                    savedGroupNameSelect.innerHTML = '';
                    const errorOption = document.createE");
                WriteLiteral(@"lement('option');
                    errorOption.value = '';
                    errorOption.textContent = 'Unable to load saved report groups';
                    savedGroupNameSelect.appendChild(errorOption);
                    savedGroupNameSelect.disabled = true;

                }
            }

            async function loadSavedReportsForGroup(groupName) {

                savedReportsLookup = {};

                if (!groupName) {
                    return;
                }
                try {
                    const response = await fetch(`/SavedReports/GetReportsByReportsName?groupName=${encodeURIComponent(groupName)}`, {
                        method: 'GET',
                        headers: {
                            'X-Requested-With': 'XMLHttpRequest'
                        }
                    });
                    const data = await response.json();
                    if (!response.ok || !data.success || !Array.isArray(data.reports)) {

             ");
                WriteLiteral(@"           return;
                    }

                    const defaultOption = document.createElement('option');
                    defaultOption.value = '';
                    defaultOption.textContent = data.reports.length > 0
                        ? 'Select a saved report'
                        : 'No reports found in this group';

                    data.reports.forEach(function (report) {
                        const option = document.createElement('option');
                        option.value = report.id || '';
                        option.textContent = report.name || report.originalKey || 'Untitled Report';

                        savedReportsLookup[option.value] = report;
                    });

                    openSelectedSavedReportButton.disabled = true;

                } catch (error) {

                }
            }

            reportsNameInput.addEventListener('input', function () {
                const groupName = reportsNameInput.value.trim()");
                WriteLiteral(@";
                if (!groupName) {
                    lastCheckedValue = '';

                    return;
                }
                // setStatus('Checking Reports Name availability...', 'text-muted', true);
            });

            reportsNameInput.addEventListener('blur', function () {
                checkReportsNameAvailability();
            });

            savedGroupNameSelect.addEventListener('change', function () {
                const selectedReportsName = savedGroupNameSelect.value || '';

                // loadSavedReportsForGroup(selectedReportsName);
                if (selectedReportsName) {
                    window.location.href = '/SavedReports/Group?groupName=' + encodeURIComponent(selectedReportsName);
                }
            });


            if (reportsNameInput.value.trim()) {
                checkReportsNameAvailability();
            } else {
                // setStatus('Please enter a name for this group of reports.', 'text-danger', true);
            }
            loadSavedReportGroups();
        })();

    </script>
");
            }
            );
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
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
