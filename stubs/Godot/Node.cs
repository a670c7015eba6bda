/*
 * Stand-in for the Godot 4 engine's C# API (GodotSharp): the node tree. Nodes keep their name,
 * parent and children. There is no frame loop, so QueueFree at once calls _ExitTree down the
 * node's subtree, children before their parent and still in the tree as the engine does, then
 * takes the node out of the tree.
 * An absolute path "/root/..." resolves from the top ancestor when that one is named "root".
 */
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>Base of every engine object.</summary>
public class GodotObject : IDisposable
{
    /// <summary>Releases the engine object; the stand-in holds none.</summary>
    public void Dispose()
    {
    }
}

/// <summary>An interned name, such as a node's name.</summary>
public sealed class StringName
{
    private readonly string _name;

    private StringName(string name) => _name = name;

    /// <summary>Makes a StringName from a string.</summary>
    public static implicit operator StringName(string from) => new(from);

    /// <summary>The name as a string.</summary>
    public static implicit operator string(StringName from) => from?._name;

    /// <summary>The name.</summary>
    public override string ToString() => _name;
}

/// <summary>A path to a node, relative ("A/B") or absolute ("/root/A").</summary>
public sealed class NodePath
{
    private readonly string _path;

    private NodePath(string path) => _path = path;

    /// <summary>Makes a NodePath from a string.</summary>
    public static implicit operator NodePath(string from) => new(from);

    /// <summary>The path as written.</summary>
    public override string ToString() => _path;
}

/// <summary>A node of the scene tree.</summary>
public class Node : GodotObject
{
    private readonly List<Node> _children = new();
    private Node _parent;
    private string _name = "";

    /// <summary>The node's name, unique among its siblings.</summary>
    public StringName Name { get => _name; set => _name = value; }

    /// <summary>Adds a node as the last child.</summary>
    public void AddChild(Node node)
    {
        node._parent = this;
        _children.Add(node);
    }

    /// <summary>The parent node, or null.</summary>
    public Node GetParent() => _parent;

    /// <summary>The number of children.</summary>
    public int GetChildCount() => _children.Count;

    /// <summary>The child at an index.</summary>
    public Node GetChild(int idx) => _children[idx];

    /// <summary>The node at a path, or null when there is none or it is not a T.</summary>
    public T GetNodeOrNull<T>(NodePath path) where T : class
    {
        string text = path.ToString();
        string[] names = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
        Node node = this;
        int first = 0;
        if (text.StartsWith('/'))
        {
            while (node._parent != null) node = node._parent;
            if (names.Length == 0 || node._name != "root" || names[0] != "root") return null;
            first = 1;
        }
        for (int i = first; i < names.Length && node != null; i++)
            node = node._children.Find(c => c._name == names[i]);
        return node as T;
    }

    /// <summary>Frees the node: _ExitTree runs down its subtree, then it leaves its parent.</summary>
    public void QueueFree()
    {
        PropagateExitTree();
        _parent?._children.Remove(this);
        _parent = null;
    }

    /// <summary>Called each frame.</summary>
    public virtual void _Process(double delta)
    {
    }

    /// <summary>Called when the node leaves the tree, after its children have left.</summary>
    public virtual void _ExitTree()
    {
    }

    private void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--) _children[i].PropagateExitTree();
        _ExitTree();
    }
}
