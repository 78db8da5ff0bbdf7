/*
 * Loads an embedded release configuration holding an expiry time, a limited-mode speed cap and
 * internet time endpoints, then decides whether the build should run in limited mode. CheckAsync
 * asks every endpoint in parallel for its HTTP Date header and trusts the average only if at least
 * one answered and all answers agree within two minutes. Missing or disagreeing times are treated
 * the same as expiry.
 */
using System.Text.Json;

namespace UDM.App;

internal sealed record ReleasePolicy(
    DateTimeOffset ExpiresAt,
    long LimitedMaximumSpeedBytesPerSecond,
    string[] InternetTimeEndpoints)
{
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        PooledConnectionLifetime = TimeSpan.FromMinutes(2)
    })
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    public static ReleasePolicy Load()
    {
        using var stream = typeof(ReleasePolicy).Assembly.GetManifestResourceStream(
            "UDM.App.release-config.json")
            ?? throw new InvalidDataException("Embedded release configuration is missing.");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // The expiry string is read as invariant-format local time on this machine and then
        // converted to UTC, so the same configuration gives different instants in different time
        // zones.
        var local = DateTime.ParseExact(
            root.GetProperty("expiresAtLocal").GetString()!,
            "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        var expiresAt = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.Local));
        var limited = root.GetProperty("limitedMode");
        var limit = limited.GetProperty("maxTotalSpeedBytesPerSecond").GetInt64();
        var endpoints = root.GetProperty("internetTimeEndpoints").EnumerateArray()
            .Select(item => item.GetString()!)
            .ToArray();
        // Rejects a cap of zero or less, a cap above 1073741824 bytes per second, and fewer than
        // two time endpoints.
        if (limit <= 0 || limit > 1073741824 || endpoints.Length < 2)
            throw new InvalidDataException("Embedded release configuration has invalid limited-mode values.");
        return new ReleasePolicy(expiresAt, limit, endpoints);
    }

    public async Task<ReleaseCheck> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Endpoints that fail, time out or send no Date header yield null and are dropped.
        var times = (await Task.WhenAll(InternetTimeEndpoints.Select(
            endpoint => ReadServerDateAsync(endpoint, cancellationToken))))
            .Where(time => time is not null)
            .Select(time => time!.Value)
            .ToArray();
        if (times.Length == 0)
            return new ReleaseCheck(true, "Internet time could not be verified; UDM is running in limited mode.", null);
        // A single responding source is accepted without any cross-check.
        if (times.Length > 1 && times.Max() - times.Min() > TimeSpan.FromMinutes(2))
            return new ReleaseCheck(true, "Internet time sources disagree; UDM is running in limited mode.", null);
        // Averages the UTC ticks: responses of 12:00:00 and 12:01:00 give a reference of 12:00:30
        // UTC.
        var reference = new DateTimeOffset((long)times.Average(value => value.UtcDateTime.Ticks), TimeSpan.Zero);
        return reference >= ExpiresAt
            ? new ReleaseCheck(true, $"This build expired on {ExpiresAt:yyyy-MM-dd HH:mm zzz}; UDM is running in limited mode.", reference)
            : new ReleaseCheck(false, null, reference);
    }

    private static async Task<DateTimeOffset?> ReadServerDateAsync(string endpoint, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            // No-cache headers ask intermediaries for a fresh response, so the Date header
            // reflects the current time.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            request.Headers.Pragma.ParseAdd("no-cache");
            // Only headers are needed, so the body is never read before the response is disposed.
            using var response = await Http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            return response.Headers.Date;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
