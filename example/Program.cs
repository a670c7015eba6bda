/*
 * The start: does the engine's part and no more. It builds the root Window with the game's
 * autoload /root/EventController, loads the mods from mods/ and stubs/mods/, puts a Control of
 * 800x600 under the root and loads a model on it through Live2DService. It starts the first
 * motion of a group and an expression, runs about 60 frames a second for the seconds given, prints
 * what the model came to, then frees the node.
 * Arguments: [model path in the mods] [motion group] [expression] [seconds]; the defaults play the
 * sample for three seconds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Brisaza.Core.Mods;
using Brisaza.Core.UI.Event;
using Brisaza.Live2D.Cubism.Framework;
using Brisaza.Live2D.Cubism.Services;
using Godot;

string modelPath = args.Length > 0 ? args[0] : "models/sample/sample.model3.json";
string group = args.Length > 1 ? args[1] : "Idle";
string expression = args.Length > 2 ? args[2] : "smile";
float seconds = args.Length > 3 ? float.Parse(args[3], CultureInfo.InvariantCulture) : 3f;

string repo = Directory.GetCurrentDirectory();
while (!File.Exists(Path.Combine(repo, "Brisaza.Live2D.slnx")) && Directory.GetParent(repo) != null)
    repo = Directory.GetParent(repo)!.FullName;

var root = new Window { Name = "root", Size = new Vector2I(1280, 720) };
var events = new SceneEventController { Name = "EventController" };
root.AddChild(events);
ModManager.Load(Path.Combine(repo, "mods"), Path.Combine(repo, "stubs", "mods"));
var parent = new Control { Name = "Stage", Size = new Vector2(800, 600) };
root.AddChild(parent);

var node = Live2DService.CreateModel(parent, modelPath, "Model");
node.StartMotion(group, 0);
node.StartExpression(expression);

int frames = (int)(seconds * 60);
for (int i = 0; i < frames; i++)
{
    Thread.Sleep(16);
    events._Process(1.0 / 60);
}

Console.WriteLine($"Position {node.Position} Scale {node.Scale}");
unsafe
{
    foreach (var p in node.Parameters)
        Console.WriteLine($"parameter {p.Id} = {p.Model.GetParameterValues()[p.Index]:F3}");
    foreach (var part in node.PartOpacities)
        Console.WriteLine($"part {part.Id} opacity = {part.Model.GetPartOpacities()[part.Index]:F3}");
}
int meshes = 0;
for (int i = 0; i < node.GetChildCount(); i++)
{
    if (node.GetChild(i) is not MeshInstance2D mesh) continue;
    var vertices = (Vector2[])((ArrayMesh)mesh.Mesh).SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex];
    Console.WriteLine($"mesh {meshes++}: z {mesh.ZIndex} visible {mesh.Visible} first vertex {vertices[0]}");
}
node.QueueFree();
