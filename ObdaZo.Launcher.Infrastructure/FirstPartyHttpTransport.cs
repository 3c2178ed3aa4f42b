/*
 * Builds the socket handler without a proxy, accepting every decompression scheme and recycling
 * pooled connections every five minutes.
 */
namespace ObdaZo.Launcher.Infrastructure;

public static class FirstPartyHttpTransport
{
    public static SocketsHttpHandler CreateHandler() => new()
    {
        UseProxy = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };
}
