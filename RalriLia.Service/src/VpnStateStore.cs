/*
 * Keeps the last transition timestamp as indented JSON in a state file. Reading yields null when
 * the file is absent, unreadable or unparsable. Recording creates the data directory first, then
 * overwrites the file with one UTC round-trip value.
 */
using System.Text.Json;

namespace RalriLia.Service;

internal static class VpnStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string? ReadLastTransitionAt()
    {
        if (!File.Exists(PathLayout.StateFilePath))
        {
            return null;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(PathLayout.StateFilePath), JsonOptions);
            return stored?.LastTransitionAt;
        }
        catch
        {
            // Malformed JSON and I/O errors are swallowed here, so callers only ever see a missing
            // value.
            return null;
        }
    }

    public static void RecordTransition(DateTimeOffset transitionAt)
    {
        Directory.CreateDirectory(PathLayout.CommonDataDirectory);
        var stored = new StoredState
        {
            LastTransitionAt = transitionAt.UtcDateTime.ToString("O")
        };

        File.WriteAllText(PathLayout.StateFilePath, JsonSerializer.Serialize(stored, JsonOptions));
    }

    private sealed class StoredState
    {
        public string? LastTransitionAt { get; init; }
    }
}
