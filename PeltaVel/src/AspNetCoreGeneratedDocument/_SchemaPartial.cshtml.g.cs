#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNetCore.Http;
    #line 4 "C:\\Projects\\peltavel-code\\PeltaVel\\Views\\Shared\\_SchemaPartial.cshtml"
using System.Text.Json;

#line default
#line hidden
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_SchemaPartial.cshtml")]
    #nullable disable
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__SchemaPartial : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<PeltaVel.Schema.Models.DatabaseSchema>
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("schemaForeignKeysJson"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("type", "application/json", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            WriteLiteral("\r\n");
#nullable restore

    ViewData["Title"] = "Schema";
    var nonce = RoleAddingMiddleware.ScriptNonce(Html);
    var schemaMapId = ViewBag.SchemaMapId as string ?? string.Empty;
    var errorMessage = ViewBag.ErrorMessage as string ?? string.Empty;
    var tables = Model?.Tables?.OrderBy(t => t.FullName).ToList() ?? new List<PeltaVel.Schema.Models.TableSchema>();
    var tableCount = tables.Count;
    var columnsPerRow = tableCount <= 2 ? Math.Max(tableCount, 1) : tableCount <= 6 ? 2 : 3;
    var cardWidth = 290;
    var cardHeight = 310;
    var horizontalGap = 80;
    var verticalGap = 60;
    var padding = 30;
    var rowCount = tableCount == 0 ? 1 : (int)Math.Ceiling((double)tableCount / columnsPerRow);
    var canvasWidth = Math.Max(padding * 2 + columnsPerRow * cardWidth + (columnsPerRow - 1) * horizontalGap, 1200);
    var canvasHeight = Math.Max(padding * 2 + rowCount * cardHeight + (rowCount - 1) * verticalGap, 700);
    var positions = new Dictionary<string, (int Left, int Top)>(StringComparer.OrdinalIgnoreCase);

    for (var i = 0; i < tables.Count; i++)
    {
        var row = i / columnsPerRow;
        var column = i % columnsPerRow;
        var left = padding + column * (cardWidth + horizontalGap);
        var top = padding + row * (cardHeight + verticalGap);
        positions[GetTableConnectorKey(tables[i])] = (left, top);
    }

    var foreignKeysJson = JsonSerializer.Serialize(
        (Model?.ForeignKeys ?? new List<PeltaVel.Schema.Models.ForeignKeySchema>())
            .Select(fk => new
            {
                sourceKey = GetTableKey(fk.ParentSchemaName, fk.ParentTableName),
                targetKey = GetTableKey(fk.ReferencedSchemaName, fk.ReferencedTableName),
                title = $"{GetSchemaMapTableKey(fk.ParentSchemaName, fk.ParentTableName)}.{fk.ParentColumnName} -> {GetSchemaMapTableKey(fk.ReferencedSchemaName, fk.ReferencedTableName)}.{fk.ReferencedColumnName}"
            })
            .ToList());

#nullable disable
            WriteLiteral("<!-- VIEW: Shared/_SchemaPartial.cshtml -->\r\n\r\n<div class=\"container py-4\" style=\"margin-top: 0px !important;padding-top: 0px !important;\">\r\n    <div class=\"row justify-content-center\">\r\n        <div class=\"col-12 col-xl-11\">\r\n");
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                WriteLiteral("                <div class=\"alert alert-warning\">");
                Write(errorMessage);
                WriteLiteral("</div>\r\n");
            }
            else if (tables.Count == 0)
            {
                WriteLiteral("                <div class=\"alert alert-info\">No schema data is available to display.</div>\r\n");
            }
            else
            {
                WriteLiteral("                <div class=\"schema-canvas-toolbar\">\r\n                    <div class=\"schema-canvas-note\">\r\n                        <strong>");
                Write(tables.Count);
                WriteLiteral("</strong> table");
                Write(tables.Count == 1 ? "" : "s");
                WriteLiteral(",\r\n                        <strong>");
                Write(Model?.ForeignKeys?.Count ?? 0);
                WriteLiteral("</strong> relationship");
                Write((Model?.ForeignKeys?.Count ?? 0) == 1 ? "" : "s");
                WriteLiteral("\r\n                        <br />\r\n                        <span>PK = Primary Key, FK = Foreign Key</span>\r\n                    </div>\r\n\r\n                    <div>\r\n                        <h2>ELRELIN Schema</h2>\r\n                    </div>\r\n\r\n                    <button type=\"button\" id=\"resetSchemaCanvasLayout\" class=\"btn btn-sm btn-outline-secondary\">\r\n                        Reset Layout\r\n                    </button>\r\n                </div>\r\n");
                WriteLiteral("                <div class=\"schema-canvas-viewport\">\r\n                    <div id=\"schemaCanvasWorkspace\"\r\n                         class=\"schema-canvas-workspace\"\r\n                         data-schema-map-id=\"");
                Write(schemaMapId);
                WriteLiteral("\"");
                BeginWriteAttribute("style", "\r\n                         style=\"", 6258, "\"", 6347, 6);
                WriteAttributeValue("", 6292, "width:", 6292, 6, true);
                WriteAttributeValue("", 6298, canvasWidth, 6298, 17, false);
                WriteAttributeValue("", 6315, "px;", 6315, 3, true);
                WriteAttributeValue(" ", 6318, "height:", 6319, 8, true);
                WriteAttributeValue("", 6326, canvasHeight, 6326, 18, false);
                WriteAttributeValue("", 6344, "px;", 6344, 3, true);
                EndWriteAttribute();
                WriteLiteral(">\r\n\r\n                        <svg id=\"schemaCanvasSvg\" class=\"schema-canvas-svg\"");
                BeginWriteAttribute("width", " width=\"", 6428, "\"", 6451, 1);
                WriteAttributeValue("", 6436, canvasWidth, 6436, 15, false);
                EndWriteAttribute();
                BeginWriteAttribute("height", " height=\"", 6452, "\"", 6477, 1);
                WriteAttributeValue("", 6461, canvasHeight, 6461, 16, false);
                EndWriteAttribute();
                BeginWriteAttribute("viewBox", " viewBox=\"", 6478, "\"", 6524, 4);
                WriteAttributeValue("", 6488, "0", 6488, 1, true);
                WriteAttributeValue(" ", 6489, "0", 6490, 2, true);
                WriteAttributeValue(" ", 6491, canvasWidth, 6492, 15, false);
                WriteAttributeValue(" ", 6507, canvasHeight, 6508, 16, false);
                EndWriteAttribute();
                WriteLiteral(" aria-hidden=\"true\">\r\n                            <defs>\r\n                                <marker id=\"schemaCanvasArrowhead\" markerWidth=\"10\" markerHeight=\"7\" refX=\"9\" refY=\"3.5\" orient=\"auto\" markerUnits=\"strokeWidth\">\r\n                                    <polygon points=\"0 0, 10 3.5, 0 7\" fill=\"#6c757d\"></polygon>\r\n                                </marker>\r\n                            </defs>\r\n                        </svg>\r\n\r\n");
                foreach (var table in tables)
                {
                    var tableKey = GetTableConnectorKey(table);
                    var position = positions[tableKey];
                    var columns = table.Columns?.ToList() ?? new List<PeltaVel.Schema.Models.ColumnSchema>();
                    var visibleColumns = columns.Take(14).ToList();
                    var hiddenColumnCount = Math.Max(0, columns.Count - visibleColumns.Count);
                    var displayName = GetSchemaMapTableKey(table.SchemaName, table.TableName);

                    WriteLiteral("                            <div class=\"schema-canvas-card\"\r\n                                 data-table-key=\"");
                    Write(tableKey);
                    WriteLiteral("\"\r\n                                 data-default-left=\"");
                    Write(position.Left);
                    WriteLiteral("\"\r\n                                 data-default-top=\"");
                    Write(position.Top);
                    WriteLiteral("\"");
                    BeginWriteAttribute("style", "\r\n                                 style=\"", 7857, "\"", 7962, 9);
                    WriteAttributeValue("", 7899, "left:", 7899, 5, true);
                    WriteAttributeValue("", 7904, position.Left, 7904, 13, false);
                    WriteAttributeValue("", 7917, "px;", 7917, 3, true);
                    WriteAttributeValue(" ", 7920, "top:", 7921, 5, true);
                    WriteAttributeValue("", 7925, position.Top, 7925, 13, false);
                    WriteAttributeValue("", 7938, "px;", 7938, 3, true);
                    WriteAttributeValue(" ", 7941, "width:", 7942, 7, true);
                    WriteAttributeValue("", 7948, cardWidth, 7948, 11, false);
                    WriteAttributeValue("", 7959, "px;", 7959, 3, true);
                    EndWriteAttribute();
                    WriteLiteral(">\r\n                                <div class=\"schema-canvas-header\">\r\n                                    <div class=\"schema-canvas-title\">");
                    Write(displayName);
                    WriteLiteral("</div>\r\n                                    <div class=\"schema-canvas-meta\">\r\n                                        Schema: ");
                    Write(string.IsNullOrWhiteSpace(table.SchemaName) ? "(default)" : table.SchemaName);
                    WriteLiteral("\r\n                                    </div>\r\n                                    <div class=\"schema-canvas-stats\">\r\n                                        <span class=\"schema-canvas-pill\">");
                    Write(columns.Count);
                    WriteLiteral(" column");
                    Write(columns.Count == 1 ? "" : "s");
                    WriteLiteral("</span>\r\n                                        <span class=\"schema-canvas-pill\">");
                    Write(columns.Count(c => c.IsPrimaryKey));
                    WriteLiteral(" PK</span>\r\n                                        <span class=\"schema-canvas-pill\">");
                    Write(columns.Count(c => c.IsForeignKey));
                    WriteLiteral(" FK</span>\r\n                                    </div>\r\n                                </div>\r\n\r\n                                <div class=\"schema-canvas-body\">\r\n");
                    foreach (var column in visibleColumns)
                    {
                        WriteLiteral("                                        <div class=\"schema-canvas-column\">\r\n                                            <div class=\"schema-canvas-column-left\">\r\n                                                <div class=\"schema-canvas-column-name\">");
                        Write(column.ColumnName);
                        WriteLiteral("</div>\r\n                                                <div class=\"schema-canvas-column-type\">\r\n                                                    ");
                        Write(column.DataType);
                        WriteLiteral("\r\n");
                        if (!string.IsNullOrWhiteSpace(GetKeyTypeText(column)))
                        {
                            WriteLiteral(", ");
                            Write(GetKeyTypeText(column));
                        }
                        WriteLiteral("                                                    , Nullable: ");
                        Write(FormatBoolean(column.IsNullable));
                        WriteLiteral("\r\n                                                </div>\r\n                                            </div>\r\n\r\n                                            <div class=\"schema-canvas-column-badges\">\r\n");
                        if (column.IsPrimaryKey)
                        {
                            WriteLiteral("                                                    <span class=\"schema-canvas-badge schema-canvas-badge-pk\">PK</span>\r\n");
                        }
                        WriteLiteral("\r\n");
                        if (column.IsForeignKey)
                        {
                            WriteLiteral("                                                    <span class=\"schema-canvas-badge schema-canvas-badge-fk\">FK</span>\r\n");
                        }
                        WriteLiteral("\r\n");
                        if (string.Equals(column.ColumnName, "Id", StringComparison.OrdinalIgnoreCase) || column.ColumnName.EndsWith("Id", StringComparison.OrdinalIgnoreCase))
                        {
                            WriteLiteral("                                                    <span class=\"schema-canvas-badge schema-canvas-badge-id\">ID</span>\r\n");
                        }
                        WriteLiteral("\r\n");
                        if (column.IsNullable)
                        {
                            WriteLiteral("                                                    <span class=\"schema-canvas-badge schema-canvas-badge-null\">NULL</span>\r\n");
                        }
                        WriteLiteral("                                            </div>\r\n                                        </div>\r\n");
                    }
                    WriteLiteral("\r\n");
                    if (hiddenColumnCount > 0)
                    {
                        WriteLiteral("                                        <div class=\"schema-canvas-more-columns\">\r\n                                            + ");
                        Write(hiddenColumnCount);
                        WriteLiteral(" more column");
                        Write(hiddenColumnCount == 1 ? "" : "s");
                        WriteLiteral("\r\n                                        </div>\r\n");
                    }
                    WriteLiteral("                                </div>\r\n                            </div>\r\n");
                }
                WriteLiteral("                    </div>\r\n                </div>\r\n");
            }
            WriteLiteral("        </div>\r\n    </div>\r\n</div>\r\n<div class=\"container py-4 pt-2\" style=\"height: 80px !important;\">\r\n    &nbsp;\r\n</div>\r\n\r\n<div class=\"container py-4 pt-2\">\r\n    <div class=\"row justify-content-center\">\r\n        <div class=\"col-12 col-xl-11\">\r\n");
            if (string.IsNullOrWhiteSpace(errorMessage) && tables.Count > 0)
            {
                WriteLiteral("                <div class=\"row g-3 mb-4\">\r\n                    <div class=\"col-md-4 col-lg-2\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Provider</div>\r\n                                <div class=\"fw-semibold\">");
                Write(Model?.ProviderName);
                WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <div class=\"col-md-4 col-lg-3\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Database</div>\r\n                                <div class=\"fw-semibold text-break\">");
                Write(Model?.DatabaseName);
                WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <div class=\"col-md-4 col-lg-2\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Default Schema</div>\r\n                                <div class=\"fw-semibold\">\r\n                                    ");
                Write(string.IsNullOrWhiteSpace(Model?.DefaultSchema) ? "N/A" : Model.DefaultSchema);
                WriteLiteral("\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <div class=\"col-md-4 col-lg-1\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Tables</div>\r\n                                <div class=\"fw-semibold\">");
                Write(Model?.Tables?.Count ?? 0);
                WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <div class=\"col-md-4 col-lg-2\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Relationships</div>\r\n                                <div class=\"fw-semibold\">");
                Write(Model?.ForeignKeys?.Count ?? 0);
                WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <div class=\"col-md-4 col-lg-2\">\r\n                        <div class=\"card h-100 shadow-sm border-0\">\r\n                            <div class=\"card-body\">\r\n                                <div class=\"text-muted small\">Indexes</div>\r\n                                <div class=\"fw-semibold\">");
                Write(Model?.Indexes?.Count ?? 0);
                WriteLiteral("</div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n");
                foreach (var table in tables)
                {
                    var outgoing = (Model?.ForeignKeys ?? new List<PeltaVel.Schema.Models.ForeignKeySchema>())
                        .Where(fk => string.Equals(fk.ParentSchemaName ?? string.Empty, table.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(fk.ParentTableName ?? string.Empty, table.TableName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(fk => fk.ParentColumnName)
                        .ThenBy(fk => fk.ReferencedTableName)
                        .ToList();

                    var incoming = (Model?.ForeignKeys ?? new List<PeltaVel.Schema.Models.ForeignKeySchema>())
                        .Where(fk => string.Equals(fk.ReferencedSchemaName ?? string.Empty, table.SchemaName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(fk.ReferencedTableName ?? string.Empty, table.TableName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(fk => fk.ParentTableName)
                        .ThenBy(fk => fk.ParentColumnName)
                        .ToList();

                    WriteLiteral("                    <div class=\"card shadow-sm border-0 mb-4\">\r\n                        <div class=\"card bg-body-tertiary text-body py-3\">\r\n                            <div class=\"d-flex flex-column flex-lg-row justify-content-between align-items-lg-center gap-2\">\r\n                                <div>\r\n                                    <h2 class=\"h4 mb-1\">");
                    Write(table.FullName);
                    WriteLiteral("</h2>\r\n                                    <div class=\"text-muted small\">\r\n                                        Table Type: ");
                    Write(table.TableType);
                    WriteLiteral("\r\n                                    </div>\r\n                                </div>\r\n\r\n                                <div class=\"d-flex flex-wrap gap-2\">\r\n                                    <span class=\"badge text-bg-primary\">");
                    Write(table.Columns?.Count ?? 0);
                    WriteLiteral(" Columns</span>\r\n                                    <span class=\"badge text-bg-success\">");
                    Write(outgoing.Count);
                    WriteLiteral(" Outgoing</span>\r\n                                    <span class=\"badge text-bg-secondary\">");
                    Write(incoming.Count);
                    WriteLiteral(" Incoming</span>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div class=\"card-body\">\r\n                            <div class=\"row g-4 mb-4\">\r\n                                <div class=\"col-lg-6\">\r\n                                    <h3 class=\"h6 fw-bold mb-3\">Outgoing Relationships</h3>\r\n\r\n");
                    if (outgoing.Count > 0)
                    {
                        WriteLiteral("                                        <div class=\"table-responsive\">\r\n                                            <table class=\"table table-sm table-bordered align-middle mb-0\">\r\n                                                <thead class=\"table-light\">\r\n                                                    <tr>\r\n                                                        <th>This Field</th>\r\n                                                        <th>References</th>\r\n                                                        <th>Constraint</th>\r\n                                                    </tr>\r\n                                                </thead>\r\n                                                <tbody>\r\n");
                        foreach (var fk in outgoing)
                        {
                            WriteLiteral("                                                        <tr>\r\n                                                            <td>");
                            Write(fk.ParentColumnName);
                            WriteLiteral("</td>\r\n                                                            <td>");
                            Write(GetSchemaMapTableKey(fk.ReferencedSchemaName, fk.ReferencedTableName) + "." + fk.ReferencedColumnName);
                            WriteLiteral("</td>\r\n                                                            <td>");
                            Write(fk.ForeignKeyName);
                            WriteLiteral("</td>\r\n                                                        </tr>\r\n");
                        }
                        WriteLiteral("                                                </tbody>\r\n                                            </table>\r\n                                        </div>\r\n");
                    }
                    else
                    {
                        WriteLiteral("                                        <div class=\"text-muted\">No outgoing relationships found for this table.</div>\r\n");
                    }
                    WriteLiteral("                                </div>\r\n\r\n                                <div class=\"col-lg-6\">\r\n                                    <h3 class=\"h6 fw-bold mb-3\">Incoming Relationships</h3>\r\n\r\n");
                    if (incoming.Count > 0)
                    {
                        WriteLiteral("                                        <div class=\"table-responsive\">\r\n                                            <table class=\"table table-sm table-bordered align-middle mb-0\">\r\n                                                <thead class=\"table-light\">\r\n                                                    <tr>\r\n                                                        <th>From Table</th>\r\n                                                        <th>Field</th>\r\n                                                        <th>References This Field</th>\r\n                                                    </tr>\r\n                                                </thead>\r\n                                                <tbody>\r\n");
                        foreach (var fk in incoming)
                        {
                            WriteLiteral("                                                        <tr>\r\n                                                            <td>");
                            Write(GetSchemaMapTableKey(fk.ParentSchemaName, fk.ParentTableName));
                            WriteLiteral("</td>\r\n                                                            <td>");
                            Write(fk.ParentColumnName);
                            WriteLiteral("</td>\r\n                                                            <td>");
                            Write(fk.ReferencedColumnName);
                            WriteLiteral("</td>\r\n                                                        </tr>\r\n");
                        }
                        WriteLiteral("                                                </tbody>\r\n                                            </table>\r\n                                        </div>\r\n");
                    }
                    else
                    {
                        WriteLiteral("                                        <div class=\"text-muted\">No incoming relationships found for this table.</div>\r\n");
                    }
                    WriteLiteral("                                </div>\r\n                            </div>\r\n\r\n");
                    if (table.Columns != null && table.Columns.Count > 0)
                    {
                        WriteLiteral("                                <div class=\"table-responsive\">\r\n                                    <table class=\"table table-bordered table-striped align-middle\">\r\n                                        <thead class=\"table-light\">\r\n                                            <tr>\r\n                                                <th>Column</th>\r\n                                                <th>Data Type</th>\r\n                                                <th>Can Be Blank?</th>\r\n                                                <th>Key Type</th>\r\n                                                <th>References</th>\r\n                                                <th>Identity</th>\r\n                                                <th>Position</th>\r\n                                                <th>Default</th>\r\n                                            </tr>\r\n                                        </thead>\r\n                                        <tbody>\r\n");
                        foreach (var column in table.Columns.OrderBy(c => c.OrdinalPosition))
                        {
                            var columnReferences = outgoing
                                .Where(fk => string.Equals(fk.ParentColumnName ?? string.Empty, column.ColumnName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                                .ToList();
                            var keyType = GetKeyTypeText(column);

                            WriteLiteral("                                                <tr>\r\n                                                    <td class=\"fw-semibold\">");
                            Write(column.ColumnName);
                            WriteLiteral("</td>\r\n                                                    <td>");
                            Write(column.FullDataType);
                            WriteLiteral("</td>\r\n                                                    <td>");
                            Write(FormatBoolean(column.IsNullable));
                            WriteLiteral("</td>\r\n                                                    <td>\r\n");
                            if (!string.IsNullOrWhiteSpace(keyType))
                            {
                                WriteLiteral("                                                            <span class=\"badge text-bg-dark\">");
                                Write(keyType);
                                WriteLiteral("</span>\r\n");
                            }
                            else
                            {
                                WriteLiteral("                                                            <span class=\"text-muted\">—</span>\r\n");
                            }
                            WriteLiteral("                                                    </td>\r\n                                                    <td>\r\n");
                            if (columnReferences.Count > 0)
                            {
                                foreach (var reference in columnReferences)
                                {
                                    WriteLiteral("                                                                <div>");
                                    Write(GetSchemaMapTableKey(reference.ReferencedSchemaName, reference.ReferencedTableName) + "." + reference.ReferencedColumnName);
                                    WriteLiteral("</div>\r\n");
                                }
                            }
                            else
                            {
                                WriteLiteral("                                                            <span class=\"text-muted\">—</span>\r\n");
                            }
                            WriteLiteral("                                                    </td>\r\n                                                    <td>");
                            Write(FormatBoolean(column.IsIdentity));
                            WriteLiteral("</td>\r\n                                                    <td>");
                            Write(column.OrdinalPosition);
                            WriteLiteral("</td>\r\n                                                    <td>\r\n");
                            if (string.IsNullOrWhiteSpace(column.DefaultValue))
                            {
                                WriteLiteral("                                                            <span class=\"text-muted\">—</span>\r\n");
                            }
                            else
                            {
                                Write(column.DefaultValue);
                            }
                            WriteLiteral("                                                    </td>\r\n                                                </tr>\r\n");
                        }
                        WriteLiteral("                                        </tbody>\r\n                                    </table>\r\n                                </div>\r\n");
                    }
                    else
                    {
                        WriteLiteral("                                <div class=\"alert alert-warning mb-0\">No columns found for this table.</div>\r\n");
                    }
                    WriteLiteral("                        </div>\r\n                    </div>\r\n");
                }
            }
            WriteLiteral("        </div>\r\n    </div>\r\n</div>\r\n<br />\r\n\r\n");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "29899c3d241f7db6d442a3490bcc20b69f1a26fcbfd2bde2f04a0506afbe7be555702", async() => {
                WriteLiteral("\r\n    ");
                Write(Html.Raw(foreignKeysJson));
                WriteLiteral("\r\n");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Type = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n\r\n<script");
            BeginWriteAttribute("nonce", " nonce=\"", 27638, "\"", 27658, 1);
            WriteAttributeValue("", 27646, nonce, 27646, 12, false);
            EndWriteAttribute();
            WriteLiteral(">\r\n    (function () {\r\n        var workspace = document.getElementById('schemaCanvasWorkspace');\r\n        var svg = document.getElementById('schemaCanvasSvg');\r\n        var resetButton = document.getElementById('resetSchemaCanvasLayout');\r\n        var foreignKeysElement = document.getElementById('schemaForeignKeysJson');\r\n\r\n        if (!workspace || !svg || !foreignKeysElement) {\r\n            return;\r\n        }\r\n\r\n        var foreignKeys = [];\r\n\r\n        try {\r\n            foreignKeys = JSON.parse(foreignKeysElement.textContent || '[]');\r\n        }\r\n        catch (e) {\r\n            foreignKeys = [];\r\n        }\r\n\r\n        var nodes = Array.prototype.slice.call(workspace.querySelectorAll('.schema-canvas-card'));\r\n        var nodeMap = {};\r\n        var storageKey = 'schema-index-layout:' + (workspace.dataset.schemaMapId || 'default');\r\n\r\n        nodes.forEach(function (node) {\r\n            nodeMap[node.dataset.tableKey] = node;\r\n        });\r\n\r\n        function parsePx(value) {\r\n            var number = parseFloa");
            WriteLiteral("t(value);\r\n            return isNaN(number) ? 0 : number;\r\n        }\r\n\r\n        function getNodePosition(node) {\r\n            return {\r\n                left: parsePx(node.style.left),\r\n                top: parsePx(node.style.top),\r\n                width: node.offsetWidth,\r\n                height: node.offsetHeight\r\n            };\r\n        }\r\n\r\n        function ensureWorkspaceSize() {\r\n            var maxRight = 1200;\r\n            //var maxBottom = 850;\r\n            var maxBottom = 700;\r\n\r\n            nodes.forEach(function (node) {\r\n                var position = getNodePosition(node);\r\n                maxRight = Math.max(maxRight, position.left + position.width + 80);\r\n                //maxBottom = Math.max(maxBottom, position.top + position.height + 80);\r\n                maxBottom = Math.max(maxBottom, position.top + position.height + 40);\r\n            });\r\n\r\n            workspace.style.width = maxRight + 'px';\r\n            workspace.style.height = maxBottom + 'px';\r\n            svg.setAttribute('width', ma");
            WriteLiteral("xRight);\r\n            svg.setAttribute('height', maxBottom);\r\n            svg.setAttribute('viewBox', '0 0 ' + maxRight + ' ' + maxBottom);\r\n        }\r\n\r\n        function createSvgElement(name) {\r\n            return document.createElementNS('http://www.w3.org/2000/svg', name);\r\n        }\r\n\r\n        function drawConnections() {\r\n            ensureWorkspaceSize();\r\n\r\n            Array.prototype.slice.call(svg.querySelectorAll('.schema-canvas-line')).forEach(function (element) {\r\n                element.remove();\r\n            });\r\n\r\n            foreignKeys.forEach(function (fk) {\r\n                var sourceNode = nodeMap[fk.sourceKey];\r\n                var targetNode = nodeMap[fk.targetKey];\r\n\r\n                if (!sourceNode || !targetNode) {\r\n                    return;\r\n                }\r\n\r\n                var source = getNodePosition(sourceNode);\r\n                var target = getNodePosition(targetNode);\r\n\r\n                var sourceCenterX = source.left + (source.width / 2);\r\n                var sourceCente");
            WriteLiteral("rY = source.top + (source.height / 2);\r\n                var targetCenterX = target.left + (target.width / 2);\r\n                var targetCenterY = target.top + (target.height / 2);\r\n\r\n                var x1;\r\n                var y1;\r\n                var x2;\r\n                var y2;\r\n\r\n                if (targetCenterX >= sourceCenterX) {\r\n                    x1 = source.left + source.width;\r\n                    y1 = sourceCenterY;\r\n                    x2 = target.left;\r\n                    y2 = targetCenterY;\r\n                }\r\n                else {\r\n                    x1 = source.left;\r\n                    y1 = sourceCenterY;\r\n                    x2 = target.left + target.width;\r\n                    y2 = targetCenterY;\r\n                }\r\n\r\n                var deltaX = Math.abs(x2 - x1);\r\n                var curve = Math.max(50, deltaX * 0.5);\r\n                var direction = x2 >= x1 ? 1 : -1;\r\n                var c1x = x1 + (curve * direction);\r\n                var c1y = y1;\r\n                var c2x = x");
            WriteLiteral("2 - (curve * direction);\r\n                var c2y = y2;\r\n\r\n                var path = createSvgElement('path');\r\n                path.setAttribute('class', 'schema-canvas-line');\r\n                path.setAttribute('d', 'M ' + x1 + ' ' + y1 + ' C ' + c1x + ' ' + c1y + ', ' + c2x + ' ' + c2y + ', ' + x2 + ' ' + y2);\r\n                path.setAttribute('marker-end', 'url(#schemaCanvasArrowhead)');\r\n\r\n                var title = createSvgElement('title');\r\n                title.textContent = fk.title;\r\n                path.appendChild(title);\r\n\r\n                svg.appendChild(path);\r\n            });\r\n        }\r\n\r\n        function saveLayout() {\r\n            var layout = {};\r\n\r\n            nodes.forEach(function (node) {\r\n                layout[node.dataset.tableKey] = {\r\n                    left: parsePx(node.style.left),\r\n                    top: parsePx(node.style.top)\r\n                };\r\n            });\r\n\r\n            localStorage.setItem(storageKey, JSON.stringify(layout));\r\n        }\r\n\r\n        function loa");
            WriteLiteral("dLayout() {\r\n            var raw = localStorage.getItem(storageKey);\r\n\r\n            if (!raw) {\r\n                return;\r\n            }\r\n\r\n            try {\r\n                var layout = JSON.parse(raw);\r\n\r\n                nodes.forEach(function (node) {\r\n                    var position = layout[node.dataset.tableKey];\r\n\r\n                    if (!position) {\r\n                        return;\r\n                    }\r\n\r\n                    node.style.left = parsePx(position.left) + 'px';\r\n                    node.style.top = parsePx(position.top) + 'px';\r\n                });\r\n            }\r\n            catch (error) {\r\n            }\r\n        }\r\n\r\n        function resetLayout() {\r\n            nodes.forEach(function (node) {\r\n                node.style.left = parsePx(node.dataset.defaultLeft) + 'px';\r\n                node.style.top = parsePx(node.dataset.defaultTop) + 'px';\r\n            });\r\n\r\n            localStorage.removeItem(storageKey);\r\n            drawConnections();\r\n        }\r\n\r\n        function makeDragga");
            WriteLiteral("ble(node) {\r\n            var handle = node.querySelector('.schema-canvas-header');\r\n            var dragging = false;\r\n            var startMouseX = 0;\r\n            var startMouseY = 0;\r\n            var startLeft = 0;\r\n            var startTop = 0;\r\n\r\n            if (!handle) {\r\n                return;\r\n            }\r\n\r\n            handle.addEventListener('mousedown', function (event) {\r\n                if (event.button !== 0) {\r\n                    return;\r\n                }\r\n\r\n                dragging = true;\r\n                startMouseX = event.clientX;\r\n                startMouseY = event.clientY;\r\n                startLeft = parsePx(node.style.left);\r\n                startTop = parsePx(node.style.top);\r\n\r\n                node.classList.add('dragging');\r\n                document.body.style.userSelect = 'none';\r\n                event.preventDefault();\r\n            });\r\n\r\n            document.addEventListener('mousemove', function (event) {\r\n                if (!dragging) {\r\n                    return;\r\n   ");
            WriteLiteral("             }\r\n\r\n                var nextLeft = startLeft + (event.clientX - startMouseX);\r\n                var nextTop = startTop + (event.clientY - startMouseY);\r\n\r\n                node.style.left = Math.max(0, nextLeft) + 'px';\r\n                node.style.top = Math.max(0, nextTop) + 'px';\r\n\r\n                drawConnections();\r\n            });\r\n\r\n            document.addEventListener('mouseup', function () {\r\n                if (!dragging) {\r\n                    return;\r\n                }\r\n\r\n                dragging = false;\r\n                node.classList.remove('dragging');\r\n                document.body.style.userSelect = '';\r\n                saveLayout();\r\n                drawConnections();\r\n            });\r\n        }\r\n\r\n        loadLayout();\r\n        nodes.forEach(makeDraggable);\r\n        drawConnections();\r\n\r\n        window.addEventListener('resize', drawConnections);\r\n\r\n        if (resetButton) {\r\n            resetButton.addEventListener('click', function () {\r\n                resetLayout();\r\n     ");
            WriteLiteral("       });\r\n        }\r\n    })();\r\n</script>\r\n\r\n<style>\r\n    .schema-canvas-toolbar {\r\n        display: flex;\r\n        flex-wrap: wrap;\r\n        gap: 10px;\r\n        align-items: center;\r\n        justify-content: space-between;\r\n        margin-bottom: 12px;\r\n    }\r\n\r\n    .schema-canvas-note {\r\n        color: #6c757d;\r\n        font-size: 0.90rem;\r\n    }\r\n\r\n    .schema-canvas-viewport {\r\n        position: relative;\r\n        width: 100%;\r\n        min-height: 560px;\r\n        overflow: auto;\r\n        border: 1px solid #e9ecef;\r\n        border-radius: 16px;\r\n        background: linear-gradient(90deg, rgba(0, 0, 0, 0.035) 1px, transparent 1px), linear-gradient(rgba(0, 0, 0, 0.035) 1px, transparent 1px), #f8f9fa;\r\n        background-size: 22px 22px;\r\n    }\r\n\r\n    .schema-canvas-workspace {\r\n        position: relative;\r\n        min-width: 100%;\r\n        min-height: 100%;\r\n    }\r\n\r\n    .schema-canvas-svg {\r\n        position: absolute;\r\n        top: 0;\r\n        left: 0;\r\n        z-index: 1;\r\n        overflow: visible;\r\n  ");
            WriteLiteral("      pointer-events: none;\r\n    }\r\n\r\n    .schema-canvas-line {\r\n        fill: none;\r\n        stroke: #6c757d;\r\n        stroke-width: 2px;\r\n        opacity: 0.95;\r\n    }\r\n\r\n    .schema-canvas-card {\r\n        position: absolute;\r\n        z-index: 2;\r\n        border: 1px solid #dbe3ea;\r\n        border-radius: 16px;\r\n        background: #ffffff;\r\n        box-shadow: 0 8px 22px rgba(33, 37, 41, 0.10);\r\n        overflow: hidden;\r\n        user-select: none;\r\n    }\r\n\r\n        .schema-canvas-card.dragging {\r\n            z-index: 10;\r\n            box-shadow: 0 14px 34px rgba(13, 110, 253, 0.20);\r\n        }\r\n\r\n    .schema-canvas-header {\r\n        cursor: grab;\r\n        padding: 10px 12px 8px 12px;\r\n        border-bottom: 1px solid #edf2f7;\r\n        background: linear-gradient(180deg, #ffffff 0%, #f8f9fa 100%);\r\n    }\r\n\r\n    .schema-canvas-card.dragging .schema-canvas-header {\r\n        cursor: grabbing;\r\n    }\r\n\r\n    /* .schema-canvas-title {\r\n            font-size: 1rem;\r\n            font-weight: 700;\r\n            colo");
            WriteLiteral("r: #212529;\r\n            line-height: 1.15;\r\n            word-break: break-word;\r\n        } */\r\n    .schema-canvas-title {\r\n        font-size: 0.88rem;\r\n        font-weight: 700;\r\n        color: #212529;\r\n        line-height: 1.12;\r\n        word-break: break-word;\r\n    }\r\n\r\n    /* .schema-canvas-meta {\r\n            margin-top: 5px;\r\n            font-size: 0.78rem;\r\n            color: #6c757d;\r\n            line-height: 1.2;\r\n        } */\r\n    .schema-canvas-meta {\r\n        margin-top: 4px;\r\n        font-size: 0.68rem;\r\n        color: #6c757d;\r\n        line-height: 1.15;\r\n    }\r\n\r\n    .schema-canvas-stats {\r\n        margin-top: 6px;\r\n        display: flex;\r\n        flex-wrap: wrap;\r\n        gap: 5px;\r\n    }\r\n\r\n    /* .schema-canvas-pill {\r\n            display: inline-flex;\r\n            align-items: center;\r\n            border-radius: 999px;\r\n            padding: 2px 8px;\r\n            font-size: 0.72rem;\r\n            line-height: 1.1;\r\n            background: #eef2f6;\r\n            color: #495057;\r\n            wh");
            WriteLiteral("ite-space: nowrap;\r\n        } */\r\n    .schema-canvas-pill {\r\n        display: inline-flex;\r\n        align-items: center;\r\n        border-radius: 999px;\r\n        padding: 2px 7px;\r\n        font-size: 0.64rem;\r\n        line-height: 1.05;\r\n        background: #eef2f6;\r\n        color: #495057;\r\n        white-space: nowrap;\r\n    }\r\n\r\n    .schema-canvas-body {\r\n        max-height: 235px;\r\n        overflow: auto;\r\n        padding: 6px 0;\r\n    }\r\n\r\n    /* .schema-canvas-column {\r\n            display: flex;\r\n            align-items: flex-start;\r\n            gap: 8px;\r\n            padding: 6px 12px;\r\n            border-bottom: 1px solid #f1f3f5;\r\n            font-size: 0.8rem;\r\n            line-height: 1.2;\r\n        } */\r\n    .schema-canvas-column {\r\n        display: flex;\r\n        align-items: flex-start;\r\n        gap: 6px;\r\n        padding: 5px 10px;\r\n        border-bottom: 1px solid #f1f3f5;\r\n        font-size: 0.72rem;\r\n        line-height: 1.15;\r\n    }\r\n\r\n        .schema-canvas-column:last-child {\r\n            bor");
            WriteLiteral("der-bottom: none;\r\n        }\r\n\r\n    .schema-canvas-column-left {\r\n        min-width: 0;\r\n        flex: 1 1 auto;\r\n    }\r\n\r\n    .schema-canvas-column-name {\r\n        font-weight: 600;\r\n        color: #212529;\r\n        word-break: break-word;\r\n    }\r\n\r\n    /* .schema-canvas-column-type {\r\n            margin-top: 2px;\r\n            font-size: 0.72rem;\r\n            color: #6c757d;\r\n            word-break: break-word;\r\n        } */\r\n    .schema-canvas-column-type {\r\n        margin-top: 1px;\r\n        font-size: 0.64rem;\r\n        color: #6c757d;\r\n        word-break: break-word;\r\n    }\r\n\r\n    .schema-canvas-column-badges {\r\n        display: flex;\r\n        flex-wrap: wrap;\r\n        gap: 3px;\r\n        flex: 0 0 auto;\r\n        justify-content: flex-end;\r\n    }\r\n\r\n    .schema-canvas-badge {\r\n        display: inline-flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        min-width: 24px;\r\n        padding: 2px 5px;\r\n        border-radius: 999px;\r\n        font-size: 0.64rem;\r\n        font-weight: 700;\r");
            WriteLiteral("\n        line-height: 1.05;\r\n    }\r\n\r\n    .schema-canvas-badge-pk {\r\n        background: #d1e7dd;\r\n        color: #0f5132;\r\n    }\r\n\r\n    .schema-canvas-badge-fk {\r\n        background: #cfe2ff;\r\n        color: #084298;\r\n    }\r\n\r\n    .schema-canvas-badge-id {\r\n        background: #fff3cd;\r\n        color: #664d03;\r\n    }\r\n\r\n    .schema-canvas-badge-null {\r\n        background: #f8f9fa;\r\n        color: #6c757d;\r\n    }\r\n\r\n    .schema-canvas-more-columns {\r\n        padding: 7px 10px 8px 10px;\r\n        font-size: 0.70rem;\r\n        color: #6c757d;\r\n        font-style: italic;\r\n    }\r\n</style>\r\n\r\n\r\n");
        }
        #pragma warning restore 1998
        #nullable restore
#line 3 "C:\Projects\peltavel-code\PeltaVel\Views\Shared\_SchemaPartial.cshtml"
  
    static string GetSchemaMapTableKey(string schemaName, string tableName)
    {
        return string.IsNullOrWhiteSpace(schemaName)
            ? tableName
            : $"{schemaName}.{tableName}";
    }

    static string GetTableConnectorKey(PeltaVel.Schema.Models.TableSchema table)
    {
        return $"{table.SchemaName}|{table.TableName}";
    }

    static string GetTableKey(string schemaName, string tableName)
    {
        return $"{schemaName}|{tableName}";
    }

    static string GetKeyTypeText(PeltaVel.Schema.Models.ColumnSchema column)
    {
        if (column.IsPrimaryKey && column.IsForeignKey)
            return "PK, FK";

        if (column.IsPrimaryKey)
            return "PK";

        if (column.IsForeignKey)
            return "FK";

        return string.Empty;
    }

    static string FormatBoolean(bool value)
    {
        return value ? "Yes" : "No";
    }

#line default
#line hidden
#nullable disable

        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<PeltaVel.Schema.Models.DatabaseSchema> Html { get; private set; }
    }
}
#pragma warning restore 1591
