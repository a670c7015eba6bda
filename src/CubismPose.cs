/*
 * Shows one part of each pose group at a time. The first update shows the first part of each
 * group and hides the others. After that, a part whose opacity was raised from outside (a motion's
 * PartOpacity curve, CubismPartOpacity.ApplyToModel) above the value the pose last wrote becomes
 * the shown part: it rises to 1 over FadeInTime, starting from the pose's own last value, while
 * every other part of its group is kept at or below 1 minus it. Link parts get the opacity of the
 * part that names them. Part ids the model lacks are dropped when the groups are first matched to
 * the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// Switches between the parts of each pose group of a model, fading one in and the others out.
/// </summary>
public class CubismPose
{
    private sealed class PosePart
    {
        public int Index;
        public int[] Links;
        /// <summary>The opacity the pose last wrote.</summary>
        public float Opacity;
    }

    private readonly float _fadeInTime;
    private readonly List<(string Id, string[] Links)[]> _groupIds = [];
    /// <summary>Groups matched to the model's part indices; null until the first update.</summary>
    private List<PosePart[]> _groups;
    /// <summary>Index, within its group, of each group's shown part.</summary>
    private int[] _shown;

    /// <summary>
    /// Reads a pose3.json file: FadeInTime (0.5 seconds when absent) and the part groups.
    /// </summary>
    /// <param name="pose3Json">The pose3.json file contents.</param>
    public CubismPose(byte[] pose3Json)
    {
        var root = JsonDocument.Parse(pose3Json).RootElement;
        _fadeInTime = root.TryGetProperty("FadeInTime", out var fade) ? fade.GetSingle() : 0.5f;
        foreach (var group in root.GetProperty("Groups").EnumerateArray())
        {
            _groupIds.Add(group.EnumerateArray()
                .Select(p => (p.GetProperty("Id").GetString(),
                    p.GetProperty("Link").EnumerateArray().Select(l => l.GetString()).ToArray()))
                .ToArray());
        }
    }

    /// <summary>
    /// Writes the opacities of the pose's parts (and their links) into the model.
    /// </summary>
    /// <param name="model">The model whose part opacities are updated.</param>
    /// <param name="deltaTimeSeconds">Delta time in seconds.</param>
    public unsafe void UpdateParameters(CubismNativeModel model, float deltaTimeSeconds)
    {
        float* opacities = model.GetPartOpacities();
        bool first = _groups == null;
        if (first) MatchParts(model);

        float step = _fadeInTime > 0 ? deltaTimeSeconds / _fadeInTime : 1f;
        for (int g = 0; g < _groups.Count; g++)
        {
            var parts = _groups[g];
            if (first)
            {
                for (int i = 0; i < parts.Length; i++) parts[i].Opacity = i == 0 ? 1f : 0f;
            }
            else
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i != _shown[g] && opacities[parts[i].Index] > parts[i].Opacity)
                    {
                        _shown[g] = i;
                        break;
                    }
                }

                var shown = parts[_shown[g]];
                shown.Opacity = MathF.Min(1f, shown.Opacity + step);
                foreach (var p in parts)
                {
                    if (p != shown) p.Opacity = MathF.Min(p.Opacity, 1f - shown.Opacity);
                }
            }

            foreach (var p in parts)
            {
                opacities[p.Index] = p.Opacity;
                foreach (var link in p.Links) opacities[link] = p.Opacity;
            }
        }
    }

    private void MatchParts(CubismNativeModel model)
    {
        var indices = new Dictionary<string, int>();
        var ids = model.GetPartIds();
        for (int i = 0; i < model.GetPartCount(); i++)
            indices[CubismNativeModel.ReadStringFromPtrArray(ids, i)] = i;

        _groups = _groupIds
            .Select(g => g.Where(p => indices.ContainsKey(p.Id))
                .Select(p => new PosePart
                {
                    Index = indices[p.Id],
                    Links = p.Links.Where(indices.ContainsKey).Select(l => indices[l]).ToArray(),
                })
                .ToArray())
            .Where(g => g.Length > 0)
            .ToList();
        _shown = new int[_groups.Count];
    }
}
