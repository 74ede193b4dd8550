/*
 * Holds incidence data for a 600-cell and for the 120-cell built as its dual, with the keys and
 * helpers used to derive further shapes from them. Each topology record checks its counts when
 * constructed and sets IsValid, and a shared Invalid instance with empty data is always invalid.
 * Small readonly key structs let composite lookups (vertex and cell, directed edge, face corner,
 * cell-face flag) serve as dictionary keys, the Resolve helpers read those dictionaries, and the
 * Build helpers turn cells into sorted vertex or face index lists. The truncated 120-cell helpers
 * treat each dual vertex index as the index of the primal tetrahedron it stands for.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TriangleKey = ShapeModelFactory4D.TriangleKey;

public static partial class H4UniformIncidence4D
{
    private sealed class SixHundredCellTopology
    {
        /// <summary>
        /// Invalid has a null model, so IsValid is false for it whatever the empty collections
        /// hold.
        /// </summary>
        public static readonly SixHundredCellTopology Invalid = new SixHundredCellTopology(
            null, new List<Vector2Int>(), new List<int[]>(), Array.Empty<HashSet<int>>(), Array.Empty<List<int>>());

        public SixHundredCellTopology(
            ShapeModel4D model,
            List<Vector2Int> edges,
            List<int[]> tetrahedralCells,
            HashSet<int>[] adjacency,
            List<int>[] vertexToCells)
        {
            Model = model;
            Edges = edges;
            TetrahedralCells = tetrahedralCells;
            Adjacency = adjacency;
            VertexToCells = vertexToCells;
            // The totals are those of the 600-cell: 120 vertices, 720 edges and 600 tetrahedra.
            IsValid = model != null &&
                      model.VertexCount == 120 &&
                      edges.Count == 720 &&
                      tetrahedralCells.Count == 600 &&
                      adjacency.Length == 120 &&
                      vertexToCells.Length == 120;
            // Each vertex must then have 12 neighbours and lie in 20 cells; the loop stops at the
            // first vertex that fails, leaving IsValid false.
            for (int vertex = 0; IsValid && vertex < 120; vertex++)
            {
                IsValid = adjacency[vertex].Count == 12 && vertexToCells[vertex].Count == 20;
            }
        }

        public ShapeModel4D Model { get; }
        public List<Vector2Int> Edges { get; }
        public List<int[]> TetrahedralCells { get; }
        public HashSet<int>[] Adjacency { get; }
        public List<int>[] VertexToCells { get; }
        public bool IsValid { get; }
    }

    private sealed class HundredTwentyCellTopology
    {
        /// <summary>
        /// Its primal is the invalid 600-cell, so this record is invalid too.
        /// </summary>
        public static readonly HundredTwentyCellTopology Invalid = new HundredTwentyCellTopology(
            SixHundredCellTopology.Invalid,
            Array.Empty<Vector4>(),
            new List<Vector2Int>(),
            new List<int[]>(),
            Array.Empty<HashSet<int>>(),
            new Dictionary<TriangleKey, List<int>>(),
            new Dictionary<Vector2Int, int>());

        public HundredTwentyCellTopology(
            SixHundredCellTopology primal,
            Vector4[] vertices,
            List<Vector2Int> edges,
            List<int[]> faces,
            HashSet<int>[] adjacency,
            Dictionary<TriangleKey, List<int>> primalTriangleToCells,
            Dictionary<Vector2Int, int> primalEdgeToFace)
        {
            Primal = primal;
            Vertices = vertices;
            Edges = edges;
            Faces = faces;
            Adjacency = adjacency;
            PrimalTriangleToCells = primalTriangleToCells;
            PrimalEdgeToFace = primalEdgeToFace;
            // The dual counts mirror the primal: 600 vertices, one per primal tetrahedron, and 720
            // faces, one per primal edge, which is why PrimalEdgeToFace must also hold 720
            // entries; 1200 edges complete the 120-cell.
            IsValid = primal != null &&
                      primal.IsValid &&
                      vertices.Length == 600 &&
                      edges.Count == 1200 &&
                      faces.Count == 720 &&
                      adjacency.Length == 600 &&
                      primalEdgeToFace.Count == 720;
            // Every dual vertex needs exactly 4 neighbours and every face must be a pentagon; both
            // loops stop at the first failure.
            for (int vertex = 0; IsValid && vertex < 600; vertex++)
            {
                IsValid = adjacency[vertex].Count == 4;
            }

            for (int face = 0; IsValid && face < 720; face++)
            {
                IsValid = faces[face].Length == 5;
            }
        }

        public SixHundredCellTopology Primal { get; }
        public Vector4[] Vertices { get; }
        public List<Vector2Int> Edges { get; }
        public List<int[]> Faces { get; }
        public HashSet<int>[] Adjacency { get; }
        /// <summary>
        /// Maps each primal triangle to the cells that contain it; ResolveOtherCell then picks the
        /// entry that differs from the current cell.
        /// </summary>
        public Dictionary<TriangleKey, List<int>> PrimalTriangleToCells { get; }
        public Dictionary<Vector2Int, int> PrimalEdgeToFace { get; }
        public bool IsValid { get; }
    }

    /// <summary>
    /// Value keys: equality compares every field and the hash combines them all, so two keys built
    /// from the same numbers find the same dictionary entry.
    /// </summary>
    private readonly struct VertexCellKey : IEquatable<VertexCellKey>
    {
        private readonly int vertex;
        private readonly int cell;

        public VertexCellKey(int vertex, int cell)
        {
            this.vertex = vertex;
            this.cell = cell;
        }

        public bool Equals(VertexCellKey other) => vertex == other.vertex && cell == other.cell;
        public override bool Equals(object obj) => obj is VertexCellKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(vertex, cell);
    }

    /// <summary>
    /// Order matters here: (a, b) and (b, a) are different keys, which lets each edge carry one
    /// vertex near each end.
    /// </summary>
    private readonly struct DirectedEdgeKey : IEquatable<DirectedEdgeKey>
    {
        private readonly int from;
        private readonly int to;

        public DirectedEdgeKey(int from, int to)
        {
            this.from = from;
            this.to = to;
        }

        public bool Equals(DirectedEdgeKey other) => from == other.from && to == other.to;
        public override bool Equals(object obj) => obj is DirectedEdgeKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(from, to);
    }

    private readonly struct FaceVertexKey : IEquatable<FaceVertexKey>
    {
        private readonly int face;
        private readonly int vertex;

        public FaceVertexKey(int face, int vertex)
        {
            this.face = face;
            this.vertex = vertex;
        }

        public bool Equals(FaceVertexKey other) => face == other.face && vertex == other.vertex;
        public override bool Equals(object obj) => obj is FaceVertexKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(face, vertex);
    }

    private readonly struct FaceDirectedEdgeKey : IEquatable<FaceDirectedEdgeKey>
    {
        private readonly int face;
        private readonly int from;
        private readonly int to;

        public FaceDirectedEdgeKey(int face, int from, int to)
        {
            this.face = face;
            this.from = from;
            this.to = to;
        }

        public bool Equals(FaceDirectedEdgeKey other) => face == other.face && from == other.from && to == other.to;
        public override bool Equals(object obj) => obj is FaceDirectedEdgeKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(face, from, to);
    }

    private readonly struct FaceEdgeKey : IEquatable<FaceEdgeKey>
    {
        private readonly int face;
        private readonly Vector2Int edge;

        public FaceEdgeKey(int face, Vector2Int edge)
        {
            this.face = face;
            // The edge is stored ordered, so a face's edge matches in either direction; e.g. (9,
            // 4) and (4, 9) on face 2 are one key.
            this.edge = Ordered(edge.x, edge.y);
        }

        public bool Equals(FaceEdgeKey other) => face == other.face && edge.x == other.edge.x && edge.y == other.edge.y;
        public override bool Equals(object obj) => obj is FaceEdgeKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(face, edge.x, edge.y);
    }

    private readonly struct EdgeCellKey : IEquatable<EdgeCellKey>
    {
        private readonly int a;
        private readonly int b;
        private readonly int cell;

        public EdgeCellKey(int a, int b, int cell)
        {
            // Endpoints are ordered here too, so only the cell and the unordered edge count.
            this.a = Mathf.Min(a, b);
            this.b = Mathf.Max(a, b);
            this.cell = cell;
        }

        public bool Equals(EdgeCellKey other) => a == other.a && b == other.b && cell == other.cell;
        public override bool Equals(object obj) => obj is EdgeCellKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(a, b, cell);
    }

    /// <summary>
    /// A full flag of cell, face and directed edge, the key used for omnitruncated flag vertices.
    /// </summary>
    private readonly struct CellFaceDirectedEdgeKey : IEquatable<CellFaceDirectedEdgeKey>
    {
        private readonly int cell;
        private readonly int face;
        private readonly int from;
        private readonly int to;

        public CellFaceDirectedEdgeKey(int cell, int face, int from, int to)
        {
            this.cell = cell;
            this.face = face;
            this.from = from;
            this.to = to;
        }

        public bool Equals(CellFaceDirectedEdgeKey other) =>
            cell == other.cell && face == other.face && from == other.from && to == other.to;
        public override bool Equals(object obj) => obj is CellFaceDirectedEdgeKey other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(cell, face, from, to);
    }

    private static Vector2Int Ordered(int a, int b) => ShapeModelFactory4D.Ordered(a, b);
    private static string FaceKey(int[] face) => CoxeterWythoffEngine4D.SetKey(face);
    private static Vector4 SafeNormalize(Vector4 value) => ShapeModelFactory4D.SafeNormalize4D(value);
    private static Vector4 RejectFromBasis(Vector4 value, params Vector4[] basis) => ShapeModelFactory4D.RejectFromBasis(value, basis);

    private static void BuildOrthogonalComplementBasis(Vector4 axisA, Vector4 axisB, out Vector4 basisU, out Vector4 basisV) =>
        ShapeModelFactory4D.BuildOrthogonalComplementBasis(axisA, axisB, out basisU, out basisV);

    private static int[] OrderDualFaceAroundPrimalEdge(Vector2Int primalEdge, List<int> incidentCells, Vector4[] primalVertices, Vector4[] dualVertices) =>
        ShapeModelFactory4D.OrderDualFaceAroundPrimalEdge(primalEdge, incidentCells, primalVertices, dualVertices);

    private static void AddEdgeCellMembership(Dictionary<Vector2Int, List<int>> map, Vector2Int edge, int cellIndex) =>
        ShapeModelFactory4D.AddEdgeCellMembership(map, edge, cellIndex);

    private static void AddTriangleCellMembership(Dictionary<TriangleKey, List<int>> map, TriangleKey triangle, int cellIndex) =>
        ShapeModelFactory4D.AddTriangleCellMembership(map, triangle, cellIndex);

    /// <summary>
    /// The Resolve helpers use the dictionary indexer, so a missing key throws KeyNotFoundException
    /// instead of giving a default; this one orders the pair first so either direction finds the
    /// entry.
    /// </summary>
    private static int ResolveEdgeVertex(Dictionary<Vector2Int, int> edgeToVertex, int a, int b) => edgeToVertex[Ordered(a, b)];

    private static int ResolveDirectedVertex(Dictionary<DirectedEdgeKey, int> directedEdgeToVertex, int from, int to) =>
        directedEdgeToVertex[new DirectedEdgeKey(from, to)];

    private static int ResolveFaceVertex(Dictionary<FaceVertexKey, int> cornerToVertex, int face, int vertex) =>
        cornerToVertex[new FaceVertexKey(face, vertex)];

    private static int ResolveFaceEdgeVertex(Dictionary<FaceEdgeKey, int> faceEdgeToVertex, int face, Vector2Int edge) =>
        faceEdgeToVertex[new FaceEdgeKey(face, edge)];

    private static int ResolveFaceDirectedEdgeVertex(Dictionary<FaceDirectedEdgeKey, int> faceDirectedEdgeToVertex, int face, int from, int to) =>
        faceDirectedEdgeToVertex[new FaceDirectedEdgeKey(face, from, to)];

    private static int ResolveOmnitruncatedFlagVertex(Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex, int cell, int face, int from, int to) =>
        flagToVertex[new CellFaceDirectedEdgeKey(cell, face, from, to)];

    private static int ResolveTriangleFace(Dictionary<TriangleKey, int> faceLookup, int a, int b, int c) =>
        faceLookup[new TriangleKey(a, b, c)];

    private static int ResolveOtherCell(List<int> cells, int cell)
    {
        // Returns the first entry that differs from cell, or -1 when every entry equals it or the
        // list is empty; e.g. cells [12, 40] with cell 12 give 40.
        for (int slot = 0; slot < cells.Count; slot++)
        {
            if (cells[slot] != cell)
            {
                return cells[slot];
            }
        }

        return -1;
    }

    private static int[] OtherCellVertices(int[] cell, int vertex)
    {
        // Copies the cell without the given vertex; e.g. [3, 8, 15, 21] with vertex 8 gives [3,
        // 15, 21]. Every matching slot is removed, and the capacity assumes the vertex occurs
        // once.
        List<int> others = new List<int>(cell.Length - 1);
        for (int slot = 0; slot < cell.Length; slot++)
        {
            if (cell[slot] != vertex)
            {
                others.Add(cell[slot]);
            }
        }

        return others.ToArray();
    }

    private static void NormalizeVertices(Vector4[] vertices, float radius)
    {
        // The radius is floored at 0.0001, so a zero or negative radius cannot collapse or flip
        // the vertices; each vertex goes through SafeNormalize and is multiplied by it.
        float safeRadius = Mathf.Max(0.0001f, radius);
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = SafeNormalize(vertices[i]) * safeRadius;
        }
    }

    private static void AddDirectedTruncationVertex(
        Vector4[] baseVertices,
        int from,
        int to,
        Vector4[] vertices,
        Dictionary<DirectedEdgeKey, int> directedEdgeToVertex,
        ref int nextVertex)
    {
        // Each directed edge gets at most one vertex: an existing key returns without touching
        // nextVertex, so callers may visit the same edge several times.
        DirectedEdgeKey key = new DirectedEdgeKey(from, to);
        if (directedEdgeToVertex.ContainsKey(key))
        {
            return;
        }

        directedEdgeToVertex[key] = nextVertex;
        // The new vertex lies a third of the way from 'from' to 'to'; e.g. from (0, 0, 0, 0) to
        // (3, 0, 0, 0) gives (1, 0, 0, 0). The reverse direction gets the point a third from the
        // other end, so each edge yields two vertices.
        vertices[nextVertex] = baseVertices[from] * (2f / 3f) + baseVertices[to] * (1f / 3f);
        nextVertex++;
    }

    private static int[] BuildVertexCellFaces(List<int> incidentCells, Dictionary<VertexCellKey, int> vertexCellFaces, int vertex)
    {
        List<int> faces = new List<int>(incidentCells.Count);
        for (int slot = 0; slot < incidentCells.Count; slot++)
        {
            // One face per cell around the vertex, looked up by the (vertex, cell) pair; sorting
            // makes the result independent of the order of incidentCells.
            faces.Add(vertexCellFaces[new VertexCellKey(vertex, incidentCells[slot])]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    private static int[] BuildDirectedPairVertices(int[] cell, Dictionary<DirectedEdgeKey, int> directedEdgeToVertex)
    {
        // All ordered pairs of distinct cell vertices; a tetrahedron gives 4 × 3 = 12 vertices,
        // the corners of a truncated tetrahedron, returned sorted by index.
        List<int> vertices = new List<int>(cell.Length * (cell.Length - 1));
        for (int i = 0; i < cell.Length; i++)
        {
            for (int j = 0; j < cell.Length; j++)
            {
                if (i != j)
                {
                    vertices.Add(ResolveDirectedVertex(directedEdgeToVertex, cell[i], cell[j]));
                }
            }
        }

        vertices.Sort();
        return vertices.ToArray();
    }

    private static int[] BuildUndirectedPairVertices(int[] cell, Dictionary<Vector2Int, int> edgeToVertex)
    {
        // Unordered pairs only; a tetrahedron gives 4 × 3 / 2 = 6 vertices, one per edge, returned
        // sorted by index.
        List<int> vertices = new List<int>(cell.Length * (cell.Length - 1) / 2);
        for (int i = 0; i < cell.Length; i++)
        {
            for (int j = i + 1; j < cell.Length; j++)
            {
                vertices.Add(ResolveEdgeVertex(edgeToVertex, cell[i], cell[j]));
            }
        }

        vertices.Sort();
        return vertices.ToArray();
    }

    private static int[] BuildRectifiedTetrahedralCellFaces(
        int[] cell,
        int cellIndex,
        Dictionary<TriangleKey, int> triangleFaceLookup,
        Dictionary<VertexCellKey, int> vertexCellFaces)
    {
        // The four triangles of the tetrahedron plus one face per corner make 4 + 4 = 8 faces;
        // every triangle and every (corner, cell) pair must already be in the lookups.
        List<int> faces = new List<int>(8)
        {
            ResolveTriangleFace(triangleFaceLookup, cell[0], cell[1], cell[2]),
            ResolveTriangleFace(triangleFaceLookup, cell[0], cell[1], cell[3]),
            ResolveTriangleFace(triangleFaceLookup, cell[0], cell[2], cell[3]),
            ResolveTriangleFace(triangleFaceLookup, cell[1], cell[2], cell[3])
        };

        for (int slot = 0; slot < cell.Length; slot++)
        {
            faces.Add(vertexCellFaces[new VertexCellKey(cell[slot], cellIndex)]);
        }

        faces.Sort();
        return faces.ToArray();
    }

    private static int[] BuildTruncatedHundredTwentyVertexTriangle(
        HundredTwentyCellTopology baseTopology,
        Dictionary<DirectedEdgeKey, int> directedEdgeToVertex,
        int baseVertex,
        int[] primalCell,
        int primalVertex)
    {
        // Around corner primalVertex of the primal tetrahedron, each consecutive pair of the other
        // three vertices forms a triangle with it; e.g. others [a, b, c] give (v, a, b), (v, b, c)
        // and (v, c, a).
        int[] others = OtherCellVertices(primalCell, primalVertex);
        int[] triangle = new int[others.Length];
        for (int slot = 0; slot < others.Length; slot++)
        {
            List<int> neighborCells = baseTopology.PrimalTriangleToCells[
                new TriangleKey(primalVertex, others[slot], others[(slot + 1) % others.Length])];
            // The neighbour across that triangle is its other containing cell, and the corner is
            // the truncation vertex on the directed edge from baseVertex toward that neighbour;
            // baseVertex is passed as the cell to skip, so dual vertex indices must equal primal
            // cell indices.
            triangle[slot] = ResolveDirectedVertex(directedEdgeToVertex, baseVertex, ResolveOtherCell(neighborCells, baseVertex));
        }

        return triangle;
    }

    private static int[] BuildTruncatedHundredTwentyDodecahedralCellVertices(
        HundredTwentyCellTopology baseTopology,
        Dictionary<DirectedEdgeKey, int> directedEdgeToVertex,
        int primalVertex)
    {
        List<int> vertices = new List<int>(60);
        // The cells around primalVertex are the dual vertices of one dodecahedral cell, 20 of them
        // in a valid topology.
        HashSet<int> cellVertices = new HashSet<int>(baseTopology.Primal.VertexToCells[primalVertex]);
        foreach (int baseVertex in cellVertices)
        {
            foreach (int neighbor in baseTopology.Adjacency[baseVertex])
            {
                // Only edges staying inside that set count, giving each of the 20 vertices its 3
                // in-cell neighbours and 60 directed vertices in all, the capacity reserved above;
                // each appears once because its direction starts at the outer vertex.
                if (cellVertices.Contains(neighbor))
                {
                    vertices.Add(ResolveDirectedVertex(directedEdgeToVertex, baseVertex, neighbor));
                }
            }
        }

        vertices.Sort();
        return vertices.ToArray();
    }
}
