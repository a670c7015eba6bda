/*
 * Maps model units to view units, in which the viewport is 2 units high and y points up:
 * view = model * Scale + Translate. The model's canvas is taken as centred on the model's origin.
 * By default the canvas is 2 units high with its centre at the view's origin. SetupFromLayout
 * reads a model3.json Layout: width (else height) scales the canvas uniformly to that size, then
 * x / centerx and y / centery place its centre, and left, right, top and bottom its edges.
 */
using System.Collections.Generic;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// The scale and translation that place a model's canvas in view units.
/// </summary>
public class CubismModelMatrix
{
    private readonly float _width;
    private readonly float _height;

    /// <summary>View units per model unit, horizontally.</summary>
    public float ScaleX { get; private set; }

    /// <summary>View units per model unit, vertically.</summary>
    public float ScaleY { get; private set; }

    /// <summary>Where the model's origin lands, view x.</summary>
    public float TranslateX { get; private set; }

    /// <summary>Where the model's origin lands, view y (up).</summary>
    public float TranslateY { get; private set; }

    /// <summary>
    /// Creates the matrix for a canvas of the given size in model units, 2 view units high.
    /// </summary>
    public CubismModelMatrix(float width, float height)
    {
        _width = width;
        _height = height;
        ScaleX = ScaleY = 2f / height;
    }

    /// <summary>
    /// Applies a Layout with lowercased keys (width, height, x, y, centerx, centery, top, bottom,
    /// left, right), in view units.
    /// </summary>
    public void SetupFromLayout(Dictionary<string, float> layout)
    {
        if (layout.TryGetValue("width", out float width)) ScaleX = ScaleY = width / _width;
        else if (layout.TryGetValue("height", out float height)) ScaleX = ScaleY = height / _height;

        // The canvas reaches half its scaled size from its centre to each edge.
        float halfWidth = _width * ScaleX / 2f;
        float halfHeight = _height * ScaleY / 2f;
        foreach (var (key, value) in layout)
        {
            switch (key)
            {
                case "x": case "centerx": TranslateX = value; break;
                case "y": case "centery": TranslateY = value; break;
                case "left": TranslateX = value + halfWidth; break;
                case "right": TranslateX = value - halfWidth; break;
                case "top": TranslateY = value - halfHeight; break;
                case "bottom": TranslateY = value + halfHeight; break;
            }
        }
    }
}
