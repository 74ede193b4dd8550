/*
 * Maps 4×4 Coxeter matrices and active-node masks to named 4D polytope types, and builds or
 * relabels Wythoff shapes with that identity. TryResolveFiniteCoxeterAuthoringRoute tries the
 * routes in a fixed order: a regular-star preset, a finiteness test, a known diagram under some
 * node permutation, a linear chain (including chain-built duoprisms), a branched form, and finally
 * a trial build whose face-size fingerprint must match exactly one prismatic template. The
 * TryAttach* helpers follow the same order to relabel an already built shape. They keep its model,
 * incidence and group count and change only the label, topology id, display text and runtime type.
 * Permutation helpers share one convention: target node i corresponds to source node
 * permutation[i], and active masks are remapped the same way. Slice and honeycomb entry points try
 * the exact generators first and fall back to an unsupported-route model.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Shape4D;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Wraps a model that has no finite Coxeter route in a Custom shape with group count 0.
    /// Inferred edges and faces are kept only when both lists exist, the edge list is non-empty and
    /// the two lists have equal length; otherwise both are passed as null so the shape carries no
    /// cell incidence.
    /// </summary>
    private static CoxeterWythoffShape4D CreateGeneralCoxeterNonFinitePreviewShape(string label, int activeNodeMask, ShapeModel4D model)
    {
        // These start as null because the short-circuit on a null model skips the call that would
        // assign them, and the conditional arguments below still read them.
        List<int[]> edges = null;
        List<int[]> faces = null;
        bool hasCellIncidence =
            model != null &&
            CoxeterWythoffEngine4D.TryInferConvexCellIncidence(label, model, out edges, out faces, out _) &&
            edges != null &&
            faces != null &&
            edges.Count > 0 &&
            faces.Count == edges.Count;

        return new CoxeterWythoffShape4D(
            label,
            string.Empty,
            string.Empty,
            Shape4D.Shape4DType.Custom,
            GetCustomCoxeterActiveNodes(activeNodeMask),
            model,
            hasCellIncidence ? edges : null,
            hasCellIncidence ? faces : null,
            0);
    }

    /// <summary>
    /// Joins the three link orders and the mask with dashes, so m01=3, m12=3, m13=4 with mask 5
    /// gives "3-3-4-5".
    /// </summary>
    private static string BuildGeneralBranchTopologyCacheKey(int m01, int m12, int m13, int activeMask)
    {
        return string.Format("{0}-{1}-{2}-{3}", m01, m12, m13, activeMask);
    }

    /// <summary>
    /// Builds the branched Wythoff shape around node 1 and reports success only when the engine
    /// succeeds and yields a model. When requireCellIncidence is set, that model must also carry
    /// cell incidence. If the engine succeeds but either check fails, the method returns false and
    /// shape is still the engine's output.
    /// </summary>
    private static bool TryCreateGeneralCoxeterBranchCandidate(
        int m01,
        int m12,
        int m13,
        int sanitizedMask,
        int[] activeNodes,
        float scale,
        out CoxeterWythoffShape4D shape,
        out string failureReason,
        bool requireCellIncidence = true)
    {
        // Node 1 is the branch point linked to 0, 2 and 3; every other pair is 2 (commuting). With
        // m01=m12=m13=3 this equals the D4 target matrix used in
        // TryResolveFiniteMatrixToKnownDiagram.
        int[,] matrix =
        {
            { 1, m01, 2, 2 },
            { m01, 1, m12, m13 },
            { 2, m12, 1, 2 },
            { 2, m13, 2, 1 }
        };

        if (!CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff(
                BuildGeneralBranchRouteLabel(m01, m12, m13, sanitizedMask),
                string.Empty,
                string.Empty,
                Shape4D.Shape4DType.Custom,
                matrix,
                activeNodes,
                scale,
                out shape,
                out failureReason))
        {
            return false;
        }

        return shape?.Model != null && (!requireCellIncidence || shape.HasCellIncidence);
    }

    /// <summary>
    /// Relabels a branched shape only when the branch preview accepts the mask and the model's
    /// fingerprint matches exactly one prismatic template. Unlike the chain variant, it does not
    /// require cell incidence. On every false return taggedShape is the unchanged source.
    /// </summary>
    private static bool TryAttachGeneralBranchRuntimeMetadata(
        string label,
        int m01,
        int m12,
        int m13,
        int activeNodeMask,
        CoxeterWythoffShape4D source,
        out CoxeterWythoffShape4D taggedShape)
    {
        if (source == null || source.Model == null)
        {
            taggedShape = source;
            return false;
        }

        if (!SupportsGeneralCoxeterActiveNodeMaskForShape(Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview, m01, m12, m13, activeNodeMask))
        {
            taggedShape = source;
            return false;
        }

        if (TryResolveGeneralChainPrismaticRuntimeShape(source, out Shape4D.Shape4DType runtimeShape))
        {
            // Only identity fields change: the topology id is empty and the display text comes
            // from the catalog. Model, incidence arrays and group count are reused as is.
            taggedShape = new CoxeterWythoffShape4D(
                label,
                string.Empty,
                Shape4D.ShapeCatalog.GetDisplayName(runtimeShape),
                runtimeShape,
                source.ActiveNodes,
                source.Model,
                source.CellVertexIndices,
                source.CellFaceIndices,
                source.GroupElementCount);
            return true;
        }

        taggedShape = source;
        return false;
    }

    /// <summary>
    /// Relabels a chain shape, which must already have a model and cell incidence. The duoprism
    /// route is checked before the prismatic fingerprint, and both require the chain preview to
    /// accept the mask.
    /// </summary>
    private static bool TryAttachGeneralChainRuntimeMetadata(
        string label,
        int m01,
        int m12,
        int m23,
        int activeNodeMask,
        CoxeterWythoffShape4D source,
        out CoxeterWythoffShape4D taggedShape)
    {
        if (source == null || source.Model == null || !source.HasCellIncidence)
        {
            taggedShape = source;
            return false;
        }

        // m12 == 2 cuts the chain 0-1-2-3 into two independent links, {m01} on nodes 0-1 and {m23}
        // on nodes 2-3, which is the duoprism case.
        if (m12 == 2 &&
            SupportsGeneralCoxeterActiveNodeMaskForShape(Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview, m01, m12, m23, activeNodeMask) &&
            TryResolveGeneralChainDuoprismRuntimeShape(m01, m23, out Shape4D.Shape4DType duoprismRuntimeShape))
        {
            // The smaller order goes first so the text does not depend on side: m01=5, m23=3 gives
            // "{3}x{5}", with doubled braces emitting literal braces.
            int p = Mathf.Min(m01, m23);
            int q = Mathf.Max(m01, m23);
            taggedShape = new CoxeterWythoffShape4D(
                label,
                string.Empty,
                string.Format("{{{0}}}x{{{1}}}", p, q),
                duoprismRuntimeShape,
                source.ActiveNodes,
                source.Model,
                source.CellVertexIndices,
                source.CellFaceIndices,
                source.GroupElementCount);
            return true;
        }

        if (SupportsGeneralCoxeterActiveNodeMaskForShape(Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview, m01, m12, m23, activeNodeMask) &&
            TryResolveGeneralChainPrismaticRuntimeShape(source, out Shape4D.Shape4DType runtimeShape))
        {
            taggedShape = new CoxeterWythoffShape4D(
                label,
                string.Empty,
                Shape4D.ShapeCatalog.GetDisplayName(runtimeShape),
                runtimeShape,
                source.ActiveNodes,
                source.Model,
                source.CellVertexIndices,
                source.CellFaceIndices,
                source.GroupElementCount);
            return true;
        }

        taggedShape = source;
        return false;
    }

    /// <summary>
    /// Relabels a shape built from an arbitrary finite matrix. If the matrix can be permuted into
    /// chain form, the result is decided entirely by the chain variant, and the branch and
    /// fingerprint routes below are not tried. Only a matrix that is not chain-shaped can fall
    /// through to them.
    /// </summary>
    private static bool TryAttachGeneralFiniteMatrixRuntimeMetadata(
        string label,
        int[,] matrix,
        int activeNodeMask,
        CoxeterWythoffShape4D source,
        out CoxeterWythoffShape4D taggedShape)
    {
        if (source == null || source.Model == null || !source.HasCellIncidence)
        {
            taggedShape = source;
            return false;
        }

        if (TryResolveFiniteMatrixToGeneralChain(matrix, activeNodeMask, out int chainM01, out int chainM12, out int chainM23, out int remappedChainMask))
        {
            return TryAttachGeneralChainRuntimeMetadata(label, chainM01, chainM12, chainM23, remappedChainMask, source, out taggedShape);
        }

        // A branch match needs a catalog topology id here. Its spec then supplies the topology id,
        // the Schläfli text and the runtime type all at once.
        if (TryResolveFiniteMatrixToGeneralBranch(matrix, activeNodeMask, out int branchM01, out int branchM12, out int branchM13, out int remappedBranchMask) &&
            TryResolveGeneralCoxeterBranchPreviewTopologyId(branchM01, branchM12, branchM13, remappedBranchMask, out string topologyId) &&
            Shape4D.CoxeterTopologyCatalog4D.TryGetById(topologyId, out Shape4D.CoxeterTopologySpec4D spec))
        {
            taggedShape = new CoxeterWythoffShape4D(
                label,
                topologyId,
                spec.schlafli,
                spec.runtimeShape,
                source.ActiveNodes,
                source.Model,
                source.CellVertexIndices,
                source.CellFaceIndices,
                source.GroupElementCount);
            return true;
        }

        // Last resort, reached only when neither the chain nor the branch catalog route applies.
        // No mask check is made on this path.
        if (TryResolveGeneralChainPrismaticRuntimeShape(source, out Shape4D.Shape4DType chainRuntimeShape))
        {
            taggedShape = new CoxeterWythoffShape4D(
                label,
                string.Empty,
                Shape4D.ShapeCatalog.GetDisplayName(chainRuntimeShape),
                chainRuntimeShape,
                source.ActiveNodes,
                source.Model,
                source.CellVertexIndices,
                source.CellFaceIndices,
                source.GroupElementCount);
            return true;
        }

        taggedShape = source;
        return false;
    }

    /// <summary>
    /// Resolves the authoring controls to a display label and a truth tag. The tag is "EXACT" for
    /// catalogued, duoprism or fingerprint-matched shapes, "INVALID" for an infinite group, and
    /// "BOUNDED" for any other finite matrix. It returns false only in the INVALID case. The order
    /// matters because earlier routes win when several would match.
    /// </summary>
    public static bool TryResolveFiniteCoxeterAuthoringRoute(
        int presetIndex,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23,
        int activeNodeMask,
        out string routeLabel,
        out string truthLabel,
        out string topologyId,
        out Shape4D.Shape4DType runtimeShape)
    {
        int sanitizedPresetIndex = SanitizeFiniteCoxeterPresetIndex(presetIndex);
        FiniteCoxeterPreset4D preset = FiniteCoxeterPresets[sanitizedPresetIndex];
        int sanitizedMask = SanitizeFiniteCoxeterActiveNodeMask(sanitizedPresetIndex, m01, m02, m03, m12, m13, m23, activeNodeMask);
        int[,] matrix = CreateFiniteCoxeterMatrix(m01, m02, m03, m12, m13, m23);

        // Defaults for the out values: the INVALID and BOUNDED returns leave runtimeShape as
        // Custom.
        topologyId = string.Empty;
        runtimeShape = Shape4D.Shape4DType.Custom;

        // A regular-star preset wins outright: the six link values and the mask are not consulted
        // on this path.
        if (preset.kind == FiniteCoxeterPresetKind4D.RegularStar &&
            Shape4D.CoxeterTopologyCatalog4D.TryGetByRuntimeShape(preset.regularStarShape, out Shape4D.CoxeterTopologySpec4D starSpec))
        {
            routeLabel = starSpec.displayName;
            truthLabel = "EXACT";
            topologyId = starSpec.id;
            runtimeShape = starSpec.runtimeShape;
            return true;
        }

        // Rejects the matrix before any route is tried, so every later route can assume the group
        // is finite.
        if (!IsFiniteCoxeterMatrix(matrix))
        {
            routeLabel = "Non-finite " + GetFiniteCoxeterMatrixLabel(matrix);
            truthLabel = "INVALID";
            return false;
        }

        if (TryResolveFiniteMatrixToKnownDiagram(matrix, sanitizedMask, out CoxeterDiagram4D knownDiagram, out int knownMask) &&
            TryResolveCustomCoxeterTopologyId(knownDiagram, knownMask, out topologyId) &&
            Shape4D.CoxeterTopologyCatalog4D.TryGetById(topologyId, out Shape4D.CoxeterTopologySpec4D knownSpec))
        {
            routeLabel = knownSpec.displayName;
            truthLabel = "EXACT";
            runtimeShape = knownSpec.runtimeShape;
            return true;
        }

        if (TryResolveFiniteMatrixToGeneralChain(matrix, sanitizedMask, out int chainM01, out int chainM12, out int chainM23, out int remappedMask))
        {
            if (TryResolveGeneralCoxeterChainPreviewTopologyId(chainM01, chainM12, chainM23, remappedMask, out topologyId) &&
                Shape4D.CoxeterTopologyCatalog4D.TryGetById(topologyId, out Shape4D.CoxeterTopologySpec4D chainSpec))
            {
                routeLabel = chainSpec.displayName;
                truthLabel = "EXACT";
                runtimeShape = chainSpec.runtimeShape;
                return true;
            }

            // Fallback for a split chain that the chain preview catalog does not list. It checks
            // only the two link orders and ignores the mask.
            if (chainM12 == 2 && TryResolveGeneralChainDuoprismRuntimeShape(chainM01, chainM23, out Shape4D.Shape4DType duoprismRuntimeShape))
            {
                routeLabel = Shape4D.ShapeCatalog.GetDisplayName(duoprismRuntimeShape);
                truthLabel = "EXACT";
                runtimeShape = duoprismRuntimeShape;
                return true;
            }
        }

        if (TryResolveFiniteMatrixToGeneralBranch(matrix, sanitizedMask, out int branchM01, out int branchM12, out int branchM13, out int remappedBranchMask) &&
            TryResolveGeneralCoxeterBranchPreviewTopologyId(branchM01, branchM12, branchM13, remappedBranchMask, out topologyId) &&
            Shape4D.CoxeterTopologyCatalog4D.TryGetById(topologyId, out Shape4D.CoxeterTopologySpec4D branchSpec))
        {
            routeLabel = branchSpec.displayName;
            truthLabel = "EXACT";
            runtimeShape = branchSpec.runtimeShape;
            return true;
        }

        // Builds the real polytope at scale 1 purely to fingerprint it against prismatic
        // templates. The probe shape and its failure reason are discarded.
        int[] activeNodes = GetCustomCoxeterActiveNodes(sanitizedMask);
        if (CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff(
                "Finite Coxeter route probe",
                string.Empty,
                string.Empty,
                Shape4D.Shape4DType.Custom,
                matrix,
                activeNodes,
                1f,
                out CoxeterWythoffShape4D routeShape,
                out _))
        {
            if (routeShape?.Model != null &&
                TryResolveGeneralChainPrismaticRuntimeShape(routeShape, out Shape4D.Shape4DType exactChainRuntimeShape))
            {
                routeLabel = Shape4D.ShapeCatalog.GetDisplayName(exactChainRuntimeShape);
                truthLabel = "EXACT";
                runtimeShape = exactChainRuntimeShape;
                return true;
            }
        }

        // Any finite matrix that matched no exact route still succeeds, labelled with its matrix
        // text.
        routeLabel = "Finite Matrix " + GetFiniteCoxeterMatrixLabel(matrix);
        truthLabel = "BOUNDED";
        return true;
    }

    /// <summary>
    /// Order-insensitive mapping of a {p}x{q} duoprism to a runtime type. The listed pairs get
    /// dedicated types and any other pair with both sides ≥ 3 gets DuoprismCustom, so (8,5) →
    /// Duoprism5x8 and (3,4) → DuoprismCustom. If either side is below 3 the result stays Custom
    /// and the method returns false.
    /// </summary>
    private static bool TryResolveGeneralChainDuoprismRuntimeShape(int p, int q, out Shape4D.Shape4DType runtimeShape)
    {
        int left = Mathf.Min(p, q);
        int right = Mathf.Max(p, q);
        Shape4D.Shape4DType candidate = Shape4D.Shape4DType.Custom;

        if (left == 3 && right == 3) candidate = Shape4D.Shape4DType.Duoprism3x3;
        else if (left == 3 && right == 5) candidate = Shape4D.Shape4DType.Duoprism3x5;
        else if (left == 4 && right == 4) candidate = Shape4D.Shape4DType.Duoprism4x4;
        else if (left == 4 && right == 6) candidate = Shape4D.Shape4DType.Duoprism4x6;
        else if (left == 5 && right == 5) candidate = Shape4D.Shape4DType.Duoprism5x5;
        else if (left == 5 && right == 8) candidate = Shape4D.Shape4DType.Duoprism5x8;
        else if (left == 6 && right == 8) candidate = Shape4D.Shape4DType.Duoprism6x8;
        else if (left == 7 && right == 9) candidate = Shape4D.Shape4DType.Duoprism7x9;
        else if (left == 8 && right == 8) candidate = Shape4D.Shape4DType.Duoprism8x8;
        else if (left >= 3 && right >= 3) candidate = Shape4D.Shape4DType.DuoprismCustom;

        runtimeShape = candidate;
        return runtimeShape != Shape4D.Shape4DType.Custom;
    }

    /// <summary>
    /// Returns the first Diagram-kind preset whose diagram equals the sanitized input. With no
    /// match it falls back to index 1, the same preset the short slice overloads use.
    /// </summary>
    private static int ResolveFiniteCoxeterPresetIndexForDiagram(CoxeterDiagram4D diagram)
    {
        for (int i = 0; i < FiniteCoxeterPresets.Length; i++)
        {
            if (FiniteCoxeterPresets[i].kind == FiniteCoxeterPresetKind4D.Diagram &&
                FiniteCoxeterPresets[i].diagram == SanitizeCustomCoxeterDiagram(diagram))
            {
                return i;
            }
        }

        return 1;
    }

    /// <summary>
    /// Only regular-star presets produce an overlay. Other presets return false with an empty
    /// reason, which lets callers tell "not applicable" apart from a generation failure, which
    /// returns a message.
    /// </summary>
    private static bool TryCreateFiniteCoxeterPresetOverlayShape(
        int presetIndex,
        float scale,
        out CoxeterWythoffShape4D shape,
        out string failureReason)
    {
        int sanitizedPresetIndex = SanitizeFiniteCoxeterPresetIndex(presetIndex);
        FiniteCoxeterPreset4D preset = FiniteCoxeterPresets[sanitizedPresetIndex];
        if (preset.kind != FiniteCoxeterPresetKind4D.RegularStar)
        {
            shape = null;
            failureReason = string.Empty;
            return false;
        }

        if (CoxeterWythoffEngine4D.TryCreateRegularStar(
                preset.regularStarShape,
                scale,
                out shape) &&
            shape?.Model != null)
        {
            failureReason = string.Empty;
            return true;
        }

        failureReason = "Regular star preset '" + preset.label + "' failed exact incidence generation.";
        return false;
    }

    /// <summary>
    /// Tests the six reference diagrams in a fixed order, each given as upper-triangle values (m01,
    /// m02, m03, m12, m13, m23), and returns the first one the matrix is a relabelling of. A4, B4,
    /// F4 and H4 are chains, A2xA2 is two separate links, and D4 branches at node 1.
    /// </summary>
    private static bool TryResolveFiniteMatrixToKnownDiagram(
        int[,] matrix,
        int activeNodeMask,
        out CoxeterDiagram4D diagram,
        out int resolvedMask)
    {
        if (TryResolveFiniteMatrixToKnownDiagramPermutation(
                matrix,
                CoxeterDiagram4D.A4,
                3, 2, 2, 3, 2, 3,
                activeNodeMask,
                3,
                out resolvedMask))
        {
            diagram = CoxeterDiagram4D.A4;
            return true;
        }

        if (TryResolveFiniteMatrixToKnownDiagramPermutation(
                matrix,
                CoxeterDiagram4D.B4,
                4, 2, 2, 3, 2, 3,
                activeNodeMask,
                3,
                out resolvedMask))
        {
            diagram = CoxeterDiagram4D.B4;
            return true;
        }

        if (TryResolveFiniteMatrixToKnownDiagramPermutation(
                matrix,
                CoxeterDiagram4D.F4,
                3, 2, 2, 4, 2, 3,
                activeNodeMask,
                3,
                out resolvedMask))
        {
            diagram = CoxeterDiagram4D.F4;
            return true;
        }

        if (TryResolveFiniteMatrixToKnownDiagramPermutation(
                matrix,
                CoxeterDiagram4D.H4,
                3, 2, 2, 3, 2, 5,
                activeNodeMask,
                3,
                out resolvedMask))
        {
            diagram = CoxeterDiagram4D.H4;
            return true;
        }

        // The fallback mask is 5 rather than 3 because A2xA2 links 0-1 and 2-3; bits 0 and 2 put
        // one active node in each component.
        if (TryResolveFiniteMatrixToKnownDiagramPermutation(
                matrix,
                CoxeterDiagram4D.A2xA2,
                3, 2, 2, 2, 2, 3,
                activeNodeMask,
                5,
                out resolvedMask))
        {
            diagram = CoxeterDiagram4D.A2xA2;
            return true;
        }

        if (TryResolveFiniteMatrixToKnownDiagramPermutation(
                matrix,
                CoxeterDiagram4D.D4,
                3, 2, 2, 3, 3, 2,
                activeNodeMask,
                3,
                out resolvedMask))
        {
            diagram = CoxeterDiagram4D.D4;
            return true;
        }

        // On failure the out values are A4 with mask 3 so callers always receive a definite
        // diagram, but the false return marks them as meaningless.
        diagram = CoxeterDiagram4D.A4;
        resolvedMask = 3;
        return false;
    }

    /// <summary>
    /// Finds a node relabelling that turns the matrix into the target and whose remapped mask the
    /// diagram supports. A relabelling that also has a topology id returns at once. Otherwise the
    /// first supported relabelling is returned with true, even without a topology id, and callers
    /// such as the authoring route must check the id again.
    /// </summary>
    private static bool TryResolveFiniteMatrixToKnownDiagramPermutation(
        int[,] matrix,
        CoxeterDiagram4D diagram,
        int targetM01,
        int targetM02,
        int targetM03,
        int targetM12,
        int targetM13,
        int targetM23,
        int activeNodeMask,
        int fallbackMask,
        out int resolvedMask)
    {
        int[,] targetMatrix = CreateFiniteCoxeterMatrix(targetM01, targetM02, targetM03, targetM12, targetM13, targetM23);
        int sourceMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        int[][] permutations = GetAllPermutations4();
        int bestMask = fallbackMask;
        bool hasCandidate = false;

        for (int i = 0; i < permutations.Length; i++)
        {
            int[] permutation = permutations[i];
            if (!MatchesFiniteCoxeterPermutation(matrix, targetMatrix, permutation))
            {
                continue;
            }

            int remappedMask = RemapFiniteCoxeterActiveNodeMaskByPermutation(sourceMask, permutation);
            if (!SupportsCustomCoxeterActiveNodeMask(diagram, remappedMask))
            {
                continue;
            }

            if (TryResolveCustomCoxeterTopologyId(diagram, remappedMask, out _))
            {
                resolvedMask = remappedMask;
                return true;
            }

            if (!hasCandidate)
            {
                bestMask = remappedMask;
                hasCandidate = true;
            }
        }

        resolvedMask = hasCandidate ? bestMask : fallbackMask;
        return hasCandidate;
    }

    /// <summary>
    /// Requires target[i, j] == source[permutation[i], permutation[j]] for all 16 entries, diagonal
    /// included, so target node i stands for source node permutation[i].
    /// </summary>
    private static bool MatchesFiniteCoxeterPermutation(int[,] source, int[,] target, int[] permutation)
    {
        if (source == null || target == null || permutation == null || permutation.Length != 4)
        {
            return false;
        }

        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                if (source[permutation[i], permutation[j]] != target[i, j])
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Moves bit permutation[i] of the source mask to bit i, matching the node convention above.
    /// For example, with permutation {2, 0, 1, 3}, mask 0b0100 (node 2) becomes 0b0001, because
    /// permutation[0] is 2.
    /// </summary>
    private static int RemapFiniteCoxeterActiveNodeMaskByPermutation(int activeNodeMask, int[] permutation)
    {
        int remapped = 0;
        for (int i = 0; i < 4; i++)
        {
            if ((activeNodeMask & (1 << permutation[i])) != 0)
            {
                remapped |= 1 << i;
            }
        }

        return SanitizeCustomCoxeterActiveNodeMask(remapped);
    }

    /// <summary>
    /// Compares only the upper triangle against the six given values; the diagonal and lower
    /// triangle are not read.
    /// </summary>
    private static bool TryResolveFiniteMatrixToExactValues(
        int[,] matrix,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23)
    {
        return matrix != null &&
               matrix.GetLength(0) == 4 &&
               matrix.GetLength(1) == 4 &&
               matrix[0, 1] == m01 &&
               matrix[0, 2] == m02 &&
               matrix[0, 3] == m03 &&
               matrix[1, 2] == m12 &&
               matrix[1, 3] == m13 &&
               matrix[2, 3] == m23;
    }

    /// <summary>
    /// A matrix is in chain form when the non-neighbour pairs 0-2, 0-3 and 1-3 all commute (order
    /// 2), which leaves only the path 0-1-2-3. Links of 2 inside the path are allowed. On failure
    /// all three orders are set to 2.
    /// </summary>
    private static bool TryResolveFiniteMatrixToGeneralChain(int[,] matrix, out int m01, out int m12, out int m23)
    {
        if (matrix != null &&
            matrix.GetLength(0) == 4 &&
            matrix.GetLength(1) == 4 &&
            matrix[0, 2] == 2 &&
            matrix[0, 3] == 2 &&
            matrix[1, 3] == 2)
        {
            m01 = matrix[0, 1];
            m12 = matrix[1, 2];
            m23 = matrix[2, 3];
            return true;
        }

        m01 = 2;
        m12 = 2;
        m23 = 2;
        return false;
    }

    /// <summary>
    /// The identity ordering is tried before any permutation, so a matrix already in chain form
    /// keeps its node order and mask. A chain form is accepted only if its signature is supported.
    /// </summary>
    private static bool TryResolveFiniteMatrixToGeneralChain(
        int[,] matrix,
        int activeNodeMask,
        out int m01,
        out int m12,
        out int m23,
        out int remappedActiveNodeMask)
    {
        if (TryResolveFiniteMatrixToGeneralChain(matrix, out m01, out m12, out m23) &&
            SupportsGeneralCoxeterChainSignature(m01, m12, m23))
        {
            remappedActiveNodeMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
            return true;
        }

        int[][] permutations = GetAllPermutations4();
        for (int i = 0; i < permutations.Length; i++)
        {
            if (TryResolveFiniteMatrixToPermutedGeneralChain(matrix, permutations[i], out m01, out m12, out m23) &&
                SupportsGeneralCoxeterChainSignature(m01, m12, m23))
            {
                remappedActiveNodeMask = RemapFiniteCoxeterActiveNodeMaskByPermutation(activeNodeMask, permutations[i]);
                return true;
            }
        }

        m01 = 2;
        m12 = 2;
        m23 = 2;
        remappedActiveNodeMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        return false;
    }

    /// <summary>
    /// Branch form requires pairs 0-2, 0-3 and 2-3 to commute, leaving node 1 as the hub linked to
    /// 0, 2 and 3.
    /// </summary>
    private static bool TryResolveFiniteMatrixToGeneralBranch(int[,] matrix, out int m01, out int m12, out int m13)
    {
        if (matrix != null &&
            matrix.GetLength(0) == 4 &&
            matrix.GetLength(1) == 4 &&
            matrix[0, 2] == 2 &&
            matrix[0, 3] == 2 &&
            matrix[2, 3] == 2)
        {
            m01 = matrix[0, 1];
            m12 = matrix[1, 2];
            m13 = matrix[1, 3];
            return true;
        }

        m01 = 2;
        m12 = 2;
        m13 = 2;
        return false;
    }

    private static bool TryResolveFiniteMatrixToGeneralBranch(
        int[,] matrix,
        int activeNodeMask,
        out int m01,
        out int m12,
        out int m13,
        out int remappedActiveNodeMask)
    {
        if (TryResolveFiniteMatrixToGeneralBranch(matrix, out m01, out m12, out m13) &&
            SupportsGeneralCoxeterBranchSignature(m01, m12, m13))
        {
            remappedActiveNodeMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
            return true;
        }

        int[][] permutations = GetAllPermutations4();
        for (int i = 0; i < permutations.Length; i++)
        {
            if (TryResolveFiniteMatrixToPermutedGeneralBranch(matrix, permutations[i], out m01, out m12, out m13) &&
                SupportsGeneralCoxeterBranchSignature(m01, m12, m13))
            {
                remappedActiveNodeMask = RemapFiniteCoxeterActiveNodeMaskByPermutation(activeNodeMask, permutations[i]);
                return true;
            }
        }

        m01 = 2;
        m12 = 2;
        m13 = 2;
        remappedActiveNodeMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        return false;
    }

    /// <summary>
    /// Reads the permutation as path order a-b-c-d, so the chain orders are taken from pairs (a,b),
    /// (b,c) and (c,d).
    /// </summary>
    private static bool TryResolveFiniteMatrixToPermutedGeneralChain(int[,] matrix, int[] permutation, out int m01, out int m12, out int m23)
    {
        if (matrix == null || matrix.GetLength(0) != 4 || matrix.GetLength(1) != 4 || permutation == null || permutation.Length != 4)
        {
            m01 = 2;
            m12 = 2;
            m23 = 2;
            return false;
        }

        int a = permutation[0];
        int b = permutation[1];
        int c = permutation[2];
        int d = permutation[3];

        if (matrix[a, c] != 2 || matrix[a, d] != 2 || matrix[b, d] != 2)
        {
            m01 = 2;
            m12 = 2;
            m23 = 2;
            return false;
        }

        m01 = matrix[a, b];
        m12 = matrix[b, c];
        m23 = matrix[c, d];
        return true;
    }

    /// <summary>
    /// Reads b as the hub and a, c, d as its leaves, which must commute pairwise.
    /// </summary>
    private static bool TryResolveFiniteMatrixToPermutedGeneralBranch(int[,] matrix, int[] permutation, out int m01, out int m12, out int m13)
    {
        if (matrix == null || matrix.GetLength(0) != 4 || matrix.GetLength(1) != 4 || permutation == null || permutation.Length != 4)
        {
            m01 = 2;
            m12 = 2;
            m13 = 2;
            return false;
        }

        int a = permutation[0];
        int b = permutation[1];
        int c = permutation[2];
        int d = permutation[3];

        if (matrix[a, c] != 2 || matrix[a, d] != 2 || matrix[c, d] != 2)
        {
            m01 = 2;
            m12 = 2;
            m13 = 2;
            return false;
        }

        m01 = matrix[a, b];
        m12 = matrix[b, c];
        m13 = matrix[b, d];
        return true;
    }

    /// <summary>
    /// Builds text in the unpermuted node order. Chain form comes first, e.g. "{3,4,3}". Branch
    /// form is prefixed "D4", e.g. "D4 {3,3,4}". Anything else prints the upper triangle as
    /// "[m01,m02,m03;m12,m13;m23]".
    /// </summary>
    private static string GetFiniteCoxeterMatrixLabel(int[,] matrix)
    {
        if (TryResolveFiniteMatrixToGeneralChain(matrix, out int m01, out int m12, out int m23))
        {
            return string.Format("{{{0},{1},{2}}}", m01, m12, m23);
        }

        if (TryResolveFiniteMatrixToGeneralBranch(matrix, out int branchM01, out int branchM12, out int branchM13))
        {
            return string.Format("D4 {{{0},{1},{2}}}", branchM01, branchM12, branchM13);
        }

        return string.Format(
            "[{0},{1},{2};{3},{4};{5}]",
            matrix[0, 1],
            matrix[0, 2],
            matrix[0, 3],
            matrix[1, 2],
            matrix[1, 3],
            matrix[2, 3]);
    }

    /// <summary>
    /// Tests whether the Coxeter group is finite, which holds exactly when the matrix with 1 on the
    /// diagonal and −cos(π/m) off it is positive definite. Orders below 2 and asymmetric entries
    /// are rejected up front, and the input diagonal is never read.
    /// </summary>
    private static bool IsFiniteCoxeterMatrix(int[,] matrix)
    {
        if (matrix == null || matrix.GetLength(0) != 4 || matrix.GetLength(1) != 4)
        {
            return false;
        }

        try
        {
            double[,] M = new double[4, 4];
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    if (i == j)
                    {
                        M[i, j] = 1.0;
                    }
                    else
                    {
                        if (matrix[i, j] < 2 || matrix[i, j] != matrix[j, i]) return false;
                        M[i, j] = -Math.Cos(Math.PI / matrix[i, j]);
                    }
                }
            }

            // Cholesky factorisation succeeds only for a positive-definite matrix. For the chain
            // 3-3-3 the pivots are 1, 0.75, 2/3 and 0.625, so it passes. A pivot at or below 1e-9
            // rejects the matrix, so semi-definite (affine) cases count as non-finite.
            double[,] L = new double[4, 4];
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j <= i; ++j)
                {
                    double sum = M[i, j];
                    for (int k = 0; k < j; ++k) sum -= L[i, k] * L[j, k];
                    if (i == j) 
                    {
                        if (sum <= 1e-9) return false;
                        L[i, j] = Math.Sqrt(sum);
                    }
                    else 
                    {
                        if (Math.Abs(L[j, j]) <= 1e-9) return false;
                        L[i, j] = sum / L[j, j];
                    }
                }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Identifies a model by building every candidate template at scale 1 and comparing
    /// fingerprints. The match must be unique: a second hit resets the result to Custom and returns
    /// false, and templates that fail to build are skipped.
    /// </summary>
    private static bool TryResolveGeneralChainPrismaticRuntimeShape(
        CoxeterWythoffShape4D source,
        out Shape4D.Shape4DType runtimeShape)
    {
        runtimeShape = Shape4D.Shape4DType.Custom;

        if (source?.Model == null || !source.Model.IsValid())
        {
            return false;
        }

        int rawMatchCount = 0;
        for (int i = 0; i < ExactGeneralChainPrismaticRuntimeShapes.Length; i++)
        {
            Shape4D.Shape4DType candidate = ExactGeneralChainPrismaticRuntimeShapes[i];
            ShapeModel4D templateModel = Create(candidate, 1f);
            if (templateModel == null || !templateModel.IsValid())
            {
                continue;
            }

            if (!MatchesExactRuntimeShapeFingerprint(source.Model, templateModel))
            {
                continue;
            }

            runtimeShape = candidate;
            rawMatchCount += 1;
            if (rawMatchCount > 1)
            {
                runtimeShape = Shape4D.Shape4DType.Custom;
                return false;
            }
        }

        return rawMatchCount == 1;
    }

    /// <summary>
    /// Coarse equality: vertex, edge and face counts must agree, and so must the histogram of face
    /// polygon sizes. Connectivity itself is not compared.
    /// </summary>
    private static bool MatchesExactRuntimeShapeFingerprint(ShapeModel4D left, ShapeModel4D right)
    {
        if (left == null || right == null)
        {
            return false;
        }

        if (left.VertexCount != right.VertexCount ||
            left.EdgeCount != right.EdgeCount ||
            left.FaceCount != right.FaceCount)
        {
            return false;
        }

        return string.Equals(
            BuildFacePolygonFingerprint(left),
            BuildFacePolygonFingerprint(right),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts faces by vertex count in ascending size order. A model with 6 squares and 8 triangles
    /// gives "3x8|4x6", and a null polygon counts as size 0. A null or faceless model gives an
    /// empty string.
    /// </summary>
    private static string BuildFacePolygonFingerprint(ShapeModel4D model)
    {
        if (model == null || model.FacePolygons == null || model.FacePolygons.Count == 0)
        {
            return string.Empty;
        }

        SortedDictionary<int, int> counts = new SortedDictionary<int, int>();
        for (int faceIndex = 0; faceIndex < model.FacePolygons.Count; faceIndex++)
        {
            int polygonSize = model.FacePolygons[faceIndex]?.Length ?? 0;
            if (!counts.TryGetValue(polygonSize, out int existingCount))
            {
                counts[polygonSize] = 1;
            }
            else
            {
                counts[polygonSize] = existingCount + 1;
            }
        }

        StringBuilder builder = new StringBuilder();
        foreach (KeyValuePair<int, int> entry in counts)
        {
            if (builder.Length > 0)
            {
                builder.Append('|');
            }

            builder.Append(entry.Key);
            builder.Append('x');
            builder.Append(entry.Value);
        }

        return builder.ToString();
    }

    /// <summary>
    /// This overload and the next use finite preset 1 with its link values and default mask, so
    /// only the source shape and slice position vary.
    /// </summary>
    public static ShapeModel4D CreatePolytopeSliceModel(
        int sourceIndex,
        float sliceW,
        float fallbackRibbonThickness = 0.08f)
    {
        GetFiniteCoxeterPresetEdges(1, out int m01, out int m02, out int m03, out int m12, out int m13, out int m23);
        return CreatePolytopeSliceModel(
            GetPolytopeSliceSourceShape(sourceIndex),
            sliceW,
            fallbackRibbonThickness,
            1,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            GetFiniteCoxeterPresetDefaultActiveNodeMask(1));
    }

    public static ShapeModel4D CreatePolytopeSliceModel(
        Shape4D.Shape4DType sourceShape,
        float sliceW,
        float fallbackRibbonThickness = 0.08f)
    {
        GetFiniteCoxeterPresetEdges(1, out int m01, out int m02, out int m03, out int m12, out int m13, out int m23);
        return CreatePolytopeSliceModel(
            sourceShape,
            sliceW,
            fallbackRibbonThickness,
            1,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            GetFiniteCoxeterPresetDefaultActiveNodeMask(1));
    }

    public static ShapeModel4D CreatePolytopeSliceModel(
        int sourceIndex,
        float sliceW,
        float fallbackRibbonThickness,
        int finitePresetIndex,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23,
        int activeNodeMask)
    {
        return CreatePolytopeSliceModel(
            GetPolytopeSliceSourceShape(sourceIndex),
            sliceW,
            fallbackRibbonThickness,
            finitePresetIndex,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            activeNodeMask);
    }

    /// <summary>
    /// The cell-aware slice built from a Wythoff source is preferred, and the ribbon thickness
    /// applies only to the direct-model fallback. When neither source is available the
    /// unsupported-route model is returned rather than null.
    /// </summary>
    public static ShapeModel4D CreatePolytopeSliceModel(
        Shape4D.Shape4DType sourceShape,
        float sliceW,
        float fallbackRibbonThickness,
        int finitePresetIndex,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23,
        int activeNodeMask)
    {
        if (TryCreateCellAwarePolytopeSliceSource(
                sourceShape,
                DefaultCustomPolyhedralHalfLengthW,
                finitePresetIndex,
                m01, m02, m03, m12, m13, m23, activeNodeMask,
                out CoxeterWythoffShape4D cellAwareSource))
        {
            return CreateCellAwarePolytopeSliceModel(cellAwareSource, sliceW);
        }

        if (TryCreateDirectPolytopeSliceSource(sourceShape, out ShapeModel4D directSource))
        {
            return CreatePolytopeSliceModel(directSource, sliceW, fallbackRibbonThickness);
        }

        return CreateUnsupportedRouteModel();
    }

    /// <summary>
    /// The origin preset index chooses the lattice origin, and all four axis extents are set to
    /// extent.
    /// </summary>
    public static ShapeModel4D CreateHoneycombLocalWindowModel(
        HoneycombLattice4D lattice,
        int originPresetIndex,
        int extent = 1,
        float spacing = 1f)
    {
        return CreateHoneycombLocalWindowModel(lattice, GetHoneycombOriginPreset(originPresetIndex), extent, spacing, new Vector4Int(extent, extent, extent, extent));
    }

    public static ShapeModel4D CreateHoneycombLocalWindowModel(
        HoneycombLattice4D lattice,
        Vector4Int origin,
        int extent = 1,
        float spacing = 1f)
    {
        return CreateHoneycombLocalWindowModel(lattice, origin, extent, spacing, new Vector4Int(extent, extent, extent, extent));
    }

    /// <summary>
    /// A chunk is shown only when it has a valid model, and it is rendered as separated cells
    /// spaced by spacing. If the chunk was created but its model is invalid, the logged reason is
    /// whatever the chunk generator left in failureReason.
    /// </summary>
    public static ShapeModel4D CreateHoneycombLocalWindowModel(
        HoneycombLattice4D lattice,
        Vector4Int origin,
        int extent,
        float spacing,
        Vector4Int axisExtents)
    {
        if (TryCreateHoneycombLocalWindowChunk(lattice, origin, extent, spacing, axisExtents, out HoneycombChunk4D chunk, out string failureReason))
        {
            if (chunk?.Model != null && chunk.Model.IsValid())
            {
                return HoneycombSolver4D.CreateSeparatedCellPreview(chunk, spacing).Model;
            }
        }

        Debug.LogError(
            "Custom honeycomb window generator failed for " +
            GetHoneycombLatticeLabel(lattice) +
            " " + GetHoneycombOriginLabel(origin) + ": " +
            failureReason);
        return CreateUnsupportedRouteModel();
    }
}
