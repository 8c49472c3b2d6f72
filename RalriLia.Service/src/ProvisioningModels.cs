/*
 * Declares the enrollment contracts: a request carrying a bootstrap secret, installation ID and
 * device metadata goes to the API client, and the response may carry configuration text of the
 * kind the storage interface writes.
 */
namespace RalriLia.Service;

/// <summary>
/// Returns null when enrollment yields no response.
/// </summary>
internal interface IProvisioningApiClient
{
    Task<ProvisioningEnrollmentResponse?> EnrollAsync(ProvisioningEnrollmentRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Local storage for the installation identity and tunnel configuration.
/// </summary>
internal interface IProvisioningStorage
{
    void EnsureDirectories();

    bool ConfigExists();

    string GetOrCreateInstallationId();

    void WriteConfig(string configText);
}

internal sealed class ProvisioningEnrollmentRequest
{
    /// <summary>
    /// Every string property defaults to empty, so an unset value is empty rather than null.
    /// </summary>
    public string BootstrapSecret { get; init; } = string.Empty;
    public string InstallationId { get; init; } = string.Empty;
    public ProvisioningDeviceMetadata Device { get; init; } = new();
}

internal sealed class ProvisioningDeviceMetadata
{
    public string Hostname { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string OsVersion { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
}

internal sealed class ProvisioningEnrollmentResponse
{
    /// <summary>
    /// Both members are nullable, so even a non-null response can lack config text or a peer name.
    /// </summary>
    public string? ConfigText { get; init; }
    public string? PeerName { get; init; }
}
