/*
 * Picks and draws the visible outer faces of a four-dimensional shape's projected cells, and
 * styles and colors the face meshes. For each cell, face polygons are put in angular order, turned
 * to face the camera and thinned by pairing strongly opposed faces. The survivors are
 * fan-triangulated, placed in viewport space and drawn into a small software depth raster. A
 * triangle counts as visible only if some pixel it covers is within an epsilon of the nearest
 * depth found there. Other helpers build the 24 quads of the 16-vertex shape, make transparent
 * face materials, recolor vertices per face or for one combined mesh, and refresh mesh colliders
 * at a throttled rate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Rotatable4DObject : MonoBehaviour, IRotatable4D
{
    /// <summary>
    /// Makes one candidate per face of the cell that passes TryCreateShellFaceCandidate. If more
    /// than three survive, it thins them by greedy pairing: each unpaired candidate, in list order,
    /// is matched with the later unpaired candidate whose normal is most opposed to its own (dot
    /// below -0.55) and which shares no vertex with it. Only the nearer face of each pair is kept.
    /// For example, six candidates that form three such pairs leave three faces, and a candidate
    /// with no partner is kept alone.
    /// </summary>
    private List<ShellFaceCandidate> BuildCellShellCandidates(
        Cell4D cell,
        Vector3[] projectedVertices,
        Camera shellCamera,
        Vector3 cameraLocal)
    {
        // The capacity of 6 is only a size hint; the list grows if the cell has more faces.
        var candidates = new List<ShellFaceCandidate>(6);
        for (int i = 0; i < cell.FaceIndices.Length; i++)
        {
            int faceIndex = cell.FaceIndices[i];
            ShellFaceCandidate candidate;
            if (TryCreateShellFaceCandidate(faceIndex, projectedVertices, shellCamera, cameraLocal, out candidate))
            {
                candidates.Add(candidate);
            }
        }

        // With three or fewer candidates there is nothing to thin out, so the list is returned as
        // built, and in face order.
        if (candidates.Count <= 3)
        {
            return candidates;
        }

        // Marks candidates already used so that each one joins at most one pair or is emitted
        // once.
        bool[] paired = new bool[candidates.Count];
        var outward = new List<ShellFaceCandidate>(3);
        for (int a = 0; a < candidates.Count; a++)
        {
            if (paired[a])
            {
                continue;
            }

            int bIndex = -1;
            // This is the starting threshold, not a running best from the data: a partner is
            // accepted only if its dot product is below -0.55, meaning the normals are more than
            // about 123 degrees apart.
            float bestOpposingDot = -0.55f;
            for (int b = a + 1; b < candidates.Count; b++)
            {
                // Faces that share any vertex are adjacent and are never treated as a pair.
                if (paired[b] || FacesShareVertex(candidates[a].polygon, candidates[b].polygon))
                {
                    continue;
                }

                float dot = Vector3.Dot(candidates[a].normal, candidates[b].normal);
                if (dot < bestOpposingDot)
                {
                    bestOpposingDot = dot;
                    bIndex = b;
                }
            }

            if (bIndex >= 0)
            {
                // A smaller viewport depth means closer to the camera. On a tie, the earlier
                // candidate a is kept.
                ShellFaceCandidate visibleFace = candidates[a].depth <= candidates[bIndex].depth
                    ? candidates[a]
                    : candidates[bIndex];
                outward.Add(visibleFace);
                paired[a] = true;
                paired[bIndex] = true;
            }
            else
            {
                outward.Add(candidates[a]);
                paired[a] = true;
            }
        }

        return outward;
    }

    /// <summary>
    /// Plain nested scan, O(left.Count × right.Count), which is cheap for quads. It returns true on
    /// the first shared index, and false if either list is null.
    /// </summary>
    private bool FacesShareVertex(List<int> left, List<int> right)
    {
        if (left == null || right == null)
        {
            return false;
        }

        for (int i = 0; i < left.Count; i++)
        {
            int leftVertex = left[i];
            for (int j = 0; j < right.Count; j++)
            {
                if (leftVertex == right[j])
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a text key from the face index and its ordered vertex indices. For example, face 5
    /// with polygon [3,7,2] gives "5:3,7,2", while a null or empty polygon gives just "5". Because
    /// the key includes the vertex order, the same face with a different winding gives a different
    /// key.
    /// </summary>
    private string BuildShellCandidateKey(int faceIndex, List<int> polygon)
    {
        if (polygon == null || polygon.Count == 0)
        {
            return faceIndex.ToString();
        }

        // The initial capacity of five characters per vertex is only a size hint.
        var builder = new System.Text.StringBuilder(polygon.Count * 5);
        builder.Append(faceIndex);
        builder.Append(':');
        for (int i = 0; i < polygon.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(',');
            }

            builder.Append(polygon[i]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Turns one face into a candidate in object-local space. It orders the face's vertices by
    /// angle, finds the centroid and normal, and turns the winding so the normal points toward
    /// cameraLocal. It then measures depth by moving the centroid to world space and then to the
    /// camera's viewport. It returns false for an index out of range, fewer than three usable
    /// vertices, zero area, a face seen exactly edge-on, or a centroid at or behind the camera
    /// plane.
    /// </summary>
    private bool TryCreateShellFaceCandidate(
        int faceIndex,
        Vector3[] projectedVertices,
        Camera shellCamera,
        Vector3 cameraLocal,
        out ShellFaceCandidate candidate)
    {
        candidate = default;
        if (faceIndex < 0 || faceIndex >= facePolygons.Count)
        {
            return false;
        }

        int[] rawPolygon = facePolygons[faceIndex];
        if (rawPolygon == null || rawPolygon.Length < 3)
        {
            return false;
        }

        // Drops invalid and repeated indices and sorts the rest around the centroid, so the count
        // can fall below three even if the raw polygon had three or more entries.
        List<int> polygon = BuildProjectionOrderedPolygon(rawPolygon, projectedVertices);
        if (polygon.Count < 3)
        {
            return false;
        }

        Vector3 centroid = Vector3.zero;
        for (int i = 0; i < polygon.Count; i++)
        {
            centroid += projectedVertices[polygon[i]];
        }

        centroid /= polygon.Count;
        Vector3 normal = Vector3.zero;
        // Sums the cross products of a fan around polygon[0]. For a flat polygon the sum points
        // along the face normal with length twice the area, so a near-zero result means a
        // degenerate face.
        for (int i = 1; i + 1 < polygon.Count; i++)
        {
            Vector3 edgeA = projectedVertices[polygon[i]] - projectedVertices[polygon[0]];
            Vector3 edgeB = projectedVertices[polygon[i + 1]] - projectedVertices[polygon[0]];
            normal += Vector3.Cross(edgeA, edgeB);
        }

        if (normal.sqrMagnitude <= 1e-6f)
        {
            return false;
        }

        normal.Normalize();
        // cameraLocal is subtracted from a local-space centroid, so the caller must pass the
        // camera position in this transform's local space.
        Vector3 toCamera = cameraLocal - centroid;
        if (toCamera.sqrMagnitude <= 1e-6f)
        {
            return false;
        }

        // Both vectors are unit length, so this is the cosine of the viewing angle. Values within
        // 0.0001 of zero mean the face is seen edge-on and is skipped.
        float orientation = Vector3.Dot(normal, toCamera.normalized);
        if (Mathf.Abs(orientation) <= 0.0001f)
        {
            return false;
        }

        // Reversing the polygon together with the normal keeps the winding and the normal in
        // agreement, so every accepted candidate faces the camera.
        if (orientation < 0f)
        {
            polygon.Reverse();
            normal = -normal;
        }

        // WorldToViewportPoint returns z as the distance in front of the camera in world units.
        // Zero or negative means the centroid is at or behind the camera.
        Vector3 centroidViewport = shellCamera.WorldToViewportPoint(transform.TransformPoint(centroid));
        if (centroidViewport.z <= 0.0001f)
        {
            return false;
        }

        candidate = new ShellFaceCandidate
        {
            faceIndex = faceIndex,
            polygon = polygon,
            centroid = centroid,
            normal = normal,
            depth = centroidViewport.z
        };
        return true;
    }

    /// <summary>
    /// Splits each candidate polygon into a fan around its first vertex, so a quad gives triangles
    /// (0,1,2) and (0,2,3). Triangles that TryCreateShellTriangle rejects are left out, so the
    /// output can hold fewer than Count×2 entries.
    /// </summary>
    private List<ShellTriangleCandidate> BuildShellTriangleCandidates(
        List<ShellFaceCandidate> faceCandidates,
        Vector3[] projectedVertices,
        Camera shellCamera)
    {
        var triangles = new List<ShellTriangleCandidate>(faceCandidates.Count * 2);
        for (int i = 0; i < faceCandidates.Count; i++)
        {
            ShellFaceCandidate candidate = faceCandidates[i];
            if (candidate.polygon == null || candidate.polygon.Count < 3)
            {
                continue;
            }

            int sourceA = candidate.polygon[0];
            for (int j = 1; j + 1 < candidate.polygon.Count; j++)
            {
                int sourceB = candidate.polygon[j];
                int sourceC = candidate.polygon[j + 1];
                ShellTriangleCandidate triangle;
                if (TryCreateShellTriangle(candidate.faceIndex, sourceA, sourceB, sourceC, projectedVertices, shellCamera, out triangle))
                {
                    triangles.Add(triangle);
                }
            }
        }

        return triangles;
    }

    /// <summary>
    /// Checks that the three source indices are in range and projects each local vertex to the
    /// viewport through world space. It rejects the triangle if any vertex is at or behind the
    /// camera, or if its viewport footprint has almost no area. It stores the local positions, the
    /// viewport x/y as uv, and each vertex's depth for later rasterization.
    /// </summary>
    private bool TryCreateShellTriangle(
        int faceIndex,
        int sourceA,
        int sourceB,
        int sourceC,
        Vector3[] projectedVertices,
        Camera shellCamera,
        out ShellTriangleCandidate triangle)
    {
        triangle = default;
        if (!IsValidProjectedVertexIndex(sourceA, projectedVertices.Length) ||
            !IsValidProjectedVertexIndex(sourceB, projectedVertices.Length) ||
            !IsValidProjectedVertexIndex(sourceC, projectedVertices.Length))
        {
            return false;
        }

        Vector3 localA = projectedVertices[sourceA];
        Vector3 localB = projectedVertices[sourceB];
        Vector3 localC = projectedVertices[sourceC];
        Vector3 worldA = transform.TransformPoint(localA);
        Vector3 worldB = transform.TransformPoint(localB);
        Vector3 worldC = transform.TransformPoint(localC);
        Vector3 viewportA = shellCamera.WorldToViewportPoint(worldA);
        Vector3 viewportB = shellCamera.WorldToViewportPoint(worldB);
        Vector3 viewportC = shellCamera.WorldToViewportPoint(worldC);
        if (viewportA.z <= 0.0001f || viewportB.z <= 0.0001f || viewportC.z <= 0.0001f)
        {
            return false;
        }

        Vector2 uvA = new Vector2(viewportA.x, viewportA.y);
        Vector2 uvB = new Vector2(viewportB.x, viewportB.y);
        Vector2 uvC = new Vector2(viewportC.x, viewportC.y);
        // SignedTriangleArea gives twice the area. In viewport units, where the screen is 0 to 1,
        // a threshold of 1e-7 rejects only triangles that are essentially collapsed to a line or
        // point on screen.
        if (Mathf.Abs(SignedTriangleArea(uvA, uvB, uvC)) <= 0.0000001f)
        {
            return false;
        }

        triangle = new ShellTriangleCandidate
        {
            faceIndex = faceIndex,
            sourceA = sourceA,
            sourceB = sourceB,
            sourceC = sourceC,
            localA = localA,
            localB = localB,
            localC = localC,
            depthA = viewportA.z,
            depthB = viewportB.z,
            depthC = viewportC.z,
            uvA = uvA,
            uvB = uvB,
            uvC = uvC
        };
        return true;
    }

    /// <summary>
    /// Two-pass visibility test. First every triangle writes its nearest depth per raster cell.
    /// Then each triangle is tested against that finished buffer. The passes must stay separate:
    /// testing while still writing would compare against a partial buffer and let hidden triangles
    /// through. A triangle that covers no pixel center is reported as not visible.
    /// </summary>
    private bool[] ResolveVisibleShellTriangles(List<ShellTriangleCandidate> triangles)
    {
        // The buffer is square with ShellDepthRasterSize cells per side, stored row-major.
        float[] depthBuffer = new float[ShellDepthRasterSize * ShellDepthRasterSize];
        for (int i = 0; i < depthBuffer.Length; i++)
        {
            // Starting at positive infinity means the first depth written to any cell always wins.
            depthBuffer[i] = float.PositiveInfinity;
        }

        for (int i = 0; i < triangles.Count; i++)
        {
            RasterizeShellTriangleDepth(triangles[i], depthBuffer);
        }

        bool[] visible = new bool[triangles.Count];
        for (int i = 0; i < triangles.Count; i++)
        {
            visible[i] = RasterizeShellTriangleVisibility(triangles[i], depthBuffer);
        }

        return visible;
    }

    private void RasterizeShellTriangleDepth(ShellTriangleCandidate triangle, float[] depthBuffer)
    {
        // Keeps the minimum depth per cell. The visitor returns false so the whole triangle is
        // always rasterized.
        RasterizeShellTriangle(triangle, (pixelIndex, depth) =>
        {
            if (depth < depthBuffer[pixelIndex])
            {
                depthBuffer[pixelIndex] = depth;
            }

            return false;
        });
    }

    private bool RasterizeShellTriangleVisibility(ShellTriangleCandidate triangle, float[] depthBuffer)
    {
        bool visible = false;
        RasterizeShellTriangle(triangle, (pixelIndex, depth) =>
        {
            // The epsilon lets a triangle that set the minimum itself, or that is nearly coplanar
            // with it, still pass. Returning true stops rasterization at the first visible pixel.
            if (depth <= depthBuffer[pixelIndex] + ShellDepthEpsilon)
            {
                visible = true;
                return true;
            }

            return false;
        });

        return visible;
    }

    /// <summary>
    /// Scales uv into raster coordinates 0 to size-1 and walks the clamped bounding box. At each
    /// pixel center it computes barycentric weights from signed areas and gives the visitor a depth
    /// interpolated linearly from the three vertex depths. If the visitor returns true, the walk
    /// stops early.
    /// </summary>
    private void RasterizeShellTriangle(
        ShellTriangleCandidate triangle,
        Func<int, float, bool> visitor)
    {
        Vector2 a = new Vector2(triangle.uvA.x * (ShellDepthRasterSize - 1), triangle.uvA.y * (ShellDepthRasterSize - 1));
        Vector2 b = new Vector2(triangle.uvB.x * (ShellDepthRasterSize - 1), triangle.uvB.y * (ShellDepthRasterSize - 1));
        Vector2 c = new Vector2(triangle.uvC.x * (ShellDepthRasterSize - 1), triangle.uvC.y * (ShellDepthRasterSize - 1));
        // Dividing each sub-area by this signed area makes the weights positive inside the
        // triangle for either winding. For example, with a=(0,0), b=(10,0), c=(0,10) the area is
        // 100, and the pixel center (2.5,2.5) gives w0=50/100=0.5, w1=25/100=0.25, w2=0.25.
        float area = SignedTriangleArea(a, b, c);
        if (Mathf.Abs(area) <= 0.000001f)
        {
            return;
        }

        // Clamping to the raster drops the parts of a triangle that fall outside the viewport, and
        // a triangle entirely off screen visits only edge cells that its weights then reject.
        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, ShellDepthRasterSize - 1);
        int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, ShellDepthRasterSize - 1);
        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, ShellDepthRasterSize - 1);
        int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, ShellDepthRasterSize - 1);
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                Vector2 pixel = new Vector2(x + 0.5f, y + 0.5f);
                float w0 = SignedTriangleArea(b, c, pixel) / area;
                float w1 = SignedTriangleArea(c, a, pixel) / area;
                float w2 = 1f - w0 - w1;
                // The small negative tolerance keeps pixels lying exactly on an edge, so pixels on
                // an edge shared by two triangles are not dropped by rounding.
                if (w0 < -0.0001f || w1 < -0.0001f || w2 < -0.0001f)
                {
                    continue;
                }

                float depth = triangle.depthA * w0 + triangle.depthB * w1 + triangle.depthC * w2;
                int pixelIndex = y * ShellDepthRasterSize + x;
                if (visitor(pixelIndex, depth))
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returns twice the signed area of the triangle: the 2D cross product of (b−a) and (c−a). It
    /// is positive when a, b, c run counter-clockwise with x right and y up, and zero for collinear
    /// points.
    /// </summary>
    private static float SignedTriangleArea(Vector2 a, Vector2 b, Vector2 c)
    {
        return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
    }

    /// <summary>
    /// Removes out-of-range and repeated indices, keeping the first occurrence. It then builds a
    /// basis in the polygon's plane and sorts the vertices by angle around their centroid. For a
    /// convex face such as the quads built below, this gives the boundary order whatever order the
    /// input was in. In degenerate cases the filtered input order is returned unsorted.
    /// </summary>
    private List<int> BuildProjectionOrderedPolygon(int[] polygon, Vector3[] projectedVertices)
    {
        var ordered = new List<int>(polygon.Length);
        var unique = new HashSet<int>();
        Vector3 centroid = Vector3.zero;
        for (int i = 0; i < polygon.Length; i++)
        {
            int vertexIndex = polygon[i];
            if (!IsValidProjectedVertexIndex(vertexIndex, projectedVertices.Length) || !unique.Add(vertexIndex))
            {
                continue;
            }

            ordered.Add(vertexIndex);
            centroid += projectedVertices[vertexIndex];
        }

        if (ordered.Count < 3)
        {
            return ordered;
        }

        centroid /= ordered.Count;
        // The in-plane X axis points toward the first vertex that is not on the centroid. If every
        // vertex lies on the centroid, no direction exists and the list is returned as filtered.
        Vector3 axisX = Vector3.zero;
        for (int i = 0; i < ordered.Count; i++)
        {
            Vector3 candidate = projectedVertices[ordered[i]] - centroid;
            if (candidate.sqrMagnitude > 0.000001f)
            {
                axisX = candidate.normalized;
                break;
            }
        }

        if (axisX == Vector3.zero)
        {
            return ordered;
        }

        // Summing cross products of successive centroid offsets gives the plane normal for a
        // well-ordered polygon. A badly ordered input can make the terms cancel, which is why a
        // fan-based fallback follows.
        Vector3 axisZ = Vector3.zero;
        for (int i = 0; i < ordered.Count; i++)
        {
            Vector3 edgeA = projectedVertices[ordered[i]] - centroid;
            Vector3 edgeB = projectedVertices[ordered[(i + 1) % ordered.Count]] - centroid;
            axisZ += Vector3.Cross(edgeA, edgeB);
        }

        if (axisZ.sqrMagnitude <= 1e-6f)
        {
            // The fallback takes the first fan triangle from ordered[0] that has non-zero area and
            // uses its normal alone.
            for (int i = 1; i + 1 < ordered.Count; i++)
            {
                Vector3 edgeA = projectedVertices[ordered[i]] - projectedVertices[ordered[0]];
                Vector3 edgeB = projectedVertices[ordered[i + 1]] - projectedVertices[ordered[0]];
                axisZ = Vector3.Cross(edgeA, edgeB);
                if (axisZ.sqrMagnitude > 1e-6f)
                {
                    break;
                }
            }
        }

        if (axisZ.sqrMagnitude <= 1e-6f)
        {
            return ordered;
        }

        axisZ.Normalize();
        // axisZ × axisX is perpendicular to both and lies in the plane, so ascending atan2 angles
        // run counter-clockwise around axisZ.
        Vector3 axisY = Vector3.Cross(axisZ, axisX).normalized;
        if (axisY.sqrMagnitude <= 1e-6f)
        {
            return ordered;
        }

        // Angles fall in (−π, π], so the sorted order starts at the vertex just past the −X
        // direction, not necessarily at the original first vertex. Each comparison recomputes both
        // angles.
        ordered.Sort(delegate(int left, int right)
        {
            Vector3 leftVec = projectedVertices[left] - centroid;
            Vector3 rightVec = projectedVertices[right] - centroid;
            float leftAngle = Mathf.Atan2(Vector3.Dot(leftVec, axisY), Vector3.Dot(leftVec, axisX));
            float rightAngle = Mathf.Atan2(Vector3.Dot(rightVec, axisY), Vector3.Dot(rightVec, axisX));
            return leftAngle.CompareTo(rightAngle);
        });
        return ordered;
    }

    /// <summary>
    /// Prefers Camera.main and falls back to the first Camera object found. It returns false only
    /// when the scene has no camera at all.
    /// </summary>
    private bool TryGetShellCamera(out Camera shellCamera)
    {
        shellCamera = Camera.main;
        if (shellCamera == null)
        {
            shellCamera = UnityEngine.Object.FindFirstObjectByType<Camera>();
        }

        return shellCamera != null;
    }
    
    /// <summary>
    /// Refreshes MeshColliders only when a sync is pending and the next allowed time has come.
    /// Time.unscaledTime keeps the throttle running even when Time.timeScale is zero. Objects and
    /// meshes are paired by index up to the shorter list, and objects without a MeshCollider are
    /// skipped.
    /// </summary>
    private void FlushFaceColliderSyncIfNeeded()
    {
        if (!faceColliderSyncPending)
        {
            return;
        }

        if (Time.unscaledTime < nextFaceColliderSyncAt)
        {
            return;
        }

        // The interval is floored at 0.01 seconds, and the pending flag is cleared before the
        // loop, so any request raised after this point waits for the next window.
        nextFaceColliderSyncAt = Time.unscaledTime + Mathf.Max(0.01f, faceColliderRefreshIntervalSeconds);
        faceColliderSyncPending = false;
        for (int i = 0; i < faceObjects.Count && i < faceMeshes.Count; i++)
        {
            GameObject go = faceObjects[i];
            Mesh mesh = faceMeshes[i];
            if (go == null || mesh == null)
            {
                continue;
            }

            if (go.TryGetComponent<MeshCollider>(out var collider))
            {
                // Force collider refresh by rebinding mesh reference.
                collider.sharedMesh = null;
                collider.sharedMesh = mesh;
            }
        }
    }

    /// <summary>
    /// Rebuilds the 24 square faces over vertex indices 0 to 15. For each of the 6 pairs of axes,
    /// the other two axes take each of their 4 bit combinations while the pair runs through 00, 10,
    /// 11, 01. The resulting face index is pairIndex×4 + a×2 + b, with the pairs ordered (0,1),
    /// (0,2), (0,3), (1,2), (1,3), (2,3).
    /// </summary>
    private void BuildTesseractFacePolygons()
    {
        facePolygons.Clear();
        for (int fixedA = 0; fixedA < 4; fixedA++)
        {
            for (int fixedB = fixedA + 1; fixedB < 4; fixedB++)
            {
                int[] variableAxes = new int[2];
                int variableCount = 0;
                for (int axis = 0; axis < 4; axis++)
                {
                    if (axis != fixedA && axis != fixedB)
                    {
                        variableAxes[variableCount++] = axis;
                    }
                }

                // Worked example for axes 0 and 1 with a=b=0: the bit patterns 0000, 1000, 1100,
                // 0100 encode to the quad {0, 8, 12, 4}.
                for (int a = 0; a <= 1; a++)
                {
                    for (int b = 0; b <= 1; b++)
                    {
                        int[] bits = new int[4];
                        bits[variableAxes[0]] = a;
                        bits[variableAxes[1]] = b;

                        // The cyclic order 00, 10, 11, 01 changes one bit per step, so consecutive
                        // corners share an edge and the quad traces a square rather than crossing
                        // itself.
                        bits[fixedA] = 0;
                        bits[fixedB] = 0;
                        int v00 = EncodeBitVertex(bits);
                        bits[fixedA] = 1;
                        bits[fixedB] = 0;
                        int v10 = EncodeBitVertex(bits);
                        bits[fixedA] = 1;
                        bits[fixedB] = 1;
                        int v11 = EncodeBitVertex(bits);
                        bits[fixedA] = 0;
                        bits[fixedB] = 1;
                        int v01 = EncodeBitVertex(bits);

                        facePolygons.Add(new[] { v00, v10, v11, v01 });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Packs four 0/1 values into a vertex index with bits[0] as the most significant bit, so
    /// [1,0,1,1] gives 11. A null or shorter array yields 0.
    /// </summary>
    private static int EncodeBitVertex(int[] bits)
    {
        if (bits == null || bits.Length < 4)
        {
            return 0;
        }

        return (bits[0] << 3) | (bits[1] << 2) | (bits[2] << 1) | bits[3];
    }

    /// <summary>
    /// Produces fan triangle indices relative to the polygon's own vertices. For example, 4
    /// vertices give [0,1,2, 0,2,3]. Fewer than 3 vertices give an empty array.
    /// </summary>
    private static int[] TriangulatePolygonFan(int vertexCount)
    {
        if (vertexCount < 3)
        {
            return Array.Empty<int>();
        }

        int[] tris = new int[(vertexCount - 2) * 3];
        int triCursor = 0;
        for (int i = 1; i < vertexCount - 1; i++)
        {
            tris[triCursor++] = 0;
            tris[triCursor++] = i;
            tris[triCursor++] = i + 1;
        }

        return tris;
    }

    /// <summary>
    /// Copies faceMaterial when one is assigned, otherwise creates a material from the resolved
    /// shader. Each property is then set only if the shader has it, so one routine fits several
    /// shader families.
    /// </summary>
    private Material CreateFaceMaterial(Color color)
    {
        Shader shader = ResolveFaceShader();
        Material matInstance = faceMaterial != null ? new Material(faceMaterial) : new Material(shader);
        // When the custom shader was found, it replaces the copied material's shader, so a
        // template material still ends up on that shader.
        if (shader != null && shader.name == "Custom/4DShapeVertexColorTransparent")
        {
            matInstance.shader = shader;
        }

        if (matInstance.HasProperty("_Color"))
        {
            matInstance.color = color;
        }
        if (matInstance.HasProperty("_BaseColor"))
        {
            matInstance.SetColor("_BaseColor", color);
        }

        // Culling off draws both sides of each face, and ZWrite off stops overlapping transparent
        // faces from hiding one another through the depth buffer.
        if (matInstance.HasProperty("_Cull"))
        {
            matInstance.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        }
        if (matInstance.HasProperty("_ZWrite"))
        {
            matInstance.SetInt("_ZWrite", 0);
        }
        // SrcAlpha with OneMinusSrcAlpha is ordinary alpha blending.
        if (matInstance.HasProperty("_SrcBlend"))
        {
            matInstance.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }
        if (matInstance.HasProperty("_DstBlend"))
        {
            matInstance.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }
        if (matInstance.HasProperty("_Surface"))
        {
            // 0 = opaque, 1 = transparent for URP/Lit shader
            matInstance.SetFloat("_Surface", 1f);
        }

        // The keywords and render queue are set on every material, even when the shader has none
        // of the properties above.
        matInstance.EnableKeyword("_ALPHABLEND_ON");
        matInstance.DisableKeyword("_ALPHATEST_ON");
        matInstance.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        matInstance.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

        return matInstance;
    }

    /// <summary>
    /// Tries shader names in a fixed order and returns the first that Shader.Find locates, or null
    /// if none is present. Shader.Find only sees shaders available in the built player.
    /// </summary>
    private Shader ResolveFaceShader()
    {
        Shader shader = Shader.Find("Custom/4DShapeVertexColorTransparent");
        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        if (shader == null)
        {
            shader = Shader.Find("Unlit/Transparent");
        }

        if (shader == null)
        {
            shader = Shader.Find("Universal Render Pipeline/Unlit");
        }

        if (shader == null)
        {
            shader = Shader.Find("Unlit/Color");
        }

        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

        return shader;
    }

    /// <summary>
    /// In combined mode the single mesh is recolored and the first material's tint is reset to
    /// white. Otherwise faces are recolored by index up to the larger of the material and mesh
    /// counts. ApplyFaceVertexColors bounds-checks, so indices beyond the meshes only reset tints.
    /// </summary>
    private void ApplyPsychedelicFaceColors(float phase)
    {
        if (usingCombinedFaceMesh)
        {
            ApplyCombinedFaceVertexColors(phase);
            if (runtimeFaceMaterials.Count > 0)
            {
                // A white tint leaves the vertex colors as they are if the shader multiplies by
                // its color.
                ApplyFaceMaterialTint(runtimeFaceMaterials[0], Color.white);
            }

            return;
        }

        int materialCount = Mathf.Max(runtimeFaceMaterials.Count, faceMeshes.Count);
        for (int i = 0; i < materialCount; i++)
        {
            ApplyFaceVertexColors(i, phase);
            if (i < runtimeFaceMaterials.Count)
            {
                ApplyFaceMaterialTint(runtimeFaceMaterials[i], Color.white);
            }
        }
    }

    /// <summary>
    /// Sets every vertex of each face mesh to opaque white, reusing cached color arrays when their
    /// length still matches. faceColorBuffers is padded with nulls so that its index always matches
    /// the mesh index.
    /// </summary>
    private void ApplyNeutralFaceVertexColors()
    {
        if (usingCombinedFaceMesh)
        {
            ApplyNeutralCombinedFaceVertexColors();
            return;
        }

        for (int meshIndex = 0; meshIndex < faceMeshes.Count; meshIndex++)
        {
            Mesh mesh = faceMeshes[meshIndex];
            if (mesh == null)
            {
                continue;
            }

            int vertexCount = mesh.vertexCount;
            if (vertexCount <= 0)
            {
                continue;
            }

            Color[] colors = meshIndex < faceColorBuffers.Count ? faceColorBuffers[meshIndex] : null;
            if (colors == null || colors.Length != vertexCount)
            {
                colors = new Color[vertexCount];
                while (faceColorBuffers.Count <= meshIndex)
                {
                    faceColorBuffers.Add(null);
                }
                faceColorBuffers[meshIndex] = colors;
            }

            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = Color.white;
            }

            mesh.colors = colors;
        }
    }

    /// <summary>
    /// Returns a color array one entry per vertex, with negative counts treated as zero. Vertices
    /// are white when animation is off, and per-vertex combined colors otherwise.
    /// </summary>
    private Color[] BuildCombinedFaceColorBuffer(float phase, int vertexCount)
    {
        int safeVertexCount = Mathf.Max(0, vertexCount);
        Color[] colors = new Color[safeVertexCount];
        if (!animatePsychedelicFaces)
        {
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = Color.white;
            }

            return colors;
        }
        
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = EvaluateCombinedVertexColor(i, phase);
        }

        return colors;
    }

    /// <summary>
    /// Recolors the combined mesh held in faceMeshes[0], caching its array in faceColorBuffers[0].
    /// The per-vertex face and source maps are used only when both arrays exist and match the
    /// vertex count exactly. Otherwise each vertex is colored by its own position in the mesh.
    /// </summary>
    private void ApplyCombinedFaceVertexColors(float phase)
    {
        if (faceMeshes.Count == 0)
        {
            return;
        }

        Mesh mesh = faceMeshes[0];
        if (mesh == null)
        {
            return;
        }

        int vertexCount = mesh.vertexCount;
        Color[] colors = faceColorBuffers.Count > 0 ? faceColorBuffers[0] : null;
        if (colors == null || colors.Length != vertexCount)
        {
            colors = new Color[vertexCount];
            if (faceColorBuffers.Count == 0)
            {
                faceColorBuffers.Add(colors);
            }
            else
            {
                faceColorBuffers[0] = colors;
            }
        }

        bool hasUniqueVertexMetadata = combinedFaceVertexSourceIndices != null &&
            combinedFaceVertexFaceIndices != null &&
            combinedFaceVertexSourceIndices.Length == colors.Length &&
            combinedFaceVertexFaceIndices.Length == colors.Length;

        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = hasUniqueVertexMetadata
                ? EvaluateCombinedFaceMappedColor(
                    combinedFaceVertexFaceIndices[i],
                    combinedFaceVertexSourceIndices[i],
                    phase)
                : EvaluateCombinedVertexColor(i, phase);
        }

        mesh.colors = colors;
    }

    /// <summary>
    /// Same buffer handling as the combined recolor, but fills every vertex with opaque white.
    /// </summary>
    private void ApplyNeutralCombinedFaceVertexColors()
    {
        if (faceMeshes.Count == 0)
        {
            return;
        }

        Mesh mesh = faceMeshes[0];
        if (mesh == null)
        {
            return;
        }

        int vertexCount = mesh.vertexCount;
        Color[] colors = faceColorBuffers.Count > 0 ? faceColorBuffers[0] : null;
        if (colors == null || colors.Length != vertexCount)
        {
            colors = new Color[vertexCount];
            if (faceColorBuffers.Count == 0)
            {
                faceColorBuffers.Add(colors);
            }
            else
            {
                faceColorBuffers[0] = colors;
            }
        }

        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = Color.white;
        }

        mesh.colors = colors;
    }

    /// <summary>
    /// Returns one color per polygon entry, in polygon order, or an empty array for a null or empty
    /// polygon.
    /// </summary>
    private Color[] BuildFaceColorBuffer(int faceIndex, int[] polygon, float phase)
    {
        int vertexCount = polygon != null ? polygon.Length : 0;
        if (vertexCount <= 0)
        {
            return Array.Empty<Color>();
        }

        Color[] colors = new Color[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            colors[i] = EvaluateFaceVertexColor(faceIndex, polygon[i], phase);
        }

        return colors;
    }

    /// <summary>
    /// A negative source index marks a combined-mesh vertex with no single source vertex, and it
    /// gets the face's averaged color instead.
    /// </summary>
    private Color EvaluateCombinedFaceMappedColor(int faceIndex, int sourceIndex, float phase)
    {
        if (sourceIndex >= 0)
        {
            return EvaluateFaceVertexColor(faceIndex, sourceIndex, phase);
        }

        return EvaluateCombinedCentroidFaceColor(faceIndex, phase);
    }

    /// <summary>
    /// Averages the colors of all of the face's polygon vertices, alpha included, for the given
    /// phase. An invalid face index or an empty polygon yields white.
    /// </summary>
    private Color EvaluateCombinedCentroidFaceColor(int faceIndex, float phase)
    {
        if (faceIndex < 0 || faceIndex >= facePolygons.Count)
        {
            return Color.white;
        }

        int[] polygon = facePolygons[faceIndex];
        if (polygon == null || polygon.Length == 0)
        {
            return Color.white;
        }

        Color accumulated = Color.black;
        int sampleCount = 0;
        for (int i = 0; i < polygon.Length; i++)
        {
            accumulated += EvaluateFaceVertexColor(faceIndex, polygon[i], phase);
            sampleCount++;
        }

        if (sampleCount <= 0)
        {
            return Color.white;
        }

        return accumulated / sampleCount;
    }

    /// <summary>
    /// Averages the projected positions of a face's in-range vertices, and returns the zero vector
    /// when there are none or the inputs are invalid.
    /// </summary>
    private Vector3 EvaluateFaceCentroidProjected(int faceIndex, Vector3[] projectedVertices)
    {
        if (projectedVertices == null || faceIndex < 0 || faceIndex >= facePolygons.Count)
        {
            return Vector3.zero;
        }

        int[] polygon = facePolygons[faceIndex];
        if (polygon == null || polygon.Length == 0)
        {
            return Vector3.zero;
        }

        Vector3 sum = Vector3.zero;
        int count = 0;
        for (int i = 0; i < polygon.Length; i++)
        {
            int vertexIndex = polygon[i];
            if (!IsValidProjectedVertexIndex(vertexIndex, projectedVertices.Length))
            {
                continue;
            }

            sum += projectedVertices[vertexIndex];
            count++;
        }

        if (count <= 0)
        {
            return Vector3.zero;
        }

        return sum / count;
    }

    /// <summary>
    /// The color array has one entry per polygon vertex, and Unity's Mesh.colors expects one entry
    /// per mesh vertex. So this relies on each face mesh having exactly one vertex per polygon
    /// entry, in the same order.
    /// </summary>
    private void ApplyFaceVertexColors(int faceIndex, float phase)
    {
        if (faceIndex < 0 || faceIndex >= faceMeshes.Count || faceIndex >= facePolygons.Count)
        {
            return;
        }

        Mesh mesh = faceMeshes[faceIndex];
        int[] polygon = facePolygons[faceIndex];
        if (mesh == null || polygon == null || polygon.Length == 0)
        {
            return;
        }

        Color[] colors = faceIndex < faceColorBuffers.Count ? faceColorBuffers[faceIndex] : null;
        if (colors == null || colors.Length != polygon.Length)
        {
            colors = new Color[polygon.Length];
            while (faceColorBuffers.Count <= faceIndex)
            {
                faceColorBuffers.Add(null);
            }
            faceColorBuffers[faceIndex] = colors;
        }

        for (int i = 0; i < polygon.Length; i++)
        {
            colors[i] = EvaluateFaceVertexColor(faceIndex, polygon[i], phase);
        }

        mesh.colors = colors;
    }
    
    /// <summary>
    /// Chooses a color in priority order: the solid strobe, then the palette, then the seamless
    /// blend for smooth continuous shapes with effects off, and finally the cycling hue, which may
    /// be blended toward a continuous-surface hue.
    /// </summary>
    private Color EvaluateCombinedVertexColor(int vertexIndex, float phase)
    {
        if (TryEvaluateSolidFaceStrobe(phase, out Color solidColor))
        {
            return solidColor;
        }

        if (TryEvaluateFacePaletteColor(vertexIndex, out Color paletteColor))
        {
            return paletteColor;
        }
        
        if (useSmoothContinuousSurface &&
            IsContinuousSurfaceColorShape(proceduralShape) &&
            faceColorEffectMode == FaceColorEffectMode.Off)
        {
            return EvaluateSeamlessContinuousBlendColor(vertexIndex, phase);
        }

        bool usesSlicePhase = IsDuocylinderFamily(proceduralShape);
        bool supportsBlendedSurface = IsContinuousSurfaceColorShape(proceduralShape);
        float cycleHue = EvaluateOriginalVertexCycleHue(vertexIndex, phase);
        float finalHue = cycleHue;
        float blendWeight = supportsBlendedSurface ? Mathf.Clamp01(duocylinderColorContinuity) : 0f;

        // LerpAngle moves the short way around the hue circle. For example, cycle hue 0.9 (324°)
        // and blended hue 0.1 (36°) at weight 0.5 meet at 360°, which wraps to hue 0 rather than
        // 0.5.
        if (supportsBlendedSurface && TryEvaluateContinuousVertexHue(vertexIndex, usesSlicePhase, phase, out float blendedHue))
        {
            finalHue = Mathf.Repeat(
                Mathf.LerpAngle(cycleHue * 360f, blendedHue * 360f, blendWeight) / 360f,
                1f);
        }

        // The global hue offset is applied after blending and wrapped back into 0 to 1.
        finalHue = Mathf.Repeat(finalHue + faceHueOffset, 1f);
        return BuildFaceColor(finalHue);
    }

    /// <summary>
    /// An out-of-range index samples the origin in 4D, but the index itself is still passed on as
    /// the per-vertex cycling seed.
    /// </summary>
    private Color EvaluateSeamlessContinuousBlendColor(int vertexIndex, float phase)
    {
        Vector4 point = vertices != null && vertexIndex >= 0 && vertexIndex < vertices.Length
            ? vertices[vertexIndex]
            : Vector4.zero;
        return EvaluateSeamlessContinuousBlendColor(point, phase, vertexIndex);
    }

    /// <summary>
    /// Mixes three hues, spaced 0.18 apart, using three sine waves of the 4D point's coordinates
    /// and the phase, each mapped to 0 to 1. It lifts the result toward white by up to
    /// ShellVoxelPadding, then blends from an index-based cycling hue toward this gradient by
    /// duocylinderColorContinuity. Negative seeds fall back to index 0.
    /// </summary>
    private Color EvaluateSeamlessContinuousBlendColor(Vector4 point, float phase, int fallbackVertexIndex = -1)
    {
        int safeVertexIndex = fallbackVertexIndex >= 0 ? fallbackVertexIndex : 0;
        float primaryMix = 0.5f + (0.5f * Mathf.Sin(point.x * 1.37f + point.z * 0.71f + phase * Mathf.PI * 2f));
        float secondaryMix = 0.5f + (0.5f * Mathf.Sin(point.y * 1.11f - point.w * 0.83f + phase * Mathf.PI * 1.37f));
        float phaseMix = 0.5f + (0.5f * Mathf.Sin((point.x + point.y + point.z - point.w) * 0.62f + phase * Mathf.PI * 0.73f));
        // The base hue drifts by 0.08 per unit of phase, on top of the global offset.
        float baseHue = Mathf.Repeat(faceHueOffset + phase * 0.08f, 1f);
        Color a = BuildFaceColor(baseHue);
        Color b = BuildFaceColor(Mathf.Repeat(baseHue + 0.18f, 1f));
        Color c = BuildFaceColor(Mathf.Repeat(baseHue + 0.36f, 1f));
        Color gradient = Color.Lerp(Color.Lerp(a, b, primaryMix), c, secondaryMix * 0.55f);
        gradient = Color.Lerp(gradient, Color.white, phaseMix * ShellVoxelPadding);
        Color cycled = Color.Lerp(
            BuildFaceColor(Mathf.Repeat(safeVertexIndex * 0.037f + phase + faceHueOffset, 1f)),
            gradient,
            Mathf.Clamp01(duocylinderColorContinuity));
        // Alpha is clamped to 0.05 to 1, so faces never become fully transparent even when
        // faceOpacity is zero.
        cycled.a = Mathf.Clamp(faceOpacity, 0.05f, 1f);
        return cycled;
    }
}
