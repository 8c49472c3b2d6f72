/*
 * Declares a cancellable asynchronous provisioning step and exposes a provisioning-mode string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RalriLia.Service;

public interface IVpnProvisioningCoordinator
{
    string ProvisioningMode { get; }

    Task EnsureProvisionedAsync(CancellationToken cancellationToken);
}
