namespace Brisaza.Core.Mods;

/// <summary>
/// A mod loaded from a folder: its files.
/// </summary>
public class ModInfo : IModInfo
{
    /// <summary>Creates a mod.</summary>
    /// <param name="fileProvider">Reads the mod's files.</param>
    public ModInfo(IModFileProvider fileProvider) => FileProvider = fileProvider;

    /// <inheritdoc />
    public IModFileProvider FileProvider { get; }
}
