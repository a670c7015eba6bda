/*
 * Checks the Live2D model node end to end on the sample mod. Each test builds a TestScene, loads a
 * model through Live2DService or scene.Load, steps frames with scene.Frames and then reads the
 * core's parameter, part and drawable arrays through raw pointers, which is why several tests are
 * unsafe. Altered moc files come from copying the sample into a new mod with one file replaced
 * through TestScene.CopySample. Log output is captured with TestScene.CaptureLog so that refusals
 * can be checked by a substring of their message.
 */
using System;
using System.IO;
using System.Linq;
using Brisaza.Core.Mods;
using Brisaza.Live2D.Cubism.Framework;
using Brisaza.Live2D.Cubism.Services;
using Godot;
using Xunit;

namespace Brisaza.Live2D.Tests;

/// <summary>
/// Loading, drawing, blinking, parameters and unloading, through Live2DService and the frames of
/// /root/EventController. The sample's drawables are listed in its sample.moc3.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Takes the first vertex position of surface 0 from the mesh's ArrayMesh. Comparing it before
    /// and after frames shows whether the core's deformed vertices reach the Godot mesh.
    /// </summary>
    private static Vector2 FirstVertex(MeshInstance2D mesh) =>
        ((Vector2[])((ArrayMesh)mesh.Mesh).SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex])[0];

    [Fact]
    public void CreateModelLoadsTheSampleWithDefaults()
    {
        using var scene = new TestScene();
        var node = Live2DService.CreateModel(scene.Parent, TestScene.SampleModel, "Model");

        Assert.Same(node, scene.Parent.GetNodeOrNull<CubismModelNode>("Model"));
        var model = node.Parameters[0].Model;
        Assert.True(model.IsLoaded);
        Assert.NotNull(model.Textures.Single());
        var meshes = TestScene.Children<MeshInstance2D>(node);
        Assert.Equal(model.DrawableCount, meshes.Count);
        // Every mesh must hold the very same texture object, the only one the sample has.
        Assert.All(meshes, m => Assert.Same(model.Textures[0], ((ShaderMaterial)m.Material).GetShaderParameter("tex_main")));

        // Only the event controller's frames place the model.
        scene.Frames(1);
        Assert.NotEqual(Vector2.Zero, node.Position);
    }

    [Theory]
    [InlineData("MOC2 5", "not a recognized")]
    [InlineData("MOC3 6", "newer")]
    [InlineData("MOC3 5\nbind 0 1 1", "consistency")]
    public void LoadFromProviderRefusesABadMoc(string header, string reason)
    {
        // The three headers are an unknown magic, a version newer than 5, and a bind line that
        // fails the core's consistency check. The rest is one minimal drawable, so only the header
        // lines differ between cases.
        string moc = header + "\ncanvas 800 600 400 300 100\npart P\ndrawable D 0 0 0 0 1\nvertices 0 0 0 0  1 0 1 0  1 1 1 1\nindices 0 1 2\n";
        using var scene = new TestScene(TestScene.CopySample("Broken", ("models/sample/sample.moc3", moc)));
        var provider = ModManager.Instance.Mods["Broken"].FileProvider;
        // The model3.json is read through the Broken mod's own provider, so LoadFromProvider
        // resolves sample.moc3 under "models/sample" inside that mod.
        var model3Json = provider.ReadFileBinary(TestScene.SampleModel);

        string log = TestScene.CaptureLog(() => Assert.Throws<InvalidOperationException>(
            () => new CubismNativeModel().LoadFromProvider(model3Json, "models/sample", provider)));

        Assert.Contains(reason, log);
        // Only the inconsistent moc gets past the version checks to the core's own check.
        Assert.Equal(reason == "consistency", log.Contains("LIVE2D-CORE"));
    }

    [Fact]
    public unsafe void MeshesFollowTheCoreEachFrame()
    {
        // Mouth starts hidden and Cheek half transparent: the meshes show that before any frame.
        string moc = File.ReadAllText(Path.Combine(TestScene.RepoRoot, "stubs", "mods", "Sample", "models", "sample", "sample.moc3"))
            .Replace("drawable Mouth 0 0 0 320 1", "drawable Mouth 0 0 0 320 0").Replace("drawable Cheek 0 0 1 330 1", "drawable Cheek 0 0 1 330 0.5");
        using var scene = new TestScene(TestScene.CopySample("Faded", ("models/sample/sample.moc3", moc)));
        var node = scene.Load(new Live2DModelConfig { ModelPath = TestScene.SampleModel, ModId = "Faded", NodeName = "Model" });
        var meshes = TestScene.Children<MeshInstance2D>(node);
        // Mouth's opacity of 0 hides its mesh and Cheek's 0.5 shows as color_base alpha right
        // after the load, before any frame runs.
        Assert.False(meshes[6].Visible);
        Assert.Equal(0.5f, ((Color)((ShaderMaterial)meshes[7].Material).GetShaderParameter("color_base")).A);
        scene.Frames(2);
        var model = node.Parameters[0].Model;
        var face = FirstVertex(meshes[1]);
        // The shadow mesh's mesh_offset is taken before the head turns so that its shift can be
        // measured afterwards.
        var shadow = (ShaderMaterial)meshes[8].Material;
        var offset = (Vector2)shadow.GetShaderParameter("mesh_offset");

        node.SetLiveParameter("ParamAngleX", 30f);
        var head = node.FindPart("PartHead");
        // PartHead's opacity of 0 is written straight to the core, so the face mesh must be hidden
        // after the next frames.
        head.Value = 0f;
        head.ApplyToModel();
        scene.Frames(2);

        // The bind moves Face 0.01 units a degree: 30 px at 100 px a unit, and its mask with it.
        Assert.Equal(face.X + 30f, FirstVertex(meshes[1]).X, 3);
        Assert.Equal(offset.X + 30f, ((Vector2)shadow.GetShaderParameter("mesh_offset")).X, 3);
        Assert.False(meshes[1].Visible);
        Assert.Equal(0f, ((Color)((ShaderMaterial)meshes[1].Material).GetShaderParameter("color_base")).A);
        Assert.True(meshes[11].Visible);
        Assert.Equal(new Color(0, 0, 0, 1), (Color)shadow.GetShaderParameter("color_screen"));
        Assert.Equal(new Color(1, 1, 1, 1), (Color)shadow.GetShaderParameter("color_multiply"));
        int* renderOrders = model.GetRenderOrders();
        // Each mesh's ZIndex must equal the core's render order at the same index.
        for (int i = 0; i < meshes.Count; i++) Assert.Equal(renderOrders[i], meshes[i].ZIndex);
        Assert.True(meshes[1].ZIndex < meshes[2].ZIndex);
    }

    [Fact]
    public unsafe void EyesCloseAndReopenOnTheirOwn()
    {
        using var scene = new TestScene();
        var eye = scene.Load().FindParameter("ParamEyeLOpen");
        float* values = eye.Model.GetParameterValues();

        // The first blink comes within seven seconds.
        bool closed = false;
        // 480 frames bound the wait for the first blink; the loop stops at the first frame where
        // the eye value drops below 0.5.
        for (int i = 0; i < 480 && !closed; i++)
        {
            scene.Frames(1);
            closed = values[eye.Index] < 0.5f;
        }
        Assert.True(closed);
        // 25 more frames must let the blink finish and leave the eye open at exactly 1.
        scene.Frames(25);
        Assert.Equal(1f, values[eye.Index]);
    }

    [Fact]
    public unsafe void SetLiveParameterHoldsItsValue()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var angle = node.FindParameter("ParamAngleX");
        float* values = angle.Model.GetParameterValues();
        // Both the motion and the target point drive ParamAngleX, yet the live value of -12 must
        // stay on each of the next ten frames.
        node.StartMotion("Tap", 0);
        node.SetTargetPoint(1f, 0f);
        node.SetLiveParameter("ParamAngleX", -12f);
        for (int i = 0; i < 10; i++)
        {
            scene.Frames(1);
            Assert.Equal(-12f, values[angle.Index]);
        }

        // All parameter values are saved first, to show that an unknown id changes none of them.
        var before = Enumerable.Range(0, node.Parameters.Length).Select(i => values[i]).ToArray();
        Assert.Contains("not found", TestScene.CaptureLog(() => node.SetLiveParameter("ParamNone", 1f)));
        Assert.Equal(before, Enumerable.Range(0, node.Parameters.Length).Select(i => values[i]));
        // A node that never loaded a model only logs the call; it does not throw.
        Assert.Contains("not loaded", TestScene.CaptureLog(() => new CubismModelNode().SetLiveParameter("ParamAngleX", 1f)));
    }

    [Fact]
    public unsafe void FoundEntriesWriteTheirValueToTheCore()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var mouth = node.FindParameter("ParamMouthOpenY");
        var shadow = node.FindPart("PartArmBShadow");

        // In the sample, ParamMouthOpenY is parameter 6 with range 0 to 1, and PartArmBShadow is
        // part 3.
        Assert.Equal((6, 0f, 1f), (mouth.Index, mouth.MinimumValue, mouth.MaximumValue));
        Assert.Equal(3, shadow.Index);
        // ApplyToModel writes into the core's arrays at once, with no frame in between.
        mouth.Value = 0.75f;
        mouth.ApplyToModel();
        shadow.Value = 0.25f;
        shadow.ApplyToModel();
        Assert.Equal(0.75f, mouth.Model.GetParameterValues()[6]);
        Assert.Equal(0.25f, shadow.Model.GetPartOpacities()[3]);
        Assert.Null(node.FindParameter("ParamNone"));
        Assert.Null(node.FindPart("PartNone"));
    }

    [Fact]
    public void LeavingTheTreeReleasesTheModel()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        scene.Frames(1);
        var model = node.Parameters[0].Model;

        // QueueFree calls _ExitTree at once, and that call must release the core model before the
        // frames below run.
        node.QueueFree();
        // A later frame that touched the released model would throw.
        scene.Frames(2);

        Assert.False(model.IsLoaded);
        Assert.Null(scene.Parent.GetNodeOrNull<CubismModelNode>("Model"));
    }
}
