/*
 * Builds 4D models for slicing and previewing: honeycomb local windows, polytopes that carry
 * per-cell vertex lists, and Coxeter–Wythoff shapes chosen by diagram and active-node mask.
 * Honeycomb requests have their lattice, origin and extents sanitized, go to HoneycombSolver4D for
 * a chunk, and become a cell-aware slice, with a whole-polytope slice or an unsupported-route
 * model as fallbacks. Custom Coxeter inputs are resolved to catalog topology ids either from a
 * fixed H4 table or by building the active-node shape and matching its vertex, edge and face
 * counts, with per-diagram mask caches that store failures too. Finite chain and branch signatures
 * are found by testing each edge-order triple's Gram matrix for positive definiteness, while
 * non-finite ones go through fitted continuation normals, a seed, an orbit cloud and a hull.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Resolves the preset index to an origin and uses extent for all four axes, so the window has
    /// the same size along x, y, z and w.
    /// </summary>
    public static ShapeModel4D CreateHoneycombLocalWindowSliceModel(HoneycombLattice4D lattice, int originPresetIndex, int extent, float spacing, float sliceW, float fallbackRibbonThickness = 0.08f)
    {
        return CreateHoneycombLocalWindowSliceModel(
            lattice,
            GetHoneycombOriginPreset(originPresetIndex),
            extent,
            spacing,
            new Vector4Int(extent, extent, extent, extent),
            sliceW,
            fallbackRibbonThickness);
    }

    /// <summary>
    /// Explicit-origin variant; every axis again gets the single extent value.
    /// </summary>
    public static ShapeModel4D CreateHoneycombLocalWindowSliceModel(HoneycombLattice4D lattice, Vector4Int origin, int extent, float spacing, float sliceW, float fallbackRibbonThickness = 0.08f)
    {
        return CreateHoneycombLocalWindowSliceModel(
            lattice,
            origin,
            extent,
            spacing,
            new Vector4Int(extent, extent, extent, extent),
            sliceW,
            fallbackRibbonThickness);
    }

    /// <summary>
    /// Builds a chunk, turns it into a separated-cell preview using the caller's spacing, and
    /// slices that preview at sliceW. On failure the error is logged and an unsupported-route model
    /// is returned rather than null, so callers always receive a model.
    /// </summary>
    public static ShapeModel4D CreateHoneycombLocalWindowSliceModel(HoneycombLattice4D lattice, Vector4Int origin, int extent, float spacing, Vector4Int axisExtents, float sliceW, float fallbackRibbonThickness = 0.08f)
    {
        // The chunk counts as usable only when the solver succeeds and its model exists and passes
        // IsValid; a reported success with an invalid model also takes the error path.
        if (TryCreateHoneycombLocalWindowChunk(
            lattice,
            origin,
            extent,
            spacing,
            axisExtents,
            out var chunk,
            out var failureReason) &&
            chunk?.Model != null &&
            chunk.Model.IsValid())
        {
            // The preview uses the spacing argument, while the chunk itself was built with the
            // per-lattice spacing chosen inside TryCreateHoneycombLocalWindowChunk.
            var cellPreview = HoneycombSolver4D.CreateSeparatedCellPreview(chunk, spacing);
            return CreateHoneycombCellAwareSliceModel(cellPreview, sliceW, fallbackRibbonThickness);
        }

        // failureReason is logged exactly as the solver left it, next to the lattice and origin
        // labels.
        Debug.LogError(
            "Custom honeycomb slice generator failed for " +
            GetHoneycombLatticeLabel(lattice) +
            " " + GetHoneycombOriginLabel(origin) + ": " + failureReason);
        return CreateUnsupportedRouteModel();
    }

    /// <summary>
    /// Preset-index overload: resolves the origin and expands extent into a uniform per-axis vector
    /// before delegating to the full overload.
    /// </summary>
    private static bool TryCreateHoneycombLocalWindowChunk(
        HoneycombLattice4D lattice,
        int originPresetIndex,
        int extent,
        float spacing,
        out HoneycombChunk4D chunk,
        out string failureReason)
    {
        var requestedOrigin = GetHoneycombOriginPreset(originPresetIndex);
        return TryCreateHoneycombLocalWindowChunk(
            lattice,
            requestedOrigin,
            extent,
            spacing,
            new Vector4Int(extent, extent, extent, extent),
            out chunk,
            out failureReason);
    }

    /// <summary>
    /// Explicit-origin overload that expands extent into a uniform Vector4Int and delegates.
    /// </summary>
    private static bool TryCreateHoneycombLocalWindowChunk(
        HoneycombLattice4D lattice,
        Vector4Int origin,
        int extent,
        float spacing,
        out HoneycombChunk4D chunk,
        out string failureReason)
    {
        return TryCreateHoneycombLocalWindowChunk(
            lattice,
            origin,
            extent,
            spacing,
            new Vector4Int(extent, extent, extent, extent),
            out chunk,
            out failureReason);
    }

    /// <summary>
    /// Sanitizes every input before building the request, so the solver only sees sanitized
    /// lattices, origins and extents.
    /// </summary>
    private static bool TryCreateHoneycombLocalWindowChunk(
        HoneycombLattice4D lattice,
        Vector4Int origin,
        int extent,
        float spacing,
        Vector4Int axisExtents,
        out HoneycombChunk4D chunk,
        out string failureReason)
    {
        var constructionLattice = SanitizeHoneycombLattice(lattice);
        var requestedOrigin = SanitizeHoneycombOrigin(origin);
        // Extent is first clamped to 0..3; the 24-cell keeps a zero extent, while the other
        // lattices are raised to at least 1. Example: extent 0 stays 0 for TwentyFourCell but
        // becomes 1 for Tesseractic, and extent 7 becomes 3 for every lattice.
        var sanitizedUniformExtent = Mathf.Clamp(extent, 0, 3);
        sanitizedUniformExtent = constructionLattice == HoneycombLattice4D.TwentyFourCell
            ? Mathf.Clamp(sanitizedUniformExtent, 0, 3)
            : Mathf.Clamp(sanitizedUniformExtent, 1, 3);
        // The default passed to the per-axis sanitizer is at least 1 even when the uniform extent
        // is 0, so the 24-cell zero case still supplies a nonzero fallback.
        var sanitizedAxisExtents = SanitizeHoneycombAxisExtents(axisExtents, Mathf.Max(1, sanitizedUniformExtent));
        // The request's spacing is looked up from the lattice; the spacing argument is not passed
        // into the request.
        var runtimeSpacing = ResolveHoneycombTightRuntimeSpacing(constructionLattice);
        // Each lattice has its own request factory; an unrecognized value takes the tesseractic
        // one, matching the default arm of ResolveHoneycombTightRuntimeSpacing.
        var request = constructionLattice switch
        {
            HoneycombLattice4D.Tesseractic => HoneycombLocalWindowRequest4D.Tesseractic(
                requestedOrigin,
                sanitizedUniformExtent,
                sanitizedAxisExtents,
                runtimeSpacing),
            HoneycombLattice4D.SixteenCell => HoneycombLocalWindowRequest4D.SixteenCell(
                requestedOrigin,
                sanitizedUniformExtent,
                sanitizedAxisExtents,
                runtimeSpacing),
            HoneycombLattice4D.TwentyFourCell => HoneycombLocalWindowRequest4D.TwentyFourCell(
                requestedOrigin,
                sanitizedUniformExtent,
                sanitizedAxisExtents,
                runtimeSpacing),
            _ => HoneycombLocalWindowRequest4D.Tesseractic(requestedOrigin, sanitizedUniformExtent, sanitizedAxisExtents, runtimeSpacing),
        };
        // chunk and failureReason are whatever the solver sets; this method adds no checks of its
        // own on the result.
        return HoneycombSolver4D.TryCreateLocalWindow(request, out chunk, out failureReason);
    }

    /// <summary>
    /// Slices each cell of the chunk separately so the cross-section keeps per-cell faces. With no
    /// model the result is the unsupported-route model; with a model but no cell vertex lists, it
    /// falls back to slicing the whole polytope at the unclamped sliceW.
    /// </summary>
    public static ShapeModel4D CreateHoneycombCellAwareSliceModel(HoneycombChunk4D chunk, float sliceW, float fallbackRibbonThickness)
    {
        if (chunk == null || chunk.Model == null || chunk.CellVertexIndices == null || chunk.CellVertexIndices.Count == 0)
        {
            return chunk?.Model != null
                ? CreatePolytopeSliceModel(chunk.Model, sliceW, fallbackRibbonThickness)
                : CreateUnsupportedRouteModel();
        }

        var model = chunk.Model;
        // Only this cell-aware path clamps W to [-1.5, 1.5]; for example sliceW 2.0 is sliced here
        // at 1.5, but both fallbacks receive the raw 2.0.
        var clippedW = Mathf.Clamp(sliceW, -1.5f, 1.5f);
        var sliceVertices = new List<Vector4>();
        var sliceFaces = new List<int[]>();
        // Keyed by string with ordinal comparison so AddCellAwarePolytopeSliceFace can reuse a
        // slice vertex already created by a neighbouring cell instead of duplicating it.
        var sliceVertexLookup = new Dictionary<string, int>(StringComparer.Ordinal);
        // Collects edges that AddCellAwarePolytopeSliceFace records outside any face; the HashSet
        // keeps a repeated edge once.
        var orphanEdges = new HashSet<Vector2Int>();
        for (var cellIndex = 0; cellIndex < chunk.CellVertexIndices.Count; cellIndex++)
        {
            AddCellAwarePolytopeSliceFace(
                model,
                chunk.CellVertexIndices[cellIndex],
                clippedW,
                sliceVertices,
                sliceVertexLookup,
                sliceFaces,
                orphanEdges);
        }

        // If no cell produced a face at this W, the whole-polytope slice is tried instead of
        // returning an empty model.
        if (sliceFaces.Count == 0)
        {
            return CreatePolytopeSliceModel(model, sliceW, fallbackRibbonThickness);
        }

        // Edges come from face boundaries first, then orphan edges are appended; DeduplicateEdges
        // removes any edge found in both sets.
        var sliceEdges = BuildEdgesFromFaces(sliceFaces);
        foreach (var edge in orphanEdges)
        {
            sliceEdges.Add(edge);
        }

        DeduplicateEdges(sliceEdges);
        // The cell argument is null, so the slice model carries no cell incidence of its own.
        return new ShapeModel4D(sliceVertices.ToArray(), sliceEdges, sliceFaces, null);
    }

    /// <summary>
    /// Fixed spacing per lattice for honeycomb requests; unknown lattices share the tesseractic
    /// value. SanitizeHoneycombLattice runs first, so a remapped value gets the spacing of the
    /// lattice it maps to.
    /// </summary>
    private static float ResolveHoneycombTightRuntimeSpacing(HoneycombLattice4D lattice)
    {
        return SanitizeHoneycombLattice(lattice) switch
        {
            HoneycombLattice4D.Tesseractic => 0.74f,
            HoneycombLattice4D.SixteenCell => 0.44f,
            HoneycombLattice4D.TwentyFourCell => 0.40f,
            _ => 0.74f,
        };
    }

    /// <summary>
    /// Yields a direct model only for shape types outside the custom, GameObject-only, SDF and
    /// polytope-slice routes, built at scale 0.5 and required to have at least one face, since a
    /// slice needs faces to cut. source is null on the early exit; after a failed build it holds
    /// whatever TryCreateDirectModel set.
    /// </summary>
    private static bool TryCreateDirectPolytopeSliceSource(Shape4D.Shape4DType sourceShape, out ShapeModel4D source)
    {
        source = null;
        if (sourceShape == Shape4D.Shape4DType.Custom ||
            IsGameObjectGeneratorOnlyShape(sourceShape) ||
            IsSdfSliceShape(sourceShape) ||
            IsPolytopeSliceShape(sourceShape))
        {
            return false;
        }

        return TryCreateDirectModel(sourceShape, 0.5f, out source) && source.FaceCount > 0;
    }

    /// <summary>
    /// Convenience overload that fills the edge orders and active-node mask from finite preset 1,
    /// so procedural Coxeter types get that preset's settings.
    /// </summary>
    public static bool TryCreateCellAwarePolytopeSliceSource(Shape4D.Shape4DType sourceShape, float scale, out CoxeterWythoffShape4D source)
    {
        GetFiniteCoxeterPresetEdges(1, out var m01, out var m02, out var m03, out var m12, out var m13, out var m23);
        return TryCreateCellAwarePolytopeSliceSource(
            sourceShape,
            scale,
            1,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            GetFiniteCoxeterPresetDefaultActiveNodeMask(1),
            out source);
    }

    /// <summary>
    /// Tries sources in a fixed order and takes the first with cell incidence, since only those can
    /// be sliced cell by cell: the procedural Coxeter types, then for the 600-cell and 120-cell the
    /// uniform Wythoff route, then regular convex, uniform Wythoff and regular star for every
    /// shape.
    /// </summary>
    public static bool TryCreateCellAwarePolytopeSliceSource(
        Shape4D.Shape4DType sourceShape,
        float scale,
        int finitePresetIndex,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23,
        int activeNodeMask,
        out CoxeterWythoffShape4D source)
    {
        if (TryCreateProceduralCoxeterCellAwareSliceSource(
            sourceShape,
            scale,
            finitePresetIndex,
            m01,
            m02,
            m03,
            m12,
            m13,
            m23,
            activeNodeMask,
            out source))
        {
            return true;
        }

        // For these two shapes the uniform route goes ahead of the regular convex one; if it fails
        // or lacks incidence they continue through the later routes, including a second uniform
        // attempt.
        if (sourceShape == Shape4D.Shape4DType.SixHundredCell ||
            sourceShape == Shape4D.Shape4DType.HundredTwentyCell)
        {
            if (CoxeterWythoffEngine4D.TryCreateUniformWythoff(sourceShape, scale, out source) &&
                source.HasCellIncidence)
            {
                return true;
            }
        }

        if (CoxeterWythoffEngine4D.TryCreateRegularConvex(sourceShape, scale, out source) &&
            source.HasCellIncidence)
        {
            return true;
        }

        if (CoxeterWythoffEngine4D.TryCreateUniformWythoff(sourceShape, scale, out source) &&
            source.HasCellIncidence)
        {
            return true;
        }

        if (CoxeterWythoffEngine4D.TryCreateRegularStar(sourceShape, scale, out source) &&
            source.HasCellIncidence)
        {
            return true;
        }

        // Cleared so a failed call never hands back a shape from an attempt that lacked cell
        // incidence.
        source = null;
        return false;
    }

    /// <summary>
    /// Handles only the three procedural Coxeter types, each needing a model and cell incidence.
    /// When a model exists without incidence, false is returned with source still set, and the
    /// caller overwrites it in later attempts. Any other type returns false with a null source.
    /// </summary>
    private static bool TryCreateProceduralCoxeterCellAwareSliceSource(
        Shape4D.Shape4DType sourceShape,
        float scale,
        int finitePresetIndex,
        int m01,
        int m02,
        int m03,
        int m12,
        int m13,
        int m23,
        int activeNodeMask,
        out CoxeterWythoffShape4D source)
    {
        switch (sourceShape)
        {
            case Shape4D.Shape4DType.CoxeterWythoffCustom:
                if (TryCreateFiniteCoxeterAuthoringShape(
                    finitePresetIndex,
                    m01,
                    m02,
                    m03,
                    m12,
                    m13,
                    m23,
                    activeNodeMask,
                    scale,
                    out source,
                    out _) &&
                    source?.Model != null)
                {
                    return source.HasCellIncidence;
                }

                return false;
            // The chain preview reads only m01, m12 and m23, the edge orders of a linear diagram.
            case Shape4D.Shape4DType.CoxeterWythoffGeneralChainPreview:
                if (TryCreateGeneralCoxeterWythoffPreviewShape(
                    m01,
                    m12,
                    m23,
                    activeNodeMask,
                    scale,
                    out source,
                    out _) &&
                    source?.Model != null)
                {
                    return source.HasCellIncidence;
                }

                return false;
            // The branch preview reads m01, m12 and m13, the three edges meeting at node 1.
            case Shape4D.Shape4DType.CoxeterWythoffGeneralBranchPreview:
                if (TryCreateGeneralCoxeterWythoffBranchPreviewShape(
                    m01,
                    m12,
                    m13,
                    activeNodeMask,
                    scale,
                    out source,
                    out _) &&
                    source?.Model != null)
                {
                    return source.HasCellIncidence;
                }

                return false;
            default:
                source = null;
                return false;
        }
    }

    /// <summary>
    /// Sanitizes the diagram and mask, then hands off to that diagram's resolver: H4 uses a fixed
    /// table, the other four build and count-match a model. A diagram matching none of the five
    /// yields an empty id and false.
    /// </summary>
    public static bool TryResolveCustomCoxeterTopologyId(CoxeterDiagram4D diagram, int activeNodeMask, out string topologyId)
    {
        var sanitizedDiagram = SanitizeCustomCoxeterDiagram(diagram);
        var sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(sanitizedDiagram, activeNodeMask);
        if (sanitizedDiagram == CoxeterDiagram4D.A4)
        {
            return TryResolveBoundedA4CustomTopologyId(sanitizedMask, out topologyId);
        }

        if (sanitizedDiagram == CoxeterDiagram4D.B4)
        {
            return TryResolveBoundedB4CustomTopologyId(sanitizedMask, out topologyId);
        }

        if (sanitizedDiagram == CoxeterDiagram4D.F4)
        {
            return TryResolveBoundedF4CustomTopologyId(sanitizedMask, out topologyId);
        }

        if (sanitizedDiagram == CoxeterDiagram4D.H4)
        {
            return TryResolveBoundedH4CustomTopologyId(sanitizedMask, out topologyId);
        }

        if (sanitizedDiagram == CoxeterDiagram4D.D4)
        {
            return TryResolveBoundedD4CustomTopologyId(sanitizedMask, out topologyId);
        }

        topologyId = string.Empty;
        return false;
    }

    /// <summary>
    /// With a resolved topology id the shape is built through the uniform route, and a failure
    /// there is reported without trying the active-node route. Only when no id resolves is the
    /// shape built directly from the active nodes under the given label.
    /// </summary>
    private static bool TryCreateBoundedCustomCoxeterShape(
        string label,
        CoxeterDiagram4D diagram,
        int activeNodeMask,
        float scale,
        out CoxeterWythoffShape4D shape,
        out string failureReason)
    {
        if (TryResolveCustomCoxeterTopologyId(diagram, activeNodeMask, out var topologyId))
        {
            if (CoxeterWythoffEngine4D.TryCreateUniformWythoff(topologyId, scale, out shape) &&
                shape?.Model != null)
            {
                failureReason = string.Empty;
                return true;
            }

            failureReason = "Uniform " + GetCustomCoxeterDiagramLabel(diagram) + " route failed for topology id '" + topologyId + "'.";
            return false;
        }

        var nodes = GetCustomCoxeterActiveNodes(activeNodeMask);
        return CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff(
            label,
            diagram,
            nodes,
            scale,
            out shape,
            out failureReason);
    }

    /// <summary>
    /// Maps each nonzero four-bit mask straight to an H4 topology id without building a model; bit
    /// 0 alone gives the 600-cell and bit 3 alone the 120-cell. Mask 0 and anything above 0xF
    /// return false with an empty id.
    /// </summary>
    private static bool TryResolveBoundedH4CustomTopologyId(int activeNodeMask, out string topologyId)
    {
        switch (activeNodeMask)
        {
            case 0x1:
                topologyId = "600-cell";
                return true;
            case 0x2:
                topologyId = "rectified-600-cell";
                return true;
            case 0x3:
                topologyId = "truncated-600-cell";
                return true;
            case 0x4:
                topologyId = "rectified-120-cell";
                return true;
            case 0x5:
                topologyId = "cantellated-600-cell";
                return true;
            case 0x6:
                topologyId = "bitruncated-120-cell";
                return true;
            case 0x7:
                topologyId = "cantitruncated-600-cell";
                return true;
            case 0x8:
                topologyId = "120-cell";
                return true;
            case 0x9:
                topologyId = "runcinated-120-cell";
                return true;
            case 0xA:
                topologyId = "cantellated-120-cell";
                return true;
            case 0xB:
                topologyId = "runcitruncated-600-cell";
                return true;
            case 0xC:
                topologyId = "truncated-120-cell";
                return true;
            case 0xD:
                topologyId = "runcitruncated-120-cell";
                return true;
            case 0xE:
                topologyId = "cantitruncated-120-cell";
                return true;
            case 0xF:
                topologyId = "omnitruncated-120-cell";
                return true;
            default:
                topologyId = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// D4, A4, B4 and F4 share the cached count-matching resolver, each with its own cache and
    /// preferred id list.
    /// </summary>
    private static bool TryResolveBoundedD4CustomTopologyId(int activeNodeMask, out string topologyId)
    {
        return TryResolveBoundedCustomTopologyId(
            CoxeterDiagram4D.D4,
            activeNodeMask,
            D4BoundedTopologyIdsByMask,
            PreferredD4BoundedTopologyIds,
            out topologyId);
    }

    private static bool TryResolveBoundedA4CustomTopologyId(int activeNodeMask, out string topologyId)
    {
        return TryResolveBoundedCustomTopologyId(
            CoxeterDiagram4D.A4,
            activeNodeMask,
            A4BoundedTopologyIdsByMask,
            PreferredA4BoundedTopologyIds,
            out topologyId);
    }

    private static bool TryResolveBoundedB4CustomTopologyId(int activeNodeMask, out string topologyId)
    {
        return TryResolveBoundedCustomTopologyId(
            CoxeterDiagram4D.B4,
            activeNodeMask,
            B4BoundedTopologyIdsByMask,
            PreferredB4BoundedTopologyIds,
            out topologyId);
    }

    private static bool TryResolveBoundedF4CustomTopologyId(int activeNodeMask, out string topologyId)
    {
        return TryResolveBoundedCustomTopologyId(
            CoxeterDiagram4D.F4,
            activeNodeMask,
            F4BoundedTopologyIdsByMask,
            PreferredF4BoundedTopologyIds,
            out topologyId);
    }

    /// <summary>
    /// Looks up the sanitized mask in the cache first; a cached empty string marks an earlier
    /// failure, so false comes back without rebuilding. Otherwise the active-node model is built
    /// and matched against the preferred ids and then the catalog, and the outcome is stored either
    /// way in the dictionary passed in.
    /// </summary>
    private static bool TryResolveBoundedCustomTopologyId(
        CoxeterDiagram4D diagram,
        int activeNodeMask,
        Dictionary<int, string> cacheByMask,
        IReadOnlyList<string> preferredTopologyIds,
        out string topologyId)
    {
        var sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(diagram, activeNodeMask);
        // A cache hit skips model building and count matching, which would otherwise repeat a
        // probe build for every candidate id in TryCountsMatchUniformCoxeterTopology.
        if (cacheByMask.TryGetValue(sanitizedMask, out topologyId))
        {
            return !string.IsNullOrEmpty(topologyId);
        }

        if (TryCreateCustomCoxeterActiveNodeRouteModel(diagram, sanitizedMask, out var model) &&
            TryResolvePreferredCoxeterTopologyIdFromCounts(model, preferredTopologyIds, out topologyId))
        {
            cacheByMask[sanitizedMask] = topologyId;
            return true;
        }

        topologyId = string.Empty;
        cacheByMask[sanitizedMask] = topologyId;
        return false;
    }

    /// <summary>
    /// Builds the active-node Wythoff shape at scale 1 with a label naming the diagram and mask,
    /// and accepts it only if its model passes IsValid.
    /// </summary>
    private static bool TryCreateCustomCoxeterActiveNodeRouteModel(CoxeterDiagram4D diagram, int activeNodeMask, out ShapeModel4D model)
    {
        var sanitizedDiagram = SanitizeCustomCoxeterDiagram(diagram);
        var sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(sanitizedDiagram, activeNodeMask);
        var nodes = GetCustomCoxeterActiveNodes(sanitizedMask);
        if (CoxeterWythoffEngine4D.TryCreateActiveNodeWythoff(
            GetCustomCoxeterDiagramLabel(sanitizedDiagram) + " route-map [" + GetCustomCoxeterActiveNodeMaskLabel(sanitizedMask) + "]",
            sanitizedDiagram,
            nodes,
            1f,
            out var shape,
            out _) &&
            shape?.Model != null &&
            shape.Model.IsValid())
        {
            model = shape.Model;
            return true;
        }

        model = null;
        return false;
    }

    /// <summary>
    /// Adds the shape's cell count as a match condition only when it has cell incidence; otherwise
    /// -1 turns that condition off.
    /// </summary>
    private static bool TryResolvePreferredCoxeterTopologyIdFromShape(
        CoxeterWythoffShape4D shape,
        IReadOnlyList<string> preferredTopologyIds,
        out string topologyId)
    {
        var expectedCellCount = shape?.HasCellIncidence == true ? shape.CellCount : -1;
        return TryResolvePreferredCoxeterTopologyIdFromCounts(shape?.Model, preferredTopologyIds, out topologyId, expectedCellCount);
    }

    /// <summary>
    /// Preferred ids are tried first in list order, then every runtime-generated regular-convex or
    /// uniform non-prismatic catalog entry that declares vertex, edge and face counts. The first
    /// candidate passing TryCountsMatchUniformCoxeterTopology wins, so list order decides between
    /// topologies with equal counts.
    /// </summary>
    private static bool TryResolvePreferredCoxeterTopologyIdFromCounts(
        ShapeModel4D model,
        IReadOnlyList<string> preferredTopologyIds,
        out string topologyId,
        int expectedCellCount = -1)
    {
        var vertexCount = model?.VertexCount ?? 0;
        var edgeCount = model?.EdgeCount ?? 0;
        var faceCount = model?.FaceCount ?? 0;
        // A null model, or one lacking vertices, edges or faces, cannot be matched and returns
        // false at once.
        if (vertexCount <= 0 || edgeCount <= 0 || faceCount <= 0)
        {
            topologyId = string.Empty;
            return false;
        }

        // Records ids already tried so a duplicate preferred id, or a catalog entry already in the
        // preferred list, is tested once.
        var attempted = new HashSet<string>(StringComparer.Ordinal);
        if (preferredTopologyIds != null)
        {
            for (var i = 0; i < preferredTopologyIds.Count; i++)
            {
                var candidate = preferredTopologyIds[i];
                if (string.IsNullOrWhiteSpace(candidate) || !attempted.Add(candidate))
                {
                    continue;
                }

                if (TryCountsMatchUniformCoxeterTopology(candidate, vertexCount, edgeCount, faceCount, expectedCellCount))
                {
                    topologyId = candidate;
                    return true;
                }
            }
        }

        var catalog = Shape4D.CoxeterTopologyCatalog4D.All;
        for (var i = 0; i < catalog.Count; i++)
        {
            var spec = catalog[i];
            // Entries are skipped unless they have a runtime shape, are runtime generated, belong
            // to either family, and declare V, E and F; when a cell count is required they must
            // declare that too.
            if (!spec.hasRuntimeShape ||
                spec.status != CoxeterImplementationStatus4D.RuntimeGenerated ||
                (spec.family & (Shape4D.CoxeterTopologyFamily4D.RegularConvex | Shape4D.CoxeterTopologyFamily4D.UniformNonPrismatic)) == 0 ||
                !spec.expectedCounts.HasVertexCount ||
                !spec.expectedCounts.HasEdgeCount ||
                !spec.expectedCounts.HasFaceCount ||
                (expectedCellCount >= 0 && !spec.expectedCounts.HasCellCount))
            {
                continue;
            }

            if (!attempted.Add(spec.id))
            {
                continue;
            }

            if (TryCountsMatchUniformCoxeterTopology(spec.id, vertexCount, edgeCount, faceCount, expectedCellCount))
            {
                topologyId = spec.id;
                return true;
            }
        }

        topologyId = string.Empty;
        return false;
    }

    /// <summary>
    /// Catalog counts must equal all three given counts, and the cell count too when
    /// expectedCellCount is non-negative. A match is then confirmed by building the topology at
    /// scale 1; with a cell count, the built shape must also report incidence and the same count.
    /// </summary>
    private static bool TryCountsMatchUniformCoxeterTopology(string topologyId, int vertexCount, int edgeCount, int faceCount, int expectedCellCount = -1)
    {
        if (!Shape4D.CoxeterTopologyCatalog4D.TryGetById(topologyId, out var spec))
        {
            return false;
        }

        var counts = spec.expectedCounts;
        if (!counts.HasVertexCount || !counts.HasEdgeCount || !counts.HasFaceCount)
        {
            return false;
        }

        if (counts.vertices != vertexCount ||
            counts.edges != edgeCount ||
            counts.faces != faceCount)
        {
            return false;
        }

        if (expectedCellCount >= 0)
        {
            if (!counts.HasCellCount || counts.cells != expectedCellCount)
            {
                return false;
            }
        }

        // This build step rejects catalog entries whose counts match but which the Wythoff engine
        // cannot construct.
        if (!CoxeterWythoffEngine4D.TryCreateUniformWythoff(topologyId, 1f, out var probe) ||
            probe?.Model == null)
        {
            return false;
        }

        if (expectedCellCount >= 0)
        {
            return probe.HasCellIncidence && probe.CellCount == expectedCellCount;
        }

        return true;
    }

    /// <summary>
    /// Linear search over the precomputed finite chain signatures; no sanitizing happens here, so
    /// the given orders must equal a stored triple exactly.
    /// </summary>
    private static bool TryResolveFiniteGeneralCoxeterChainSignature(
        int m01,
        int m12,
        int m23,
        out GeneralCoxeterChainSignature signature)
    {
        for (var i = 0; i < FiniteGeneralChainSignatures.Length; i++)
        {
            var candidate = FiniteGeneralChainSignatures[i];
            if (candidate.m01 == m01 && candidate.m12 == m12 && candidate.m23 == m23)
            {
                signature = candidate;
                return true;
            }
        }

        signature = default;
        return false;
    }

    /// <summary>
    /// Maps a linear diagram's edge orders onto a bounded diagram: 3-3-3 is A4; 4-3-3 is B4 and
    /// 3-3-4 is B4 read from the other end, so its mask is mirrored; 3-4-3 is F4; 3-3-5 is H4 and
    /// 5-3-3 is H4 mirrored. Any other triple returns false with A4 and the sanitized mask.
    /// </summary>
    private static bool TryResolveGeneralChainToBoundedCustomRoute(
        int m01,
        int m12,
        int m23,
        int activeNodeMask,
        out CoxeterDiagram4D diagram,
        out int mappedMask)
    {
        mappedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        if (m01 == 3 && m12 == 3 && m23 == 3)
        {
            diagram = CoxeterDiagram4D.A4;
            return true;
        }

        if (m01 == 4 && m12 == 3 && m23 == 3)
        {
            diagram = CoxeterDiagram4D.B4;
            return true;
        }

        if (m01 == 3 && m12 == 3 && m23 == 4)
        {
            diagram = CoxeterDiagram4D.B4;
            // Example: mask 0x1 (node 0) on 3-3-4 becomes 0x8 (node 3), which sits at the same
            // distance from the order-4 edge in the B4 reading.
            mappedMask = MirrorGeneralChainActiveNodeMask(mappedMask);
            return true;
        }

        if (m01 == 3 && m12 == 4 && m23 == 3)
        {
            diagram = CoxeterDiagram4D.F4;
            return true;
        }

        if (m01 == 3 && m12 == 3 && m23 == 5)
        {
            diagram = CoxeterDiagram4D.H4;
            return true;
        }

        if (m01 == 5 && m12 == 3 && m23 == 3)
        {
            diagram = CoxeterDiagram4D.H4;
            mappedMask = MirrorGeneralChainActiveNodeMask(mappedMask);
            return true;
        }

        diagram = CoxeterDiagram4D.A4;
        return false;
    }

    /// <summary>
    /// Reverses the low four bits so node i becomes node 3 - i. Example: 0b0011 becomes 0b1100,
    /// while 0b0110 stays 0b0110. The loop reads only bits 0 to 3, so no higher bit is copied.
    /// </summary>
    private static int MirrorGeneralChainActiveNodeMask(int activeMask)
    {
        var sanitized = SanitizeCustomCoxeterActiveNodeMask(activeMask);
        var mirrored = 0;
        for (var i = 0; i < 4; i++)
        {
            if ((sanitized & (1 << i)) != 0)
            {
                mirrored |= 1 << (3 - i);
            }
        }

        return mirrored;
    }

    /// <summary>
    /// Same exact-match linear search as for chains, comparing the branch triple m01, m12, m13.
    /// </summary>
    private static bool TryResolveFiniteGeneralCoxeterBranchSignature(
        int m01,
        int m12,
        int m13,
        out GeneralCoxeterBranchSignature signature)
    {
        for (var i = 0; i < FiniteGeneralBranchSignatures.Length; i++)
        {
            var candidate = FiniteGeneralBranchSignatures[i];
            if (candidate.m01 == m01 && candidate.m12 == m12 && candidate.m13 == m13)
            {
                signature = candidate;
                return true;
            }
        }

        signature = default;
        return false;
    }

    /// <summary>
    /// Enumerates every chain triple with orders 2 to 48, 47 × 47 × 47 = 103,823 candidates, each
    /// given the Cholesky test; duplicates are dropped on insertion. If none passes, 3-3-4 is added
    /// so the array is never empty.
    /// </summary>
    private static GeneralCoxeterChainSignature[] BuildFiniteGeneralChainSignatures()
    {
        var signatures = new List<GeneralCoxeterChainSignature>();
        for (var m01 = 2; m01 <= 48; m01++)
        {
            for (var m12 = 2; m12 <= 48; m12++)
            {
                for (var m23 = 2; m23 <= 48; m23++)
                {
                    if (!IsFiniteGeneralChainSignature(m01, m12, m23))
                    {
                        continue;
                    }

                    AddFiniteGeneralChainSignature(signatures, m01, m12, m23);
                }
            }
        }

        if (signatures.Count == 0)
        {
            AddFiniteGeneralChainSignature(signatures, 3, 3, 4);
        }

        return signatures.ToArray();
    }

    /// <summary>
    /// Same enumeration for the branch diagram around node 1, with 3-3-3 as the fallback entry.
    /// </summary>
    private static GeneralCoxeterBranchSignature[] BuildFiniteGeneralBranchSignatures()
    {
        var signatures = new List<GeneralCoxeterBranchSignature>();
        for (var m01 = 2; m01 <= 48; m01++)
        {
            for (var m12 = 2; m12 <= 48; m12++)
            {
                for (var m13 = 2; m13 <= 48; m13++)
                {
                    if (!IsFiniteD4BranchSignature(m01, m12, m13))
                    {
                        continue;
                    }

                    AddFiniteGeneralBranchSignature(signatures, m01, m12, m13);
                }
            }
        }

        if (signatures.Count == 0)
        {
            AddFiniteGeneralBranchSignature(signatures, 3, 3, 3);
        }

        return signatures.ToArray();
    }

    /// <summary>
    /// Each order is sanitized before the comparison, so raw triples that sanitize to the same
    /// values are stored once. A null list is ignored.
    /// </summary>
    private static void AddFiniteGeneralChainSignature(List<GeneralCoxeterChainSignature> signatures, int m01, int m12, int m23)
    {
        if (signatures == null)
        {
            return;
        }

        m01 = SanitizeGeneralCoxeterChainEdgeOrder(m01);
        m12 = SanitizeGeneralCoxeterChainEdgeOrder(m12);
        m23 = SanitizeGeneralCoxeterChainEdgeOrder(m23);
        for (var i = 0; i < signatures.Count; i++)
        {
            var candidate = signatures[i];
            if (candidate.m01 == m01 && candidate.m12 == m12 && candidate.m23 == m23)
            {
                return;
            }
        }

        signatures.Add(new GeneralCoxeterChainSignature(m01, m12, m23));
    }

    /// <summary>
    /// Branch counterpart of AddFiniteGeneralChainSignature, with the same sanitizing and duplicate
    /// check.
    /// </summary>
    private static void AddFiniteGeneralBranchSignature(List<GeneralCoxeterBranchSignature> signatures, int m01, int m12, int m13)
    {
        if (signatures == null)
        {
            return;
        }

        m01 = SanitizeGeneralCoxeterChainEdgeOrder(m01);
        m12 = SanitizeGeneralCoxeterChainEdgeOrder(m12);
        m13 = SanitizeGeneralCoxeterChainEdgeOrder(m13);
        for (var i = 0; i < signatures.Count; i++)
        {
            var candidate = signatures[i];
            if (candidate.m01 == m01 && candidate.m12 == m12 && candidate.m13 == m13)
            {
                return;
            }
        }

        signatures.Add(new GeneralCoxeterBranchSignature(m01, m12, m13));
    }

    /// <summary>
    /// Coxeter matrix of a tree with node 1 at the centre joined to nodes 0, 2 and 3; order 2 marks
    /// unjoined pairs. The diagonal 1 is never read, because the Gram test uses 1.0 there.
    /// </summary>
    private static bool IsFiniteD4BranchSignature(int m01, int m12, int m13)
    {
        var matrix = new int[,]
        {
            { 1, m01, 2, 2 },
            { m01, 1, m12, m13 },
            { 2, m12, 1, 2 },
            { 2, m13, 2, 1 },
        };
        return IsPositiveDefiniteCoxeterGram(matrix);
    }

    /// <summary>
    /// Coxeter matrix of the path 0-1-2-3, with order 2 between non-adjacent nodes.
    /// </summary>
    private static bool IsFiniteGeneralChainSignature(int m01, int m12, int m23)
    {
        var matrix = new int[,]
        {
            { 1, m01, 2, 2 },
            { m01, 1, m12, 2 },
            { 2, m12, 1, m23 },
            { 2, 2, m23, 1 },
        };
        return IsPositiveDefiniteCoxeterGram(matrix);
    }

    /// <summary>
    /// Forms Gram entries -cos(π/m) off the diagonal and 1 on it, and runs a row-by-row Cholesky
    /// factorization; any pivot at or below 1e-10 means not positive definite. Order 2 gives an
    /// entry of essentially 0. Example for chain 3-3-m23: the values under the square root are 1,
    /// 0.75, 0.667, then 1 - cos²(π/m23)/0.667, which is 0.625 for 3, 0.25 for 4 and about 0.018
    /// for 5, but negative for 6, so 3-3-6 is rejected.
    /// </summary>
    private static bool IsPositiveDefiniteCoxeterGram(int[,] coxeterMatrix)
    {
        var cholesky = new double[4, 4];
        for (var i = 0; i < 4; i++)
        {
            for (var j = 0; j <= i; j++)
            {
                var sum = i == j
                    ? 1.0
                    : -Math.Cos(Math.PI / coxeterMatrix[i, j]);
                for (var k = 0; k < j; k++)
                {
                    sum -= cholesky[i, k] * cholesky[j, k];
                }

                if (i == j)
                {
                    // The tolerance also rejects pivots that are zero up to rounding, so a
                    // singular matrix counts as not positive definite.
                    if (sum <= 1e-10)
                    {
                        return false;
                    }

                    cholesky[i, j] = Math.Sqrt(sum);
                    continue;
                }

                cholesky[i, j] = sum / cholesky[j, j];
            }
        }

        return true;
    }

    /// <summary>
    /// Each order passes through the same chain-edge sanitizer independently.
    /// </summary>
    private static void SanitizeGeneralCoxeterChainPreviewSignature(int m01, int m12, int m23, out int sanitizedM01, out int sanitizedM12, out int sanitizedM23)
    {
        sanitizedM01 = SanitizeGeneralCoxeterChainEdgeOrder(m01);
        sanitizedM12 = SanitizeGeneralCoxeterChainEdgeOrder(m12);
        sanitizedM23 = SanitizeGeneralCoxeterChainEdgeOrder(m23);
    }

    /// <summary>
    /// Uses the chain-edge sanitizer for the branch orders as well, so both diagram kinds share one
    /// valid range.
    /// </summary>
    private static void SanitizeGeneralCoxeterBranchPreviewSignature(int m01, int m12, int m13, out int sanitizedM01, out int sanitizedM12, out int sanitizedM13)
    {
        sanitizedM01 = SanitizeGeneralCoxeterChainEdgeOrder(m01);
        sanitizedM12 = SanitizeGeneralCoxeterChainEdgeOrder(m12);
        sanitizedM13 = SanitizeGeneralCoxeterChainEdgeOrder(m13);
    }

    /// <summary>
    /// Builds a bounded hull preview for a chain signature outside the finite set: fit mirror
    /// normals for the three orders, solve a seed point from them and the active nodes, generate an
    /// orbit cloud, and hull it at the given scale. Each failing stage returns false with its own
    /// message.
    /// </summary>
    private static bool TryCreateGeneralCoxeterNonFiniteChainPreviewModel(
        int m01,
        int m12,
        int m23,
        int activeNodeMask,
        float scale,
        out ShapeModel4D model,
        out string failureReason)
    {
        model = null;
        var activeNodes = GetCustomCoxeterActiveNodes(activeNodeMask);
        // An empty mask is rejected before any fitting, since the seed solver needs at least one
        // active node.
        if (activeNodes.Length == 0)
        {
            failureReason = "At least one active node is required.";
            return false;
        }

        if (!TryFitGeneralChainContinuationNormals(m01, m12, m23, out var continuationNormals))
        {
            failureReason = "Unable to fit non-finite continuation mirror normals.";
            return false;
        }

        if (!TrySolveGeneralChainContinuationSeed(continuationNormals, activeNodes, out var seed))
        {
            failureReason = "Unable to solve a stable non-finite continuation seed.";
            return false;
        }

        var candidates = BuildGeneralChainContinuationCloud(seed, continuationNormals, activeNodes);
        // Clouds with fewer than eight points are rejected up front instead of being passed to the
        // hull step.
        if (candidates.Count < 8)
        {
            failureReason = "Non-finite continuation orbit produced too few vertices for a bounded hull.";
            return false;
        }

        if (TryCreateStableGeneralChainHull(candidates, scale, out model, out failureReason))
        {
            return true;
        }

        // On hull failure the model is reset, while failureReason keeps the message set by the
        // hull builder.
        model = null;
        return false;
    }


    /// <summary>
    /// Branch counterpart: fits normals for the branch orders but reuses the chain seed solver, and
    /// its cloud builder takes only the seed and normals, not the active-node list.
    /// </summary>
    private static bool TryCreateGeneralCoxeterNonFiniteBranchPreviewModel(
        int m01,
        int m12,
        int m13,
        int activeNodeMask,
        float scale,
        out ShapeModel4D model,
        out string failureReason)
    {
        model = null;
        var activeNodes = GetCustomCoxeterActiveNodes(activeNodeMask);
        if (activeNodes.Length == 0)
        {
            failureReason = "At least one active node is required.";
            return false;
        }

        if (!TryFitGeneralBranchContinuationNormals(m01, m12, m13, out var continuationNormals))
        {
            failureReason = "Unable to fit non-finite branch mirror normals.";
            return false;
        }

        if (!TrySolveGeneralChainContinuationSeed(continuationNormals, activeNodes, out var seed))
        {
            failureReason = "Unable to solve a stable non-finite branch seed.";
            return false;
        }

        var candidates = BuildGeneralBranchContinuationCloud(seed, continuationNormals);
        if (candidates.Count < 8)
        {
            failureReason = "Non-finite branch orbit produced too few vertices for a bounded hull.";
            return false;
        }

        if (TryCreateStableGeneralBranchHull(candidates, scale, out model, out failureReason))
        {
            return true;
        }

        model = null;
        return false;
    }
}
