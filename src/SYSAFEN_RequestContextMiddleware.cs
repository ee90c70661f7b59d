/*
 * Authenticates each request by its X-API-Key header through the key registry, except paths
 * starting with /health or /swagger, which pass straight through. A failed lookup ends the
 * pipeline with a 401 JSON error. A successful one stores the resolved request context in
 * HttpContext.Items, keyed by the context type's full name, for later endpoints, and then
 * continues. In both outcomes the request id is taken from the client's X-Request-Id header or is
 * a new GUID, and it is echoed in the response headers along with a trace id.
 */
using Microsoft.Extensions.Primitives;

namespace LanbeBex;

internal sealed class SYSAFEN_RequestContextMiddleware
{
    private const string ApiKeyHeaderName = "X-API-Key";
    private const string RequestIdHeaderName = "X-Request-Id";

    private const string ResponseRequestIdHeaderName = "X-Request-Id";
    private const string ResponseTraceIdHeaderName = "X-Trace-Id";

    private readonly RequestDelegate _next;

    public SYSAFEN_RequestContextMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task Invoke(HttpContext context, SYSAFEN_ApiKeyRegistry registry, ILogger<SYSAFEN_RequestContextMiddleware> logger)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (logger == null) throw new ArgumentNullException(nameof(logger));

        // Only auth API routes.
        var pathValue = context.Request.Path.HasValue ? context.Request.Path.Value ?? string.Empty : string.Empty;
        // The prefix checks ignore case, so /Health/ready and /swaggerui also skip the key check.
        // These paths get no request id or trace headers.
        if (pathValue.StartsWith("/health", StringComparison.OrdinalIgnoreCase) ||
            pathValue.StartsWith("/swagger", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        var apiKey = context.Request.Headers[ApiKeyHeaderName].ToString();

        // A key that resolves to a null context is treated like an unknown key.
        if (!registry.TryResolve(apiKey, out var requestContext) || requestContext == null)
        {
            var requestId = EnsureRequestId(context);
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.ContentType = "application/json";

            var error = new LanbeBexError
            {
                Code = "UNAUTHORIZED",
                Message = "Missing or invalid API key. Use header 'X-API-Key'.",
                RequestId = requestId
            };

            // The response is written here and _next is not called, so no endpoint runs.
            await context.Response.WriteAsJsonAsync(error);
            return;
        }

        // Ensure RequestId always exists and is consistent end-to-end.
        requestContext.RequestId = EnsureRequestId(context);

        // Make context available for endpoints.
        context.Items[typeof(SYSAFEN_RequestContext).FullName!] = requestContext;

        logger.LogInformation(
            "Authenticated request: apiKeyName={ApiKeyName} userId={UserId} schema={Schema} requestId={RequestId} path={Path}",
            requestContext.ApiKeyName,
            requestContext.UserId,
            requestContext.UserSchema,
            requestContext.RequestId,
            context.Request.Path.ToString());

        await _next(context);
    }

    private static string EnsureRequestId(HttpContext context)
    {
        // Prefer client-provided header, otherwise generate.
        var incoming = context.Request.Headers[RequestIdHeaderName].ToString();
        var requestId = (incoming ?? string.Empty).Trim();

        // A header of only whitespace counts as absent, and the generated id is 32 hex digits with
        // no dashes (format N).
        if (requestId.Length == 0)
        {
            requestId = Guid.NewGuid().ToString("N");
        }

        // The header is set before any body is written, so clients also receive it on the 401
        // path.
        context.Response.Headers[ResponseRequestIdHeaderName] = new StringValues(requestId);

        // Prefer Activity.TraceId (works nicely with OpenTelemetry/Aspire), fallback to HttpContext.TraceIdentifier.
        var traceId = System.Diagnostics.Activity.Current?.TraceId.ToString() ?? context.TraceIdentifier ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(traceId))
        {
            context.Response.Headers[ResponseTraceIdHeaderName] = new StringValues(traceId);
        }

        return requestId;
    }
}
