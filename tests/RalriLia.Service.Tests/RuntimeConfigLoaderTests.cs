/*
 * Checks how the runtime config file is loaded. No file yields the shared default instance, and
 * camelCase keys are read with blank, null or zero values replaced by defaults. A file holding
 * JSON null is rejected.
 */
using RalriLia.Contracts.Runtime;

namespace RalriLia.Service.Tests;

public class RuntimeConfigLoaderTests
{
    [Fact]
    public void A_missing_file_gives_the_defaults()
    {
        // A random folder under temp that was never created, so no config file can be found there.
        Assert.Same(RuntimeConfig.Default, RuntimeConfigLoader.LoadFromBaseDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
    }

    [Fact]
    public void A_file_is_read_by_camel_case_names_and_blank_values_fall_back()
    {
        using var environment = new TestEnvironment();
        File.WriteAllText(Path.Combine(environment.Root, "runtime-config.json"),
            """{ "brandName": " ", "vpnProvisionUrl": "http://localhost/enroll", "vpnBootstrapSecret": null, "vpnConnectTimeoutMs": 0 }""");

        var config = RuntimeConfigLoader.LoadFromBaseDirectory(environment.Root);

        Assert.Equal("Vector VPN", config.BrandName);
        Assert.Equal("http://localhost/enroll", config.VpnProvisionUrl);
        Assert.Equal(string.Empty, config.VpnBootstrapSecret);
        // Zero counts as unset, so the default timeout of 15000 ms comes back.
        Assert.Equal(15_000, config.VpnConnectTimeoutMs);
    }

    [Fact]
    public void A_file_of_json_null_is_invalid()
    {
        using var environment = new TestEnvironment();
        var path = Path.Combine(environment.Root, "runtime-config.json");
        File.WriteAllText(path, "null");

        Assert.Throws<InvalidDataException>(() => RuntimeConfigLoader.LoadOptional(path));
    }
}
