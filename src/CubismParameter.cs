using Brisaza.Live2D.Cubism.Core;

namespace Brisaza.Live2D.Cubism.Framework
{
    /// <summary>
    /// Represents a Cubism model parameter.
    /// </summary>
    public class CubismParameter
    {
        /// <summary>Execution context: associated model.</summary>
        public CubismNativeModel Model { get; }

        /// <summary>Initializes a new instance of <see cref="CubismParameter"/>.</summary>
        public CubismParameter(CubismNativeModel model)
        {
            Model = model;
        }

        /// <summary>Parameter ID (e.g., "PARAM_ANGLE_X").</summary>
        public string? Id { get; set; }

        /// <summary>Index in the model array.</summary>
        public int Index { get; set; }

        /// <summary>Current value.</summary>
        public float Value { get; set; } = 0.0f;

        /// <summary>Minimum value.</summary>
        public float MinimumValue { get; set; } = 0.0f;

        /// <summary>Maximum value.</summary>
        public float MaximumValue { get; set; } = 0.0f;

        /// <summary>Default value.</summary>
        public float DefaultValue { get; set; } = 0.0f;

        /// <summary>Applies the current value to the native model.</summary>
        public unsafe void ApplyToModel()
        {
            float* values = Model.GetParameterValues();
            values[Index] = Value;
        }
    }
}
