namespace BylinaLauncher.Tests;

internal static class TestDirs
{
    public static string Create()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bylina-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
