[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriLia.Service.Tests;

/// <summary>
/// Points ProgramData at a fresh folder and ProgramFiles at the given one (an empty folder by default) for one test.
/// </summary>
internal sealed class TestEnvironment : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("ralrilia-").FullName;

    public TestEnvironment(string? programFiles = null)
    {
        Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
        Environment.SetEnvironmentVariable("ProgramFiles", programFiles ?? Path.Combine(Root, "ProgramFiles"));
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
