/*
 * Exposes a table of finite Coxeter presets and the checks that send shape authoring down the
 * right Coxeter route. Every preset accessor clamps its index first, then reads one field of a
 * FiniteCoxeterPresets entry. The six edge orders a preset returns feed CreateFiniteCoxeterMatrix
 * or the label resolvers. General chain and branch previews first test whether a signature is
 * supported, then resolve a topology id that CreateCoxeterUniformModel can build. The shape-type
 * predicates at the end decide which of these paths a Shape4DType takes.
 */
using UnityEngine;

public static partial class ShapeModelFactory4D
{
    public static int FiniteCoxeterPresetCount => FiniteCoxeterPresets.Length;

    public static int SanitizeFiniteCoxeterPresetIndex(int presetIndex)
    {
        // Clamps into the table's range, so an index below zero reads the first preset and one
        // past the end reads the last; if the table held 8 presets, 12 would become 7. Every
        // preset getter below goes through this.
        return Mathf.Clamp(presetIndex, 0, FiniteCoxeterPresets.Length - 1);
    }

    public static string GetFiniteCoxeterPresetLabel(int presetIndex)
    {
        return FiniteCoxeterPresets[SanitizeFiniteCoxeterPresetIndex(presetIndex)].label;
    }

    public static bool IsFiniteCoxeterRegularStarPreset(int presetIndex)
    {
        return FiniteCoxeterPresets[SanitizeFiniteCoxeterPresetIndex(presetIndex)].kind == FiniteCoxeterPresetKind4D.RegularStar;
    }

    public static void GetFiniteCoxeterPresetEdges(int presetIndex, out int m01, out int m02, out int m03, out int m12, out int m13, out int m23)
    {
        // One clamped lookup supplies all six values, which are the entries for node pairs 0-1,
        // 0-2, 0-3, 1-2, 1-3 and 2-3.
        FiniteCoxeterPreset4D preset = FiniteCoxeterPresets[SanitizeFiniteCoxeterPresetIndex(presetIndex)];
        m01 = preset.m01;
        m02 = preset.m02;
        m03 = preset.m03;
        m12 = preset.m12;
        m13 = preset.m13;
        m23 = preset.m23;
    }

    public static int GetFiniteCoxeterPresetDefaultActiveNodeMask(int presetIndex)
    {
        return FiniteCoxeterPresets[SanitizeFiniteCoxeterPresetIndex(presetIndex)].defaultActiveNodeMask;
    }

    public static int SanitizeFiniteCoxeterEdgeOrder(int edgeOrder)
    {
        // Finite edge orders share the bounds used for general chain edges.
        return SanitizeGeneralCoxeterChainEdgeOrder(edgeOrder);
    }

    public static int SanitizeGeneralCoxeterChainEdgeOrder(int edgeOrder)
    {
        // Values outside [MinGeneralCoxeterChainEdgeOrder, MaxGeneralCoxeterChainEdgeOrder] snap
        // to the nearer bound.
        return Mathf.Clamp(edgeOrder, MinGeneralCoxeterChainEdgeOrder, MaxGeneralCoxeterChainEdgeOrder);
    }

    public static int[,] CreateFiniteCoxeterMatrix(int m01, int m02, int m03, int m12, int m13, int m23)
    {
        // Symmetric 4x4 matrix with 1 on the diagonal and entry [i,j] equal to [j,i] equal to mij,
        // so each of the six arguments appears twice.
        return new int[4, 4]
        {
            { 1, m01, m02, m03 },
            { m01, 1, m12, m13 },
            { m02, m12, 1, m23 },
            { m03, m13, m23, 1 }
        };
    }

    public static string GetFiniteCoxeterResolvedRouteLabel(int presetIndex, int m01, int m02, int m03, int m12, int m13, int m23, int activeNodeMask)
    {
        // Runs the full route resolution and keeps only the route label;
        // GetFiniteCoxeterTruthLabel repeats the same call for the other label, so reading both
        // labels costs two resolutions.
        TryResolveFiniteCoxeterAuthoringRoute(presetIndex, m01, m02, m03, m12, m13, m23, activeNodeMask, out string routeLabel, out _, out _, out _);
        return routeLabel;
    }

    public static string GetFiniteCoxeterTruthLabel(int presetIndex, int m01, int m02, int m03, int m12, int m13, int m23, int activeNodeMask)
    {
        TryResolveFiniteCoxeterAuthoringRoute(presetIndex, m01, m02, m03, m12, m13, m23, activeNodeMask, out _, out string truthLabel, out _, out _);
        return truthLabel;
    }

    public static bool SupportsGeneralCoxeterChainSignature(int m01, int m12, int m23)
    {
        return TryResolveFiniteGeneralCoxeterChainSignature(m01, m12, m23, out _);
    }

    public static bool SupportsGeneralCoxeterBranchSignature(int m01, int m12, int m13)
    {
        return TryResolveFiniteGeneralCoxeterBranchSignature(m01, m12, m13, out _);
    }

    public static bool TryResolveGeneralCoxeterChainPreviewTopologyId(int m01, int m12, int m23, int activeNodeMask, out string topologyId)
    {
        // Both conditions must hold: the signature must be supported, and the chain must map onto
        // a bounded custom diagram. The lookup then uses the mapped mask, not the caller's mask.
        if (SupportsGeneralCoxeterChainSignature(m01, m12, m23) &&
            TryResolveGeneralChainToBoundedCustomRoute(m01, m12, m23, activeNodeMask, out CoxeterDiagram4D diagram, out int mappedMask))
        {
            return TryResolveCustomCoxeterTopologyId(diagram, mappedMask, out topologyId);
        }

        // Either failure yields an empty id together with false.
        topologyId = string.Empty;
        return false;
    }

    public static bool TryResolveGeneralCoxeterBranchPreviewTopologyId(int m01, int m12, int m13, int activeNodeMask, out string topologyId)
    {
        topologyId = string.Empty;
        if (!SupportsGeneralCoxeterBranchSignature(m01, m12, m13))
        {
            return false;
        }

        // The mask is sanitized before it forms the cache key, so masks that sanitize to the same
        // value share one entry.
        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        string cacheKey = BuildGeneralBranchTopologyCacheKey(m01, m12, m13, sanitizedMask);
        // A cached empty id records an earlier failure, so this returns false without rebuilding
        // the candidate.
        if (GeneralBranchTopologyIdsBySignatureAndMask.TryGetValue(cacheKey, out topologyId))
        {
            return !string.IsNullOrEmpty(topologyId);
        }

        // Builds a candidate at scale 1 only to learn its topology, then picks an id from the
        // preferred bounded list; failure at either step leaves an empty id.
        if (!TryCreateGeneralCoxeterBranchCandidate(m01, m12, m13, sanitizedMask, GetCustomCoxeterActiveNodes(sanitizedMask), 1f, out CoxeterWythoffShape4D shape, out _) ||
            !TryResolvePreferredCoxeterTopologyIdFromShape(shape, PreferredGeneralBranchBoundedTopologyIds, out topologyId))
        {
            topologyId = string.Empty;
        }

        // Success and failure are both cached, so each signature and mask pair is resolved only
        // once.
        GeneralBranchTopologyIdsBySignatureAndMask[cacheKey] = topologyId;
        return !string.IsNullOrEmpty(topologyId);
    }

    public static void GetDefaultGeneralCoxeterSignatureForShape(Shape4D.Shape4DType shapeType, out int m01, out int m12, out int m23)
    {
        // For branch shapes the third output carries the m13 default, although the parameter is
        // named m23.
        bool branch = IsGeneralCoxeterWythoffBranchPreviewShape(shapeType);
        m01 = branch ? DefaultGeneralCoxeterBranchM01 : DefaultGeneralCoxeterChainM01;
        m12 = branch ? DefaultGeneralCoxeterBranchM12 : DefaultGeneralCoxeterChainM12;
        m23 = branch ? DefaultGeneralCoxeterBranchM13 : DefaultGeneralCoxeterChainM23;
    }

    public static void SanitizeGeneralCoxeterSignatureForShape(Shape4D.Shape4DType shapeType, int m01, int m12, int m23, out int sanitizedM01, out int sanitizedM12, out int sanitizedM23)
    {
        // Branch shapes read the third argument as their m13 value, while chain shapes read it as
        // m23.
        if (IsGeneralCoxeterWythoffBranchPreviewShape(shapeType))
        {
            SanitizeGeneralCoxeterBranchPreviewSignature(m01, m12, m23, out sanitizedM01, out sanitizedM12, out sanitizedM23);
            return;
        }

        SanitizeGeneralCoxeterChainPreviewSignature(m01, m12, m23, out sanitizedM01, out sanitizedM12, out sanitizedM23);
    }

    public static ShapeModel4D CreateCoxeterUniformModel(string topologyId, float scale)
    {
        // A false return, a null shape or a null model all count as failure.
        if (CoxeterWythoffEngine4D.TryCreateUniformWythoff(topologyId, scale, out CoxeterWythoffShape4D shape) &&
            shape?.Model != null)
        {
            return shape.Model;
        }

        // Failure is logged and replaced by the unsupported-route model, so callers get a model
        // object rather than null from this path.
        Debug.LogError("Uniform Coxeter/Wythoff generator failed for topology id '" + topologyId + "'.");
        return CreateUnsupportedRouteModel();
    }

    public static bool IsFiniteCoxeterAuthoringShape(Shape4D.Shape4DType shapeType)
    {
        // True for the custom Wythoff types (plain and slice) and for every general chain or
        // branch preview type, slices included.
        return IsCustomCoxeterAuthoringShape(shapeType) || IsGeneralCoxeterWythoffPreviewShape(shapeType);
    }

    public static bool IsCoxeterActiveNodeAuthoringShape(Shape4D.Shape4DType shapeType)
    {
        // Accepts exactly the same types as IsFiniteCoxeterAuthoringShape.
        return IsFiniteCoxeterAuthoringShape(shapeType);
    }

    public static bool IsCustomCoxeterAuthoringShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.CoxeterWythoffCustom || IsCustomCoxeterWythoffSliceShape(shapeType);
    }

    public static bool IsCustomCoxeterWythoffSliceShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.CoxeterWythoffCustomSlice4D;
    }

    public static bool IsGeneralCoxeterWythoffPreviewShape(Shape4D.Shape4DType shapeType)
    {
        // Covers chain and branch previews plus both of their slice variants.
        return shapeType == Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview ||
               shapeType == Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview ||
               IsGeneralCoxeterWythoffPreviewSliceShape(shapeType);
    }

    public static bool IsGeneralCoxeterWythoffBranchPreviewShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview ||
               shapeType == Shape4D.Shape4DType.CoxeterWythoffGeneralBranchSlicePreview;
    }

    public static bool IsGeneralCoxeterWythoffPreviewSliceShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.CoxeterWythoffGeneralChainSlicePreview ||
               shapeType == Shape4D.Shape4DType.CoxeterWythoffGeneralBranchSlicePreview;
    }
}
