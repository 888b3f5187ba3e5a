/*
 * Gives each test its own directory under the system temp folder and deletes it, with its
 * contents, on disposal.
 */
namespace mitaTor.Tests;

/// <summary>Katalog tymczasowy usuwany po teście.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// The Path initializer runs before this body, so the directory is created under its final
    /// name.
    /// </summary>
    public TempDir() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mitaTor-tests", Guid.NewGuid().ToString("N"));

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // An IOException during deletion is ignored so that teardown does not fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
