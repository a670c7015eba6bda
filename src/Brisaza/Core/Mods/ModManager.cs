/*
 * Loads the mods: each sub-folder of the mods folders given is a mod whose id is the folder's name.
 * Priority: Default lowest, then the others in the order found (the folders given in turn, each
 * one's sub-folders sorted by name), so a mod found later wins over one found earlier. Load sets
 * Instance and the registry's order; loading again replaces both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brisaza.Core.Mods.Resolvers;

namespace Brisaza.Core.Mods;

/// <summary>
/// The loaded mods and the resolvers that read from them.
/// </summary>
public class ModManager
{
    private readonly Dictionary<string, IModInfo> _mods = new();
    private readonly ShaderResolver _shaderResolver;

    private ModManager() => _shaderResolver = new ShaderResolver(this);

    /// <summary>The loaded mods; null until Load is called.</summary>
    public static ModManager Instance { get; private set; }

    /// <summary>The mods by id.</summary>
    public IReadOnlyDictionary<string, IModInfo> Mods => _mods;

    /// <summary>
    /// The resolver of the given type, or null when there is none.
    /// </summary>
    /// <typeparam name="T">The resolver's type (ShaderResolver).</typeparam>
    public T GetResolver<T>() where T : class => _shaderResolver as T;

    /// <summary>
    /// Loads every sub-folder of the given folders as a mod and makes the result the Instance.
    /// </summary>
    /// <param name="modsFolders">Folders whose sub-folders are mods.</param>
    /// <returns>The new Instance.</returns>
    public static ModManager Load(params string[] modsFolders)
    {
        var manager = new ModManager();
        var found = new List<string>();
        foreach (var folder in modsFolders)
        {
            foreach (var dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                string id = Path.GetFileName(dir);
                manager._mods[id] = new ModInfo(new FolderFileProvider(dir));
                found.Add(id);
            }
        }
        // OrderBy is stable: Default moves to the front, the others keep the order found.
        ModRegistry.Instance.SetOrder(found.OrderBy(id => id == "Default" ? 0 : 1).ToList());
        Instance = manager;
        return manager;
    }
}
