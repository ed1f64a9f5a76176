/*
 * Renders a page that shows a database schema's foreign-key relationships as draggable table cards
 * joined by curved SVG arrows, followed by a sorted table that lists each relationship.
 * ExecuteAsync first lays the tables out on a grid in C#, keyed by a "schema|table" string, and
 * serializes every foreign key to JSON with source and target keys in that same format. It then
 * writes the markup: navigation links, alerts, summary cards, one absolutely placed card per table
 * that carries its key and default position in data attributes, and the details table. An inline
 * script in the Scripts section matches the JSON keys to those cards, redraws the arrows whenever
 * a card moves or the window resizes, and keeps the dragged layout in localStorage.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
using PeltaVel;

#line default
#line hidden
#nullable disable
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc.Razor.TagHelpers;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    
    #nullable restore
    // The Identifier metadata ties this class to the view path /Views/Schema/Map.cshtml. The model
    // type is DatabaseSchema, which Model and the Html helper below expose in typed form.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Schema/Map.cshtml")]
    #nullable disable
    #nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Schema_Map : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<PeltaVel.Schema.Models.DatabaseSchema>
    #nullable disable
    {
        /// <summary>
        /// These four attribute objects are static and shared by every render. Index 0 points the
        /// first back link at the Result action. Index 2 points both the plain back link and the
        /// "Read Another Schema" link at Index. Indexes 1 and 3 supply their fixed CSS classes.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Result", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-outline-secondary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-primary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        /// <summary>
        /// This field holds the rendered asp-route-id text between its capture and its assignment
        /// into the anchor's RouteValues. Nothing else reads it.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// This field refers to the execution context of the tag helper element being processed.
        /// Each Begin call replaces it, and each End call restores the enclosing context.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// The scope manager is created lazily on first use and bound to this page's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope, so each anchor's child content
        /// is buffered separately from the page output.
        /// </summary>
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
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager;
        /// <summary>
        /// A single AnchorTagHelper field is reused. Each of the three links assigns it a fresh
        /// instance from CreateTagHelper before setting Action, so settings from one link do not
        /// carry over to the next.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Runs the whole render in one pass. It computes the grid layout and the foreign-key JSON,
        /// writes the styles and header, chooses the back link, and then writes one of three bodies
        /// depending on the model. It registers the Scripts section and finally writes a trailing
        /// style block.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            #nullable restore
  
    // Sets the page title entry in ViewData to the fixed map title.
    ViewData["Title"] = "Relationship Map";
    // Obtains a nonce string from RoleAddingMiddleware. The value is later written as the nonce
    // attribute of the inline script, which a Content-Security-Policy nonce check compares
    // against.
    var scriptNonce = RoleAddingMiddleware.ScriptNonce(Html);
    // The `as string` cast turns a missing or non-string ViewBag entry into an empty string. An
    // empty id selects the plain "Back to Schema" link, leaves data-schema-map-id empty, and makes
    // the script fall back to the database name for its storage key.
    var schemaMapId = ViewBag.SchemaMapId as string ?? string.Empty;
    // An error message only adds a warning alert above the body. It does not stop the map or the
    // details table from rendering.
    var errorMessage = ViewBag.ErrorMessage as string ?? string.Empty;

    // A null Model or null Tables collection gives an empty list, so the layout code below never
    // sees null. Sorting by FullName with the default string comparer fixes the grid order, so the
    // same schema always produces the same default layout.
    var orderedTables = (Model?.Tables ?? new List<PeltaVel.Schema.Models.TableSchema>())
        .OrderBy(t => t.FullName)
        .ToList();

    int totalTables = orderedTables.Count;
    // Chooses the number of grid columns from the table count. For example, 0 tables give
    // Math.Max(0,1) = 1, 1 gives 1, 2 gives 2, 3 to 6 give 2, and 7 or more give 3. The result is
    // never zero, so the division and modulo below are safe.
    int columnsCount = totalTables <= 2 ? Math.Max(totalTables, 1) : totalTables <= 6 ? 2 : 3;

    // These fixed sizes are in pixels. cardBodyHeight is only a layout slot: the rendered card can
    // be taller because its column list may scroll up to 230px below the header.
    const int cardWidth = 320;
    const int cardBodyHeight = 120;
    const int columnSpacing = 110;
    const int rowSpacing = 140;
    const int startX = 40;
    const int startY = 40;

    // Zero tables still count as one row, so contentHeight stays positive. For example, 5 tables
    // in 2 columns give Math.Ceiling(2.5) = 3 rows.
    int rowsCount = totalTables == 0 ? 1 : (int)Math.Ceiling((double)totalTables / columnsCount);
    // Width is both margins, plus the cards, plus the gaps between them. For example, 2 columns
    // give 80 + 640 + 110 = 830, and 3 columns give 80 + 960 + 220 = 1260.
    int contentWidth = startX * 2 + (columnsCount * cardWidth) + ((columnsCount - 1) * columnSpacing);
    // Height is computed the same way with row pitch. For example, 3 rows give 80 + 360 + 280 =
    // 720, and 4 rows give 80 + 480 + 420 = 980.
    int contentHeight = startY * 2 + (rowsCount * cardBodyHeight) + ((rowsCount - 1) * rowSpacing);

    // Enforces a minimum canvas of 1200 by 800. For example, 830 by 720 becomes 1200 by 800, while
    // 1260 by 980 is kept. The script's ensureWorkspaceSize uses the same minimums.
    int workspaceWidth = Math.Max(contentWidth, 1200);
    int workspaceHeight = Math.Max(contentHeight, 800);

    // Keys compare with case, so two tables whose names differ only by case get a position each.
    var positions = new Dictionary<string, (int Left, int Top, int CenterX, int CenterY)>(StringComparer.Ordinal);

    // Fills positions row by row, left to right, in the sorted order. For example, the fifth table
    // (i = 4) in 3 columns lands at row 1, column 1: left 40 + 430 = 470, top 40 + 260 = 300,
    // centre (630, 360).
    for (int i = 0; i < orderedTables.Count; i++)
    {
        int row = i / columnsCount;
        int column = i % columnsCount;

        int left = startX + (column * (cardWidth + columnSpacing));
        int top = startY + (row * (cardBodyHeight + rowSpacing));

        // The indexer assignment does not throw on a repeated key. If two tables produce the same
        // TableKey, the later position replaces the earlier one, and both cards are placed there
        // when the lookup runs at render time.
        positions[TableKey(orderedTables[i])] = (
            left,
            top,
            left + (cardWidth / 2),
            top + (cardBodyHeight / 2)
        );
    }

    // Builds the display name used in the details table, the JSON title, and the details sort. A
    // null or whitespace schema gives the bare table name, so ("dbo","Orders") becomes
    // "dbo.Orders" and (null,"Orders") becomes "Orders".
    string BuildTableName(string? schemaName, string tableName)
    {
        return string.IsNullOrWhiteSpace(schemaName)
            ? tableName
            : $"{schemaName}.{tableName}";
    }

    // As a local function, TableKey can be called in the loop above its declaration. A null schema
    // becomes an empty segment, so (null,"Orders") gives "|Orders", the same key as ("","Orders").
    // Whitespace is not trimmed.
    static string TableKey(PeltaVel.Schema.Models.TableSchema table)
    {
        return $"{table.SchemaName}|{table.TableName}";
    }

    // This must produce exactly the TableKey format, or the script finds no card for an endpoint
    // and silently skips that curve. nodeMap in the script is a plain object, so that lookup is
    // case-sensitive, as the positions dictionary here is.
    static string EndpointKey(string? schemaName, string tableName)
    {
        return $"{schemaName}|{tableName}";
    }

    // Produces a JSON array with one object per foreign key, using the property names sourceKey,
    // targetKey and title exactly as written. A null or empty ForeignKeys list gives "[]". An
    // example title is "dbo.Orders.CustomerId -> dbo.Customers.Id", shown as the arrow's hover
    // tooltip.
    var foreignKeysJson = System.Text.Json.JsonSerializer.Serialize(
        (Model?.ForeignKeys ?? new List<PeltaVel.Schema.Models.ForeignKeySchema>())
            .Select(fk => new
            {
                sourceKey = EndpointKey(fk.ParentSchemaName, fk.ParentTableName),
                targetKey = EndpointKey(fk.ReferencedSchemaName, fk.ReferencedTableName),
                title = $"{BuildTableName(fk.ParentSchemaName, fk.ParentTableName)}.{fk.ParentColumnName} -> {BuildTableName(fk.ReferencedSchemaName, fk.ReferencedTableName)}.{fk.ReferencedColumnName}"
            })
            .ToList()
    );

#line default
#line hidden
#nullable disable

            // The stylesheet is written in several literal chunks. The script relies on two class
            // names defined here: .schema-line-path, which it uses to find and remove old arrows
            // before each redraw, and .dragging, which it toggles on the card being moved. The SVG
            // layer sits at z-index 1 with pointer-events off, so arrows draw beneath the cards
            // (z-index 2) and never intercept the mouse.
            WriteLiteral("<!-- VIEW: Schema/Map.cshtml -->\r\n\r\n<style>\r\n    .schema-map-toolbar {\r\n        display: flex;\r\n        flex-wrap: wrap;\r\n        gap: 12px;\r\n        align-items: center;\r\n        justify-content: space-between;\r\n        margin-bottom: 14px;\r\n    }\r\n\r\n    .schema-map-toolbar-note {\r\n        color: #6c757d;\r\n        font-size: 0.95rem;\r\n    }\r\n\r\n    .schema-map-viewport {\r\n        position: relative;\r\n        width: 100%;\r\n        min-height: 650px;\r\n        overflow: auto;\r\n        border: 1px solid #e9ecef;\r\n        border-radius: 18px;\r\n        background: linear-gradient(90deg, rgba(0,0,0,0.035) 1px, transparent 1px), linear-gradient(rgba(0,0,0,0.035) 1px, transparent 1px), #f8f9fa;\r\n        background-size: 24px 24px;\r\n    }\r\n\r\n    .schema-map-workspace {\r\n        position: relative;\r\n        min-width: 100%;\r\n        min-height: 100%;\r\n    }\r\n\r\n    .schema-map-svg {\r\n        position: absolute;\r\n        top: 0;\r\n        left: 0;\r\n        z-index: 1;\r\n        overflow: visible;\r\n        pointer-events: none");
            WriteLiteral(";\r\n    }\r\n\r\n    .schema-line-path {\r\n        fill: none;\r\n        stroke: #6c757d;\r\n        stroke-width: 2.25;\r\n        opacity: 0.95;\r\n    }\r\n\r\n    .schema-table-card {\r\n        position: absolute;\r\n        z-index: 2;\r\n        border: 1px solid #dbe3ea;\r\n        border-radius: 18px;\r\n        background: #ffffff;\r\n        box-shadow: 0 10px 28px rgba(33, 37, 41, 0.10);\r\n        overflow: hidden;\r\n        user-select: none;\r\n    }\r\n\r\n        .schema-table-card.dragging {\r\n            z-index: 10;\r\n            box-shadow: 0 16px 40px rgba(13, 110, 253, 0.20);\r\n        }\r\n\r\n    .schema-table-header {\r\n        cursor: grab;\r\n        padding: 12px 14px 10px 14px;\r\n        border-bottom: 1px solid #edf2f7;\r\n        background: linear-gradient(180deg, #ffffff 0%, #f8f9fa 100%);\r\n    }\r\n\r\n    .schema-table-card.dragging .schema-table-header {\r\n        cursor: grabbing;\r\n    }\r\n\r\n    .schema-table-name {\r\n        font-size: 1rem;\r\n        font-weight: 700;\r\n        color: #212529;\r\n        line-height: 1.15;\r\n    ");
            WriteLiteral(@"    word-break: break-word;
    }

    .schema-table-meta {
        margin-top: 5px;
        font-size: 0.78rem;
        color: #6c757d;
        line-height: 1.2;
    }

    .schema-table-stats {
        margin-top: 8px;
        display: flex;
        flex-wrap: wrap;
        gap: 6px;
    }

    .schema-pill {
        display: inline-flex;
        align-items: center;
        border-radius: 999px;
        padding: 2px 8px;
        font-size: 0.72rem;
        line-height: 1.1;
        background: #eef2f6;
        color: #495057;
        white-space: nowrap;
    }

    .schema-table-body {
        max-height: 230px;
        overflow: auto;
        padding: 8px 0;
    }

    .schema-column-row {
        display: flex;
        align-items: flex-start;
        gap: 8px;
        padding: 6px 12px;
        border-bottom: 1px solid #f1f3f5;
        font-size: 0.8rem;
        line-height: 1.2;
    }

        .schema-column-row:last-child {
            border-bottom: none;");
            WriteLiteral(@"
        }

    .schema-column-left {
        min-width: 0;
        flex: 1 1 auto;
    }

    .schema-column-name {
        font-weight: 600;
        color: #212529;
        word-break: break-word;
    }

    .schema-column-type {
        margin-top: 2px;
        font-size: 0.72rem;
        color: #6c757d;
        word-break: break-word;
    }

    .schema-column-badges {
        display: flex;
        flex-wrap: wrap;
        gap: 4px;
        flex: 0 0 auto;
        justify-content: flex-end;
    }

    .schema-badge {
        display: inline-flex;
        align-items: center;
        justify-content: center;
        min-width: 28px;
        padding: 2px 6px;
        border-radius: 999px;
        font-size: 0.68rem;
        font-weight: 700;
        line-height: 1.1;
    }

    .schema-badge-pk {
        background: #d1e7dd;
        color: #0f5132;
    }

    .schema-badge-fk {
        background: #cfe2ff;
        color: #084298;
    }

    .schema-badge-i");
            WriteLiteral(@"d {
        background: #fff3cd;
        color: #664d03;
    }

    .schema-badge-null {
        background: #f8f9fa;
        color: #6c757d;
    }

    .schema-more-columns {
        padding: 8px 12px 10px 12px;
        font-size: 0.74rem;
        color: #6c757d;
        font-style: italic;
    }
</style>

<div style=""margin-top: 50px !important;"">
    <div style=""position: relative; max-width: 800px; margin: 0 auto;"">
        <canvas id=""netcanvas"" width=""800"" height=""70"" style=""display: block; width: 100%; height: 70px; border: none transparent;""></canvas>
        <div style=""text-align: center;"" class=""ztable-block"">
            <h2 class=""ztitle"" style=""margin-top: -50px; white-space: nowrap;"">
                <img id=""databaseImage"" src=""/img/databases.png"" alt=""Settings"" style=""height: 48px; vertical-align: top; margin-top: 0px;margin-right: 4px;"">
                Relationship Map
            </h2>
        </div>
    </div>
</div>
<br />

<div class=""container py-4"">
    ");
            // The action bar always contains one back link, chosen by whether a schema map id is
            // present, followed by the "Read Another Schema" link.
            WriteLiteral(@"<div class=""row justify-content-center"">
        <div class=""col-12"">
            <div class=""text-center mb-4"">
                <p class=""lead text-muted mb-0"">
                    See how tables connect across your database.
                </p>
            </div>

            <div class=""d-flex flex-wrap gap-2 justify-content-center mb-4"">
");
#nullable restore
                 // A whitespace-only id counts as absent here. In that case the link goes to Index
                 // without a route id instead of going to Result.
                 if (!string.IsNullOrWhiteSpace(schemaMapId))
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    ");
            // Begin opens a new tag helper scope for the anchor. The lambda supplies the link
            // text, which is rendered only if no tag helper replaces the content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b599a83984fd61acd5f846b67ae26acca8b791a30b466d50171a61fc661139d514111", async() => {
                WriteLiteral("\r\n                        Back to Schema Result\r\n                    ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // asp-route-id writes into the anchor's RouteValues dictionary, so that dictionary
            // must exist. If it were null, the page stops here with an InvalidOperationException
            // instead of silently dropping the id.
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            // Everything written between this call and EndWriteTagHelperAttribute is captured as
            // the attribute's string value rather than sent to the response.
            BeginWriteTagHelperAttribute();
#nullable restore
                                                           // WriteLiteral inserts the id without HTML encoding
                                                           // into the capture buffer. The value reaches the
                                                           // page only as a route value, which the anchor
                                                           // helper turns into the href.
                                                           WriteLiteral(schemaMapId);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // The id becomes the "id" route value, so the link targets the Result action with that
            // id.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            // Running the tag helpers makes AnchorTagHelper compute the href from Action and
            // RouteValues.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // SetOutputContentAsync runs the child-content lambda only when no helper has set the
            // content. Without this step the link would render with no text.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End closes the scope opened by Begin and restores the outer context. Every Begin
            // must be matched by an End, or later elements would attach to the wrong scope.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n");

#nullable restore
                }
                else
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    ");
            // This branch renders the same kind of anchor without a route id, pointing at Index
            // and using the outline button class.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b599a83984fd61acd5f846b67ae26acca8b791a30b466d50171a61fc661139d516712", async() => {
                WriteLiteral("\r\n                        Back to Schema\r\n                    ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n");

#nullable restore
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                ");
            // This link is always rendered. It reuses the Index action attribute with the primary
            // button class.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b599a83984fd61acd5f846b67ae26acca8b791a30b466d50171a61fc661139d518272", async() => {
                WriteLiteral("Read Another Schema");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_3);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n            </div>\r\n\r\n");

#nullable restore
             // Like the back-link test, a whitespace-only message counts as empty and produces no
             // alert.
             if (!string.IsNullOrWhiteSpace(errorMessage))
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"alert alert-warning\">");
#nullable restore
                                            // Write HTML-encodes the message, so any markup in it
                                            // appears as plain text.
                                            Write(errorMessage);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n");

#nullable restore
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");

#nullable restore
             // The page takes exactly one of three paths. A null model gives the danger alert. A
             // null or empty ForeignKeys list gives the info alert. Any other model gives the map
             // and the details table. In the first two cases no workspace element is written, so
             // the script below exits immediately.
             if (Model == null)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"alert alert-danger\">No schema was available for the relationship map.</div>\r\n");

#nullable restore
            }
            else if (Model.ForeignKeys == null || Model.ForeignKeys.Count == 0)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"alert alert-info\">No foreign-key relationships were found in this database.</div>\r\n");

#nullable restore
            }
            else
            {

#line default
#line hidden
#nullable disable
            // Three summary cards show the database name, the table count and the relationship
            // count. These counts come straight from the model, not from the sorted layout list.
            WriteLiteral("                <div class=\"row g-3 mb-4\">\r\n                    <div class=\"col-md-4\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Database</div>\r\n                                <div class=\"fw-semibold text-break\">");
#nullable restore
                                                              Write(Model.DatabaseName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <div class=\"col-md-4\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Tables</div>\r\n                                <div class=\"fw-semibold\">");
#nullable restore
                                                   Write(Model.Tables.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <div class=\"col-md-4\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Relationships</div>\r\n                                <div class=\"fw-semibold\">");
#nullable restore
                                                   Write(Model.ForeignKeys.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n");

            // The viewport scrolls when the workspace is larger than it is. The Reset Layout
            // button's id is what the script looks up to attach its click handler.
            WriteLiteral(@"                <div class=""card shadow-sm border-0 mb-4"">
                    <div class=""card-header bg-body text-body py-3"">
                        <strong>Visual Table Map</strong>
                    </div>
                    <div class=""card-body overflow-auto"">
                        <div class=""schema-map-toolbar"">
                            <div class=""schema-map-toolbar-note"">
                                Drag the table blocks around to explore how your tables connect.
                            </div>
                            <button type=""button"" id=""resetSchemaLayout"" class=""btn btn-outline-secondary btn-sm"">
                                Reset Layout
                            </button>
                        </div>

                        <div id=""schemaViewport"" class=""schema-map-viewport"">
                            <div id=""schemaWorkspace""
                                 class=""schema-map-workspace""
                                 data-schema-map-id=""");
#nullable restore
                                              // The script reads this attribute as
                                              // workspace.dataset.schemaMapId to build its
                                              // localStorage key. Write HTML-encodes the value so
                                              // it cannot break out of the attribute.
                                              Write(schemaMapId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                 style=\"width: ");
#nullable restore
                                          // These inline sizes are only the starting size. Once
                                          // the script runs, ensureWorkspaceSize replaces them
                                          // based on where the cards actually are.
                                          Write(workspaceWidth);

#line default
#line hidden
#nullable disable
            WriteLiteral("px; height: ");
#nullable restore
                                                                     Write(workspaceHeight);

#line default
#line hidden
#nullable disable
            // The SVG width, height and viewBox are given the same numbers, so one SVG unit equals
            // one CSS pixel. This lets the script draw paths directly from the cards' left and top
            // values.
            WriteLiteral("px;\">\r\n                                <svg id=\"schemaSvg\"\r\n                                     class=\"schema-map-svg\"\r\n                                     width=\"");
#nullable restore
                                       Write(workspaceWidth);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                     height=\"");
#nullable restore
                                        Write(workspaceHeight);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                     viewBox=\"0 0 ");
#nullable restore
                                           Write(workspaceWidth);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
                                                           Write(workspaceHeight);

#line default
#line hidden
#nullable disable
            // The arrowhead marker is declared once in defs. Each path the script creates refers
            // to it through marker-end="url(#arrowhead)". Its refX of 9 places the tip near the
            // end of the line.
            WriteLiteral("\"\r\n                                     xmlns=\"http://www.w3.org/2000/svg\"\r\n                                     role=\"img\"\r\n                                     aria-label=\"Database relationship map\">\r\n                                    <defs>\r\n                                        <marker id=\"arrowhead\" markerWidth=\"10\" markerHeight=\"7\" refX=\"9\" refY=\"3.5\" orient=\"auto\">\r\n                                            <polygon points=\"0 0, 10 3.5, 0 7\" fill=\"#6c757d\"></polygon>\r\n                                        </marker>\r\n                                    </defs>\r\n                                </svg>\r\n\r\n");
#nullable restore
                                 // Cards are written in the same sorted order used to fill
                                 // positions, so each card's default position matches its grid
                                 // slot.
                                 for (int index = 0; index < orderedTables.Count; index++)
                                {
                                    var table = orderedTables[index];
                                    // Every table in orderedTables was added to positions by the
                                    // earlier loop, so this lookup finds an entry.
                                    var pos = positions[TableKey(table)];

                                    // Counts foreign keys whose parent is this table. Null names
                                    // are treated as empty, and both names are compared ignoring
                                    // case. For example, an Orders table referencing Customers and
                                    // Products shows "2 outgoing". Each card scans the whole
                                    // foreign-key list.
                                    int outgoingCount = Model.ForeignKeys.Count(fk =>
                                        string.Equals(fk.ParentSchemaName ?? string.Empty, table.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(fk.ParentTableName ?? string.Empty, table.TableName ?? string.Empty, StringComparison.OrdinalIgnoreCase));

                                    // This counts the same way but matches on the referenced side.
                                    // For example, a Customers table referenced by Orders and
                                    // Invoices shows "2 incoming".
                                    int incomingCount = Model.ForeignKeys.Count(fk =>
                                        string.Equals(fk.ReferencedSchemaName ?? string.Empty, table.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(fk.ReferencedTableName ?? string.Empty, table.TableName ?? string.Empty, StringComparison.OrdinalIgnoreCase));

                                    // At most 12 columns are listed, in ordinal order. For
                                    // example, a table with 15 columns shows 12 rows here and
                                    // later "And 3 more columns...". Math.Max only guards the
                                    // subtraction, since Take never returns more than Count.
                                    var visibleColumns = table.Columns.OrderBy(c => c.OrdinalPosition).Take(12).ToList();
                                    int hiddenColumnsCount = Math.Max(table.Columns.Count - visibleColumns.Count, 0);

#line default
#line hidden
#nullable disable
            // data-table-key must equal the JSON sourceKey and targetKey values and is also the
            // key under which the layout is saved. data-default-left and data-default-top hold the
            // grid slot that Reset Layout returns the card to.
            WriteLiteral("                                    <div class=\"schema-table-card\"\r\n                                         data-table-key=\"");
#nullable restore
                                                    Write(TableKey(table));

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                         data-default-left=\"");
#nullable restore
                                                    Write(pos.Left);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                         data-default-top=\"");
#nullable restore
                                                    Write(pos.Top);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                         style=\"left: ");
#nullable restore
                                                 Write(pos.Left);

#line default
#line hidden
#nullable disable
            WriteLiteral("px; top: ");
#nullable restore
                                                                      Write(pos.Top);

#line default
#line hidden
#nullable disable
            WriteLiteral("px; width: ");
#nullable restore
                                                                                                  // The card width is fixed in pixels, matching the
                                                                                                  // cardWidth used for grid spacing. Its height is
                                                                                                  // left to its content.
                                                                                                  Write(cardWidth);

#line default
#line hidden
#nullable disable
            WriteLiteral("px;\">\r\n                                        <div class=\"schema-table-header\">\r\n                                            <div class=\"schema-table-name\">");
#nullable restore
                                                                       Write(table.TableName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                            <div class=\"schema-table-meta\">\r\n                                                ");
#nullable restore
                                           // A blank schema name shows "No schema name" in place
                                           // of a "Schema:" label.
                                           Write(string.IsNullOrWhiteSpace(table.SchemaName) ? "No schema name" : "Schema: " + table.SchemaName);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                            </div>\r\n                                            <div class=\"schema-table-stats\">\r\n                                                <span class=\"schema-pill\">");
#nullable restore
                                                                     // The column pill shows the full column count,
                                                                     // including any columns beyond the first 12 that are
                                                                     // not listed.
                                                                     Write($"{table.Columns.Count} columns");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                                <span class=\"schema-pill\">");
#nullable restore
                                                                     Write($"{outgoingCount} outgoing");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                                <span class=\"schema-pill\">");
#nullable restore
                                                                     Write($"{incomingCount} incoming");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                            </div>\r\n                                        </div>\r\n\r\n                                        <div class=\"schema-table-body\">\r\n");
#nullable restore
                                             foreach (var column in visibleColumns)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <div class=\"schema-column-row\">\r\n                                                    <div class=\"schema-column-left\">\r\n                                                        <div class=\"schema-column-name\">");
#nullable restore
                                                                                   Write(column.ColumnName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                                        <div class=\"schema-column-type\">\r\n                                                            ");
#nullable restore
                                                       // Shows FullDataType when it has text. Otherwise it
                                                       // falls back to DataType.
                                                       Write(string.IsNullOrWhiteSpace(column.FullDataType) ? column.DataType : column.FullDataType);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                                        </div>\r\n                                                    </div>\r\n                                                    <div class=\"schema-column-badges\">\r\n");
#nullable restore
                                                         // The badges appear in a fixed order: PK, FK, then
                                                         // ID, each only when its flag is set, followed by
                                                         // one nullability badge.
                                                         if (column.IsPrimaryKey)
                                                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                            <span class=\"schema-badge schema-badge-pk\">PK</span>\r\n");
#nullable restore
                                                        }

#line default
#line hidden
#nullable disable
#nullable restore
                                                         if (column.IsForeignKey)
                                                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                            <span class=\"schema-badge schema-badge-fk\">FK</span>\r\n");
#nullable restore
                                                        }

#line default
#line hidden
#nullable disable
#nullable restore
                                                         if (column.IsIdentity)
                                                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                            <span class=\"schema-badge schema-badge-id\">ID</span>\r\n");
#nullable restore
                                                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                        <span class=\"schema-badge schema-badge-null\">");
#nullable restore
                                                                                               // Every listed column gets exactly one nullability
                                                                                               // badge, reading either NULL or NOT NULL.
                                                                                               Write(column.IsNullable ? "NULL" : "NOT NULL");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                                    </div>\r\n                                                </div>\r\n");
#nullable restore
                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
                                             // The overflow note appears only when columns were
                                             // cut off by the 12-column limit.
                                             if (hiddenColumnsCount > 0)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <div class=\"schema-more-columns\">\r\n                                                    ");
#nullable restore
                                               Write($"And {hiddenColumnsCount} more columns...");

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                                </div>\r\n");
#nullable restore
                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        </div>\r\n                                    </div>\r\n");
#nullable restore
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n");

            WriteLiteral(@"                <div class=""card shadow-sm border-0"">
                    <div class=""card-header bg-body text-body py-3"">
                        <strong>Relationship Details</strong>
                    </div>
                    <div class=""card-body"">
                        <div class=""table-responsive"">
                            <table class=""table table-bordered table-striped align-middle mb-0"">
                                <thead class=""table-light"">
                                    <tr>
                                        <th>From Table</th>
                                        <th>From Field</th>
                                        <th>To Table</th>
                                        <th>To Field</th>
                                        <th>Constraint</th>
                                    </tr>
                                </thead>
                                <tbody>
");
#nullable restore
                                     // Rows are sorted by source display name, then source column,
                                     // then target display name. Ties keep the model's order,
                                     // because OrderBy and ThenBy are stable.
                                     foreach (var fk in Model.ForeignKeys
                                        .OrderBy(fk => BuildTableName(fk.ParentSchemaName, fk.ParentTableName))
                                        .ThenBy(fk => fk.ParentColumnName)
                                        .ThenBy(fk => BuildTableName(fk.ReferencedSchemaName, fk.ReferencedTableName)))
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <tr>\r\n                                            <td>");
#nullable restore
                                           Write(BuildTableName(fk.ParentSchemaName, fk.ParentTableName));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                            <td>");
#nullable restore
                                           Write(fk.ParentColumnName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                            <td>");
#nullable restore
                                           Write(BuildTableName(fk.ReferencedSchemaName, fk.ReferencedTableName));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                            <td>");
#nullable restore
                                           Write(fk.ReferencedColumnName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                            <td>");
#nullable restore
                                           Write(fk.ForeignKeyName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        </tr>\r\n");
#nullable restore
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                </tbody>\r\n                            </table>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n");
#nullable restore
            }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"        </div>
    </div>
</div>
<br />
<br />
<br />
<br />
<br />
<br />
<br />
<br />
<br />
<br />

");
            // Registers the Scripts section for the layout to render. The section is defined on
            // every request, including the null-model and no-relationship pages, and its script
            // handles the missing workspace itself. The style block after it is written into the
            // page body, not into the section.
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n    <script");
                BeginWriteAttribute("nonce", " nonce=\"", 21053, "\"", 21073, 1);
#nullable restore
// The nonce value is HTML-encoded as it is written into the attribute.
WriteAttributeValue("", 21061, scriptNonce, 21061, 12, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The script is wrapped in an immediately invoked function, so its variables stay
                // local. Startup order matters: loadLayout moves cards to their saved spots first,
                // then every header becomes a drag handle, then drawConnections sizes the canvas
                // and draws the arrows. After that, window resizes redraw and the Reset button
                // restores the defaults.
                WriteLiteral(@">
        (function () {
            var workspace = document.getElementById('schemaWorkspace');
            var svg = document.getElementById('schemaSvg');
            var resetButton = document.getElementById('resetSchemaLayout');

            if (!workspace || !svg) {
                return;
            }

            var foreignKeys = ");
#nullable restore
                               // Html.Raw inserts the JSON unencoded as a JavaScript array
                               // literal. The System.Text.Json default encoder escapes
                               // HTML-sensitive characters such as < and >, so names in the data
                               // cannot end the script element.
                               Write(Html.Raw(foreignKeysJson));

#line default
#line hidden
#nullable disable
                // nodeMap maps each data-table-key to its card so arrows can find their endpoints.
                // If two cards share a key, the later card wins. The storage key uses the schema
                // map id, or the database name when the id is empty, or "default" when there is no
                // model.
                WriteLiteral(@";
            var nodes = Array.prototype.slice.call(workspace.querySelectorAll('.schema-table-card'));
            var nodeMap = {};
            var storageKey = 'schema-map-layout:' + (workspace.dataset.schemaMapId || '");
#nullable restore
                                                                                       // JavaScript-encoded, as it lands inside a script string.
                                                                                       Write(Html.Raw(System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(Model?.DatabaseName ?? "default")));

#line default
#line hidden
#nullable disable
                // drawConnections clears every old path and draws one cubic curve per foreign key,
                // skipping keys with no card. It leaves the source card's right edge when the
                // target's centre lies to the right, and its left edge otherwise. For example,
                // source left 40 and width 320 with target left 470 give x1 = 360 and x2 = 470.
                // The curve offset is max(50, 110 × 0.5) = 55, so both control points sit at x =
                // 415. ensureWorkspaceSize grows the canvas to the furthest card plus 80, never
                // below 1200 by 800.
                WriteLiteral(@"');

            nodes.forEach(function (node) {
                nodeMap[node.dataset.tableKey] = node;
            });

            function parsePx(value) {
                var number = parseFloat(value);
                return isNaN(number) ? 0 : number;
            }

            function getNodePosition(node) {
                return {
                    left: parsePx(node.style.left),
                    top: parsePx(node.style.top),
                    width: node.offsetWidth,
                    height: node.offsetHeight
                };
            }

            function ensureWorkspaceSize() {
                var maxRight = 1200;
                var maxBottom = 800;

                nodes.forEach(function (node) {
                    var position = getNodePosition(node);
                    maxRight = Math.max(maxRight, position.left + position.width + 80);
                    maxBottom = Math.max(maxBottom, position.top + position.height + 80);
                });

                workspace.style.width = maxRight + 'px';
                workspace.style.height = maxBottom + 'px';
                svg.setAttribute('width', maxRight);
                svg.setAttribute('height', maxBottom);
                svg.setAttribute('viewBox', '0 0 ' + maxRight + ' ' + maxBottom);
            }

            function createSvgElement(name) {
                return document.createElementNS('http://www.w3.org/2000/svg', name);
            }

            function drawConnections() {
                ensureWorkspaceSize();

                Array.prototype.slice.call(svg.querySelectorAll('.schema-line-path')).forEach(function (element) {
                    element.remove();
                });

                foreignKeys.forEach(function (fk) {
                    var sourceNode = nodeMap[fk.sourceKey];
                    var targetNode = nodeMap[fk.targetKey];

                    if (!sourceNode || !targetNode) {
                        return;
                    }

                    var source = getNodePosition(sourceNode);
                    var target = getNodePosition(targetNode);

                    var sourceCenterX = source.left + (source.width / 2);
                    var sourceCenterY = source.top + (source.height / 2);
                    var targetCenterX = target.left + (target.width / 2);
                    var targetCenterY = target.top + (target.height / 2);

                    var x1;
                    var y1;
                    var x2;
                    var y2;

                    if (targetCenterX >= sourceCenterX) {
                        x1 = source.left + source.width;
                        y1 = sourceCenterY;
                        x2 = target.left;
                        y2 = targetCenterY;
                    }
                    else {
                        x1 = source.left;
                        y1 = sourceCenterY;
                        x2 = target.left + target.width;
                        y2 = targetCenterY;
                    }

                    var deltaX = Math.abs(x2 - x1);
                    var curve = Math.max(50, deltaX * 0.5);
                    var direction = x2 >= x1 ? 1 : -1;
                    var c1x = x1 + (curve * direction);
                    var c1y = y1;
                    var c2x = x2 - (curve * direction);
                    var c2y = y2;

                    var path = createSvgElement('path');
                    path.setAttribute('class', 'schema-line-path');
                    path.setAttribute('d', 'M ' + x1 + ' ' + y1 + ' C ' + c1x + ' ' + c1y + ', ' + c2x + ' ' + c2y + ', ' + x2 + ' ' + y2);
                    path.setAttribute('marker-end', 'url(#arrowhead)');

                    var title = createSvgElement('title');
                    title.textContent = fk.title;
                    path.appendChild(title);

                    svg.appendChild(path);
                });
            }

            function saveLayout() {
                var layout = {};

                nodes.forEach(function (node) {
                    layout[node.dataset.tableKey] = {
                        left: parsePx(node.style.left),
                        top: parsePx(node.style.top)
                    };
                });

                localStorage.setItem(storageKey, JSON.stringify(layout));
            }

            function loadLayout() {
                var raw = localStorage.getItem(storageKey);

                if (!raw) {
                    return;
                }

                try {
                    var layout = JSON.parse(raw);

                    nodes.forEach(function (node) {
                        var position = layout[node.dataset.tableKey];

                        if (!position) {
                            return;
                        }

                        node.style.left = parsePx(position.left) + 'px';
                        node.style.top = parsePx(position.top) + 'px';
                    });
                }
                catch (error) {
                }
            }

            function resetLayout() {
                nodes.forEach(function (node) {
                    node.style.left = parsePx(node.dataset.defaultLeft) + 'px';
                    node.style.top = parsePx(node.dataset.defaultTop) + 'px';
                });

                localStorage.removeItem(storageKey);
                drawConnections();
            }

            function makeDraggable(node) {
                var handle = node.querySelector('.schema-table-header');
                var dragging = false;
                var startMouseX = 0;
                var startMouseY = 0;
                var startLeft = 0;
                var startTop = 0;

                if (!handle) {
                    return;
                }

                handle.addEventListener('mousedown', function (event) {
                    if (event.button !== 0) {
                        return;
                    }

                    dragging = true;
                    startMouseX = event.clientX;
                    startMouseY = event.clientY;
                    startLeft = parsePx(node.style.left);
                    startTop = parsePx(node.style.top);

                    node.classList.add('dragging');
                    document.body.style.userSelect = 'none';
                    event.preventDefault();
                });

                document.addEventListener('mousemove', function (event) {
                    if (!dragging) {
                        return;
                    }

                    var nextLeft = startLeft + (event.clientX - startMouseX);
                    var nextTop = startTop + (event.clientY - startMouseY);

                    node.style.left = Math.max(0, nextLeft) + 'px';
                    node.style.top = Math.max(0, nextTop) + 'px';

                    drawConnections();
                });

                document.addEventListener('mouseup', function () {
                    if (!dragging) {
                        return;
                    }

                    dragging = false;
                    node.classList.remove('dragging');
                    document.body.style.userSelect = '';
                    saveLayout();
                    drawConnections();
                });
            }

            loadLayout();
            nodes.forEach(makeDraggable);
            drawConnections();

            window.addEventListener('resize', drawConnections);

            if (resetButton) {
                resetButton.addEventListener('click', function () {
                    resetLayout();
                });
            }
        })();
    </script>
");
            }
            );
            // Sets label colours for dark and light themes, keyed on whether the body has the
            // dark-theme class. The !important flag overrides other label colour rules.
            WriteLiteral("\r\n<style>\r\n    /* Labels in dark mode */\r\n    .dark-theme label {\r\n        color: #e5e7eb !important;\r\n    }\r\n\r\n    /* Labels in light mode */\r\n    body:not(.dark-theme) label {\r\n        color: #111827 !important;\r\n    }\r\n</style>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The view activator fills these properties before ExecuteAsync runs. The default! value
        /// only satisfies nullable analysis. Html is the typed helper used for the script nonce and
        /// the Raw calls. Url, Component, Json and ModelExpressionProvider are not used in this
        /// view.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<PeltaVel.Schema.Models.DatabaseSchema> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
