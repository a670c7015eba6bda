/*
 * Does the engine's part for the tests as the example does: a root Window with the game's
 * /root/EventController, the mods loaded from mods/ and stubs/mods/, and a Control of 800x600 to
 * hold a model. Frames sleep about 16 ms each, since CubismModelNode takes its time step from the
 * real clock. Tests run one at a time: the mods and the console are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brisaza.Core.Mods;
using Brisaza.Core.UI.Event;
using Brisaza.Live2D.Cubism.Framework;
using Brisaza.Live2D.Cubism.Services;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brisaza.Live2D.Tests;

/// <summary>
/// A root Window, its event controller, the mods and a parent Control, as the game has them.
/// </summary>
internal sealed class TestScene : IDisposable
{
    /// <summary>The sample model's path inside the Sample mod.</summary>
    public const string SampleModel = "models/sample/sample.model3.json";

    /// <summary>The repository's root folder.</summary>
    public static string RepoRoot { get; } = FindRepoRoot();

    public Window Root { get; } = new() { Name = "root", Size = new Vector2I(1280, 720) };
    public SceneEventController Events { get; } = new() { Name = "EventController" };
    public Control Parent { get; } = new() { Name = "Parent", Size = new Vector2(800, 600) };

    /// <summary>
    /// Builds the scene and loads the mods of the repository plus the extra mods folders given.
    /// </summary>
    public TestScene(params string[] extraModFolders)
    {
        ModManager.Load(new[] { Path.Combine(RepoRoot, "mods"), Path.Combine(RepoRoot, "stubs", "mods") }
            .Concat(extraModFolders).ToArray());
        Root.AddChild(Events);
        Root.AddChild(Parent);
    }

    /// <summary>
    /// Creates a model under the parent Control through Live2DService; the sample by default.
    /// </summary>
    public CubismModelNode Load(Live2DModelConfig config = null) =>
        Live2DService.CreateModel(Parent, config ?? new Live2DModelConfig { ModelPath = SampleModel, NodeName = "Model" });

    /// <summary>
    /// Runs frames as the engine would: a short real pause, then the controller's _Process.
    /// </summary>
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Thread.Sleep(16);
            Events._Process(0.016);
        }
    }

    /// <summary>
    /// The node's children of type T, in order.
    /// </summary>
    public static List<T> Children<T>(Node node) =>
        Enumerable.Range(0, node.GetChildCount()).Select(node.GetChild).OfType<T>().ToList();

    /// <summary>
    /// Everything the logger printed while the action ran.
    /// </summary>
    public static string CaptureLog(Action action)
    {
        var writer = new StringWriter();
        TextWriter output = Console.Out, error = Console.Error;
        Console.SetOut(writer);
        Console.SetError(writer);
        try { action(); }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
        return writer.ToString();
    }

    /// <summary>
    /// A new mods folder holding one mod, a copy of the Sample mod with the given files written
    /// over it; returns the mods folder.
    /// </summary>
    public static string CopySample(string modId, params (string Path, string Text)[] files)
    {
        string modsRoot = Directory.CreateTempSubdirectory("mods").FullName;
        string source = Path.Combine(RepoRoot, "stubs", "mods", "Sample");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(modsRoot, modId, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        foreach (var (path, text) in files)
        {
            string target = Path.Combine(modsRoot, modId, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, text);
        }
        return modsRoot;
    }

    /// <summary>
    /// Frees the root, which takes every model out of the tree.
    /// </summary>
    public void Dispose() => Root.QueueFree();

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Brisaza.Live2D.slnx"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("Brisaza.Live2D.slnx not found above the tests");
    }
}
