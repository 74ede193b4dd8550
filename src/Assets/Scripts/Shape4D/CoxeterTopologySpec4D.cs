/*
 * Holds a fixed table of 4D polytope topology records, each with an id, display name, family
 * flags, Schläfli symbol, expected vertex/edge/face/cell counts, status, source note and an
 * optional runtime shape. TopologyCounts4D carries the four counts and uses -1 to mark a count as
 * unknown. CoxeterTopologySpec4D normalizes its inputs once in its constructor, and its fields are
 * readonly after that. CoxeterTopologyCatalog4D builds the table through Spec helpers during
 * static initialization. It then derives an ordinal id index and a runtime-shape index from that
 * table, and answers lookups and family counts from the same array.
 */
using System;
using System.Collections.Generic;

namespace Shape4D
{
    // Trusted Wythoff/Coxeter identities. These counts are intentionally decoupled
    // from a specific implementation status.
    public readonly struct TopologyCounts4D
    {
        /// <summary>
        /// Marks a missing count, but the Has* checks treat any negative value as unknown, not just
        /// this one.
        /// </summary>
        public const int Unknown = -1;

        /// <summary>
        /// Each count is either a real total of zero or more, or negative for unknown; e.g. the
        /// 5-cell row stores 5, 10, 10, 5.
        /// </summary>
        public readonly int vertices;
        public readonly int edges;
        public readonly int faces;
        public readonly int cells;

        /// <summary>
        /// Stores the counts as given with no range check, so passing -1 (or any negative number)
        /// marks that count unknown.
        /// </summary>
        public TopologyCounts4D(int vertices, int edges, int faces, int cells)
        {
            this.vertices = vertices;
            this.edges = edges;
            this.faces = faces;
            this.cells = cells;
        }

        /// <summary>
        /// Zero counts as known, so default(TopologyCounts4D), whose fields are all 0, reports
        /// HasAllCounts as true; use UnknownCounts when nothing is known.
        /// </summary>
        public bool HasVertexCount => vertices >= 0;
        public bool HasEdgeCount => edges >= 0;
        public bool HasFaceCount => faces >= 0;
        public bool HasCellCount => cells >= 0;
        /// <summary>
        /// True only when none of the four counts is negative.
        /// </summary>
        public bool HasAllCounts => HasVertexCount && HasEdgeCount && HasFaceCount && HasCellCount;

        /// <summary>
        /// Builds a new value with all four counts set to Unknown, so every Has* property returns
        /// false; the backlog and count-less Spec overloads use it.
        /// </summary>
        public static TopologyCounts4D UnknownCounts => new TopologyCounts4D(Unknown, Unknown, Unknown, Unknown);
    }

    /// <summary>
    /// One catalog row whose readonly fields are set once by the constructor, which never leaves
    /// id, displayName, schlafli or sourceNote null.
    /// </summary>
    public sealed class CoxeterTopologySpec4D
    {
        public readonly string id;
        public readonly string displayName;
        public readonly CoxeterTopologyFamily4D family;
        public readonly string schlafli;
        /// <summary>
        /// Reference totals for the shape; individual counts may be Unknown (-1), so check the Has*
        /// properties before comparing them.
        /// </summary>
        public readonly TopologyCounts4D expectedCounts;
        public readonly CoxeterImplementationStatus4D status;
        public readonly string sourceNote;
        /// <summary>
        /// The catalog indexes the spec by runtimeShape only when this is true; otherwise
        /// runtimeShape is not indexed and, if omitted, keeps its Custom default.
        /// </summary>
        public readonly bool hasRuntimeShape;
        public readonly Shape4DType runtimeShape;

        public CoxeterTopologySpec4D(
            string id,
            string displayName,
            CoxeterTopologyFamily4D family,
            string schlafli,
            TopologyCounts4D expectedCounts,
            CoxeterImplementationStatus4D status,
            string sourceNote,
            bool hasRuntimeShape = false,
            Shape4DType runtimeShape = Shape4DType.Custom)
        {
            // Rejects null, empty or whitespace-only ids because the id is the key of the
            // catalog's id index; e.g. "  " throws ArgumentException.
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("Topology id is required.", nameof(id));
            }

            this.id = id;
            // A blank displayName falls back to the id, so a spec built with id "5-cell" and a
            // null name shows "5-cell".
            this.displayName = string.IsNullOrWhiteSpace(displayName) ? id : displayName;
            this.family = family;
            // Null schlafli and sourceNote become empty strings, so readers need no null checks;
            // the non-regular rows in the catalog pass an empty symbol.
            this.schlafli = schlafli ?? string.Empty;
            this.expectedCounts = expectedCounts;
            this.status = status;
            this.sourceNote = sourceNote ?? string.Empty;
            this.hasRuntimeShape = hasRuntimeShape;
            this.runtimeShape = runtimeShape;
        }
    }

    /// <summary>
    /// Static registry whose data is fixed at type initialization and shared by all callers; no
    /// member changes it afterwards.
    /// </summary>
    public static class CoxeterTopologyCatalog4D
    {
        /// <summary>
        /// These strings become each spec's sourceNote, and each row picks the note that describes
        /// how its counts or runtime generator are backed; e.g. the H4 rows share
        /// H4CellIncidenceNote.
        /// </summary>
        private const string CountsFromSurvey = "Counts from the regular polychoron survey; runtime validation checks available ShapeModel4D topology.";
        private const string RuntimeApproximationNote = "Runtime generator exists, but exact Wythoff/Coxeter cell incidence remains pending.";
        private const string H4FaceIncidenceNote = "Runtime generator includes exact H4 coordinate, edge, and face incidence; full H4 cell incidence remains pending.";
        private const string H4CellIncidenceNote = "Runtime generator includes exact H4 coordinate, edge, face, and cell incidence.";
        private const string GrandAntiprismIncidenceNote = "Runtime generator uses the exact 600-cell ring-removal construction and validates vertex, edge, face, and cell incidence.";
        private const string RegularStarIncidenceNote = "Runtime generator includes exact regular-star vertex, edge, face, and cell incidence validated against the Schlaefli-Hess topology counts.";
        /// <summary>
        /// Attached only by the four-argument Spec overload, together with unknown counts and
        /// backlog status.
        /// </summary>
        private const string NeedsTrustedTopology = "Backlog entry requires trusted Wythoff/Coxeter topology data before runtime exposure.";

        /// <summary>
        /// Rows are grouped by symmetry family (5-cell, tesseract/16-cell, 24-cell, 600-/120-cell,
        /// then regular-star forms), and each uses the eight-argument Spec overload, so each has
        /// counts and a runtime shape. A repeated id or runtime shape leaves only the last such row
        /// in its index, while All still lists both. Runcitruncated 16-cell and tesseract share
        /// counts but differ in id and shape, so they don't collide. For a convex row, Euler's
        /// relation V−E+F−C = 0 is a quick check, e.g. tesseract 16−32+24−8 = 0.
        /// </summary>
        private static readonly CoxeterTopologySpec4D[] specs =
        {
            Spec("5-cell", "5-Cell", CoxeterTopologyFamily4D.RegularConvex | CoxeterTopologyFamily4D.UniformNonPrismatic, "{3,3,3}", new TopologyCounts4D(5, 10, 10, 5), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.FiveCell),
            Spec("rectified-5-cell", "Rectified 5-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(10, 30, 30, 10), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RectifiedFiveCell),
            Spec("truncated-5-cell", "Truncated 5-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(20, 40, 30, 10), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.TruncatedFiveCell),
            Spec("bitruncated-5-cell", "Bitruncated 5-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(30, 60, 40, 10), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.BitruncatedFiveCell),
            Spec("runcinated-5-cell", "Runcinated 5-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(20, 60, 70, 30), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RuncinatedFiveCell),
            Spec("cantellated-5-cell", "Cantellated 5-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(30, 90, 80, 20), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.CantellatedFiveCell),
            Spec("runcitruncated-5-cell", "Runcitruncated 5-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(60, 150, 120, 30), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RuncitruncatedFiveCell),
            Spec("cantitruncated-5-cell", "Cantitruncated 5-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(60, 120, 80, 20), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.CantitruncatedFiveCell),
            Spec("omnitruncated-5-cell", "Omnitruncated 5-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(120, 240, 150, 30), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.OmnitruncatedFiveCell),

            Spec("tesseract", "Tesseract", CoxeterTopologyFamily4D.RegularConvex | CoxeterTopologyFamily4D.UniformNonPrismatic, "{4,3,3}", new TopologyCounts4D(16, 32, 24, 8), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.Tesseract),
            Spec("16-cell", "16-Cell", CoxeterTopologyFamily4D.RegularConvex | CoxeterTopologyFamily4D.UniformNonPrismatic, "{3,3,4}", new TopologyCounts4D(8, 24, 32, 16), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.SixteenCell),
            Spec("truncated-16-cell", "Truncated 16-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(48, 120, 96, 24), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.TruncatedSixteenCell),
            Spec("rectified-tesseract", "Rectified Tesseract", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(32, 96, 88, 24), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RectifiedTesseract),
            Spec("bitruncated-tesseract", "Bitruncated Tesseract", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(96, 192, 120, 24), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.BitruncatedTesseract),
            Spec("runcinated-tesseract", "Runcinated Tesseract", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(64, 192, 208, 80), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RuncinatedTesseract),
            Spec("cantellated-tesseract", "Cantellated Tesseract", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(96, 288, 248, 56), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.CantellatedTesseract),
            Spec("runcitruncated-16-cell", "Runcitruncated 16-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(192, 480, 368, 80), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RuncitruncatedSixteenCell),
            Spec("truncated-tesseract", "Truncated Tesseract", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(64, 128, 88, 24), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.TruncatedTesseract),
            Spec("runcitruncated-tesseract", "Runcitruncated Tesseract", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(192, 480, 368, 80), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RuncitruncatedTesseract),
            Spec("cantitruncated-tesseract", "Cantitruncated Tesseract", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(192, 384, 248, 56), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.CantitruncatedTesseract),
            Spec("omnitruncated-tesseract", "Omnitruncated Tesseract", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(384, 768, 464, 80), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.OmnitruncatedTesseract),

            Spec("24-cell", "24-Cell", CoxeterTopologyFamily4D.RegularConvex | CoxeterTopologyFamily4D.UniformNonPrismatic, "{3,4,3}", new TopologyCounts4D(24, 96, 96, 24), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.TwentyFourCell),
            Spec("rectified-24-cell", "Rectified 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(96, 288, 240, 48), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RectifiedTwentyFourCell),
            Spec("bitruncated-24-cell", "Bitruncated 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(288, 576, 336, 48), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.BitruncatedTwentyFourCell),
            Spec("runcinated-24-cell", "Runcinated 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(144, 576, 672, 240), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RuncinatedTwentyFourCell),
            Spec("cantellated-24-cell", "Cantellated 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(288, 864, 720, 144), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.CantellatedTwentyFourCell),
            Spec("truncated-24-cell", "Truncated 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(192, 384, 240, 48), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.TruncatedTwentyFourCell),
            Spec("runcitruncated-24-cell", "Runcitruncated 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(576, 1440, 1104, 240), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.RuncitruncatedTwentyFourCell),
            Spec("cantitruncated-24-cell", "Cantitruncated 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(576, 1152, 720, 144), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.CantitruncatedTwentyFourCell),
            Spec("omnitruncated-24-cell", "Omnitruncated 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(1152, 2304, 1392, 240), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.OmnitruncatedTwentyFourCell),
            Spec("snub-24-cell", "Snub 24-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(96, 432, 480, 144), CoxeterImplementationStatus4D.RuntimeGenerated, CountsFromSurvey, Shape4DType.SnubTwentyFourCell),

            Spec("600-cell", "600-Cell", CoxeterTopologyFamily4D.RegularConvex | CoxeterTopologyFamily4D.UniformNonPrismatic, "{3,3,5}", new TopologyCounts4D(120, 720, 1200, 600), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.SixHundredCell),
            Spec("120-cell", "120-Cell", CoxeterTopologyFamily4D.RegularConvex | CoxeterTopologyFamily4D.UniformNonPrismatic, "{5,3,3}", new TopologyCounts4D(600, 1200, 720, 120), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.HundredTwentyCell),
            Spec("rectified-600-cell", "Rectified 600-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(720, 3600, 3600, 720), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.RectifiedSixHundredCell),
            Spec("truncated-600-cell", "Truncated 600-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(1440, 4320, 3600, 720), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.TruncatedSixHundredCell),
            Spec("rectified-120-cell", "Rectified 120-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(1200, 3600, 3120, 720), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.RectifiedHundredTwentyCell),
            Spec("cantellated-600-cell", "Cantellated 600-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(3600, 10800, 8640, 1440), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.CantellatedSixHundredCell),
            Spec("bitruncated-120-cell", "Bitruncated 120-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(3600, 7200, 4320, 720), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.BitruncatedHundredTwentyCell),
            Spec("cantitruncated-600-cell", "Cantitruncated 600-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(7200, 14400, 8640, 1440), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.CantitruncatedSixHundredCell),
            Spec("runcinated-120-cell", "Runcinated 120-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(2400, 7200, 7440, 2640), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.RuncinatedHundredTwentyCell),
            Spec("cantellated-120-cell", "Cantellated 120-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(3600, 10800, 9120, 1920), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.CantellatedHundredTwentyCell),
            Spec("runcitruncated-600-cell", "Runcitruncated 600-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(7200, 18000, 13440, 2640), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.RuncitruncatedSixHundredCell),
            Spec("truncated-120-cell", "Truncated 120-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(2400, 4800, 3120, 720), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.TruncatedHundredTwentyCell),
            Spec("runcitruncated-120-cell", "Runcitruncated 120-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(7200, 18000, 13440, 2640), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.RuncitruncatedHundredTwentyCell),
            Spec("cantitruncated-120-cell", "Cantitruncated 120-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(7200, 14400, 9120, 1920), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.CantitruncatedHundredTwentyCell),
            Spec("omnitruncated-120-cell", "Omnitruncated 120-Cell", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(14400, 28800, 17040, 2640), CoxeterImplementationStatus4D.RuntimeGenerated, H4CellIncidenceNote, Shape4DType.OmnitruncatedHundredTwentyCell),
            Spec("grand-antiprism", "Grand Antiprism", CoxeterTopologyFamily4D.UniformNonPrismatic, string.Empty, new TopologyCounts4D(100, 500, 720, 320), CoxeterImplementationStatus4D.RuntimeGenerated, GrandAntiprismIncidenceNote, Shape4DType.GrandAntiprism),

            Spec("icosahedral-120-cell", "Icosahedral 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{3,5,5/2}", new TopologyCounts4D(120, 720, 1200, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.IcosahedralHundredTwentyCell),
            Spec("small-stellated-120-cell", "Small Stellated 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{5/2,5,3}", new TopologyCounts4D(120, 1200, 720, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.SmallStellatedHundredTwentyCell),
            Spec("great-120-cell", "Great 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{5,5/2,5}", new TopologyCounts4D(120, 720, 720, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.GreatHundredTwentyCell),
            Spec("grand-120-cell", "Grand 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{5,3,5/2}", new TopologyCounts4D(120, 720, 720, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.GrandHundredTwentyCell),
            Spec("great-stellated-120-cell", "Great Stellated 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{5/2,3,5}", new TopologyCounts4D(120, 720, 720, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.GreatStellatedHundredTwentyCell),
            Spec("grand-stellated-120-cell", "Grand Stellated 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{5/2,5,5/2}", new TopologyCounts4D(120, 720, 720, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.GrandStellatedHundredTwentyCell),
            Spec("great-grand-120-cell", "Great Grand 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{5,5/2,3}", new TopologyCounts4D(120, 1200, 720, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.GreatGrandHundredTwentyCell),
            Spec("great-icosahedral-120-cell", "Great Icosahedral 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{3,5/2,5}", new TopologyCounts4D(120, 720, 1200, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.GreatIcosahedralHundredTwentyCell),
            Spec("grand-600-cell", "Grand 600-Cell", CoxeterTopologyFamily4D.RegularStar, "{3,3,5/2}", new TopologyCounts4D(120, 720, 1200, 600), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.GrandSixHundredCell),
            Spec("great-grand-stellated-120-cell", "Great Grand Stellated 120-Cell", CoxeterTopologyFamily4D.RegularStar, "{5/2,3,3}", new TopologyCounts4D(600, 1200, 720, 120), CoxeterImplementationStatus4D.RuntimeGenerated, RegularStarIncidenceNote, Shape4DType.GreatGrandStellatedHundredTwentyCell)
        };

        /// <summary>
        /// Static field initializers run in textual order, so specs is already filled when these
        /// three run; moving them above specs would make the builders read a null array and fail
        /// type initialization. AsReadOnly wraps the same array without copying, so All exposes the
        /// rows without letting callers replace them.
        /// </summary>
        private static readonly IReadOnlyList<CoxeterTopologySpec4D> allSpecs = Array.AsReadOnly(specs);
        private static readonly Dictionary<string, CoxeterTopologySpec4D> specById = BuildSpecLookup();
        private static readonly Dictionary<Shape4DType, CoxeterTopologySpec4D> specByRuntimeShape = BuildRuntimeShapeLookup();

        /// <summary>
        /// Order matches the specs declaration, so index 0 is the 5-cell row.
        /// </summary>
        public static IReadOnlyList<CoxeterTopologySpec4D> All => allSpecs;

        /// <summary>
        /// Matches ids exactly and case-sensitively through the ordinal comparer, so "5-Cell"
        /// misses while "5-cell" hits; returns false with spec null when nothing matches.
        /// </summary>
        public static bool TryGetById(string id, out CoxeterTopologySpec4D spec)
        {
            // Blank input is answered here because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key; whitespace ids can't be in the index anyway,
            // since the constructor rejects them.
            if (string.IsNullOrWhiteSpace(id))
            {
                spec = null;
                return false;
            }

            return specById.TryGetValue(id, out spec);
        }

        /// <summary>
        /// Only rows with hasRuntimeShape set are indexed, so a shape that no such row names yields
        /// false and a null spec.
        /// </summary>
        public static bool TryGetByRuntimeShape(Shape4DType shape, out CoxeterTopologySpec4D spec)
        {
            return specByRuntimeShape.TryGetValue(shape, out spec);
        }

        /// <summary>
        /// Counts rows whose family flags share at least one bit with the argument, so a combined
        /// mask counts each row once. E.g. the 5-cell row, tagged RegularConvex |
        /// UniformNonPrismatic, adds 1 for either flag or for both together, and passing 0 gives 0
        /// because x &amp; 0 is 0.
        /// </summary>
        public static int CountByFamily(CoxeterTopologyFamily4D family)
        {
            int count = 0;
            for (int i = 0; i < specs.Length; i++)
            {
                if ((specs[i].family & family) != 0)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Backlog form with unknown counts, BacklogRequiresStaticTopology status and the
        /// NeedsTrustedTopology note; hasRuntimeShape stays false, so the row can be found by id
        /// but not by runtime shape.
        /// </summary>
        private static CoxeterTopologySpec4D Spec(
            string id,
            string displayName,
            CoxeterTopologyFamily4D family,
            string schlafli)
        {
            return new CoxeterTopologySpec4D(
                id,
                displayName,
                family,
                schlafli,
                TopologyCounts4D.UnknownCounts,
                CoxeterImplementationStatus4D.BacklogRequiresStaticTopology,
                NeedsTrustedTopology);
        }

        /// <summary>
        /// For a row with a runtime generator but no reference totals: the given shape is indexed
        /// while expectedCounts stays all Unknown.
        /// </summary>
        private static CoxeterTopologySpec4D Spec(
            string id,
            string displayName,
            CoxeterTopologyFamily4D family,
            string schlafli,
            CoxeterImplementationStatus4D status,
            string sourceNote,
            Shape4DType runtimeShape)
        {
            return new CoxeterTopologySpec4D(id, displayName, family, schlafli, TopologyCounts4D.UnknownCounts, status, sourceNote, true, runtimeShape);
        }

        /// <summary>
        /// Full form with reference counts plus a runtime shape, which the shape index picks up
        /// because hasRuntimeShape is passed as true.
        /// </summary>
        private static CoxeterTopologySpec4D Spec(
            string id,
            string displayName,
            CoxeterTopologyFamily4D family,
            string schlafli,
            TopologyCounts4D expectedCounts,
            CoxeterImplementationStatus4D status,
            string sourceNote,
            Shape4DType runtimeShape)
        {
            return new CoxeterTopologySpec4D(id, displayName, family, schlafli, expectedCounts, status, sourceNote, true, runtimeShape);
        }

        /// <summary>
        /// Uses an ordinal comparer, so keys match character for character with no culture or case
        /// folding; assigning through the indexer means a duplicate id overwrites the earlier row
        /// instead of throwing as Add would.
        /// </summary>
        private static Dictionary<string, CoxeterTopologySpec4D> BuildSpecLookup()
        {
            Dictionary<string, CoxeterTopologySpec4D> lookup = new Dictionary<string, CoxeterTopologySpec4D>(StringComparer.Ordinal);
            for (int i = 0; i < specs.Length; i++)
            {
                lookup[specs[i].id] = specs[i];
            }

            return lookup;
        }

        /// <summary>
        /// Assignment keeps the last row for a repeated shape, and rows with hasRuntimeShape false
        /// are skipped, so their default Custom value never enters the index.
        /// </summary>
        private static Dictionary<Shape4DType, CoxeterTopologySpec4D> BuildRuntimeShapeLookup()
        {
            Dictionary<Shape4DType, CoxeterTopologySpec4D> lookup = new Dictionary<Shape4DType, CoxeterTopologySpec4D>();
            for (int i = 0; i < specs.Length; i++)
            {
                if (specs[i].hasRuntimeShape)
                {
                    lookup[specs[i].runtimeShape] = specs[i];
                }
            }

            return lookup;
        }
    }
}
