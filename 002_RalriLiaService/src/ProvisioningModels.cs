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
