using System;
using System.IO;
using Brisaza.Live2D.Cubism.Framework;
using Brisaza.Live2D.Cubism.Services;
using Godot;
using Xunit;

namespace Brisaza.Live2D.Tests;

public class FrameworkTests
{
    // The sample's drawables at load span x -1.7..1.2 and y -2.8..2.2 model units (100 px each, y
    // down on screen): 290 x 500 px around the centre (-25, 30).
    private const float ContentW = 290, ContentH = 500, CenterX = -25, CenterY = 30;

    private static unsafe float Value(CubismModelNode node, string id)
    {
        var p = node.FindParameter(id);
        return p.Model.GetParameterValues()[p.Index];
    }

    private static void Near(Vector2 expected, Vector2 actual)
    {
        Assert.Equal(expected.X, actual.X, 0.01f);
        Assert.Equal(expected.Y, actual.Y, 0.01f);
    }

    // J2: a given Position and Scale stay; anchors, fit mode and blink off take effect.
    [Fact]
    public void ConfigIsApplied()
    {
        using var scene = new TestScene();
        var placed = scene.Load(new Live2DModelConfig
        {
            ModelPath = TestScene.SampleModel, NodeName = "Placed",
            Position = new Vector2(100, 200), Scale = new Vector2(0.5f, 0.5f)
        });
        var fitted = scene.Load(new Live2DModelConfig
        {
            ModelPath = TestScene.SampleModel, NodeName = "Fitted",
            AnchorX = 0, AnchorY = 1, ScaleFit = FitMode.FitHeight, EnableEyeBlink = false
        });
        fitted.SetLiveParameter("ParamEyeLOpen", 0.3f);
        scene.Frames(3);

        Assert.Equal(new Vector2(100, 200), placed.Position);
        Assert.Equal(new Vector2(0.5f, 0.5f), placed.Scale);
        float s = 600 / ContentH;
        Near(new Vector2(s, s), fitted.Scale);
        Near(new Vector2(-CenterX * s, 600 - CenterY * s), fitted.Position);
        Assert.Equal(0.3f, Value(fitted, "ParamEyeLOpen")); // a blink would rewrite it to 1
    }

    // J5: each fit mode against the parent Control's size, or the viewport's (1280 x 720) when the
    // parent is a Node2D; FitAuto takes the smaller of the two scales.
    [Theory]
    [InlineData(FitMode.FitWidth, 800, 600, 800 / ContentW)]
    [InlineData(FitMode.FitHeight, 800, 600, 600 / ContentH)]
    [InlineData(FitMode.FitAuto, 200, 600, 200 / ContentW)]
    [InlineData(FitMode.FitAuto, 0, 0, 720 / ContentH)]
    public void FitsToParent(FitMode mode, float width, float height, float scale)
    {
        using var scene = new TestScene();
        Node parent = scene.Parent;
        if (width > 0) scene.Parent.Size = new Vector2(width, height);
        else { scene.Root.AddChild(parent = new Node2D()); (width, height) = (1280, 720); }
        var node = Live2DService.CreateModel(parent,
            new Live2DModelConfig { ModelPath = TestScene.SampleModel, NodeName = "Model", ScaleFit = mode });
        scene.Frames(1);

        Near(new Vector2(scale, scale), node.Scale);
        Near(new Vector2(width, height) / 2 - new Vector2(CenterX, CenterY) * scale, node.Position);
    }

    // J5 with a Layout, in view units (the parent's 600 px are 2 units, y up from its top): the
    // 800 x 600 px canvas is scaled by Width / Height (else 2 units high) and placed by its centre
    // or its edges.
    [Theory]
    [InlineData("\"Height\": 1, \"CenterX\": 1, \"Bottom\": -2", 0.5f, 300, 450)]
    [InlineData("\"Width\": 2, \"Left\": 0, \"Top\": 0", 0.75f, 300, 225)]
    [InlineData("\"Right\": 2.6666667, \"Y\": -1", 1f, 400, 300)]
    public void LayoutPlacesModel(string layout, float scale, float x, float y)
    {
        string json = File.ReadAllText(Path.Combine(TestScene.RepoRoot, "stubs", "mods", "Sample", TestScene.SampleModel));
        json = json.TrimEnd().TrimEnd('}') + ", \"Layout\": { " + layout + " } }";
        using var scene = new TestScene(TestScene.CopySample("LayoutMod", (TestScene.SampleModel, json)));
        var node = scene.Load(new Live2DModelConfig { ModelPath = TestScene.SampleModel, ModId = "LayoutMod", NodeName = "Model" });
        scene.Frames(1);

        Near(new Vector2(scale, scale), node.Scale);
        Near(new Vector2(x, y), node.Position);
    }

    // J10: with EnableBreath set before the load, ParamBreath sways inside Offset ± Peak, weighted.
    [Fact]
    public void BreathSways()
    {
        using var scene = new TestScene();
        var node = new CubismModelNode { Name = "Model", EnableBreath = true };
        scene.Parent.AddChild(node);
        node.LoadModelFromMod(TestScene.SampleModel);
        float min = 1, max = 0;
        for (int i = 0; i < 15; i++)
        {
            scene.Frames(1);
            float v = Value(node, "ParamBreath");
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        Assert.InRange(min, 0.2f, 0.5f);
        Assert.InRange(max, min + 0.05f, 0.5f);
    }

    // J13: the face parameters follow the point from rest, step by step, without passing it.
    [Fact]
    public void TargetPointIsFollowedSmoothly()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        scene.Frames(1);
        node.SetTargetPoint(1, 0.5f);
        float last = 0;
        for (int i = 0; i < 40; i++)
        {
            scene.Frames(1);
            float v = Value(node, "ParamAngleX");
            Assert.InRange(v, last, 30);
            if (i == 0) Assert.InRange(v, 0.001f, 3);
            last = v;
        }
        Assert.Equal(30, last, 0.001f);
        Assert.Equal(15, Value(node, "ParamAngleY"), 0.001f);
        Assert.Equal(1, Value(node, "ParamEyeBallX"), 0.001f);
        Assert.Equal(0.5f, Value(node, "ParamEyeBallY"), 0.001f);
    }

    // Fixed steps: the speed rises then falls (eased), and even a long step does not overshoot.
    [Fact]
    public void TargetPointEasesWithoutOvershoot()
    {
        var point = new CubismTargetPoint();
        point.Set(1, 0);
        float last = 0, lastStep = 0, topStep = 0;
        for (int i = 0; i < 60; i++)
        {
            point.Update(1 / 60f);
            float step = point.X - last;
            Assert.InRange(point.X, last, 1);
            if (i < 5) Assert.True(step > lastStep);
            topStep = Math.Max(topStep, step);
            last = point.X;
            lastStep = step;
        }
        Assert.Equal(1, point.X);
        Assert.True(topStep > 0 && lastStep < topStep);
        point.Set(-1, 0);
        point.Update(5);
        Assert.Equal(-1, point.X);
    }

    // J16: the sample's model3.json through the interface.
    [Fact]
    public void SettingsAreRead()
    {
        using ICubismModelSetting s = new CubismModelSettingJson(File.ReadAllBytes(
            Path.Combine(TestScene.RepoRoot, "stubs", "mods", "Sample", TestScene.SampleModel)));
        Assert.Equal("sample.moc3", s.GetModelFileName());
        Assert.Equal(1, s.GetTextureCount());
        Assert.Equal("sample.png", s.GetTextureFileName(0));
        Assert.Equal("sample.physics3.json", s.GetPhysicsFileName());
        Assert.Equal("sample.pose3.json", s.GetPoseFileName());
        Assert.Equal(2, s.GetExpressionCount());
        Assert.Equal("surprised", s.GetExpressionName(1));
        Assert.Equal("expressions/surprised.exp3.json", s.GetExpressionFileName(1));
        Assert.Equal(2, s.GetMotionGroupCount());
        Assert.Equal("Tap", s.GetMotionGroupName(1));
        Assert.Equal(0, s.GetMotionCount("None"));
        Assert.Equal("motions/tap.motion3.json", s.GetMotionFileName("Tap", 0));
        Assert.Equal("sounds/tap.wav", s.GetMotionSoundFileName("Tap", 0));
        Assert.Null(s.GetMotionSoundFileName("Idle", 0));
        Assert.Equal(0.3f, s.GetMotionFadeInTimeValue("Tap", 0));
        Assert.Equal(0.5f, s.GetMotionFadeOutTimeValue("Idle", 0));
        Assert.Equal(2, s.GetEyeBlinkParameterCount());
        Assert.Equal("ParamEyeROpen", s.GetEyeBlinkParameterId(1));
        Assert.Equal(1, s.GetLipSyncParameterCount());
        Assert.Equal("ParamMouthOpenY", s.GetLipSyncParameterId(0));
        Assert.Equal(2, s.GetHitAreasCount());
        Assert.Equal("HitAreaBody", s.GetHitAreaId(1));
        Assert.Equal("Body", s.GetHitAreaName(1));
        Assert.Empty(s.GetLayoutMap());
    }
}
