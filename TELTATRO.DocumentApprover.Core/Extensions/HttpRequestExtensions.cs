/*
 * Builds the site's root URL from the request's scheme, host and port.
 */
using Microsoft.AspNetCore.Http;

namespace TELTATRO.DocumentApprover.Core.Extensions;

internal static class HttpRequestExtensions
{
    //this isn't perfect but it should work in most cases
    public static string GetBaseUrl(this HttpRequest req)
    {
        var builder = new UriBuilder(req.Scheme, req.Host.Host, req.Host.Port ?? -1);
        // Clearing a default port, such as 443 for https, keeps it out of the text.
        if (builder.Uri.IsDefaultPort)
        {
            builder.Port = -1;
        }
        return builder.Uri.AbsoluteUri;
    }
}
