/*
 * Checks service-wide behavior that is not tied to one resource: a health endpoint that needs no
 * key, the API key gate's 401 response with a request id, and the Swagger document's declared key
 * scheme.
 */
using Xunit;

namespace LanbeBex.Tests;

public class ServiceTests
{
    [Fact]
    public async Task Health_AnswersOkWithoutKey()
    {
        // A null key makes SendAsync omit the X-API-Key header.
        var (status, body, _) = await TestApi.SendAsync(HttpMethod.Get, "/health", null);

        Assert.Equal(200, status);
        Assert.True(body.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task KeyGate_RejectsMissingAndUnknownKeysWithRequestId()
    {
        var (missingStatus, missingBody, _) = await TestApi.SendAsync(HttpMethod.Get, "/v1/runs", null);
        Assert.Equal(401, missingStatus);
        Assert.Equal("UNAUTHORIZED", missingBody.GetProperty("code").GetString());
        // No request id was sent, so the service is expected to generate one.
        Assert.NotEmpty(missingBody.GetProperty("requestId").GetString()!);

        // An explicit request id is sent so it can be checked for echoing in both the body and the
        // response header.
        var (unknownStatus, unknownBody, response) = await TestApi.SendAsync(HttpMethod.Get, "/v1/runs", "no-such-key", requestId: "req-42");
        Assert.Equal(401, unknownStatus);
        Assert.Equal("UNAUTHORIZED", unknownBody.GetProperty("code").GetString());
        Assert.Equal("req-42", unknownBody.GetProperty("requestId").GetString());
        Assert.Equal("req-42", response.Headers.GetValues("X-Request-Id").Single());
    }

    [Fact]
    public async Task SwaggerDocument_RequiresTheApiKeyScheme()
    {
        var (status, body, _) = await TestApi.SendAsync(HttpMethod.Get, "/swagger/v1/swagger.json", null);

        Assert.Equal(200, status);
        // The first global security requirement must reference the ApiKey scheme.
        Assert.True(body.GetProperty("security")[0].TryGetProperty("ApiKey", out _));
        Assert.Equal("X-API-Key", body.GetProperty("components").GetProperty("securitySchemes").GetProperty("ApiKey").GetProperty("name").GetString());
    }
}
