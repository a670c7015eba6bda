using System.Collections.Generic;
using System.Linq;

namespace Brisaza.Core.Mods;

/// <summary>
/// The loaded mods' ids in priority order, set by ModManager.Load.
/// </summary>
public class ModRegistry
{
    private List<string> _lowestFirst = new();

    /// <summary>The game's registry.</summary>
    public static ModRegistry Instance { get; } = new();

    /// <summary>
    /// The mod ids in priority order.
    /// </summary>
    /// <param name="highestFirst">True for the highest-priority mod first, false for the lowest first.</param>
    public IReadOnlyList<string> GetOrderedModIds(bool highestFirst) =>
        highestFirst ? Enumerable.Reverse(_lowestFirst).ToList() : _lowestFirst;

    internal void SetOrder(List<string> lowestFirst) => _lowestFirst = lowestFirst;
}
