/*
 * Integer 4D vector with value equality. Equals compares all four components, and the == and !=
 * operators delegate to it. GetHashCode folds the components together with the multiplier 397, so
 * equal vectors always hash alike and can serve as dictionary or set keys.
 */
using System;

public struct Vector4Int : IEquatable<Vector4Int>
{
    public int x;
    public int y;
    public int z;
    public int w;

    public Vector4Int(int x, int y, int z, int w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public bool Equals(Vector4Int other)
    {
        return x == other.x && y == other.y && z == other.z && w == other.w;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector4Int other && Equals(other);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // unchecked lets the multiplications wrap on overflow instead of throwing in a checked
            // build.
            return ((x * 397 ^ y) * 397 ^ z) * 397 ^ w;
        }
    }

    public static bool operator ==(Vector4Int a, Vector4Int b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(Vector4Int a, Vector4Int b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return $"({x}, {y}, {z}, {w})";
    }
}
