/*
 * Reads the per-request context that has been stored in HttpContext.Items under the full type name
 * of SYSAFEN_RequestContext. If it is missing or of another type, it throws
 * InvalidOperationException, so callers never receive null.
 */
using Microsoft.AspNetCore.Http;

namespace LanbeBex;

internal static class SYSAFEN_HttpContextExtensions
{
    public static SYSAFEN_RequestContext GetSysafenRequestContext(this HttpContext httpContext)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));

        var raw = httpContext.Items[typeof(SYSAFEN_RequestContext).FullName!];
        if (raw is SYSAFEN_RequestContext context)
        {
            return context;
        }

        throw new InvalidOperationException("SYSAFEN_RequestContext ist nicht gesetzt. Stelle sicher, dass SYSAFEN_RequestContextMiddleware aktiviert ist.");
    }
}
