/*
 * A closed 4D half-space: the points whose dot product with the normal is at most the offset.
 */
using System;
using UnityEngine;

public readonly struct Halfspace4D
{
    public readonly Vector4 normal;
    public readonly float offset;

    public Halfspace4D(Vector4 normal, float offset)
    {
        float magnitude = normal.magnitude;
        if (magnitude <= 1e-6f)
        {
            throw new ArgumentException("Halfspace normal must be non-zero.", nameof(normal));
        }

        // Scaling both values by one length keeps the set: normal (0,0,0,2) with offset 4 becomes
        // (0,0,0,1) with offset 2.
        this.normal = normal / magnitude;
        this.offset = offset / magnitude;
    }

    public bool Contains(Vector4 point, float epsilon = 0.0001f)
    {
        // Epsilon lets points on the boundary still count despite float error.
        return Vector4.Dot(normal, point) <= offset + epsilon;
    }
}
