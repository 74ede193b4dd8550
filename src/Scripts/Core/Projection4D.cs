/*
 * Rotates 4D vertices and projects them into 3D by dividing x, y and z by the distance left to the
 * projection point along w.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Projection4D
{
    public static Vector3 ProjectPerspective(Vector4 v, float projectionDistance = 4f)
    {
        // With distance 4 and w 2, the divisor is 2, so x, y and z are halved.
        float denom = projectionDistance - v.w;
        // Keeps the sign but clamps the divisor to at least 0.00001 in size, so w equal to the
        // distance scales by 100000 instead of dividing by zero.
        if (Mathf.Abs(denom) < 0.00001f) denom = denom >= 0f ? 0.00001f : -0.00001f;
        float invDenom = 1f / denom;
        return new Vector3(v.x, v.y, v.z) * invDenom;
    }
    public static Vector3[] ProjectPerspective(IReadOnlyList<Vector4> vertices, Matrix4x4 rotation, float projectionDistance, float worldScale = 1f)
    {
        if (vertices == null || vertices.Count == 0) return Array.Empty<Vector3>();
        var output = new Vector3[vertices.Count];
        for (int i = 0; i < vertices.Count; i++) { Vector4 rotatedVertex = rotation * vertices[i]; output[i] = ProjectPerspective(rotatedVertex, projectionDistance) * worldScale; }
        return output;
    }
}
