/*
 * Turns a shape type and a resolution value into a ShapeModel4D. Create first tries
 * TryGetDuoprismSides, then asks GetRuntimeGeometryRoute which route the type takes. Only the
 * DirectShapeModel route reaches the large switch; the CustomImport route gets an empty custom
 * model, and every other route gets the placeholder from CreateUnsupportedRouteModel. Resolution
 * is clamped to 0..1 and reaches only the LerpInt arguments of the curved and parametric shapes,
 * while polytopes are built at a fixed scale. TryCreateDirectModel wraps Create behind the same
 * route check and also rejects results that are null, have no vertices or edges, or fail IsValid.
 */
using System.IO;
using UnityEngine;
using Shape4D;

/// <summary>
/// Factory for 4D shape models.
/// </summary>
public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Returns a model for any shape type and does not throw for types it cannot build: unhandled
    /// types get the placeholder model instead. Three ordered gates run before the switch: the
    /// duoprism lookup, the custom-import route and the direct-model route. Each gate returns
    /// early, so a type claimed by an earlier gate never reaches a later one.
    /// </summary>
    public static ShapeModel4D Create(Shape4D.Shape4DType shapeType, float resolution)
    {
        // Clamping keeps every LerpInt argument in 0..1 whatever the caller passes. For example, a
        // resolution of 1.7 becomes 1 and -0.2 becomes 0, so segment counts cannot go past the
        // bounds written in the calls below.
        float t = Mathf.Clamp01(resolution);
        // This check runs before the route lookup. Any type it recognises is built as a duoprism
        // with the p and q it reports, even if GetRuntimeGeometryRoute would not return
        // DirectShapeModel for that type. Moving it below the route checks would send such types
        // to the placeholder or custom paths instead.
        if (TryGetDuoprismSides(shapeType, out int p, out int q))
        {
            // Both size arguments are fixed at 1, and t is not used, so duoprisms reached through
            // this path look the same at every resolution.
            return CreateDuoprism(p, q, 1f, 1f);
        }

        // The route is computed once here, and the two checks below both read it. The order inside
        // GetRuntimeGeometryRoute decides which of them fires.
        ShapeGeometryRoute4D route = GetRuntimeGeometryRoute(shapeType);
        // GetRuntimeGeometryRoute returns CustomImport only for Shape4DType.Custom, so only that
        // type returns here.
        if (route == ShapeGeometryRoute4D.CustomImport)
        {
            // Passing null for both arguments makes CreateCustom build a model with no imported
            // data. The Custom case in the switch returns the same result.
            return CreateCustom(null, null);
        }

        // This catches both the GameObjectGenerator route and the Unsupported route. The four
        // generator-only shapes, TwistorField, HopfFibration, CliffordTorus and KleinBottle,
        // therefore get the placeholder model here and never reach the switch.
        if (route != ShapeGeometryRoute4D.DirectShapeModel)
        {
            return CreateUnsupportedRouteModel();
        }

        // The switch is reached only when the route is DirectShapeModel, which means
        // HasDirectModelGenerator returned true. A type that passes that test but has no case
        // below falls to default and still gets the placeholder.
        switch (shapeType)
        {
            // The polytope cases pass a scale of 1 and ignore t. Their detail is fixed by their
            // geometry rather than by resolution.
            case Shape4D.Shape4DType.Tesseract:
                return TesseractModel4D.Create(1f);
            case Shape4D.Shape4DType.FiveCell:
                return CreateFiveCell(1f);
            case Shape4D.Shape4DType.RectifiedFiveCell:
                return CreateRectifiedFiveCell(1f);
            case Shape4D.Shape4DType.TruncatedFiveCell:
                return CreateTruncatedFiveCell(1f);
            case Shape4D.Shape4DType.BitruncatedFiveCell:
                return CreateBitruncatedFiveCell(1f);
            case Shape4D.Shape4DType.RuncinatedFiveCell:
                return CreateRuncinatedFiveCell(1f);
            case Shape4D.Shape4DType.CantellatedFiveCell:
                return CreateCantellatedFiveCell(1f);
            case Shape4D.Shape4DType.RuncitruncatedFiveCell:
                return CreateRuncitruncatedFiveCell(1f);
            case Shape4D.Shape4DType.CantitruncatedFiveCell:
                return CreateCantitruncatedFiveCell(1f);
            case Shape4D.Shape4DType.OmnitruncatedFiveCell:
                return CreateOmnitruncatedFiveCell(1f);
            case Shape4D.Shape4DType.SixteenCell:
                return CreateSixteenCell(1f);
            case Shape4D.Shape4DType.TruncatedSixteenCell:
                return CreateTruncatedSixteenCell(1f);
            case Shape4D.Shape4DType.RectifiedTesseract:
                return CreateRectifiedTesseract(1f);
            case Shape4D.Shape4DType.RectifiedTesseractTriangleShell:
                return CreateRectifiedTesseractTriangleShell(1f);
            case Shape4D.Shape4DType.RectifiedTesseractSquareShell:
                return CreateRectifiedTesseractSquareShell(1f);
            case Shape4D.Shape4DType.BitruncatedTesseract:
                return CreateBitruncatedTesseract(1f);
            case Shape4D.Shape4DType.BitruncatedTesseractTriangleShell:
                return CreateBitruncatedTesseractTriangleShell(1f);
            case Shape4D.Shape4DType.BitruncatedTesseractSquareShell:
                return CreateBitruncatedTesseractSquareShell(1f);
            case Shape4D.Shape4DType.BitruncatedTesseractHexagonShell:
                return CreateBitruncatedTesseractHexagonShell(1f);
            case Shape4D.Shape4DType.RuncinatedTesseract:
                return CreateRuncinatedTesseract(1f);
            case Shape4D.Shape4DType.RuncinatedTesseractTriangleShell:
                return CreateRuncinatedTesseractTriangleShell(1f);
            case Shape4D.Shape4DType.RuncinatedTesseractSquareShell:
                return CreateRuncinatedTesseractSquareShell(1f);
            case Shape4D.Shape4DType.CantellatedTesseract:
                return CreateCantellatedTesseract(1f);
            case Shape4D.Shape4DType.CantellatedTesseractTriangleShell:
                return CreateCantellatedTesseractTriangleShell(1f);
            case Shape4D.Shape4DType.CantellatedTesseractSquareShell:
                return CreateCantellatedTesseractSquareShell(1f);
            case Shape4D.Shape4DType.RuncitruncatedSixteenCell:
                return CreateRuncitruncatedSixteenCell(1f);
            // Each curved shape gets each count from a LerpInt call with a lower and an upper
            // bound plus t. Here the three counts use the pairs 2 and 8, 4 and
            // MinSweepTubePathSegments, and 4 and MaxSweepTubeRadialSegments.
            case Shape4D.Shape4DType.Sphere4D:
                // Named constants such as MinSweepTubePathSegments and MaxSweepTubeRadialSegments
                // are used here only as plain numbers. Changing one of them elsewhere also changes
                // the counts of every shape below that passes it.
                return CreateSphere4D(LerpInt(2, 8, t), LerpInt(4, MinSweepTubePathSegments, t), LerpInt(4, MaxSweepTubeRadialSegments, t), 1f);
            case Shape4D.Shape4DType.Ball4D:
                // Ball4D takes four LerpInt counts, one more than Sphere4D. Its upper bounds are
                // smaller, except the third, which is DefaultSweepTubeRadialSegments.
                return CreateBall4D(LerpInt(2, 4, t), LerpInt(2, 6, t), LerpInt(4, DefaultSweepTubeRadialSegments, t), LerpInt(4, 14, t), 1f);
            case Shape4D.Shape4DType.Hyperrectangle4D:
                // None of these arguments depends on t, so Hyperrectangle4D is identical at every
                // resolution. Two of its four extents come from shared constants rather than
                // literals.
                return CreateHyperrectangle4D(1.35f, DefaultCustomPolyhedralHalfLengthW, 0.72f, MaxCustomPolyhedralScale);
            case Shape4D.Shape4DType.Ellipsoid4D:
                // Ellipsoid4D uses the same three count bounds as Sphere4D and adds four separate
                // axis values, 1.35, 0.92, 0.74 and 1.08.
                return CreateEllipsoid4D(LerpInt(2, 8, t), LerpInt(4, MinSweepTubePathSegments, t), LerpInt(4, MaxSweepTubeRadialSegments, t), 1.35f, 0.92f, 0.74f, 1.08f);
            case Shape4D.Shape4DType.Superellipsoid4D:
                // Superellipsoid4D raises every lower count bound by one compared with
                // Ellipsoid4D. It also takes an extra leading value of 4.0 before its axis values.
                return CreateSuperellipsoid4D(LerpInt(3, 8, t), LerpInt(5, MinSweepTubePathSegments, t), LerpInt(5, MaxSweepTubeRadialSegments, t), 4.0f, 1.18f, 0.92f, DefaultCustomPolyhedralScale, 1.08f);
            case Shape4D.Shape4DType.Cone4D:
                // Cone4D takes no count argument, so its output does not change with resolution.
                return CreateCone4D(1f, 1.25f);
            case Shape4D.Shape4DType.Duocylinder:
                // The one count runs from 8 at t=0 to 32 at t=1, and the same count is passed for
                // both factors. The trailing true is passed unchanged for every resolution.
                return CreateDuocylinder(LerpInt(8, 32, t), 1f, 1f, true);
            case Shape4D.Shape4DType.Torisphere:
                return CreateTorisphere(LerpInt(6, 24, t), LerpInt(4, MaxSweepTubeRadialSegments, t), LerpInt(6, 24, t), 1.25f, 0.62f);
            case Shape4D.Shape4DType.SuperDuocylinder:
                // The count's upper bound is NonFiniteGeneralBranchMaxPoints, a constant whose
                // name comes from a different family of shapes. Editing that constant also changes
                // this shape's count.
                return CreateSuperDuocylinder(LerpInt(DefaultSweepTubeRadialSegments, NonFiniteGeneralBranchMaxPoints, t), 1f, 1f, 3.2f, 2.6f, true);
            case Shape4D.Shape4DType.HopfTorusFamily:
                // The same LerpInt pair, 6 and DefaultSweepTubePathSegments, is used for the
                // second and third counts, so those two always match.
                return CreateHopfTorusFamily(LerpInt(3, MinSweepTubePathSegments, t), LerpInt(6, DefaultSweepTubePathSegments, t), LerpInt(6, DefaultSweepTubePathSegments, t), NonFiniteGeneralChainNormalFitStep, 1f);
            case Shape4D.Shape4DType.Spherinder:
                return CreateSpherinder(LerpInt(4, 20, t), LerpInt(4, 20, t), LerpInt(6, DefaultSweepTubePathSegments, t), 0.9f, 1.25f);
            case Shape4D.Shape4DType.TwistedTorus4D:
                // MaxHalfspaceOffset is passed as a plain number in this call, as it is for
                // ThreeTorus and MoebiusTube below.
                return CreateTwistedTorus4D(LerpInt(8, 48, t), LerpInt(6, NonFiniteGeneralBranchMaxPoints, t), MaxHalfspaceOffset, 0.55f, 1.5f);
            case Shape4D.Shape4DType.BraidedDuocylinder:
                // Only the first count depends on t. The trailing integers 2 and 3 are fixed for
                // every resolution.
                return CreateBraidedDuocylinder(LerpInt(8, 32, t), 1f, 1f, NonFiniteGeneralChainNormalFitStep, 2, 3);
            case Shape4D.Shape4DType.TwentyFourCell:
                return CreateTwentyFourCell(1f);
            case Shape4D.Shape4DType.RectifiedTwentyFourCell:
                return CreateRectifiedTwentyFourCell(1f);
            case Shape4D.Shape4DType.BitruncatedTwentyFourCell:
                return CreateBitruncatedTwentyFourCell(1f);
            case Shape4D.Shape4DType.RuncinatedTwentyFourCell:
                return CreateRuncinatedTwentyFourCell(1f);
            case Shape4D.Shape4DType.CantellatedTwentyFourCell:
                return CreateCantellatedTwentyFourCell(1f);
            case Shape4D.Shape4DType.TruncatedTwentyFourCell:
                return CreateTruncatedTwentyFourCell(1f);
            case Shape4D.Shape4DType.RuncitruncatedTwentyFourCell:
                return CreateRuncitruncatedTwentyFourCell(1f);
            case Shape4D.Shape4DType.CantitruncatedTwentyFourCell:
                return CreateCantitruncatedTwentyFourCell(1f);
            case Shape4D.Shape4DType.OmnitruncatedTwentyFourCell:
                return CreateOmnitruncatedTwentyFourCell(1f);
            case Shape4D.Shape4DType.SnubTwentyFourCell:
                return CreateSnubTwentyFourCell(1f);
            case Shape4D.Shape4DType.RectifiedSixHundredCell:
                return CreateRectifiedSixHundredCell(1f);
            case Shape4D.Shape4DType.TruncatedSixHundredCell:
                return CreateTruncatedSixHundredCell(1f);
            case Shape4D.Shape4DType.RectifiedHundredTwentyCell:
                return CreateRectifiedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.CantellatedSixHundredCell:
                return CreateCantellatedSixHundredCell(1f);
            case Shape4D.Shape4DType.BitruncatedHundredTwentyCell:
                return CreateBitruncatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.CantitruncatedSixHundredCell:
                return CreateCantitruncatedSixHundredCell(1f);
            case Shape4D.Shape4DType.RuncinatedHundredTwentyCell:
                return CreateRuncinatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.CantellatedHundredTwentyCell:
                return CreateCantellatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.RuncitruncatedSixHundredCell:
                return CreateRuncitruncatedSixHundredCell(1f);
            case Shape4D.Shape4DType.TruncatedHundredTwentyCell:
                return CreateTruncatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.RuncitruncatedHundredTwentyCell:
                return CreateRuncitruncatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.CantitruncatedHundredTwentyCell:
                return CreateCantitruncatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.OmnitruncatedHundredTwentyCell:
                return CreateOmnitruncatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.IcosahedralHundredTwentyCell:
                return CreateIcosahedralHundredTwentyCell(1f);
            case Shape4D.Shape4DType.SmallStellatedHundredTwentyCell:
                return CreateSmallStellatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.GreatHundredTwentyCell:
                return CreateGreatHundredTwentyCell(1f);
            case Shape4D.Shape4DType.GrandHundredTwentyCell:
                return CreateGrandHundredTwentyCell(1f);
            case Shape4D.Shape4DType.GreatStellatedHundredTwentyCell:
                return CreateGreatStellatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.GrandStellatedHundredTwentyCell:
                return CreateGrandStellatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.GreatGrandHundredTwentyCell:
                return CreateGreatGrandHundredTwentyCell(1f);
            case Shape4D.Shape4DType.GreatIcosahedralHundredTwentyCell:
                return CreateGreatIcosahedralHundredTwentyCell(1f);
            case Shape4D.Shape4DType.GrandSixHundredCell:
                return CreateGrandSixHundredCell(1f);
            case Shape4D.Shape4DType.GreatGrandStellatedHundredTwentyCell:
                return CreateGreatGrandStellatedHundredTwentyCell(1f);
            case Shape4D.Shape4DType.HundredTwentyCell:
                return CreateHundredTwentyCell(1f);
            case Shape4D.Shape4DType.SixHundredCell:
                return CreateSixHundredCell(1f);
            case Shape4D.Shape4DType.GrandAntiprism:
                return CreateGrandAntiprism(1f);
            case Shape4D.Shape4DType.TruncatedTesseract:
                return CreateTruncatedTesseract(1f);
            case Shape4D.Shape4DType.TruncatedTesseractTriangleShell:
                return CreateTruncatedTesseractTriangleShell(1f);
            case Shape4D.Shape4DType.TruncatedTesseractOctagonShell:
                return CreateTruncatedTesseractOctagonShell(1f);
            case Shape4D.Shape4DType.RuncitruncatedTesseract:
                return CreateRuncitruncatedTesseract(1f);
            case Shape4D.Shape4DType.RuncitruncatedTesseractTriangleShell:
                return CreateRuncitruncatedTesseractTriangleShell(1f);
            case Shape4D.Shape4DType.RuncitruncatedTesseractSquareShell:
                return CreateRuncitruncatedTesseractSquareShell(1f);
            case Shape4D.Shape4DType.RuncitruncatedTesseractOctagonShell:
                return CreateRuncitruncatedTesseractOctagonShell(1f);
            case Shape4D.Shape4DType.CantitruncatedTesseract:
                return CreateCantitruncatedTesseract(1f);
            case Shape4D.Shape4DType.CantitruncatedTesseractTriangleShell:
                return CreateCantitruncatedTesseractTriangleShell(1f);
            case Shape4D.Shape4DType.CantitruncatedTesseractSquareShell:
                return CreateCantitruncatedTesseractSquareShell(1f);
            case Shape4D.Shape4DType.CantitruncatedTesseractHexagonShell:
                return CreateCantitruncatedTesseractHexagonShell(1f);
            case Shape4D.Shape4DType.CantitruncatedTesseractOctagonShell:
                return CreateCantitruncatedTesseractOctagonShell(1f);
            case Shape4D.Shape4DType.OmnitruncatedTesseract:
                return CreateOmnitruncatedTesseract(1f);
            case Shape4D.Shape4DType.OmnitruncatedTesseractSquareShell:
                return CreateOmnitruncatedTesseractSquareShell(1f);
            case Shape4D.Shape4DType.OmnitruncatedTesseractHexagonShell:
                return CreateOmnitruncatedTesseractHexagonShell(1f);
            case Shape4D.Shape4DType.OmnitruncatedTesseractOctagonShell:
                return CreateOmnitruncatedTesseractOctagonShell(1f);
            case Shape4D.Shape4DType.DuoprismCustom:
                // This fixed pair of 5 and 7 is used only if TryGetDuoprismSides did not already
                // claim DuoprismCustom at the top of Create.
                return CreateDuoprism(5, 7, 1f, 1f);
            case Shape4D.Shape4DType.Tiger:
                // The three counts share the same bounds, 8 and 32, so they always grow together
                // and stay equal.
                return CreateTiger(LerpInt(8, 32, t), LerpInt(8, 32, t), LerpInt(8, 32, t), 1f, 1f, 0.4f);
            case Shape4D.Shape4DType.ThreeTorus:
                // The first count has MinSweepTubePathSegments as its lower bound and 48 as its
                // upper bound. The other two counts run from 8 to 32.
                return CreateThreeTorus(LerpInt(MinSweepTubePathSegments, 48, t), LerpInt(8, 32, t), LerpInt(8, 32, t), MaxHalfspaceOffset, 0.5f, 0.2f);
            case Shape4D.Shape4DType.MoebiusTube:
                return CreateMoebiusTube(LerpInt(MaxSweepTubeRadialSegments, 64, t), LerpInt(8, 32, t), MaxHalfspaceOffset, 0.4f);
            case Shape4D.Shape4DType.WelsatecSurface:
                // Both counts use the same LerpInt call, so the two directions always get equal
                // counts.
                return CreateWelsatecSurface(LerpInt(MaxSweepTubeRadialSegments, 64, t), LerpInt(MaxSweepTubeRadialSegments, 64, t));
            case Shape4D.Shape4DType.SpunTrefoil:
                // The path count runs from 24 at t=0 to 96 at t=1. The second count runs from
                // MinSweepTubePathSegments to 48.
                return CreateSpunTrefoil(LerpInt(24, 96, t), LerpInt(MinSweepTubePathSegments, 48, t), 1f, 0.35f);
            case Shape4D.Shape4DType.TorusKnot23:
                // The leading pair of integers is what separates the four torus-knot cases. They
                // share the second count's bounds, the 1 and 0.38 values and MaxHalfspaceSkew.
                return CreateSpunTorusKnot(2, 3, LerpInt(32, 128, t), LerpInt(MinSweepTubePathSegments, 48, t), 1f, 0.38f, MaxHalfspaceSkew);
            case Shape4D.Shape4DType.TorusKnot25:
                // The first count here and in the TorusKnot34 case runs from
                // MaxSweepTubePathSegments to NonFiniteGeneralChainNormalFitIterations. Changing
                // either constant changes both knots.
                return CreateSpunTorusKnot(2, 5, LerpInt(MaxSweepTubePathSegments, NonFiniteGeneralChainNormalFitIterations, t), LerpInt(MinSweepTubePathSegments, 48, t), 1f, 0.38f, MaxHalfspaceSkew);
            case Shape4D.Shape4DType.TorusKnot27:
                return CreateSpunTorusKnot(2, 7, LerpInt(48, 192, t), LerpInt(MinSweepTubePathSegments, 48, t), 1f, 0.38f, MaxHalfspaceSkew);
            case Shape4D.Shape4DType.TorusKnot34:
                return CreateSpunTorusKnot(3, 4, LerpInt(MaxSweepTubePathSegments, NonFiniteGeneralChainNormalFitIterations, t), LerpInt(MinSweepTubePathSegments, 48, t), 1f, 0.38f, MaxHalfspaceSkew);
            case Shape4D.Shape4DType.Cubinder:
                // The second count runs only from 1 to 4, so it changes far more slowly with t
                // than the first.
                return CreateCubinder(LerpInt(8, 32, t), LerpInt(1, 4, t), 0.8f, 0.8f);
            case Shape4D.Shape4DType.TetrahedralPrism:
                // Each polyhedral prism case takes one first value and
                // DefaultCustomPolyhedralScale as its second. This first case is the only one that
                // reads its first value from DefaultCustomImportMeshPrismScale.
                return CreateTetrahedralPrism(DefaultCustomImportMeshPrismScale, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.CubicPrism:
                return CreateCubicPrism(0.72f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.OctahedralPrism:
                return CreateOctahedralPrism(1f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.DodecahedralPrism:
                return CreateDodecahedralPrism(0.72f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.IcosahedralPrism:
                return CreateIcosahedralPrism(0.72f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.TruncatedTetrahedralPrism:
                return CreateTruncatedTetrahedralPrism(0.64f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.CuboctahedralPrism:
                return CreateCuboctahedralPrism(0.78f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.TruncatedCubicalPrism:
                // The first argument comes from MaxSweepTubeWWarp, a constant used here only as a
                // number.
                return CreateTruncatedCubicalPrism(MaxSweepTubeWWarp, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.TruncatedOctahedralPrism:
                return CreateTruncatedOctahedralPrism(DefaultCustomPolyhedralScale, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.RhombicuboctahedralPrism:
                return CreateRhombicuboctahedralPrism(0.78f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.TruncatedCuboctahedralPrism:
                return CreateTruncatedCuboctahedralPrism(0.52f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.IcosidodecahedralPrism:
                return CreateIcosidodecahedralPrism(DefaultCustomImportMeshPrismHalfLengthW, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.TruncatedDodecahedralPrism:
                return CreateTruncatedDodecahedralPrism(0.46f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.TruncatedIcosahedralPrism:
                return CreateTruncatedIcosahedralPrism(0.46f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.RhombicosidodecahedralPrism:
                return CreateRhombicosidodecahedralPrism(0.54f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.TruncatedIcosidodecahedralPrism:
                return CreateTruncatedIcosidodecahedralPrism(MinCustomImportMeshPrismHalfLengthW, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.SnubCubicalPrism:
                return CreateSnubCubicalPrism(0.62f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.SnubDodecahedralPrism:
                return CreateSnubDodecahedralPrism(0.46f, DefaultCustomPolyhedralScale);
            case Shape4D.Shape4DType.TriangularPrismPrism:
                // The first integer sets the polygon used by CreatePolygonalPrismPrism. The
                // prism-prism cases pass 3, 5, 6 and 8, all with the same 0.72 and 0.78.
                return CreatePolygonalPrismPrism(3, 0.72f, 0.78f);
            case Shape4D.Shape4DType.PentagonalPrismPrism:
                return CreatePolygonalPrismPrism(5, 0.72f, 0.78f);
            case Shape4D.Shape4DType.HexagonalPrismPrism:
                return CreatePolygonalPrismPrism(6, 0.72f, 0.78f);
            case Shape4D.Shape4DType.OctagonalPrismPrism:
                return CreatePolygonalPrismPrism(8, 0.72f, 0.78f);
            case Shape4D.Shape4DType.TriangularAntiprismPrism:
                // The antiprism-prism cases pass 3, 5, 6, 7 and 8 to
                // CreatePolygonalAntiprismPrism, with the same two size values as the prism-prism
                // cases.
                return CreatePolygonalAntiprismPrism(3, 0.72f, 0.78f);
            case Shape4D.Shape4DType.PentagonalAntiprismPrism:
                return CreatePolygonalAntiprismPrism(5, 0.72f, 0.78f);
            case Shape4D.Shape4DType.HexagonalAntiprismPrism:
                return CreatePolygonalAntiprismPrism(6, 0.72f, 0.78f);
            case Shape4D.Shape4DType.HeptagonalAntiprismPrism:
                return CreatePolygonalAntiprismPrism(7, 0.72f, 0.78f);
            case Shape4D.Shape4DType.OctagonalAntiprismPrism:
                return CreatePolygonalAntiprismPrism(8, 0.72f, 0.78f);
            case Shape4D.Shape4DType.TetrahedralCone:
                // The cone and bipyramid cases all pass DefaultCustomPolyhedralHalfLengthW as
                // their second argument. Only their first value differs.
                return CreateTetrahedralCone(DefaultCustomPolyhedralScale, DefaultCustomPolyhedralHalfLengthW);
            case Shape4D.Shape4DType.IcosahedralCone:
                return CreateIcosahedralCone(0.68f, DefaultCustomPolyhedralHalfLengthW);
            case Shape4D.Shape4DType.TetrahedralBipyramid:
                return CreateTetrahedralBipyramid(DefaultCustomPolyhedralScale, DefaultCustomPolyhedralHalfLengthW);
            case Shape4D.Shape4DType.DodecahedralBipyramid:
                return CreateDodecahedralBipyramid(0.66f, DefaultCustomPolyhedralHalfLengthW);
            case Shape4D.Shape4DType.CustomPolyhedralPrism4D:
                // The custom polyhedral, zonotope, sweep, lattice-cell, hull and halfspace cases
                // pass a scale of 1 and ignore t.
                return CreateCustomPolyhedralPrism4D(1f);
            case Shape4D.Shape4DType.CustomPolyhedralCone4D:
                return CreateCustomPolyhedralCone4D(1f);
            case Shape4D.Shape4DType.CustomPolyhedralSuspension4D:
                return CreateCustomPolyhedralSuspension4D(1f);
            case Shape4D.Shape4DType.Zonotope4D:
                return CreateZonotope4D(1f);
            case Shape4D.Shape4DType.SweepTube4D:
                return CreateSweepTube4D(1f);
            case Shape4D.Shape4DType.D4VoronoiCell:
                return CreateD4VoronoiCell(1f);
            case Shape4D.Shape4DType.D4DelaunayCell:
                return CreateD4DelaunayCell(1f);
            case Shape4D.Shape4DType.ConvexHull4D:
                return CreateConvexHull4D(1f);
            case Shape4D.Shape4DType.HalfspaceIntersection4D:
                return CreateHalfspaceIntersection4D(1f);
            case Shape4D.Shape4DType.CoxeterWythoffCustom:
                // The Coxeter–Wythoff, polytope-slice and honeycomb-window cases call Default
                // builders that take no arguments, so neither resolution nor scale reaches them
                // from here.
                return CreateDefaultCustomCoxeterWythoffModel();
            case Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview:
                return CreateDefaultGeneralCoxeterChainPreviewModel();
            case Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview:
                return CreateDefaultGeneralCoxeterBranchPreviewModel();
            case Shape4D.Shape4DType.CoxeterWythoffGeneralBranchSlicePreview:
                return CreateDefaultGeneralCoxeterBranchPreviewSliceModel();
            case Shape4D.Shape4DType.CoxeterWythoffGeneralChainSlicePreview:
                return CreateDefaultGeneralCoxeterChainPreviewSliceModel();
            case Shape4D.Shape4DType.CoxeterWythoffCustomSlice4D:
                return CreateDefaultCustomCoxeterWythoffSliceModel();
            case Shape4D.Shape4DType.PolytopeSlice4D:
                return CreateDefaultPolytopeSliceModel();
            case Shape4D.Shape4DType.TesseracticHoneycombChunk:
                // The honeycomb cases take a small integer first, 2 or 1, and a size value second,
                // with no dependence on t.
                return CreateTesseracticHoneycombChunk(2, 0.74f);
            case Shape4D.Shape4DType.SixteenCellHoneycombPreview:
                return CreateSixteenCellHoneycombPreview(1, 1.15f);
            case Shape4D.Shape4DType.TwentyFourCellHoneycombPreview:
                return CreateTwentyFourCellHoneycombPreview(1, 1.25f);
            case Shape4D.Shape4DType.HoneycombLocalWindow4D:
                return CreateDefaultHoneycombLocalWindowModel();
            case Shape4D.Shape4DType.HoneycombLocalWindowSlice4D:
                return CreateDefaultHoneycombLocalWindowSliceModel();
            // All of these SDF slice types share one builder. They pass shapeType through so that
            // CreateDefaultSdfSliceModel receives the exact type.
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
                return CreateDefaultSdfSliceModel(shapeType);
            // Custom has already returned at the CustomImport check above, so this case gives the
            // same result as that early return.
            case Shape4D.Shape4DType.Custom:
                return CreateCustom(null, null);
            // A type reaches default when HasDirectModelGenerator accepts it but no case above
            // names it. It gets the same placeholder as the Unsupported route.
            default:
                return CreateUnsupportedRouteModel();
        }
    }

    /// <summary>
    /// Returns true for exactly four types: TwistorField, HopfFibration, CliffordTorus and
    /// KleinBottle. Every other type returns false. GetRuntimeGeometryRoute tests this before
    /// HasDirectModelGenerator, so these four are routed to GameObjectGenerator whatever that
    /// generator check would say.
    /// </summary>
    public static bool IsGameObjectGeneratorOnlyShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.TwistorField ||
               shapeType == Shape4D.Shape4DType.HopfFibration ||
               shapeType == Shape4D.Shape4DType.CliffordTorus ||
               shapeType == Shape4D.Shape4DType.KleinBottle;
    }

    /// <summary>
    /// Resolves a type's route by fixed precedence: Custom first, then the generator-only set, then
    /// HasDirectModelGenerator. For example, KleinBottle returns GameObjectGenerator without
    /// HasDirectModelGenerator ever being called. Custom returns CustomImport even if it would also
    /// pass the later checks.
    /// </summary>
    public static ShapeGeometryRoute4D GetRuntimeGeometryRoute(Shape4D.Shape4DType shapeType)
    {
        if (shapeType == Shape4D.Shape4DType.Custom)
        {
            return ShapeGeometryRoute4D.CustomImport;
        }

        if (IsGameObjectGeneratorOnlyShape(shapeType))
        {
            return ShapeGeometryRoute4D.GameObjectGenerator;
        }

        // This is reached only for types that are neither Custom nor generator-only. Any such type
        // that HasDirectModelGenerator rejects becomes Unsupported.
        return HasDirectModelGenerator(shapeType)
            ? ShapeGeometryRoute4D.DirectShapeModel
            : ShapeGeometryRoute4D.Unsupported;
    }

    /// <summary>
    /// Returns true only when a model was built through the direct route and looks usable. On
    /// false, model is null if the route check failed. It may still hold the built but rejected
    /// model if a later check failed, so callers should test the return value rather than model.
    /// </summary>
    public static bool TryCreateDirectModel(Shape4D.Shape4DType shapeType, float resolution, out ShapeModel4D model)
    {
        model = null;
        // Unlike Create, this checks the route before any duoprism lookup. A type that
        // TryGetDuoprismSides recognises but whose route is not DirectShapeModel returns false
        // here, even though Create would build it.
        if (GetRuntimeGeometryRoute(shapeType) != ShapeGeometryRoute4D.DirectShapeModel)
        {
            return false;
        }

        // Create runs its route lookup again. Because the route was already confirmed as
        // DirectShapeModel, Create reaches either the duoprism path or the switch.
        model = Create(shapeType, resolution);
        // The checks short-circuit left to right. The null test guards the property reads, and
        // IsValid runs only on models with at least one vertex and one edge. A placeholder or
        // empty custom model that fails any of these makes the method return false.
        return model != null && model.VertexCount > 0 && model.EdgeCount > 0 && model.IsValid();
    }
}
