/*
 * Represents a 4D rotation as a 4x4 matrix, built from a rotation in one coordinate plane or by
 * composing others, and applies it to a Vector4 by matrix-vector multiplication. Composition is a
 * plain matrix product, so in a * b the rotation b acts on the vector first.
 */
using System.Collections.Generic;
using UnityEngine;

public struct Quaternion4D
{
    private readonly Matrix4x4 rotationMatrix;

    private Quaternion4D(Matrix4x4 mat)
    {
        rotationMatrix = mat;
    }

    public static Quaternion4D Identity => new Quaternion4D(Matrix4x4.identity);

    /// <summary>
    /// Writes cos and sin where rows and columns axisA and axisB meet, turning axisA toward axisB;
    /// for example, axes (0,1) at π/2 send (1,0,0,0) to about (0,1,0,0).
    /// </summary>
    public static Quaternion4D FromPlaneAngle(int axisA, int axisB, float angle)
    {
        Matrix4x4 mat = Matrix4x4.identity;
        float cos = Mathf.Cos(angle);
        float sin = Mathf.Sin(angle);
        mat[axisA, axisA] = cos;
        mat[axisA, axisB] = -sin;
        mat[axisB, axisA] = sin;
        mat[axisB, axisB] = cos;
        return new Quaternion4D(mat);
    }

    public static Quaternion4D FromPlaneRotation(int axisA, int axisB, float angle)
    {
        return FromPlaneAngle(axisA, axisB, angle);
    }

    public Vector4 Rotate(Vector4 v)
    {
        Vector4 result = Vector4.zero;
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
                result[row] += rotationMatrix[row, col] * v[col];
        }

        return result;
    }

    public static Vector4 operator *(Quaternion4D q, Vector4 v)
    {
        return q.Rotate(v);
    }

    public static Quaternion4D operator *(Quaternion4D a, Quaternion4D b)
    {
        return new Quaternion4D(a.rotationMatrix * b.rotationMatrix);
    }

    /// <summary>
    /// Multiplies onto the identity in enumeration order, so the last rotation listed acts on a
    /// vector first; an empty sequence yields the identity.
    /// </summary>
    public static Quaternion4D FromSequence(IEnumerable<Quaternion4D> rotations)
    {
        Matrix4x4 mat = Matrix4x4.identity;
        foreach (Quaternion4D rotation in rotations)
            mat *= rotation.rotationMatrix;
        return new Quaternion4D(mat);
    }

    public Matrix4x4 ToMatrix()
    {
        return rotationMatrix;
    }

    public Matrix4x4 GetMatrix()
    {
        return rotationMatrix;
    }

    public bool IsIdentity => rotationMatrix == Matrix4x4.identity;

    public override string ToString()
    {
        return rotationMatrix.ToString();
    }
}
