/*
 * Stand-in for the Godot 4 engine's C# API (GodotSharp): resources. Shader parameters are plain
 * objects where the engine has Variant. Image decodes PNG and JPEG through the StbImageSharp
 * package, which tells the format from the data itself, so either load call takes either
 * format; data it cannot decode gives Error.FileCorrupt. A decoded image keeps the channels of
 * its file (L8, La8, Rgb8 or Rgba8) until Convert, which here converts into Rgba8 only. Mipmaps
 * are not made, since nothing is drawn.
 */
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace Godot;

/// <summary>Base of the engine's data objects.</summary>
public class Resource : GodotObject
{
}

/// <summary>A shader program.</summary>
public class Shader : Resource
{
    /// <summary>The shader's source code.</summary>
    public string Code { get; set; }
}

/// <summary>Base of materials.</summary>
public class Material : Resource
{
}

/// <summary>A material drawn by a shader.</summary>
public class ShaderMaterial : Material
{
    private readonly Dictionary<string, object> _parameters = new();

    /// <summary>The shader the material uses.</summary>
    public Shader Shader { get; set; }

    /// <summary>Sets a uniform of the shader.</summary>
    public void SetShaderParameter(StringName param, object value) => _parameters[param] = value;

    /// <summary>The value set for a uniform, or null.</summary>
    public object GetShaderParameter(StringName param) => _parameters.GetValueOrDefault(param);
}

/// <summary>Pixel data in memory.</summary>
public class Image : Resource
{
    private static readonly Format[] FormatByChannels = { Format.L8, Format.La8, Format.Rgb8, Format.Rgba8 };

    private byte[] _data;
    private int _channels;
    private int _width;
    private int _height;

    /// <summary>Pixel layouts.</summary>
    public enum Format : long
    {
        /// <summary>One byte of luminance.</summary>
        L8 = 0,
        /// <summary>Luminance and alpha, a byte each.</summary>
        La8 = 1,
        /// <summary>Red, green and blue, a byte each.</summary>
        Rgb8 = 4,
        /// <summary>Red, green, blue and alpha, a byte each.</summary>
        Rgba8 = 5
    }

    /// <summary>Loads the image from a PNG file's bytes.</summary>
    public Error LoadPngFromBuffer(byte[] buffer) => Decode(buffer);

    /// <summary>Loads the image from a JPEG file's bytes.</summary>
    public Error LoadJpgFromBuffer(byte[] buffer) => Decode(buffer);

    /// <summary>The image's pixel layout.</summary>
    public Format GetFormat() => FormatByChannels[_channels - 1];

    /// <summary>Converts the pixels to another layout.</summary>
    public void Convert(Format format)
    {
        if (format != Format.Rgba8) throw new NotSupportedException("The stand-in converts into Rgba8 only.");
        var rgba = new byte[_width * _height * 4];
        bool grey = _channels < 3, alpha = _channels % 2 == 0;
        for (int p = 0, s = 0; p < rgba.Length; p += 4, s += _channels)
        {
            rgba[p] = _data[s];
            rgba[p + 1] = _data[grey ? s : s + 1];
            rgba[p + 2] = _data[grey ? s : s + 2];
            rgba[p + 3] = alpha ? _data[s + _channels - 1] : (byte)255;
        }
        _data = rgba;
        _channels = 4;
    }

    /// <summary>Makes the image's mipmaps.</summary>
    public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;

    /// <summary>The width in pixels.</summary>
    public int GetWidth() => _width;

    /// <summary>The height in pixels.</summary>
    public int GetHeight() => _height;

    private Error Decode(byte[] buffer)
    {
        ImageResult result;
        try
        {
            result = ImageResult.FromMemory(buffer);
        }
        catch (Exception)
        {
            return Error.FileCorrupt;
        }
        _data = result.Data;
        _channels = (int)result.Comp;
        _width = result.Width;
        _height = result.Height;
        return Error.Ok;
    }
}

/// <summary>A texture made from an Image.</summary>
public class ImageTexture : Resource
{
    /// <summary>A texture holding the image.</summary>
    public static ImageTexture CreateFromImage(Image image) => new();
}

/// <summary>The texture a Viewport draws into.</summary>
public class ViewportTexture : Resource
{
}
