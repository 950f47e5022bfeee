using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace NorvaNo.Core;

/// <summary>HTTP clients for the gateway's loopback API, which takes the admin key as a bearer token.</summary>
internal static class GatewayHttp
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static HttpClient CreateClient(string? adminKey, int port, TimeSpan timeout)
    {
        var client = new HttpClient { BaseAddress = GatewayUriBuilder.BuildBaseUri(port), Timeout = timeout };
        if (adminKey is not null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", adminKey);
        }

        return client;
    }
}
