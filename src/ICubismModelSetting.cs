using System;
using System.Collections.Generic;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// The settings of a model, as its model3.json holds them. Indexes count from 0.
/// </summary>
public interface ICubismModelSetting : IDisposable
{
    /// <summary>The moc file's path, relative to the model's folder.</summary>
    string? GetModelFileName();

    /// <summary>The number of textures.</summary>
    int GetTextureCount();

    /// <summary>The path of the texture at <paramref name="index"/>.</summary>
    string GetTextureFileName(int index);

    /// <summary>The physics file's path, or null when there is none.</summary>
    string? GetPhysicsFileName();

    /// <summary>The pose file's path, or null when there is none.</summary>
    string? GetPoseFileName();

    /// <summary>The number of expressions.</summary>
    int GetExpressionCount();

    /// <summary>The name of the expression at <paramref name="index"/>.</summary>
    string GetExpressionName(int index);

    /// <summary>The file path of the expression at <paramref name="index"/>.</summary>
    string GetExpressionFileName(int index);

    /// <summary>The number of motion groups.</summary>
    int GetMotionGroupCount();

    /// <summary>The name of the motion group at <paramref name="index"/>, or null.</summary>
    string? GetMotionGroupName(int index);

    /// <summary>The number of motions in a group; 0 for an unknown group.</summary>
    int GetMotionCount(string groupName);

    /// <summary>The file path of a motion.</summary>
    string GetMotionFileName(string groupName, int index);

    /// <summary>The sound file path of a motion, or null when it has none.</summary>
    string? GetMotionSoundFileName(string groupName, int index);

    /// <summary>A motion's fade-in time in seconds, or -1 when not given.</summary>
    float GetMotionFadeInTimeValue(string groupName, int index);

    /// <summary>A motion's fade-out time in seconds, or -1 when not given.</summary>
    float GetMotionFadeOutTimeValue(string groupName, int index);

    /// <summary>The number of parameters in the EyeBlink group.</summary>
    int GetEyeBlinkParameterCount();

    /// <summary>The id of the EyeBlink group's parameter at <paramref name="index"/>.</summary>
    string? GetEyeBlinkParameterId(int index);

    /// <summary>The number of parameters in the LipSync group.</summary>
    int GetLipSyncParameterCount();

    /// <summary>The id of the LipSync group's parameter at <paramref name="index"/>.</summary>
    string? GetLipSyncParameterId(int index);

    /// <summary>The number of hit areas.</summary>
    int GetHitAreasCount();

    /// <summary>The drawable id of the hit area at <paramref name="index"/>.</summary>
    string? GetHitAreaId(int index);

    /// <summary>The name of the hit area at <paramref name="index"/>.</summary>
    string? GetHitAreaName(int index);

    /// <summary>The Layout's numbers by lowercased key; empty when there is no Layout.</summary>
    Dictionary<string, float> GetLayoutMap();
}
