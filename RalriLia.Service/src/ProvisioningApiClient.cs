/*
 * Posts an enrollment request as web-style JSON, with camelCase names, to the configured
 * provisioning URL. It turns the reply into an enrollment response, or into null when there is
 * none.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RalriLia.Contracts.Runtime;

namespace RalriLia.Service;

internal sealed class ProvisioningApiClient : IProvisioningApiClient, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly RuntimeConfig _runtimeConfig;
    /// <summary>
    /// One client is reused for every enrollment and released in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public ProvisioningApiClient(RuntimeConfig runtimeConfig)
    {
        _runtimeConfig = runtimeConfig;
    }

    public async Task<ProvisioningEnrollmentResponse?> EnrollAsync(ProvisioningEnrollmentRequest request, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(_runtimeConfig.VpnProvisionUrl, request, JsonOptions, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // No body and JSON null both mean that enrollment yielded no response.
        return string.IsNullOrWhiteSpace(body)
            ? null
            : JsonSerializer.Deserialize<ProvisioningEnrollmentResponse>(body, JsonOptions);
    }

    public void Dispose() => _httpClient.Dispose();
}
