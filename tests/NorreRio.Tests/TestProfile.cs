using System.Runtime.CompilerServices;

namespace NorreRio.Tests;

/// <summary>
/// Points the per-user folders at a temporary folder before any test runs, so that no test reads
/// or writes the real user profile.
/// </summary>
internal static class TestProfile
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "NorreRio.Tests." + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Folder, ".config"));
        Environment.SetEnvironmentVariable("HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, ".config"));
    }
}
