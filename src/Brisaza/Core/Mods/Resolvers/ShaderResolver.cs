using System.Text;
using Godot;

namespace Brisaza.Core.Mods.Resolvers;

/// <summary>
/// Finds shaders in the mods' shaders/ folders.
/// </summary>
public class ShaderResolver
{
    private readonly ModManager _manager;

    /// <summary>Resolves shaders from the given manager's mods.</summary>
    /// <param name="manager">The loaded mods.</param>
    public ShaderResolver(ModManager manager) => _manager = manager;

    /// <summary>
    /// A shader made from shaders/&lt;name&gt;.gdshader of the highest-priority mod that holds it.
    /// </summary>
    /// <param name="name">The shader's name without the extension.</param>
    /// <returns>The shader, or null when no mod holds it.</returns>
    public Shader Resolve(string name)
    {
        string path = $"shaders/{name}.gdshader";
        foreach (var id in ModRegistry.Instance.GetOrderedModIds(true))
        {
            var provider = _manager.Mods[id].FileProvider;
            if (provider.FileExists(path))
                return new Shader { Code = Encoding.UTF8.GetString(provider.ReadFileBinary(path)) };
        }
        return null;
    }
}
