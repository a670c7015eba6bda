using System.IO;

namespace Brisaza.Core.Mods;

/// <summary>
/// Reads a mod's files from its folder on disk.
/// </summary>
public class FolderFileProvider : IModFileProvider
{
    private readonly string _folder;

    /// <summary>Reads files under the given folder.</summary>
    /// <param name="folder">The mod's folder.</param>
    public FolderFileProvider(string folder) => _folder = folder;

    /// <inheritdoc />
    public bool FileExists(string path) => File.Exists(Path.Combine(_folder, path));

    /// <inheritdoc />
    public byte[] ReadFileBinary(string path) => FileExists(path) ? File.ReadAllBytes(Path.Combine(_folder, path)) : null;
}
