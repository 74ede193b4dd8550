/*
 * Builds the incidence data for three polytopes derived from a 120-cell topology: cantitruncated,
 * omnitruncated and runcitruncated. Face loops are returned as cyclic vertex-index arrays, and
 * cells as ascending arrays of vertex or face indices. In these methods a primal vertex plays the
 * role of a base cell, PrimalEdgeToFace maps a pair of primal vertices to the base face they
 * share, and Primal.TetrahedralCells[baseVertex] lists the primal vertices around a base vertex.
 * Omnitruncated vertices are flags keyed by (cell, face, directed base edge);
 * AddOmnitruncatedHundredTwentyFaceFlags creates them, and the builders later look them up by the
 * same key. Runcitruncated vertices are keyed by (cell, directed edge) with no face. The flags and
 * the face-index dictionaries must be filled before the cell builders run, because a missing key
 * makes a Dictionary indexer throw KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class H4UniformIncidence4D
{
/// <summary>
/// Gathers the faces of the cantitruncated cell that replaces base cell primalVertex. There is one
/// decagon per base face of that cell, taken directly from baseFaceToDecagonFace, one hexagon per
/// entry of Primal.VertexToCells[primalVertex], and one square per cell edge.
/// </summary>
private static int[] BuildCantitruncatedHundredTwentyDodecahedralCellFaces(
HundredTwentyCellTopology baseTopology,
int[] baseFaceToDecagonFace,
Dictionary<VertexCellKey, int> baseVertexCellHexagonFaceLookup,
Dictionary<EdgeCellKey, int> edgeCellSquareFaceLookup,
int primalVertex)
{
List<int> faces = new List<int>(62);
foreach (int baseVertex in baseTopology.Primal.Adjacency[primalVertex])
{
// PrimalEdgeToFace returns a base face index, so primalEdgeIndex indexes baseFaceToDecagonFace by
// face.
int primalEdgeIndex = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, baseVertex)];
faces.Add(baseFaceToDecagonFace[primalEdgeIndex]);
}
for (int cellSlot = 0; cellSlot < baseTopology.Primal.VertexToCells[primalVertex].Count; cellSlot++)
{
int baseVertex = baseTopology.Primal.VertexToCells[primalVertex][cellSlot];
// The key order is (base vertex, cell), the same order
// BuildCantitruncatedHundredTwentyVertexCellFaces uses for the same lookup.
faces.Add(baseVertexCellHexagonFaceLookup[new VertexCellKey(baseVertex, primalVertex)]);
}
List<Vector2Int> cellEdges =
BuildHundredTwentyDodecahedralCellEdges(baseTopology, primalVertex);
for (int i = 0; i < cellEdges.Count; i++)
{
Vector2Int edge = cellEdges[i];
faces.Add(edgeCellSquareFaceLookup[new EdgeCellKey(edge.x, edge.y, primalVertex)]);
}
// Sorting drops the grouping by kind, so callers receive a set of indices, not a cyclic order.
faces.Sort();
return faces.ToArray();
}

/// <summary>
/// Gathers the faces of the cantitruncated cell at a base vertex: one hexagon per tetrahedral cell
/// around it, keyed (baseVertex, cell), and one triangle per outgoing directed edge, keyed
/// (baseVertex, next).
/// </summary>
private static int[] BuildCantitruncatedHundredTwentyVertexCellFaces(
HundredTwentyCellTopology baseTopology,
Dictionary<VertexCellKey, int> baseVertexCellHexagonFaceLookup,
Dictionary<DirectedEdgeKey, int> directedEdgeTriangleFaceLookup,
int baseVertex)
{
List<int> faces = new List<int>(8);
int[] cells = baseTopology.Primal.TetrahedralCells[baseVertex];
for (int i = 0; i < cells.Length; i++)
{
faces.Add(baseVertexCellHexagonFaceLookup[new VertexCellKey(baseVertex, cells[i])]);
}
foreach (int next in baseTopology.Adjacency[baseVertex])
{
faces.Add(directedEdgeTriangleFaceLookup[new DirectedEdgeKey(baseVertex, next)]);
}
faces.Sort();
return faces.ToArray();
}

/// <summary>
/// Returns the endpoint other than vertex. When vertex is not edge.x, it returns edge.x, so the
/// result is meaningful only if vertex is one of the two endpoints.
/// </summary>
private static int ResolveOtherEndpoint(Vector2Int edge, int vertex)
{
return edge.x == vertex ? edge.y : edge.x;
}

/// <summary>
/// Registers 2n flag vertices for one (cell, face) pair, where n is the face's vertex count: for
/// each consecutive edge from→to, one vertex near from and one near to. A pentagon gets 10, the
/// corners that BuildOmnitruncatedHundredTwentyCellFaceDecagon later reads in the same order.
/// </summary>
private static void AddOmnitruncatedHundredTwentyFaceFlags(
Vector4[] baseVertices,
Vector4 faceCenter,
Vector4 cellCenter,
int cellIndex,
int faceIndex,
int[] face,
Vector4[] vertices,
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
ref int nextVertex)
{
for (int i = 0; i < face.Length; i++)
{
int from = face[i];
// The modulo closes the loop; for a pentagon, i = 4 pairs face[4] with face[0].
int to = face[(i + 1) % face.Length];
AddOmnitruncatedHundredTwentyFlagVertex(
baseVertices,
faceCenter,
cellCenter,
cellIndex,
faceIndex,
from,
to,
vertices,
flagToVertex,
ref nextVertex);
AddOmnitruncatedHundredTwentyFlagVertex(
baseVertices,
faceCenter,
cellCenter,
cellIndex,
faceIndex,
to,
from,
vertices,
flagToVertex,
ref nextVertex);
}
}

/// <summary>
/// Creates the vertex for one flag and gives it index nextVertex. vertices must already be large
/// enough, because nextVertex is written without a bounds check of its own.
/// </summary>
private static void AddOmnitruncatedHundredTwentyFlagVertex(
Vector4[] baseVertices,
Vector4 faceCenter,
Vector4 cellCenter,
int cellIndex,
int faceIndex,
int from,
int to,
Vector4[] vertices,
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
ref int nextVertex)
{
CellFaceDirectedEdgeKey key = new CellFaceDirectedEdgeKey(cellIndex, faceIndex, from, to);
// A key that already exists keeps its first index, so repeated calls neither duplicate a vertex
// nor advance nextVertex.
if (flagToVertex.ContainsKey(key))
{
return;
}

flagToVertex[key] = nextVertex;
// The weights 0.44 + 0.22 + 0.18 + 0.16 sum to 1, so the point is an affine mix lying closest to
// baseVertices[from]. The same edge read as (to, from) gives a separate point nearer to.
vertices[nextVertex] =
baseVertices[from] * 0.44f +
baseVertices[to] * 0.22f +
faceCenter * 0.18f +
cellCenter * 0.16f;
nextVertex++;
}

/// <summary>
/// Emits, for each edge of the face, the flag near from and then the flag near to. For face
/// [a,b,c,d,e] the ring is (a,b),(b,a),(b,c),(c,b),…,(e,a),(a,e). Each neighbouring pair shares
/// either an edge or a vertex, so the 10 entries close into a decagon.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyCellFaceDecagon(
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
int cellIndex,
int faceIndex,
int[] face)
{
int[] loop = new int[face.Length * 2];
int write = 0;
for (int i = 0; i < face.Length; i++)
{
int from = face[i];
int to = face[(i + 1) % face.Length];
loop[write++] = ResolveOmnitruncatedFlagVertex(flagToVertex, cellIndex, faceIndex, from, to);
loop[write++] = ResolveOmnitruncatedFlagVertex(flagToVertex, cellIndex, faceIndex, to, from);
}
return loop;
}

/// <summary>
/// Builds a quad at one corner of a base face, spanning both cells that share the face. In cell x
/// it takes the flags toward previous then next; in cell y it takes next then previous. Each
/// consecutive pair therefore differs only in cell or only in direction, and the four corners form
/// a cycle rather than a crossed quad.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyFaceVertexSquare(
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
Vector2Int incidentCells,
int faceIndex,
int vertex,
int previous,
int next)
{
return new[]
{
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.x, faceIndex, vertex, previous),
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.x, faceIndex, vertex, next),
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.y, faceIndex, vertex, next),
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.y, faceIndex, vertex, previous)
};
}

/// <summary>
/// Builds a quad along one face edge using the same alternation: in cell x the order is
/// (a,b),(b,a), and in cell y it is (b,a),(a,b).
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyFaceEdgeSquare(
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
Vector2Int incidentCells,
int faceIndex,
int a,
int b)
{
return new[]
{
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.x, faceIndex, a, b),
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.x, faceIndex, b, a),
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.y, faceIndex, b, a),
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.y, faceIndex, a, b)
};
}

/// <summary>
/// Builds the hexagon where cell primalVertex meets base vertex baseVertex. The three other primal
/// vertices of the tetrahedral cell give three base faces of primalVertex. For each pair of them,
/// ResolveBaseEdgeAcrossPrimalTriangle gives an edge at baseVertex, and ResolveOtherEndpoint takes
/// that edge's far end.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyCellVertexHexagon(
HundredTwentyCellTopology baseTopology,
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
int baseVertex,
int primalVertex)
{
int[] cellVertices =
OtherCellVertices(baseTopology.Primal.TetrahedralCells[baseVertex], primalVertex);
// Only indices 0 to 2 are read, so OtherCellVertices must return at least three entries.
int first = cellVertices[0];
int second = cellVertices[1];
int third = cellVertices[2];
int firstFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, first)];
int secondFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, second)];
int thirdFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, third)];
int firstBase = ResolveOtherEndpoint(
ResolveBaseEdgeAcrossPrimalTriangle(
baseTopology,
baseVertex,
primalVertex,
first,
second),
baseVertex);
int secondBase = ResolveOtherEndpoint(
ResolveBaseEdgeAcrossPrimalTriangle(
baseTopology,
baseVertex,
primalVertex,
second,
third),
baseVertex);
int thirdBase = ResolveOtherEndpoint(
ResolveBaseEdgeAcrossPrimalTriangle(
baseTopology,
baseVertex,
primalVertex,
third,
first),
baseVertex);
// firstBase, taken from the (first, second) triangle, is used with both firstFace and secondFace.
// secondBase pairs secondFace with thirdFace, and thirdBase pairs thirdFace with firstFace, so the
// six corners alternate between a face change and a direction change and close up.
return new[]
{
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, firstFace, baseVertex, firstBase),
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, secondFace, baseVertex, firstBase),
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, secondFace, baseVertex, secondBase),
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, thirdFace, baseVertex, secondBase),
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, thirdFace, baseVertex, thirdBase),
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, firstFace, baseVertex, thirdBase)
};
}

/// <summary>
/// Builds the square on a cell edge inside cell primalVertex. Its two sides lie in the base faces
/// that primalVertex shares with the two other cells on the edge.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyEdgeCellSquare(
HundredTwentyCellTopology baseTopology,
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
Vector2Int edge,
int primalVertex,
int[] incidentCells)
{
int firstAdjacent = -1;
int secondAdjacent = -1;
// Skips primalVertex. With three incident cells, the two remaining ones fill firstAdjacent and
// secondAdjacent; any further cells overwrite secondAdjacent with the last one.
for (int i = 0; i < incidentCells.Length; i++)
{
int cell = incidentCells[i];
if (cell == primalVertex)
{
continue;
}
if (firstAdjacent < 0)
{
firstAdjacent = cell;
}
else
{
secondAdjacent = cell;
}
}
int firstFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, firstAdjacent)];
int secondFace = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, secondAdjacent)];
// Corners go (x,y),(y,x) in the first face and then (y,x),(x,y) in the second, so the ring does
// not cross itself.
return new[]
{
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, firstFace, edge.x, edge.y),
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, firstFace, edge.y, edge.x),
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, secondFace, edge.y, edge.x),
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, secondFace, edge.x, edge.y)
};
}

/// <summary>
/// Orders the (cell, face) pairs around one base edge into a ring, with x holding the cell and y
/// the face. If f0 has cells (c0,c1), f1 has (c1,c2) and f2 has (c2,c0), the walk alternates
/// same-face and same-cell steps: (c0,f0),(c1,f0),(c1,f1),(c2,f1),(c2,f2),(c0,f2).
/// </summary>
private static Vector2Int[] BuildOmnitruncatedHundredTwentyEdgeFaceCellCycle(
int[] orderedFaces,
Vector2Int[] baseFaceToCells)
{
List<Vector2Int> entries = new List<Vector2Int>(orderedFaces.Length * 2);
for (int i = 0; i < orderedFaces.Length; i++)
{
int baseFaceIndex = orderedFaces[i];
Vector2Int incidentCells = baseFaceToCells[baseFaceIndex];
entries.Add(new Vector2Int(incidentCells.x, baseFaceIndex));
entries.Add(new Vector2Int(incidentCells.y, baseFaceIndex));
}
// One face or none gives at most two entries, which are returned unordered.
if (entries.Count <= 2)
{
return entries.ToArray();
}

List<Vector2Int> cycle = new List<Vector2Int>(entries.Count);
cycle.Add(entries[0]);
bool first = true;
while (cycle.Count < entries.Count)
{
Vector2Int current = cycle[cycle.Count - 1];
int next = FindOmnitruncatedHundredTwentyCycleNeighbor(entries, cycle, current, first);
if (next < 0)
{
// If the preferred kind of step has no unused candidate, the other kind is tried. The toggle below
// flips either way, so the next step prefers the opposite of the preferred kind, not of the kind
// actually taken.
next = FindOmnitruncatedHundredTwentyCycleNeighbor(entries, cycle, current, !first);
}
if (next < 0)
{
// At a dead end the method returns every pair unordered instead of a partial ring.
return entries.ToArray();
}
cycle.Add(entries[next]);
first = !first;
}
return cycle.ToArray();
}

/// <summary>
/// Returns the index of the first unused entry that shares current's face (when matchFace is true)
/// or current's cell; returns -1 if none exists. Ties resolve in entries order, which follows
/// orderedFaces.
/// </summary>
private static int FindOmnitruncatedHundredTwentyCycleNeighbor(
List<Vector2Int> entries,
List<Vector2Int> cycle,
Vector2Int current,
bool matchFace)
{
for (int i = 0; i < entries.Count; i++)
{
Vector2Int candidate = entries[i];
if (ContainsCellFaceEntry(cycle, candidate))
{
continue;
}
if (matchFace ? candidate.y == current.y : candidate.x == current.x)
{
return i;
}
}
return -1;
}

/// <summary>
/// Compares both components one by one in a linear scan; this is quadratic overall but the lists
/// hold only a few pairs.
/// </summary>
private static bool ContainsCellFaceEntry(List<Vector2Int> entries, Vector2Int candidate)
{
for (int i = 0; i < entries.Count; i++)
{
Vector2Int entry = entries[i];
if (entry.x == candidate.x && entry.y == candidate.y)
{
return true;
}
}
return false;
}

/// <summary>
/// Creates one vertex per ring entry: the flag in that cell and face for from→to. The polygon takes
/// its size and order from faceCellCycle, so an unordered fallback ring produces an unordered
/// polygon.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyDirectedEdgeHexagon(
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
Vector2Int[] faceCellCycle,
int from,
int to)
{
int[] hexagon = new int[faceCellCycle.Length];
for (int i = 0; i < faceCellCycle.Length; i++)
{
Vector2Int entry = faceCellCycle[i];
hexagon[i] = ResolveOmnitruncatedFlagVertex(flagToVertex, entry.x, entry.y, from, to);
}
return hexagon;
}
/// <summary>
/// Lists every flag vertex of the omnitruncated cell at base cell primalVertex: both directions of
/// each edge of each base face of that cell. AddUnique keeps an index once, and the result is
/// sorted.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyDodecahedralCellVertices(
HundredTwentyCellTopology baseTopology,
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
int primalVertex)
{
List<int> vertices = new List<int>(120);
HashSet<int> seen = new HashSet<int>();
foreach (int baseVertex in baseTopology.Primal.Adjacency[primalVertex])
{
int primalFaceIndex =
baseTopology.PrimalEdgeToFace[Ordered(primalVertex, baseVertex)];
int[] face = baseTopology.Faces[primalFaceIndex];
for (int i = 0; i < face.Length; i++)
{
int from = face[i];
int to = face[(i + 1) % face.Length];
AddUnique(
vertices,
seen,
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, primalFaceIndex, from, to));
AddUnique(
vertices,
seen,
ResolveOmnitruncatedFlagVertex(flagToVertex, primalVertex, primalFaceIndex, to, from));
}
}
vertices.Sort();
return vertices.ToArray();
}

/// <summary>
/// Gathers the faces of the omnitruncated cell at primalVertex: one decagon per base face, one
/// hexagon per VertexToCells entry, and one square per cell edge.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyDodecahedralCellFaces(
HundredTwentyCellTopology baseTopology,
Dictionary<VertexCellKey, int> cellFaceDecagonFaceLookup,
Dictionary<VertexCellKey, int> cellVertexHexagonFaceLookup,
Dictionary<EdgeCellKey, int> edgeCellSquareFaceLookup,
int primalVertex)
{
List<int> faces = new List<int>(62);
foreach (int baseVertex in baseTopology.Primal.Adjacency[primalVertex])
{
int primalEdgeIndex = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, baseVertex)];
// The decagon key reuses VertexCellKey with a face index in its first slot, because each base face
// has a separate decagon in each of its two cells.
faces.Add(cellFaceDecagonFaceLookup[new VertexCellKey(primalEdgeIndex, primalVertex)]);
}
for (int cellSlot = 0; cellSlot < baseTopology.Primal.VertexToCells[primalVertex].Count; cellSlot++)
{
int baseVertex = baseTopology.Primal.VertexToCells[primalVertex][cellSlot];
faces.Add(cellVertexHexagonFaceLookup[new VertexCellKey(baseVertex, primalVertex)]);
}
List<Vector2Int> cellEdges =
BuildHundredTwentyDodecahedralCellEdges(baseTopology, primalVertex);
for (int i = 0; i < cellEdges.Count; i++)
{
Vector2Int edge = cellEdges[i];
faces.Add(edgeCellSquareFaceLookup[new EdgeCellKey(edge.x, edge.y, primalVertex)]);
}
faces.Sort();
return faces.ToArray();
}

/// <summary>
/// Lists the vertices of the cell built on one base face: 2n flags from each of the two incident
/// cells, for 4n in total (20 for a pentagon).
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyFaceCellVertices(
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
int[] face,
int faceIndex,
Vector2Int incidentCells)
{
List<int> vertices = new List<int>(20);
AddOmnitruncatedHundredTwentyFaceCellSideVertices(
flagToVertex,
vertices,
incidentCells.x,
faceIndex,
face);
AddOmnitruncatedHundredTwentyFaceCellSideVertices(
flagToVertex,
vertices,
incidentCells.y,
faceIndex,
face);
vertices.Sort();
return vertices.ToArray();
}

/// <summary>
/// Appends both directed flags of every face edge within one cell. It does not sort or deduplicate;
/// the caller sorts.
/// </summary>
private static void AddOmnitruncatedHundredTwentyFaceCellSideVertices(
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
List<int> output,
int primalVertex,
int faceIndex,
int[] face)
{
for (int i = 0; i < face.Length; i++)
{
int from = face[i];
int to = face[(i + 1) % face.Length];
output.Add(
ResolveOmnitruncatedFlagVertex(
flagToVertex,
primalVertex,
faceIndex,
from,
to));
output.Add(
ResolveOmnitruncatedFlagVertex(
flagToVertex,
primalVertex,
faceIndex,
to,
from));
}
}

/// <summary>
/// Gathers the faces of the cell on one base face: two decagons, one per incident cell, plus one
/// vertex square and one edge square for each corner.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyFaceCellFaces(
int[] face,
int faceIndex,
Vector2Int incidentCells,
Dictionary<VertexCellKey, int> cellFaceDecagonFaceLookup,
Dictionary<FaceVertexKey, int> faceVertexSquareFaceLookup,
Dictionary<FaceEdgeKey, int> faceEdgeSquareFaceLookup)
{
List<int> faces = new List<int>(12);
faces.Add(cellFaceDecagonFaceLookup[new VertexCellKey(faceIndex, incidentCells.x)]);
faces.Add(cellFaceDecagonFaceLookup[new VertexCellKey(faceIndex, incidentCells.y)]);
for (int i = 0; i < face.Length; i++)
{
int vertex = face[i];
int next = face[(i + 1) % face.Length];
faces.Add(faceVertexSquareFaceLookup[new FaceVertexKey(faceIndex, vertex)]);
// Ordered(vertex, next) makes the edge-square key independent of the direction in which the face
// is stored.
faces.Add(faceEdgeSquareFaceLookup[new FaceEdgeKey(faceIndex, Ordered(vertex, next))]);
}
faces.Sort();
return faces.ToArray();
}
/// <summary>
/// Takes two flags per ring entry, one near each end of edge, giving twice the ring length; six
/// entries yield 12 vertices.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyEdgeCellVertices(
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
Vector2Int[] faceCellCycle,
Vector2Int edge)
{
List<int> vertices = new List<int>(12);
for (int i = 0; i < faceCellCycle.Length; i++)
{
vertices.Add(
ResolveOmnitruncatedFlagVertex(
flagToVertex,
faceCellCycle[i].x,
faceCellCycle[i].y,
edge.x,
edge.y));
vertices.Add(
ResolveOmnitruncatedFlagVertex(
flagToVertex,
faceCellCycle[i].x,
faceCellCycle[i].y,
edge.y,
edge.x));
}
vertices.Sort();
return vertices.ToArray();
}

/// <summary>
/// Gathers the faces of the cell on one base edge: a hexagon for each direction, one square per
/// incident cell and one per incident face. Here edge goes into FaceEdgeKey unchanged, whereas
/// BuildOmnitruncatedHundredTwentyFaceCellFaces passes Ordered(vertex, next).
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyEdgeCellFaces(
List<int> incidentFaces,
List<int> incidentCells,
Dictionary<DirectedEdgeKey, int> directedEdgeHexagonFaceLookup,
Dictionary<EdgeCellKey, int> edgeCellSquareFaceLookup,
Dictionary<FaceEdgeKey, int> faceEdgeSquareFaceLookup,
Vector2Int edge)
{
List<int> faces = new List<int>(8);
faces.Add(directedEdgeHexagonFaceLookup[new DirectedEdgeKey(edge.x, edge.y)]);
faces.Add(directedEdgeHexagonFaceLookup[new DirectedEdgeKey(edge.y, edge.x)]);
for (int i = 0; i < incidentCells.Count; i++)
{
faces.Add(edgeCellSquareFaceLookup[new EdgeCellKey(edge.x, edge.y, incidentCells[i])]);
}
for (int i = 0; i < incidentFaces.Count; i++)
{
faces.Add(faceEdgeSquareFaceLookup[new FaceEdgeKey(incidentFaces[i], edge)]);
}
faces.Sort();
return faces.ToArray();
}

/// <summary>
/// Lists the vertices of the cell at a base vertex. For each incident face it takes the four flags
/// at that corner, from both cells and toward both neighbours along the face.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyVertexCellVertices(
HundredTwentyCellTopology baseTopology,
Dictionary<CellFaceDirectedEdgeKey, int> flagToVertex,
Vector2Int[] baseFaceToCells,
List<int> incidentFaces,
int baseVertex)
{
List<int> vertices = new List<int>(24);
HashSet<int> seen = new HashSet<int>();
for (int i = 0; i < incidentFaces.Count; i++)
{
int faceIndex = incidentFaces[i];
int[] face = baseTopology.Faces[faceIndex];
for (int faceSlot = 0; faceSlot < face.Length; faceSlot++)
{
if (face[faceSlot] != baseVertex)
{
continue;
}
// Adding face.Length before the modulo keeps the index non-negative; at faceSlot 0 of a pentagon,
// previous is face[4].
int previous = face[(faceSlot + face.Length - 1) % face.Length];
int next = face[(faceSlot + 1) % face.Length];
Vector2Int incidentCells = baseFaceToCells[faceIndex];
AddUnique(
vertices,
seen,
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.x, faceIndex, baseVertex, previous));
AddUnique(
vertices,
seen,
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.x, faceIndex, baseVertex, next));
AddUnique(
vertices,
seen,
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.y, faceIndex, baseVertex, previous));
AddUnique(
vertices,
seen,
ResolveOmnitruncatedFlagVertex(flagToVertex, incidentCells.y, faceIndex, baseVertex, next));
// Only the first occurrence of baseVertex is used, and a face that lacks it contributes nothing.
break;
}
}
vertices.Sort();
return vertices.ToArray();
}

/// <summary>
/// Gathers the faces of the cell at a base vertex: one hexagon per tetrahedral cell, one hexagon
/// per outgoing directed edge, and one square per incident face.
/// </summary>
private static int[] BuildOmnitruncatedHundredTwentyVertexCellFaces(
HundredTwentyCellTopology baseTopology,
List<int> incidentFaces,
Dictionary<VertexCellKey, int> cellVertexHexagonFaceLookup,
Dictionary<DirectedEdgeKey, int> directedEdgeHexagonFaceLookup,
Dictionary<FaceVertexKey, int> faceVertexSquareFaceLookup,
int baseVertex)
{
List<int> faces = new List<int>(14);
int[] cells = baseTopology.Primal.TetrahedralCells[baseVertex];
for (int i = 0; i < cells.Length; i++)
{
faces.Add(cellVertexHexagonFaceLookup[new VertexCellKey(baseVertex, cells[i])]);
}
foreach (int next in baseTopology.Adjacency[baseVertex])
{
faces.Add(directedEdgeHexagonFaceLookup[new DirectedEdgeKey(baseVertex, next)]);
}
for (int i = 0; i < incidentFaces.Count; i++)
{
faces.Add(faceVertexSquareFaceLookup[new FaceVertexKey(incidentFaces[i], baseVertex)]);
}
faces.Sort();
return faces.ToArray();
}

/// <summary>
/// Builds a runcitruncated triangle at baseVertex inside cell primalVertex: one vertex on each edge
/// leaving baseVertex, keyed (cell, from, to). The triangle's size and order follow
/// BuildHundredTwentyDodecahedralVertexNeighbors.
/// </summary>
private static int[] BuildRuncitruncatedHundredTwentyCellVertexTriangle(
HundredTwentyCellTopology baseTopology,
Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
int primalVertex,
int baseVertex)
{
List<int> neighbors = BuildHundredTwentyDodecahedralVertexNeighbors(
baseTopology,
primalVertex,
baseVertex);
int[] triangle = new int[neighbors.Count];
for (int i = 0; i < neighbors.Count; i++)
{
triangle[i] = ResolveFaceDirectedEdgeVertex(
cellDirectedEdgeToVertex,
primalVertex,
baseVertex,
neighbors[i]);
}
return triangle;
}

/// <summary>
/// Follows the same ring order as the omnitruncated decagon, but only the cell and the directed
/// edge identify each vertex.
/// </summary>
private static int[] BuildRuncitruncatedHundredTwentyCellFaceDecagon(
Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
int[] face,
int primalVertex)
{
int[] loop = new int[face.Length * 2];
int write = 0;
for (int i = 0; i < face.Length; i++)
{
int from = face[i];
int to = face[(i + 1) % face.Length];
loop[write++] = ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, primalVertex, from, to);
loop[write++] = ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, primalVertex, to, from);
}
return loop;
}

/// <summary>
/// Uses the same corner order as BuildOmnitruncatedHundredTwentyFaceVertexSquare, keyed without a
/// face.
/// </summary>
private static int[] BuildRuncitruncatedHundredTwentyFaceVertexSquare(
Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
Vector2Int incidentCells,
int vertex,
int previous,
int next)
{
return new[]
{
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.x, vertex, previous),
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.x, vertex, next),
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.y, vertex, next),
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.y, vertex, previous)
};
}

/// <summary>
/// Uses the same order as BuildOmnitruncatedHundredTwentyFaceEdgeSquare, keyed without a face.
/// </summary>
private static int[] BuildRuncitruncatedHundredTwentyFaceEdgeSquare(
Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
Vector2Int incidentCells,
int a,
int b)
{
return new[]
{
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.x, a, b),
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.x, b, a),
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.y, b, a),
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, incidentCells.y, a, b)
};
}

/// <summary>
/// Creates one vertex per cell in orderedCells, all for the directed edge from→to, so the winding
/// follows that array.
/// </summary>
private static int[] BuildRuncitruncatedHundredTwentyDirectedEdgeTriangle(
Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
int[] orderedCells,
int from,
int to)
{
int[] triangle = new int[orderedCells.Length];
for (int i = 0; i < orderedCells.Length; i++)
{
triangle[i] = ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, orderedCells[i], from, to);
}
return triangle;
}
/// <summary>
/// Lists both directed vertices of every edge of cell primalVertex, sorted and without
/// deduplication.
/// </summary>
private static int[] BuildRuncitruncatedHundredTwentyDodecahedralCellVertices(
HundredTwentyCellTopology baseTopology,
Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
int primalVertex)
{
List<Vector2Int> cellEdges = BuildHundredTwentyDodecahedralCellEdges(baseTopology, primalVertex);
List<int> vertices = new List<int>(60);
for (int i = 0; i < cellEdges.Count; i++)
{
Vector2Int edge = cellEdges[i];
vertices.Add(
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, primalVertex, edge.x, edge.y));
vertices.Add(
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, primalVertex, edge.y, edge.x));
}
vertices.Sort();
return vertices.ToArray();
}

/// <summary>
/// Gathers the faces of the runcitruncated cell at primalVertex: one triangle per VertexToCells
/// entry and one decagon per base face.
/// </summary>
private static int[] BuildRuncitruncatedHundredTwentyDodecahedralCellFaces(
HundredTwentyCellTopology baseTopology,
Dictionary<VertexCellKey, int> cellVertexTriangleFaceLookup,
Dictionary<VertexCellKey, int> cellFaceDecagonFaceLookup,
int primalVertex)
{
List<int> faces = new List<int>(32);
List<int> incidentCells = baseTopology.Primal.VertexToCells[primalVertex];
for (int i = 0; i < incidentCells.Count; i++)
{
// The first key slot holds the base vertex read from VertexToCells, and the second holds the cell.
faces.Add(cellVertexTriangleFaceLookup[new VertexCellKey(incidentCells[i], primalVertex)]);
}
foreach (int baseVertex in baseTopology.Primal.Adjacency[primalVertex])
{
int primalEdgeIndex = baseTopology.PrimalEdgeToFace[Ordered(primalVertex, baseVertex)];
faces.Add(cellFaceDecagonFaceLookup[new VertexCellKey(primalEdgeIndex, primalVertex)]);
}
faces.Sort();
return faces.ToArray();
}

/// <summary>
/// Lists the vertices of the cell on one base face: both directed vertices of every face edge, in
/// each of the two incident cells.
/// </summary>
private static int[] BuildRuncitruncatedHundredTwentyFaceCellVertices(
Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
int[] face,
Vector2Int incidentCells)
{
List<int> vertices = new List<int>(face.Length * 4);
AddRuncitruncatedHundredTwentyFaceCellSideVertices(
cellDirectedEdgeToVertex,
vertices,
incidentCells.x,
face);
AddRuncitruncatedHundredTwentyFaceCellSideVertices(
cellDirectedEdgeToVertex,
vertices,
incidentCells.y,
face);
vertices.Sort();
return vertices.ToArray();
}

/// <summary>
/// Appends, for one cell, the (from,to) and (to,from) vertices of each face edge; the caller sorts
/// the output.
/// </summary>
private static void AddRuncitruncatedHundredTwentyFaceCellSideVertices(
Dictionary<FaceDirectedEdgeKey, int> cellDirectedEdgeToVertex,
List<int> output,
int primalVertex,
int[] face)
{
for (int i = 0; i < face.Length; i++)
{
int from = face[i];
int to = face[(i + 1) % face.Length];
output.Add(
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, primalVertex, from, to));
output.Add(
ResolveFaceDirectedEdgeVertex(cellDirectedEdgeToVertex, primalVertex, to, from));
}
}
}
