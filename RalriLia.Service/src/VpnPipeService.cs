/*
 * Runs the service's command loop. A first provisioning attempt starts in the background, and each
 * accepted pipe connection is handed to its own task while the loop opens the next instance. On a
 * connection, each request frame is read and dispatched to the WireGuard controller or the
 * provisioning coordinator, and one response frame is written back. Failures inside a command come
 * back as an Ok false response rather than ending the connection.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Hosting;
using RalriLia.Contracts.Pipes;
using RalriLia.Contracts.Vpn;

namespace RalriLia.Service;

/// <summary>
/// Provisions once at start, then answers VPN commands on the service pipe, one response a request.
/// </summary>
internal sealed class VpnPipeService : BackgroundService
{
    /// <summary>
    /// Also reported in diagnostics, and Program uses it as the Windows service name.
    /// </summary>
    public const string ServiceName = "VectorVpnService";
    private readonly IWireGuardController _controller;
    private readonly IVpnProvisioningCoordinator _coordinator;

    public VpnPipeService(IWireGuardController controller, IVpnProvisioningCoordinator coordinator)
    {
        _controller = controller;
        _coordinator = coordinator;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Not awaited, so the pipe is served while a fresh machine enrolls.
        _ = ProvisionAsync(stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // A fresh server instance is opened per connection, up to the system maximum, so
            // several clients are served at once while the loop waits for the next.
            var pipe = new NamedPipeServerStream(
                RalriLiaPipeConstants.ServicePipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            try
            {
                // Cancellation at stop throws here, and the waiting pipe is disposed before the
                // exception ends ExecuteAsync.
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
            }
            catch
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            // Not awaited: the connection gets its own task, which owns and disposes the pipe.
            _ = ServeClientAsync(pipe, stoppingToken);
        }
    }

    private async Task<VpnCommandResponse> HandleAsync(VpnCommandRequest request, CancellationToken cancellationToken)
    {
        try
        {
            switch (request.Command)
            {
                case VpnCommand.GetStatus:
                    return new VpnCommandResponse { Ok = true, Status = _controller.GetStatus() };
                case VpnCommand.Connect:
                    // Connect ensures provisioning before asking the controller to connect, so a
                    // failed startup attempt is retried here, and any failure becomes the
                    // response's Error.
                    await _coordinator.EnsureProvisionedAsync(cancellationToken).ConfigureAwait(false);
                    return new VpnCommandResponse { Ok = true, Status = _controller.Connect() };
                case VpnCommand.Disconnect:
                    return new VpnCommandResponse { Ok = true, Status = _controller.Disconnect() };
                case VpnCommand.GetDiagnostics:
                    return new VpnCommandResponse
                    {
                        Ok = true,
                        Diagnostics = new VpnDiagnosticsSnapshot
                        {
                            PipeName = RalriLiaPipeConstants.ServicePipeName,
                            ServiceName = ServiceName,
                            ConfigPath = PathLayout.WireGuardConfigPath,
                            ProvisioningMode = _coordinator.ProvisioningMode,
                            WireGuardInstallPath = PathLayout.WireGuardInstallDirectory
                        }
                    };
                default:
                    throw new InvalidOperationException($"Unsupported command '{request.Command}'.");
            }
        }
        catch (Exception ex)
        {
            // Every failure, unsupported commands included, reaches the client as Ok false with
            // the exception message, and the connection stays open.
            return new VpnCommandResponse { Ok = false, Error = ex.Message };
        }
    }

    private async Task ProvisionAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _coordinator.EnsureProvisionedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only logged, so a later Connect tries again.
            ServiceDiagnostics.WriteInfo($"Automatic provisioning failed: {ex.Message}");
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                while (true)
                {
                    var request = await PipeMessageSerializer.ReadAsync<VpnCommandRequest>(pipe, cancellationToken).ConfigureAwait(false);
                    var response = await HandleAsync(request, cancellationToken).ConfigureAwait(false);
                    await PipeMessageSerializer.WriteAsync(pipe, response, cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
                // A client that closes, drops or sends a bad frame ends only its own connection.
            }
        }
    }
}
