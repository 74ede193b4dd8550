/*
 * Builds ShapeModel4D polytopes with double-precision geometry. CreateConvexHull deduplicates
 * finite points, grows a hull of tetrahedral facets from an initial 4-simplex one point at a time,
 * then merges coplanar neighbouring facets into cells and derives vertices, polygonal 2-faces,
 * edges and per-cell lists. CreateHalfspaceIntersection checks that the halfspace normals surround
 * the origin, solves every choice of four hyperplanes for a corner, keeps the corners that satisfy
 * all halfspaces and passes them to CreateConvexHull. Facets store indices into the shared point
 * list, and the hull growth and the cell assembly both identify ridges, the triangles shared by
 * two facets, by the same packed key. Too few points, flat clouds or unbounded halfspace sets give
 * an empty model.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Exact convex polytopes in 4D: the hull of a point cloud (incremental beneath-beyond over simplicial
/// facets, then coplanar facets merged into cells) and the bounded intersection of halfspaces.
/// </summary>
public static class ConvexPolytopeGenerator4D
{
    /// <summary>
    /// A tetrahedral hull facet: four cloud indices, a unit normal pointing away from the hull
    /// interior, and the offset for which points x on its hyperplane satisfy normal·x = offset. The
    /// removed flag marks facets seen from the point being inserted until they are purged.
    /// </summary>
    private sealed class Facet
    {
        public int[] points;
        public double[] normal;
        public double offset;
        public bool removed;
    }

    public static Vector4 Unit4ForValidation(Vector4 value)
    {
        float magnitude = value.magnitude;
        // Returns the zero vector for magnitudes up to 1e-6 instead of dividing by a near-zero
        // length.
        return magnitude > 1e-6f ? value / magnitude : Vector4.zero;
    }

    public static ShapeModel4D CreateConvexHull(List<Vector4> points, float scale, float epsilon)
    {
        List<double[]> cloud = new List<double[]>();
        if (points != null)
        {
            // Starting at 1 keeps tolerances at epsilon itself for small clouds; larger clouds
            // scale them by their farthest point's distance from the origin.
            double extent = 1.0;
            foreach (Vector4 point in points)
            {
                if (IsFinite(point))
                {
                    extent = Math.Max(extent, point.magnitude);
                }
            }

            // Example: epsilon 1e-5 with the farthest point at distance 4 merges points closer
            // together than 4e-5. Non-finite points are dropped in both passes.
            double duplicateTolerance = Math.Max(1e-9, epsilon) * extent;
            foreach (Vector4 point in points)
            {
                if (IsFinite(point))
                {
                    AddUnique(cloud, new double[] { point.x, point.y, point.z, point.w }, duplicateTolerance);
                }
            }
        }

        // Recomputed from the deduplicated cloud; this tolerance decides facet visibility, while
        // cell merging uses a tenth of it.
        double tolerance = Math.Max(1e-9, epsilon) * CloudExtent(cloud);
        if (!TryBuildFacets(cloud, tolerance, out List<Facet> facets))
        {
            return Empty();
        }

        return BuildModel(cloud, facets, scale, tolerance * 0.1);
    }

    public static ShapeModel4D CreateHalfspaceIntersection(IReadOnlyList<Halfspace4D> halfspaces, float scale, float epsilon)
    {
        // Four hyperplanes cannot enclose a bounded region in four dimensions, so at least five
        // are needed.
        if (halfspaces == null || halfspaces.Count < 5)
        {
            return Empty();
        }

        // Absolute here, unlike the extent-scaled tolerance in CreateConvexHull.
        double tolerance = Math.Max(1e-9, epsilon);
        List<double[]> normals = new List<double[]>(halfspaces.Count);
        for (int i = 0; i < halfspaces.Count; i++)
        {
            Vector4 n = halfspaces[i].normal;
            normals.Add(new double[] { n.x, n.y, n.z, n.w });
        }

        // Bounded exactly when the origin lies strictly inside the hull of the unit normals.
        if (!TryBuildFacets(normals, tolerance, out List<Facet> normalFacets))
        {
            return Empty();
        }

        foreach (Facet facet in normalFacets)
        {
            // A facet with offset at or below tolerance means the origin is on or beyond that
            // facet of the normals' hull, so the intersection is treated as unbounded.
            if (!facet.removed && facet.offset <= tolerance)
            {
                return Empty();
            }
        }

        List<Vector4> vertices = new List<Vector4>();
        int count = halfspaces.Count;
        // Augmented 4x5 matrix of four hyperplane rows normal·x = offset; TrySolve overwrites it,
        // so it is refilled for every combination.
        double[,] system = new double[4, 5];
        int[] chosen = new int[4];
        // Visits each set of four distinct halfspaces once, C(n,4) systems in all; eight
        // halfspaces give 70.
        for (chosen[0] = 0; chosen[0] < count; chosen[0]++)
        for (chosen[1] = chosen[0] + 1; chosen[1] < count; chosen[1]++)
        for (chosen[2] = chosen[1] + 1; chosen[2] < count; chosen[2]++)
        for (chosen[3] = chosen[2] + 1; chosen[3] < count; chosen[3]++)
        {
            for (int row = 0; row < 4; row++)
            {
                Halfspace4D h = halfspaces[chosen[row]];
                for (int col = 0; col < 4; col++)
                {
                    system[row, col] = h.normal[col];
                }

                system[row, 4] = h.offset;
            }

            // Parallel or dependent hyperplanes leave no usable pivot, and the combination is
            // skipped.
            if (!TrySolve(system, out double[] solution))
            {
                continue;
            }

            Vector4 candidate = new Vector4((float)solution[0], (float)solution[1], (float)solution[2], (float)solution[3]);
            bool inside = true;
            for (int i = 0; i < count && inside; i++)
            {
                // Stops at the first violated halfspace; the looser epsilon * 10 absorbs the float
                // rounding of the corner.
                inside = halfspaces[i].Contains(candidate, epsilon * 10f);
            }

            if (inside)
            {
                vertices.Add(candidate);
            }
        }

        // A corner where more than four hyperplanes meet is found several times; the hull's
        // duplicate merge collapses the copies.
        return CreateConvexHull(vertices, scale, epsilon);
    }

    private static ShapeModel4D Empty()
    {
        return new ShapeModel4D(Array.Empty<Vector4>());
    }

    private static bool IsFinite(Vector4 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
               !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
               !float.IsNaN(value.z) && !float.IsInfinity(value.z) &&
               !float.IsNaN(value.w) && !float.IsInfinity(value.w);
    }

    private static void AddUnique(List<double[]> cloud, double[] point, double tolerance)
    {
        for (int i = 0; i < cloud.Count; i++)
        {
            if (Distance(cloud[i], point) <= tolerance)
            {
                return;
            }
        }

        cloud.Add(point);
    }

    private static double CloudExtent(List<double[]> cloud)
    {
        double extent = 1.0;
        foreach (double[] point in cloud)
        {
            extent = Math.Max(extent, Math.Sqrt(Dot(point, point)));
        }

        return extent;
    }

    private static bool TryBuildFacets(List<double[]> cloud, double tolerance, out List<Facet> facets)
    {
        facets = new List<Facet>();
        // Fewer than five points, or points confined to a 3D hyperplane, cannot span a 4D hull.
        if (cloud.Count < 5 || !TryFindInitialSimplex(cloud, tolerance, out int[] simplex))
        {
            return false;
        }

        // Centroid of the simplex: it lies strictly inside the starting hull, and because the hull
        // only grows it stays inside and orients every later facet.
        double[] interior = new double[4];
        foreach (int index in simplex)
        {
            for (int axis = 0; axis < 4; axis++)
            {
                interior[axis] += cloud[index][axis] / 5.0;
            }
        }

        // The starting hull is the simplex's five tetrahedra, each leaving out one of its corners.
        for (int skip = 0; skip < 5; skip++)
        {
            int[] corners = new int[4];
            for (int i = 0, k = 0; i < 5; i++)
            {
                if (i != skip)
                {
                    corners[k++] = simplex[i];
                }
            }

            facets.Add(CreateFacet(cloud, corners, interior));
        }

        HashSet<int> used = new HashSet<int>(simplex);
        List<int> order = new List<int>();
        for (int i = 0; i < cloud.Count; i++)
        {
            if (!used.Contains(i))
            {
                order.Add(i);
            }
        }

        // Remaining points are processed from farthest to nearest relative to the centroid.
        order.Sort((a, b) => Distance(cloud[b], interior).CompareTo(Distance(cloud[a], interior)));
        HashSet<long> horizon = new HashSet<long>();
        foreach (int pointIndex in order)
        {
            double[] point = cloud[pointIndex];
            horizon.Clear();
            foreach (Facet facet in facets)
            {
                // A facet is visible when the point lies more than tolerance beyond its
                // hyperplane; a point within tolerance of every facet creates nothing and leaves
                // the hull unchanged.
                if (facet.removed || Dot(facet.normal, point) - facet.offset <= tolerance)
                {
                    continue;
                }

                // Ridges seen from two visible facets are interior; the rest form the horizon.
                facet.removed = true;
                for (int skip = 0; skip < 4; skip++)
                {
                    // Each facet has four ridges, one per omitted corner; toggling them in the set
                    // leaves exactly the ridges that have a single visible side.
                    long key = RidgeKey(facet.points, skip, cloud.Count);
                    if (!horizon.Remove(key))
                    {
                        horizon.Add(key);
                    }
                }
            }

            foreach (long key in horizon)
            {
                int[] ridge = RidgePoints(key, cloud.Count);
                // Each horizon ridge joined to the new point forms a new facet oriented by the
                // same interior point; a degenerate one comes back null and is dropped.
                Facet created = CreateFacet(cloud, new[] { ridge[0], ridge[1], ridge[2], pointIndex }, interior);
                if (created != null)
                {
                    facets.Add(created);
                }
            }

            // Purging after each point keeps removed facets out of later visibility and ridge
            // scans.
            facets.RemoveAll(facet => facet.removed);
        }

        return facets.Count >= 5;
    }

    private static bool TryFindInitialSimplex(List<double[]> cloud, double tolerance, out int[] simplex)
    {
        simplex = new int[5];
        List<double[]> basis = new List<double[]>(4);
        // Anchors the simplex at the first point and grows an orthonormal basis by Gram-Schmidt.
        double[] origin = cloud[0];
        simplex[0] = 0;
        for (int rank = 1; rank <= 4; rank++)
        {
            int best = -1;
            // A candidate must stand more than tolerance out of the current span; when none does,
            // the cloud lacks that dimension and the search fails.
            double bestLength = tolerance;
            double[] bestResidual = null;
            for (int i = 0; i < cloud.Count; i++)
            {
                // The residual is the part of the point's offset from cloud[0] that is orthogonal
                // to the basis so far; the largest residual picks the next corner.
                double[] residual = Subtract(cloud[i], origin);
                foreach (double[] axis in basis)
                {
                    double projection = Dot(residual, axis);
                    for (int k = 0; k < 4; k++)
                    {
                        residual[k] -= projection * axis[k];
                    }
                }

                double length = Math.Sqrt(Dot(residual, residual));
                if (length > bestLength)
                {
                    best = i;
                    bestLength = length;
                    bestResidual = residual;
                }
            }

            if (best < 0)
            {
                return false;
            }

            for (int k = 0; k < 4; k++)
            {
                // Normalized so later projections remove exactly the component along this axis.
                bestResidual[k] /= bestLength;
            }

            basis.Add(bestResidual);
            simplex[rank] = best;
        }

        return true;
    }

    private static Facet CreateFacet(List<double[]> cloud, int[] corners, double[] interior)
    {
        double[] a = cloud[corners[0]];
        double[] u = Subtract(cloud[corners[1]], a);
        double[] v = Subtract(cloud[corners[2]], a);
        double[] w = Subtract(cloud[corners[3]], a);
        double[] normal = new double[4];
        // Generalized cross product: each component is a signed 3x3 minor of the edge vectors with
        // that column removed, which gives a vector orthogonal to u, v and w. Example: u, v and w
        // along x, y and z make every minor zero except the one for w, which is 1 with sign -1, so
        // the normal is (0, 0, 0, -1) before orientation.
        for (int axis = 0; axis < 4; axis++)
        {
            int c0 = axis == 0 ? 1 : 0;
            int c1 = axis <= 1 ? 2 : 1;
            int c2 = axis <= 2 ? 3 : 2;
            double minor =
                u[c0] * (v[c1] * w[c2] - v[c2] * w[c1]) -
                u[c1] * (v[c0] * w[c2] - v[c2] * w[c0]) +
                u[c2] * (v[c0] * w[c1] - v[c1] * w[c0]);
            normal[axis] = (axis % 2 == 0 ? 1.0 : -1.0) * minor;
        }

        double length = Math.Sqrt(Dot(normal, normal));
        // A near-zero length means the four corners are affinely dependent, and no facet is made.
        if (length <= 1e-15)
        {
            return null;
        }

        for (int axis = 0; axis < 4; axis++)
        {
            normal[axis] /= length;
        }

        double offset = Dot(normal, a);
        // Flips the normal and offset when the interior point lies on the positive side, so
        // normals always point outward and visibility is a single comparison.
        if (Dot(normal, interior) > offset)
        {
            for (int axis = 0; axis < 4; axis++)
            {
                normal[axis] = -normal[axis];
            }

            offset = -offset;
        }

        return new Facet { points = corners, normal = normal, offset = offset };
    }

    private static ShapeModel4D BuildModel(List<double[]> cloud, List<Facet> facets, float scale, double mergeTolerance)
    {
        // Facets joined across a ridge with the same hyperplane form one cell.
        int[] parent = new int[facets.Count];
        // Union-find over facet indices; each resulting set becomes one cell.
        for (int i = 0; i < parent.Length; i++)
        {
            parent[i] = i;
        }

        // Maps each ridge key to the facets that contain it; in a closed hull a ridge normally has
        // exactly two owners.
        Dictionary<long, List<int>> ridgeFacets = new Dictionary<long, List<int>>();
        for (int f = 0; f < facets.Count; f++)
        {
            for (int skip = 0; skip < 4; skip++)
            {
                long key = RidgeKey(facets[f].points, skip, cloud.Count);
                if (!ridgeFacets.TryGetValue(key, out List<int> owners))
                {
                    owners = new List<int>(2);
                    ridgeFacets[key] = owners;
                }

                owners.Add(f);
            }
        }

        foreach (List<int> owners in ridgeFacets.Values)
        {
            // Merges only across ridges with exactly two owners whose hyperplanes agree in both
            // offset and unit normal within mergeTolerance.
            if (owners.Count == 2 &&
                Math.Abs(facets[owners[0]].offset - facets[owners[1]].offset) <= mergeTolerance &&
                Distance(facets[owners[0]].normal, facets[owners[1]].normal) <= mergeTolerance)
            {
                parent[Find(parent, owners[0])] = Find(parent, owners[1]);
            }
        }

        int[] cellOf = new int[facets.Count];
        Dictionary<int, int> cellOfRoot = new Dictionary<int, int>();
        List<double[]> cellNormals = new List<double[]>();
        List<HashSet<int>> cellPoints = new List<HashSet<int>>();
        for (int f = 0; f < facets.Count; f++)
        {
            int root = Find(parent, f);
            if (!cellOfRoot.TryGetValue(root, out int cell))
            {
                cell = cellNormals.Count;
                cellOfRoot[root] = cell;
                // The root facet's normal stands for the whole cell.
                cellNormals.Add(facets[root].normal);
                cellPoints.Add(new HashSet<int>());
            }

            cellOf[f] = cell;
            // A cell's point set is the union of its facets' corners, which can include points
            // lying inside its faces rather than at corners.
            cellPoints[cell].UnionWith(facets[f].points);
        }

        // A point is a vertex when the normals of the cells through it span all four directions.
        List<int>[] pointCells = new List<int>[cloud.Count];
        for (int cell = 0; cell < cellPoints.Count; cell++)
        {
            foreach (int point in cellPoints[cell])
            {
                (pointCells[point] ?? (pointCells[point] = new List<int>())).Add(cell);
            }
        }

        int[] vertexIndex = new int[cloud.Count];
        List<Vector4> vertices = new List<Vector4>();
        List<int>[] cellVertices = new List<int>[cellPoints.Count];
        for (int cell = 0; cell < cellVertices.Length; cell++)
        {
            cellVertices[cell] = new List<int>();
        }

        for (int i = 0; i < cloud.Count; i++)
        {
            vertexIndex[i] = -1;
            // Example: a cloud point inside a square 2-face lies only on the two cells sharing
            // that face, whose normals span two directions, so it is not kept as a vertex.
            if (pointCells[i] == null || Rank(pointCells[i].ConvertAll(cell => cellNormals[cell]), 1e-6) < 4)
            {
                continue;
            }

            // vertexIndex maps cloud indices to compacted vertex indices, with -1 for points that
            // are not vertices.
            vertexIndex[i] = vertices.Count;
            double[] p = cloud[i];
            vertices.Add(new Vector4((float)p[0], (float)p[1], (float)p[2], (float)p[3]));
            foreach (int cell in pointCells[i])
            {
                cellVertices[cell].Add(vertexIndex[i]);
            }
        }

        // Ridges between two different cells make up their shared 2-face.
        Dictionary<long, HashSet<int>> facePoints = new Dictionary<long, HashSet<int>>();
        foreach (KeyValuePair<long, List<int>> ridge in ridgeFacets)
        {
            // Ridges inside one merged cell, or without exactly two owners, do not bound a 2-face.
            if (ridge.Value.Count != 2 || cellOf[ridge.Value[0]] == cellOf[ridge.Value[1]])
            {
                continue;
            }

            int cellA = Math.Min(cellOf[ridge.Value[0]], cellOf[ridge.Value[1]]);
            int cellB = Math.Max(cellOf[ridge.Value[0]], cellOf[ridge.Value[1]]);
            // Packs the ordered cell pair into one key in base cellCount; it is decoded below with
            // / and %.
            long pairKey = (long)cellA * cellPoints.Count + cellB;
            if (!facePoints.TryGetValue(pairKey, out HashSet<int> points))
            {
                points = new HashSet<int>();
                facePoints[pairKey] = points;
            }

            foreach (int point in RidgePoints(ridge.Key, cloud.Count))
            {
                // Only vertices join the face, so corners that failed the rank test drop out of
                // the polygon.
                if (vertexIndex[point] >= 0)
                {
                    points.Add(vertexIndex[point]);
                }
            }
        }

        List<int[]> faces = new List<int[]>();
        List<int>[] cellFaces = new List<int>[cellPoints.Count];
        for (int cell = 0; cell < cellFaces.Length; cell++)
        {
            cellFaces[cell] = new List<int>();
        }

        foreach (KeyValuePair<long, HashSet<int>> face in facePoints)
        {
            // Two cells meeting in fewer than three vertices share only an edge or a point, not a
            // 2-face.
            if (face.Value.Count < 3)
            {
                continue;
            }

            cellFaces[(int)(face.Key / cellPoints.Count)].Add(faces.Count);
            cellFaces[(int)(face.Key % cellPoints.Count)].Add(faces.Count);
            // Vertices are ordered by angle around the face centroid, so consecutive entries are
            // the polygon's boundary edges.
            faces.Add(OrderPlanarPolygon(new List<int>(face.Value), vertices));
        }

        List<Vector2Int> edges = new List<Vector2Int>();
        Dictionary<Vector2Int, int> edgeLookup = new Dictionary<Vector2Int, int>();
        List<int[]> faceEdges = new List<int[]>(faces.Count);
        foreach (int[] face in faces)
        {
            int[] ring = new int[face.Length];
            for (int i = 0; i < face.Length; i++)
            {
                int from = face[i];
                int to = face[(i + 1) % face.Length];
                // Edges are stored with the smaller index first so both directions map to one
                // entry, indexed in first-seen order.
                Vector2Int edge = from < to ? new Vector2Int(from, to) : new Vector2Int(to, from);
                if (!edgeLookup.TryGetValue(edge, out int edgeIndex))
                {
                    edgeIndex = edges.Count;
                    edgeLookup[edge] = edgeIndex;
                    edges.Add(edge);
                }

                ring[i] = edgeIndex;
            }

            faceEdges.Add(ring);
        }

        List<Cell4D> cells = new List<Cell4D>(cellPoints.Count);
        for (int cell = 0; cell < cellPoints.Count; cell++)
        {
            List<int> cellEdges = new List<int>();
            foreach (int face in cellFaces[cell])
            {
                // A cell's edge list concatenates its faces' rings, so an edge shared by two faces
                // of the cell appears twice.
                cellEdges.AddRange(faceEdges[face]);
            }

            cells.Add(new Cell4D(cellVertices[cell], cellEdges, cellFaces[cell]));
        }

        Vector4[] scaled = vertices.ToArray();
        for (int i = 0; i < scaled.Length; i++)
        {
            // Scale applies only to the output; all tolerances above worked in unscaled
            // coordinates.
            scaled[i] *= scale;
        }

        return new ShapeModel4D(scaled, edges, faces, cells);
    }

    private static int Rank(List<double[]> directions, double tolerance)
    {
        // Counts independent directions by Gram-Schmidt on clones, leaving the cell normals
        // untouched; residuals no longer than tolerance count as dependent.
        List<double[]> basis = new List<double[]>(4);
        foreach (double[] direction in directions)
        {
            double[] residual = (double[])direction.Clone();
            foreach (double[] axis in basis)
            {
                double projection = Dot(residual, axis);
                for (int k = 0; k < 4; k++)
                {
                    residual[k] -= projection * axis[k];
                }
            }

            double length = Math.Sqrt(Dot(residual, residual));
            if (length > tolerance)
            {
                for (int k = 0; k < 4; k++)
                {
                    residual[k] /= length;
                }

                basis.Add(residual);
            }
        }

        return basis.Count;
    }

    private static int Find(int[] parent, int index)
    {
        while (parent[index] != index)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // searches.
            parent[index] = parent[parent[index]];
            index = parent[index];
        }

        return index;
    }

    private static long RidgeKey(int[] corners, int skip, int pointCount)
    {
        int[] ridge = new int[3];
        for (int i = 0, k = 0; i < 4; i++)
        {
            if (i != skip)
            {
                ridge[k++] = corners[i];
            }
        }

        // Sorting makes the key independent of corner order, so two facets sharing a ridge produce
        // the same key. Example: with 10 points, corners 7, 2 and 5 sort to 2, 5, 7 and pack as
        // (7*10+5)*10+2 = 752.
        Array.Sort(ridge);
        return ((long)ridge[2] * pointCount + ridge[1]) * pointCount + ridge[0];
    }

    private static int[] RidgePoints(long key, int pointCount)
    {
        // Inverse of RidgeKey, in ascending order: 752 with 10 points gives 752 % 10 = 2, 75 % 10
        // = 5 and 752 / 100 = 7.
        return new[] { (int)(key % pointCount), (int)(key / pointCount % pointCount), (int)(key / ((long)pointCount * pointCount)) };
    }

    private static int[] OrderPlanarPolygon(List<int> polygon, List<Vector4> vertices)
    {
        Vector4 center = Vector4.zero;
        foreach (int index in polygon)
        {
            center += vertices[index];
        }

        center /= polygon.Count;
        // The first in-plane axis points from the centroid to the first vertex.
        Vector4 axisU = (vertices[polygon[0]] - center).normalized;
        Vector4 axisV = Vector4.zero;
        foreach (int index in polygon)
        {
            Vector4 offset = vertices[index] - center;
            Vector4 rejected = offset - Vector4.Dot(offset, axisU) * axisU;
            // The second axis is the offset with the largest part perpendicular to the first,
            // giving a 2D frame inside the face's plane.
            if (rejected.sqrMagnitude > axisV.sqrMagnitude)
            {
                axisV = rejected;
            }
        }

        axisV = axisV.normalized;
        List<int> ordered = new List<int>(polygon);
        ordered.Sort((a, b) =>
        {
            Vector4 da = vertices[a] - center;
            Vector4 db = vertices[b] - center;
            // Sorting by atan2 angle in that frame walks the vertices around the centroid, tracing
            // the boundary of a convex polygon.
            double angleA = Math.Atan2(Vector4.Dot(da, axisV), Vector4.Dot(da, axisU));
            double angleB = Math.Atan2(Vector4.Dot(db, axisV), Vector4.Dot(db, axisU));
            return angleA.CompareTo(angleB);
        });
        return ordered.ToArray();
    }

    private static bool TrySolve(double[,] m, out double[] solution)
    {
        solution = null;
        // Gauss-Jordan elimination with partial pivoting on the augmented matrix, modifying m in
        // place.
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int row = col + 1; row < 4; row++)
            {
                if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col]))
                {
                    pivot = row;
                }
            }

            // If even the largest available pivot is below 1e-9, the four hyperplanes are treated
            // as not meeting in a single point.
            if (Math.Abs(m[pivot, col]) < 1e-9)
            {
                return false;
            }

            for (int k = 0; k < 5; k++)
            {
                double swap = m[col, k];
                m[col, k] = m[pivot, k];
                m[pivot, k] = swap;
            }

            for (int row = 0; row < 4; row++)
            {
                if (row == col)
                {
                    continue;
                }

                // Eliminates the column from every other row, above and below, leaving a diagonal
                // system.
                double factor = m[row, col] / m[col, col];
                for (int k = col; k < 5; k++)
                {
                    m[row, k] -= factor * m[col, k];
                }
            }
        }

        solution = new double[4];
        for (int row = 0; row < 4; row++)
        {
            // After elimination each row holds a single unknown.
            solution[row] = m[row, 4] / m[row, row];
        }

        return true;
    }

    private static double Dot(double[] a, double[] b)
    {
        return a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3];
    }

    private static double[] Subtract(double[] a, double[] b)
    {
        return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2], a[3] - b[3] };
    }

    private static double Distance(double[] a, double[] b)
    {
        double[] d = Subtract(a, b);
        return Math.Sqrt(Dot(d, d));
    }
}
