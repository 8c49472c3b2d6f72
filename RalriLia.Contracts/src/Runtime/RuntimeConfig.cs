/*
 * Loads runtime settings from an optional runtime-config.json and returns built-in defaults when
 * the file is absent. When the file exists, blank or non-positive fields in it are replaced by
 * those defaults.
 */
using System.Text.Json;

namespace RalriLia.Contracts.Runtime;

public sealed class RuntimeConfig
{
    public string BrandName { get; init; } = "Vector VPN";
    public string VpnProvisionUrl { get; init; } = string.Empty;
    public string VpnBootstrapSecret { get; init; } = string.Empty;
    public int VpnConnectTimeoutMs { get; init; } = 15_000;

    /// <summary>
    /// LoadOptional returns this shared instance as it is when no file exists, and LoadRequired
    /// takes its fallback values from it.
    /// </summary>
    public static RuntimeConfig Default { get; } = new()
    {
        BrandName = "Vector VPN",
        VpnConnectTimeoutMs = 15_000
    };
}

public static class RuntimeConfigLoader
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static RuntimeConfig LoadFromBaseDirectory(string baseDirectory)
    {
        return LoadOptional(Path.Combine(baseDirectory, "runtime-config.json"));
    }

    public static RuntimeConfig LoadOptional(string configPath)
    {
        // Only a missing file falls back to the defaults. A file that exists but is malformed
        // still throws from LoadRequired.
        return File.Exists(configPath)
            ? LoadRequired(configPath)
            : RuntimeConfig.Default;
    }

    public static RuntimeConfig LoadRequired(string configPath)
    {
        var json = File.ReadAllText(configPath);
        var payload = JsonSerializer.Deserialize<RuntimeConfig>(json, JsonOptions)
            ?? throw new InvalidDataException($"Runtime config file '{configPath}' did not deserialize.");

        // Builds a new instance so that null strings from the JSON become empty strings. A timeout
        // of zero or below, such as 0, becomes 15000.
        return new RuntimeConfig
        {
            BrandName = string.IsNullOrWhiteSpace(payload.BrandName) ? RuntimeConfig.Default.BrandName : payload.BrandName,
            VpnProvisionUrl = payload.VpnProvisionUrl ?? string.Empty,
            VpnBootstrapSecret = payload.VpnBootstrapSecret ?? string.Empty,
            VpnConnectTimeoutMs = payload.VpnConnectTimeoutMs > 0 ? payload.VpnConnectTimeoutMs : RuntimeConfig.Default.VpnConnectTimeoutMs
        };
    }
}
