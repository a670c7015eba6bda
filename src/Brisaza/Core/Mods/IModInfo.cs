namespace Brisaza.Core.Mods;

/// <summary>
/// A loaded mod.
/// </summary>
public interface IModInfo
{
    /// <summary>Reads the mod's files.</summary>
    IModFileProvider FileProvider { get; }
}
