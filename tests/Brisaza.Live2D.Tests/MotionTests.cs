using System.Collections.Generic;
using System.Text;
using Brisaza.Live2D.Cubism.Framework;
using Xunit;

namespace Brisaza.Live2D.Tests;

public class MotionTests
{
    // J7: an index out of range does nothing; Idle moves its parameters and parts; StopMotion
    // leaves the values where the motion last put them.
    [Fact]
    public unsafe void SampleMotionStartsAndStops()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var x = node.FindParameter("ParamAngleX");
        float* v = x.Model.GetParameterValues();
        node.StartMotion("Idle", 1);
        scene.Frames(2);
        Assert.Equal(0f, v[x.Index]);

        node.StartMotion("Idle", 0);
        scene.Frames(8);
        Assert.True(v[x.Index] > 0f);
        Assert.True(x.Model.GetPartOpacities()[node.FindPart("PartHead").Index] < 1f);

        node.StopMotion();
        scene.Frames(1);
        float held = v[x.Index];
        scene.Frames(2);
        Assert.Equal(held, v[x.Index]);
    }

    // J8: an unknown name does nothing; surprised fades smile out (0.5 s) and is alone after it;
    // StopExpression takes the expression off at once.
    [Fact]
    public unsafe void SampleExpressionReplacedAndStopped()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var y = node.FindParameter("ParamAngleY");
        float* v = y.Model.GetParameterValues();
        node.StartExpression("nope");
        scene.Frames(2);
        Assert.Equal(0f, v[y.Index]);

        node.StartExpression("smile");
        scene.Frames(4);
        Assert.InRange(v[y.Index], 0.001f, 5f);

        node.StartExpression("surprised");
        scene.Frames(36);
        Assert.Equal(-5f, v[y.Index], 3);

        node.StopExpression();
        scene.Frames(1);
        Assert.Equal(0f, v[y.Index]);
    }

    private static CubismMotion Motion(string meta, params string[] curves) =>
        new(Encoding.UTF8.GetBytes($$"""{ "Version": 3, "Meta": { {{meta}} }, "Curves": [ {{string.Join(",", curves)}} ] }"""));

    private static string Curve(string target, string id, string segments, string extra = "") =>
        $$"""{ "Target": "{{target}}", "Id": "{{id}}", {{extra}} "Segments": [ {{segments}} ] }""";

    private static CubismMotionQueueManager Play(CubismMotion motion)
    {
        var queue = new CubismMotionQueueManager();
        queue.StartMotion(motion, true, 0f);
        return queue;
    }

    // Linear across two segments, bezier (restricted: the plain curve parameter; else searched:
    // (1 - s)^3 = 0.5), stepped holding its first value, inverse stepped its end value.
    [Theory]
    [InlineData(true, 0.5f)]
    [InlineData(false, 0.110119f)]
    public unsafe void SegmentTypesOnKnownPoints(bool restricted, float bezier)
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var model = node.FindParameter("ParamAngleX").Model;
        float* v = model.GetParameterValues();
        var motion = Motion($$""" "Duration": 1, "FadeInTime": 0, "FadeOutTime": 0, "AreBeziersRestricted": {{(restricted ? "true" : "false")}} """,
            Curve("Parameter", "ParamAngleX", "0, 0, 0, 0.25, 1, 0, 1, 10"),
            Curve("Parameter", "ParamAngleY", "0, 0, 1, 1, 0, 1, 1, 1, 1"),
            Curve("Parameter", "ParamEyeBallX", "0, 0.25, 2, 1, 0.75"),
            Curve("Parameter", "ParamEyeBallY", "0, 0.25, 3, 1, 0.75"));
        Play(motion).DoUpdateMotion(model, 0.5f);
        Assert.Equal(4f, v[node.FindParameter("ParamAngleX").Index], 4);
        Assert.Equal(bezier, v[node.FindParameter("ParamAngleY").Index], 3);
        Assert.Equal(0.25f, v[node.FindParameter("ParamEyeBallX").Index]);
        Assert.Equal(0.75f, v[node.FindParameter("ParamEyeBallY").Index]);
    }

    // The closed-form solver finds the curve parameter whose time is the target: evenly spaced
    // control times (no cubic term), three real roots, and one.
    [Theory]
    [InlineData(0f, 1f / 3f, 2f / 3f, 1f, 0.5f)]
    [InlineData(0f, 0.1f, 0.9f, 1f, 0.2f)]
    [InlineData(0f, 0.4f, 0.5f, 1f, 0.3f)]
    public void CardanoFindsTheCurveParameter(float cp0, float cp1, float cp2, float cp3, float target)
    {
        float t = CubismMath.CardanoAlgorithmForBezier(cp0, cp1, cp2, cp3, target);
        Assert.InRange(t, 0f, 1f);
        Assert.Equal(target, CubismMath.BezierEvaluate(0f, cp0, 0f, cp1, 0f, cp2, 1f, cp3, t), 4);
    }

    // At 2.5 s a looping motion of 2 s is back at 0.5 s and at 3 s at 1 s; a non-looping one
    // applies its last value on the frame past its end, then leaves the value alone.
    [Theory]
    [InlineData(true, 0.5f, 1f)]
    [InlineData(false, 2f, 7f)]
    public unsafe void LoopWrapsAndNonLoopingEnds(bool loop, float atEnd, float after)
    {
        using var scene = new TestScene();
        var x = scene.Load().FindParameter("ParamAngleX");
        float* v = x.Model.GetParameterValues();
        var queue = Play(Motion($""" "Duration": 2, "Loop": {(loop ? "true" : "false")}, "FadeInTime": 0, "FadeOutTime": 0 """,
            Curve("Parameter", "ParamAngleX", "0, 0, 0, 2, 2")));
        queue.DoUpdateMotion(x.Model, 1.5f);
        Assert.Equal(1.5f, v[x.Index], 4);
        v[x.Index] = 7f;
        queue.DoUpdateMotion(x.Model, 2.5f);
        Assert.Equal(atEnd, v[x.Index], 4);
        v[x.Index] = 7f;
        queue.DoUpdateMotion(x.Model, 3f);
        Assert.Equal(after, v[x.Index], 4);
    }

    // Sine fade-in over 1 s from the start (a quarter in: 0.146); a curve with its own FadeInTime
    // 0 is full at once; a newer motion at 2 s fades this one out over its 1 s; a Meta without
    // fades fades over 1 s.
    [Fact]
    public unsafe void FadeWeightAtItsEdges()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var model = node.FindParameter("ParamAngleX").Model;
        float* v = model.GetParameterValues();
        int x = node.FindParameter("ParamAngleX").Index, y = node.FindParameter("ParamAngleY").Index,
            ball = node.FindParameter("ParamEyeBallX").Index;
        var queue = Play(Motion(""" "Duration": 4, "FadeInTime": 1, "FadeOutTime": 1 """,
            Curve("Parameter", "ParamAngleX", "0, 10, 0, 4, 10"),
            Curve("Parameter", "ParamAngleY", "0, 10, 0, 4, 10", "\"FadeInTime\": 0,")));

        (float, float) At(float t)
        {
            v[x] = v[y] = v[ball] = 0f;
            queue.DoUpdateMotion(model, t);
            return (v[x], v[y]);
        }

        Assert.Equal((0f, 10f), At(0f));
        var (eased, full) = At(0.25f);
        Assert.Equal(1.464466f, eased, 4);
        Assert.Equal(10f, full);
        Assert.Equal((10f, 10f), At(1f));
        queue.StartMotion(Motion(""" "Duration": 4 """, Curve("Parameter", "ParamEyeBallX", "0, 1, 0, 4, 1")), true, 2f);
        Assert.Equal((5f, 5f), At(2.5f));
        Assert.Equal(0.5f, v[ball], 4);
        Assert.Equal((0f, 0f), At(3f));
    }

    // A PartOpacity curve sets the part; EyeBlink and LipSync drive the ids handed in; another
    // Model id and ids the model lacks change nothing.
    [Fact]
    public unsafe void PartAndModelCurvesAndMissingIds()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var model = node.FindParameter("ParamAngleX").Model;
        float* v = model.GetParameterValues();
        var motion = Motion(""" "Duration": 1, "FadeInTime": 0, "FadeOutTime": 0 """,
            Curve("PartOpacity", "PartArmB", "0, 0.25, 0, 1, 0.25"),
            Curve("Model", "EyeBlink", "0, 0.5, 0, 1, 0.5"),
            Curve("Model", "LipSync", "0, 0.75, 0, 1, 0.75"),
            Curve("Model", "Other", "0, 0.9, 0, 1, 0.9"),
            Curve("Parameter", "ParamMissing", "0, 0.9, 0, 1, 0.9"),
            Curve("PartOpacity", "PartMissing", "0, 0.9, 0, 1, 0.9"));
        motion.SetEffectIds(new List<string> { "ParamEyeLOpen", "ParamEyeROpen" }, new List<string> { "ParamMouthOpenY" });
        var expected = new Dictionary<string, float>();
        foreach (var p in node.Parameters) expected[p.Id] = v[p.Index];
        expected["ParamEyeLOpen"] = expected["ParamEyeROpen"] = 0.5f;
        expected["ParamMouthOpenY"] = 0.75f;

        Play(motion).DoUpdateMotion(model, 0.5f);
        foreach (var p in node.Parameters) Assert.Equal(expected[p.Id], v[p.Index]);
        Assert.Equal(0.25f, model.GetPartOpacities()[node.FindPart("PartArmB").Index]);
    }
}
