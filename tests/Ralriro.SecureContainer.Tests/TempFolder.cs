namespace Ralriro.SecureContainer.Tests;

/// <summary>
/// A fresh folder per test class instance, deleted afterwards.
/// </summary>
public abstract class TempFolder : IDisposable
{
    protected string Folder { get; } = Directory.CreateTempSubdirectory("ralriro-test-").FullName;

    protected string PathOf(string name) => Path.Combine(Folder, name);

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
