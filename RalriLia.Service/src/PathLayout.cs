namespace RalriLia.Service;

/// <summary>
/// Roots come from the ProgramData and ProgramFiles environment variables, which Windows sets.
/// </summary>
internal static class PathLayout
{
    public static string CommonDataDirectory => Path.Combine(Root("ProgramData"), "VectorVpn");
    public static string StateFilePath => Path.Combine(CommonDataDirectory, "state.json");
    public static string InstallationIdPath => Path.Combine(CommonDataDirectory, "installation-id");
    public static string LogFilePath => Path.Combine(CommonDataDirectory, "service.log");
    public static string WireGuardConfigDirectory => Path.Combine(CommonDataDirectory, "wireguard");
    // wireguard.exe names the tunnel and its service after the file.
    public static string WireGuardConfigPath => Path.Combine(WireGuardConfigDirectory, "vector-vpn.conf");
    public static string WireGuardInstallDirectory => Path.Combine(Root("ProgramFiles"), "WireGuard");
    public static string WireGuardExecutablePath => Path.Combine(WireGuardInstallDirectory, "wireguard.exe");
    public static string WgExecutablePath => Path.Combine(WireGuardInstallDirectory, "wg.exe");

    private static string Root(string variable) => Environment.GetEnvironmentVariable(variable) ?? string.Empty;
}
