/*
 * Sway read from a physics3.json file. Each setting is a sub rig: a chain of particles whose first
 * one, the root, follows the rig's translation, while gravity plus wind, turned by the rig's angle,
 * pull the others. Particles live in a y-down space, so the format's gravity (0, -1) hangs a chain
 * toward +Y. Inputs map their parameter from its own range into the rig's normalization range
 * (degrees for Angle), weighted in percent, and sum into the translation and angle. A step lasts
 * dt·Fps frames, cut to one frame so a long step cannot blow up, times each particle's Delay: the
 * particle moves by its velocity and by the force times its Acceleration, is put back at its Radius
 * from the particle before it, and keeps Mobility^frames of the velocity that results. A zero step
 * moves nothing. Outputs read the segment ending at VertexIndex against its rest shape (the
 * initial positions): Angle its turn in radians, X / Y its offset; times the scale, Reflect
 * negates, Weight in percent blends it over the parameter's value, clamped to the parameter's
 * range. Parameter ids the model lacks are skipped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// Simulates the particle chains of a physics3.json file and writes them to model parameters.
/// </summary>
public class CubismPhysics
{
    private readonly CubismPhysicsSubRig[] _rigs;
    private readonly CubismPhysicsInput[] _inputs;
    private readonly CubismPhysicsOutput[] _outputs;
    private readonly CubismPhysicsParticle[] _particles;
    /// <summary>Gravity plus wind, in the particles' y-down space.</summary>
    private readonly float _forceX;
    private readonly float _forceY;
    private readonly float _fps;
    /// <summary>The model the parameter indices were resolved against.</summary>
    private CubismNativeModel _model;

    /// <summary>
    /// Reads the physics settings.
    /// </summary>
    /// <param name="physics3Json">The physics3.json file contents.</param>
    public CubismPhysics(byte[] physics3Json)
    {
        using var doc = JsonDocument.Parse(physics3Json);
        var root = doc.RootElement;
        var meta = root.GetProperty("Meta");
        var forces = meta.GetProperty("EffectiveForces");
        var gravity = forces.GetProperty("Gravity");
        var wind = forces.GetProperty("Wind");
        _forceX = X(gravity) + X(wind);
        _forceY = -(Y(gravity) + Y(wind));
        _fps = meta.TryGetProperty("Fps", out var fps) && fps.GetSingle() > 0 ? fps.GetSingle() : 30f;

        var rigs = new List<CubismPhysicsSubRig>();
        var inputs = new List<CubismPhysicsInput>();
        var outputs = new List<CubismPhysicsOutput>();
        var particles = new List<CubismPhysicsParticle>();
        foreach (var setting in root.GetProperty("PhysicsSettings").EnumerateArray())
        {
            var rig = new CubismPhysicsSubRig
            {
                BaseInputIndex = inputs.Count,
                BaseOutputIndex = outputs.Count,
                BaseParticleIndex = particles.Count,
            };
            foreach (var input in setting.GetProperty("Input").EnumerateArray())
            {
                inputs.Add(new CubismPhysicsInput
                {
                    ParameterId = input.GetProperty("Source").GetProperty("Id").GetString(),
                    Weight = input.GetProperty("Weight").GetSingle(),
                    Type = Enum.Parse<CubismPhysicsSource>(input.GetProperty("Type").GetString()!),
                    Reflect = input.GetProperty("Reflect").GetBoolean(),
                });
            }

            foreach (var output in setting.GetProperty("Output").EnumerateArray())
            {
                var type = Enum.Parse<CubismPhysicsSource>(output.GetProperty("Type").GetString()!);
                var scale = output.GetProperty("Scale").GetSingle();
                outputs.Add(new CubismPhysicsOutput
                {
                    ParameterId = output.GetProperty("Destination").GetProperty("Id").GetString(),
                    VertexIndex = output.GetProperty("VertexIndex").GetInt32(),
                    TranslationScaleX = type == CubismPhysicsSource.X ? scale : 0f,
                    TranslationScaleY = type == CubismPhysicsSource.Y ? scale : 0f,
                    AngleScale = type == CubismPhysicsSource.Angle ? scale : 0f,
                    Weight = output.GetProperty("Weight").GetSingle(),
                    Type = type,
                    Reflect = output.GetProperty("Reflect").GetBoolean(),
                });
            }

            foreach (var vertex in setting.GetProperty("Vertices").EnumerateArray())
            {
                var position = vertex.GetProperty("Position");
                particles.Add(new CubismPhysicsParticle
                {
                    InitialX = X(position),
                    InitialY = Y(position),
                    PositionX = X(position),
                    PositionY = Y(position),
                    Mobility = vertex.GetProperty("Mobility").GetSingle(),
                    Delay = vertex.GetProperty("Delay").GetSingle(),
                    Acceleration = vertex.GetProperty("Acceleration").GetSingle(),
                    Radius = vertex.GetProperty("Radius").GetSingle(),
                });
            }

            var normalization = setting.GetProperty("Normalization");
            rig.NormalizationPosition = Normalization(normalization.GetProperty("Position"));
            rig.NormalizationAngle = Normalization(normalization.GetProperty("Angle"));
            rig.InputCount = inputs.Count - rig.BaseInputIndex;
            rig.OutputCount = outputs.Count - rig.BaseOutputIndex;
            rig.ParticleCount = particles.Count - rig.BaseParticleIndex;
            rigs.Add(rig);
        }

        _rigs = rigs.ToArray();
        _inputs = inputs.ToArray();
        _outputs = outputs.ToArray();
        _particles = particles.ToArray();
    }

    /// <summary>
    /// Moves every chain by its inputs over the time step and writes the outputs to the model.
    /// </summary>
    /// <param name="model">The model whose parameters are read and written.</param>
    /// <param name="deltaTimeSeconds">Delta time in seconds.</param>
    public unsafe void Evaluate(CubismNativeModel model, float deltaTimeSeconds)
    {
        if (model != _model) ResolveIndices(model);
        var values = model.GetParameterValues();
        var minimums = model.GetParameterMinimumValues();
        var maximums = model.GetParameterMaximumValues();
        var defaults = model.GetParameterDefaultValues();
        var frames = deltaTimeSeconds > 0f ? MathF.Min(deltaTimeSeconds * _fps, 1f) : 0f;

        foreach (var rig in _rigs)
        {
            float x = 0f, y = 0f, angle = 0f;
            for (var i = rig.BaseInputIndex; i < rig.BaseInputIndex + rig.InputCount; i++)
            {
                var input = _inputs[i];
                var p = input.SourceParameterIndex;
                if (p < 0) continue;

                var range = input.Type == CubismPhysicsSource.Angle ? rig.NormalizationAngle : rig.NormalizationPosition;
                var value = Normalize(values[p], minimums[p], defaults[p], maximums[p], range) * input.Weight / 100f;
                if (input.Reflect) value = -value;
                if (input.Type == CubismPhysicsSource.X) x += value;
                else if (input.Type == CubismPhysicsSource.Y) y += value;
                else angle += value;
            }

            if (frames > 0f) Step(rig, x, y, CubismMath.DegreesToRadian(angle), frames);

            for (var i = rig.BaseOutputIndex; i < rig.BaseOutputIndex + rig.OutputCount; i++)
            {
                var output = _outputs[i];
                var p = output.DestinationParameterIndex;
                if (p < 0) continue;

                var particle = _particles[rig.BaseParticleIndex + output.VertexIndex];
                var parent = _particles[rig.BaseParticleIndex + output.VertexIndex - 1];
                var restX = particle.InitialX - parent.InitialX;
                var restY = particle.InitialY - parent.InitialY;
                var dx = particle.PositionX - parent.PositionX;
                var dy = particle.PositionY - parent.PositionY;
                var value = output.Type switch
                {
                    CubismPhysicsSource.X => (dx - restX) * output.TranslationScaleX,
                    CubismPhysicsSource.Y => (dy - restY) * output.TranslationScaleY,
                    _ => CubismMath.DirectionToRadian(restX, restY, dx, dy) * output.AngleScale,
                };
                if (output.Reflect) value = -value;
                var weight = output.Weight / 100f;
                values[p] = Math.Clamp((values[p] * (1f - weight)) + (value * weight), minimums[p], maximums[p]);
            }
        }
    }

    /// <summary>
    /// Puts the root at its translation and moves the rest of the chain for the given frames.
    /// </summary>
    private void Step(CubismPhysicsSubRig rig, float x, float y, float angle, float frames)
    {
        // The force turned by the rig's angle: angle 0 keeps it, as RadianToDirection maps 0 to (0, 1).
        CubismMath.RadianToDirection(angle, out var sin, out var cos);
        var forceX = (_forceX * cos) + (_forceY * sin);
        var forceY = (_forceY * cos) - (_forceX * sin);

        ref var root = ref _particles[rig.BaseParticleIndex];
        root.PositionX = root.InitialX + x;
        root.PositionY = root.InitialY + y;

        for (var i = rig.BaseParticleIndex + 1; i < rig.BaseParticleIndex + rig.ParticleCount; i++)
        {
            ref var p = ref _particles[i];
            ref var parent = ref _particles[i - 1];
            var t = frames * p.Delay;
            p.LastPositionX = p.PositionX;
            p.LastPositionY = p.PositionY;
            p.ForceX = forceX * p.Acceleration;
            p.ForceY = forceY * p.Acceleration;

            var dx = p.PositionX + (p.VelocityX * t) + (p.ForceX * t * t) - parent.PositionX;
            var dy = p.PositionY + (p.VelocityY * t) + (p.ForceY * t * t) - parent.PositionY;
            var length = MathF.Sqrt((dx * dx) + (dy * dy));
            var toRadius = length > 0f ? p.Radius / length : 0f;
            p.PositionX = parent.PositionX + (dx * toRadius);
            p.PositionY = parent.PositionY + (dy * toRadius);

            var keep = MathF.Pow(p.Mobility, t) / t;
            p.VelocityX = (p.PositionX - p.LastPositionX) * keep;
            p.VelocityY = (p.PositionY - p.LastPositionY) * keep;
        }
    }

    /// <summary>
    /// Maps the inputs' and outputs' parameter ids to the model's indices; -1 where the model lacks one.
    /// </summary>
    private void ResolveIndices(CubismNativeModel model)
    {
        _model = model;
        var indices = new Dictionary<string, int>();
        var ids = model.GetParameterIds();
        for (var i = 0; i < model.ParameterCount; i++)
        {
            indices[CubismNativeModel.ReadStringFromPtrArray(ids, i)!] = i;
        }

        for (var i = 0; i < _inputs.Length; i++)
        {
            _inputs[i].SourceParameterIndex = indices.GetValueOrDefault(_inputs[i].ParameterId!, -1);
        }

        for (var i = 0; i < _outputs.Length; i++)
        {
            _outputs[i].DestinationParameterIndex = indices.GetValueOrDefault(_outputs[i].ParameterId!, -1);
        }
    }

    /// <summary>
    /// Maps a value from a parameter's range into a normalization range, each side of the default
    /// on its own; a side of zero width maps to the normalization default.
    /// </summary>
    private static float Normalize(float value, float minimum, float @default, float maximum, CubismPhysicsNormalization range)
    {
        if (value > @default)
        {
            return maximum > @default
                ? range.Default + ((value - @default) / (maximum - @default) * (range.Maximum - range.Default))
                : range.Default;
        }

        return @default > minimum
            ? range.Default + ((@default - value) / (@default - minimum) * (range.Minimum - range.Default))
            : range.Default;
    }

    private static CubismPhysicsNormalization Normalization(JsonElement element) => new()
    {
        Minimum = element.GetProperty("Minimum").GetSingle(),
        Maximum = element.GetProperty("Maximum").GetSingle(),
        Default = element.GetProperty("Default").GetSingle(),
    };

    private static float X(JsonElement vector) => vector.GetProperty("X").GetSingle();

    private static float Y(JsonElement vector) => vector.GetProperty("Y").GetSingle();
}
