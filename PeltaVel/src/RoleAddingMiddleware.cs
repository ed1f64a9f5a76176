/*
 * Razor helper extensions that emit the per-request script and style nonces stored in
 * HttpContext.Items; a missing or non-string entry renders as empty text, and HtmlString writes
 * the value unencoded.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

public static class RoleAddingMiddleware
{
    public static HtmlString ScriptNonce(this IHtmlHelper helper)
    {
        HttpContext http = helper.ViewContext.HttpContext;
        var nonce = http.Items["ScriptNonce"] as string;
        return new HtmlString(nonce ?? string.Empty);
    }

    public static HtmlString StyleNonce(this IHtmlHelper helper)
    {
        HttpContext http = helper.ViewContext.HttpContext;
        var nonce = http.Items["StyleNonce"] as string;
        return new HtmlString(nonce ?? string.Empty);
    }
}
