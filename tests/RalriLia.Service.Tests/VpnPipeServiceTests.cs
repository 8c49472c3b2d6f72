/*
 * Runs the real pipe service in an isolated environment with no WireGuard install and no
 * provisioning URL, and talks to it over the named pipe as a client would. It shows that a failed
 * command and a closed connection leave the service answering.
 */
using System.IO.Pipes;
using RalriLia.Contracts.Pipes;
using RalriLia.Contracts.Runtime;
using RalriLia.Contracts.Vpn;

namespace RalriLia.Service.Tests;

public class VpnPipeServiceTests
{
    [Fact]
    public async Task The_service_answers_on_its_pipe_after_a_failed_request_and_a_dropped_client()
    {
        using var environment = new TestEnvironment();
        // The default runtime config has no provisioning URL, so Connect is expected to fail at
        // provisioning.
        using var coordinator = new AutomaticProvisioningCoordinator(RuntimeConfig.Default);
        using var service = new VpnPipeService(new WireGuardController(), coordinator);
        await service.StartAsync(CancellationToken.None);

        await using (var first = await ConnectAsync())
        {
            var connect = await SendAsync(first, VpnCommand.Connect);
            Assert.False(connect.Ok);
            Assert.Equal("VPN provisioning URL is not configured for the service.", connect.Error);

            // This uses the same connection after a failure, because the error response did not
            // close it.
            var status = await SendAsync(first, VpnCommand.GetStatus);
            Assert.True(status.Ok);
            Assert.False(status.Status!.WireGuardInstalled);
            Assert.Equal("WireGuard is not installed on this endpoint.", status.Status.Message);
        }

        // A new client, after the first one was disposed, shows that the accept loop kept going.
        await using var second = await ConnectAsync();
        var diagnostics = await SendAsync(second, VpnCommand.GetDiagnostics);
        Assert.True(diagnostics.Ok);
        Assert.Equal(PathLayout.WireGuardConfigPath, diagnostics.Diagnostics!.ConfigPath);
        Assert.Equal("http-bootstrap", diagnostics.Diagnostics.ProvisioningMode);

        await service.StopAsync(CancellationToken.None);
    }

    private static async Task<NamedPipeClientStream> ConnectAsync()
    {
        var pipe = new NamedPipeClientStream(".", RalriLiaPipeConstants.ServicePipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(RalriLiaPipeConstants.DefaultTimeoutMs);
        return pipe;
    }

    /// <summary>
    /// One framed request is sent, then one framed response is read, matching the service's
    /// exchange order.
    /// </summary>
    private static async Task<VpnCommandResponse> SendAsync(Stream pipe, VpnCommand command)
    {
        await PipeMessageSerializer.WriteAsync(pipe, new VpnCommandRequest { Command = command });
        return await PipeMessageSerializer.ReadAsync<VpnCommandResponse>(pipe);
    }
}
