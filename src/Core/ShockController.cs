using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OmniShock.Core;

/// <summary>
/// The names equal the config sections that hold each provider's URL and credentials.
/// </summary>
internal enum ShockProvider
{
    PiShock,
    OpenShock
}

internal sealed class ShockConnection(ShockProvider provider, string baseUrl, string apiKey, string deviceId)
{
    internal ShockProvider Provider { get; } = provider;
    internal string BaseUrl { get; } = baseUrl;
    internal string ApiKey { get; } = apiKey;
    internal string DeviceId { get; } = deviceId;
}

internal enum ShockOutcome
{
    Sent,
    Rejected,
    Busy,
    Cooldown,
    NotConfigured,
    DryRun
}

/// <summary>
/// Sends one shock at a time to the selected provider. A request is dropped, not queued, while another is in
/// flight or within the cooldown of the last accepted one.
/// </summary>
internal sealed class ShockController : IDisposable
{
    private readonly HttpClient _http = new();
    private int _inFlight;
    private long? _lastAccepted;

    /// <summary>
    /// Network errors and cancellation surface to the caller; a non-success status is Rejected.
    /// </summary>
    internal async Task<ShockOutcome> SendAsync(ShockConnection connection, int intensity, int durationMs,
        string agentName, int maximum, double cooldownSeconds, bool dryRun, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(connection.ApiKey) || string.IsNullOrWhiteSpace(connection.DeviceId)
            || string.IsNullOrWhiteSpace(connection.BaseUrl))
            return ShockOutcome.NotConfigured;
        // The retired dry-run flag sends nothing.
        if (dryRun) return ShockOutcome.DryRun;
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return ShockOutcome.Busy;
        try
        {
            long now = Stopwatch.GetTimestamp();
            if (now - _lastAccepted < cooldownSeconds * Stopwatch.Frequency) return ShockOutcome.Cooldown;
            _lastAccepted = now;
            intensity = Math.Clamp(intensity, 1, Math.Clamp(maximum, 1, 100));
            using var request = Build(connection, intensity, durationMs, agentName);
            using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? ShockOutcome.Sent : ShockOutcome.Rejected;
        }
        finally
        {
            Volatile.Write(ref _inFlight, 0);
        }
    }

    /// <summary>
    /// Every provider other than PiShock takes the OpenShock request, as ModSettings.Connection does.
    /// </summary>
    private static HttpRequestMessage Build(ShockConnection connection, int intensity, int durationMs, string agentName)
    {
        string baseUrl = connection.BaseUrl.Trim().TrimEnd('/');
        string deviceId = connection.DeviceId.Trim();
        bool piShock = connection.Provider == ShockProvider.PiShock;
        var request = new HttpRequestMessage(HttpMethod.Post, piShock
            ? $"{baseUrl}/Shockers/{Uri.EscapeDataString(deviceId)}"
            : $"{baseUrl}/2/shockers/control");
        request.Headers.Add(piShock ? "X-PiShock-Api-Key" : "OpenShockToken", connection.ApiKey.Trim());
        string body = piShock
            ? $"{{\"Operation\":0,\"Intensity\":{intensity},\"Duration\":{durationMs},\"AgentName\":{Json(agentName)}}}"
            : $"{{\"shocks\":[{{\"id\":{Json(deviceId)},\"type\":\"Shock\",\"intensity\":{intensity},\"duration\":{durationMs},\"exclusive\":true}}],\"customName\":{Json(agentName)}}}";
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return request;
    }

    private static string Json(string value)
    {
        var text = new StringBuilder("\"");
        foreach (char c in value)
        {
            if (c is '"' or '\\') text.Append('\\').Append(c);
            else if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4"));
            else text.Append(c);
        }
        return text.Append('"').ToString();
    }

    public void Dispose() => _http.Dispose();
}
