/*
 * Checks how Live2DService builds models from the mods: which mod a model file comes from, the
 * error when no mod has it, which shader each drawable gets, and the order update listeners run
 * in. Each test builds a TestScene, which loads the mods, then loads a model and inspects the
 * node's children. ShaderName maps a mesh's material back to a Default shader file, so the
 * expected shader lists can be plain names.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brisaza.Core.Mods;
using Brisaza.Core.UI.Event;
using Brisaza.Live2D.Cubism.Services;
using Godot;
using Xunit;

namespace Brisaza.Live2D.Tests;

public class ServicesTests
{
    private static readonly string Shaders = Path.Combine(TestScene.RepoRoot, "mods", "Default", "shaders");

    // The sample's drawables 0..13 (see the comments in sample.moc3).
    private static readonly string[] SampleShaders =
    [
        "norm_mix", "norm_mix", "norm_mix", "norm_mix", "norm_mix", "norm_mix", "norm_mix",
        "norm_add", "mask_mix", "mask_mix_inv", "norm_mix", "norm_mix", "norm_mix", "norm_mul"
    ];

    [Fact]
    public void NamedModOrElseHighestPriorityModHoldingTheFileIsLoaded()
    {
        string moc = File.ReadAllText(Path.Combine(TestScene.RepoRoot, "stubs/mods/Sample/models/sample/sample.moc3"));
        // Adds a ParamExtra line after the ParamHairFront line (Multiline lets ^ and $ match each
        // line), so the copy has one more parameter than the sample.
        string extra = Regex.Replace(moc, @"(^parameter ParamHairFront .*$)", "$1\nparameter ParamExtra 0 1 0", RegexOptions.Multiline);
        // The Copy mod is passed as an extra folder, after the repository's mods folders.
        using var scene = new TestScene(TestScene.CopySample("Copy", ("models/sample/sample.moc3", extra)));

        var walked = scene.Load();
        var named = scene.Load(new Live2DModelConfig { ModelPath = TestScene.SampleModel, NodeName = "Named", ModId = "Sample" });

        // Without a ModId the Copy mod's file, with 10 parameters, is loaded. Naming "Sample"
        // gives its 9.
        Assert.Equal(10, walked.Parameters.Length);
        Assert.Equal(9, named.Parameters.Length);

        // Loading again on the same node swaps its meshes for the new model's.
        walked.LoadModelFromMod(TestScene.SampleModel, "Sample");
        Assert.Equal(9, walked.Parameters.Length);
        // There are 14 meshes, one per sample drawable, so the first model's meshes are not kept
        // next to the new ones.
        Assert.Equal(14, TestScene.Children<MeshInstance2D>(walked).Count);
    }

    [Fact]
    public void PathThatNoModHoldsLogsAnErrorAndLoadsNothing()
    {
        using var scene = new TestScene();
        Brisaza.Live2D.Cubism.Framework.CubismModelNode node = null;

        string log = TestScene.CaptureLog(() => node = scene.Load(new Live2DModelConfig { ModelPath = "models/none.model3.json", NodeName = "None" }));

        Assert.Contains("[Error] [LIVE2D] LoadModelFromMod: file 'models/none.model3.json' not found in any mod", log);
        // A node is still returned, but it is empty.
        Assert.Empty(node.Parameters);
        Assert.Equal(0, node.GetChildCount());
    }

    [Fact]
    public void EachDrawableGetsTheShaderOfItsBlendAndMaskFromTheMods()
    {
        using var scene = new TestScene();
        var node = scene.Load();

        // Mesh children come in drawable order. Mask meshes sit under SubViewport children
        // instead, and only one is expected here.
        Assert.Equal(SampleShaders, TestScene.Children<MeshInstance2D>(node).Select(ShaderName));
        var maskMeshes = TestScene.Children<SubViewport>(node).SelectMany(TestScene.Children<MeshInstance2D>).ToList();
        Assert.Single(maskMeshes);
        Assert.Equal("mask", ShaderName(maskMeshes[0]));
    }

    [Fact]
    public void MissingShaderSkipsItsDrawableAndDefaultRanksBelowTheOtherMods()
    {
        using var scene = new TestScene();
        string mods = Directory.CreateTempSubdirectory("mods").FullName;
        // "Default" lacks the multiplicative shader; "Alpha", sorted before it, changes the additive one.
        Directory.CreateDirectory(Path.Combine(mods, "Default", "shaders"));
        // Every Default shader except norm_mul is copied, so drawable 13, the only norm_mul one,
        // has no shader.
        foreach (var file in Directory.GetFiles(Shaders).Where(f => !f.EndsWith("norm_mul.gdshader")))
            File.Copy(file, Path.Combine(mods, "Default", "shaders", Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(mods, "Alpha", "shaders"));
        string alphaAdd = "// Alpha\n" + File.ReadAllText(Path.Combine(Shaders, "2d_cubism_norm_add.gdshader"));
        File.WriteAllText(Path.Combine(mods, "Alpha", "shaders", "2d_cubism_norm_add.gdshader"), alphaAdd);
        // Loads the temp folder and stubs/mods, without the repository's mods folder, so shaders
        // can only come from Default or Alpha.
        ModManager.Load(mods, Path.Combine(TestScene.RepoRoot, "stubs", "mods"));
        Brisaza.Live2D.Cubism.Framework.CubismModelNode node = null;

        string log = TestScene.CaptureLog(() => node = scene.Load());

        Assert.Contains("[Error] [LIVE2D] BuildModel: drawable[13] SKIPPED", log);
        var meshes = TestScene.Children<MeshInstance2D>(node);
        // The first 13 names only: the skipped drawable leaves no mesh.
        Assert.Equal(SampleShaders[..13], meshes.Select(ShaderName));
        Assert.Equal(alphaAdd, ((ShaderMaterial)meshes[7].Material).Shader.Code);
    }

    [Fact]
    public void ListenersRunByPriorityThenInTheOrderAdded()
    {
        using var scene = new TestScene();
        var calls = new List<string>();
        var late = new PriorityListener("late", 5, calls);
        scene.Events.AddUpdateEventListener(late);
        scene.Events.AddUpdateEventListener(new Listener("first zero", calls));
        scene.Events.AddUpdateEventListener(new PriorityListener("early", -1, calls));
        scene.Events.AddUpdateEventListener(new PriorityListener("second zero", 0, calls));
        // A model node registers again on every reload; it is still updated once a frame.
        scene.Events.AddUpdateEventListener(late);

        scene.Events._Process(0.016);

        // The listener with no priority runs as if at 0, before "second zero", which was added
        // after it.
        Assert.Equal(["early", "first zero", "second zero", "late"], calls);
    }

    // The name, less "2d_cubism_", of the Default shader whose text the mesh's material holds.
    private static string ShaderName(MeshInstance2D mesh)
    {
        string code = ((ShaderMaterial)mesh.Material).Shader.Code;
        // Ordinal suffix match against each file's text; the first match wins, and the result is
        // null if none matches.
        string file = Directory.GetFiles(Shaders).FirstOrDefault(f => code.EndsWith(File.ReadAllText(f), System.StringComparison.Ordinal));
        // For example, "2d_cubism_norm_add" becomes "norm_add".
        return file == null ? null : Path.GetFileNameWithoutExtension(file)["2d_cubism_".Length..];
    }

    private class Listener(string name, List<string> calls) : IOnUpdateEvent
    {
        public void OnUpdate() => calls.Add(name);
    }

    /// <summary>
    /// Inherits OnUpdate from Listener and only adds the priority.
    /// </summary>
    private sealed class PriorityListener(string name, int priority, List<string> calls) : Listener(name, calls), IEventPriority
    {
        public int Priority => priority;
    }
}
