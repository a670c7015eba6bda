/*
 * Parses model3.json bytes once into a JsonDocument and answers queries about model files,
 * textures, expressions, motions, parameter groups, hit areas and layout by walking the parsed
 * elements on demand. The constructor keeps the root and up to four optional top-level sections,
 * and every getter reads from those cached elements rather than from copies. Count methods return
 * 0 when their section is missing, while most index-based getters throw when a required property
 * or index is absent. All getters must be called before Dispose, because the cached elements
 * depend on the document staying alive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// Implementation of ICubismModelSetting that parses model3.json using System.Text.Json.
/// </summary>
public class CubismModelSettingJson : ICubismModelSetting
{
    /// <summary>
    /// Owns the parsed buffers; the JsonElement fields below are views into it and stop working
    /// once it is disposed.
    /// </summary>
    private readonly JsonDocument _json;
    private readonly JsonElement _root;
    /// <summary>
    /// Nullable, so getters can use ?. to treat an absent section as empty; it is set only when the
    /// root has the property.
    /// </summary>
    private readonly JsonElement? _fileRefs;
    private readonly JsonElement? _groups;
    private readonly JsonElement? _hitAreas;
    private readonly JsonElement? _layout;

    public CubismModelSettingJson(byte[] jsonBytes)
    {
        _json = JsonDocument.Parse(jsonBytes);
        _root = _json.RootElement;

        if (_root.TryGetProperty("FileReferences", out var fileRefs))
            _fileRefs = fileRefs;

        if (_root.TryGetProperty("Groups", out var groups))
            _groups = groups;

        if (_root.TryGetProperty("HitAreas", out var hitAreas))
            _hitAreas = hitAreas;

        if (_root.TryGetProperty("Layout", out var layout))
            _layout = layout;
    }

    /// <summary>
    /// Returns null only when FileReferences is missing; if FileReferences exists without Moc,
    /// GetProperty throws KeyNotFoundException.
    /// </summary>
    public string? GetModelFileName() => _fileRefs?.GetProperty("Moc").GetString();

    public int GetTextureCount() =>
        _fileRefs?.TryGetProperty("Textures", out var tex) == true ? tex.GetArrayLength() : 0;

    public string GetTextureFileName(int index) =>
        _fileRefs?.GetProperty("Textures")[index].GetString();

    public string? GetPhysicsFileName() => TryGetString(_fileRefs, "Physics");
    public string? GetPoseFileName() => TryGetString(_fileRefs, "Pose");

    public int GetExpressionCount() =>
        _fileRefs?.TryGetProperty("Expressions", out var expr) == true ? expr.GetArrayLength() : 0;

    public string GetExpressionName(int index) =>
        _fileRefs?.GetProperty("Expressions")[index].GetProperty("Name").GetString();

    public string GetExpressionFileName(int index) =>
        _fileRefs?.GetProperty("Expressions")[index].GetProperty("File").GetString();

    /// <summary>
    /// Counts the properties of the Motions object, one per group name, in document order.
    /// </summary>
    public int GetMotionGroupCount() =>
        _fileRefs?.TryGetProperty("Motions", out var motions) == true ? motions.EnumerateObject().Count() : 0;

    /// <summary>
    /// Enumerates Motions in the same order that GetMotionGroupCount counts, so indexes 0 to
    /// count-1 line up and an out-of-range index yields null. It still throws if FileReferences
    /// exists but has no Motions.
    /// </summary>
    public string? GetMotionGroupName(int index)
    {
        int i = 0;
        foreach (var group in _fileRefs?.GetProperty("Motions").EnumerateObject() ?? Enumerable.Empty<JsonProperty>())
        {
            if (i++ == index) return group.Name;
        }
        return null;
    }

    /// <summary>
    /// For Motions {"Idle":[a,b]}, this gives 2 for "Idle" and 0 for "Tap".
    /// </summary>
    public int GetMotionCount(string groupName) =>
        _fileRefs?.TryGetProperty("Motions", out var motions) == true &&
        motions.TryGetProperty(groupName, out var arr) ? arr.GetArrayLength() : 0;

    public string GetMotionFileName(string groupName, int index) =>
        _fileRefs?.GetProperty("Motions").GetProperty(groupName)[index].GetProperty("File").GetString();

    public string? GetMotionSoundFileName(string groupName, int index) =>
        TryGetString(_fileRefs?.GetProperty("Motions").GetProperty(groupName)[index], "Sound");

    /// <summary>
    /// Yields -1 when the entry has no numeric FadeInTime, so callers can tell an unset fade apart
    /// from a real one.
    /// </summary>
    public float GetMotionFadeInTimeValue(string groupName, int index) =>
        TryGetFloat(_fileRefs?.GetProperty("Motions").GetProperty(groupName)[index], "FadeInTime");

    public float GetMotionFadeOutTimeValue(string groupName, int index) =>
        TryGetFloat(_fileRefs?.GetProperty("Motions").GetProperty(groupName)[index], "FadeOutTime");

    /// <summary>
    /// Only the first group named EyeBlink is used, and every group visited must have a Name,
    /// otherwise GetProperty throws.
    /// </summary>
    public int GetEyeBlinkParameterCount()
    {
        foreach (var group in _groups?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
        {
            if (group.GetProperty("Name").GetString() == "EyeBlink")
                return group.GetProperty("Ids").GetArrayLength();
        }
        return 0;
    }

    public string? GetEyeBlinkParameterId(int index)
    {
        foreach (var group in _groups?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
        {
            if (group.GetProperty("Name").GetString() == "EyeBlink")
                return group.GetProperty("Ids")[index].GetString();
        }
        return null;
    }

    public int GetLipSyncParameterCount()
    {
        foreach (var group in _groups?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
        {
            if (group.GetProperty("Name").GetString() == "LipSync")
                return group.GetProperty("Ids").GetArrayLength();
        }
        return 0;
    }

    public string? GetLipSyncParameterId(int index)
    {
        foreach (var group in _groups?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
        {
            if (group.GetProperty("Name").GetString() == "LipSync")
                return group.GetProperty("Ids")[index].GetString();
        }
        return null;
    }

    public int GetHitAreasCount() => _hitAreas?.GetArrayLength() ?? 0;

    public string? GetHitAreaId(int index) =>
        _hitAreas?[index].GetProperty("Id").GetString();

    public string? GetHitAreaName(int index) =>
        _hitAreas?[index].GetProperty("Name").GetString();

    /// <summary>
    /// Keys are lowercased, so "Width" and "width" collide and the later one wins, and non-number
    /// values are skipped; for example, {"Width":2,"CenterX":"a"} becomes {"width":2}.
    /// </summary>
    public Dictionary<string, float> GetLayoutMap()
    {
        var map = new Dictionary<string, float>();
        if (!_layout.HasValue) return map;
        foreach (var prop in _layout.Value.EnumerateObject())
        {
            if (prop.Value.ValueKind == JsonValueKind.Number)
                map[prop.Name.ToLowerInvariant()] = prop.Value.GetSingle();
        }
        return map;
    }

    private static string? TryGetString(JsonElement? parent, string key)
        => parent?.TryGetProperty(key, out var el) == true ? el.GetString() : null;

    /// <summary>
    /// -1 is the sentinel for a missing key, a non-number value, or a null parent.
    /// </summary>
    private static float TryGetFloat(JsonElement? parent, string key)
        => parent?.TryGetProperty(key, out var el) == true && el.ValueKind == JsonValueKind.Number
            ? el.GetSingle() : -1f;

    /// <summary>
    /// Returns the document's pooled buffers, after which any getter that touches the cached
    /// elements throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _json?.Dispose();
    }
}
