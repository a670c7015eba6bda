using Brisaza.Live2D.Cubism.Core;

namespace Brisaza.Live2D.Cubism.Framework
{
    /// <summary>
    /// Represents a Cubism model part.
    /// </summary>
    public class CubismPartOpacity
    {
        /// <summary>Execution context: associated model.</summary>
        public CubismNativeModel Model { get; }

        /// <summary>Initializes a new instance of <see cref="CubismPartOpacity"/>.</summary>
        public CubismPartOpacity(CubismNativeModel model)
        {
            Model = model;
        }

        /// <summary>Part ID (e.g., "PARTS_ID_HEAD").</summary>
        public string? Id { get; set; }

        /// <summary>Index in the model array.</summary>
        public int Index { get; set; }

        /// <summary>Current opacity value.</summary>
        public float Value { get; set; } = 0.0f;

        /// <summary>Applies the current opacity to the native model.</summary>
        public unsafe void ApplyToModel()
        {
            float* values = Model.GetPartOpacities();
            values[Index] = Value;
        }
    }
}
