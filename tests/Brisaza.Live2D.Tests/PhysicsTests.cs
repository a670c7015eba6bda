using System;
using System.Text;
using Brisaza.Live2D.Cubism.Framework;
using Xunit;

namespace Brisaza.Live2D.Tests;

public class PhysicsTests
{
    // J11: turning the head swings the sample's front hair, inside its range, and it settles back.
    [Fact]
    public unsafe void SampleHairSwingsThenSettles()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        scene.Frames(3);
        var hair = node.FindParameter("ParamHairFront");
        float* v = hair.Model.GetParameterValues();
        float rest = v[hair.Index], peak = 0f, tail = 0f;

        node.SetLiveParameter("ParamAngleX", 30f);
        for (int i = 0; i < 90; i++)
        {
            scene.Frames(1);
            float h = v[hair.Index];
            Assert.InRange(h, -1f, 1f);
            peak = MathF.Max(peak, MathF.Abs(h - rest));
            if (i >= 80) tail = MathF.Max(tail, MathF.Abs(h - rest));
        }
        Assert.True(peak > 0.2f, $"peak {peak}");
        Assert.True(tail < 0.05f, $"tail {tail}");
    }

    // ParamAngleX moves the root, ParamAngleY turns the force; out: the hair's angle, a scaled-up
    // angle on ParamEyeBallX; ids the model lacks, in and out.
    private const string Json = """
        { "Meta": { "EffectiveForces": { "Gravity": { "X": 0, "Y": -1 }, "Wind": { "X": 0, "Y": 0 } }, "Fps": 30 },
          "PhysicsSettings": [ {
            "Input": [ { "Source": { "Id": "ParamAngleX" }, "Weight": 60, "Type": "X", "Reflect": false },
                       { "Source": { "Id": "ParamAngleY" }, "Weight": 50, "Type": "Angle", "Reflect": true },
                       { "Source": { "Id": "ParamNone" }, "Weight": 100, "Type": "Angle", "Reflect": false } ],
            "Output": [ { "Destination": { "Id": "ParamHairFront" }, "VertexIndex": 1, "Scale": 1, "Weight": 100, "Type": "Angle", "Reflect": true },
                        { "Destination": { "Id": "ParamEyeBallX" }, "VertexIndex": 1, "Scale": 100, "Weight": 100, "Type": "Angle", "Reflect": false },
                        { "Destination": { "Id": "ParamNone" }, "VertexIndex": 1, "Scale": 1, "Weight": 100, "Type": "X", "Reflect": false } ],
            "Vertices": [ { "Position": { "X": 0, "Y": 0 }, "Mobility": 1, "Delay": 1, "Acceleration": 1, "Radius": 0 },
                          { "Position": { "X": 0, "Y": 3 }, "Mobility": 0.9, "Delay": 0.9, "Acceleration": 1.5, "Radius": 3 } ],
            "Normalization": { "Position": { "Minimum": -10, "Default": 0, "Maximum": 10 },
                               "Angle": { "Minimum": -10, "Default": 0, "Maximum": 10 } } } ] }
        """;

    private static (CubismPhysics, CubismNativeModel, int x, int y, int hair, int eye) Rig(TestScene scene)
    {
        var node = scene.Load();
        int Index(string id) => node.FindParameter(id).Index;
        return (new CubismPhysics(Encoding.UTF8.GetBytes(Json)), node.FindParameter("ParamHairFront").Model,
            Index("ParamAngleX"), Index("ParamAngleY"), Index("ParamHairFront"), Index("ParamEyeBallX"));
    }

    // At rest nothing moves; moved inputs swing the chain inside the ranges (the scaled output
    // pinned at an end) and it settles at ParamAngleY's turn: -15 of -30..30 is -5 degrees, at
    // 50 % -2.5; reflected in and out, the hair reads +2.5. The missing ids are skipped.
    [Fact]
    public unsafe void RestSwingClampAndSettle()
    {
        using var scene = new TestScene();
        var (physics, model, x, y, hair, eye) = Rig(scene);
        float* v = model.GetParameterValues();
        for (int i = 0; i < 30; i++) physics.Evaluate(model, 1f / 30);
        Assert.Equal(0f, v[hair]);

        v[x] = 30f;
        v[y] = -15f;
        float peak = 0f;
        bool eyePinned = false;
        for (int i = 0; i < 300; i++)
        {
            physics.Evaluate(model, 1f / 60);
            Assert.InRange(v[hair], -1f, 1f);
            Assert.InRange(v[eye], -1f, 1f);
            peak = MathF.Max(peak, MathF.Abs(v[hair]));
            eyePinned |= MathF.Abs(v[eye]) == 1f;
        }
        Assert.True(peak > 0.2f, $"peak {peak}");
        Assert.True(eyePinned);
        Assert.Equal(CubismMath.DegreesToRadian(2.5f), v[hair], 3);
    }

    // A zero step changes nothing; a huge one stays finite and in range.
    [Fact]
    public unsafe void ZeroAndHugeStepsGiveNoNaN()
    {
        using var scene = new TestScene();
        var (physics, model, x, _, hair, _) = Rig(scene);
        float* v = model.GetParameterValues();
        v[x] = 30f;
        physics.Evaluate(model, 1f / 60);
        float before = v[hair];
        physics.Evaluate(model, 0f);
        Assert.Equal(before, v[hair]);

        v[x] = -30f;
        for (int i = 0; i < 5; i++)
        {
            physics.Evaluate(model, float.MaxValue);
            Assert.False(float.IsNaN(v[hair]));
            Assert.InRange(v[hair], -1f, 1f);
        }
    }
}
