/*
 * Exercises the WireGuard controller with ProgramFiles and PATH pointed at the stubs folder for a
 * full connect and disconnect cycle. With an empty ProgramFiles, it shows that connecting fails
 * without an install.
 */
namespace RalriLia.Service.Tests;

public class WireGuardControllerTests
{
    [Fact]
    public void A_tunnel_connects_and_disconnects_through_wireguard_and_sc()
    {
        using var environment = new TestEnvironment(withStandIns: true);
        Directory.CreateDirectory(PathLayout.WireGuardConfigDirectory);
        // The status message is expected to report this Endpoint value.
        File.WriteAllText(PathLayout.WireGuardConfigPath, "[Peer]\nPublicKey = peer-key\nEndpoint = vpn.example.test:51820\n");
        var controller = new WireGuardController();

        var connected = controller.Connect();
        Assert.True(connected.Connected);
        Assert.Equal("running", connected.ServiceState);
        Assert.StartsWith("Tunnel is active. endpoint: vpn.example.test:51820 latest handshake:", controller.GetStatus().Message);
        Assert.Equal("Tunnel disconnected.", controller.Disconnect().Message);

        // A second disconnect is not an error: it reports the state and still carries a transition
        // time.
        var again = controller.Disconnect();
        Assert.False(again.Connected);
        Assert.Equal("Tunnel is already disconnected.", again.Message);
        Assert.NotNull(again.LastTransitionAt);
    }

    [Fact]
    public void Without_wireguard_connect_fails()
    {
        using var environment = new TestEnvironment();

        var error = Assert.Throws<InvalidOperationException>(() => new WireGuardController().Connect());
        Assert.Equal("WireGuard is not installed on this endpoint.", error.Message);
    }
}
