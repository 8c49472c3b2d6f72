/*
 * Drives the provisioning coordinator against a local HTTP enrollment server inside an isolated
 * ProgramData folder. It checks that enrollment runs once and stores the returned config, and that
 * an existing config bypasses the backend. It also checks that a missing URL or a bad reply fails
 * without writing a config.
 */
using RalriLia.Contracts.Runtime;

namespace RalriLia.Service.Tests;

public class AutomaticProvisioningCoordinatorTests
{
    /// <summary>
    /// Each coordinator gets the given URL and a fixed bootstrap secret, which the first test
    /// expects to find in the request body.
    /// </summary>
    private static AutomaticProvisioningCoordinator Coordinator(string url) =>
        new(new RuntimeConfig { VpnProvisionUrl = url, VpnBootstrapSecret = "bootstrap-secret" });

    [Fact]
    public async Task A_fresh_machine_enrolls_once_and_saves_its_config()
    {
        using var environment = new TestEnvironment();
        using var server = new EnrollmentServer(200, """{ "peerName": "peer-7", "configText": "[Interface]\nAddress = 10.66.0.2/32" }""");
        using var coordinator = Coordinator(server.Url);

        await coordinator.EnsureProvisionedAsync(CancellationToken.None);
        // The second call must not post again, and the server counts exactly one request.
        await coordinator.EnsureProvisionedAsync(CancellationToken.None);

        Assert.Equal(1, server.Requests);
        Assert.Equal("[Interface]\nAddress = 10.66.0.2/32", File.ReadAllText(PathLayout.WireGuardConfigPath));
        // The request body carries the saved installation id and the secret under camelCase names.
        Assert.Contains($"\"installationId\":\"{File.ReadAllText(PathLayout.InstallationIdPath)}\"", server.LastBody);
        Assert.Contains("\"bootstrapSecret\":\"bootstrap-secret\"", server.LastBody);
        Assert.Contains("using peer 'peer-7'", File.ReadAllText(PathLayout.LogFilePath));
    }

    [Fact]
    public async Task An_existing_config_is_kept_without_asking_the_backend()
    {
        using var environment = new TestEnvironment();
        Directory.CreateDirectory(PathLayout.WireGuardConfigDirectory);
        File.WriteAllText(PathLayout.WireGuardConfigPath, "existing");
        // The default config has no provisioning URL, so passing shows that the existing file
        // short-circuits enrollment.
        using var coordinator = new AutomaticProvisioningCoordinator(RuntimeConfig.Default);

        await coordinator.EnsureProvisionedAsync(CancellationToken.None);

        Assert.Equal("existing", File.ReadAllText(PathLayout.WireGuardConfigPath));
    }

    [Fact]
    public async Task Enrollment_without_a_url_is_not_configured()
    {
        using var environment = new TestEnvironment();
        using var coordinator = Coordinator(string.Empty);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.EnsureProvisionedAsync(CancellationToken.None));
        Assert.Equal("VPN provisioning URL is not configured for the service.", error.Message);
    }

    /// <summary>
    /// An empty body, JSON null and a blank configText all give the same empty-config error, while
    /// a 401 wraps the HTTP failure's message. None of these cases may leave a config file.
    /// </summary>
    [Theory]
    [InlineData(200, "", "Provisioning backend returned an empty WireGuard config.")]
    [InlineData(200, "null", "Provisioning backend returned an empty WireGuard config.")]
    [InlineData(200, """{ "configText": " " }""", "Provisioning backend returned an empty WireGuard config.")]
    [InlineData(401, "", "Provisioning request failed: Response status code does not indicate success: 401 (Unauthorized).")]
    public async Task A_failed_enrollment_writes_no_config(int status, string body, string expectedError)
    {
        using var environment = new TestEnvironment();
        using var server = new EnrollmentServer(status, body);
        using var coordinator = Coordinator(server.Url);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.EnsureProvisionedAsync(CancellationToken.None));

        Assert.Equal(expectedError, error.Message);
        Assert.False(File.Exists(PathLayout.WireGuardConfigPath));
    }
}
