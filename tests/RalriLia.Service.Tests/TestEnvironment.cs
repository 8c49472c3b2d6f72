[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriLia.Service.Tests;

/// <summary>
/// Points ProgramData at a fresh folder for one test, and ProgramFiles and the PATH at stubs/ or,
/// without the stand-ins, ProgramFiles at an empty folder.
/// </summary>
internal sealed class TestEnvironment : IDisposable
{
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public TestEnvironment(bool withStandIns = false)
    {
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
        Environment.SetEnvironmentVariable("ProgramFiles", withStandIns ? stubs : Path.Combine(Root, "ProgramFiles"));
        Environment.SetEnvironmentVariable("PATH", withStandIns ? $"{stubs}{Path.PathSeparator}{_path}" : _path);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("ralrilia-").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(Root, recursive: true);
    }
}
