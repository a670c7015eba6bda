/*
 * Stand-in for the Godot 4 engine's C# API (GodotSharp): canvas items and viewports. They keep
 * their properties and draw nothing. GetViewportRect gives the size of the nearest Window or
 * SubViewport up the tree, or a zero rectangle when there is none.
 */
namespace Godot;

/// <summary>A node drawn on a 2D canvas.</summary>
public class CanvasItem : Node
{
    /// <summary>Whether the item is drawn.</summary>
    public bool Visible { get; set; } = true;

    /// <summary>The item's draw order.</summary>
    public int ZIndex { get; set; }

    /// <summary>Whether ZIndex adds to the parent's.</summary>
    public bool ZAsRelative { get; set; } = true;

    /// <summary>The material the item is drawn with.</summary>
    public Material Material { get; set; }

    /// <summary>The rectangle of the viewport the item is in.</summary>
    public Rect2 GetViewportRect()
    {
        for (Node node = GetParent(); node != null; node = node.GetParent())
        {
            if (node is Window window) return new Rect2(new Vector2(window.Size.X, window.Size.Y));
            if (node is SubViewport sub) return new Rect2(new Vector2(sub.Size.X, sub.Size.Y));
        }
        return default;
    }
}

/// <summary>A 2D node with a position and scale.</summary>
public class Node2D : CanvasItem
{
    /// <summary>Position relative to the parent.</summary>
    public Vector2 Position { get; set; }

    /// <summary>Scale relative to the parent.</summary>
    public Vector2 Scale { get; set; } = Vector2.One;
}

/// <summary>A user-interface node with a rectangle.</summary>
public class Control : CanvasItem
{
    /// <summary>The control's size.</summary>
    public Vector2 Size { get; set; }
}

/// <summary>A 2D node that shows a mesh.</summary>
public class MeshInstance2D : Node2D
{
    /// <summary>The mesh shown.</summary>
    public Mesh Mesh { get; set; }
}

/// <summary>A surface that nodes are drawn into.</summary>
public class Viewport : Node
{
    private readonly ViewportTexture _texture = new();

    /// <summary>Whether the background is transparent.</summary>
    public bool TransparentBg { get; set; }

    /// <summary>The texture the viewport draws into.</summary>
    public ViewportTexture GetTexture() => _texture;
}

/// <summary>An off-screen viewport.</summary>
public class SubViewport : Viewport
{
    /// <summary>When the viewport redraws.</summary>
    public enum UpdateMode : long
    {
        /// <summary>Every frame.</summary>
        Always = 4
    }

    /// <summary>The viewport's size in pixels.</summary>
    public Vector2I Size { get; set; }

    /// <summary>When the viewport redraws.</summary>
    public UpdateMode RenderTargetUpdateMode { get; set; }
}

/// <summary>A window; the scene tree's root is one.</summary>
public class Window : Viewport
{
    /// <summary>The window's size in pixels.</summary>
    public Vector2I Size { get; set; }
}
