/*
 * Stand-in for the Godot 4 engine's C# API (GodotSharp): errors, the clock, printing and the
 * Export attribute. GetTicksMsec counts real milliseconds from the clock's first use. GD prints to
 * the console: plain lines to standard output, warnings and errors to standard error with the
 * engine's "WARNING: " and "ERROR: " marks.
 */
using System;
using System.Diagnostics;

namespace Godot;

/// <summary>The engine's error codes.</summary>
public enum Error : long
{
    /// <summary>No error.</summary>
    Ok = 0,
    /// <summary>The data is corrupt.</summary>
    FileCorrupt = 16
}

/// <summary>The engine's clock.</summary>
public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>Milliseconds since the engine started.</summary>
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}

/// <summary>The engine's print calls.</summary>
public static class GD
{
    /// <summary>Prints a line.</summary>
    public static void Print(string what) => Console.Out.WriteLine(what);

    /// <summary>Prints a warning.</summary>
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    /// <summary>Prints an error.</summary>
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
}

/// <summary>Shows a member in the editor's inspector.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
}
