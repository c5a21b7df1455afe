namespace Zenrevio.Tests.Infrastructure;

/// <summary>A folder under the system temp path, removed with its content on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        // A GUID in the name keeps parallel tests from sharing a folder.
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenrevio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public string WriteFile(string relativePath, int bytes)
    {
        var path = Combine(relativePath);
        // Parent folders are created so nested relative paths can be written directly.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    public void Dispose()
    {
        // An IOException during cleanup is ignored, so a file still held open leaves the folder
        // behind instead of failing the test.
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
