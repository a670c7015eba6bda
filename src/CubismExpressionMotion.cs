/*
 * Reads an expression file into fade times and a list of parameter targets, then blends those
 * targets onto a model's live parameter values. The constructor parses the JSON once. Each
 * DoUpdateParameters call receives a fade weight, maps the model's parameter IDs to indices, and
 * applies every stored target by its Additive, Multiply or Overwrite rule. Results stay within the
 * parameter's minimum and maximum. The fade fields are inherited from ACubismMotion and fall back
 * to one second.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// Expression motion that can be played on a model.
/// </summary>
public class CubismExpressionMotion : ACubismMotion
{
    /// <summary>
    /// Default fade time in seconds if not specified in the file.
    /// </summary>
    private const float DefaultFadeTime = 1.0f;

    /// <summary>
    /// Expression parameters.
    /// </summary>
    private readonly List<ExpressionParameter> _parameters = [];

    /// <summary>
    /// Creates a new <see cref="CubismExpressionMotion"/> instance from JSON bytes.
    /// </summary>
    /// <param name="jsonBytes">The expression JSON file contents.</param>
    public CubismExpressionMotion(byte[] jsonBytes)
    {
        // Malformed JSON throws here, so a bad file fails when the expression is built rather than
        // during playback.
        using var doc = JsonDocument.Parse(jsonBytes);
        var root = doc.RootElement;

        // Parse fade times
        _fadeInSeconds = root.TryGetProperty("FadeInTime", out var fadeInProp) && fadeInProp.ValueKind == JsonValueKind.Number
            ? fadeInProp.GetSingle()
            : DefaultFadeTime;

        // A missing or non-numeric FadeOutTime falls back to DefaultFadeTime, as FadeInTime does
        // above; an explicit 0 is kept.
        _fadeOutSeconds = root.TryGetProperty("FadeOutTime", out var fadeOutProp) && fadeOutProp.ValueKind == JsonValueKind.Number
            ? fadeOutProp.GetSingle()
            : DefaultFadeTime;

        // Parse parameters
        if (root.TryGetProperty("Parameters", out var parametersProp))
        {
            // EnumerateArray throws if Parameters is not an array. Without a Parameters property
            // the list stays empty and the expression changes nothing.
            foreach (var paramElement in parametersProp.EnumerateArray())
            {
                // Only the exact, case-sensitive strings "Multiply" and "Overwrite" select those
                // modes.
                var blendType = paramElement.TryGetProperty("Blend", out var blendProp) && blendProp.ValueKind == JsonValueKind.String
                    ? ParseBlendType(blendProp.GetString())
                    : ExpressionBlendType.Additive; // Default is Additive

                // Id is required, and GetProperty throws if it is absent. A missing or non-numeric
                // Value becomes 0, which is a no-op under Additive.
                _parameters.Add(new ExpressionParameter
                {
                    ParameterId = paramElement.GetProperty("Id").GetString()!,
                    Value = paramElement.TryGetProperty("Value", out var valueProp) && valueProp.ValueKind == JsonValueKind.Number
                        ? valueProp.GetSingle()
                        : 0f,
                    BlendType = blendType
                });
            }
        }
    }

    /// <summary>
    /// Parses a blend type string into an <see cref="ExpressionBlendType"/>.
    /// </summary>
    private static ExpressionBlendType ParseBlendType(string? value)
    {
        return value switch
        {
            "Multiply" => ExpressionBlendType.Multiply,
            "Overwrite" => ExpressionBlendType.Overwrite,
            _ => ExpressionBlendType.Additive // Default to Additive for unknown values
        };
    }

    /// <summary>
    /// Updates the parameters of the given model using this expression's parameters.
    /// </summary>
    /// <param name="model">The Cubism model to be updated.</param>
    /// <param name="userTimeSeconds">Current time in seconds.</param>
    /// <param name="weight">Fade weight of the expression.</param>
    /// <param name="entry">Motion queue entry.</param>
    public override unsafe void DoUpdateParameters(CubismNativeModel model, float userTimeSeconds, float weight,
        CubismMotionQueueEntry entry)
    {
        // Get parameter pointers
        var paramIds = model.GetParameterIds();
        var paramValues = model.GetParameterValues();
        var paramMinValues = model.GetParameterMinimumValues();
        var paramMaxValues = model.GetParameterMaximumValues();

        // Build a dictionary for quick lookup of parameter index by ID
        var paramCount = model.ParameterCount;
        // The map is rebuilt on every call; if two model parameters shared an ID, the later index
        // would win.
        var paramMap = new Dictionary<string, int>(paramCount);
        for (var i = 0; i < paramCount; i++)
        {
            paramMap[CubismNativeModel.ReadStringFromPtrArray(paramIds, i)] = i;
        }

        // Apply expression parameters
        foreach (var expParam in _parameters)
        {
            // Entries naming parameters the model lacks are skipped silently.
            if (!paramMap.TryGetValue(expParam.ParameterId, out var paramIndex))
            {
                continue; // Parameter not found in model
            }

            // Apply blend based on type
            switch (expParam.BlendType)
            {
                // Example: a current value of 0.2 with Value 0.5 at weight 0.5 gives 0.45, which
                // is then clamped to the parameter's range.
                case ExpressionBlendType.Additive:
                    // Additive: value = value + expressionValue * weight
                    paramValues[paramIndex] = ClampParameterValue(
                        paramValues[paramIndex] + (expParam.Value * weight),
                        paramMinValues[paramIndex],
                        paramMaxValues[paramIndex]);
                    break;

                // Value 1 leaves the parameter unchanged. Value 2 at weight 0.5 scales it by 1.5,
                // and weight 0 always scales by 1.
                case ExpressionBlendType.Multiply:
                    // Multiply: value = value * (1.0 + (expressionValue - 1.0) * weight)
                    paramValues[paramIndex] = ClampParameterValue(
                        paramValues[paramIndex] * (1.0f + (expParam.Value - 1.0f) * weight),
                        paramMinValues[paramIndex],
                        paramMaxValues[paramIndex]);
                    break;

                // Only the expression value is clamped; the result is a weighted mix of it and the
                // current value. Example: current 0, Value 1 and weight 0.25 give 0.25.
                case ExpressionBlendType.Overwrite:
                    // Overwrite: value = value * (1.0 - weight) + expressionValue * weight
                    paramValues[paramIndex] = paramValues[paramIndex] * (1.0f - weight) +
                                              (ClampParameterValue(expParam.Value, paramMinValues[paramIndex], paramMaxValues[paramIndex]) * weight);
                    break;
            }
        }
    }

    /// <summary>
    /// Clamps a parameter value to its valid range.
    /// </summary>
    private static float ClampParameterValue(float value, float min, float max)
    {
        // Below min returns min, above max returns max; the two bounds are not checked against
        // each other.
        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }
}
