/*
 * Provisions a VPN configuration once per installation by enrolling with an HTTP backend and
 * saving the returned config text to storage. EnsureProvisionedAsync checks storage first, then
 * takes a single-slot semaphore and checks again, so concurrent callers trigger at most one
 * enrollment. Enrollment checks the required settings, builds a request from the stored or newly
 * created installation id and local machine details, and turns unexpected client errors into
 * InvalidOperationException. Dispose releases the semaphore and the API client if that client is
 * disposable.
 */
using System.Reflection;
using RalriLia.Contracts.Runtime;

namespace RalriLia.Service;

internal sealed class AutomaticProvisioningCoordinator : IVpnProvisioningCoordinator, IDisposable
{
    private readonly RuntimeConfig _runtimeConfig;
    private readonly IProvisioningApiClient _apiClient;
    private readonly IProvisioningStorage _storage;
    /// <summary>
    /// One permit, so only one caller at a time can run the enrollment section.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    private bool _disposed;

    public AutomaticProvisioningCoordinator(RuntimeConfig runtimeConfig)
        : this(runtimeConfig, new ProvisioningApiClient(runtimeConfig), new FileProvisioningStorage())
    {
    }

    /// <summary>
    /// Takes the API client and storage as parameters; the public constructor passes in default
    /// implementations.
    /// </summary>
    internal AutomaticProvisioningCoordinator(
        RuntimeConfig runtimeConfig,
        IProvisioningApiClient apiClient,
        IProvisioningStorage storage)
    {
        _runtimeConfig = runtimeConfig;
        _apiClient = apiClient;
        _storage = storage;
    }

    public string ProvisioningMode => "http-bootstrap";

    public async Task EnsureProvisionedAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        _storage.EnsureDirectories();
        // Fast path without the lock once a config has been written.
        if (_storage.ConfigExists())
        {
            return;
        }

        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after taking the lock, because another caller may have written the
            // config while this one waited.
            if (_storage.ConfigExists())
            {
                return;
            }

            EnsureConfigured();
            var installationId = _storage.GetOrCreateInstallationId();
            var response = await EnrollAsync(installationId, cancellationToken).ConfigureAwait(false);
            // A null response and blank config text both fail before anything is written, so the
            // next call enrolls again.
            if (string.IsNullOrWhiteSpace(response?.ConfigText))
            {
                throw new InvalidOperationException("Provisioning backend returned an empty WireGuard config.");
            }

            _storage.WriteConfig(response.ConfigText);
            ServiceDiagnostics.WriteInfo(
                $"Provisioned WireGuard config for installation '{installationId}' using peer '{response.PeerName}'.");
        }
        finally
        {
            _sync.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _sync.Dispose();
        if (_apiClient is IDisposable disposable)
        {
            disposable.Dispose();
        }

        // Set only after disposing, so repeated Dispose calls do nothing.
        _disposed = true;
    }

    private async Task<ProvisioningEnrollmentResponse?> EnrollAsync(string installationId, CancellationToken cancellationToken)
    {
        var request = new ProvisioningEnrollmentRequest
        {
            BootstrapSecret = _runtimeConfig.VpnBootstrapSecret,
            InstallationId = installationId,
            Device = new ProvisioningDeviceMetadata
            {
                Hostname = Environment.MachineName,
                MachineName = Environment.MachineName,
                OsVersion = Environment.OSVersion.VersionString,
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown"
            }
        };

        // Cancellation and InvalidOperationException pass through unchanged; any other exception
        // becomes an InvalidOperationException with the original as inner exception, so callers
        // handle failures as that type.
        try
        {
            return await _apiClient.EnrollAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Provisioning request failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Runs only when no config exists yet, so an already provisioned service does not need these
    /// settings.
    /// </summary>
    private void EnsureConfigured()
    {
        if (string.IsNullOrWhiteSpace(_runtimeConfig.VpnProvisionUrl))
        {
            throw new InvalidOperationException("VPN provisioning URL is not configured for the service.");
        }

        if (string.IsNullOrWhiteSpace(_runtimeConfig.VpnBootstrapSecret))
        {
            throw new InvalidOperationException("VPN bootstrap secret is not configured for the service.");
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
