/*
 * Message shapes for the pipe. A VpnCommandRequest names one command, and a VpnCommandResponse
 * carries an Ok flag, an error text, and a status or diagnostics snapshot when one is present.
 */
namespace RalriLia.Contracts.Vpn;

/// <summary>
/// The serializer options have no enum converter, so each value is sent as its integer (GetStatus 0
/// through GetDiagnostics 3). Reordering these members therefore changes the wire format.
/// </summary>
public enum VpnCommand
{
    GetStatus,
    Connect,
    Disconnect,
    GetDiagnostics
}

public sealed class VpnCommandRequest
{
    public VpnCommand Command { get; init; }
}

public sealed class VpnStatusSnapshot
{
    public bool Connected { get; init; }
    public string Mode { get; init; } = "windows-service";
    public string Message { get; init; } = string.Empty;
    public string TunnelName { get; init; } = string.Empty;
    public string ConfigPath { get; init; } = string.Empty;
    public string ServiceState { get; init; } = string.Empty;
    /// <summary>
    /// Kept as a nullable string, and nothing here parses it as a time.
    /// </summary>
    public string? LastTransitionAt { get; init; }
    public bool ProvisioningReady { get; init; }
    public bool WireGuardInstalled { get; init; }
}

public sealed class VpnDiagnosticsSnapshot
{
    public string PipeName { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public string ConfigPath { get; init; } = string.Empty;
    public string ProvisioningMode { get; init; } = string.Empty;
    public string WireGuardInstallPath { get; init; } = string.Empty;
}

public sealed class VpnCommandResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Both snapshots are nullable, so a response can carry either one, both or neither.
    /// </summary>
    public VpnStatusSnapshot? Status { get; init; }
    public VpnDiagnosticsSnapshot? Diagnostics { get; init; }
}
