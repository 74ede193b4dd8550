/*
 * Builds the mesh buffers (positions, triangle indices, colors, and per-vertex source and face
 * indices) for the shell of a rotated 4D shape, in three ways. Parametric 4D shell grids from the
 * duocylinder, torisphere and three-torus builders are projected to 3D and joined by a wrapped
 * quad triangulation. Projected points can instead be fitted with an ellipsoid and replaced by a
 * synthetic torus. Model cells can also be rasterized into a voxel grid and turned into a boundary
 * mesh. A phase search scores candidate shells by how clearly their projection shows a central
 * hole. All paths read shared component state such as currentRotation, projectionDistance, scale,
 * animatePsychedelicFaces and the face color settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Rotatable4DObject : MonoBehaviour, IRotatable4D
{
    /// <summary>
    /// Fits an ellipsoid to the projected points and emits a generated torus instead of the input
    /// geometry. The ring lies in the fitted X/Y plane and the tube bulges along fitted Z. Source
    /// and face indices are therefore -1 throughout. Returns false for fewer than 8 points or a
    /// failed fit.
    /// </summary>
    bool TryBuildProjectedTorusShellMeshBuffers(
        Vector3[] projectedVertices,
        int ringSegments,
        int tubeSegments,
        float tubeScale,
        float tubeRadialPower,
        float tubeVerticalPower,
        float ringRadiusModulation,
        int ringRadiusFrequency,
        float tubeRadiusModulation,
        int tubeRadiusFrequency,
        float tubePhaseTwist,
        float colorPhase,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        // Outputs are set to empty arrays before any early return, so a false result still hands
        // callers non-null buffers.
        verticesArray = Array.Empty<Vector3>();
        trianglesArray = Array.Empty<int>();
        colorArray = Array.Empty<Color>();
        sourceIndicesArray = Array.Empty<int>();
        faceIndicesArray = Array.Empty<int>();

        if (projectedVertices == null || projectedVertices.Length < 8)
            return false;

        if (!TryFitProjectedEllipsoid(
            projectedVertices,
            out Vector3 center,
            out Vector3 axisX,
            out Vector3 axisY,
            out Vector3 axisZ,
            out Vector3 radii))
        {
            return false;
        }

        // The ring size is the mean of the two largest fitted radii. The tube size comes from the
        // Z radius times tubeScale, clamped to 8 to 24 percent of the ring. Example: radii (2, 2,
        // 1) with tubeScale 0.3 gives a ring of 2 and a tube of 0.3, which lies inside the clamp
        // range [0.16, 0.48].
        float ringRadiusBase = Mathf.Max(0.01f, (radii.x + radii.y) * 0.5f);
        float tubeRadius = Mathf.Clamp(
            Mathf.Max(0.001f, radii.z * Mathf.Max(0.05f, tubeScale)),
            ringRadiusBase * 0.08f,
            ringRadiusBase * 0.24f);
        if (ringRadiusBase - tubeRadius < tubeRadius * 1.8f)
        {
            tubeRadius = ringRadiusBase * 0.22f;
        }

        // The tube centre-line sits one tube radius inside the ring size, so the outer edge
        // reaches the fitted extent. With the example above, the centre-line radius is 1.7 and the
        // outer edge is 2.0.
        float baseRingRadius = Mathf.Max(ringRadiusBase - tubeRadius, ringRadiusBase * 0.64f);
        // The exponents feed SignedPow on the cross-section's cos and sin. Values below 1 push the
        // profile toward a rounded square, and values above 1 pinch it toward the axes.
        float radialPower = Mathf.Clamp(tubeRadialPower, 0.35f, 2.5f);
        float verticalPower = Mathf.Clamp(tubeVerticalPower, 0.35f, 2.5f);
        float clampedRingModulation = Mathf.Clamp(ringRadiusModulation, 0f, 0.24f);
        float clampedTubeModulation = Mathf.Clamp(tubeRadiusModulation, 0f, 0.32f);
        int clampedRingFrequency = Mathf.Max(0, ringRadiusFrequency);
        int clampedTubeFrequency = Mathf.Max(0, tubeRadiusFrequency);
        // Each direction gets at least 4 segments. The grid holds one extra row and column so that
        // parameters 0 and 1 both have vertices. Example: 4 by 4 segments gives a stride of 5 and
        // 25 vertices.
        int clampedRingSegments = Mathf.Max(4, ringSegments);
        int clampedTubeSegments = Mathf.Max(4, tubeSegments);
        int tubeStride = clampedTubeSegments + 1;
        int vertexCount = (clampedRingSegments + 1) * tubeStride;

        verticesArray = new Vector3[vertexCount];
        colorArray = new Color[vertexCount];
        sourceIndicesArray = new int[vertexCount];
        faceIndicesArray = new int[vertexCount];

        for (int ringIndex = 0; ringIndex <= clampedRingSegments; ringIndex++)
        {
            float u = (float)ringIndex / clampedRingSegments;
            float ringAngle = u * Mathf.PI * 2f;
            float cosRing = Mathf.Cos(ringAngle);
            float sinRing = Mathf.Sin(ringAngle);

            Vector3 ringDirection = axisX * cosRing + axisY * sinRing;
            float localRingRadius = baseRingRadius;
            if (clampedRingFrequency > 0 && clampedRingModulation > 0f)
            {
                // The ring radius swings sinusoidally by up to 24 percent, forming
                // clampedRingFrequency lobes around the ring.
                localRingRadius *= 1f + clampedRingModulation * Mathf.Sin(ringAngle * clampedRingFrequency);
            }
            Vector3 ringCenter = center + ringDirection * localRingRadius;

            for (int tubeIndex = 0; tubeIndex <= clampedTubeSegments; tubeIndex++)
            {
                float v = (float)tubeIndex / clampedTubeSegments;
                // The twist shifts the cross-section angle by tubePhaseTwist times sin(ringAngle).
                // That shift is zero at ring angles 0 and 2π, so the first and last rings line up.
                float tubeAngle = v * Mathf.PI * 2f + tubePhaseTwist * Mathf.Sin(ringAngle);
                float cosTube = Mathf.Cos(tubeAngle);
                float sinTube = Mathf.Sin(tubeAngle);

                float radialOffset = SignedPow(cosTube, radialPower);
                float verticalOffset = SignedPow(sinTube, verticalPower);
                float localTubeRadius = tubeRadius;
                if (clampedTubeFrequency > 0 && clampedTubeModulation > 0f)
                {
                    // The tube radius varies by up to 32 percent. The variation depends on both
                    // the ring angle and twice the tube angle.
                    localTubeRadius *= 1f + clampedTubeModulation * Mathf.Sin(ringAngle * clampedTubeFrequency + tubeAngle * 2f);
                }
                Vector3 radialDirection = ringDirection * radialOffset + axisZ * verticalOffset;
                Vector3 fittedVertex = ringCenter + radialDirection * localTubeRadius;

                int bufferIndex = ringIndex * tubeStride + tubeIndex;
                verticesArray[bufferIndex] = fittedVertex;
                sourceIndicesArray[bufferIndex] = -1;
                faceIndicesArray[bufferIndex] = -1;
                // Colors depend only on the normalized grid coordinates (u, v) and the phase, or
                // are plain white when animation is off.
                colorArray[bufferIndex] = animatePsychedelicFaces
                    ? EvaluateShellSurfaceColor(u, v, colorPhase)
                    : Color.white;
            }
        }

        // With both wraps on, the last quads link back to row and column 0. The duplicate seam row
        // and column still get positions and colors but are never referenced by a triangle.
        trianglesArray = BuildParametricSurfaceTriangleBuffer(
            clampedRingSegments,
            clampedTubeSegments,
            wrapU: true,
            wrapV: true);

        return trianglesArray.Length >= 3;
    }

    /// <summary>
    /// Projects a precomputed 4D shell grid and colors it by grid position. The input must be laid
    /// out row-major with v fastest and hold (uSegments + 1) * (vSegments + 1) vertices, matching
    /// the builders below. The color loop indexes by that layout.
    /// </summary>
    bool TryBuildProjectedParametricSurfaceMeshBuffers(
        Vector4[] shellVertices4D,
        int uSegments,
        int vSegments,
        bool wrapU,
        bool wrapV,
        float colorPhase,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        verticesArray = Array.Empty<Vector3>();
        trianglesArray = Array.Empty<int>();
        colorArray = Array.Empty<Color>();
        sourceIndicesArray = Array.Empty<int>();
        faceIndicesArray = Array.Empty<int>();

        if (shellVertices4D == null || shellVertices4D.Length == 0 || uSegments < 2 || vSegments < 2)
            return false;

        verticesArray = Projection4D.ProjectPerspective(
            shellVertices4D,
            currentRotation,
            projectionDistance,
            scale);

        int vertexCount = verticesArray.Length;
        colorArray = new Color[vertexCount];
        sourceIndicesArray = new int[vertexCount];
        faceIndicesArray = new int[vertexCount];

        // The stride matches the layout used by BuildParametricSurfaceTriangleBuffer, so triangle
        // indices address these same vertices.
        int vertexStride = vSegments + 1;
        for (int uIndex = 0; uIndex <= uSegments; uIndex++)
        {
            float u = (float)uIndex / uSegments;
            for (int vIndex = 0; vIndex <= vSegments; vIndex++)
            {
                int bufferIndex = uIndex * vertexStride + vIndex;
                float v = (float)vIndex / vSegments;
                sourceIndicesArray[bufferIndex] = -1;
                faceIndicesArray[bufferIndex] = -1;
                colorArray[bufferIndex] = animatePsychedelicFaces
                    ? EvaluateShellSurfaceColor(u, v, colorPhase)
                    : Color.white;
            }
        }

        trianglesArray = BuildParametricSurfaceTriangleBuffer(uSegments, vSegments, wrapU, wrapV);
        return trianglesArray.Length >= 3;
    }

    /// <summary>
    /// Samples a circle in the x/y plane crossed with a circle in the z/w plane. Each plain vertex
    /// sits at radius 1 in both planes. SuperDuocylinder raises each coordinate to a different
    /// exponent below 1 per plane, squaring off the circles. BraidedDuocylinder perturbs both
    /// circles so that each one depends on the other's angle.
    /// </summary>
    Vector4[] BuildDuocylinderShellVertices4D(int uSegments, int vSegments, Shape4D.Shape4DType shape)
    {
        // Index formula uIndex * (vSegments + 1) + vIndex, the same layout the triangulation and
        // color loops expect.
        Vector4[] vertices4D = new Vector4[(uSegments + 1) * (vSegments + 1)];
        bool isSuper = shape == Shape4D.Shape4DType.SuperDuocylinder;
        bool isBraided = shape == Shape4D.Shape4DType.BraidedDuocylinder;

        for (int uIndex = 0; uIndex <= uSegments; uIndex++)
        {
            float u = (float)uIndex / uSegments * Mathf.PI * 2f;
            float cosU = Mathf.Cos(u);
            float sinU = Mathf.Sin(u);
            float x = isSuper ? SignedPow(cosU, 0.625f) : cosU;
            float y = isSuper ? SignedPow(sinU, 0.625f) : sinU;

            for (int vIndex = 0; vIndex <= vSegments; vIndex++)
            {
                float v = (float)vIndex / vSegments * Mathf.PI * 2f;
                float cosV = Mathf.Cos(v);
                float sinV = Mathf.Sin(v);
                float z = isSuper ? SignedPow(cosV, 0.7692308f) : cosV;
                float w = isSuper ? SignedPow(sinV, 0.7692308f) : sinV;
                Vector4 vertex = new Vector4(x * 1f, y * 1f, z * 1f, w * 1f);

                if (isBraided)
                {
                    // braidA depends on v and bends the x/y circle, while braidB depends on u and
                    // bends the z/w circle. Radius changes by at most 0.22 * 0.35 ≈ 7.7 percent
                    // and angle by at most 0.044 radians. A further small circular offset of
                    // 0.055, mixing both angles, is then added.
                    float braidA = 0.22f * Mathf.Sin(2f * v);
                    float braidB = 0.22f * Mathf.Cos(3f * u);
                    vertex.x = (1f + braidA * 0.35f) * Mathf.Cos(u + braidA * 0.2f);
                    vertex.y = (1f + braidA * 0.35f) * Mathf.Sin(u + braidA * 0.2f);
                    vertex.z = (1f + braidB * 0.35f) * Mathf.Cos(v + braidB * 0.2f);
                    vertex.w = (1f + braidB * 0.35f) * Mathf.Sin(v + braidB * 0.2f);
                    vertex.x += 0.055f * Mathf.Cos(2f * v + u);
                    vertex.y += 0.055f * Mathf.Sin(2f * v + u);
                    vertex.z += 0.055f * Mathf.Cos(3f * u - v);
                    vertex.w += 0.055f * Mathf.Sin(3f * u - v);
                }

                vertices4D[uIndex * (vSegments + 1) + vIndex] = vertex;
            }
        }

        return vertices4D;
    }

    /// <summary>
    /// Builds a torus whose ring of radius majorRadius lies in x/y. The tube's out-of-plane
    /// component is split between z and w by gamma. With gamma 0 it is an ordinary torus in x/y/z
    /// with w = 0; with gamma π/2 the tube rises into w instead.
    /// </summary>
    Vector4[] BuildTorisphereShellVertices4D(
        int ringSegments,
        int tubeSegments,
        float majorRadius,
        float shellMinorRadius,
        float gamma)
    {
        Vector4[] vertices4D = new Vector4[(ringSegments + 1) * (tubeSegments + 1)];
        float gammaCos = Mathf.Cos(gamma);
        float gammaSin = Mathf.Sin(gamma);

        for (int ringIndex = 0; ringIndex <= ringSegments; ringIndex++)
        {
            float phi = (float)ringIndex / ringSegments * Mathf.PI * 2f;
            float cosP = Mathf.Cos(phi);
            float sinP = Mathf.Sin(phi);

            for (int tubeIndex = 0; tubeIndex <= tubeSegments; tubeIndex++)
            {
                float theta = (float)tubeIndex / tubeSegments * Mathf.PI * 2f;
                float cosT = Mathf.Cos(theta);
                float sinT = Mathf.Sin(theta);
                float radial = majorRadius + shellMinorRadius * cosT;
                Vector4 vertex = new Vector4(
                    radial * cosP,
                    radial * sinP,
                    shellMinorRadius * sinT * gammaCos,
                    shellMinorRadius * sinT * gammaSin);
                vertices4D[ringIndex * (tubeSegments + 1) + tubeIndex] = vertex;
            }
        }

        return vertices4D;
    }

    Vector4[] BuildThreeTorusShellVertices4D(
        int thetaSegments,
        int phiSegments,
        float majorRadius,
        float midRadius,
        float minorRadius,
        float psi)
    {
        float psiCos = Mathf.Cos(psi);
        float psiSin = Mathf.Sin(psi);
        // psi fixes a third angle. The middle radius becomes midRadius + minorRadius * cos(psi),
        // clamped to [0.55 * midRadius, midRadius + minorRadius]. Example: mid 1, minor 0.3, psi π
        // gives 0.7, and w = 0.3 * sin(π) ≈ 0.
        float wobbleMidRadius = Mathf.Clamp(
            midRadius + minorRadius * psiCos,
            midRadius * 0.55f,
            midRadius + minorRadius);
        Vector4[] vertices4D = new Vector4[(thetaSegments + 1) * (phiSegments + 1)];

        for (int thetaIndex = 0; thetaIndex <= thetaSegments; thetaIndex++)
        {
            float theta = (float)thetaIndex / thetaSegments * Mathf.PI * 2f;
            float cosTheta = Mathf.Cos(theta);
            float sinTheta = Mathf.Sin(theta);

            for (int phiIndex = 0; phiIndex <= phiSegments; phiIndex++)
            {
                float phi = (float)phiIndex / phiSegments * Mathf.PI * 2f;
                float cosPhi = Mathf.Cos(phi);
                float sinPhi = Mathf.Sin(phi);
                float radial = majorRadius + wobbleMidRadius * cosPhi;
                Vector4 vertex = new Vector4(
                    radial * cosTheta,
                    radial * sinTheta,
                    wobbleMidRadius * sinPhi,
                    minorRadius * psiSin);
                vertices4D[thetaIndex * (phiSegments + 1) + phiIndex] = vertex;
            }
        }

        return vertices4D;
    }

    /// <summary>
    /// Keeps the sign of the input so negative halves mirror positive ones. Example:
    /// SignedPow(-0.5, 2) = -0.25.
    /// </summary>
    static float SignedPow(float value, float power)
    {
        return Mathf.Sign(value) * Mathf.Pow(Mathf.Abs(value), power);
    }

    /// <summary>
    /// Tries 16 phases spaced π/8 apart over [0, 2π), projects each with the current rotation, and
    /// keeps the highest hole score. On ties the earlier phase wins. Null or empty builds are
    /// skipped, and if all are skipped the result is 0. One triangle buffer is reused for every
    /// phase, so the builder must keep the same vertex layout.
    /// </summary>
    float ResolveBestTorusShellPhase(Func<float, Vector4[]> shellBuilder, int[] shellTriangles)
    {
        const int sampleCount = 16;
        float bestPhase = 0f;
        float bestScore = float.NegativeInfinity;

        for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
        {
            float phase = sampleIndex / (float)sampleCount * Mathf.PI * 2f;
            Vector4[] shellVertices4D = shellBuilder(phase);
            if (shellVertices4D == null || shellVertices4D.Length == 0)
                continue;

            Vector3[] projectedVertices = Projection4D.ProjectPerspective(
                shellVertices4D,
                currentRotation,
                projectionDistance,
                scale);
            float score = EvaluateProjectedShellHoleScore(projectedVertices, shellTriangles);
            if (score > bestScore)
            {
                bestScore = score;
                bestPhase = phase;
            }
        }

        return bestPhase;
    }

    /// <summary>
    /// Scores how ring-like the projection looks. It finds the plane of greatest spread, rasterizes
    /// the triangles onto a 72 by 72 grid in that plane, and compares fill in a ring band against
    /// fill in a central disk. Degenerate input scores negative infinity.
    /// </summary>
    float EvaluateProjectedShellHoleScore(Vector3[] projectedVertices, int[] triangles)
    {
        if (projectedVertices == null || projectedVertices.Length < 3 || triangles == null || triangles.Length < 3)
            return float.NegativeInfinity;

        Vector3 center = Vector3.zero;
        for (int i = 0; i < projectedVertices.Length; i++)
            center += projectedVertices[i];
        center /= projectedVertices.Length;

        float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
        for (int i = 0; i < projectedVertices.Length; i++)
        {
            Vector3 offset = projectedVertices[i] - center;
            xx += offset.x * offset.x;
            xy += offset.x * offset.y;
            xz += offset.x * offset.z;
            yy += offset.y * offset.y;
            yz += offset.y * offset.z;
            zz += offset.z * offset.z;
        }

        // The covariance sums form the symmetric matrix used by the power iterations. The seeds
        // are not aligned with the coordinate axes.
        Vector3 axisX = SolvePrincipalAxis(xx, xy, xz, yy, yz, zz, new Vector3(1f, 0.31f, 0.17f));
        Vector3 axisY = SolveSecondaryAxis(xx, xy, xz, yy, yz, zz, axisX, new Vector3(0.14f, 1f, 0.37f));
        if (axisY.sqrMagnitude <= 0.0001f)
            return float.NegativeInfinity;

        Vector2[] planarPoints = new Vector2[projectedVertices.Length];
        Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        for (int i = 0; i < projectedVertices.Length; i++)
        {
            Vector3 offset = projectedVertices[i] - center;
            Vector2 planar = new Vector2(Vector3.Dot(offset, axisX), Vector3.Dot(offset, axisY));
            planarPoints[i] = planar;
            min = Vector2.Min(min, planar);
            max = Vector2.Max(max, planar);
        }

        Vector2 planarSize = max - min;
        if (planarSize.x <= 0.0001f || planarSize.y <= 0.0001f)
            return float.NegativeInfinity;

        const int grid = 72;
        // An 8 percent margin on each side keeps the shape off the grid border, so it spans about
        // 86 percent of each grid axis.
        min -= planarSize * 0.08f;
        max += planarSize * 0.08f;
        planarSize = max - min;

        bool[] filled = new bool[grid * grid];
        for (int triangleIndex = 0; triangleIndex + 2 < triangles.Length; triangleIndex += 3)
        {
            Vector2 a = ToGrid(planarPoints[triangles[triangleIndex]], min, planarSize, grid);
            Vector2 b = ToGrid(planarPoints[triangles[triangleIndex + 1]], min, planarSize, grid);
            Vector2 c = ToGrid(planarPoints[triangles[triangleIndex + 2]], min, planarSize, grid);
            RasterizeTriangleToGrid(a, b, c, grid, filled);
        }

        int interiorCount = 0;
        int interiorFilled = 0;
        int ringCount = 0;
        int ringFilled = 0;
        // Distances are in grid cells. The center is (35.5, 35.5), the inner disk radius is 8.64,
        // and the ring band runs from 14.4 to 24.48. Cells between those bands or beyond them do
        // not affect the score.
        Vector2 center2D = new Vector2((grid - 1) * 0.5f, (grid - 1) * 0.5f);
        float innerRadius = grid * 0.5f * 0.24f;
        float ringInner = grid * 0.5f * 0.4f;
        float ringOuter = grid * 0.5f * 0.68f;

        for (int y = 0; y < grid; y++)
        {
            for (int x = 0; x < grid; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center2D);
                bool isFilled = filled[y * grid + x];
                if (distance <= innerRadius)
                {
                    interiorCount++;
                    if (isFilled)
                        interiorFilled++;
                }
                else if (distance >= ringInner && distance <= ringOuter)
                {
                    ringCount++;
                    if (isFilled)
                        ringFilled++;
                }
            }
        }

        // A missing disk counts as fully filled and a missing band as empty, which both lower the
        // score. The score ranges from -1.8 to 1. Example: 90 percent ring fill and 10 percent
        // center fill gives 0.9 - 0.18 = 0.72.
        float interiorCoverage = interiorCount > 0 ? interiorFilled / (float)interiorCount : 1f;
        float ringCoverage = ringCount > 0 ? ringFilled / (float)ringCount : 0f;
        return ringCoverage - interiorCoverage * 1.8f;
    }

    Vector2 ToGrid(Vector2 point, Vector2 min, Vector2 size, int grid)
    {
        // Maps min to 0 and min + size to grid - 1, giving continuous grid coordinates.
        float x = ((point.x - min.x) / size.x) * (grid - 1);
        float y = ((point.y - min.y) / size.y) * (grid - 1);
        return new Vector2(x, y);
    }

    /// <summary>
    /// Only the triangle's clamped bounding box is scanned, and near-zero-area triangles are
    /// skipped. Each cell is tested at its centre (x + 0.5, y + 0.5). A cell counts as inside when
    /// all three edge values share a sign, so either winding order fills.
    /// </summary>
    void RasterizeTriangleToGrid(Vector2 a, Vector2 b, Vector2 c, int grid, bool[] filled)
    {
        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, grid - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, grid - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, grid - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, grid - 1);

        float area = EdgeFunction(a, b, c);
        if (Mathf.Abs(area) <= 0.0001f)
            return;

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                Vector2 sample = new Vector2(x + 0.5f, y + 0.5f);
                float w0 = EdgeFunction(b, c, sample);
                float w1 = EdgeFunction(c, a, sample);
                float w2 = EdgeFunction(a, b, sample);
                bool inside = (w0 >= 0f && w1 >= 0f && w2 >= 0f) || (w0 <= 0f && w1 <= 0f && w2 <= 0f);
                if (inside)
                    filled[y * grid + x] = true;
            }
        }
    }

    /// <summary>
    /// Returns twice the signed area of triangle (a, b, c). Its sign tells which side of line a–b
    /// point c lies on.
    /// </summary>
    float EdgeFunction(Vector2 a, Vector2 b, Vector2 c)
    {
        return (c.x - a.x) * (b.y - a.y) - (c.y - a.y) * (b.x - a.x);
    }

    /// <summary>
    /// Emits two triangles per quad, (i00, i10, i11) and (i00, i11, i01), always 6 * uSegments *
    /// vSegments indices. With wrapping, the next index goes back to 0 at the end. Example: with 4
    /// u segments, the quad at uIndex 3 uses nextU 0.
    /// </summary>
    int[] BuildParametricSurfaceTriangleBuffer(int uSegments, int vSegments, bool wrapU, bool wrapV)
    {
        List<int> triangleIndices = new List<int>(uSegments * vSegments * 6);
        int stride = vSegments + 1;
        int quadUMax = uSegments;
        int quadVMax = vSegments;

        for (int uIndex = 0; uIndex < quadUMax; uIndex++)
        {
            int nextU = wrapU ? (uIndex + 1) % uSegments : uIndex + 1;
            for (int vIndex = 0; vIndex < quadVMax; vIndex++)
            {
                int nextV = wrapV ? (vIndex + 1) % vSegments : vIndex + 1;

                int i00 = uIndex * stride + vIndex;
                int i10 = nextU * stride + vIndex;
                int i11 = nextU * stride + nextV;
                int i01 = uIndex * stride + nextV;

                triangleIndices.Add(i00);
                triangleIndices.Add(i10);
                triangleIndices.Add(i11);
                triangleIndices.Add(i00);
                triangleIndices.Add(i11);
                triangleIndices.Add(i01);
            }
        }

        return triangleIndices.ToArray();
    }

    /// <summary>
    /// Voxelizes the projected cells of a separate dense model. The padding is the larger of
    /// ShellVoxelPadding and 5 percent of the largest extent, the resolution is chosen with
    /// maxResolution, and colors are recomputed for the boundary mesh.
    /// </summary>
    bool TryBuildDenseSampledVoxelShellMeshBuffers(
        ShapeModel4D denseModel,
        float colorPhase,
        int maxResolution,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        verticesArray = Array.Empty<Vector3>();
        trianglesArray = Array.Empty<int>();
        colorArray = Array.Empty<Color>();
        sourceIndicesArray = Array.Empty<int>();
        faceIndicesArray = Array.Empty<int>();

        if (denseModel == null ||
            denseModel.Vertices == null || denseModel.Vertices.Length == 0 ||
            denseModel.Cells == null || denseModel.Cells.Count == 0)
            return false;

        Vector3[] projectedVertices = Projection4D.ProjectPerspective(
            denseModel.Vertices,
            currentRotation,
            projectionDistance,
            scale);

        // The bounds start as a zero-size box at the first point and grow to contain the rest.
        Bounds bounds = new Bounds(projectedVertices[0], Vector3.zero);
        for (int i = 1; i < projectedVertices.Length; i++)
            bounds.Encapsulate(projectedVertices[i]);

        Vector3 size = bounds.size;
        float maxSize = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // A projection with no extent on any axis gives no usable voxel grid.
        if (maxSize <= 0.0001f)
            return false;

        Vector3 padding = Vector3.one * Mathf.Max(ShellVoxelPadding, maxSize * 0.05f);
        bounds.Expand(padding);
        ResolveCustomShellVoxelResolution(bounds.size, maxResolution, out int xRes, out int yRes, out int zRes);

        // Fewer than 4 voxels on any axis is treated as too coarse to build from.
        if (xRes < 4 || yRes < 4 || zRes < 4)
            return false;

        Vector3 origin = bounds.min;
        Vector3 voxelSize = new Vector3(bounds.size.x / xRes, bounds.size.y / yRes, bounds.size.z / zRes);
        if (voxelSize.x <= 0f || voxelSize.y <= 0f || voxelSize.z <= 0f)
            return false;

        bool[] occupied = new bool[xRes * yRes * zRes];

        for (int cellIndex = 0; cellIndex < denseModel.Cells.Count; cellIndex++)
            RasterizeShellCellOccupancy(denseModel.Cells[cellIndex], projectedVertices, origin, voxelSize, xRes, yRes, zRes, occupied);

        if (!BuildVoxelBoundaryMesh(
            occupied,
            origin,
            voxelSize,
            xRes,
            yRes,
            zRes,
            out verticesArray,
            out trianglesArray,
            out colorArray,
            out sourceIndicesArray,
            out faceIndicesArray))
        {
            return false;
        }

        // Colors are applied after the boundary mesh exists, using its final vertex positions and
        // the phase.
        ApplyShellColorToVoxelMesh(verticesArray, colorPhase, colorArray);

        return true;
    }

    /// <summary>
    /// Same voxel pipeline as the dense variant, but over modelCells with caller-supplied projected
    /// points. It uses 4 percent padding, ResolveShellVoxelResolution, and the colors that
    /// BuildVoxelBoundaryMesh itself produces.
    /// </summary>
    bool TryBuildVoxelShellMeshBuffers(
        Vector3[] projectedVertices,
        out Vector3[] verticesArray,
        out int[] trianglesArray,
        out Color[] colorArray,
        out int[] sourceIndicesArray,
        out int[] faceIndicesArray)
    {
        verticesArray = Array.Empty<Vector3>();
        trianglesArray = Array.Empty<int>();
        colorArray = Array.Empty<Color>();
        sourceIndicesArray = Array.Empty<int>();
        faceIndicesArray = Array.Empty<int>();

        if (projectedVertices == null || projectedVertices.Length == 0 || modelCells.Count == 0)
            return false;

        Bounds bounds = new Bounds(projectedVertices[0], Vector3.zero);
        for (int i = 1; i < projectedVertices.Length; i++)
            bounds.Encapsulate(projectedVertices[i]);

        Vector3 size = bounds.size;
        float maxSize = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        if (maxSize <= 0.0001f)
            return false;

        Vector3 padding = Vector3.one * Mathf.Max(ShellVoxelPadding, maxSize * 0.04f);
        bounds.Expand(padding);

        ResolveShellVoxelResolution(bounds.size, out int xRes, out int yRes, out int zRes);
        if (xRes < 4 || yRes < 4 || zRes < 4)
        {
            return false;
        }

        Vector3 origin = bounds.min;
        Vector3 voxelSize = new Vector3(bounds.size.x / xRes, bounds.size.y / yRes, bounds.size.z / zRes);
        if (voxelSize.x <= 0f || voxelSize.y <= 0f || voxelSize.z <= 0f)
            return false;

        bool[] occupied = new bool[xRes * yRes * zRes];
        int occupiedCellCount = 0;

        for (int cellIndex = 0; cellIndex < modelCells.Count; cellIndex++)
        {
            if (RasterizeShellCellOccupancy(
                modelCells[cellIndex],
                projectedVertices,
                origin,
                voxelSize,
                xRes,
                yRes,
                zRes,
                occupied))
            {
                occupiedCellCount++;
            }
        }

        return BuildVoxelBoundaryMesh(
            occupied,
            origin,
            voxelSize,
            xRes,
            yRes,
            zRes,
            out verticesArray,
            out trianglesArray,
            out colorArray,
            out sourceIndicesArray,
            out faceIndicesArray);
    }

    /// <summary>
    /// Appends one vertex to four parallel lists in step, so one index addresses its position,
    /// source, face and color.
    /// </summary>
    void AddShellTriangleVertex(
        int faceIndex,
        int sourceIndex,
        Vector3 vertex,
        float colorPhase,
        List<Vector3> verticesBuffer,
        List<int> sourceIndices,
        List<int> faceIndices,
        List<Color> colors)
    {
        verticesBuffer.Add(vertex);
        sourceIndices.Add(sourceIndex);
        faceIndices.Add(faceIndex);
        Color faceColor = animatePsychedelicFaces
            ? EvaluateFaceVertexColor(faceIndex, sourceIndex, colorPhase)
            : Color.white;
        colors.Add(faceColor);
    }

    /// <summary>
    /// Fits an oriented box-like ellipsoid. It computes the centroid and covariance, finds two
    /// principal axes by power iteration, and completes a right-handed orthonormal frame. Each
    /// radius is the largest absolute extent along its axis, at least 0.01. On failure the outputs
    /// keep the identity axes and 0.5 radii set at the start.
    /// </summary>
    bool TryFitProjectedEllipsoid(
        Vector3[] projectedVertices,
        out Vector3 center,
        out Vector3 axisX,
        out Vector3 axisY,
        out Vector3 axisZ,
        out Vector3 radii)
    {
        center = Vector3.zero;
        axisX = Vector3.right;
        axisY = Vector3.up;
        axisZ = Vector3.forward;
        radii = Vector3.one * 0.5f;

        if (projectedVertices == null || projectedVertices.Length < 4)
            return false;

        for (int i = 0; i < projectedVertices.Length; i++)
            center += projectedVertices[i];
        center /= projectedVertices.Length;

        float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
        for (int i = 0; i < projectedVertices.Length; i++)
        {
            Vector3 offset = projectedVertices[i] - center;
            xx += offset.x * offset.x;
            xy += offset.x * offset.y;
            xz += offset.x * offset.z;
            yy += offset.y * offset.y;
            yz += offset.y * offset.z;
            zz += offset.z * offset.z;
        }

        axisX = SolvePrincipalAxis(xx, xy, xz, yy, yz, zz, new Vector3(1f, 0.33f, 0.12f));
        axisY = SolveSecondaryAxis(xx, xy, xz, yy, yz, zz, axisX, new Vector3(0.11f, 1f, 0.29f));
        // If the two axes came out parallel or zero, the cross product vanishes and the fit fails.
        axisZ = Vector3.Cross(axisX, axisY).normalized;
        if (axisZ.sqrMagnitude <= 0.0001f)
            return false;

        // Rebuilding Y from Z and X makes the frame exactly orthogonal even if the secondary
        // iteration drifted.
        axisY = Vector3.Cross(axisZ, axisX).normalized;

        float maxX = 0f;
        float maxY = 0f;
        float maxZ = 0f;
        for (int i = 0; i < projectedVertices.Length; i++)
        {
            Vector3 offset = projectedVertices[i] - center;
            maxX = Mathf.Max(maxX, Mathf.Abs(Vector3.Dot(offset, axisX)));
            maxY = Mathf.Max(maxY, Mathf.Abs(Vector3.Dot(offset, axisY)));
            maxZ = Mathf.Max(maxZ, Mathf.Abs(Vector3.Dot(offset, axisZ)));
        }

        radii = new Vector3(
            Mathf.Max(0.01f, maxX),
            Mathf.Max(0.01f, maxY),
            Mathf.Max(0.01f, maxZ));
        return true;
    }

    /// <summary>
    /// Twelve steps of multiplying by the symmetric covariance matrix and normalizing. This moves
    /// the axis toward the direction of greatest spread. If the product vanishes, for example when
    /// all points sit at the centroid, it stops early and returns the last axis.
    /// </summary>
    Vector3 SolvePrincipalAxis(float xx, float xy, float xz, float yy, float yz, float zz, Vector3 seed)
    {
        Vector3 axis = seed.normalized;
        for (int i = 0; i < 12; i++)
        {
            Vector3 next = new Vector3(
                xx * axis.x + xy * axis.y + xz * axis.z,
                xy * axis.x + yy * axis.y + yz * axis.z,
                xz * axis.x + yz * axis.y + zz * axis.z);

            if (next.sqrMagnitude <= 0.000001f)
                break;

            axis = next.normalized;
        }

        return axis;
    }

    Vector3 SolveSecondaryAxis(
        float xx,
        float xy,
        float xz,
        float yy,
        float yz,
        float zz,
        Vector3 primaryAxis,
        Vector3 seed)
    {
        // If the seed is parallel to the primary axis, world up is used instead. If that is also
        // parallel, the axis stays zero, which callers check for.
        Vector3 axis = Vector3.ProjectOnPlane(seed, primaryAxis).normalized;
        if (axis.sqrMagnitude <= 0.000001f)
            axis = Vector3.ProjectOnPlane(Vector3.up, primaryAxis).normalized;

        for (int i = 0; i < 12; i++)
        {
            Vector3 next = new Vector3(
                xx * axis.x + xy * axis.y + xz * axis.z,
                xy * axis.x + yy * axis.y + yz * axis.z,
                xz * axis.x + yz * axis.y + zz * axis.z);

            // Removing the primary component each step makes the iteration approach the
            // second-largest spread direction instead of the first.
            next = Vector3.ProjectOnPlane(next, primaryAxis);
            if (next.sqrMagnitude <= 0.000001f)
                break;

            axis = next.normalized;
        }

        return axis;
    }

    /// <summary>
    /// A face effect color takes priority when one applies. Otherwise the code blends two palettes
    /// by continuity. Low continuity gives a fast-repeating band across u and v with a small seam
    /// wave, while high continuity gives a narrow shared band blended smoothly. Saturation,
    /// brightness and faceOpacity are then applied.
    /// </summary>
    Color EvaluateShellSurfaceColor(float u, float v, float colorPhase)
    {
        if (TryEvaluateShellFaceEffectColor(u, v, colorPhase, out Color effectColor))
            return effectColor;

        float continuity = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(duocylinderColorContinuity));
        // Continuity 0 gives tightness 0.22 and wrap 1.18; continuity 1 gives 0.045 and 0.22 with
        // no seam wave. Example: an input of 0.5 stays 0.5 after SmoothStep and gives 0.1325 and
        // 0.70.
        float repeatTightness = Mathf.Lerp(0.22f, 0.045f, continuity);
        float wrapStrength = Mathf.Lerp(1.18f, 0.22f, continuity);
        float seamWave = Mathf.Sin((u + v + colorPhase) * Mathf.PI * 2f) * 0.035f * (1f - continuity);
        float paletteA = Mathf.Repeat(
            faceHueOffset * 0.16f + colorPhase * repeatTightness + (u * 0.52f + v * 0.36f + seamWave) * wrapStrength,
            1f);
        Color sphericalColor = EvaluateNoPinkShellPalette(paletteA);

        float sharedBand = Mathf.Repeat(faceHueOffset * 0.16f + colorPhase * 0.035f + u * 0.11f + v * 0.08f, 1f);
        Color torusStart = EvaluateNoPinkShellPalette(sharedBand);
        Color torusEnd = EvaluateNoPinkShellPalette(Mathf.Repeat(sharedBand + 0.08f, 1f));
        float torusBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u * 0.55f + v * 0.45f));
        Color torusColor = Color.Lerp(torusStart, torusEnd, torusBlend);

        Color color = Color.Lerp(sphericalColor, torusColor, continuity);
        float saturation = Mathf.Clamp01(faceSaturation);
        float brightness = Mathf.Clamp01(faceBrightness);
        float luminance = color.grayscale;
        // Saturation 0 yields gray at the color's luminance and 1 keeps the full color. Brightness
        // then scales each channel, clamped to [0, 1].
        Color adjusted = Color.Lerp(new Color(luminance, luminance, luminance, 1f), color, saturation);
        adjusted.r = Mathf.Clamp01(adjusted.r * brightness);
        adjusted.g = Mathf.Clamp01(adjusted.g * brightness);
        adjusted.b = Mathf.Clamp01(adjusted.b * brightness);
        adjusted.a = faceOpacity;
        return adjusted;
    }
}
