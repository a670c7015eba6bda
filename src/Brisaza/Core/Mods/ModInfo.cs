namespace Brisaza.Core.Mods;

/// <summary>
/// A mod loaded from a folder: its id and its files.
/// </summary>
public class ModInfo : IModInfo
{
    /// <summary>Creates a mod.</summary>
    /// <param name="id">The mod's id, its folder's name.</param>
    /// <param name="fileProvider">Reads the mod's files.</param>
    public ModInfo(string id, IModFileProvider fileProvider)
    {
        Id = id;
        FileProvider = fileProvider;
    }

    /// <summary>The mod's id.</summary>
    public string Id { get; }

    /// <inheritdoc />
    public IModFileProvider FileProvider { get; }
}
