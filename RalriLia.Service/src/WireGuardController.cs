/*
 * Drives a WireGuard tunnel that runs as a Windows service. Connect and Disconnect call the
 * WireGuard executable to install or uninstall the tunnel service, then poll sc.exe until the
 * service reaches the expected state. Every public method runs under one lock, so status reads and
 * transitions on this instance never interleave. Status snapshots combine file existence checks,
 * the parsed service state and, while running, an endpoint and handshake summary from wg show.
 * Every external call goes through RunCommand, and failures surface as InvalidOperationException
 * carrying the command output.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using RalriLia.Contracts.Vpn;

namespace RalriLia.Service;

public sealed class WireGuardController : IWireGuardController
{
    private const string TunnelName = "vector-vpn";
    /// <summary>
    /// Queried through sc.exe, while uninstall addresses the tunnel by TunnelName. Both must refer
    /// to the same service, or the state waits will never see the transition they expect.
    /// </summary>
    private const string TunnelServiceName = "WireGuardTunnel$vector-vpn";
    /// <summary>
    /// Applies to each child process and to each state wait. A Connect that reinstalls runs two
    /// waits, so it can spend about 30 seconds polling alone, plus command time.
    /// </summary>
    private const int CommandTimeoutMs = 15000;
    private readonly object _sync = new();

    public VpnStatusSnapshot GetStatus()
    {
        lock (_sync)
        {
            return BuildStatus(null);
        }
    }

    public VpnStatusSnapshot Connect()
    {
        lock (_sync)
        {
            Directory.CreateDirectory(PathLayout.CommonDataDirectory);
            Directory.CreateDirectory(PathLayout.WireGuardConfigDirectory);
            EnsureWireGuardInstalled();
            EnsureConfigPresent();

            // Any state other than Running or Missing (stopped, pending or unknown) is cleared by
            // uninstalling first, so the install below always starts with no service present.
            var state = QueryTunnelServiceState();
            if (state == TunnelServiceState.Running)
            {
                return BuildStatus("Tunnel is already active.");
            }

            if (state != TunnelServiceState.Missing)
            {
                // A service that disappears between the query and this call is tolerated rather
                // than thrown.
                RunWireGuardCommand("/uninstalltunnelservice", TunnelName, ignoreMissingTunnel: true);
                WaitForTunnelState(TunnelServiceState.Missing, CommandTimeoutMs);
            }

            // Install takes the config file path, not the tunnel name.
            RunWireGuardCommand("/installtunnelservice", PathLayout.WireGuardConfigPath);
            WaitForTunnelState(TunnelServiceState.Running, CommandTimeoutMs);

            // Reached only after the wait succeeds, so a timeout throws and leaves the recorded
            // transition time unchanged.
            VpnStateStore.RecordTransition(DateTimeOffset.UtcNow);
            return BuildStatus("Tunnel connected.");
        }
    }

    public VpnStatusSnapshot Disconnect()
    {
        lock (_sync)
        {
            // Disconnect checks only for the executable; a missing config does not block tearing
            // down an existing service.
            EnsureWireGuardInstalled();

            var state = QueryTunnelServiceState();
            if (state == TunnelServiceState.Missing)
            {
                return BuildStatus("Tunnel is already disconnected.");
            }

            RunWireGuardCommand("/uninstalltunnelservice", TunnelName, ignoreMissingTunnel: true);
            WaitForTunnelState(TunnelServiceState.Missing, CommandTimeoutMs);

            VpnStateStore.RecordTransition(DateTimeOffset.UtcNow);
            return BuildStatus("Tunnel disconnected.");
        }
    }

    private static VpnStatusSnapshot BuildStatus(string? overrideMessage)
    {
        // Plain file checks are used instead of the Ensure methods, so a missing install or config
        // shows up in the snapshot rather than as an exception.
        var wireGuardInstalled = File.Exists(PathLayout.WireGuardExecutablePath);
        var provisioningReady = File.Exists(PathLayout.WireGuardConfigPath);
        // Without the WireGuard executable, sc.exe is not queried and the state is reported as
        // Missing.
        var serviceState = wireGuardInstalled ? QueryTunnelServiceState() : TunnelServiceState.Missing;
        var wgSummary = serviceState == TunnelServiceState.Running ? TryGetRuntimeSummary() : null;

        return new VpnStatusSnapshot
        {
            Connected = serviceState == TunnelServiceState.Running,
            LastTransitionAt = VpnStateStore.ReadLastTransitionAt(),
            Message = overrideMessage ?? ComposeMessage(
                wireGuardInstalled,
                provisioningReady,
                serviceState,
                wgSummary),
            ProvisioningReady = provisioningReady,
            TunnelName = TunnelName,
            ConfigPath = PathLayout.WireGuardConfigPath,
            WireGuardInstalled = wireGuardInstalled,
            ServiceState = serviceState.ToString().ToLowerInvariant(),
        };
    }

    private static string ComposeMessage(
        bool wireGuardInstalled,
        bool provisioningReady,
        TunnelServiceState tunnelState,
        string? wgSummary)
    {
        // Checks run in priority order: the install first, then the config, then the service
        // state.
        if (!wireGuardInstalled)
        {
            return "WireGuard is not installed on this endpoint.";
        }

        if (!provisioningReady)
        {
            return $"No tunnel config found at {PathLayout.WireGuardConfigPath}. The service has not completed VPN provisioning yet.";
        }

        // The default arm covers both Missing and Unknown, so either state reports the tunnel as
        // ready to connect.
        return tunnelState switch
        {
            TunnelServiceState.Running => string.IsNullOrWhiteSpace(wgSummary)
                ? "Tunnel is active."
                : $"Tunnel is active. {wgSummary}",
            TunnelServiceState.Stopped => "Tunnel service is installed but not running.",
            TunnelServiceState.Pending => "Tunnel service is transitioning state.",
            _ => "Tunnel config is present and ready to connect.",
        };
    }

    /// <summary>
    /// Returns null when wg is absent, exits nonzero or prints nothing. If neither matching line is
    /// found, the result is an empty string, which ComposeMessage treats like no summary.
    /// </summary>
    private static string? TryGetRuntimeSummary()
    {
        if (!File.Exists(PathLayout.WgExecutablePath))
        {
            return null;
        }

        var result = RunCommand(PathLayout.WgExecutablePath, "show", TunnelName);
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return null;
        }

        var lines = result.StandardOutput
            .Split(Environment.NewLine, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        var endpointLine = lines.FirstOrDefault(line => line.StartsWith("endpoint:", StringComparison.OrdinalIgnoreCase));
        var handshakeLine = lines.FirstOrDefault(line => line.StartsWith("latest handshake:", StringComparison.OrdinalIgnoreCase));

        // Joins the endpoint and handshake lines in that order with one space, skipping whichever
        // is missing.
        return string.Join(" ", new[] { endpointLine, handshakeLine }.Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    private static void EnsureWireGuardInstalled()
    {
        if (!File.Exists(PathLayout.WireGuardExecutablePath))
        {
            throw new InvalidOperationException("WireGuard is not installed on this endpoint.");
        }
    }

    private static void EnsureConfigPresent()
    {
        if (!File.Exists(PathLayout.WireGuardConfigPath))
        {
            throw new InvalidOperationException($"No tunnel config found at {PathLayout.WireGuardConfigPath}. The service has not completed VPN provisioning yet.");
        }
    }

    private static void RunWireGuardCommand(string command, string value, bool ignoreMissingTunnel = false)
    {
        var result = RunCommand(PathLayout.WireGuardExecutablePath, command, value);
        if (result.ExitCode == 0)
        {
            return;
        }

        // The combined text is never empty, so the checks below and the exception message always
        // have content.
        var combined = result.GetCombinedOutput();
        // Output containing "1060" or "not installed" counts as the tunnel already being gone when
        // the caller allows it.
        if (ignoreMissingTunnel &&
            (combined.Contains("1060", StringComparison.OrdinalIgnoreCase) ||
             combined.Contains("not installed", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        throw new InvalidOperationException(combined);
    }

    private static TunnelServiceState QueryTunnelServiceState()
    {
        var result = RunCommand("sc.exe", "query", TunnelServiceName);
        var combined = result.GetCombinedOutput();

        // A nonzero exit whose output contains "1060" means Missing. Any other failure is Unknown,
        // which Connect still handles by uninstalling first.
        if (result.ExitCode != 0)
        {
            return combined.Contains("1060", StringComparison.OrdinalIgnoreCase)
                ? TunnelServiceState.Missing
                : TunnelServiceState.Unknown;
        }

        // Matches sc.exe output such as "STATE : <code> RUNNING", where a numeric code precedes
        // the state name.
        if (Regex.IsMatch(combined, @"STATE\s*:\s*\d+\s+RUNNING", RegexOptions.IgnoreCase))
        {
            return TunnelServiceState.Running;
        }

        if (Regex.IsMatch(combined, @"STATE\s*:\s*\d+\s+STOPPED", RegexOptions.IgnoreCase))
        {
            return TunnelServiceState.Stopped;
        }

        // Start, stop, continue and pause pending all collapse into a single Pending state.
        if (Regex.IsMatch(combined, @"STATE\s*:\s*\d+\s+(START_PENDING|STOP_PENDING|CONTINUE_PENDING|PAUSE_PENDING)", RegexOptions.IgnoreCase))
        {
            return TunnelServiceState.Pending;
        }

        return TunnelServiceState.Unknown;
    }

    private static void WaitForTunnelState(TunnelServiceState expectedState, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // Taken before the loop so the timeout message has an observed state even when the
        // deadline has already passed, for example when timeoutMs is zero or negative.
        var lastState = QueryTunnelServiceState();

        while (DateTime.UtcNow < deadline)
        {
            lastState = QueryTunnelServiceState();
            if (lastState == expectedState)
            {
                return;
            }

            // Polls about every 350 ms. Each query can itself take up to CommandTimeoutMs, so the
            // actual wait can overrun the deadline.
            Thread.Sleep(350);
        }

        throw new InvalidOperationException(
            $"Timed out waiting for WireGuard tunnel service '{TunnelServiceName}' to reach state '{expectedState}', last observed state '{lastState}'.");
    }

    private static CommandResult RunCommand(string fileName, params string[] arguments)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };

        foreach (var argument in arguments)
        {
            // ArgumentList passes each value as a separate argument, so paths containing spaces
            // need no manual quoting.
            process.StartInfo.ArgumentList.Add(argument);
        }

        process.Start();
        // Both streams are read asynchronously before waiting, so a child that fills a redirected
        // pipe cannot stall WaitForExit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        if (!process.WaitForExit(CommandTimeoutMs))
        {
            try
            {
                // Kills the whole process tree so that helpers spawned by the command do not
                // outlive the timeout.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Ignore kill failures and surface the timeout below.
            }

            throw new InvalidOperationException($"Command '{fileName} {string.Join(' ', arguments)}' timed out after {CommandTimeoutMs}ms.");
        }

        // Waits for the readers to drain after exit, so the captured output is complete before the
        // exit code is returned.
        Task.WaitAll(stdoutTask, stderrTask);
        return new CommandResult(process.ExitCode, stdoutTask.Result, stderrTask.Result);
    }

    private sealed record CommandResult(int ExitCode, string StandardOutput, string StandardError)
    {
        /// <summary>
        /// Joins trimmed stdout and stderr with a space. If both are blank, a fixed failure text is
        /// returned.
        /// </summary>
        public string GetCombinedOutput()
        {
            var builder = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(StandardOutput))
            {
                builder.Append(StandardOutput.Trim());
            }

            if (!string.IsNullOrWhiteSpace(StandardError))
            {
                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(StandardError.Trim());
            }

            return builder.Length > 0 ? builder.ToString() : "WireGuard command failed without output.";
        }
    }

    /// <summary>
    /// ToString of these members becomes the snapshot's ServiceState after lowercasing.
    /// </summary>
    private enum TunnelServiceState
    {
        Missing,
        Stopped,
        Running,
        Pending,
        Unknown,
    }
}
