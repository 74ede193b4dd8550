/*
 * Holds the static lookup data and small value types of a 4D shape-model factory. It lists finite
 * Coxeter presets, each given as the six off-diagonal Coxeter matrix entries plus a default node
 * mask. It also holds ordered topology id lists for each group, mask-to-id dictionaries that start
 * empty, and label and vector arrays for honeycomb, SDF, sweep, hull and custom-mesh presets.
 * Helper structs give an order-independent key for triangles, a tolerance comparer for Vector4 and
 * a record of the corners at a snub edge's two ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Has one member for each FiniteCoxeterPreset4D factory: Free, Diagram and RegularStar.
    /// </summary>
    private enum FiniteCoxeterPresetKind4D
    {
        FreeMatrix,
        Diagram,
        RegularStar
    }

    /// <summary>
    /// None is the first member, so default(FiniteCoxeterPreset4D) and a zeroed field both read as
    /// None; the same holds for the three enums below.
    /// </summary>
    private enum FiveCellWythoffFaceFilter
    {
        None,
        CantellatedFiveCell,
        RuncitruncatedFiveCell
    }

    private enum TesseractWythoffFaceFilter
    {
        None,
        CantellatedTesseract
    }

    private enum TwentyFourCellWythoffFaceFilter
    {
        None,
        RuncinatedTwentyFourCell
    }

    private enum H4UniformFaceMode
    {
        None,
        Triangles,
        TrianglesAndPentagons,
        TrianglesAndHexagons,
        TrianglesAndDecagons,
        TrianglesSquaresPentagons,
        TrianglesPentagonsHexagons,
        SquaresPentagonsHexagons,
        TrianglesSquaresPentagonsHexagons,
        TrianglesSquaresHexagonsDecagons,
        TrianglesSquaresDecagons,
        TrianglesExposedSquaresPentagons,
        SquaresHexagonsDecagons
    }

    /// <summary>
    /// Stores the matrix entries for node pairs (0,1), (1,2) and (2,3), the adjacent pairs of a
    /// path through the four nodes.
    /// </summary>
    private readonly struct GeneralCoxeterChainSignature
    {
        public readonly int m01;
        public readonly int m12;
        public readonly int m23;

        public GeneralCoxeterChainSignature(int m01, int m12, int m23)
        {
            this.m01 = m01;
            this.m12 = m12;
            this.m23 = m23;
        }
    }

    /// <summary>
    /// Stores the entries for pairs (0,1), (1,2) and (1,3), every pair that includes node 1.
    /// </summary>
    private readonly struct GeneralCoxeterBranchSignature
    {
        public readonly int m01;
        public readonly int m12;
        public readonly int m13;

        public GeneralCoxeterBranchSignature(int m01, int m12, int m13)
        {
            this.m01 = m01;
            this.m12 = m12;
            this.m13 = m13;
        }
    }

    private static readonly CoxeterDiagram4D[] CustomCoxeterDiagrams = new[]
    {
        CoxeterDiagram4D.A4,
        CoxeterDiagram4D.B4,
        CoxeterDiagram4D.F4,
        CoxeterDiagram4D.H4,
        CoxeterDiagram4D.A2xA2,
        CoxeterDiagram4D.D4
    };

    /// <summary>
    /// Static initializers in this file run in textual order, so a Build method called here sees
    /// any field declared further down as still null.
    /// </summary>
    private static readonly GeneralCoxeterChainSignature[] FiniteGeneralChainSignatures = BuildFiniteGeneralChainSignatures();
    private static readonly GeneralCoxeterBranchSignature[] FiniteGeneralBranchSignatures = BuildFiniteGeneralBranchSignatures();

    private static readonly Shape4D.Shape4DType[] ExactGeneralChainPrismaticRuntimeShapes = new[]
    {
        Shape4D.Shape4DType.TetrahedralPrism,
        Shape4D.Shape4DType.CubicPrism,
        Shape4D.Shape4DType.OctahedralPrism,
        Shape4D.Shape4DType.DodecahedralPrism,
        Shape4D.Shape4DType.IcosahedralPrism,
        Shape4D.Shape4DType.TruncatedTetrahedralPrism,
        Shape4D.Shape4DType.CuboctahedralPrism,
        Shape4D.Shape4DType.TruncatedCubicalPrism,
        Shape4D.Shape4DType.TruncatedOctahedralPrism,
        Shape4D.Shape4DType.RhombicuboctahedralPrism,
        Shape4D.Shape4DType.TruncatedCuboctahedralPrism,
        Shape4D.Shape4DType.IcosidodecahedralPrism,
        Shape4D.Shape4DType.TruncatedDodecahedralPrism,
        Shape4D.Shape4DType.TruncatedIcosahedralPrism,
        Shape4D.Shape4DType.RhombicosidodecahedralPrism,
        Shape4D.Shape4DType.TruncatedIcosidodecahedralPrism,
        Shape4D.Shape4DType.SnubCubicalPrism,
        Shape4D.Shape4DType.SnubDodecahedralPrism,
        Shape4D.Shape4DType.TriangularPrismPrism,
        Shape4D.Shape4DType.PentagonalPrismPrism,
        Shape4D.Shape4DType.HexagonalPrismPrism,
        Shape4D.Shape4DType.OctagonalPrismPrism,
        Shape4D.Shape4DType.TriangularAntiprismPrism,
        Shape4D.Shape4DType.PentagonalAntiprismPrism,
        Shape4D.Shape4DType.HexagonalAntiprismPrism,
        Shape4D.Shape4DType.HeptagonalAntiprismPrism,
        Shape4D.Shape4DType.OctagonalAntiprismPrism
    };

    /// <summary>
    /// Each row gives m01, m02, m03, m12, m13 and m23, then a mask. A4 is the chain 3-3-3, B4 is
    /// 4-3-3, F4 is 3-4-3 and H4 is 3-3-5. D4 sets m12 and m13 to 3 and m23 to 2, so node 1
    /// branches. A2 x A2 splits into pairs (0,1) and (2,3) with mask 0b0101. Most rows use mask 3,
    /// which sets the two lowest bits.
    /// </summary>
    private static readonly FiniteCoxeterPreset4D[] FiniteCoxeterPresets = new[]
    {
        FiniteCoxeterPreset4D.Free("Free Matrix", 3, 2, 2, 3, 2, 3, 3),
        FiniteCoxeterPreset4D.Diagram("A4", CoxeterDiagram4D.A4, 3, 2, 2, 3, 2, 3, 3),
        FiniteCoxeterPreset4D.Diagram("B4", CoxeterDiagram4D.B4, 4, 2, 2, 3, 2, 3, 3),
        FiniteCoxeterPreset4D.Diagram("F4", CoxeterDiagram4D.F4, 3, 2, 2, 4, 2, 3, 3),
        FiniteCoxeterPreset4D.Diagram("H4", CoxeterDiagram4D.H4, 3, 2, 2, 3, 2, 5, 3),
        FiniteCoxeterPreset4D.Diagram("D4", CoxeterDiagram4D.D4, 3, 2, 2, 3, 3, 2, 3),
        FiniteCoxeterPreset4D.Diagram("A2 x A2", CoxeterDiagram4D.A2xA2, 3, 2, 2, 2, 2, 3, 0b0101),
        FiniteCoxeterPreset4D.RegularStar("Icosahedral 120-Cell", Shape4D.Shape4DType.IcosahedralHundredTwentyCell),
        FiniteCoxeterPreset4D.RegularStar("Small Stellated 120-Cell", Shape4D.Shape4DType.SmallStellatedHundredTwentyCell),
        FiniteCoxeterPreset4D.RegularStar("Great 120-Cell", Shape4D.Shape4DType.GreatHundredTwentyCell),
        FiniteCoxeterPreset4D.RegularStar("Grand 120-Cell", Shape4D.Shape4DType.GrandHundredTwentyCell),
        FiniteCoxeterPreset4D.RegularStar("Great Stellated 120-Cell", Shape4D.Shape4DType.GreatStellatedHundredTwentyCell),
        FiniteCoxeterPreset4D.RegularStar("Grand Stellated 120-Cell", Shape4D.Shape4DType.GrandStellatedHundredTwentyCell),
        FiniteCoxeterPreset4D.RegularStar("Great Grand 120-Cell", Shape4D.Shape4DType.GreatGrandHundredTwentyCell),
        FiniteCoxeterPreset4D.RegularStar("Great Icosahedral 120-Cell", Shape4D.Shape4DType.GreatIcosahedralHundredTwentyCell),
        FiniteCoxeterPreset4D.RegularStar("Grand 600-Cell", Shape4D.Shape4DType.GrandSixHundredCell),
        FiniteCoxeterPreset4D.RegularStar("Great Grand Stellated 120-Cell", Shape4D.Shape4DType.GreatGrandStellatedHundredTwentyCell)
    };

    /// <summary>
    /// These dictionaries start empty here; each maps an integer mask to a topology id string for
    /// its group.
    /// </summary>
    private static readonly Dictionary<int, string> A4BoundedTopologyIdsByMask = new Dictionary<int, string>();
    private static readonly Dictionary<int, string> B4BoundedTopologyIdsByMask = new Dictionary<int, string>();
    private static readonly Dictionary<int, string> F4BoundedTopologyIdsByMask = new Dictionary<int, string>();
    private static readonly Dictionary<int, string> D4BoundedTopologyIdsByMask = new Dictionary<int, string>();
    /// <summary>
    /// Ordinal comparison matches keys by exact character codes, with no culture rules.
    /// </summary>
    private static readonly Dictionary<string, string> GeneralBranchTopologyIdsBySignatureAndMask =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Nine ids, in a fixed preference order.
    /// </summary>
    private static readonly string[] PreferredA4BoundedTopologyIds =
    {
        "5-cell",
        "rectified-5-cell",
        "truncated-5-cell",
        "bitruncated-5-cell",
        "runcinated-5-cell",
        "cantellated-5-cell",
        "runcitruncated-5-cell",
        "cantitruncated-5-cell",
        "omnitruncated-5-cell"
    };
    private static readonly string[] PreferredB4BoundedTopologyIds =
    {
        "tesseract",
        "16-cell",
        "truncated-16-cell",
        "rectified-tesseract",
        "bitruncated-tesseract",
        "runcinated-tesseract",
        "cantellated-tesseract",
        "runcitruncated-16-cell",
        "truncated-tesseract",
        "runcitruncated-tesseract",
        "cantitruncated-tesseract",
        "omnitruncated-tesseract"
    };
    private static readonly string[] PreferredF4BoundedTopologyIds =
    {
        "24-cell",
        "rectified-24-cell",
        "truncated-24-cell",
        "bitruncated-24-cell",
        "runcinated-24-cell",
        "cantellated-24-cell",
        "runcitruncated-24-cell",
        "cantitruncated-24-cell",
        "omnitruncated-24-cell",
        "snub-24-cell"
    };
    /// <summary>
    /// Holds the same ten ids in the same order as the F4 list.
    /// </summary>
    private static readonly string[] PreferredD4BoundedTopologyIds =
    {
        "24-cell",
        "rectified-24-cell",
        "truncated-24-cell",
        "bitruncated-24-cell",
        "runcinated-24-cell",
        "cantellated-24-cell",
        "runcitruncated-24-cell",
        "cantitruncated-24-cell",
        "omnitruncated-24-cell",
        "snub-24-cell"
    };
    /// <summary>
    /// Fifteen entries, which is the number of nonempty subsets of four nodes (2^4 − 1).
    /// </summary>
    private static readonly string[] PreferredH4BoundedTopologyIds =
    {
        "600-cell",
        "rectified-600-cell",
        "truncated-600-cell",
        "rectified-120-cell",
        "cantellated-600-cell",
        "bitruncated-120-cell",
        "cantitruncated-600-cell",
        "120-cell",
        "runcinated-120-cell",
        "cantellated-120-cell",
        "runcitruncated-600-cell",
        "truncated-120-cell",
        "runcitruncated-120-cell",
        "cantitruncated-120-cell",
        "omnitruncated-120-cell"
    };
    private static readonly string[] PreferredGeneralBranchBoundedTopologyIds = BuildPreferredGeneralBranchBoundedTopologyIds();
    private static readonly Shape4D.Shape4DType[] PolytopeSliceSourceTypes = BuildPolytopeSliceSourceTypes();
    private static readonly HoneycombLattice4D[] HoneycombLattices = new[]
    {
        HoneycombLattice4D.Tesseractic,
        HoneycombLattice4D.SixteenCell,
        HoneycombLattice4D.TwentyFourCell
    };
    /// <summary>
    /// Five integer offsets, the same count as each honeycomb label array.
    /// </summary>
    private static readonly Vector4Int[] HoneycombOriginPresets = new[]
    {
        new Vector4Int(0, 0, 0, 0),
        new Vector4Int(1, 0, 0, 0),
        new Vector4Int(1, -1, 0, 0),
        new Vector4Int(2, -1, 1, 0),
        new Vector4Int(-1, 2, 1, 0)
    };
    private static readonly string[] HoneycombNeighborhoodPresetLabels = new[]
    {
        "Cell Focus",
        "Face Focus",
        "Edge Focus",
        "Vertex Focus",
        "Custom"
    };
    private static readonly string[] SdfFractalPresetLabels = { "Classic", "Spiral", "Crown" };
    private static readonly string[] SdfCsgPresetLabels = { "Sphere-Duo", "Box-Torus", "Cone-Halfspace" };
    private static readonly string[] HoneycombSlicePresetLabels = new[]
    {
        "Center Slice",
        "Offset Slice A",
        "Offset Slice B",
        "Outer Slice",
        "Custom"
    };
    /// <summary>
    /// A zonotope is the Minkowski sum of segments along its generators; these six 4D vectors serve
    /// as generators.
    /// </summary>
    private static readonly Vector4[] BoundedZonotopeBaseGenerators =
    {
        new Vector4(0.52f, 0.08f, -0.04f, 0.12f),
        new Vector4(-0.12f, 0.50f, 0.12f, 0.05f),
        new Vector4(0.08f, -0.10f, 0.54f, 0.12f),
        new Vector4(0.18f, 0.06f, -0.12f, 0.50f),
        new Vector4(0.22f, -0.16f, 0.18f, 0.20f),
        new Vector4(-0.20f, 0.18f, 0.14f, -0.18f)
    };
    private static readonly string[] SweepTubePathPresetLabels = { "Orbit Loop", "Figure-Eight", "Trefoil Sweep" };
    private static readonly string[] HalfspaceFamilyLabels = { "Axis Box", "Cross Polytope" };
    private static readonly string[] ConvexHullPresetLabels = { "Simplex", "Orthoplex", "Seed Cloud" };
    private static readonly string[] CustomPolyhedralConeFamilyLabels = { "Tetrahedron", "Icosahedron" };
    private static readonly string[] CustomPolyhedralPrismFamilyLabels = { "Tetrahedron", "Cube", "Dodecahedron" };
    private static readonly string[] CustomPolyhedralSuspensionFamilyLabels = { "Tetrahedron", "Dodecahedron" };
    private static readonly string[] CustomImportMeshModeLabels = { "Prism", "Cone", "Suspension", "Prism Slice", "Cone Slice", "Suspension Slice" };

    /// <summary>
    /// The private constructor forces construction through Free, Diagram or RegularStar, so kind
    /// always matches the factory that was used.
    /// </summary>
    private readonly struct FiniteCoxeterPreset4D
    {
        public readonly string label;
        public readonly FiniteCoxeterPresetKind4D kind;
        public readonly CoxeterDiagram4D diagram;
        public readonly Shape4D.Shape4DType regularStarShape;
        public readonly int m01;
        public readonly int m02;
        public readonly int m03;
        public readonly int m12;
        public readonly int m13;
        public readonly int m23;
        public readonly int defaultActiveNodeMask;

        private FiniteCoxeterPreset4D(
            string label,
            FiniteCoxeterPresetKind4D kind,
            CoxeterDiagram4D diagram,
            Shape4D.Shape4DType regularStarShape,
            int m01,
            int m02,
            int m03,
            int m12,
            int m13,
            int m23,
            int defaultActiveNodeMask)
        {
            // A null or whitespace label becomes "Free Matrix" for every kind, not only for Free
            // presets.
            this.label = string.IsNullOrWhiteSpace(label) ? "Free Matrix" : label;
            this.kind = kind;
            this.diagram = diagram;
            this.regularStarShape = regularStarShape;
            this.m01 = m01;
            this.m02 = m02;
            this.m03 = m03;
            this.m12 = m12;
            this.m13 = m13;
            this.m23 = m23;
            this.defaultActiveNodeMask = defaultActiveNodeMask;
        }

        /// <summary>
        /// Free presets store CoxeterDiagram4D.A4 and Shape4DType.Custom in the unused fields, so
        /// callers must check kind before they read diagram.
        /// </summary>
        public static FiniteCoxeterPreset4D Free(
            string label,
            int m01,
            int m02,
            int m03,
            int m12,
            int m13,
            int m23,
            int defaultActiveNodeMask)
        {
            return new FiniteCoxeterPreset4D(
                label,
                FiniteCoxeterPresetKind4D.FreeMatrix,
                CoxeterDiagram4D.A4,
                Shape4D.Shape4DType.Custom,
                m01,
                m02,
                m03,
                m12,
                m13,
                m23,
                defaultActiveNodeMask);
        }

        public static FiniteCoxeterPreset4D Diagram(
            string label,
            CoxeterDiagram4D diagram,
            int m01,
            int m02,
            int m03,
            int m12,
            int m13,
            int m23,
            int defaultActiveNodeMask)
        {
            return new FiniteCoxeterPreset4D(
                label,
                FiniteCoxeterPresetKind4D.Diagram,
                diagram,
                Shape4D.Shape4DType.Custom,
                m01,
                m02,
                m03,
                m12,
                m13,
                m23,
                defaultActiveNodeMask);
        }

        /// <summary>
        /// Every star preset gets the same matrix as the H4 row (3,2,2,3,2,5) and mask 15, which
        /// sets all four low bits; the shape field is what tells the presets apart.
        /// </summary>
        public static FiniteCoxeterPreset4D RegularStar(string label, Shape4D.Shape4DType regularStarShape)
        {
            return new FiniteCoxeterPreset4D(
                label,
                FiniteCoxeterPresetKind4D.RegularStar,
                CoxeterDiagram4D.A4,
                regularStarShape,
                3,
                2,
                2,
                3,
                2,
                5,
                15);
        }
    }

    /// <summary>
    /// Pairs a cell index with a float angle; the struct has no comparer of its own, so ordering is
    /// left to the caller.
    /// </summary>
    internal readonly struct DualFaceSortEntry
    {
        public readonly int cellIndex;
        public readonly float angle;

        public DualFaceSortEntry(int cellIndex, float angle)
        {
            this.cellIndex = cellIndex;
            this.angle = angle;
        }
    }

    internal readonly struct TriangleKey : IEquatable<TriangleKey>
    {
        private readonly int a;
        private readonly int b;
        private readonly int c;

        /// <summary>
        /// A three-step sorting network puts the indices in ascending order, so any permutation
        /// gives the same key. For example, (9,5,2) becomes (5,9,2), then (5,2,9), then (2,5,9).
        /// Repeated indices are kept, so (1,1,2) stays distinct from (1,2,2).
        /// </summary>
        public TriangleKey(int x, int y, int z)
        {
            if (x > y)
            {
                int t = x;
                x = y;
                y = t;
            }

            if (y > z)
            {
                int t = y;
                y = z;
                z = t;
            }

            if (x > y)
            {
                int t = x;
                x = y;
                y = t;
            }

            a = x;
            b = y;
            c = z;
        }

        public bool Equals(TriangleKey other)
        {
            return a == other.a && b == other.b && c == other.c;
        }

        public override bool Equals(object obj)
        {
            return obj is TriangleKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplication binds tighter than XOR, so each index is scaled by its own
                // constant before the three are combined; unchecked lets the products wrap on
                // overflow. Equal keys hold equal sorted fields and so get equal hashes.
                return a * 73856093 ^ b * 19349669 ^ c * 83492791;
            }
        }
    }

    private sealed class Vec4Comparer : IEqualityComparer<Vector4>
    {
        private const float Epsilon = 1e-3f;

        /// <summary>
        /// Two vectors count as equal when every component differs by less than 1e-3.
        /// </summary>
        public bool Equals(Vector4 a, Vector4 b)
        {
            return Mathf.Abs(a.x - b.x) < Epsilon &&
                   Mathf.Abs(a.y - b.y) < Epsilon &&
                   Mathf.Abs(a.z - b.z) < Epsilon &&
                   Mathf.Abs(a.w - b.w) < Epsilon;
        }

        public int GetHashCode(Vector4 value)
        {
            // Scales by 100 and rounds to the nearest integer, so 0.123 snaps to 12 and -0.456 to
            // -46 before the weighted XOR.
            int Snap(float component) => Mathf.RoundToInt(component * 100f);
            unchecked
            {
                return Snap(value.x) * 73856093 ^
                       Snap(value.y) * 19349669 ^
                       Snap(value.z) * 83492791 ^
                       Snap(value.w) * 39916801;
            }
        }
    }

    /// <summary>
    /// Records an edge between two vertices with a corner number at each end.
    /// </summary>
    private readonly struct SnubEdgeSpan
    {
        public readonly int startVertex;
        public readonly int endVertex;
        public readonly int startCorner;
        public readonly int endCorner;

        public SnubEdgeSpan(int startVertex, int endVertex, int startCorner, int endCorner)
        {
            this.startVertex = startVertex;
            this.endVertex = endVertex;
            this.startCorner = startCorner;
            this.endCorner = endCorner;
        }

        /// <summary>
        /// Returns the corner stored for whichever endpoint matches; for example, span (4,7,0,2)
        /// gives 2 for vertex 7 and -1 for vertex 5. When start and end are the same vertex, the
        /// start corner is returned.
        /// </summary>
        public int CornerAt(int vertex)
        {
            if (vertex == startVertex)
                return startCorner;

            if (vertex == endVertex)
                return endCorner;

            return -1;
        }
    }
}
