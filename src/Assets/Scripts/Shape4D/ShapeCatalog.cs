/*
 * Holds a fixed, hand-written table of 4D shapes and answers lookups against it. Each row pairs a
 * Shape4DType value with a display name, a category, a one-line description, uppercase tags and,
 * for some rows, an explicit truth status. Every per-shape query goes through the linear scan in
 * TryGetEntry. ContainsShape, GetTruthStatus and GetDisplayName wrap that scan and add their own
 * fallbacks for shapes with no row: false, BACKLOG, or the enum identifier. Entries gives callers
 * a copy of the table in declaration order, and GetCategoryTitle maps a category to a heading
 * without touching the table. No other state is kept and no setup call is needed before use.
 */
namespace Shape4D
{
    /// <summary>
    /// Static with a static readonly table, so the table is built by the type's static initialiser
    /// before first use and is shared by every caller. In this table, the BOUNDED and PREVIEW tags
    /// match the truth status passed to the same row. Both are typed separately in the row, so
    /// changing one leaves the other unchanged.
    /// </summary>
    public static class ShapeCatalog
    {
        /// <summary>
        /// Rows keep their declaration order, and lookups scan from the top. If a shape were listed
        /// twice, TryGetEntry would only ever return the earlier row, while Entries would still
        /// expose both. Categories do not form contiguous runs: the Hopf Fibration topology row
        /// sits between starter rows, and tesseract-shell rows are interleaved with polytope rows.
        /// Any grouping by category has to filter the rows rather than slice them. readonly fixes
        /// only the array reference; the array's slots are protected only because no member hands
        /// out this array itself.
        /// </summary>
        private static readonly ShapeCatalogEntry[] entries = new ShapeCatalogEntry[]
        {
            new ShapeCatalogEntry(Shape4DType.Tesseract, "Tesseract", ShapeCatalogCategory.Starter, "Classic 4D cube reference with clear axes.", new[]{"START", "CORE"}),
            new ShapeCatalogEntry(Shape4DType.CliffordTorus, "Clifford Torus", ShapeCatalogCategory.Starter, "Smooth toroidal loop for continuous motion.", new[]{"START", "CONTINUOUS"}),
            new ShapeCatalogEntry(Shape4DType.HopfFibration, "Hopf Fibration", ShapeCatalogCategory.Topology, "Linked fibers that show 4D structure well.", new[]{"TOPOLOGY", "FIBER"}),
            new ShapeCatalogEntry(Shape4DType.Duocylinder, "Duocylinder", ShapeCatalogCategory.Starter, "Continuous surface with readable 4D rotation.", new[]{"START", "SURFACE"}),
            new ShapeCatalogEntry(Shape4DType.FiveCell, "5-Cell", ShapeCatalogCategory.Polytopes, "Simplex polytope, compact and clean.", new[]{"POLYTOPE"}),
            new ShapeCatalogEntry(Shape4DType.RectifiedFiveCell, "Rectified 5-Cell", ShapeCatalogCategory.Polytopes, "Exact 5-cell edge-midpoint polychoron with tetrahedral and octahedral cells.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedFiveCell, "Truncated 5-Cell", ShapeCatalogCategory.Polytopes, "Exact truncated simplex with tetrahedral and truncated-tetrahedral cells.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.BitruncatedFiveCell, "Bitruncated 5-Cell", ShapeCatalogCategory.Polytopes, "Permutation-generated A4 uniform polychoron with triangle and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.RuncinatedFiveCell, "Runcinated 5-Cell", ShapeCatalogCategory.Polytopes, "Exact A4 runcination with triangular and square faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.CantellatedFiveCell, "Cantellated 5-Cell", ShapeCatalogCategory.Polytopes, "Exact A4 cantellation with octahedral, cuboctahedral, and prismatic structure.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedFiveCell, "Runcitruncated 5-Cell", ShapeCatalogCategory.Polytopes, "Exact A4 runcitruncation with triangle, square, and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedFiveCell, "Cantitruncated 5-Cell", ShapeCatalogCategory.Polytopes, "Exact A4 cantitruncation with triangle, square, and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.OmnitruncatedFiveCell, "Omnitruncated 5-Cell", ShapeCatalogCategory.Polytopes, "Full A4 omnitruncation with square and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.SixteenCell, "16-Cell", ShapeCatalogCategory.Polytopes, "Cross-polytope with sharp symmetric structure.", new[]{"POLYTOPE"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedSixteenCell, "Truncated 16-Cell", ShapeCatalogCategory.Polytopes, "Exact B4 truncation with triangle and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.RectifiedTesseract, "Rectified Tesseract", ShapeCatalogCategory.Polytopes, "Exact tesseract edge-midpoint polychoron with triangle and square faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.RectifiedTesseractTriangleShell, "Rectified Tesseract Triangle Shell", ShapeCatalogCategory.TesseractShells, "Triangle-only shell of the rectified tesseract with square connector faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.RectifiedTesseractSquareShell, "Rectified Tesseract Square Shell", ShapeCatalogCategory.TesseractShells, "Square-only shell of the rectified tesseract with triangular spike faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.BitruncatedTesseract, "Bitruncated Tesseract", ShapeCatalogCategory.Polytopes, "Exact B4 bitruncation with triangle, square, and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.BitruncatedTesseractTriangleShell, "Bitruncated Tesseract Triangle Shell", ShapeCatalogCategory.TesseractShells, "Triangle-only shell of the bitruncated tesseract with square and hexagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.BitruncatedTesseractSquareShell, "Bitruncated Tesseract Square Shell", ShapeCatalogCategory.TesseractShells, "Square-only shell of the bitruncated tesseract with triangle and hexagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.BitruncatedTesseractHexagonShell, "Bitruncated Tesseract Hexagon Shell", ShapeCatalogCategory.TesseractShells, "Hexagon-only shell of the bitruncated tesseract with triangle and square faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.RuncinatedTesseract, "Runcinated Tesseract", ShapeCatalogCategory.Polytopes, "Exact B4 runcination with triangle and square faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.RuncinatedTesseractTriangleShell, "Runcinated Tesseract Triangle Shell", ShapeCatalogCategory.TesseractShells, "Triangle-heavy shell of the runcinated tesseract with square connector faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.RuncinatedTesseractSquareShell, "Runcinated Tesseract Square Shell", ShapeCatalogCategory.TesseractShells, "Square-only shell of the runcinated tesseract with the triangular face family removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.CantellatedTesseract, "Cantellated Tesseract", ShapeCatalogCategory.Polytopes, "Exact B4 cantellation with count-validated triangle and square faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.CantellatedTesseractTriangleShell, "Cantellated Tesseract Triangle Shell", ShapeCatalogCategory.TesseractShells, "Triangle-heavy shell of the cantellated tesseract with square connector faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.CantellatedTesseractSquareShell, "Cantellated Tesseract Square Shell", ShapeCatalogCategory.TesseractShells, "Square-only shell of the cantellated tesseract with the triangular face family removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedSixteenCell, "Runcitruncated 16-Cell", ShapeCatalogCategory.Polytopes, "Exact B4 runcitruncation with triangle, square, and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.TwentyFourCell, "24-Cell", ShapeCatalogCategory.Polytopes, "Self-dual 4D regular polytope.", new[]{"POLYTOPE", "REGULAR"}),
            new ShapeCatalogEntry(Shape4DType.RectifiedTwentyFourCell, "Rectified 24-Cell", ShapeCatalogCategory.Polytopes, "Exact F4 rectification with triangle and square faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.BitruncatedTwentyFourCell, "Bitruncated 24-Cell", ShapeCatalogCategory.Polytopes, "Exact F4 bitruncation with triangle and octagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.RuncinatedTwentyFourCell, "Runcinated 24-Cell", ShapeCatalogCategory.Polytopes, "Exact F4 runcination with boundary-filtered triangle and square faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.CantellatedTwentyFourCell, "Cantellated 24-Cell", ShapeCatalogCategory.Polytopes, "Exact F4 cantellation with triangle and square faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedTwentyFourCell, "Truncated 24-Cell", ShapeCatalogCategory.Polytopes, "Exact F4 truncation with square and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedTwentyFourCell, "Runcitruncated 24-Cell", ShapeCatalogCategory.Polytopes, "Exact F4 runcitruncation with triangle, square, and hexagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedTwentyFourCell, "Cantitruncated 24-Cell", ShapeCatalogCategory.Polytopes, "Exact F4 cantitruncation with triangle, square, hexagon, and octagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.OmnitruncatedTwentyFourCell, "Omnitruncated 24-Cell", ShapeCatalogCategory.Polytopes, "Full F4 omnitruncation with square, hexagon, and octagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.SnubTwentyFourCell, "Snub 24-Cell", ShapeCatalogCategory.Polytopes, "Exact even-permutation snub 24-cell with triangular faces.", new[]{"POLYTOPE", "SNUB"}),
            new ShapeCatalogEntry(Shape4DType.HundredTwentyCell, "120-Cell", ShapeCatalogCategory.Polytopes, "Large dodecahedral 4D regular polytope.", new[]{"POLYTOPE", "PREMIUM"}),
            new ShapeCatalogEntry(Shape4DType.SixHundredCell, "600-Cell", ShapeCatalogCategory.Polytopes, "Dense tetrahedral 4D regular polytope.", new[]{"POLYTOPE", "PREMIUM"}),
            new ShapeCatalogEntry(Shape4DType.RectifiedSixHundredCell, "Rectified 600-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 720 vertices, 3600 edges, and 3600 triangular faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedSixHundredCell, "Truncated 600-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 1440 vertices, 4320 edges, 2400 triangles, and 1200 hexagons.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.RectifiedHundredTwentyCell, "Rectified 120-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 1200 vertices, 3600 edges, 2400 triangles, and 720 pentagons.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.CantellatedSixHundredCell, "Cantellated 600-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 3600 vertices, 10800 edges, and triangle/square/pentagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.BitruncatedHundredTwentyCell, "Bitruncated 120-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 3600 vertices, 7200 edges, and triangle/pentagon/hexagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedSixHundredCell, "Cantitruncated 600-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 7200 vertices, 14400 edges, and square/pentagon/hexagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.RuncinatedHundredTwentyCell, "Runcinated 120-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 2400 vertices, 7200 edges, and triangle/square/pentagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.CantellatedHundredTwentyCell, "Cantellated 120-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 3600 vertices, 10800 edges, and triangle/square/pentagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedSixHundredCell, "Runcitruncated 600-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 7200 vertices, 18000 edges, and triangle/square/pentagon/hexagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedHundredTwentyCell, "Truncated 120-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 2400 vertices, 4800 edges, 2400 triangles, and 720 decagons.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedHundredTwentyCell, "Runcitruncated 120-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 7200 vertices, 18000 edges, and triangle/square/decagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedHundredTwentyCell, "Cantitruncated 120-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 7200 vertices, 14400 edges, and triangle/square/hexagon/decagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.OmnitruncatedHundredTwentyCell, "Omnitruncated 120-Cell", ShapeCatalogCategory.Polytopes, "Exact H4 coordinates with 14400 vertices, 28800 edges, and square/hexagon/decagon faces.", new[]{"POLYTOPE","H4"}),
            new ShapeCatalogEntry(Shape4DType.IcosahedralHundredTwentyCell, "Icosahedral 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with triangular faces and icosahedral cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.SmallStellatedHundredTwentyCell, "Small Stellated 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with stellated pentagonal faces and 120 cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GreatHundredTwentyCell, "Great 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with 720 pentagonal faces and 120 cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GrandHundredTwentyCell, "Grand 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with 720 pentagonal faces and 120 dodecahedral cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GreatStellatedHundredTwentyCell, "Great Stellated 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with 720 stellated faces and 120 cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GrandStellatedHundredTwentyCell, "Grand Stellated 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with 720 stellated faces and 120 cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GreatGrandHundredTwentyCell, "Great Grand 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with 1200 edges, 720 faces, and 120 cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GreatIcosahedralHundredTwentyCell, "Great Icosahedral 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with triangular faces and great-icosahedral cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GrandSixHundredCell, "Grand 600-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence with triangular faces and 600 tetrahedral cells.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GreatGrandStellatedHundredTwentyCell, "Great Grand Stellated 120-Cell", ShapeCatalogCategory.RegularStars, "Exact regular-star incidence on the 120-cell vertex arrangement.", new[]{"POLYTOPE","STAR"}),
            new ShapeCatalogEntry(Shape4DType.GrandAntiprism, "Grand Antiprism", ShapeCatalogCategory.Polytopes, "Advanced antiprism family with dense 4D symmetry.", new[]{"ADVANCED", "ANTIPRISM"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedTesseract, "Truncated Tesseract", ShapeCatalogCategory.Polytopes, "Exact B4 truncation with triangle and octagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedTesseractTriangleShell, "Truncated Tesseract Triangle Shell", ShapeCatalogCategory.TesseractShells, "Triangle-only shell of the truncated tesseract with the octagon connector faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedTesseractOctagonShell, "Truncated Tesseract Octagon Shell", ShapeCatalogCategory.TesseractShells, "Octagon-only shell of the truncated tesseract with the triangle face family removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedTesseract, "Runcitruncated Tesseract", ShapeCatalogCategory.Polytopes, "Exact B4 runcitruncation with triangle, square, and octagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedTesseractTriangleShell, "Runcitruncated Tesseract Triangle Shell", ShapeCatalogCategory.TesseractShells, "Triangle-only shell of the runcitruncated tesseract with square and octagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedTesseractSquareShell, "Runcitruncated Tesseract Square Shell", ShapeCatalogCategory.TesseractShells, "Square-only shell of the runcitruncated tesseract with triangle and octagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.RuncitruncatedTesseractOctagonShell, "Runcitruncated Tesseract Octagon Shell", ShapeCatalogCategory.TesseractShells, "Octagon-only shell of the runcitruncated tesseract with triangle and square faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedTesseract, "Cantitruncated Tesseract", ShapeCatalogCategory.Polytopes, "Exact B4 cantitruncation with triangle, square, hexagon, and octagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedTesseractTriangleShell, "Cantitruncated Tesseract Triangle Shell", ShapeCatalogCategory.TesseractShells, "Triangle-only shell of the cantitruncated tesseract with square, hexagon, and octagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedTesseractSquareShell, "Cantitruncated Tesseract Square Shell", ShapeCatalogCategory.TesseractShells, "Square-only shell of the cantitruncated tesseract with triangle, hexagon, and octagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedTesseractHexagonShell, "Cantitruncated Tesseract Hexagon Shell", ShapeCatalogCategory.TesseractShells, "Hexagon-only shell of the cantitruncated tesseract with triangle, square, and octagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.CantitruncatedTesseractOctagonShell, "Cantitruncated Tesseract Octagon Shell", ShapeCatalogCategory.TesseractShells, "Octagon-only shell of the cantitruncated tesseract with triangle, square, and hexagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.OmnitruncatedTesseract, "Omnitruncated Tesseract", ShapeCatalogCategory.Polytopes, "Full B4 omnitruncation with square, hexagon, and octagon faces.", new[]{"POLYTOPE", "COXETER"}),
            new ShapeCatalogEntry(Shape4DType.OmnitruncatedTesseractSquareShell, "Omnitruncated Tesseract Square Shell", ShapeCatalogCategory.TesseractShells, "Square-only shell of the omnitruncated tesseract with hexagon and octagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.OmnitruncatedTesseractHexagonShell, "Omnitruncated Tesseract Hexagon Shell", ShapeCatalogCategory.TesseractShells, "Hexagon-only shell of the omnitruncated tesseract with square and octagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.OmnitruncatedTesseractOctagonShell, "Omnitruncated Tesseract Octagon Shell", ShapeCatalogCategory.TesseractShells, "Octagon-only shell of the omnitruncated tesseract with square and hexagon faces removed.", new[]{"POLYTOPE", "COXETER", "SHELL"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism3x3, "3-3 Duoprism", ShapeCatalogCategory.Prismatic, "Product of two triangles; compact first duoprism.", new[]{"PRISMATIC", "GENERATOR"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism3x5, "3-5 Duoprism", ShapeCatalogCategory.Prismatic, "Triangular-pentagonal product with readable cells.", new[]{"PRISMATIC", "GENERATOR"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism4x4, "4-4 Duoprism", ShapeCatalogCategory.Prismatic, "Square-square product; the duoprism view of a tesseract.", new[]{"PRISMATIC", "GENERATOR"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism4x6, "4-6 Duoprism", ShapeCatalogCategory.Prismatic, "Square-hexagon bridge from tesseract-like products.", new[]{"PRISMATIC", "GENERATOR"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism5x5, "5-5 Duoprism", ShapeCatalogCategory.Prismatic, "Balanced pentagonal duoprism with clear symmetry.", new[]{"PRISMATIC", "GENERATOR"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism5x8, "5-8 Duoprism", ShapeCatalogCategory.Prismatic, "Pentagon-octagon product with an asymmetric rhythm.", new[]{"PRISMATIC", "GENERATOR"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism6x8, "6-8 Duoprism", ShapeCatalogCategory.Prismatic, "Denser polygon-product shape for advanced viewing.", new[]{"PRISMATIC", "DENSE"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism7x9, "7-9 Duoprism", ShapeCatalogCategory.Prismatic, "Dense odd-sided polygon product for advanced viewing.", new[]{"PRISMATIC", "DENSE"}),
            new ShapeCatalogEntry(Shape4DType.Duoprism8x8, "8-8 Duoprism", ShapeCatalogCategory.Prismatic, "Dense equal-sided duoprism for completionist study.", new[]{"PRISMATIC", "DENSE"}),
            new ShapeCatalogEntry(Shape4DType.DuoprismCustom, "Custom Duoprism", ShapeCatalogCategory.Prismatic, "Parametric polygon product controlled by p and q.", new[]{"PRISMATIC", "PARAMETRIC"}),
            new ShapeCatalogEntry(Shape4DType.TetrahedralPrism, "Tetrahedral Prism", ShapeCatalogCategory.Prismatic, "Tetrahedron extruded through the fourth axis.", new[]{"PRISMATIC", "3D PRISM"}),
            new ShapeCatalogEntry(Shape4DType.CubicPrism, "Cubic Prism", ShapeCatalogCategory.Prismatic, "Cube extruded through the fourth axis; the prism view of a tesseract.", new[]{"PRISMATIC", "3D PRISM"}),
            new ShapeCatalogEntry(Shape4DType.OctahedralPrism, "Octahedral Prism", ShapeCatalogCategory.Prismatic, "Octahedron extruded through the fourth axis.", new[]{"PRISMATIC", "3D PRISM"}),
            new ShapeCatalogEntry(Shape4DType.DodecahedralPrism, "Dodecahedral Prism", ShapeCatalogCategory.Prismatic, "Dodecahedron extruded through the fourth axis.", new[]{"PRISMATIC", "3D PRISM"}),
            new ShapeCatalogEntry(Shape4DType.IcosahedralPrism, "Icosahedral Prism", ShapeCatalogCategory.Prismatic, "Icosahedron extruded through the fourth axis.", new[]{"PRISMATIC", "3D PRISM"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedTetrahedralPrism, "Truncated Tetrahedral Prism", ShapeCatalogCategory.Prismatic, "Truncated tetrahedron extruded as a 4D prism.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.CuboctahedralPrism, "Cuboctahedral Prism", ShapeCatalogCategory.Prismatic, "Rectified cube/octahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedCubicalPrism, "Truncated Cubical Prism", ShapeCatalogCategory.Prismatic, "Truncated cube base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedOctahedralPrism, "Truncated Octahedral Prism", ShapeCatalogCategory.Prismatic, "Truncated octahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.RhombicuboctahedralPrism, "Rhombicuboctahedral Prism", ShapeCatalogCategory.Prismatic, "Rectified cuboctahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedCuboctahedralPrism, "Truncated Cuboctahedral Prism", ShapeCatalogCategory.Prismatic, "Truncated cuboctahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.IcosidodecahedralPrism, "Icosidodecahedral Prism", ShapeCatalogCategory.Prismatic, "Rectified icosahedron/dodecahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedDodecahedralPrism, "Truncated Dodecahedral Prism", ShapeCatalogCategory.Prismatic, "Truncated dodecahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedIcosahedralPrism, "Truncated Icosahedral Prism", ShapeCatalogCategory.Prismatic, "Truncated icosahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.RhombicosidodecahedralPrism, "Rhombicosidodecahedral Prism", ShapeCatalogCategory.Prismatic, "Rectified icosidodecahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.TruncatedIcosidodecahedralPrism, "Truncated Icosidodecahedral Prism", ShapeCatalogCategory.Prismatic, "Truncated icosidodecahedron base extruded through W.", new[]{"PRISMATIC", "ARCHIMEDEAN"}),
            new ShapeCatalogEntry(Shape4DType.SnubCubicalPrism, "Snub Cubical Prism", ShapeCatalogCategory.Prismatic, "Chiral snub cube base extruded through W.", new[]{"PRISMATIC", "SNUB"}),
            new ShapeCatalogEntry(Shape4DType.SnubDodecahedralPrism, "Snub Dodecahedral Prism", ShapeCatalogCategory.Prismatic, "Chiral snub dodecahedron base extruded through W.", new[]{"PRISMATIC", "SNUB"}),
            new ShapeCatalogEntry(Shape4DType.TriangularPrismPrism, "Triangular Prism-Prism", ShapeCatalogCategory.Procedural, "Triangular prism extruded through the fourth axis.", new[]{"GENERATOR", "PRISM-PRISM"}),
            new ShapeCatalogEntry(Shape4DType.PentagonalPrismPrism, "Pentagonal Prism-Prism", ShapeCatalogCategory.Procedural, "Pentagonal prism extruded through the fourth axis.", new[]{"GENERATOR", "PRISM-PRISM"}),
            new ShapeCatalogEntry(Shape4DType.HexagonalPrismPrism, "Hexagonal Prism-Prism", ShapeCatalogCategory.Procedural, "Hexagonal prism extruded through the fourth axis.", new[]{"GENERATOR", "PRISM-PRISM"}),
            new ShapeCatalogEntry(Shape4DType.OctagonalPrismPrism, "Octagonal Prism-Prism", ShapeCatalogCategory.Procedural, "Octagonal prism extruded through the fourth axis.", new[]{"GENERATOR", "PRISM-PRISM"}),
            new ShapeCatalogEntry(Shape4DType.TriangularAntiprismPrism, "Triangular Antiprism-Prism", ShapeCatalogCategory.Procedural, "Triangular antiprism extruded through the fourth axis.", new[]{"GENERATOR", "ANTIPRISM"}),
            new ShapeCatalogEntry(Shape4DType.PentagonalAntiprismPrism, "Pentagonal Antiprism-Prism", ShapeCatalogCategory.Procedural, "Pentagonal antiprism extruded through the fourth axis.", new[]{"GENERATOR", "ANTIPRISM"}),
            new ShapeCatalogEntry(Shape4DType.HexagonalAntiprismPrism, "Hexagonal Antiprism-Prism", ShapeCatalogCategory.Procedural, "Hexagonal antiprism extruded through the fourth axis.", new[]{"GENERATOR", "ANTIPRISM"}),
            new ShapeCatalogEntry(Shape4DType.HeptagonalAntiprismPrism, "Heptagonal Antiprism-Prism", ShapeCatalogCategory.Procedural, "Heptagonal antiprism extruded through the fourth axis.", new[]{"GENERATOR", "ANTIPRISM"}),
            new ShapeCatalogEntry(Shape4DType.OctagonalAntiprismPrism, "Octagonal Antiprism-Prism", ShapeCatalogCategory.Procedural, "Octagonal antiprism extruded through the fourth axis.", new[]{"GENERATOR", "ANTIPRISM"}),
            new ShapeCatalogEntry(Shape4DType.TetrahedralCone, "Tetrahedral Cone", ShapeCatalogCategory.Procedural, "4D cone over a tetrahedral base.", new[]{"GENERATOR", "CONE"}),
            new ShapeCatalogEntry(Shape4DType.IcosahedralCone, "Icosahedral Cone", ShapeCatalogCategory.Procedural, "4D cone over an icosahedral base.", new[]{"GENERATOR", "CONE"}),
            new ShapeCatalogEntry(Shape4DType.TetrahedralBipyramid, "Tetrahedral Bipyramid", ShapeCatalogCategory.Procedural, "Suspension over a tetrahedron with two 4D apices.", new[]{"GENERATOR", "SUSPENSION"}),
            new ShapeCatalogEntry(Shape4DType.DodecahedralBipyramid, "Dodecahedral Bipyramid", ShapeCatalogCategory.Procedural, "Suspension over a dodecahedron with two 4D apices.", new[]{"GENERATOR", "SUSPENSION"}),
            new ShapeCatalogEntry(Shape4DType.CustomPolyhedralPrism4D, "Custom Polyhedral Prism", ShapeCatalogCategory.Procedural, "Bounded prism authoring over tetrahedral, cubic, and dodecahedral bases with editable base scale and W length.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "PRISM", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.CustomPolyhedralCone4D, "Custom Polyhedral Cone", ShapeCatalogCategory.Procedural, "Bounded cone authoring over tetrahedral and icosahedral bases with editable base scale and W height.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "CONE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.CustomPolyhedralSuspension4D, "Custom Polyhedral Suspension", ShapeCatalogCategory.Procedural, "Bounded suspension authoring over tetrahedral and dodecahedral bases with editable base scale and W height.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "SUSPENSION", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.Zonotope4D, "4D Zonotope", ShapeCatalogCategory.Procedural, "Bounded zonotope authoring over 4-6 skew segment generators with editable spread and W shear.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "ZONOTOPE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SweepTube4D, "4D Sweep Tube", ShapeCatalogCategory.Procedural, "Bounded closed 4D sweep tube with editable path preset, segment density, radius, and W warp.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "SWEEP", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.D4VoronoiCell, "D4 Voronoi Cell", ShapeCatalogCategory.Procedural, "Exact D4 lattice Voronoi cell represented by the 24-cell.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "LATTICE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.D4DelaunayCell, "D4 Delaunay Cell", ShapeCatalogCategory.Procedural, "D4 lattice Delaunay-cell preview represented by a 16-cell.", ShapeCatalogTruthStatus4D.PREVIEW, new[]{"GENERATOR", "LATTICE", "PREVIEW"}),
            new ShapeCatalogEntry(Shape4DType.ConvexHull4D, "4D Convex Hull", ShapeCatalogCategory.Procedural, "Bounded convex-hull authoring over preset 4D point clouds with editable spread and W stretch.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "HULL", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.HalfspaceIntersection4D, "4D Halfspace Intersection", ShapeCatalogCategory.Procedural, "Bounded halfspace authoring over box and cross-polytope families with editable support offset and skew.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "HALFSPACE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.CoxeterWythoffCustom, "Finite Coxeter/Wythoff", ShapeCatalogCategory.Procedural, "Bounded finite-matrix Coxeter/Wythoff authoring over unified rank-4 presets and editable bond orders, with validated H4 and regular-star overlays where proven.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "COXETER", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.CoxeterWythoffCustomSlice4D, "Finite Coxeter Slice", ShapeCatalogCategory.Procedural, "Bounded fixed-W cross-section extracted from the unified finite-matrix Coxeter/Wythoff generator, with validated H4 and regular-star overlays where proven.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "COXETER", "SLICE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.PolytopeSlice4D, "4D Polytope Slice", ShapeCatalogCategory.Procedural, "Bounded fixed-W cross-section contours extracted from a 4D polytope model.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"GENERATOR", "SLICE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.TesseracticHoneycombChunk, "Tesseractic Honeycomb Chunk", ShapeCatalogCategory.Honeycombs, "Finite grid chunk of tesseractic 4D cells.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"HONEYCOMB", "CHUNK", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SixteenCellHoneycombPreview, "16-Cell Honeycomb Preview", ShapeCatalogCategory.Honeycombs, "Exact finite D4-lattice chunk with shared 16-cell incidence.", ShapeCatalogTruthStatus4D.PREVIEW, new[]{"HONEYCOMB", "PREVIEW"}),
            new ShapeCatalogEntry(Shape4DType.TwentyFourCellHoneycombPreview, "24-Cell Honeycomb Preview", ShapeCatalogCategory.Honeycombs, "Exact finite D4 Voronoi chunk with shared 24-cell incidence.", ShapeCatalogTruthStatus4D.PREVIEW, new[]{"HONEYCOMB", "PREVIEW"}),
            new ShapeCatalogEntry(Shape4DType.HoneycombLocalWindow4D, "Custom Honeycomb Window", ShapeCatalogCategory.Honeycombs, "Bounded local window over the supported regular 4D honeycomb lattices with translated origin presets.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"HONEYCOMB", "WINDOW", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.HoneycombLocalWindowSlice4D, "Custom Honeycomb Slice", ShapeCatalogCategory.Honeycombs, "Bounded fixed-W slice extracted from the supported local honeycomb window generators.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"HONEYCOMB", "SLICE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfSphereSlice, "SDF Sphere Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded fixed-w implicit sphere slice sampled into a real mesh shell.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "SLICE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfEllipsoidSlice, "SDF Ellipsoid Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded fixed-w stretched implicit slice with editable w/thickness/grid controls.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "SLICE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfBoxSlice, "SDF Box Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded implicit 4D box slice rendered from signed distance data.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "BOX", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfDuocylinderSlice, "SDF Duocylinder Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded implicit duocylinder cross-section sampled as a slice shell.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "DUOCYLINDER", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfConeSlice, "SDF Cone Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded implicit 4D cone cross-section sampled with fixed-w slice controls.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "CONE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfTorusProductSlice, "SDF Torus Product Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded implicit product-torus slice for portal/ring style 4D surfaces.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "TORUS", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfHyperplaneSlice, "SDF Hyperplane Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded signed-distance hyperplane band for slice-control testing.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "PLANE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfHalfspaceSlice, "SDF Halfspace Cap Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded halfspace intersection sampled as a fixed-w SDF mesh.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "HALFSPACE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfNoiseSlice, "SDF Noise Slice", ShapeCatalogCategory.FractalSlices, "Bounded 4D noise isosurface sampled as a fixed-w slice shell.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "NOISE", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfQuaternionJuliaSlice, "Quaternion Julia Slice", ShapeCatalogCategory.FractalSlices, "Bounded iterated quaternion Julia scalar field extracted as a fixed-w isosurface.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "FRACTAL", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfQuaternionMandelbrotSlice, "Quaternion Mandelbrot Slice", ShapeCatalogCategory.FractalSlices, "Bounded quaternion Mandelbrot-style escape field extracted as a fixed-w isosurface.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "FRACTAL", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfCsgUnionSlice, "SDF CSG Union Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded smooth union of implicit 4D primitives extracted through the slice renderer.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "CSG", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfCsgDifferenceSlice, "SDF CSG Difference Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded implicit subtraction shape for testing cutaway CSG geometry.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "CSG", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfCsgIntersectionSlice, "SDF CSG Intersection Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded implicit intersection of 4D primitives for solid-overlap studies.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "CSG", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.SdfCsgBlendSlice, "SDF CSG Blend Slice", ShapeCatalogCategory.ImplicitSdf, "Bounded smooth-blended implicit primitives for organic CSG forms.", ShapeCatalogTruthStatus4D.BOUNDED, new[]{"SDF", "CSG", "BOUNDED"}),
            new ShapeCatalogEntry(Shape4DType.Sphere4D, "4-Sphere", ShapeCatalogCategory.CurvedSolids, "Spherical 4D shell projection.", new[]{"CURVED"}),
            new ShapeCatalogEntry(Shape4DType.Ball4D, "4-Ball", ShapeCatalogCategory.CurvedSolids, "Nested hypersphere shells approximating a solid 4-ball.", new[]{"CURVED", "SOLID"}),
            new ShapeCatalogEntry(Shape4DType.Hyperrectangle4D, "Hyperrectangle", ShapeCatalogCategory.CurvedSolids, "Axis-scaled 4D box for dimensional comparison.", new[]{"CURVED", "BOX"}),
            new ShapeCatalogEntry(Shape4DType.Ellipsoid4D, "4D Ellipsoid", ShapeCatalogCategory.CurvedSolids, "Stretched hypersphere with unequal 4D axes.", new[]{"CURVED", "SMOOTH"}),
            new ShapeCatalogEntry(Shape4DType.Superellipsoid4D, "4D Superellipsoid", ShapeCatalogCategory.CurvedSolids, "Box-to-round smooth primitive generated from a superquadric.", new[]{"CURVED", "SMOOTH"}),
            new ShapeCatalogEntry(Shape4DType.Cone4D, "Cone 4D", ShapeCatalogCategory.CurvedSolids, "Cone-like 4D projection form.", new[]{"CURVED"}),
            new ShapeCatalogEntry(Shape4DType.Torisphere, "Torisphere", ShapeCatalogCategory.CurvedSolids, "Hybrid sphere and torus-style projection.", new[]{"CURVED", "SMOOTH"}),
            new ShapeCatalogEntry(Shape4DType.Spherinder, "Spherinder", ShapeCatalogCategory.CurvedSolids, "Sphere-cylinder 4D hybrid.", new[]{"CURVED", "SMOOTH"}),
            new ShapeCatalogEntry(Shape4DType.Cubinder, "Cubinder", ShapeCatalogCategory.CurvedSolids, "Cube-cylinder 4D hybrid.", new[]{"CURVED", "CYLINDER"}),
            new ShapeCatalogEntry(Shape4DType.SuperDuocylinder, "Super Duocylinder", ShapeCatalogCategory.ContinuousToroidal, "Higher continuity duocylinder family member.", new[]{"CONTINUOUS"}),
            new ShapeCatalogEntry(Shape4DType.BraidedDuocylinder, "Braided Duocylinder", ShapeCatalogCategory.ContinuousToroidal, "Animated braided continuous surface.", new[]{"CONTINUOUS", "ANIMATED"}),
            new ShapeCatalogEntry(Shape4DType.TwistedTorus4D, "Twisted Torus 4D", ShapeCatalogCategory.ContinuousToroidal, "Torus variant with a 4D twist.", new[]{"CONTINUOUS", "SMOOTH"}),
            new ShapeCatalogEntry(Shape4DType.HopfTorusFamily, "Hopf Torus Family", ShapeCatalogCategory.Topology, "Torus family connected to Hopf-style fibers.", new[]{"TOPOLOGY", "FIBER"}),
            new ShapeCatalogEntry(Shape4DType.ThreeTorus, "3-Torus", ShapeCatalogCategory.ContinuousToroidal, "Toroidal 4D volume with three circular directions.", new[]{"CONTINUOUS", "TORUS"}),
            new ShapeCatalogEntry(Shape4DType.Tiger, "Tiger", ShapeCatalogCategory.ContinuousToroidal, "Toroidal surface with bold twist motion.", new[]{"CONTINUOUS", "TORUS"}),
            new ShapeCatalogEntry(Shape4DType.KleinBottle, "Klein Bottle", ShapeCatalogCategory.Topology, "Non-orientable surface projection.", new[]{"TOPOLOGY", "NON-ORIENTABLE"}),
            new ShapeCatalogEntry(Shape4DType.TwistorField, "Twistor Field", ShapeCatalogCategory.CurvedExotic, "Field-like 4D structure visualization.", new[]{"EXOTIC"}),
            new ShapeCatalogEntry(Shape4DType.MoebiusTube, "Mobius Tube", ShapeCatalogCategory.Topology, "Non-orientable tube with a half-twist projection.", new[]{"TOPOLOGY", "NON-ORIENTABLE"}),
            new ShapeCatalogEntry(Shape4DType.WelsatecSurface, "Welsatec Surface", ShapeCatalogCategory.Topology, "Minimal-surface-style form for curved 4D exploration.", new[]{"TOPOLOGY", "SURFACE"}),
            new ShapeCatalogEntry(Shape4DType.SpunTrefoil, "Spun Trefoil", ShapeCatalogCategory.Topology, "Trefoil surface projection swept through 4D.", new[]{"TOPOLOGY", "KNOT"}),
            new ShapeCatalogEntry(Shape4DType.TorusKnot23, "Torus Knot (2,3)", ShapeCatalogCategory.Topology, "Torus-knot surface swept through the fourth axis with trefoil winding.", new[]{"TOPOLOGY", "KNOT"}),
            new ShapeCatalogEntry(Shape4DType.TorusKnot25, "Torus Knot (2,5)", ShapeCatalogCategory.Topology, "Torus-knot surface with a denser cinquefoil-style winding.", new[]{"TOPOLOGY", "KNOT"}),
            new ShapeCatalogEntry(Shape4DType.TorusKnot27, "Torus Knot (2,7)", ShapeCatalogCategory.Topology, "Torus-knot surface with a high-frequency septfoil-style winding.", new[]{"TOPOLOGY", "KNOT"}),
            new ShapeCatalogEntry(Shape4DType.TorusKnot34, "Torus Knot (3,4)", ShapeCatalogCategory.Topology, "Torus-knot surface with an asymmetric three-by-four winding.", new[]{"TOPOLOGY", "KNOT"}),
            new ShapeCatalogEntry(Shape4DType.Custom, "Custom Import", ShapeCatalogCategory.Custom, "Load a local JSON, CSV, or OBJ mesh shape with reusable prism, cone, and suspension import state.", new[]{"CUSTOM"}),
        };

        /// <summary>
        /// Each read builds and returns a new array holding every row. Reading this property in a
        /// loop condition, such as i &lt; Entries.Length, copies the whole table on every
        /// iteration. Callers that walk the rows should read it once into a local.
        /// </summary>
        public static ShapeCatalogEntry[] Entries
        {
            get
            {
                // Array.Clone returns object, so the cast is needed. The clone is shallow: the
                // copy is a new array, but its slots point at the same ShapeCatalogEntry objects
                // held by the catalog. ShapeCatalogEntry is a reference type, since TryGetEntry
                // assigns null to one. A caller can therefore reorder, null or replace slots in
                // its copy without affecting lookups. Any change made to an entry's own fields
                // through the copy is visible to every later lookup.
                return (ShapeCatalogEntry[])entries.Clone();
            }
        }

        /// <summary>
        /// Linear search over the table, with cost growing with the number of rows. ContainsShape,
        /// GetTruthStatus and GetDisplayName all delegate here, so each of their calls pays one
        /// full or partial scan. Shapes are matched by enum value, not by display name or
        /// description text, so renaming a row's display name never changes which row is found.
        /// </summary>
        public static bool TryGetEntry(Shape4DType shape, out ShapeCatalogEntry entry)
        {
            // Scanning from index 0 upward is what makes the first listed row win when more than
            // one row carries the same shape.
            for (int i = 0; i < entries.Length; i++)
            {
                // Enum equality compares the underlying integer values. A row keyed to the wrong
                // enum member therefore answers for that member, whatever its display name says.
                if (entries[i].shape == shape)
                {
                    // Worked example: for Shape4DType.CliffordTorus, index 0 holds Tesseract and
                    // fails the test. Index 1 matches, so entry becomes the row whose display name
                    // is "Clifford Torus", and the method returns true without looking further.
                    entry = entries[i];
                    return true;
                }
            }

            // C# requires an out parameter to be assigned on every path, so the miss path sets it
            // too. null marks "no row", and callers must check the returned bool before reading
            // entry's fields.
            entry = null;
            // A miss also covers integers cast to Shape4DType that match no declared member,
            // because no row can hold such a value.
            return false;
        }

        /// <summary>
        /// Reports only whether a row exists. It runs the same scan as TryGetEntry and discards the
        /// row it finds. Calling this and then TryGetEntry for the same shape scans the table
        /// twice.
        /// </summary>
        public static bool ContainsShape(Shape4DType shape)
        {
            // The local exists only because the out argument needs somewhere to go; its value is
            // never read here.
            ShapeCatalogEntry entry;
            return TryGetEntry(shape, out entry);
        }

        /// <summary>
        /// Returns the row's stored status, or BACKLOG when the shape has no row. Worked examples:
        /// D4DelaunayCell's row passes PREVIEW explicitly, so that is returned. Zonotope4D's row
        /// passes BOUNDED. Sphere4D's row uses the five-argument constructor, so the result is
        /// whatever that constructor stores. An enum value with no row yields BACKLOG. Explicit
        /// statuses appear only in the run of rows from Custom Polyhedral Prism through SDF CSG
        /// Blend Slice. Those are BOUNDED, except the three PREVIEW rows for the D4 Delaunay cell
        /// and the 16-cell and 24-cell honeycomb previews.
        /// </summary>
        public static ShapeCatalogTruthStatus4D GetTruthStatus(Shape4DType shape)
        {
            ShapeCatalogEntry entry;
            // The condition runs TryGetEntry first, so entry is assigned before the true branch
            // reads entry.truthStatus. On the false branch entry is null and is never
            // dereferenced.
            return TryGetEntry(shape, out entry) ? entry.truthStatus : ShapeCatalogTruthStatus4D.BACKLOG;
        }

        /// <summary>
        /// Maps a category to its heading text with a fixed switch; it does not consult the table.
        /// The headings are not derived from the enum identifiers, so renaming an enum member
        /// leaves its heading unchanged. For example, Procedural gives "Advanced Geometry" and
        /// Custom gives "Imported Geometry".
        /// </summary>
        public static string GetCategoryTitle(ShapeCatalogCategory category)
        {
            // Every case returns directly, so no break statements are needed. The default branch
            // guarantees that some string is returned for any input value.
            switch (category)
            {
                // Starter holds the Tesseract, Clifford Torus and Duocylinder rows, each tagged
                // START.
                case ShapeCatalogCategory.Starter:
                    return "Starter Shapes";
                // Besides the polytope rows, this heading also collects the Grand Antiprism row,
                // which is tagged ADVANCED and ANTIPRISM rather than POLYTOPE.
                case ShapeCatalogCategory.Polytopes:
                    return "Polytopes";
                // Every row in this category carries the SHELL tag. It names a face family kept
                // from a polytope whose full row is filed under Polytopes.
                case ShapeCatalogCategory.TesseractShells:
                    return "Tesseract Shells";
                // These are the rows tagged STAR.
                case ShapeCatalogCategory.RegularStars:
                    return "Stellated / Star Polychora";
                // Covers the duoprisms and the polyhedral prisms. The prism-prism and
                // antiprism-prism rows are filed under Procedural instead, so they appear under
                // "Advanced Geometry".
                case ShapeCatalogCategory.Prismatic:
                    return "Prismatic Families";
                // Procedural mixes fixed generators (prism-prisms, antiprism-prisms, cones,
                // bipyramids) with the bounded authoring, lattice, hull, halfspace, Coxeter and
                // slice rows. That is why the heading names no single construction.
                case ShapeCatalogCategory.Procedural:
                    return "Advanced Geometry";
                // Holds the honeycomb chunk, the two preview rows and the custom window and
                // window-slice rows.
                case ShapeCatalogCategory.Honeycombs:
                    return "Honeycomb Windows / Slices";
                // Rows tagged SDF are not all filed here. The noise and quaternion Julia and
                // Mandelbrot rows use FractalSlices, so they appear under "Fractal Slices" and not
                // under this heading.
                case ShapeCatalogCategory.ImplicitSdf:
                    return "Implicit Slice Studio";
                case ShapeCatalogCategory.FractalSlices:
                    return "Fractal Slices";
                // Besides spheres, balls and ellipsoids, this holds the Hyperrectangle row, tagged
                // CURVED and BOX, and the Cubinder row.
                case ShapeCatalogCategory.CurvedSolids:
                    return "Curved Solids";
                // Holds the super and braided duocylinder, twisted torus, 3-torus and Tiger rows,
                // all tagged CONTINUOUS. The Clifford torus and duocylinder rows are Starter
                // instead.
                case ShapeCatalogCategory.ContinuousToroidal:
                    return "Continuous / Toroidal";
                // Holds the Hopf, Klein bottle, Mobius tube, Welsatec, spun trefoil and torus-knot
                // rows.
                case ShapeCatalogCategory.Topology:
                    return "Topology / Knots";
                // In this table only the Twistor Field row uses this category.
                case ShapeCatalogCategory.CurvedExotic:
                    return "Curved / Exotic";
                // Only the Custom Import row uses this category.
                case ShapeCatalogCategory.Custom:
                    return "Imported Geometry";
                // Every category used by the table has a case above, so this branch is reached
                // only by other enum members or by integers cast to the enum. Enum.ToString gives
                // the member's identifier, or the number as text when the value matches no member.
                default:
                    return category.ToString();
            }
        }

        /// <summary>
        /// Gives the row's display name, falling back to the enum identifier when the shape has no
        /// row, so it never returns null.
        /// </summary>
        public static string GetDisplayName(Shape4DType shape)
        {
            ShapeCatalogEntry entry;
            // Worked examples: Duoprism3x3 gives "3-3 Duoprism", MoebiusTube gives "Mobius Tube",
            // and Custom gives "Custom Import". A value with no row gives its ToString text, which
            // is the identifier or, for an undefined value, the number as text.
            return TryGetEntry(shape, out entry) ? entry.displayName : shape.ToString();
        }
    }
}
