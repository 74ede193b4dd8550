/*
 * Builds 4D shape models for two jobs: convex hulls around point clouds made by reflecting a seed
 * through mirror normals fitted to a Coxeter matrix, and cross-sections of polytopes at a chosen
 * W. On the hull path, four unit normals are fitted to the matrix, a linear solve places the seed
 * against the active mirrors, and breadth-first reflection expands the seed into a deduplicated
 * cloud of unit vectors. A hull is then tried once and retried once with axis stabilizers. Slicing
 * uses cell incidence when present to build one polygon per cell. Otherwise, face edges that cross
 * the W plane become centerline segments thickened into ribbons.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Collects unit points from the orbit of the seed, plus the orbit of the seed's mirror image
    /// across each active node's normal. The result goes into a single duplicate-free list.
    /// </summary>
    private static List<Vector4> BuildGeneralChainContinuationCloud(
        Vector4 seed,
        Vector4[] normals,
        int[] activeNodes)
    {
        // Keys are coordinates rounded by BuildGeneralChainOrbitKey, so points that two
        // overlapping orbits both reach collapse into one entry. A later write with the same key
        // replaces the earlier value.
        Dictionary<string, Vector4> points = new Dictionary<string, Vector4>(StringComparer.Ordinal);
        AddCloud(seed, 48, 4);
        // When either array is null, only the seed's own orbit is gathered.
        if (normals != null && activeNodes != null)
        {
            for (int i = 0; i < activeNodes.Length; i++)
            {
                int activeNode = activeNodes[i];
                // Active node indices outside the normals array are skipped silently rather than
                // rejected.
                if (activeNode < 0 || activeNode >= normals.Length)
                {
                    continue;
                }

                Vector4 n = normals[activeNode];
                // This is the reflection across the hyperplane with normal n, which is a true
                // mirror image only for a unit n. The fitter normalizes every normal to unit
                // length. Starting a second orbit one reflection away lets the depth cap reach one
                // step further on that side.
                Vector4 reflectedSeed = seed - 2f * Vector4.Dot(seed, n) * n;
                AddCloud(reflectedSeed, 48, 4);
            }
        }

        List<Vector4> output = new List<Vector4>(points.Count);
        foreach (KeyValuePair<string, Vector4> kvp in points)
        {
            output.Add(kvp.Value);
        }
        return output;

        // The local function writes into the enclosing points dictionary and reads the enclosing
        // normals array.
        void AddCloud(Vector4 orbitSeed, int maxPoints, int orbitDepth)
        {
            // A non-finite or near-zero seed cannot be normalized into a direction, so that orbit
            // is skipped.
            if (!IsFinite(orbitSeed) || orbitSeed.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
            {
                return;
            }

            List<Vector4> orbit = BuildGeneralChainContinuationOrbit(orbitSeed.normalized, normals, maxPoints, orbitDepth);
            for (int i = 0; i < orbit.Count; i++)
            {
                Vector4 point = orbit[i];
                if (!IsFinite(point) || point.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
                {
                    continue;
                }

                Vector4 unit = point.normalized;
                // Orbit points are normalized again before keying, so points that differ only in
                // length map to the same key.
                points[BuildGeneralChainOrbitKey(unit)] = unit;
            }
        }
    }

    /// <summary>
    /// Tries a hull on the cloud as given. On any failure it tries once more on a copy with the
    /// eight axis stabilizers appended. The failure reason from the second attempt is the one
    /// reported.
    /// </summary>
    private static bool TryCreateStableGeneralChainHull(
        List<Vector4> cloud,
        float scale,
        out ShapeModel4D model,
        out string failureReason)
    {
        if (TryCreateGeneralChainHullFromCloud(cloud, scale, out model, out failureReason))
        {
            return true;
        }

        // Works on a copy so the caller's cloud is left unchanged by the retry.
        List<Vector4> stabilized = new List<Vector4>(cloud.Count + 24);
        for (int i = 0; i < cloud.Count; i++)
        {
            stabilized.Add(cloud[i]);
        }
        AddGeneralChainStabilizers(stabilized);
        return TryCreateGeneralChainHullFromCloud(stabilized, scale, out model, out failureReason);
    }

    /// <summary>
    /// Wraps the hull generator. A thrown exception, a null or invalid model, fewer than 8
    /// vertices, or no edges or faces all count as failure.
    /// </summary>
    private static bool TryCreateGeneralChainHullFromCloud(
        List<Vector4> cloud,
        float scale,
        out ShapeModel4D model,
        out string failureReason)
    {
        model = null;
        try
        {
            model = ConvexPolytopeGenerator4D.CreateConvexHull(cloud, scale, 1e-4f);
        }
        catch (Exception ex)
        {
            failureReason = "Convex hull solve failed: " + ex.Message;
            return false;
        }

        if (model == null ||
            !model.IsValid() ||
            model.VertexCount < 8 ||
            model.EdgeCount <= 0 ||
            model.FaceCount <= 0)
        {
            failureReason = "Generated non-finite continuation hull was empty or invalid.";
            // The model is reset to null so a false return never hands back a rejected model.
            model = null;
            return false;
        }

        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Appends the points ±x, ±y, ±z and ±w at radius 0.78. The cloud's points are unit vectors, so
    /// these stabilizers lie inside the unit sphere. They change the hull mainly when the cloud is
    /// flat. For example, a cloud lying in the xyz subspace gains the ±w points and becomes full
    /// four-dimensional.
    /// </summary>
    private static void AddGeneralChainStabilizers(List<Vector4> cloud)
    {
        if (cloud == null)
        {
            return;
        }

        AddPoint(new Vector4(1f, 0f, 0f, 0f));
        AddPoint(new Vector4(-1f, 0f, 0f, 0f));
        AddPoint(new Vector4(0f, 1f, 0f, 0f));
        AddPoint(new Vector4(0f, -1f, 0f, 0f));
        AddPoint(new Vector4(0f, 0f, 1f, 0f));
        AddPoint(new Vector4(0f, 0f, -1f, 0f));
        AddPoint(new Vector4(0f, 0f, 0f, 1f));
        AddPoint(new Vector4(0f, 0f, 0f, -1f));

        void AddPoint(Vector4 point)
        {
            if (!IsFinite(point) || point.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
            {
                return;
            }

            cloud.Add(point.normalized * 0.78f);
        }
    }

    /// <summary>
    /// Branch-diagram counterpart of the chain cloud. It gathers only the seed's own orbit, with no
    /// extra reflected seeds.
    /// </summary>
    private static List<Vector4> BuildGeneralBranchContinuationCloud(
        Vector4 seed,
        Vector4[] normals)
    {
        Dictionary<string, Vector4> points = new Dictionary<string, Vector4>(StringComparer.Ordinal);
        // Two depth-3 passes from the same seed go into one dictionary. The first uses the
        // NonFiniteGeneralBranchMaxPoints cap and the second uses 48. The orbit builder clamps
        // both caps, and shared keys merge.
        AddCloud(seed, NonFiniteGeneralBranchMaxPoints, 3);
        AddCloud(seed, 48, 3);

        List<Vector4> output = new List<Vector4>(points.Count);
        foreach (KeyValuePair<string, Vector4> kvp in points)
        {
            output.Add(kvp.Value);
        }
        return output;

        void AddCloud(Vector4 orbitSeed, int maxPoints, int orbitDepth)
        {
            if (!IsFinite(orbitSeed) || orbitSeed.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
            {
                return;
            }

            List<Vector4> orbit = BuildGeneralChainContinuationOrbit(orbitSeed.normalized, normals, maxPoints, orbitDepth);
            for (int i = 0; i < orbit.Count; i++)
            {
                Vector4 point = orbit[i];
                if (!IsFinite(point) || point.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
                {
                    continue;
                }

                Vector4 unit = point.normalized;
                points[BuildGeneralChainOrbitKey(unit)] = unit;
            }
        }
    }

    /// <summary>
    /// Same two-step attempt as the chain version, but it uses the branch validator and the branch
    /// stabilizers.
    /// </summary>
    private static bool TryCreateStableGeneralBranchHull(
        List<Vector4> cloud,
        float scale,
        out ShapeModel4D model,
        out string failureReason)
    {
        if (TryCreateGeneralBranchHullFromCloud(cloud, scale, out model, out failureReason))
        {
            return true;
        }

        List<Vector4> stabilized = new List<Vector4>(cloud.Count + 24);
        for (int i = 0; i < cloud.Count; i++)
        {
            stabilized.Add(cloud[i]);
        }
        AddGeneralBranchStabilizers(stabilized);
        return TryCreateGeneralBranchHullFromCloud(stabilized, scale, out model, out failureReason);
    }

    /// <summary>
    /// Applies the same acceptance rules as the chain validator and differs only in the failure
    /// message.
    /// </summary>
    private static bool TryCreateGeneralBranchHullFromCloud(
        List<Vector4> cloud,
        float scale,
        out ShapeModel4D model,
        out string failureReason)
    {
        model = null;
        try
        {
            model = ConvexPolytopeGenerator4D.CreateConvexHull(cloud, scale, 1e-4f);
        }
        catch (Exception ex)
        {
            failureReason = "Convex hull solve failed: " + ex.Message;
            return false;
        }

        if (model == null ||
            !model.IsValid() ||
            model.VertexCount < 8 ||
            model.EdgeCount <= 0 ||
            model.FaceCount <= 0)
        {
            failureReason = "Generated non-finite branch hull was empty or invalid.";
            model = null;
            return false;
        }

        failureReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Adds the same eight axis points at radius 0.78 as the chain stabilizers.
    /// </summary>
    private static void AddGeneralBranchStabilizers(List<Vector4> cloud)
    {
        if (cloud == null)
        {
            return;
        }

        AddPoint(new Vector4(1f, 0f, 0f, 0f));
        AddPoint(new Vector4(-1f, 0f, 0f, 0f));
        AddPoint(new Vector4(0f, 1f, 0f, 0f));
        AddPoint(new Vector4(0f, -1f, 0f, 0f));
        AddPoint(new Vector4(0f, 0f, 1f, 0f));
        AddPoint(new Vector4(0f, 0f, -1f, 0f));
        AddPoint(new Vector4(0f, 0f, 0f, 1f));
        AddPoint(new Vector4(0f, 0f, 0f, -1f));

        void AddPoint(Vector4 point)
        {
            if (!IsFinite(point) || point.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
            {
                return;
            }

            cloud.Add(point.normalized * 0.78f);
        }
    }

    /// <summary>
    /// Builds a linear Coxeter diagram 0–1–2–3. Neighbouring pairs take the given labels, and every
    /// other off-diagonal pair is 2, which the fitter turns into perpendicular mirrors.
    /// </summary>
    private static bool TryFitGeneralChainContinuationNormals(
        int m01,
        int m12,
        int m23,
        out Vector4[] normals)
    {
        return TryFitGeneralContinuationNormals(
            new[,]
            {
                { 1, m01, 2, 2 },
                { m01, 1, m12, 2 },
                { 2, m12, 1, m23 },
                { 2, 2, m23, 1 }
            },
            out normals);
    }

    /// <summary>
    /// Builds a branched diagram in which node 1 joins nodes 0, 2 and 3. The pairs 0–2, 0–3 and 2–3
    /// are fixed at 2.
    /// </summary>
    private static bool TryFitGeneralBranchContinuationNormals(
        int m01,
        int m12,
        int m13,
        out Vector4[] normals)
    {
        return TryFitGeneralContinuationNormals(
            new[,]
            {
                { 1, m01, 2, 2 },
                { m01, 1, m12, m13 },
                { 2, m12, 1, 2 },
                { 2, m13, 2, 1 }
            },
            out normals);
    }

    /// <summary>
    /// Fits four unit normals whose pairwise dot products approach the Gram targets taken from the
    /// Coxeter matrix. The fit starts from a hand-built guess and runs a fixed number of gradient
    /// steps.
    /// </summary>
    private static bool TryFitGeneralContinuationNormals(int[,] coxeterMatrix, out Vector4[] normals)
    {
        if (coxeterMatrix == null || coxeterMatrix.GetLength(0) != 4 || coxeterMatrix.GetLength(1) != 4)
        {
            normals = null;
            return false;
        }

        float[,] gram = new float[4, 4];
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                // Off-diagonal target is -cos(π/m), with m raised to at least 2. So m=2 gives
                // about 0, m=3 gives -0.5, m=4 gives about -0.7071 and m=5 gives about -0.809. Any
                // label below 2 is treated as 2.
                gram[i, j] = i == j ? 1f : -Mathf.Cos(Mathf.PI / Mathf.Max(2, coxeterMatrix[i, j]));
            }
        }

        normals = new Vector4[4];
        normals[0] = new Vector4(1f, 0f, 0f, 0f);

        float cos01 = gram[0, 1];
        float cos12 = gram[1, 2];
        float cos13 = gram[1, 3];
        // Normal 1 is placed in the xy plane with x equal to its target cosine, so its dot product
        // with normal 0 matches exactly from the start. For m01=3 it is (-0.5, 0.866, 0, 0).
        normals[1] = new Vector4(
            cos01,
            Mathf.Sqrt(Mathf.Max(NonFiniteGeneralChainSolveEpsilon, 1f - cos01 * cos01)),
            0f,
            0f).normalized;
        // Normals 2 and 3 are only rough starts, with small fixed offsets that keep them apart.
        // Normal 3 takes its y from gram[1,3], which is near zero for the chain matrix and
        // -cos(π/m13) for the branch matrix.
        normals[2] = new Vector4(
            0.12f,
            cos12,
            Mathf.Sqrt(Mathf.Max(NonFiniteGeneralChainSolveEpsilon, 1f - cos12 * cos12)),
            0f).normalized;
        normals[3] = new Vector4(
            0.08f,
            cos13,
            0.06f,
            1f).normalized;

        // Each pass moves every normal against the gradient of half the summed squared dot-product
        // errors, then renormalizes it.
        for (int iteration = 0; iteration < NonFiniteGeneralChainNormalFitIterations; iteration++)
        {
            Vector4[] gradients = new[]
            {
                Vector4.zero,
                Vector4.zero,
                Vector4.zero,
                Vector4.zero
            };

            for (int i = 0; i < normals.Length - 1; i++)
            {
                for (int j = i + 1; j < normals.Length; j++)
                {
                    // For each pair, the error is the current dot product minus the target. Each
                    // normal's gradient gains the error times the other normal.
                    float residual = Vector4.Dot(normals[i], normals[j]) - gram[i, j];
                    gradients[i] += residual * normals[j];
                    gradients[j] += residual * normals[i];
                }
            }

            for (int i = 0; i < normals.Length; i++)
            {
                // Renormalizing after each step keeps every normal at unit length. If a step
                // shrinks a normal to near zero, the fit is abandoned with false.
                Vector4 adjusted = normals[i] - gradients[i] * NonFiniteGeneralChainNormalFitStep;
                if (adjusted.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
                {
                    return false;
                }

                normals[i] = adjusted.normalized;
            }
        }

        // The result is accepted on finiteness and length alone. How closely the Gram targets were
        // met is not tested here.
        for (int i = 0; i < normals.Length; i++)
        {
            if (!IsFinite(normals[i]) || normals[i].sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Solves for a seed whose dot product is 1 with each active normal and 0 with each inactive
    /// one. That places the seed on the inactive mirrors, at equal height above the active ones.
    /// </summary>
    private static bool TrySolveGeneralChainContinuationSeed(
        Vector4[] normals,
        int[] activeNodes,
        out Vector4 seed)
    {
        seed = Vector4.zero;
        if (normals == null || normals.Length != 4 || activeNodes == null || activeNodes.Length == 0)
        {
            return false;
        }

        // The augmented 4×5 matrix has one normal per row, with the target dot product in column
        // 4.
        double[,] system = new double[4, 5];
        for (int i = 0; i < 4; i++)
        {
            Vector4 n = normals[i];
            system[i, 0] = n.x;
            system[i, 1] = n.y;
            system[i, 2] = n.z;
            system[i, 3] = n.w;
            system[i, 4] = ContainsNode(activeNodes, i) ? 1.0 : 0.0;
        }

        // Gauss-Jordan elimination with partial pivoting. The row with the largest magnitude in
        // the pivot column is moved up first to limit rounding error.
        for (int pivot = 0; pivot < 4; pivot++)
        {
            int bestRow = pivot;
            double bestValue = Math.Abs(system[pivot, pivot]);
            for (int row = pivot + 1; row < 4; row++)
            {
                double value = Math.Abs(system[row, pivot]);
                if (value > bestValue)
                {
                    bestValue = value;
                    bestRow = row;
                }
            }

            // A near-zero best pivot stops elimination early. Column 4 is then read as it stands,
            // and the finiteness and length checks below decide whether to fall back.
            if (bestValue <= NonFiniteGeneralChainSolveEpsilon)
            {
                break;
            }

            if (bestRow != pivot)
            {
                SwapGeneralChainSolveRows(system, pivot, bestRow);
            }

            // Scales the pivot row so the pivot becomes 1. Columns left of the pivot are already
            // zero in this row and are skipped.
            double divisor = system[pivot, pivot];
            for (int column = pivot; column < 5; column++)
            {
                system[pivot, column] /= divisor;
            }

            // Clears the pivot column in rows above as well as below. After all four pivots the
            // left block is the identity, and column 4 holds the solution directly.
            for (int row = 0; row < 4; row++)
            {
                if (row == pivot)
                {
                    continue;
                }

                double factor = system[row, pivot];
                if (Math.Abs(factor) <= NonFiniteGeneralChainSolveEpsilon)
                {
                    continue;
                }

                for (int column = pivot; column < 5; column++)
                {
                    system[row, column] -= factor * system[pivot, column];
                }
            }
        }

        Vector4 solvedSeed = new Vector4(
            (float)system[0, 4],
            (float)system[1, 4],
            (float)system[2, 4],
            (float)system[3, 4]);
        // Falls back to the sum of the active normals. For active nodes {0, 2} the seed becomes n0
        // + n2 before normalization.
        if (!IsFinite(solvedSeed) || solvedSeed.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
        {
            solvedSeed = Vector4.zero;
            for (int i = 0; i < activeNodes.Length; i++)
            {
                solvedSeed += normals[activeNodes[i]];
            }
        }

        // Fails when even the fallback is degenerate, for example when the active normals cancel
        // each other out.
        if (!IsFinite(solvedSeed) || solvedSeed.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
        {
            return false;
        }

        seed = solvedSeed.normalized;
        return true;
    }

    private static void SwapGeneralChainSolveRows(double[,] matrix, int a, int b)
    {
        if (matrix == null || a == b)
        {
            return;
        }

        for (int column = 0; column < matrix.GetLength(1); column++)
        {
            double temp = matrix[a, column];
            matrix[a, column] = matrix[b, column];
            matrix[b, column] = temp;
        }
    }

    /// <summary>
    /// Linear scan. A null array counts as containing nothing.
    /// </summary>
    private static bool ContainsNode(int[] nodes, int value)
    {
        if (nodes == null)
        {
            return false;
        }

        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] == value)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Breadth-first expansion of the seed under reflections in every normal. It stops when the
    /// queue empties or the point cap is reached. Points beyond the depth limit are not expanded.
    /// </summary>
    private static List<Vector4> BuildGeneralChainContinuationOrbit(
        Vector4 seed,
        Vector4[] normals,
        int maxPoints = 48,
        int orbitDepth = 4)
    {
        // The cap is held between MaxSweepTubeRadialSegments and 48, and the depth between 1 and
        // 4.
        int clampedMaxPoints = Mathf.Clamp(maxPoints, MaxSweepTubeRadialSegments, 48);
        int clampedOrbitDepth = Mathf.Clamp(orbitDepth, 1, 4);
        List<Vector4> points = new List<Vector4>(clampedMaxPoints);
        Queue<(Vector4 point, int depth)> queue = new Queue<(Vector4 point, int depth)>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

        // Normalizes each candidate, rejects non-finite or near-zero candidates, and drops
        // duplicates by rounded key. A point is both recorded and queued only on its first
        // sighting.
        void AddGeneralChainOrbitPoint(Vector4 candidate, int candidateDepth)
        {
            if (!IsFinite(candidate) || candidate.sqrMagnitude <= NonFiniteGeneralChainSolveEpsilon)
            {
                return;
            }

            Vector4 u = candidate.normalized;
            string key = BuildGeneralChainOrbitKey(u);
            if (!seen.Add(key))
            {
                return;
            }

            points.Add(u);
            queue.Enqueue((u, candidateDepth));
        }

        AddGeneralChainOrbitPoint(seed, 0);
        // The cap is checked only before each dequeue. One expansion can therefore add up to one
        // point per normal beyond the cap.
        while (queue.Count > 0 && points.Count < clampedMaxPoints)
        {
            (Vector4 p, int depth) = queue.Dequeue();
            // Points at the depth limit stay in the output but are not reflected further. With
            // depth 4, every point is at most four reflections from the seed.
            if (depth >= clampedOrbitDepth)
            {
                continue;
            }

            for (int i = 0; i < normals.Length; i++)
            {
                Vector4 reflected = p - 2f * Vector4.Dot(p, normals[i]) * normals[i];
                AddGeneralChainOrbitPoint(reflected, depth + 1);
            }
        }

        return points;
    }

    /// <summary>
    /// Rounds each coordinate to a 1e-5 grid and joins the results with colons. For example, (0.5,
    /// -0.123456, 0, 1) becomes "50000:-12346:0:100000". Nearly equal points that round to the same
    /// grid cell share a key.
    /// </summary>
    private static string BuildGeneralChainOrbitKey(Vector4 point)
    {
        int x = Mathf.RoundToInt(point.x * 100000f);
        int y = Mathf.RoundToInt(point.y * 100000f);
        int z = Mathf.RoundToInt(point.z * 100000f);
        int w = Mathf.RoundToInt(point.w * 100000f);
        return $"{x}:{y}:{z}:{w}";
    }

    /// <summary>
    /// Returns the shape types offered for slicing, in a fixed order with no duplicates. The nine
    /// fixed types come first, then catalog shapes in catalog order.
    /// </summary>
    private static Shape4D.Shape4DType[] BuildPolytopeSliceSourceTypes()
    {
        List<Shape4D.Shape4DType> sources = new List<Shape4D.Shape4DType>();
        HashSet<Shape4D.Shape4DType> seen = new HashSet<Shape4D.Shape4DType>();
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.FiveCell);
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.Tesseract);
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.SixteenCell);
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.TwentyFourCell);
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.SixHundredCell);
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.HundredTwentyCell);
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.CoxeterWythoffCustom);
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview);
        AddPolytopeSliceSource(sources, seen, Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview);

        foreach (Shape4D.CoxeterTopologySpec4D spec in Shape4D.CoxeterTopologyCatalog4D.All)
        {
            // Catalog entries without a runtime shape have nothing to slice.
            if (!spec.hasRuntimeShape)
            {
                continue;
            }

            // A shape counts as regular if either the convex or the star family flag is set.
            bool isRegular =
                (spec.family & Shape4D.CoxeterTopologyFamily4D.RegularConvex) != 0 ||
                (spec.family & Shape4D.CoxeterTopologyFamily4D.RegularStar) != 0;
            // Uniform non-prismatic shapes are included only when the Wythoff engine reports
            // support for their cell incidence.
            if (isRegular ||
                ((spec.family & Shape4D.CoxeterTopologyFamily4D.UniformNonPrismatic) != 0 &&
                 CoxeterWythoffEngine4D.SupportsUniformWythoffCellIncidence(spec)))
            {
                AddPolytopeSliceSource(sources, seen, spec.runtimeShape);
            }
        }

        if (sources.Count == 0)
        {
            sources.Add(Shape4D.Shape4DType.TwentyFourCell);
            seen.Add(Shape4D.Shape4DType.TwentyFourCell);
        }

        return sources.ToArray();
    }

    /// <summary>
    /// Concatenates the preferred id lists in D4, F4, B4, A4, H4 order. An id keeps the position of
    /// its first appearance.
    /// </summary>
    private static string[] BuildPreferredGeneralBranchBoundedTopologyIds()
    {
        List<string> ids = new List<string>(
            PreferredD4BoundedTopologyIds.Length +
            PreferredF4BoundedTopologyIds.Length +
            PreferredB4BoundedTopologyIds.Length +
            PreferredA4BoundedTopologyIds.Length +
            PreferredH4BoundedTopologyIds.Length);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        AddPreferredTopologyIds(PreferredD4BoundedTopologyIds, ids, seen);
        AddPreferredTopologyIds(PreferredF4BoundedTopologyIds, ids, seen);
        AddPreferredTopologyIds(PreferredB4BoundedTopologyIds, ids, seen);
        AddPreferredTopologyIds(PreferredA4BoundedTopologyIds, ids, seen);
        AddPreferredTopologyIds(PreferredH4BoundedTopologyIds, ids, seen);
        return ids.ToArray();
    }

    /// <summary>
    /// Null arguments make this a no-op. Blank ids are skipped, and duplicates are caught through
    /// the shared seen set with ordinal comparison.
    /// </summary>
    private static void AddPreferredTopologyIds(
        IReadOnlyList<string> ids,
        List<string> output,
        HashSet<string> seen)
    {
        if (ids == null || output == null || seen == null)
        {
            return;
        }

        for (int i = 0; i < ids.Count; i++)
        {
            string id = ids[i];
            if (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
            {
                output.Add(id);
            }
        }
    }

    private static void AddPolytopeSliceSource(
        List<Shape4D.Shape4DType> sources,
        HashSet<Shape4D.Shape4DType> seen,
        Shape4D.Shape4DType shape)
    {
        // seen.Add returns false for a type already present, which keeps the first position and
        // skips the repeat.
        if (sources == null || seen == null || !seen.Add(shape))
        {
            return;
        }

        sources.Add(shape);
    }

    /// <summary>
    /// Slices each 3D cell with the hyperplane w = sliceW and turns each cut into one filled
    /// polygon. This gives true faces instead of ribbons.
    /// </summary>
    public static ShapeModel4D CreateCellAwarePolytopeSliceModel(
        CoxeterWythoffShape4D source,
        float sliceW)
    {
        // A missing model yields an empty model. A model without cell incidence falls back to the
        // face-based ribbon slice.
        if (source == null || source.Model == null || !source.HasCellIncidence)
        {
            if (source?.Model == null)
            {
                return new ShapeModel4D(Array.Empty<Vector4>());
            }

            return CreatePolytopeSliceModel(source.Model, sliceW);
        }

        ShapeModel4D model = source.Model;
        // The slice position is clamped to [-1.5, 1.5].
        float clampedSliceW = Mathf.Clamp(sliceW, -1.5f, 1.5f);
        List<Vector4> sliceVertices = new List<Vector4>();
        List<int[]> sliceFaces = new List<int[]>();
        // This lookup is shared across all cells and handed to AddPolytopeSliceCrossings. The
        // edgeLookup set collects each polygon's boundary edges.
        Dictionary<string, int> sliceVertexLookup = new Dictionary<string, int>(StringComparer.Ordinal);
        HashSet<Vector2Int> edgeLookup = new HashSet<Vector2Int>();

        for (int i = 0; i < source.CellVertexIndices.Count; i++)
        {
            AddCellAwarePolytopeSliceFace(
                model,
                source.CellVertexIndices[i],
                clampedSliceW,
                sliceVertices,
                sliceVertexLookup,
                sliceFaces,
                edgeLookup);
        }

        // The edge list combines edges derived from the polygons with the boundary edges collected
        // per cell, and is then passed through DeduplicateEdges.
        List<Vector2Int> edges = BuildEdgesFromFaces(sliceFaces);
        foreach (Vector2Int edge in edgeLookup)
        {
            edges.Add(edge);
        }
        DeduplicateEdges(edges);
        return new ShapeModel4D(sliceVertices.ToArray(), edges, sliceFaces);
    }

    /// <summary>
    /// Intersects each face polygon's edges with the hyperplane w = sliceW to form centerline
    /// segments. AddPolytopeSliceRibbons then builds faces around those segments using the half
    /// thickness.
    /// </summary>
    public static ShapeModel4D CreatePolytopeSliceModel(
        ShapeModel4D source,
        float sliceW,
        float ribbonThickness = 0.08f)
    {
        if (source == null || source.VertexCount == 0)
        {
            return new ShapeModel4D(Array.Empty<Vector4>());
        }

        float clampedSliceW = Mathf.Clamp(sliceW, -1.5f, 1.5f);
        // The thickness is clamped between 0.02 and MinCustomImportMeshPrismHalfLengthW, then
        // halved. The default of 0.08 gives 0.04 when it lies inside that range.
        float halfThickness = Mathf.Clamp(
            ribbonThickness,
            0.02f,
            MinCustomImportMeshPrismHalfLengthW) * 0.5f;
        List<Vector4> sliceVertices = new List<Vector4>();
        List<Vector2Int> centerlineEdges = new List<Vector2Int>();
        List<int[]> sliceFaces = new List<int[]>();
        Dictionary<string, int> sliceVertexLookup = new Dictionary<string, int>(StringComparer.Ordinal);
        HashSet<Vector2Int> centerlineLookup = new HashSet<Vector2Int>();

        // When the source has no face polygons, no segments are produced. Only what the ribbon and
        // edge steps return from empty lists is used.
        IReadOnlyList<int[]> polygons = source.FacePolygons;
        if (polygons != null)
        {
            for (int i = 0; i < polygons.Count; i++)
            {
                AddPolytopeSliceSegmentsForFace(
                    source,
                    polygons[i],
                    clampedSliceW,
                    sliceVertices,
                    sliceVertexLookup,
                    centerlineEdges,
                    centerlineLookup);
            }
        }

        AddPolytopeSliceRibbons(sliceVertices, centerlineEdges, halfThickness, sliceFaces);

        List<Vector2Int> edges = BuildEdgesFromFaces(sliceFaces);
        // The model keeps the raw centerline edges alongside the edges of the ribbon faces.
        edges.AddRange(centerlineEdges);
        DeduplicateEdges(edges);
        return new ShapeModel4D(sliceVertices.ToArray(), edges, sliceFaces);
    }

    private static ShapeModel4D CreateProjectedFixedWPreviewModel(
        ShapeModel4D source,
        float sliceW)
    {
        if (source == null || !source.IsValid() || source.VertexCount == 0)
        {
            return new ShapeModel4D(Array.Empty<Vector4>());
        }

        // Not a true slice: pin every vertex to the selected W plane.
        float clampedSliceW = Mathf.Clamp(sliceW, -1.5f, 1.5f);
        Vector4[] preview = new Vector4[source.VertexCount];
        // Keeps x, y and z and replaces w with the clamped slice value. The source's edge and face
        // lists are passed through unchanged.
        for (int i = 0; i < source.VertexCount; i++)
        {
            Vector4 v = source.Vertices[i];
            preview[i] = new Vector4(v.x, v.y, v.z, clampedSliceW);
        }

        return new ShapeModel4D(preview, source.EdgePairs, source.FacePolygons);
    }

    /// <summary>
    /// Builds one slice polygon for a single cell. It uses only the source edges whose two
    /// endpoints both belong to that cell.
    /// </summary>
    private static void AddCellAwarePolytopeSliceFace(
        ShapeModel4D source,
        int[] cellVertices,
        float sliceW,
        List<Vector4> vertices,
        Dictionary<string, int> vertexLookup,
        List<int[]> faces,
        HashSet<Vector2Int> edgeLookup)
    {
        // A cell needs at least four vertices to enclose a volume. The same bound is applied again
        // after invalid and repeated indices are removed.
        if (source == null || cellVertices == null || cellVertices.Length < 4)
        {
            return;
        }

        HashSet<int> cellSet = new HashSet<int>();
        for (int i = 0; i < cellVertices.Length; i++)
        {
            int index = cellVertices[i];
            if (index >= 0 && index < source.VertexCount)
            {
                cellSet.Add(index);
            }
        }

        if (cellSet.Count < 4)
        {
            return;
        }

        List<int> crossings = new List<int>();
        IReadOnlyList<Vector2Int> edgePairs = source.EdgePairs;
        for (int i = 0; i < edgePairs.Count; i++)
        {
            Vector2Int edge = edgePairs[i];
            // An edge belongs to this cell only if both of its endpoints do.
            if (!cellSet.Contains(edge.x) || !cellSet.Contains(edge.y))
            {
                continue;
            }

            // Collects whatever indices AddPolytopeSliceCrossings appends for this edge, sharing
            // the vertex lookup with all other cells.
            AddPolytopeSliceCrossings(
                source.Vertices[edge.x],
                source.Vertices[edge.y],
                sliceW,
                vertices,
                vertexLookup,
                crossings);
        }

        // Fewer than three crossings means the plane only touches the cell, so no face is made.
        if (crossings.Count < 3)
        {
            return;
        }

        int[] polygon = OrderCellAwareSlicePolygon(vertices, crossings);
        if (polygon.Length < 3)
        {
            return;
        }

        faces.Add(polygon);
        for (int i = 0; i < polygon.Length; i++)
        {
            // The modulo closes the loop from the last vertex back to the first. Each pair passes
            // through Ordered before it is stored in the shared set.
            edgeLookup.Add(Ordered(polygon[i], polygon[(i + 1) % polygon.Length]));
        }
    }

    /// <summary>
    /// Orders crossing points cyclically in their common plane. It builds a 2D frame from the xyz
    /// parts and sorts the points by angle around their centroid.
    /// </summary>
    private static int[] OrderCellAwareSlicePolygon(List<Vector4> vertices, List<int> crossings)
    {
        if (vertices == null || crossings == null || crossings.Count < 3)
        {
            return Array.Empty<int>();
        }

        // Invalid and repeated indices are removed while keeping the order of first appearance.
        List<int> unique = new List<int>(crossings.Count);
        for (int i = 0; i < crossings.Count; i++)
        {
            int index = crossings[i];
            if (index >= 0 && index < vertices.Count && !unique.Contains(index))
            {
                unique.Add(index);
            }
        }

        if (unique.Count < 3)
        {
            return Array.Empty<int>();
        }

        // The centroid uses only x, y and z. The w component plays no part in the ordering.
        Vector3 centroid = Vector3.zero;
        for (int i = 0; i < unique.Count; i++)
        {
            Vector4 v = vertices[unique[i]];
            centroid += new Vector3(v.x, v.y, v.z);
        }
        centroid /= unique.Count;

        // The first in-plane axis points from the first point toward the point farthest from it.
        Vector3 axisU = Vector3.zero;
        Vector3 origin = ToVector3(vertices[unique[0]]);
        for (int i = 1; i < unique.Count; i++)
        {
            Vector3 offset = ToVector3(vertices[unique[i]]) - origin;
            if (offset.sqrMagnitude > axisU.sqrMagnitude)
            {
                axisU = offset;
            }
        }

        // An empty axis means every point coincides with the first point.
        if (axisU.sqrMagnitude <= 1e-8f)
        {
            return Array.Empty<int>();
        }

        axisU.Normalize();
        // The normal is the largest cross product of axisU with the offsets to the other points.
        // If all points lie on one line, the normal is near zero and the cut is rejected below.
        Vector3 planeNormal = Vector3.zero;
        for (int i = 1; i < unique.Count; i++)
        {
            Vector3 cross = Vector3.Cross(axisU, ToVector3(vertices[unique[i]]) - origin);
            if (cross.sqrMagnitude > planeNormal.sqrMagnitude)
            {
                planeNormal = cross;
            }
        }

        if (planeNormal.sqrMagnitude <= 1e-8f)
        {
            return Array.Empty<int>();
        }

        planeNormal.Normalize();
        // axisV completes a right-handed in-plane frame with axisU.
        Vector3 axisV = Vector3.Cross(planeNormal, axisU).normalized;
        // Example: for the square (0,0,0), (1,0,0), (1,1,0), (0,1,0), axisU points toward (1,1,0)
        // and the normal is (0,0,-1). The angles are π, π/2, 0 and -π/2, so the ascending order is
        // (0,1,0), (1,1,0), (1,0,0), (0,0,0), a consistent loop.
        unique.Sort((left, right) =>
        {
            Vector3 leftOffset = ToVector3(vertices[left]) - centroid;
            Vector3 rightOffset = ToVector3(vertices[right]) - centroid;
            float leftAngle = Mathf.Atan2(Vector3.Dot(leftOffset, axisV), Vector3.Dot(leftOffset, axisU));
            float rightAngle = Mathf.Atan2(Vector3.Dot(rightOffset, axisV), Vector3.Dot(rightOffset, axisU));
            return leftAngle.CompareTo(rightAngle);
        });
        return unique.ToArray();
    }

    private static Vector3 ToVector3(Vector4 point)
    {
        return new Vector3(point.x, point.y, point.z);
    }

    /// <summary>
    /// Finds where one face polygon's edges cross the w = sliceW plane and records the crossings as
    /// centerline segments.
    /// </summary>
    private static void AddPolytopeSliceSegmentsForFace(
        ShapeModel4D source,
        int[] face,
        float sliceW,
        List<Vector4> vertices,
        Dictionary<string, int> vertexLookup,
        List<Vector2Int> centerlineEdges,
        HashSet<Vector2Int> segmentLookup)
    {
        if (source == null || face == null || face.Length < 2)
        {
            return;
        }

        List<int> crossings = new List<int>(4);
        for (int i = 0; i < face.Length; i++)
        {
            int a = face[i];
            // The modulo wraps the last vertex back to the first, so the closing edge of the face
            // is tested too.
            int b = face[(i + 1) % face.Length];
            // Edges with an out-of-range index are skipped, while the rest of the face is still
            // processed.
            if (a < 0 || b < 0 || a >= source.VertexCount || b >= source.VertexCount)
            {
                continue;
            }

            AddPolytopeSliceCrossings(
                source.Vertices[a],
                source.Vertices[b],
                sliceW,
                vertices,
                vertexLookup,
                crossings);
        }

        // The common case is a plane cutting a flat face along one line, which gives two crossings
        // and one segment.
        if (crossings.Count == 2)
        {
            AddPolytopeSliceSegment(crossings[0], crossings[1], centerlineEdges, segmentLookup);
            return;
        }

        // Zero or one crossing gives nothing to connect.
        if (crossings.Count < 3)
        {
            return;
        }

        // More than two crossings: connect them as a closed loop.
        for (int i = 0; i < crossings.Count; i++)
        {
            AddPolytopeSliceSegment(
                crossings[i],
                crossings[(i + 1) % crossings.Count],
                centerlineEdges,
                segmentLookup);
        }
    }
}
