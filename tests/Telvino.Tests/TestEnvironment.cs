using System.Runtime.CompilerServices;

namespace Telvino.Tests;

/// <summary>
/// Points the test run's home, application-data and temp folders at a fresh temp folder, so the
/// code under test never writes into the user's own %APPDATA% or temp folder.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; }

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Directory.CreateTempSubdirectory("telvino-tests-").FullName;
        foreach (var (name, folder) in new[] { ("HOME", "home"), ("XDG_CONFIG_HOME", "home/.config"), ("TMPDIR", "tmp/t") })
        {
            var path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(name, path);
        }
    }
}
