/*
 * Builds a CubismModelNode under a given parent from a small configuration and starts its load.
 * The short CreateModel overload only fills a Live2DModelConfig and forwards it, so every model
 * takes the same path. That path picks a fit mode, creates the node with anchors and the blink
 * setting, attaches it to the parent, applies any position and scale, and then calls
 * LoadModelFromMod. Live2DModelConfig is a plain holder of fields; ModelPath and NodeName have no
 * usable default and must be set by the caller. Giving a Position switches fitting off: a config
 * with Position (100, 200) and ScaleFit Stretch yields a node with ScaleFit None placed at (100,
 * 200).
 */
using Brisaza.Live2D.Cubism.Framework;
using Godot;

namespace Brisaza.Live2D.Cubism.Services;

/// <summary>
/// Simple configuration for loading a Live2D model.
/// </summary>
public class Live2DModelConfig
{
    /// <summary>
    /// Path to the model file (.model3.json). Can use res:// or relative paths.
    /// </summary>
    public string ModelPath = null!;

    /// <summary>
    /// Optional mod ID. If provided, scans mod directory for .model3.json file.
    /// </summary>
    public string? ModId;

    /// <summary>
    /// Name for the model node in the scene tree.
    /// </summary>
    public string NodeName = null!;

    /// <summary>
    /// Optional position to set after loading. If null, model stays at node origin (0,0).
    /// </summary>
    public Vector2? Position;

    /// <summary>
    /// Optional scale to set after loading. If null, model stays at node scale (1,1).
    /// </summary>
    public Vector2? Scale;

    /// <summary>
    /// Horizontal anchor point for the model sprite (0.0 = left, 0.5 = center, 1.0 = right).
    /// Default is 0.5 (center).
    /// </summary>
    public float AnchorX = 0.5f;

    /// <summary>
    /// Vertical anchor point for the model sprite (0.0 = top, 0.5 = center, 1.0 = bottom).
    /// Default is 0.5 (center).
    /// </summary>
    public float AnchorY = 0.5f;

    /// <summary>
    /// How to scale the model to fit the viewport (viewport mode only).
    /// - <see cref="Cubism.Framework.FitMode.FitAuto"/> (default): Maintains uniform scale like in game.
    ///   Horizontal mode won't squash vertically, vertical mode won't squash horizontally.
    /// - <see cref="Cubism.Framework.FitMode.Stretch"/>: Stretches independently to fill viewport, filling both width and height completely.
    /// - <see cref="Cubism.Framework.FitMode.Preview"/>: Shows full model with letterboxing/pillarboxing at native resolution.
    /// Ignored if Position is explicitly set (viewport-independent mode).
    /// </summary>
    public FitMode ScaleFit = FitMode.FitAuto;

    /// <summary>
    /// Enables automatic Eye Blink effect.
    /// </summary>
    public bool EnableEyeBlink = true;
}

/// <summary>
/// Centralized service for loading Live2D models in any screen or component.
/// Handles model lifecycle management to prevent GPU resource conflicts.
/// </summary>
public static class Live2DService
{
    /// <summary>
    /// Creates and inserts a Live2D model into the specified parent node.
    /// Use this in shops, menus, z-levels, etc.
    /// </summary>
    /// <param name="parent">Parent node to add the model to (e.g., a shop control or z-level node)</param>
    /// <param name="modelPath">Path to the Live2D model file (.model3.json)</param>
    /// <param name="nodeName">Name for the model node in the scene tree</param>
    /// <param name="modId">Optional mod ID. If provided, scans mod directory for .model3.json file</param>
    /// <returns>The created model node, ready to use</returns>
    public static CubismModelNode CreateModel(Node parent, string modelPath, string nodeName, string? modId = null)
    {
        // The initializer leaves every other option at its field default: anchors at 0.5, FitAuto
        // scaling, eye blink on, and no position or scale, so the node keeps its starting
        // transform.
        return CreateModel(parent, new Live2DModelConfig
        {
            ModelPath = modelPath,
            ModId = modId,
            NodeName = nodeName
        });
    }

    /// <summary>
    /// Creates and inserts a Live2D model with simple configuration.
    /// Use this for straightforward cases where you just need positioning and scaling.
    /// For debugging or advanced features, create a <see cref="CubismModelNode"/> directly.
    /// </summary>
    /// <param name="parent">Parent node to add the model to (e.g., a shop control or z-level node)</param>
    /// <param name="config">Configuration including position and scale</param>
    /// <returns>The created model node, ready to use</returns>
    public static CubismModelNode CreateModel(Node parent, Live2DModelConfig config)
    {
        // When explicit position provided, disable auto-fit (position overrides viewport scaling)
        var effectiveFitMode = config.Position.HasValue ? FitMode.None : config.ScaleFit;

        // Create the model node
        var modelNode = new CubismModelNode
        {
            Name = config.NodeName,
            AnchorX = config.AnchorX,
            AnchorY = config.AnchorY,
            ScaleFit = effectiveFitMode,
            EnableEyeBlink = config.EnableEyeBlink
        };

        // Insert it into the tree
        parent.AddChild(modelNode);

        // Apply optional transforms
        if (config.Position.HasValue)
            modelNode.Position = config.Position.Value;

        // Scale is applied whether or not a position was given, and both transforms are set after
        // the node is already a child of parent. When a position was given the fit mode is None,
        // so this scale is the only sizing set here. Without a position, it is set alongside the
        // chosen fit mode.
        if (config.Scale.HasValue)
            modelNode.Scale = config.Scale.Value;

        // Load the model
        modelNode.LoadModelFromMod(config.ModelPath, config.ModId);

        // The node is returned right after LoadModelFromMod is called and is already attached to
        // parent, so the caller must not add it to the tree a second time.
        return modelNode;
    }
}
