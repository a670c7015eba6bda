/*
 * A point (X, Y) that follows the target given by Set. Each Update turns the point's velocity
 * toward the target at a bounded acceleration, up to a top speed, and never faster than the
 * point can still brake to a stop on the target; a step that would reach or pass the target ends
 * on it. So a jump from 0 to 1 speeds up and slows down gently, takes about half a second, and
 * does not overshoot.
 */
using System;

namespace Brisaza.Live2D.Cubism.Framework;

/// <summary>
/// A point that moves smoothly, at a bounded speed, toward the point last set (face tracking).
/// </summary>
public class CubismTargetPoint
{
    /// <summary>Top speed, in units per second.</summary>
    private const float MaxSpeed = 4f;

    /// <summary>Largest change of velocity, in units per second squared.</summary>
    private const float MaxAcceleration = 16f;

    private float _targetX;
    private float _targetY;
    private float _velocityX;
    private float _velocityY;

    /// <summary>The point's current x.</summary>
    public float X { get; private set; }

    /// <summary>The point's current y.</summary>
    public float Y { get; private set; }

    /// <summary>
    /// Sets the point to move toward.
    /// </summary>
    public void Set(float x, float y)
    {
        _targetX = x;
        _targetY = y;
    }

    /// <summary>
    /// Moves the point toward the target by one time step.
    /// </summary>
    /// <param name="deltaTimeSeconds">Delta time in seconds.</param>
    public void Update(float deltaTimeSeconds)
    {
        float dx = _targetX - X;
        float dy = _targetY - Y;
        float distance = MathF.Sqrt(dx * dx + dy * dy);
        if (distance == 0f)
        {
            _velocityX = _velocityY = 0f;
            return;
        }

        // The wanted velocity points at the target; its speed is the one from which braking at
        // MaxAcceleration stops on the target, capped at MaxSpeed.
        float speed = MathF.Min(MaxSpeed, MathF.Sqrt(2f * MaxAcceleration * distance));
        float changeX = dx / distance * speed - _velocityX;
        float changeY = dy / distance * speed - _velocityY;
        float change = MathF.Sqrt(changeX * changeX + changeY * changeY);
        float maxChange = MaxAcceleration * deltaTimeSeconds;
        if (change > maxChange)
        {
            changeX *= maxChange / change;
            changeY *= maxChange / change;
        }
        _velocityX += changeX;
        _velocityY += changeY;

        float stepX = _velocityX * deltaTimeSeconds;
        float stepY = _velocityY * deltaTimeSeconds;
        if (stepX * stepX + stepY * stepY >= distance * distance)
        {
            X = _targetX;
            Y = _targetY;
            _velocityX = _velocityY = 0f;
            return;
        }
        X += stepX;
        Y += stepY;
    }
}
