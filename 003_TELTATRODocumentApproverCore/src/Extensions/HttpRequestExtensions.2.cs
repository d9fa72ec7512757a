using Microsoft.AspNetCore.Http;
using System;

namespace TELTATRO.DocumentApprover.Core.Extensions
{
    static class HttpRequestExtensions
    {
        public static string GetBaseUrl(this HttpRequest req)
        {
            var uri = new UriBuilder(req.Scheme, req.Host.Host, req.Host.Port ?? -1);
            if (uri.Uri.IsDefaultPort)
            {
                uri.Port = -1;
            }

            return uri.Uri.AbsoluteUri;
        }
    }
}
