namespace RalriLia.Service;

/// <summary>
/// The service's log: one timestamped line a message, appended to a file in the common data directory.
/// </summary>
internal static class ServiceDiagnostics
{
    private static readonly object Sync = new();

    public static void WriteInfo(string message)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(PathLayout.CommonDataDirectory);
            File.AppendAllText(PathLayout.LogFilePath, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        }
    }
}
