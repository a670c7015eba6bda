namespace Brisaza.Core.Mods;

/// <summary>
/// Reads the files of one mod. Paths are relative to the mod and use forward slashes.
/// </summary>
public interface IModFileProvider
{
    /// <summary>Whether the mod holds the file.</summary>
    /// <param name="path">The file's path inside the mod, e.g. "shaders/2d_cubism_mask.gdshader".</param>
    bool FileExists(string path);

    /// <summary>The file's bytes, or null when the mod does not hold it.</summary>
    /// <param name="path">The file's path inside the mod.</param>
    byte[] ReadFileBinary(string path);
}
