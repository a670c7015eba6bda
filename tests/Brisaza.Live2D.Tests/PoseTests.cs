using System.Text;
using Brisaza.Live2D.Cubism.Framework;
using Xunit;

namespace Brisaza.Live2D.Tests;

public class PoseTests
{
    // J12: the sample's pose shows ArmA, and raising ArmB fades over to it with its shadow.
    [Fact]
    public unsafe void SamplePoseShowsArmAThenFadesToArmB()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        scene.Frames(2);
        var b = node.FindPart("PartArmB");
        float* o = b.Model.GetPartOpacities();
        int ai = node.FindPart("PartArmA").Index, si = node.FindPart("PartArmBShadow").Index;
        Assert.Equal(1f, o[ai]);
        Assert.Equal(0f, o[b.Index]);
        Assert.Equal(0f, o[si]);

        b.Value = 1f;
        b.ApplyToModel();
        scene.Frames(2);
        Assert.InRange(o[b.Index], 0.01f, 0.99f);
        Assert.Equal(1f - o[b.Index], o[ai], 5);
        Assert.Equal(o[b.Index], o[si]);
    }

    private static CubismPose Pose(string json) => new(Encoding.UTF8.GetBytes(json));

    // Default FadeInTime 0.5 s: the first listed part is shown, a raised part fades in over it,
    // halfway after 0.25 s, and the link follows the part that names it.
    [Fact]
    public unsafe void FirstUpdateThenSwitchWithFadeAndLink()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var model = node.FindPart("PartArmA").Model;
        int a = node.FindPart("PartArmA").Index, b = node.FindPart("PartArmB").Index,
            s = node.FindPart("PartArmBShadow").Index;
        float* o = model.GetPartOpacities();
        var pose = Pose("""{ "Groups": [ [ { "Id": "PartArmB", "Link": ["PartArmBShadow"] }, { "Id": "PartArmA", "Link": [] } ] ] }""");

        pose.UpdateParameters(model, 0.1f);
        Assert.Equal((1f, 0f, 1f), (o[b], o[a], o[s]));

        o[a] = 0.3f;
        pose.UpdateParameters(model, 0.25f);
        Assert.Equal((0.5f, 0.5f, 0.5f), (o[b], o[a], o[s]));

        // The shown part lowered from outside is not a switch; the fade goes on.
        o[b] = 0f;
        pose.UpdateParameters(model, 0.25f);
        Assert.Equal((0f, 1f, 0f), (o[b], o[a], o[s]));
    }

    // Ids the model lacks are dropped: the first present part is shown, a missing link is
    // ignored, a group with no present part changes nothing.
    [Fact]
    public unsafe void PartIdsTheModelLacksAreSkipped()
    {
        using var scene = new TestScene();
        var node = scene.Load();
        var model = node.FindPart("PartArmA").Model;
        int a = node.FindPart("PartArmA").Index, b = node.FindPart("PartArmB").Index;
        float* o = model.GetPartOpacities();
        var pose = Pose("""
            { "FadeInTime": 1, "Groups": [
              [ { "Id": "PartNone", "Link": [] }, { "Id": "PartArmA", "Link": [] }, { "Id": "PartArmB", "Link": ["PartGone"] } ],
              [ { "Id": "PartGhost", "Link": [] } ] ] }
            """);

        pose.UpdateParameters(model, 0.1f);
        Assert.Equal((1f, 0f), (o[a], o[b]));

        o[b] = 1f;
        pose.UpdateParameters(model, 0.5f);
        Assert.Equal((0.5f, 0.5f), (o[a], o[b]));
    }
}
