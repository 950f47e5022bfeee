using System;

namespace NorvaNo.Core;

/// <summary>The gateway's loopback addresses.</summary>
public static class GatewayUriBuilder
{
    /// <summary><c>http://127.0.0.1:&lt;port&gt;/</c></summary>
    public static Uri BuildBaseUri(int port) => new($"http://127.0.0.1:{port}/");

    /// <summary>
    /// The URL that signs a dashboard in with the admin key and then opens
    /// <paramref name="navigatePath"/> (the root when null).
    /// </summary>
    public static Uri BuildBootstrapUri(string adminKey, int port, string? navigatePath) =>
        new(BuildBaseUri(port),
            $"bootstrap?key={Uri.EscapeDataString(adminKey)}&next={Uri.EscapeDataString(navigatePath ?? "/")}");
}
