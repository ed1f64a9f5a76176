using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;

/// <summary>
/// Razor views write the nonce into script and style tags so they match the per-request CSP header;
/// a missing item renders as an empty attribute value rather than throwing.
/// </summary>
public static class ReportViewerRoleAddingMiddleware
{
    /// <summary>
    /// Renders the per-request CSP script nonce stored in <c>HttpContext.Items["ScriptNonce"]</c>,
    /// or an empty string when none is set.
    /// </summary>
    public static HtmlString ReportViewerScriptNonce(this IHtmlHelper helper) =>
        new(helper.ViewContext.HttpContext.Items["ScriptNonce"] as string ?? string.Empty);

    /// <summary>
    /// Renders the per-request CSP style nonce stored in <c>HttpContext.Items["StyleNonce"]</c>,
    /// or an empty string when none is set.
    /// </summary>
    public static HtmlString StyleNonce(this IHtmlHelper helper) =>
        new(helper.ViewContext.HttpContext.Items["StyleNonce"] as string ?? string.Empty);
}
