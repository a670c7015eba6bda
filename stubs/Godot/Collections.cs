/*
 * Stand-in for the Godot 4 engine's C# API (GodotSharp): the engine's array. Elements are plain
 * objects where the engine has Variant.
 */
using System.Collections.Generic;

namespace Godot.Collections;

/// <summary>An array of values of any type.</summary>
public sealed class Array
{
    private readonly List<object> _items = new();

    /// <summary>The element at an index.</summary>
    public object this[int index] { get => _items[index]; set => _items[index] = value; }

    /// <summary>The number of elements.</summary>
    public int Count => _items.Count;

    /// <summary>Grows the array with nulls or cuts it to a size.</summary>
    public Error Resize(int newSize)
    {
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(null);
        return Error.Ok;
    }
}
