/*
 * Builds ShapeModel4D meshes from formulas: the 5-cell family, uniform polyhedral prisms, polygon
 * prisms, antiprisms, duoprisms, cones and bipyramids, hypersphere grids, point-set hulls and a
 * swept tube. Most builders make positions and face rings, derive edges from faces, then hand off
 * to a prism, cone or suspension extruder that adds W and cells, or to ConvexPolytopeGenerator4D.
 * Slice helpers cut shapes at a fixed W, either sampling a signed distance field for marching
 * tetrahedra or cutting polytope edges into ribbon segments. Lookups keyed by strings or index
 * pairs keep shared vertices and segments single.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Lists each SDF slice type; any other value, including an undefined one, gives false.
    /// </summary>
    public static bool IsSdfSliceShape(Shape4D.Shape4DType shapeType)
    {
        switch (shapeType)
        {
            case Shape4D.Shape4DType.SdfSphereSlice:
            case Shape4D.Shape4DType.SdfEllipsoidSlice:
            case Shape4D.Shape4DType.SdfBoxSlice:
            case Shape4D.Shape4DType.SdfDuocylinderSlice:
            case Shape4D.Shape4DType.SdfConeSlice:
            case Shape4D.Shape4DType.SdfTorusProductSlice:
            case Shape4D.Shape4DType.SdfHyperplaneSlice:
            case Shape4D.Shape4DType.SdfHalfspaceSlice:
            case Shape4D.Shape4DType.SdfNoiseSlice:
            case Shape4D.Shape4DType.SdfQuaternionJuliaSlice:
            case Shape4D.Shape4DType.SdfQuaternionMandelbrotSlice:
            case Shape4D.Shape4DType.SdfCsgUnionSlice:
            case Shape4D.Shape4DType.SdfCsgDifferenceSlice:
            case Shape4D.Shape4DType.SdfCsgIntersectionSlice:
            case Shape4D.Shape4DType.SdfCsgBlendSlice:
                return true;
            default:
                return false;
        }
    }

    public static bool IsPolytopeSliceShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.PolytopeSlice4D;
    }

    public static bool TryGetDuoprismSides(Shape4D.Shape4DType shapeType, out int p, out int q)
    {
        p = 0;
        q = 0;
        // The sides come from the enum name itself: a name of the form Duoprism<p>x<q>, such as
        // Duoprism5x7, gives p = 5 and q = 7.
        string name = shapeType.ToString();
        const string prefix = "Duoprism";
        if (!name.StartsWith(prefix, StringComparison.Ordinal))
            return false;

        string[] sides = name.Substring(prefix.Length).Split('x');
        // Anything other than exactly two parts that both parse as ints fails. On failure p may
        // already hold a parsed value, so callers should read p and q only when this returns true.
        return sides.Length == 2 && int.TryParse(sides[0], out p) && int.TryParse(sides[1], out q);
    }

    public static bool HasDirectModelGenerator(Shape4D.Shape4DType shapeType)
    {
        // Enum.IsDefined rejects values cast from ints outside the enum, so such values never
        // claim a generator.
        return shapeType != Shape4D.Shape4DType.Custom &&
               !IsGameObjectGeneratorOnlyShape(shapeType) &&
               Enum.IsDefined(typeof(Shape4D.Shape4DType), shapeType);
    }

    public static ShapeModel4D CreateFiveCell(float scale = 1f)
    {
        // The apex ends at w = 1.7888544 * unit, which is MaxCustomPolyhedralScale times the
        // scale. Scale is floored at 0.0001, so a zero or negative scale cannot collapse or mirror
        // the shape.
        float unit = MaxCustomPolyhedralScale * Mathf.Max(0.0001f, scale) / 1.7888544f;
        // The four base vertices sit at w = -0.4472136 and 4 * 0.4472136 = 1.7888544, so the w
        // values sum to zero; the xyz values also cancel, which puts the vertex centroid at the
        // origin.
        Vector4[] vertices =
        {
            new Vector4(1f, 1f, 1f, -0.4472136f) * unit,
            new Vector4(1f, -1f, -1f, -0.4472136f) * unit,
            new Vector4(-1f, 1f, -1f, -0.4472136f) * unit,
            new Vector4(-1f, -1f, 1f, -0.4472136f) * unit,
            new Vector4(0f, 0f, 0f, 1.7888544f) * unit
        };
        // Every vertex triple is a triangle, giving 10 faces, just as the complete graph on 5
        // vertices gives 10 edges.
        var faces = new List<int[]>(10);
        for (int a = 0; a < 5; a++)
            for (int b = a + 1; b < 5; b++)
                for (int c = b + 1; c < 5; c++)
                    faces.Add(new[] { a, b, c });

        var cells = new List<Cell4D>(5);
        // Each cell omits one vertex, giving 5 tetrahedra; cell k is the one opposite vertex k.
        for (int skip = 0; skip < 5; skip++)
        {
            var cellVertices = new List<int>(4);
            for (int i = 0; i < 5; i++)
            {
                if (i != skip)
                    cellVertices.Add(i);
            }

            cells.Add(new Cell4D(cellVertices));
        }

        return new ShapeModel4D(vertices, BuildCompleteGraphEdges(5), faces, cells);
    }

    public static ShapeModel4D CreateRectifiedFiveCell(float scale = 1f)
    {
        // The Wythoff variants differ only in their five-entry coordinate pattern, flags, face
        // filter and trailing counts; all construction happens in
        // CreateFiveCellWythoffPermutation.
        return CreateFiveCellWythoffPermutation("Rectified 5-Cell", new[] { 0, 0, 0, 1, 1 }, scale, true, false, false, FiveCellWythoffFaceFilter.None, 10, 30, 30);
    }

    public static ShapeModel4D CreateTruncatedFiveCell(float scale = 1f)
    {
        return CreateFiveCellWythoffPermutation("Truncated 5-Cell", new[] { 0, 0, 0, 1, 2 }, scale, true, false, true, FiveCellWythoffFaceFilter.None, 20, 40, 30);
    }

    public static ShapeModel4D CreateBitruncatedFiveCell(float scale = 1f)
    {
        return CreateFiveCellWythoffPermutation("Bitruncated 5-Cell", new[] { 0, 0, 1, 2, 2 }, scale, true, false, true, FiveCellWythoffFaceFilter.None, 30, 60, 40);
    }

    public static ShapeModel4D CreateCantellatedFiveCell(float scale = 1f)
    {
        return CreateFiveCellWythoffPermutation("Cantellated 5-Cell", new[] { 0, 0, 1, 1, 2 }, scale, true, true, false, FiveCellWythoffFaceFilter.CantellatedFiveCell, 30, 90, 80);
    }

    public static ShapeModel4D CreateRuncinatedFiveCell(float scale = 1f)
    {
        return CreateFiveCellWythoffPermutation("Runcinated 5-Cell", new[] { 0, 1, 1, 1, 2 }, scale, true, true, false, FiveCellWythoffFaceFilter.None, 20, 60, 70);
    }

    public static ShapeModel4D CreateCantitruncatedFiveCell(float scale = 1f)
    {
        return CreateFiveCellWythoffPermutation("Cantitruncated 5-Cell", new[] { 0, 0, 1, 2, 3 }, scale, true, true, true, FiveCellWythoffFaceFilter.None, 60, 120, 80);
    }

    public static ShapeModel4D CreateRuncitruncatedFiveCell(float scale = 1f)
    {
        return CreateFiveCellWythoffPermutation("Runcitruncated 5-Cell", new[] { 0, 1, 1, 2, 3 }, scale, true, true, true, FiveCellWythoffFaceFilter.RuncitruncatedFiveCell, 60, 150, 120);
    }

    public static ShapeModel4D CreateOmnitruncatedFiveCell(float scale = 1f)
    {
        return CreateFiveCellWythoffPermutation("Omnitruncated 5-Cell", new[] { 0, 1, 2, 3, 4 }, scale, false, true, true, FiveCellWythoffFaceFilter.None, 120, 240, 150);
    }

    public static ShapeModel4D CreateSixteenCell(float scale = 1f)
    {
        // The 16-cell is built by the Coxeter/Wythoff engine from a topology id, so a failed build
        // returns the unsupported-route model.
        return CreateCoxeterUniformModel("16-cell", scale);
    }

    public static ShapeModel4D CreateTetrahedralPrism(float size, float height)
    {
        // Only the vertices are used; the convex hull inside CreateUniformPolyhedronPrism rebuilds
        // edges, faces and cells.
        BuildTetrahedron3D(out Vector3[] vertices, out _, out _);
        return CreateUniformPolyhedronPrism(vertices, size, height);
    }

    public static ShapeModel4D CreateCubicPrism(float size, float height)
    {
        BuildCube3D(out Vector3[] vertices, out _, out _);
        return CreateUniformPolyhedronPrism(vertices, size, height);
    }

    public static ShapeModel4D CreateOctahedralPrism(float size, float height)
    {
        BuildOctahedron3D(out Vector3[] vertices, out _, out _);
        return CreateUniformPolyhedronPrism(vertices, size, height);
    }

    public static ShapeModel4D CreateDodecahedralPrism(float size, float height)
    {
        BuildDodecahedronFromIcosahedron(out Vector3[] vertices, out _, out _);
        return CreateUniformPolyhedronPrism(vertices, size, height);
    }

    public static ShapeModel4D CreateIcosahedralPrism(float size, float height)
    {
        return CreateUniformPolyhedronPrism(CreateIcosahedronVertices(), size, height);
    }

    public static ShapeModel4D CreateTruncatedTetrahedralPrism(float size, float height)
    {
        // (3, 1, 1) under all permutations, keeping an odd count of plus signs, gives 12 distinct
        // points.
        return CreateUniformPolyhedronPrism(SignedPermutations3D(false, 1, new Vector3(3f, 1f, 1f)), size, height);
    }

    public static ShapeModel4D CreateCuboctahedralPrism(float size, float height)
    {
        // (1, 1, 0) with every permutation and sign gives 48 combinations but only 12 distinct
        // points, because the tolerance check in SignedPermutations3D merges the two signs of 0.
        return CreateUniformPolyhedronPrism(SignedPermutations3D(false, -1, new Vector3(1f, 1f, 0f)), size, height);
    }

    public static ShapeModel4D CreateTruncatedCubicalPrism(float size, float height)
    {
        return CreateUniformPolyhedronPrism(SignedPermutations3D(false, -1, new Vector3(Mathf.Sqrt(2f) - 1f, 1f, 1f)), size, height);
    }

    public static ShapeModel4D CreateTruncatedOctahedralPrism(float size, float height)
    {
        return CreateUniformPolyhedronPrism(SignedPermutations3D(false, -1, new Vector3(0f, 1f, 2f)), size, height);
    }

    public static ShapeModel4D CreateRhombicuboctahedralPrism(float size, float height)
    {
        return CreateUniformPolyhedronPrism(SignedPermutations3D(false, -1, new Vector3(1f, 1f, 1f + Mathf.Sqrt(2f))), size, height);
    }

    public static ShapeModel4D CreateTruncatedCuboctahedralPrism(float size, float height)
    {
        float root2 = Mathf.Sqrt(2f);
        return CreateUniformPolyhedronPrism(SignedPermutations3D(false, -1, new Vector3(1f, 1f + root2, 1f + 2f * root2)), size, height);
    }

    public static ShapeModel4D CreateIcosidodecahedralPrism(float size, float height)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        var vertices = new List<Vector3>(SignedPermutations3D(false, -1, new Vector3(0f, 0f, phi)));
        vertices.AddRange(SignedPermutations3D(true, -1, new Vector3(0.5f, phi * 0.5f, phi * phi * 0.5f)));
        return CreateUniformPolyhedronPrism(vertices.ToArray(), size, height);
    }

    public static ShapeModel4D CreateTruncatedDodecahedralPrism(float size, float height)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        return CreateUniformPolyhedronPrism(SignedPermutations3D(true, -1,
            new Vector3(0f, 1f / phi, 2f + phi),
            new Vector3(1f / phi, phi, 2f * phi),
            new Vector3(phi, 2f, phi + 1f)), size, height);
    }

    public static ShapeModel4D CreateTruncatedIcosahedralPrism(float size, float height)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        return CreateUniformPolyhedronPrism(SignedPermutations3D(true, -1,
            new Vector3(0f, 1f, 3f * phi),
            new Vector3(1f, 2f + phi, 2f * phi),
            new Vector3(phi, 2f, phi * phi * phi)), size, height);
    }

    public static ShapeModel4D CreateRhombicosidodecahedralPrism(float size, float height)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        return CreateUniformPolyhedronPrism(SignedPermutations3D(true, -1,
            new Vector3(1f, 1f, phi * phi * phi),
            new Vector3(phi * phi, phi, 2f * phi),
            new Vector3(2f + phi, 0f, phi * phi)), size, height);
    }

    public static ShapeModel4D CreateTruncatedIcosidodecahedralPrism(float size, float height)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        return CreateUniformPolyhedronPrism(SignedPermutations3D(true, -1,
            new Vector3(1f / phi, 1f / phi, 3f + phi),
            new Vector3(2f / phi, phi, 1f + 2f * phi),
            new Vector3(1f / phi, phi * phi, 3f * phi - 1f),
            new Vector3(2f * phi - 1f, 2f, 2f + phi),
            new Vector3(phi, 3f, 2f * phi)), size, height);
    }

    public static ShapeModel4D CreateSnubCubicalPrism(float size, float height)
    {
        float t = 1.8392868f;
        var vertices = new List<Vector3>(SignedPermutations3D(true, 0, new Vector3(1f, 1f / t, t)));
        // These are the same values as the first seed with the first two coordinates swapped, kept
        // with an odd plus count instead of an even one.
        vertices.AddRange(SignedPermutations3D(true, 1, new Vector3(1f / t, 1f, t)));
        return CreateUniformPolyhedronPrism(vertices.ToArray(), size, height);
    }

    public static ShapeModel4D CreateSnubDodecahedralPrism(float size, float height)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        float xi = 1.7155615f;
        float a = xi - 1f / xi;
        float b = xi * phi + phi * phi + phi / xi;
        return CreateUniformPolyhedronPrism(SignedPermutations3D(true, 0,
            new Vector3(2f * a, 2f, 2f * b),
            new Vector3(a + b / phi + phi, -a * phi + b + 1f / phi, a / phi + b * phi - 1f),
            new Vector3(-a / phi + b * phi + 1f, -a + b / phi - phi, a * phi + b - 1f / phi),
            new Vector3(-a / phi + b * phi - 1f, a - b / phi - phi, a * phi + b + 1f / phi),
            new Vector3(a + b / phi - phi, a * phi - b + 1f / phi, a / phi + b * phi + 1f)), size, height);
    }

    public static ShapeModel4D CreatePolygonalPrismPrism(int sides, float size, float height)
    {
        // Fewer than three sides becomes three, and a non-positive height is floored so the two
        // caps never coincide.
        int n = Mathf.Max(3, sides);
        float halfHeight = Mathf.Max(0.0001f, height) * 0.5f;
        var vertices = new Vector3[n * 2];
        var faces = new List<int[]>(n + 2);
        var top = new int[n];
        var bottom = new int[n];
        for (int i = 0; i < n; i++)
        {
            float angle = 2f * Mathf.PI * i / n;
            // Vertex i lies on the top ring at +halfHeight, and vertex n + i lies directly below
            // it.
            vertices[i] = new Vector3(size * Mathf.Cos(angle), size * Mathf.Sin(angle), halfHeight);
            vertices[n + i] = new Vector3(vertices[i].x, vertices[i].y, -halfHeight);
            top[i] = i;
            // The bottom ring is stored in reverse, so its winding runs opposite to the top
            // ring's.
            bottom[n - 1 - i] = n + i;
            // One quad per side, wrapping from the last vertex back to 0.
            faces.Add(new[] { i, (i + 1) % n, n + (i + 1) % n, n + i });
        }

        faces.Add(top);
        faces.Add(bottom);
        // The 3D prism's half-height is also passed as the W half-length, so height sets both
        // extents.
        return CreatePolyhedralPrism(vertices, BuildEdgesFromFaces(faces), faces, 1f, halfHeight);
    }

    public static ShapeModel4D CreatePolygonalAntiprismPrism(int sides, float size, float height)
    {
        int n = Mathf.Max(3, sides);
        float radius = Mathf.Max(0.0001f, size);
        // edge is the chord between neighbours on one ring; offset is the horizontal chord between
        // vertex i and its partner, which is twisted by pi/n.
        float edge = 2f * radius * Mathf.Sin(Mathf.PI / n);
        float offset = 2f * radius * Mathf.Sin(Mathf.PI / (2f * n));
        // halfGap makes each slanted edge as long as a ring edge. For n = 4 and radius 1: edge =
        // 1.4142, offset = 0.7654, gap = sqrt(2 - 0.5858) = 1.1892, so halfGap = 0.5946.
        float halfGap = Mathf.Sqrt(Mathf.Max(0f, edge * edge - offset * offset)) * 0.5f;
        var vertices = new Vector3[n * 2];
        var faces = new List<int[]>(n * 2 + 2);
        var top = new int[n];
        var bottom = new int[n];
        for (int i = 0; i < n; i++)
        {
            float angle = 2f * Mathf.PI * i / n;
            float twisted = angle + Mathf.PI / n;
            vertices[i] = new Vector3(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle), halfGap);
            vertices[n + i] = new Vector3(radius * Mathf.Cos(twisted), radius * Mathf.Sin(twisted), -halfGap);
            top[i] = i;
            bottom[n - 1 - i] = n + i;
            // Each step adds the two triangles between the rings, one hanging from a top edge and
            // one standing on a bottom edge.
            faces.Add(new[] { i, (i + 1) % n, n + i });
            faces.Add(new[] { n + i, (i + 1) % n, n + (i + 1) % n });
        }

        faces.Add(top);
        faces.Add(bottom);
        // Here size sets only the ring radius and height sets only the W half-length.
        return CreatePolyhedralPrism(vertices, BuildEdgesFromFaces(faces), faces, 1f, Mathf.Max(0.0001f, height) * 0.5f);
    }

    public static ShapeModel4D CreateDuoprism(int sidesA, int sidesB, float radiusA, float radiusB)
    {
        int p = Mathf.Max(3, sidesA);
        int q = Mathf.Max(3, sidesB);
        var vertices = new Vector4[p * q];
        var edges = new List<Vector2Int>(p * q * 2);
        var faces = new List<int[]>(p * q + p + q);
        var cells = new List<Cell4D>(p + q);

        // Both indices wrap, so i + 1 and j + 1 on the last step return to 0 and close both rings.
        int Index(int i, int j)
        {
            return (i % p) * q + j % q;
        }

        for (int i = 0; i < p; i++)
        {
            float a = 2f * Mathf.PI * i / p;
            for (int j = 0; j < q; j++)
            {
                float b = 2f * Mathf.PI * j / q;
                // Vertex (i, j) pairs the i-th point of a circle of radiusA in xy with the j-th
                // point of a circle of radiusB in zw.
                vertices[Index(i, j)] = new Vector4(radiusA * Mathf.Cos(a), radiusA * Mathf.Sin(a), radiusB * Mathf.Cos(b), radiusB * Mathf.Sin(b));
                // Each vertex adds only its forward edge in each direction, so each of the 2pq
                // edges is added exactly once.
                edges.Add(Ordered(Index(i, j), Index(i + 1, j)));
                edges.Add(Ordered(Index(i, j), Index(i, j + 1)));
                // One square face per grid step, pq in all.
                faces.Add(new[] { Index(i, j), Index(i + 1, j), Index(i + 1, j + 1), Index(i, j + 1) });
            }
        }

        // For each i, this adds the q-gon at that i and the q-gonal prism joining it to ring i +
        // 1, giving p prisms.
        for (int i = 0; i < p; i++)
        {
            var ring = new int[q];
            var prism = new List<int>(q * 2);
            for (int j = 0; j < q; j++)
            {
                ring[j] = Index(i, j);
                prism.Add(Index(i, j));
                prism.Add(Index(i + 1, j));
            }

            faces.Add(ring);
            cells.Add(new Cell4D(prism));
        }

        // Likewise q p-gonal prisms along j. For p = 3 and q = 4 the result has 12 vertices, 24
        // edges, 12 + 3 + 4 = 19 faces and 7 cells.
        for (int j = 0; j < q; j++)
        {
            var ring = new int[p];
            var prism = new List<int>(p * 2);
            for (int i = 0; i < p; i++)
            {
                ring[i] = Index(i, j);
                prism.Add(Index(i, j));
                prism.Add(Index(i, j + 1));
            }

            faces.Add(ring);
            cells.Add(new Cell4D(prism));
        }

        return new ShapeModel4D(vertices, edges, faces, cells);
    }

    public static ShapeModel4D CreateTetrahedralCone(float scale, float halfLengthW)
    {
        // Cones and bipyramids keep the polyhedron's faces, because the cells are built from them;
        // the prisms above use only vertices.
        BuildTetrahedron3D(out Vector3[] vertices, out _, out List<int[]> faces);
        return CreateConeOverMesh4D(vertices, faces, scale, halfLengthW);
    }

    public static ShapeModel4D CreateIcosahedralCone(float scale, float halfLengthW)
    {
        BuildIcosahedron3D(out Vector3[] vertices, out _, out List<int[]> faces);
        return CreateConeOverMesh4D(vertices, faces, scale, halfLengthW);
    }

    public static ShapeModel4D CreateTetrahedralBipyramid(float scale, float halfLengthW)
    {
        BuildTetrahedron3D(out Vector3[] vertices, out _, out List<int[]> faces);
        return CreateBipyramidOverMesh4D(vertices, faces, scale, halfLengthW);
    }

    public static ShapeModel4D CreateDodecahedralBipyramid(float scale, float halfLengthW)
    {
        BuildDodecahedronFromIcosahedron(out Vector3[] vertices, out _, out List<int[]> faces);
        return CreateBipyramidOverMesh4D(vertices, faces, scale, halfLengthW);
    }

    public static ShapeModel4D CreateSphere4D(int chiSteps, int thetaSteps, int phiSteps, float radius)
    {
        // Hyperspherical angles: chi = 0 maps to (0, 0, 0, radius), and chi = pi maps to the
        // opposite point.
        return CreateHypersphereGrid(chiSteps, thetaSteps, phiSteps, (chi, theta, phi) => new Vector4(
            radius * Mathf.Sin(chi) * Mathf.Sin(theta) * Mathf.Cos(phi),
            radius * Mathf.Sin(chi) * Mathf.Sin(theta) * Mathf.Sin(phi),
            radius * Mathf.Sin(chi) * Mathf.Cos(theta),
            radius * Mathf.Cos(chi)));
    }

    public static ShapeModel4D CreateEllipsoid4D(int chiSteps, int thetaSteps, int phiSteps, float radiusX, float radiusY, float radiusZ, float radiusW)
    {
        return CreateHypersphereGrid(chiSteps, thetaSteps, phiSteps, (chi, theta, phi) => new Vector4(
            radiusX * Mathf.Sin(chi) * Mathf.Sin(theta) * Mathf.Cos(phi),
            radiusY * Mathf.Sin(chi) * Mathf.Sin(theta) * Mathf.Sin(phi),
            radiusZ * Mathf.Sin(chi) * Mathf.Cos(theta),
            radiusW * Mathf.Cos(chi)));
    }

    public static ShapeModel4D CreateSuperellipsoid4D(int chiSteps, int thetaSteps, int phiSteps, float exponent, float radiusX, float radiusY, float radiusZ, float radiusW)
    {
        // exponent is floored at 0.2, so power is at most 10; exponent 2 gives power 1, and
        // exponent 4 gives 0.5.
        float power = 2f / Mathf.Max(0.2f, exponent);
        return CreateHypersphereGrid(chiSteps, thetaSteps, phiSteps, (chi, theta, phi) =>
        {
            // The sine factors shared by several coordinates are raised once and reused.
            float sinChi = SignedPow(Mathf.Sin(chi), power);
            float sinTheta = SignedPow(Mathf.Sin(theta), power);
            return new Vector4(
                radiusX * sinChi * sinTheta * SignedPow(Mathf.Cos(phi), power),
                radiusY * sinChi * sinTheta * SignedPow(Mathf.Sin(phi), power),
                radiusZ * sinChi * SignedPow(Mathf.Cos(theta), power),
                radiusW * SignedPow(Mathf.Cos(chi), power));
        });
    }

    public static ShapeModel4D CreateBall4D(int shells, int chiSteps, int thetaSteps, int phiSteps, float radius)
    {
        // At least one shell, and every shell reuses the unit sphere's topology.
        int shellCount = Mathf.Max(1, shells);
        ShapeModel4D unit = CreateSphere4D(chiSteps, thetaSteps, phiSteps, 1f);
        int count = unit.VertexCount;
        // Index 0 is never written and so stays at the origin; it is the centre that the first
        // shell connects to.
        var vertices = new Vector4[1 + shellCount * count];
        var edges = new List<Vector2Int>();
        var faces = new List<int[]>();
        var cells = new List<Cell4D>();
        for (int shell = 0; shell < shellCount; shell++)
        {
            int start = 1 + shell * count;
            // Shells are evenly spaced out to the full radius: with 3 shells and radius 1 they sit
            // at 1/3, 2/3 and 1.
            float shellRadius = radius * (shell + 1) / shellCount;
            for (int i = 0; i < count; i++)
            {
                vertices[start + i] = unit.Vertices[i] * shellRadius;
                // Radial edges: the first shell joins the centre, and each later shell joins the
                // same grid vertex on the previous shell.
                edges.Add(new Vector2Int(shell == 0 ? 0 : start - count + i, start + i));
            }

            // Each shell copies the unit sphere's edges, faces and cells, shifted by the shell's
            // start index; no cells join neighbouring shells.
            foreach (Vector2Int edge in unit.EdgePairs)
                edges.Add(new Vector2Int(start + edge.x, start + edge.y));
            foreach (int[] face in unit.FacePolygons)
                faces.Add(Array.ConvertAll(face, index => start + index));
            foreach (Cell4D cell in unit.Cells)
                cells.Add(new Cell4D(Array.ConvertAll(cell.VertexIndices, index => start + index)));
        }

        return new ShapeModel4D(vertices, edges, faces, cells);
    }

    public static ShapeModel4D CreateDuocylinder(int segments, float radiusA, float radiusB, bool addCellCenters)
    {
        return CreateSuperDuocylinder(segments, radiusA, radiusB, 2f, 2f, addCellCenters);
    }

    public static ShapeModel4D CreateCone4D(float radius, float height)
    {
        const int rings = 6;
        const int segments = 12;
        // Index 0 is the top pole and index 1 the bottom pole; ring vertices follow from index 2.
        var vertices = new List<Vector3> { Vector3.up, Vector3.down };
        var faces = new List<int[]>();

        int Ring(int ring, int segment)
        {
            // Rings run from 1 to rings - 1, giving 5 rings of 12. Ring r, segment s maps to 2 +
            // (r - 1) * 12 + s with s wrapping, so there are 62 vertices in all.
            return 2 + (ring - 1) * segments + segment % segments;
        }

        for (int ring = 1; ring < rings; ring++)
        {
            // polar runs from pi/6 to 5pi/6 and never reaches the poles, which are the separate
            // vertices 0 and 1.
            float polar = Mathf.PI * ring / rings;
            for (int segment = 0; segment < segments; segment++)
            {
                float azimuth = 2f * Mathf.PI * segment / segments;
                vertices.Add(new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth)));
                // The first ring fans triangles to the top pole and later rings form quads with
                // the ring above; the last ring also fans to the bottom pole below.
                if (ring == 1)
                    faces.Add(new[] { 0, Ring(ring, segment + 1), Ring(ring, segment) });
                else
                    faces.Add(new[] { Ring(ring - 1, segment), Ring(ring - 1, segment + 1), Ring(ring, segment + 1), Ring(ring, segment) });
                if (ring == rings - 1)
                    faces.Add(new[] { 1, Ring(ring, segment), Ring(ring, segment + 1) });
            }
        }

        // The unit sphere is scaled by radius inside the cone builder, and half the height becomes
        // the W half-length.
        return CreateConeOverPolyhedron(vertices.ToArray(), BuildEdgesFromFaces(faces), faces, radius, height * 0.5f);
    }

    public static ShapeModel4D CreateHyperrectangle4D(float halfX, float halfY, float halfZ, float halfW)
    {
        // Scaling a unit tesseract per axis gives four independent half-extents.
        return TransformModel(TesseractModel4D.Create(1f), v => new Vector4(v.x * halfX, v.y * halfY, v.z * halfZ, v.w * halfW));
    }

    public static ShapeModel4D CreateD4VoronoiCell(float scale = 1f)
    {
        // 24 points: the 8 signed unit vectors along the axes and, below, the 16 vectors with
        // every coordinate ±1/2.
        var points = new List<Vector4>(24);
        for (int axis = 0; axis < 4; axis++)
        {
            var unit = Vector4.zero;
            unit[axis] = 1f;
            points.Add(unit);
            points.Add(-unit);
        }

        for (int signs = 0; signs < 16; signs++)
            points.Add(HalfSignVector(signs));
        return ConvexPolytopeGenerator4D.CreateConvexHull(points, scale, 1e-4f);
    }

    public static ShapeModel4D CreateD4DelaunayCell(float scale = 1f)
    {
        var points = new List<Vector4>(8);
        for (int signs = 0; signs < 16; signs++)
        {
            // Counts the set bits, which are the negative components; only even counts are kept.
            // For example signs = 3 (x and y negative) stays and signs = 1 is dropped, leaving 8
            // points.
            int negatives = (signs & 1) + ((signs >> 1) & 1) + ((signs >> 2) & 1) + ((signs >> 3) & 1);
            if (negatives % 2 == 0)
                points.Add(HalfSignVector(signs));
        }

        return ConvexPolytopeGenerator4D.CreateConvexHull(points, scale, 1e-4f);
    }

    public static ShapeModel4D CreateConvexHull4D(float scale = 1f)
    {
        return CreateCustomConvexHull4D(DefaultConvexHullPresetIndex, DefaultConvexHullSpread, DefaultConvexHullWStretch, scale);
    }

    public static ShapeModel4D CreateCustomConvexHull4D(int presetIndex, float spread, float wStretch, float scale = 1f)
    {
        return ConvexPolytopeGenerator4D.CreateConvexHull(
            new List<Vector4>(BuildBoundedConvexHullPointCloud(presetIndex, spread, wStretch)),
            scale,
            1e-4f);
    }

    public static ShapeModel4D CreateZonotope4D(float scale = 1f)
    {
        return CreateCustomZonotope4D(DefaultZonotopeGeneratorCount, DefaultZonotopeSpread, DefaultZonotopeWShear, scale);
    }

    public static ShapeModel4D CreateCustomZonotope4D(int generatorCount, float spread, float wShear, float scale = 1f)
    {
        Vector4[] generators = BuildBoundedZonotopeGenerators(generatorCount, spread, wShear);
        // One summed point per sign choice over the generators, so 4 generators give 16 points
        // before the hull.
        var points = new List<Vector4>(1 << generators.Length);
        for (int signs = 0; signs < 1 << generators.Length; signs++)
        {
            Vector4 sum = Vector4.zero;
            for (int i = 0; i < generators.Length; i++)
                sum += (signs & (1 << i)) == 0 ? generators[i] : -generators[i];
            points.Add(sum);
        }

        return ConvexPolytopeGenerator4D.CreateConvexHull(points, scale, 1e-4f);
    }

    public static ShapeModel4D CreateSweepTube4D(float scale = 1f)
    {
        return CreateCustomSweepTube4D(DefaultSweepTubePathSegments, DefaultSweepTubeRadialSegments, DefaultSweepTubeRadius, DefaultSweepTubePathPresetIndex, DefaultSweepTubeWWarp, scale);
    }

    /// <summary>
    /// A closed tube around a looped 4D path: each ring lies in the plane of the path's outward
    /// direction and the W direction, both made normal to the path.
    /// </summary>
    public static ShapeModel4D CreateCustomSweepTube4D(int pathSegments, int radialSegments, float radius, int pathPresetIndex, float wWarp, float scale = 1f)
    {
        // Every input passes through its sanitizer first; the loops below take their counts,
        // radius, preset and warp only from these values.
        int pathCount = SanitizeSweepTubePathSegments(pathSegments);
        int ringCount = SanitizeSweepTubeRadialSegments(radialSegments);
        float tubeRadius = SanitizeSweepTubeRadius(radius);
        int preset = SanitizeSweepTubePathPresetIndex(pathPresetIndex);
        float warp = SanitizeSweepTubeWWarp(wWarp);

        Vector4 PathPoint(float s)
        {
            // Preset values other than 1 and 2 fall through to the default loop; warp scales only
            // the W coordinate of each path.
            switch (preset)
            {
                case 1:
                    return new Vector4(Mathf.Sin(s), Mathf.Sin(s) * Mathf.Cos(s), 0.3f * Mathf.Cos(s), warp * Mathf.Sin(2f * s));
                case 2:
                    return new Vector4(
                        (Mathf.Sin(s) + 2f * Mathf.Sin(2f * s)) / 3f,
                        (Mathf.Cos(s) - 2f * Mathf.Cos(2f * s)) / 3f,
                        -Mathf.Sin(3f * s) / 3f,
                        warp * Mathf.Cos(3f * s));
                default:
                    return new Vector4(Mathf.Cos(s), Mathf.Sin(s), 0.3f * Mathf.Sin(2f * s), warp * Mathf.Sin(s));
            }
        }

        var vertices = new Vector4[pathCount * ringCount];
        var faces = new List<int[]>(pathCount * ringCount);
        // The parameter covers 0 to 2 pi, and each preset path repeats every 2 pi, so the last
        // ring connects back to the first.
        float step = 2f * Mathf.PI / pathCount;
        for (int i = 0; i < pathCount; i++)
        {
            float s = i * step;
            Vector4 center = PathPoint(s);
            // A central difference over half a step on each side estimates the tangent without a
            // derivative formula.
            Vector4 tangent = (PathPoint(s + step * 0.5f) - PathPoint(s - step * 0.5f)).normalized;
            // The centre's xyz part, with W dropped, seeds the outward direction.
            Vector4 outward = RejectFromBasis(new Vector4(center.x, center.y, center.z, 0f), tangent);
            // When the centre is near the origin or lies along the tangent, the rejected vector
            // almost vanishes, so the z axis seeds it instead.
            if (outward.sqrMagnitude < 1e-6f)
                outward = RejectFromBasis(new Vector4(0f, 0f, 1f, 0f), tangent);
            outward = outward.normalized;
            // across starts from the W axis and is kept apart from both the tangent and outward,
            // so each ring spans two directions off the path.
            Vector4 across = SafeNormalize4D(RejectFromBasis(new Vector4(0f, 0f, 0f, 1f), tangent, outward));
            for (int j = 0; j < ringCount; j++)
            {
                float angle = 2f * Mathf.PI * j / ringCount;
                // scale is applied after the offset, so it scales the path and the tube radius
                // together.
                vertices[i * ringCount + j] = (center + tubeRadius * (Mathf.Cos(angle) * outward + Mathf.Sin(angle) * across)) * scale;
                int next = (i + 1) % pathCount;
                int nextJ = (j + 1) % ringCount;
                // Quads join ring i to ring i + 1 with both indices wrapping, closing the tube
                // along the path and around each ring; no cells are built.
                faces.Add(new[] { i * ringCount + j, next * ringCount + j, next * ringCount + nextJ, i * ringCount + nextJ });
            }
        }

        return new ShapeModel4D(vertices, BuildEdgesFromFaces(faces), faces);
    }

    public static ShapeModel4D CreateCustomPolyhedralPrism4D(float scale = 1f)
    {
        return CreateCustomPolyhedralPrism4D(DefaultCustomPolyhedralFamilyIndex, DefaultCustomPolyhedralScale, DefaultCustomPolyhedralHalfLengthW, scale);
    }

    public static ShapeModel4D CreateCustomPolyhedralPrism4D(int familyIndex, float baseScale, float halfLengthW, float scale = 1f)
    {
        return CreateCustomPolyhedral4D(Shape4D.Shape4DType.CustomPolyhedralPrism4D, familyIndex, baseScale, halfLengthW, scale);
    }

    public static ShapeModel4D CreateCustomPolyhedralCone4D(float scale = 1f)
    {
        return CreateCustomPolyhedralCone4D(DefaultCustomPolyhedralFamilyIndex, DefaultCustomPolyhedralScale, DefaultCustomPolyhedralHalfLengthW, scale);
    }

    public static ShapeModel4D CreateCustomPolyhedralCone4D(int familyIndex, float baseScale, float halfLengthW, float scale = 1f)
    {
        return CreateCustomPolyhedral4D(Shape4D.Shape4DType.CustomPolyhedralCone4D, familyIndex, baseScale, halfLengthW, scale);
    }

    public static ShapeModel4D CreateCustomPolyhedralSuspension4D(float scale = 1f)
    {
        return CreateCustomPolyhedralSuspension4D(DefaultCustomPolyhedralFamilyIndex, DefaultCustomPolyhedralScale, DefaultCustomPolyhedralHalfLengthW, scale);
    }

    public static ShapeModel4D CreateCustomPolyhedralSuspension4D(int familyIndex, float baseScale, float halfLengthW, float scale = 1f)
    {
        return CreateCustomPolyhedral4D(Shape4D.Shape4DType.CustomPolyhedralSuspension4D, familyIndex, baseScale, halfLengthW, scale);
    }

    private static ShapeModel4D CreateCustomPolyhedral4D(Shape4D.Shape4DType shapeType, int familyIndex, float baseScale, float halfLengthW, float scale)
    {
        // The base mesh is recentred and scaled so its largest half extent equals the sanitized
        // base scale times scale; the W half-length gets the same scale factor below.
        BuildCustomPolyhedralBaseMesh(shapeType, familyIndex, out Vector3[] vertices, out List<int[]> faces);
        BuildNormalizedMesh3D(vertices, faces, SanitizeCustomPolyhedralScale(baseScale) * scale, out Vector3[] normalized, out List<int[]> normalizedFaces);
        List<Vector2Int> edges = BuildEdgesFromFaces(normalizedFaces);
        float halfLength = SanitizeCustomPolyhedralHalfLengthW(halfLengthW) * scale;
        // Cone and suspension are matched explicitly; any other type, CustomPolyhedralPrism4D
        // included, builds a prism.
        switch (shapeType)
        {
            case Shape4D.Shape4DType.CustomPolyhedralCone4D:
                return CreateConeOverPolyhedron(normalized, edges, normalizedFaces, 1f, halfLength);
            case Shape4D.Shape4DType.CustomPolyhedralSuspension4D:
                return CreateSuspensionOverPolyhedron(normalized, edges, normalizedFaces, 1f, halfLength);
            default:
                return CreatePolyhedralPrism(normalized, edges, normalizedFaces, 1f, halfLength);
        }
    }

    /// <summary>Centres a mesh on its bounding box and scales its largest coordinate to the half extent.</summary>
    private static void BuildNormalizedMesh3D(
        IReadOnlyList<Vector3> sourceVertices,
        IReadOnlyList<int[]> sourceFaces,
        float targetHalfExtent,
        out Vector3[] normalized,
        out List<int[]> normalizedFaces)
    {
        // A null or empty vertex list gives empty outputs instead of throwing.
        int count = sourceVertices != null ? sourceVertices.Count : 0;
        normalized = new Vector3[count];
        normalizedFaces = new List<int[]>();
        if (count == 0)
            return;

        Vector3 min = sourceVertices[0];
        Vector3 max = sourceVertices[0];
        for (int i = 1; i < count; i++)
        {
            min = Vector3.Min(min, sourceVertices[i]);
            max = Vector3.Max(max, sourceVertices[i]);
        }

        Vector3 center = (min + max) * 0.5f;
        Vector3 half = (max - min) * 0.5f;
        float largest = Mathf.Max(half.x, Mathf.Max(half.y, half.z));
        // A degenerate mesh, whose half extents are all at most 1e-6, is only recentred, with
        // factor 1.
        float factor = largest > 1e-6f ? targetHalfExtent / largest : 1f;
        // For example, a box from (0, 0, 0) to (4, 2, 2) with target 1 centres on (2, 1, 1); its
        // largest half extent is 2, so the factor is 0.5 and the corners land at (±1, ±0.5, ±0.5).
        for (int i = 0; i < count; i++)
            normalized[i] = (sourceVertices[i] - center) * factor;

        if (sourceFaces == null)
            return;

        foreach (int[] face in sourceFaces)
        {
            if (face == null || face.Length < 3)
                continue;

            var ring = new List<int>(face.Length);
            foreach (int index in face)
            {
                // Out-of-range indices and consecutive repeats are dropped: {2, 2, 5, 7, 2}
                // becomes {2, 5, 7, 2}, and the check below then removes the closing repeat to
                // leave {2, 5, 7}.
                if (index >= 0 && index < count && (ring.Count == 0 || ring[ring.Count - 1] != index))
                    ring.Add(index);
            }

            if (ring.Count > 1 && ring[0] == ring[ring.Count - 1])
                ring.RemoveAt(ring.Count - 1);
            // Faces left with fewer than three corners are discarded.
            if (ring.Count >= 3)
                normalizedFaces.Add(ring.ToArray());
        }
    }

    /// <summary>The polyhedron at w = -halfLengthW and w = +halfLengthW, joined edge by edge.</summary>
    private static ShapeModel4D CreatePolyhedralPrism(Vector3[] vertices, List<Vector2Int> edges, List<int[]> faces, float scale, float halfLengthW)
    {
        // Vertex i lies at w = -halfLengthW and n + i at +halfLengthW; the offset n ties every
        // lifted index back to its source.
        int n = vertices.Length;
        var result = new Vector4[n * 2];
        var prismEdges = new List<Vector2Int>(edges.Count * 2 + n);
        var prismFaces = new List<int[]>(faces.Count * 2 + edges.Count);
        var cells = new List<Cell4D>(faces.Count + 2);
        var bottomCell = new int[n];
        var topCell = new int[n];
        for (int i = 0; i < n; i++)
        {
            Vector3 v = vertices[i] * scale;
            result[i] = new Vector4(v.x, v.y, v.z, -halfLengthW);
            result[n + i] = new Vector4(v.x, v.y, v.z, halfLengthW);
            // One W-direction edge per vertex.
            prismEdges.Add(new Vector2Int(i, n + i));
            bottomCell[i] = i;
            topCell[i] = n + i;
        }

        foreach (Vector2Int edge in edges)
        {
            prismEdges.Add(edge);
            prismEdges.Add(new Vector2Int(edge.x + n, edge.y + n));
            // Each base edge sweeps out a quad face.
            prismFaces.Add(new[] { edge.x, edge.y, edge.y + n, edge.x + n });
        }

        foreach (int[] face in faces)
        {
            // Each face is kept at both ends and extruded into a prism cell. With the two end
            // copies added as cells, a cube gives 16 vertices, 32 edges, 24 faces and 8 cells.
            int[] lifted = Array.ConvertAll(face, index => index + n);
            prismFaces.Add(face);
            prismFaces.Add(lifted);
            var prism = new List<int>(face);
            prism.AddRange(lifted);
            cells.Add(new Cell4D(prism));
        }

        cells.Add(new Cell4D(bottomCell));
        cells.Add(new Cell4D(topCell));
        return new ShapeModel4D(result, prismEdges, prismFaces, cells);
    }

    /// <summary>The polyhedron at w = -halfLengthW joined to one apex at w = +halfLengthW.</summary>
    private static ShapeModel4D CreateConeOverPolyhedron(Vector3[] vertices, List<Vector2Int> edges, List<int[]> faces, float scale, float halfLengthW)
    {
        return CreateJoinOverPolyhedron(vertices, edges, faces, scale, -halfLengthW, new[] { halfLengthW }, true);
    }

    /// <summary>The polyhedron at w = 0 joined to two apices at w = -halfLengthW and w = +halfLengthW.</summary>
    private static ShapeModel4D CreateSuspensionOverPolyhedron(Vector3[] vertices, List<Vector2Int> edges, List<int[]> faces, float scale, float halfLengthW)
    {
        return CreateJoinOverPolyhedron(vertices, edges, faces, scale, 0f, new[] { halfLengthW, -halfLengthW }, false);
    }

    private static ShapeModel4D CreateJoinOverPolyhedron(
        Vector3[] vertices,
        List<Vector2Int> edges,
        List<int[]> faces,
        float scale,
        float baseW,
        float[] apexW,
        bool baseIsCell)
    {
        int n = vertices.Length;
        // Base vertices come first and the apices follow at n, n + 1, on the W axis at their given
        // W values.
        var result = new Vector4[n + apexW.Length];
        var joinEdges = new List<Vector2Int>(edges);
        var joinFaces = new List<int[]>(faces);
        var cells = new List<Cell4D>(faces.Count * apexW.Length + 1);
        for (int i = 0; i < n; i++)
        {
            Vector3 v = vertices[i] * scale;
            result[i] = new Vector4(v.x, v.y, v.z, baseW);
        }

        for (int a = 0; a < apexW.Length; a++)
        {
            int apex = n + a;
            result[apex] = new Vector4(0f, 0f, 0f, apexW[a]);
            // Each apex joins every base vertex, turns every base edge into a triangle and every
            // base face into a pyramid cell.
            for (int i = 0; i < n; i++)
                joinEdges.Add(new Vector2Int(i, apex));
            foreach (Vector2Int edge in edges)
                joinFaces.Add(new[] { edge.x, edge.y, apex });
            foreach (int[] face in faces)
            {
                var pyramid = new List<int>(face) { apex };
                cells.Add(new Cell4D(pyramid));
            }
        }

        // Only the cone closes its base as a cell; in a suspension the base at w = 0 lies between
        // the two halves. A cone over a cube has 9 vertices, 20 edges, 18 faces and 7 cells.
        if (baseIsCell)
        {
            var baseCell = new int[n];
            for (int i = 0; i < n; i++)
                baseCell[i] = i;
            cells.Add(new Cell4D(baseCell));
        }

        return new ShapeModel4D(result, joinEdges, joinFaces, cells);
    }

    private static ShapeModel4D CreateUniformPolyhedronPrism(Vector3[] vertices, float edgeLength, float height)
    {
        // The shortest pairwise distance stands in as the edge length; every pair is checked once,
        // so the cost is quadratic in the vertex count.
        float shortest = float.MaxValue;
        for (int i = 0; i < vertices.Length; i++)
            for (int j = i + 1; j < vertices.Length; j++)
                shortest = Mathf.Min(shortest, Vector3.Distance(vertices[i], vertices[j]));

        // Scales so the shortest distance becomes edgeLength: the cuboctahedron seed has shortest
        // distance sqrt 2, so size 1 scales by 0.7071. Fewer than two vertices, or coincident
        // ones, leave the factor at 1.
        float factor = shortest > 1e-6f && shortest < float.MaxValue ? edgeLength / shortest : 1f;
        float halfHeight = height * 0.5f;
        var points = new List<Vector4>(vertices.Length * 2);
        foreach (Vector3 vertex in vertices)
        {
            Vector3 v = vertex * factor;
            points.Add(new Vector4(v.x, v.y, v.z, -halfHeight));
            points.Add(new Vector4(v.x, v.y, v.z, halfHeight));
        }

        // Two copies at ±halfHeight in W; the hull supplies all the topology, so the input needs
        // no faces.
        return ConvexPolytopeGenerator4D.CreateConvexHull(points, 1f, 1e-4f);
    }

    // Permutations (even ones only, or all) of each seed with every sign change, keeping those whose
    // count of plus signs has the given parity (0 even, 1 odd, -1 any).
    private static Vector3[] SignedPermutations3D(bool evenPermutationsOnly, int plusParity, params Vector3[] seeds)
    {
        // The first three rows are the cyclic (even) permutations and the last three the odd ones,
        // so a loop bound of 3 or 6 selects between them.
        int[][] permutations =
        {
            new[] { 0, 1, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 },
            new[] { 1, 0, 2 }, new[] { 0, 2, 1 }, new[] { 2, 1, 0 }
        };
        var result = new List<Vector3>();
        foreach (Vector3 seed in seeds)
        {
            for (int p = 0; p < (evenPermutationsOnly ? 3 : 6); p++)
            {
                for (int signs = 0; signs < 8; signs++)
                {
                    // plus counts the clear sign bits; for example signs = 5 negates x and z,
                    // leaving 1 plus sign.
                    int plus = 3 - ((signs & 1) + ((signs >> 1) & 1) + ((signs >> 2) & 1));
                    // A negative plusParity turns the filter off.
                    if (plusParity >= 0 && plus % 2 != plusParity)
                        continue;

                    var v = new Vector3(
                        seed[permutations[p][0]] * ((signs & 1) == 0 ? 1f : -1f),
                        seed[permutations[p][1]] * ((signs & 2) == 0 ? 1f : -1f),
                        seed[permutations[p][2]] * ((signs & 4) == 0 ? 1f : -1f));
                    // A linear search merges near-equal points, collapsing both signs of a zero
                    // coordinate and any repeated seed values; the cost is quadratic in the output
                    // size.
                    if (!result.Exists(existing => (existing - v).sqrMagnitude < 1e-8f))
                        result.Add(v);
                }
            }
        }

        return result.ToArray();
    }

    private static Vector4 HalfSignVector(int signs)
    {
        // A set bit k makes component k negative: signs = 5 gives (-0.5, 0.5, -0.5, 0.5).
        return new Vector4(
            (signs & 1) == 0 ? 0.5f : -0.5f,
            (signs & 2) == 0 ? 0.5f : -0.5f,
            (signs & 4) == 0 ? 0.5f : -0.5f,
            (signs & 8) == 0 ? 0.5f : -0.5f);
    }

    /// <summary>
    /// Grid on a hypersphere in hyperspherical angles chi, theta in [0, pi] and phi in [0, 2 pi), with the
    /// pole rings merged into single vertices; faces and cells follow the grid.
    /// </summary>
    private static ShapeModel4D CreateHypersphereGrid(int chiSteps, int thetaSteps, int phiSteps, Func<float, float, float, Vector4> pointAt)
    {
        // Step counts are floored at 2, 2 and 3. The minimum grid has 7 vertices: two chi poles,
        // two theta poles on the middle chi ring, and three phi points between them.
        int chiCount = Mathf.Max(2, chiSteps);
        int thetaCount = Mathf.Max(2, thetaSteps);
        int phiCount = Mathf.Max(3, phiSteps);
        var vertices = new List<Vector4>();
        var lookup = new Dictionary<int, int>();

        int IndexOf(int c, int t, int p)
        {
            // phi wraps, so p = phiCount reuses p = 0.
            p %= phiCount;
            // At the chi poles every theta and phi collapses to one vertex; at the theta poles
            // every phi does.
            if (c == 0 || c == chiCount)
            {
                t = 0;
                p = 0;
            }
            else if (t == 0 || t == thetaCount)
            {
                p = 0;
            }

            // The key is unique for each collapsed (c, t, p), because t runs up to thetaCount
            // inclusive and p stays below phiCount.
            int key = (c * (thetaCount + 1) + t) * phiCount + p;
            // Vertices are created lazily on first request, so their order follows the face loop.
            if (!lookup.TryGetValue(key, out int index))
            {
                index = vertices.Count;
                lookup[key] = index;
                vertices.Add(pointAt(Mathf.PI * c / chiCount, Mathf.PI * t / thetaCount, 2f * Mathf.PI * p / phiCount));
            }

            return index;
        }

        var faces = new List<int[]>();

        // Duplicates anywhere in the quad are removed, so quads that touch a collapsed pole become
        // triangles and fully collapsed ones are dropped.
        void AddFace(int a, int b, int c, int d)
        {
            var ring = new List<int>(4);
            foreach (int index in new[] { a, b, c, d })
            {
                if (!ring.Contains(index))
                    ring.Add(index);
            }

            if (ring.Count >= 3)
                faces.Add(ring.ToArray());
        }

        // Three families of quads per grid point (chi-theta, chi-phi and theta-phi); the inclusive
        // bounds let chi-phi and theta-phi faces also run along the boundary rows.
        for (int c = 0; c <= chiCount; c++)
        {
            for (int t = 0; t <= thetaCount; t++)
            {
                for (int p = 0; p < phiCount; p++)
                {
                    if (c < chiCount && t < thetaCount)
                        AddFace(IndexOf(c, t, p), IndexOf(c + 1, t, p), IndexOf(c + 1, t + 1, p), IndexOf(c, t + 1, p));
                    if (c < chiCount)
                        AddFace(IndexOf(c, t, p), IndexOf(c + 1, t, p), IndexOf(c + 1, t, p + 1), IndexOf(c, t, p + 1));
                    if (t < thetaCount)
                        AddFace(IndexOf(c, t, p), IndexOf(c, t + 1, p), IndexOf(c, t + 1, p + 1), IndexOf(c, t, p + 1));
                }
            }
        }

        // Cells are built through the same IndexOf, so they share the collapsed pole vertices.
        List<Cell4D> cells = BuildSphereGridCells(chiCount + 1, thetaCount + 1, phiCount, IndexOf, true);
        return new ShapeModel4D(vertices.ToArray(), BuildEdgesFromFaces(faces), faces, cells);
    }

    public static float[] SampleSdfSliceGrid(ISdfShape4D shape, float sliceW, float halfExtent, int resolution)
    {
        // resolution cells per axis need resolution + 1 samples; resolution 2 with halfExtent 1
        // samples at -1, 0 and 1 on each axis, 27 values in all.
        int points = resolution + 1;
        float step = halfExtent * 2f / resolution;
        var samples = new float[points * points * points];
        for (int x = 0; x < points; x++)
            for (int y = 0; y < points; y++)
                for (int z = 0; z < points; z++)
                    samples[(x * points + y) * points + z] = shape.Evaluate(new Vector4(-halfExtent + x * step, -halfExtent + y * step, -halfExtent + z * step, sliceW));
        return samples;
    }

    /// <summary>
    /// Six tetrahedra around the cube diagonal from corner 0 to corner 7, where corner bit 0 means
    /// +x, bit 1 means +y and bit 2 means +z.
    /// </summary>
    private static readonly int[][] SdfCubeTetrahedra =
    {
        new[] { 0, 1, 3, 7 }, new[] { 0, 3, 2, 7 }, new[] { 0, 2, 6, 7 },
        new[] { 0, 6, 4, 7 }, new[] { 0, 4, 5, 7 }, new[] { 0, 5, 1, 7 }
    };

    /// <summary>
    /// Marching tetrahedra over the sampled slice grid: adds the iso-surface at the given level as
    /// triangles (vertices shared through the lookup) until the face budget is reached.
    /// </summary>
    private static void AddSdfIsoSurface(
        ISdfShape4D shape,
        SdfSliceSettings4D settings,
        float halfExtent,
        int resolution,
        float step,
        float[] samples,
        float isoLevel,
        int maxFaces,
        List<Vector4> vertices,
        List<int[]> faces,
        Dictionary<string, int> uniqueVertices)
    {
        int points = resolution + 1;
        var corner = new int[8];
        var inside = new List<int>(4);
        var outside = new List<int>(4);

        Vector4 PointOf(int sample)
        {
            int z = sample % points;
            int y = sample / points % points;
            int x = sample / (points * points);
            return new Vector4(-halfExtent + x * step, -halfExtent + y * step, -halfExtent + z * step, settings.sliceW);
        }

        int Crossing(int a, int b)
        {
            // The key joins the iso level to the unordered sample pair, so neighbouring tetrahedra
            // reuse a crossing and different iso levels never share one.
            string key = isoLevel.ToString("R") + ":" + Mathf.Min(a, b) + ":" + Mathf.Max(a, b);
            if (uniqueVertices.TryGetValue(key, out int index))
                return index;

            Vector4 pa = PointOf(a);
            Vector4 pb = PointOf(b);
            float fa = samples[a] - isoLevel;
            float fb = samples[b] - isoLevel;
            // First a linear guess along the edge between the two samples.
            float t = Mathf.Clamp01(fa / (fa - fb));
            Vector4 point = pa + (pb - pa) * t;
            // One refinement: the true field at the guess picks the half that still brackets the
            // level. For fa = -1 and fb = 1 the guess is t = 0.5; fm = 0.2 then moves it to 1/1.2
            // of the way from pa to the guess, t ≈ 0.417.
            float fm = shape.Evaluate(point) - isoLevel;
            if (!float.IsNaN(fm) && !float.IsInfinity(fm) && Mathf.Abs(fm) > 1e-6f)
            {
                point = (fm < 0f) == (fa < 0f)
                    ? point + (pb - point) * Mathf.Clamp01(fm / (fm - fb))
                    : pa + (point - pa) * Mathf.Clamp01(fa / (fa - fm));
            }

            index = vertices.Count;
            vertices.Add(point);
            uniqueVertices[key] = index;
            return index;
        }

        for (int x = 0; x < resolution; x++)
        {
            for (int y = 0; y < resolution; y++)
            {
                for (int z = 0; z < resolution; z++)
                {
                    for (int c = 0; c < 8; c++)
                        corner[c] = ((x + (c & 1)) * points + y + ((c >> 1) & 1)) * points + z + ((c >> 2) & 1);

                    foreach (int[] tetrahedron in SdfCubeTetrahedra)
                    {
                        // The budget is checked before each tetrahedron and ends the whole pass; a
                        // two-triangle case can take faces one past maxFaces.
                        if (faces.Count >= maxFaces)
                            return;

                        inside.Clear();
                        outside.Clear();
                        bool finite = true;
                        foreach (int local in tetrahedron)
                        {
                            float value = samples[corner[local]];
                            // Any non-finite corner makes the tetrahedron skip.
                            finite &= !float.IsNaN(value) && !float.IsInfinity(value);
                            (value < isoLevel ? inside : outside).Add(corner[local]);
                        }

                        // A tetrahedron that is all inside or all outside does not cross the
                        // level.
                        if (!finite || inside.Count == 0 || outside.Count == 0)
                            continue;

                        // When one corner is alone on its side, a single triangle cuts its three
                        // edges.
                        if (inside.Count == 1 || outside.Count == 1)
                        {
                            List<int> lone = inside.Count == 1 ? inside : outside;
                            List<int> rest = inside.Count == 1 ? outside : inside;
                            faces.Add(new[] { Crossing(lone[0], rest[0]), Crossing(lone[0], rest[1]), Crossing(lone[0], rest[2]) });
                            continue;
                        }

                        // Two against two: the four crossing edges form a quad, split into
                        // triangles a-b-c2 and a-c2-d.
                        int a = Crossing(inside[0], outside[0]);
                        int b = Crossing(inside[0], outside[1]);
                        int c2 = Crossing(inside[1], outside[1]);
                        int d = Crossing(inside[1], outside[0]);
                        faces.Add(new[] { a, b, c2 });
                        faces.Add(new[] { a, c2, d });
                    }
                }
            }
        }
    }

    private static bool IsFinite(Vector4 value)
    {
        // True only when no component is NaN or infinite.
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
               !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
               !float.IsNaN(value.z) && !float.IsInfinity(value.z) &&
               !float.IsNaN(value.w) && !float.IsInfinity(value.w);
    }

    /// <summary>Adds the point where edge a-b meets the hyperplane w = sliceW (both ends if it lies in it).</summary>
    private static void AddPolytopeSliceCrossings(
        Vector4 a,
        Vector4 b,
        float sliceW,
        List<Vector4> vertices,
        Dictionary<string, int> vertexLookup,
        List<int> crossings)
    {
        float da = a.w - sliceW;
        float db = b.w - sliceW;
        // An edge lying in the slice to within 1e-6 contributes both of its ends.
        if (Mathf.Abs(da) <= 1e-6f && Mathf.Abs(db) <= 1e-6f)
        {
            AddCrossing(a);
            AddCrossing(b);
            return;
        }

        // When both ends lie strictly on one side, there is no crossing.
        if ((da > 0f && db > 0f) || (da < 0f && db < 0f))
            return;

        // Example: a.w = 0, b.w = 2 and sliceW = 0.5 give da = -0.5, db = 1.5 and t = 0.25. An end
        // lying exactly on the slice gives t = 0 or 1.
        AddCrossing(a + (b - a) * (da / (da - db)));

        void AddCrossing(Vector4 point)
        {
            // W is forced to sliceW, and points merge by xyz rounded to five decimals, so
            // coinciding crossings from different edges share one vertex.
            point.w = sliceW;
            string key = point.x.ToString("F5") + "," + point.y.ToString("F5") + "," + point.z.ToString("F5");
            if (!vertexLookup.TryGetValue(key, out int index))
            {
                index = vertices.Count;
                vertices.Add(point);
                vertexLookup[key] = index;
            }

            // crossings holds each vertex index at most once.
            if (!crossings.Contains(index))
                crossings.Add(index);
        }
    }

    private static void AddPolytopeSliceSegment(int a, int b, List<Vector2Int> edges, HashSet<Vector2Int> segmentLookup)
    {
        // Zero-length segments are skipped; the ordered pair goes into segmentLookup, so a
        // repeated segment adds nothing.
        if (a == b)
            return;

        Vector2Int edge = Ordered(a, b);
        if (segmentLookup.Add(edge))
            edges.Add(edge);
    }

    /// <summary>
    /// Gives each slice segment a thin band of faces lying along the slice's surface, so the
    /// contours read as ribbons.
    /// </summary>
    private static void AddPolytopeSliceRibbons(List<Vector4> vertices, List<Vector2Int> centerlineEdges, float halfThickness, List<int[]> faces)
    {
        if (centerlineEdges.Count == 0)
            return;

        // The centroid uses only the vertices present on entry, before any ribbon corners are
        // appended.
        Vector3 centroid = Vector3.zero;
        int sliceVertexCount = vertices.Count;
        for (int i = 0; i < sliceVertexCount; i++)
            centroid += ToVector3(vertices[i]);
        centroid /= sliceVertexCount;

        foreach (Vector2Int edge in centerlineEdges)
        {
            Vector4 a = vertices[edge.x];
            Vector4 b = vertices[edge.y];
            Vector3 along = ToVector3(b - a);
            // side is perpendicular both to the segment and to the line from the centroid to its
            // midpoint, so the ribbon spreads along the slice's surface instead of pointing
            // outward.
            Vector3 side = Vector3.Cross(along, (ToVector3(a + b) * 0.5f) - centroid);
            // Fallback axes cover a segment pointing at the centroid and then one parallel to the
            // first fallback axis.
            if (side.sqrMagnitude < 1e-10f)
                side = Vector3.Cross(along, Vector3.up);
            if (side.sqrMagnitude < 1e-10f)
                side = Vector3.Cross(along, Vector3.right);

            // The Vector3 becomes a Vector4 with w = 0, so ribbon corners keep the slice's W.
            Vector4 offset = side.normalized * halfThickness;
            // Each ribbon adds four new vertices and one quad, and leaves the centerline edges as
            // they are.
            int start = vertices.Count;
            vertices.Add(a - offset);
            vertices.Add(b - offset);
            vertices.Add(b + offset);
            vertices.Add(a + offset);
            faces.Add(new[] { start, start + 1, start + 2, start + 3 });
        }
    }
}
