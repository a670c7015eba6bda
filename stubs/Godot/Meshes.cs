/*
 * Stand-in for the Godot 4 engine's C# API (GodotSharp): meshes. An ArrayMesh keeps a copy of each
 * surface's arrays and hands out copies, so vertices read earlier do not change afterwards.
 * SurfaceUpdateVertexRegion writes little-endian (x, y) float pairs, 8 bytes a vertex, over the
 * surface's vertices from a byte offset. As in the engine, a surface's bounds are taken from its
 * vertices when it is added, and GetAabb gives CustomAabb instead when that is not empty.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Godot;

/// <summary>A mesh made of surfaces.</summary>
public class Mesh : Resource
{
    private protected readonly List<Collections.Array> _surfaces = new();
    private protected Aabb _aabb;
    private protected Aabb _customAabb;

    /// <summary>Slots of a surface's arrays.</summary>
    public enum ArrayType : long
    {
        /// <summary>Vertex positions.</summary>
        Vertex = 0,
        /// <summary>Texture coordinates.</summary>
        TexUV = 4,
        /// <summary>Triangle indices.</summary>
        Index = 12,
        /// <summary>The number of slots.</summary>
        Max = 13
    }

    /// <summary>How a surface's vertices form primitives.</summary>
    public enum PrimitiveType : long
    {
        /// <summary>Each three indices make a triangle.</summary>
        Triangles = 3
    }

    /// <summary>The mesh's bounds.</summary>
    public Aabb GetAabb() => _customAabb != default ? _customAabb : _aabb;

    /// <summary>A copy of a surface's arrays.</summary>
    public Collections.Array SurfaceGetArrays(int surfIdx) => Copy(_surfaces[surfIdx]);

    private protected static Collections.Array Copy(Collections.Array arrays)
    {
        var copy = new Collections.Array();
        copy.Resize(arrays.Count);
        for (int i = 0; i < arrays.Count; i++)
            copy[i] = arrays[i] is Array array ? array.Clone() : arrays[i];
        return copy;
    }
}

/// <summary>A mesh built from arrays.</summary>
public class ArrayMesh : Mesh
{
    /// <summary>Bounds that replace the ones taken from the vertices.</summary>
    public Aabb CustomAabb { get => _customAabb; set => _customAabb = value; }

    /// <summary>Adds a surface from arrays laid out by ArrayType.</summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays)
    {
        _surfaces.Add(Copy(arrays));
        var vertices = (Vector2[])arrays[(int)ArrayType.Vertex];
        float minX = vertices[0].X, minY = vertices[0].Y, maxX = minX, maxY = minY;
        foreach (var v in vertices)
        {
            minX = Math.Min(minX, v.X);
            minY = Math.Min(minY, v.Y);
            maxX = Math.Max(maxX, v.X);
            maxY = Math.Max(maxY, v.Y);
        }
        var bounds = new Aabb(new Vector3(minX, minY, 0), new Vector3(maxX - minX, maxY - minY, 0));
        _aabb = _surfaces.Count == 1 ? bounds : _aabb.Merge(bounds);
    }

    /// <summary>Writes vertex data over a surface's vertices, starting at a byte offset.</summary>
    public void SurfaceUpdateVertexRegion(int surfIdx, int offset, byte[] data)
    {
        var vertices = (Vector2[])_surfaces[surfIdx][(int)ArrayType.Vertex];
        for (int i = 0; i + 8 <= data.Length; i += 8)
        {
            vertices[(offset + i) / 8] = new Vector2(
                BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(i)),
                BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(i + 4)));
        }
    }
}
