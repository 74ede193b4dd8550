/*
 * Checks that composing 4D plane rotations and projecting from 4D to 3D give the expected
 * geometry. Two 45-degree turns in the x-w plane make a quarter turn that sends (1, 1, 1, 1) to x
 * = -1, w = 1, and four quarter turns return to the identity. With arguments 3 and 2 the
 * perspective projection leaves a point at w = 1 with its x, y and z unchanged.
 */
using UnityEngine;
using Xunit;

public class Projection4DTests
{
    [Fact]
    public void QuarterTurnInXwPlaneThenPerspectiveProjectionLandsWhereGeometrySays()
    {
        Quaternion4D half = Quaternion4D.FromPlaneAngle(0, 3, Mathf.PI / 4f);
        Quaternion4D quarter = half * half;

        Vector4 turned = quarter * new Vector4(1f, 1f, 1f, 1f);
        Assert.Equal(-1f, turned.x, 5);
        Assert.Equal(1f, turned.w, 5);
        Assert.False(quarter.IsIdentity);
        Assert.True(Quaternion4D.FromSequence(new[] { quarter, quarter, quarter, quarter }).IsIdentity);

        Vector3[] projected = Projection4D.ProjectPerspective(new[] { new Vector4(1f, 1f, 1f, 1f) }, quarter.ToMatrix(), 3f, 2f);
        Assert.Equal(-1f, projected[0].x, 5);
        Assert.Equal(1f, projected[0].y, 5);
        Assert.Equal(1f, projected[0].z, 5);
    }
}
