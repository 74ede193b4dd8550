using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class CoxeterWythoffEngine4D
{
    /// <summary>
    /// Every matrix, vector and node index here is sized for exactly four mirrors, so node indices
    /// must lie in 0..3.
    /// </summary>
    private const int Rank = 4;
    /// <summary>
    /// Group elements are deduplicated by multiplying each matrix entry by this factor and rounding
    /// to a long. Entries that agree to about nine decimal places therefore share a key; for
    /// example 0.5 becomes 500000000 and -0.5 becomes -500000000.
    /// </summary>
    private const double MatrixKeyScale = 1000000000.0;
    /// <summary>
    /// Points are keyed at eight decimal places: two points whose coordinates round to the same
    /// integers after this scaling count as one vertex, both when vertices are added and when
    /// transformed points are looked up.
    /// </summary>
    private const double VectorKeyScale = 100000000.0;
    /// <summary>
    /// GenerateGroup throws as soon as a new distinct element turns up while this many are already
    /// stored, so a generated group can hold at most 20000 elements; the largest order in the
    /// tables, 14400 for H4, fits.
    /// </summary>
    private const int MaxFiniteGroupElements = 20000;

    /// <summary>
    /// Each of the six fixed-name creators resolves its id in regularConvexDescriptors, builds
    /// through the reflection-group chain and checks its counts. scale is the radius of the
    /// farthest vertex divided by 1.12, because ScaleVertices normalizes to 1.12 times scale.
    /// </summary>
    public static CoxeterWythoffShape4D CreateRegularFiveCell(float scale = 1f)
    {
        return CreateKnownRegularConvex("5-cell", scale);
    }

    public static CoxeterWythoffShape4D CreateRegularTesseract(float scale = 1f)
    {
        return CreateKnownRegularConvex("tesseract", scale);
    }

    public static CoxeterWythoffShape4D CreateRegularSixteenCell(float scale = 1f)
    {
        return CreateKnownRegularConvex("16-cell", scale);
    }

    public static CoxeterWythoffShape4D CreateRegularTwentyFourCell(float scale = 1f)
    {
        return CreateKnownRegularConvex("24-cell", scale);
    }

    public static CoxeterWythoffShape4D CreateRegularSixHundredCell(float scale = 1f)
    {
        return CreateKnownRegularConvex("600-cell", scale);
    }

    public static CoxeterWythoffShape4D CreateRegularHundredTwentyCell(float scale = 1f)
    {
        return CreateKnownRegularConvex("120-cell", scale);
    }

    /// <summary>
    /// Equals the number of rows in regularConvexDescriptors, which is six as the table stands.
    /// </summary>
    public static int SupportedRegularConvexCount => regularConvexDescriptors.Length;

    /// <summary>
    /// Matches spec.id against the convex table by ordinal, case-sensitive comparison. A null spec,
    /// or a null or whitespace id, is reported as unsupported, and no other spec field is read.
    /// </summary>
    public static bool SupportsRegularConvex(Shape4D.CoxeterTopologySpec4D spec)
    {
        return spec != null &&
               TryResolveRegularConvexDescriptor(spec.id, out _);
    }

    /// <summary>
    /// A null spec gives false instead of an exception; otherwise only spec.id is used, so the
    /// spec's own Schläfli string or runtime shape plays no part.
    /// </summary>
    public static bool TryCreateRegularConvex(Shape4D.CoxeterTopologySpec4D spec, float scale, out CoxeterWythoffShape4D shape)
    {
        if (spec == null) { shape = null; return false; }
        return TryCreateRegularConvex(spec.id, scale, out shape);
    }

    /// <summary>
    /// Returns false only when no descriptor matches. Once one matches, any failure inside
    /// CreateRegularConvex, such as a count mismatch, propagates as an exception rather than
    /// turning into false.
    /// </summary>
    public static bool TryCreateRegularConvex(string topologyId, float scale, out CoxeterWythoffShape4D shape)
    {
        if (!TryResolveRegularConvexDescriptor(topologyId, out RegularConvexDescriptor descriptor)) { shape = null; return false; }
        shape = CreateRegularConvex(descriptor, scale);
        return true;
    }

    /// <summary>
    /// The Schläfli lookup is an exact ordinal string match, so "{3,3,3}" finds the 5-cell but the
    /// same text with spaces or different braces does not.
    /// </summary>
    public static bool TryCreateRegularConvexBySchlafli(string schlafli, float scale, out CoxeterWythoffShape4D shape)
    {
        if (!TryResolveRegularConvexSchlafli(schlafli, out RegularConvexDescriptor descriptor)) { shape = null; return false; }
        shape = CreateRegularConvex(descriptor, scale);
        return true;
    }

    /// <summary>
    /// Returns the first convex row whose runtime shape equals runtimeShape; because an enum is
    /// compared directly, there is no blank-input check here.
    /// </summary>
    public static bool TryCreateRegularConvex(Shape4D.Shape4DType runtimeShape, float scale, out CoxeterWythoffShape4D shape)
    {
        if (!TryResolveRegularConvexDescriptor(runtimeShape, out RegularConvexDescriptor descriptor)) { shape = null; return false; }
        shape = CreateRegularConvex(descriptor, scale);
        return true;
    }

    /// <summary>
    /// Equals the number of rows in regularStarDescriptors, ten as the table stands.
    /// </summary>
    public static int SupportedRegularStarCount => regularStarDescriptors.Length;

    /// <summary>
    /// Resolves by spec.id only, with the same ordinal rule and the same null and whitespace
    /// handling as the convex lookup.
    /// </summary>
    public static bool SupportsRegularStar(Shape4D.CoxeterTopologySpec4D spec)
    {
        return spec != null &&
               TryResolveRegularStarDescriptor(spec.id, out _);
    }

    public static bool TryCreateRegularStar(Shape4D.CoxeterTopologySpec4D spec, float scale, out CoxeterWythoffShape4D shape)
    {
        if (spec == null) { shape = null; return false; }
        return TryCreateRegularStar(spec.id, scale, out shape);
    }

    /// <summary>
    /// False only for an unknown id. A known id whose catalog entry is missing, or whose generated
    /// counts disagree with the catalog, throws InvalidOperationException from CreateRegularStar.
    /// </summary>
    public static bool TryCreateRegularStar(string topologyId, float scale, out CoxeterWythoffShape4D shape)
    {
        if (!TryResolveRegularStarDescriptor(topologyId, out RegularStarDescriptor descriptor)) { shape = null; return false; }
        shape = CreateRegularStar(descriptor, scale);
        return true;
    }

    /// <summary>
    /// Matches star Schläfli strings such as "{5/2,5,3}" exactly, with no normalization of spacing
    /// or fractions.
    /// </summary>
    public static bool TryCreateRegularStarBySchlafli(string schlafli, float scale, out CoxeterWythoffShape4D shape)
    {
        if (!TryResolveRegularStarSchlafli(schlafli, out RegularStarDescriptor descriptor)) { shape = null; return false; }
        shape = CreateRegularStar(descriptor, scale);
        return true;
    }

    /// <summary>
    /// Finds the first star row with the same runtime shape; any other enum value gives false
    /// without touching the catalog.
    /// </summary>
    public static bool TryCreateRegularStar(Shape4D.Shape4DType runtimeShape, float scale, out CoxeterWythoffShape4D shape)
    {
        if (!TryResolveRegularStarDescriptor(runtimeShape, out RegularStarDescriptor descriptor)) { shape = null; return false; }
        shape = CreateRegularStar(descriptor, scale);
        return true;
    }

    /// <summary>
    /// Counts every row of the uniform table, including the regular shapes it lists again and the
    /// special rows.
    /// </summary>
    public static int SupportedUniformWythoffCount => uniformWythoffDescriptors.Length;

    public static bool SupportsUniformWythoff(Shape4D.CoxeterTopologySpec4D spec)
    {
        return spec != null &&
               TryResolveUniformWythoffDescriptor(spec.id, out _);
    }

    /// <summary>
    /// A null spec yields the default profile and false; otherwise the id overload does the work.
    /// </summary>
    public static bool TryGetUniformWythoffSupportProfile(
        Shape4D.CoxeterTopologySpec4D spec,
        out CoxeterWythoffSupportProfile4D profile)
    {
        if (spec == null) { profile = default; return false; }
        return TryGetUniformWythoffSupportProfile(spec.id, out profile);
    }

    /// <summary>
    /// The profile carries the row's id, family name (A4, B4, F4, H4 or Special), the public route
    /// mapped from the private source enum, the active nodes (an empty array when the row has none)
    /// and the group order stored in the table, not one computed here.
    /// </summary>
    public static bool TryGetUniformWythoffSupportProfile(
        string topologyId,
        out CoxeterWythoffSupportProfile4D profile)
    {
        if (!TryResolveUniformWythoffDescriptor(topologyId, out UniformWythoffDescriptor descriptor))
        {
            profile = default;
            return false;
        }

        profile = new CoxeterWythoffSupportProfile4D(
            descriptor.topologyId,
            descriptor.familyName,
            MapSupportRoute(descriptor.source),
            descriptor.activeNodes,
            descriptor.groupElementCount);
        return true;
    }

    /// <summary>
    /// True for every uniform row except those whose source is RuntimeModelOnly, because that route
    /// returns a shape with no cell lists.
    /// </summary>
    public static bool SupportsUniformWythoffCellIncidence(Shape4D.CoxeterTopologySpec4D spec)
    {
        return spec != null &&
               TryResolveUniformWythoffDescriptor(spec.id, out UniformWythoffDescriptor descriptor) &&
               descriptor.source != UniformWythoffSource.RuntimeModelOnly;
    }

    /// <summary>
    /// True only when the table gives at least one active node; the snub-24-cell and
    /// grand-antiprism rows have none.
    /// </summary>
    public static bool SupportsUniformWythoffActiveNodeDescriptor(Shape4D.CoxeterTopologySpec4D spec)
    {
        return spec != null &&
               TryResolveUniformWythoffDescriptor(spec.id, out UniformWythoffDescriptor descriptor) &&
               descriptor.activeNodes.Length > 0;
    }

    public static bool TryCreateUniformWythoff(
        Shape4D.CoxeterTopologySpec4D spec,
        float scale,
        out CoxeterWythoffShape4D shape)
    {
        // A null spec returns false with a null shape; otherwise resolution is by id only.
        if (spec == null) { shape = null; return false; }
        return TryCreateUniformWythoff(spec.id, scale, out shape);
    }

    /// <summary>
    /// Returns false only for an unknown id; generation and validation failures on a known id
    /// propagate as exceptions.
    /// </summary>
    public static bool TryCreateUniformWythoff(
        string topologyId,
        float scale,
        out CoxeterWythoffShape4D shape)
    {
        if (!TryResolveUniformWythoffDescriptor(topologyId, out UniformWythoffDescriptor descriptor))
        {
            shape = null;
            return false;
        }

        shape = CreateUniformWythoff(descriptor, scale);
        return true;
    }

    /// <summary>
    /// The enum is first turned into a catalog spec, then resolved by that spec's id, so a shape
    /// with no catalog entry, or whose id is absent from the uniform table, gives false.
    /// </summary>
    public static bool TryCreateUniformWythoff(
        Shape4D.Shape4DType runtimeShape,
        float scale,
        out CoxeterWythoffShape4D shape)
    {
        if (!Shape4D.CoxeterTopologyCatalog4D.TryGetByRuntimeShape(runtimeShape, out Shape4D.CoxeterTopologySpec4D spec))
        {
            shape = null;
            return false;
        }

        return TryCreateUniformWythoff(spec.id, scale, out shape);
    }

    /// <summary>
    /// Nodes are numbered 0..3. Chain diagrams link 0-1, 1-2 and 2-3 with the given orders; A2xA2
    /// links only 0-1 and 2-3; D4 joins node 1 to each of 0, 2 and 3. Every unlinked pair gets
    /// order 2, meaning the two mirrors commute. Any other enum value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static int[,] CreateRank4CoxeterMatrix(CoxeterDiagram4D diagram)
    {
        return diagram switch
        {
            CoxeterDiagram4D.A4 => CreateChainMatrix(3, 3, 3),
            CoxeterDiagram4D.B4 => CreateChainMatrix(4, 3, 3),
            CoxeterDiagram4D.F4 => CreateChainMatrix(3, 4, 3),
            CoxeterDiagram4D.H4 => CreateChainMatrix(3, 3, 5),
            CoxeterDiagram4D.A2xA2 => CreateProductMatrix(3, 3),
            CoxeterDiagram4D.D4 => CreateD4Matrix(3, 3, 3),
            _ => throw new ArgumentOutOfRangeException(nameof(diagram), diagram, "Unsupported rank-4 Coxeter diagram.")
        };
    }

    /// <summary>
    /// The matrix is built before the full overload's try block runs, so an unsupported diagram
    /// throws instead of returning false. Topology id and Schläfli are left empty and the runtime
    /// shape is Custom.
    /// </summary>
    public static bool TryCreateActiveNodeWythoff(
        string name,
        CoxeterDiagram4D diagram,
        int[] activeNodes,
        float scale,
        out CoxeterWythoffShape4D shape,
        out string failureReason)
    {
        return TryCreateActiveNodeWythoff(
            name,
            string.Empty,
            string.Empty,
            Shape4D.Shape4DType.Custom,
            CreateRank4CoxeterMatrix(diagram),
            activeNodes,
            scale,
            out shape,
            out failureReason);
    }

    /// <summary>
    /// Copies each descriptor field into the full overload, which does all validation and error
    /// capture.
    /// </summary>
    public static bool TryCreateActiveNodeWythoff(
        CoxeterWythoffDescriptor4D descriptor,
        out CoxeterWythoffShape4D shape,
        out string failureReason)
    {
        return TryCreateActiveNodeWythoff(
            descriptor.Name,
            descriptor.TopologyId,
            descriptor.Schlafli,
            descriptor.RuntimeShape,
            descriptor.CoxeterMatrix,
            descriptor.ActiveNodes,
            descriptor.Scale,
            out shape,
            out failureReason);
    }

    /// <summary>
    /// Generates the shape and then validates it. Only ArgumentException and its subclasses,
    /// InvalidOperationException and ArithmeticException are caught: the shape becomes null and the
    /// exception message goes to failureReason. Exceptions of other types escape to the caller.
    /// </summary>
    public static bool TryCreateActiveNodeWythoff(
        string name,
        string topologyId,
        string schlafli,
        Shape4D.Shape4DType runtimeShape,
        int[,] coxeterMatrix,
        int[] activeNodes,
        float scale,
        out CoxeterWythoffShape4D shape,
        out string failureReason)
    {
        try
        {
            shape = CreateActiveNodeWythoff(name, topologyId, schlafli, runtimeShape, coxeterMatrix, activeNodes, scale);
            ValidateGeneratedActiveNodeWythoffShape(shape);
            failureReason = string.Empty;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is InvalidOperationException ||
            exception is ArithmeticException)
        {
            shape = null;
            failureReason = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs the hyperplane cell finder with no expected cell count (-1) and without requiring each
    /// face to be shared by exactly two cells, so a partial model passes as long as every face
    /// belongs to at least one cell. A blank name is replaced only for messages. On failure both
    /// lists are empty rather than null.
    /// </summary>
    public static bool TryInferConvexCellIncidence(
        string shapeName,
        ShapeModel4D model,
        out List<int[]> cellVertices,
        out List<int[]> cellFaces,
        out string failureReason)
    {
        try
        {
            BuildConvexCellIncidence(
                string.IsNullOrWhiteSpace(shapeName) ? "Convex preview shape" : shapeName,
                model,
                -1,
                out cellVertices,
                out cellFaces,
                false);
            failureReason = string.Empty;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is InvalidOperationException ||
            exception is ArithmeticException)
        {
            cellVertices = new List<int[]>();
            cellFaces = new List<int[]>();
            failureReason = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds a regular polychoron whose vertices are the orbit of one point that is fixed by every
    /// mirror except chainNodes[0]. Base edge, face and cell are the orbits of that point under the
    /// subgroups of the first one, two and three chain mirrors, and each is carried around by the
    /// whole group to give every edge, face and cell. Face-to-cell lists are then derived from
    /// vertex containment, and the vertices are scaled last.
    /// </summary>
    public static CoxeterWythoffShape4D CreateSingleActiveChain(
        string name,
        int[,] coxeterMatrix,
        int[] chainNodes,
        float scale = 1f)
    {
        // chainNodes must be a permutation of 0..3; its order decides which mirror is active and
        // which prefixes form the base edge, face and cell subgroups.
        ValidateInput(coxeterMatrix, chainNodes);

        double[,] simpleRoots = BuildSimpleRoots(coxeterMatrix);
        List<double[,]> reflections = BuildReflections(simpleRoots);
        List<double[,]> group = GenerateGroup(reflections);

        // seed is the unit vector on the active node. Solving roots · w = seed gives a point w
        // whose dot product is 1 with the active root and 0 with the others, so only the active
        // reflection moves it.
        double[] seed = new double[Rank];
        seed[chainNodes[0]] = 1.0;
        double[] fundamentalWeight = SolveLinearSystem(simpleRoots, seed);

        List<double[]> rawVertices = new List<double[]>();
        Dictionary<string, int> vertexLookup = new Dictionary<string, int>(StringComparer.Ordinal);
        // Vertex order follows the group's breadth-first order, so the identity puts w at index 0.
        // Group elements that fix w give repeated points, and AddVertex drops them: for the
        // 5-cell, 120 elements give 5 vertices.
        for (int i = 0; i < group.Count; i++)
        {
            AddVertex(Apply(group[i], fundamentalWeight), rawVertices, vertexLookup);
        }

        // For the 5-cell with chain 0,1,2,3 these orbits have 2, 3 and 4 points: a segment under
        // mirror 0, a triangle under mirrors 0 and 1, and a tetrahedron under mirrors 0, 1 and 2.
        double[][] baseEdgeOrbit = CreateSubgroupOrbit(fundamentalWeight, reflections, chainNodes, 1);
        double[][] baseFaceOrbit = CreateSubgroupOrbit(fundamentalWeight, reflections, chainNodes, 2);
        double[][] baseCellOrbit = CreateSubgroupOrbit(fundamentalWeight, reflections, chainNodes, 3);

        // Faces come back cyclically ordered around their centroids and cells as sorted index
        // sets. cellFaces gives, for each cell, every face whose vertices all lie in that cell.
        List<Vector2Int> edges = BuildEdgeOrbit(group, baseEdgeOrbit, vertexLookup);
        List<int[]> faces = BuildFaceOrbit(group, baseFaceOrbit, rawVertices, vertexLookup);
        List<int[]> cells = BuildCellOrbit(group, baseCellOrbit, vertexLookup);
        List<int[]> cellFaces = BuildCellFaceIncidence(faces, cells);

        // Scaling happens after all incidence is built, so every key lookup above uses the
        // unscaled double-precision points.
        Vector4[] vertices = ScaleVertices(rawVertices, scale);
        ShapeModel4D model = new ShapeModel4D(vertices, edges, faces, null);
        // group.Count is the order actually generated, for example 120 for A4, and
        // CreateRegularConvex compares it with the descriptor.
        return new CoxeterWythoffShape4D(name, model, cells, cellFaces, group.Count);
    }

    /// <summary>
    /// Throws ArgumentException for an id that is missing from the convex table; the uniform
    /// RegularConvexChain route relies on this table having the same id.
    /// </summary>
    private static CoxeterWythoffShape4D CreateKnownRegularConvex(string topologyId, float scale)
    {
        if (!TryResolveRegularConvexDescriptor(topologyId, out RegularConvexDescriptor descriptor))
        {
            throw new ArgumentException(
                "Unsupported regular convex Coxeter topology id: " + topologyId,
                nameof(topologyId));
        }

        return CreateRegularConvex(descriptor, scale);
    }

    /// <summary>
    /// Builds through the chain path, rejects the result unless group order and vertex, edge, face
    /// and cell counts match the descriptor, then wraps the same model and incidence again with the
    /// descriptor's id, Schläfli string and runtime shape, which the chain path leaves unset.
    /// </summary>
    private static CoxeterWythoffShape4D CreateRegularConvex(
        RegularConvexDescriptor descriptor,
        float scale)
    {
        CoxeterWythoffShape4D shape = CreateSingleActiveChain(
            descriptor.displayName,
            CreateChainMatrix(descriptor.m01, descriptor.m12, descriptor.m23),
            descriptor.chainNodes,
            scale);

        ValidateRegularConvexCounts(descriptor, shape);
        return new CoxeterWythoffShape4D(
            descriptor.displayName,
            descriptor.topologyId,
            descriptor.schlafli,
            descriptor.runtimeShape,
            shape.Model,
            shape.CellVertexIndices,
            shape.CellFaceIndices,
            shape.GroupElementCount);
    }

    /// <summary>
    /// Linear scan with an ordinal, case-sensitive comparison; null or whitespace input, or no
    /// match, returns false with a default descriptor.
    /// </summary>
    private static bool TryResolveRegularConvexDescriptor(
        string topologyId,
        out RegularConvexDescriptor descriptor)
    {
        if (!string.IsNullOrWhiteSpace(topologyId))
        {
            for (int i = 0; i < regularConvexDescriptors.Length; i++)
            {
                if (string.Equals(
                        regularConvexDescriptors[i].topologyId,
                        topologyId,
                        StringComparison.Ordinal))
                {
                    descriptor = regularConvexDescriptors[i];
                    return true;
                }
            }
        }

        descriptor = default;
        return false;
    }

    /// <summary>
    /// Same scan as the id lookup, keyed on the exact Schläfli string.
    /// </summary>
    private static bool TryResolveRegularConvexSchlafli(
        string schlafli,
        out RegularConvexDescriptor descriptor)
    {
        if (!string.IsNullOrWhiteSpace(schlafli))
        {
            for (int i = 0; i < regularConvexDescriptors.Length; i++)
            {
                if (string.Equals(
                        regularConvexDescriptors[i].schlafli,
                        schlafli,
                        StringComparison.Ordinal))
                {
                    descriptor = regularConvexDescriptors[i];
                    return true;
                }
            }
        }

        descriptor = default;
        return false;
    }

    /// <summary>
    /// The first row with an equal runtime shape wins; false with a default descriptor when none
    /// matches.
    /// </summary>
    private static bool TryResolveRegularConvexDescriptor(
        Shape4D.Shape4DType runtimeShape,
        out RegularConvexDescriptor descriptor)
    {
        for (int i = 0; i < regularConvexDescriptors.Length; i++)
        {
            if (regularConvexDescriptors[i].runtimeShape == runtimeShape)
            {
                descriptor = regularConvexDescriptors[i];
                return true;
            }
        }

        descriptor = default;
        return false;
    }

    /// <summary>
    /// Star counterpart of the convex id lookup, with the same ordinal and blank-input rules.
    /// </summary>
    private static bool TryResolveRegularStarDescriptor(
        string topologyId,
        out RegularStarDescriptor descriptor)
    {
        if (!string.IsNullOrWhiteSpace(topologyId))
        {
            for (int i = 0; i < regularStarDescriptors.Length; i++)
            {
                if (string.Equals(
                        regularStarDescriptors[i].topologyId,
                        topologyId,
                        StringComparison.Ordinal))
                {
                    descriptor = regularStarDescriptors[i];
                    return true;
                }
            }
        }

        descriptor = default;
        return false;
    }

    /// <summary>
    /// Exact ordinal Schläfli match against the star table.
    /// </summary>
    private static bool TryResolveRegularStarSchlafli(
        string schlafli,
        out RegularStarDescriptor descriptor)
    {
        if (!string.IsNullOrWhiteSpace(schlafli))
        {
            for (int i = 0; i < regularStarDescriptors.Length; i++)
            {
                if (string.Equals(
                        regularStarDescriptors[i].schlafli,
                        schlafli,
                        StringComparison.Ordinal))
                {
                    descriptor = regularStarDescriptors[i];
                    return true;
                }
            }
        }

        descriptor = default;
        return false;
    }

    /// <summary>
    /// The first star row with an equal runtime shape wins.
    /// </summary>
    private static bool TryResolveRegularStarDescriptor(
        Shape4D.Shape4DType runtimeShape,
        out RegularStarDescriptor descriptor)
    {
        for (int i = 0; i < regularStarDescriptors.Length; i++)
        {
            if (regularStarDescriptors[i].runtimeShape == runtimeShape)
            {
                descriptor = regularStarDescriptors[i];
                return true;
            }
        }

        descriptor = default;
        return false;
    }

    /// <summary>
    /// Requires a catalog entry that has a runtime shape before anything is generated. The
    /// descriptor's runtime shape picks the incidence generator, and the catalog spec supplies the
    /// expected counts and the name, id, Schläfli and runtime shape stored on the result. The group
    /// order comes from the table; no group is built on this route.
    /// </summary>
    private static CoxeterWythoffShape4D CreateRegularStar(
        RegularStarDescriptor descriptor,
        float scale)
    {
        if (!Shape4D.CoxeterTopologyCatalog4D.TryGetById(
                descriptor.topologyId,
                out Shape4D.CoxeterTopologySpec4D spec) ||
            !spec.hasRuntimeShape)
        {
            throw new InvalidOperationException(
                descriptor.topologyId + " is missing a concrete regular-star topology catalog entry.");
        }

        RegularStarPolychoronShape4D shape = CreateRegularStarIncidence(
            descriptor.runtimeShape,
            scale);
        // A runtime shape with no case in CreateRegularStarIncidence yields null here, as does a
        // generator that returns no model.
        if (shape == null || shape.Model == null)
        {
            throw new InvalidOperationException(
                spec.displayName + " regular-star incidence generator returned no model.");
        }

        ValidateRegularStarShape(descriptor, spec, shape);
        // Passes null in the slot that the uniform routes fill with active nodes.
        return new CoxeterWythoffShape4D(
            spec.displayName,
            spec.id,
            spec.schlafli,
            spec.runtimeShape,
            null,
            shape.Model,
            shape.CellVertexIndices,
            shape.CellFaceIndices,
            descriptor.groupElementCount);
    }

    /// <summary>
    /// Only the ten star runtime shapes map to a generator; any other value returns null, which the
    /// caller turns into an exception.
    /// </summary>
    private static RegularStarPolychoronShape4D CreateRegularStarIncidence(
        Shape4D.Shape4DType runtimeShape,
        float scale)
    {
        return runtimeShape switch
        {
            Shape4D.Shape4DType.IcosahedralHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateIcosahedralHundredTwentyCell(scale),

            Shape4D.Shape4DType.SmallStellatedHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateSmallStellatedHundredTwentyCell(scale),

            Shape4D.Shape4DType.GreatHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateGreatHundredTwentyCell(scale),

            Shape4D.Shape4DType.GrandHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateGrandHundredTwentyCell(scale),

            Shape4D.Shape4DType.GreatStellatedHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateGreatStellatedHundredTwentyCell(scale),

            Shape4D.Shape4DType.GrandStellatedHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateGrandStellatedHundredTwentyCell(scale),

            Shape4D.Shape4DType.GreatGrandHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateGreatGrandHundredTwentyCell(scale),

            Shape4D.Shape4DType.GreatIcosahedralHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateGreatIcosahedralHundredTwentyCell(scale),

            Shape4D.Shape4DType.GrandSixHundredCell =>
                RegularStarPolychoronIncidence4D.CreateGrandSixHundredCell(scale),

            Shape4D.Shape4DType.GreatGrandStellatedHundredTwentyCell =>
                RegularStarPolychoronIncidence4D.CreateGreatGrandStellatedHundredTwentyCell(scale),

            _ => null
        };
    }

    /// <summary>
    /// Throws unless the model is valid, the catalog lists all four expected counts, descriptor and
    /// catalog agree on runtime shape and Schläfli string, vertex, edge, face and cell counts
    /// match, and both cell lists have one entry per cell. The incidence check then requires every
    /// face to be shared by exactly two cells.
    /// </summary>
    private static void ValidateRegularStarShape(
        RegularStarDescriptor descriptor,
        Shape4D.CoxeterTopologySpec4D spec,
        RegularStarPolychoronShape4D shape)
    {
        if (shape == null || shape.Model == null || !shape.Model.IsValid())
        {
            throw new InvalidOperationException(
                spec.displayName + " regular-star descriptor generated an invalid model.");
        }

        Shape4D.TopologyCounts4D expected = spec.expectedCounts;
        if (!expected.HasAllCounts)
        {
            throw new InvalidOperationException(
                spec.displayName + " regular-star descriptor requires complete expected V/E/F/C counts.");
        }

        if (descriptor.runtimeShape != spec.runtimeShape ||
            !string.Equals(descriptor.schlafli, spec.schlafli, StringComparison.Ordinal) ||
            shape.Model.VertexCount != expected.vertices ||
            shape.Model.EdgeCount != expected.edges ||
            shape.Model.FaceCount != expected.faces ||
            shape.CellCount != expected.cells ||
            shape.CellVertexIndices.Count != shape.CellCount ||
            shape.CellFaceIndices.Count != shape.CellCount)
        {
            throw new InvalidOperationException(
                spec.displayName + " regular-star descriptor generated unexpected Schlaefli-Hess incidence.");
        }

        ValidateCellFaceIncidence(
            spec.displayName,
            shape.Model,
            shape.CellVertexIndices,
            shape.CellFaceIndices);
    }

    /// <summary>
    /// Compares only counts: the tesseract row, for example, must give 384 group elements with 16
    /// vertices, 32 edges, 24 faces and 8 cells. Model validity and face sharing are not checked on
    /// this path.
    /// </summary>
    private static void ValidateRegularConvexCounts(
        RegularConvexDescriptor descriptor,
        CoxeterWythoffShape4D shape)
    {
        if (shape == null || shape.Model == null)
        {
            throw new InvalidOperationException(
                descriptor.displayName + " Coxeter/Wythoff descriptor generated a null shape.");
        }

        if (shape.GroupElementCount != descriptor.expectedGroupElements ||
            shape.Model.VertexCount != descriptor.expectedCounts.vertices ||
            shape.Model.EdgeCount != descriptor.expectedCounts.edges ||
            shape.Model.FaceCount != descriptor.expectedCounts.faces ||
            shape.CellCount != descriptor.expectedCounts.cells)
        {
            throw new InvalidOperationException(
                descriptor.displayName + " Coxeter/Wythoff descriptor generated unexpected topology counts.");
        }
    }

    /// <summary>
    /// Ordinal, case-sensitive id scan over the uniform table, returning false for blank input or
    /// no match.
    /// </summary>
    private static bool TryResolveUniformWythoffDescriptor(
        string topologyId,
        out UniformWythoffDescriptor descriptor)
    {
        if (!string.IsNullOrWhiteSpace(topologyId))
        {
            for (int i = 0; i < uniformWythoffDescriptors.Length; i++)
            {
                if (string.Equals(
                        uniformWythoffDescriptors[i].topologyId,
                        topologyId,
                        StringComparison.Ordinal))
                {
                    descriptor = uniformWythoffDescriptors[i];
                    return true;
                }
            }
        }

        descriptor = default;
        return false;
    }

    /// <summary>
    /// The catalog entry with a runtime shape is required first, and then the row's source picks
    /// the route. RegularConvexChain reuses the regular table, H4ExactIncidence uses the H4
    /// generator, ActiveNodeCoxeterIncidence builds from mirrors here, and the remaining sources
    /// start from the runtime factory model. Each route checks its result against the catalog's
    /// expected counts before returning.
    /// </summary>
    private static CoxeterWythoffShape4D CreateUniformWythoff(
        UniformWythoffDescriptor descriptor,
        float scale)
    {
        if (!Shape4D.CoxeterTopologyCatalog4D.TryGetById(
                descriptor.topologyId,
                out Shape4D.CoxeterTopologySpec4D spec) ||
            !spec.hasRuntimeShape)
        {
            throw new InvalidOperationException(
                descriptor.topologyId + " is missing a concrete runtime topology catalog entry.");
        }

        // Builds through the regular convex table under the same id, so rows such as "tesseract"
        // get chain-built geometry plus this row's active nodes. The counts were already checked
        // against the regular descriptor, not against the catalog.
        if (descriptor.source == UniformWythoffSource.RegularConvexChain)
        {
            CoxeterWythoffShape4D regular = CreateKnownRegularConvex(descriptor.topologyId, scale);
            return new CoxeterWythoffShape4D(
                regular.Name,
                regular.TopologyId,
                regular.Schlafli,
                regular.RuntimeShape,
                descriptor.activeNodes,
                regular.Model,
                regular.CellVertexIndices,
                regular.CellFaceIndices,
                regular.GroupElementCount);
        }

        // Every H4 row, including "600-cell" and "120-cell", takes this route, so a uniform
        // request for those ids does not go through the chain construction.
        if (descriptor.source == UniformWythoffSource.H4ExactIncidence)
        {
            return CreateH4UniformWythoff(descriptor, spec, scale);
        }

        // Uses the family's chain matrix and the row's active nodes, then requires the catalog's
        // vertex, edge, face and cell counts, the row's group order and closed face sharing.
        if (descriptor.source == UniformWythoffSource.ActiveNodeCoxeterIncidence)
        {
            CoxeterWythoffShape4D shape = CreateActiveNodeWythoff(
                spec.displayName,
                spec.id,
                spec.schlafli,
                spec.runtimeShape,
                CreateChainMatrix(descriptor.m01, descriptor.m12, descriptor.m23),
                descriptor.activeNodes,
                scale);
            ValidateUniformWythoffShape(descriptor, spec, shape);
            return shape;
        }

        // The remaining sources (ConvexRuntimeIncidence, RuntimeModelOnly,
        // ExactRuntimeCellIncidence) start from the factory model multiplied by scale. Its vertex,
        // edge and face counts must match the catalog before cells are considered.
        ShapeModel4D model = ScaleRuntimeModel(ShapeModelFactory4D.Create(spec.runtimeShape, 0.5f), scale);
        ValidateUniformWythoffModel(descriptor, spec, model);

        // This route stops after the count check and returns no cell lists.
        if (descriptor.source == UniformWythoffSource.RuntimeModelOnly)
        {
            return new CoxeterWythoffShape4D(
                spec.displayName,
                spec.id,
                spec.schlafli,
                spec.runtimeShape,
                descriptor.activeNodes,
                model,
                null,
                null,
                descriptor.groupElementCount);
        }

        // Cells are inferred from the geometry and must number exactly the catalog's cell count,
        // with every face shared by two cells.
        BuildConvexCellIncidence(spec.displayName, model, spec.expectedCounts.cells, out List<int[]> cellVertices, out List<int[]> cellFaces);

        return new CoxeterWythoffShape4D(
            spec.displayName,
            spec.id,
            spec.schlafli,
            spec.runtimeShape,
            descriptor.activeNodes,
            model,
            cellVertices,
            cellFaces,
            descriptor.groupElementCount);
    }

    /// <summary>
    /// Generalizes the chain construction to any nonempty set of active mirrors on any valid rank-4
    /// matrix. Vertices are the group orbit of the point that sits at distance 1 from every active
    /// mirror and on every inactive one. Edges, faces and cells come from node subsets of size 1, 2
    /// and 3 that pass the active-component rule, each subset's base orbit being carried by the
    /// full group. The returned shape keeps the normalized active nodes and the computed group
    /// order.
    /// </summary>
    private static CoxeterWythoffShape4D CreateActiveNodeWythoff(
        string name,
        string topologyId,
        string schlafli,
        Shape4D.Shape4DType runtimeShape,
        int[,] coxeterMatrix,
        int[] activeNodes,
        float scale)
    {
        ValidateCoxeterMatrix(coxeterMatrix);
        // The nodes come back sorted, unique and in range. A null input becomes empty and then
        // fails the length check below.
        int[] normalizedActiveNodes = NormalizeActiveNodes(activeNodes);
        if (normalizedActiveNodes.Length == 0)
        {
            throw new ArgumentException("At least one active Wythoff node is required.", nameof(activeNodes));
        }

        double[,] simpleRoots = BuildSimpleRoots(coxeterMatrix);
        List<double[,]> reflections = BuildReflections(simpleRoots);
        List<double[,]> group = GenerateGroup(reflections);

        // Example: active {0,1} gives seed (1,1,0,0), so w has dot product 1 with roots 0 and 1
        // and 0 with roots 2 and 3, and both mirror 0 and mirror 1 move it.
        double[] seed = new double[Rank];
        for (int i = 0; i < normalizedActiveNodes.Length; i++)
        {
            seed[normalizedActiveNodes[i]] = 1.0;
        }

        double[] fundamentalWeight = SolveLinearSystem(simpleRoots, seed);
        List<double[]> rawVertices = new List<double[]>();
        Dictionary<string, int> vertexLookup = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < group.Count; i++)
        {
            AddVertex(Apply(group[i], fundamentalWeight), rawVertices, vertexLookup);
        }

        // Each builder walks node subsets of one size, keeps those accepted by
        // EveryComponentTouchesActive, and carries the base element through every group element;
        // when several subsets give the same element, only one copy is kept.
        List<Vector2Int> edges = BuildWythoffEdges(coxeterMatrix, normalizedActiveNodes, fundamentalWeight, reflections, group, vertexLookup);
        List<int[]> faces = BuildWythoffFaces(coxeterMatrix, normalizedActiveNodes, fundamentalWeight, reflections, group, rawVertices, vertexLookup);
        List<int[]> cells = BuildWythoffCells(coxeterMatrix, normalizedActiveNodes, fundamentalWeight, reflections, group, vertexLookup);
        List<int[]> cellFaces = BuildCellFaceIncidence(faces, cells);
        Vector4[] vertices = ScaleVertices(rawVertices, scale);

        return new CoxeterWythoffShape4D(
            name,
            topologyId,
            schlafli,
            runtimeShape,
            normalizedActiveNodes,
            new ShapeModel4D(vertices, edges, faces, null),
            cells,
            cellFaces,
            group.Count);
    }

    /// <summary>
    /// Throws unless the model is valid, the shape kept its active-node list, cell incidence
    /// exists, and every face is shared by exactly two cells; the messages become failureReason in
    /// the Try overload.
    /// </summary>
    private static void ValidateGeneratedActiveNodeWythoffShape(CoxeterWythoffShape4D shape)
    {
        if (shape == null || shape.Model == null || !shape.Model.IsValid())
        {
            throw new InvalidOperationException("Active-node Coxeter/Wythoff authoring generated an invalid model.");
        }

        if (!shape.HasActiveNodeDescriptor)
        {
            throw new InvalidOperationException(shape.Name + " active-node Coxeter/Wythoff authoring did not retain active-node metadata.");
        }

        if (!shape.HasCellIncidence)
        {
            throw new InvalidOperationException(shape.Name + " active-node Coxeter/Wythoff authoring did not produce cell incidence.");
        }

        ValidateCellFaceIncidence(
            shape.Name,
            shape.Model,
            shape.CellVertexIndices,
            shape.CellFaceIndices);
    }

    /// <summary>
    /// Subsets of size 1 pass only for active nodes, and the orbit of w under that single
    /// reflection is exactly two points, the base edge; an orbit of any other size is skipped.
    /// Edges are deduplicated across nodes by their ordered index pair and sorted by first index,
    /// then second.
    /// </summary>
    private static List<Vector2Int> BuildWythoffEdges(
        int[,] coxeterMatrix,
        int[] activeNodes,
        double[] seed,
        List<double[,]> reflections,
        List<double[,]> group,
        Dictionary<string, int> vertexLookup)
    {
        List<Vector2Int> edges = new List<Vector2Int>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (int[] nodes in EnumerateWythoffFaceSubsets(coxeterMatrix, activeNodes, 1))
        {
            double[][] baseEdge = CreateSubgroupOrbit(seed, reflections, nodes);
            if (baseEdge.Length != 2) continue;

            List<Vector2Int> orbit = BuildEdgeOrbit(group, baseEdge, vertexLookup);
            for (int i = 0; i < orbit.Count; i++)
            {
                Vector2Int edge = orbit[i];
                string key = edge.x + "," + edge.y;
                if (seen.Add(key)) edges.Add(edge);
            }
        }

        edges.Sort((left, right) =>
        {
            int leftCompare = left.x.CompareTo(right.x);
            return leftCompare != 0 ? leftCompare : left.y.CompareTo(right.y);
        });
        return edges;
    }

    /// <summary>
    /// Faces come from two-node subsets whose generated subgroup moves w to at least three distinct
    /// points. Example: two commuting mirrors that are both active give a four-point orbit, a
    /// rectangle. Dedup keys ignore vertex order, so across subsets the first cyclic order found is
    /// kept.
    /// </summary>
    private static List<int[]> BuildWythoffFaces(
        int[,] coxeterMatrix,
        int[] activeNodes,
        double[] seed,
        List<double[,]> reflections,
        List<double[,]> group,
        List<double[]> rawVertices,
        Dictionary<string, int> vertexLookup)
    {
        List<int[]> faces = new List<int[]>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (int[] nodes in EnumerateWythoffFaceSubsets(coxeterMatrix, activeNodes, 2))
        {
            double[][] baseFace = CreateSubgroupOrbit(seed, reflections, nodes);
            if (baseFace.Length < 3) continue;

            List<int[]> orbit = BuildFaceOrbit(group, baseFace, rawVertices, vertexLookup);
            for (int i = 0; i < orbit.Count; i++)
            {
                int[] face = orbit[i];
                string key = SetKey(face);
                if (seen.Add(key)) faces.Add(face);
            }
        }

        return faces;
    }

    /// <summary>
    /// Cells come from three-node subsets whose base orbit has at least four points; each cell is a
    /// sorted vertex-index set, and duplicates across subsets are dropped by set key.
    /// </summary>
    private static List<int[]> BuildWythoffCells(
        int[,] coxeterMatrix,
        int[] activeNodes,
        double[] seed,
        List<double[,]> reflections,
        List<double[,]> group,
        Dictionary<string, int> vertexLookup)
    {
        List<int[]> cells = new List<int[]>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (int[] nodes in EnumerateWythoffFaceSubsets(coxeterMatrix, activeNodes, 3))
        {
            double[][] baseCell = CreateSubgroupOrbit(seed, reflections, nodes);
            if (baseCell.Length < 4) continue;

            List<int[]> orbit = BuildCellOrbit(group, baseCell, vertexLookup);
            for (int i = 0; i < orbit.Count; i++)
            {
                int[] cell = orbit[i];
                string key = SetKey(cell);
                if (seen.Add(key)) cells.Add(cell);
            }
        }

        return cells;
    }

    /// <summary>
    /// Depth-first search lists every combination of subsetSize nodes from 0..3 in lexicographic
    /// order (four singletons, six pairs, four triples) and keeps those that pass
    /// EveryComponentTouchesActive. With subsetSize 0 the only candidate is empty and is rejected,
    /// so the result is empty.
    /// </summary>
    private static List<int[]> EnumerateWythoffFaceSubsets(
        int[,] coxeterMatrix,
        int[] activeNodes,
        int subsetSize)
    {
        List<int[]> output = new List<int[]>();
        int[] current = new int[Mathf.Clamp(subsetSize, 0, Rank)];

        void Search(int start, int depth)
        {
            if (depth == subsetSize)
            {
                // A copy is taken because current is overwritten as the search backtracks into
                // later branches.
                int[] candidate = new int[subsetSize];
                Array.Copy(current, candidate, subsetSize);
                if (EveryComponentTouchesActive(coxeterMatrix, candidate, activeNodes))
                    output.Add(candidate);
                return;
            }

            for (int node = start; node < Rank; node++)
            {
                current[depth] = node;
                Search(node + 1, depth + 1);
            }
        }

        Search(0, 0);
        return output;
    }

    /// <summary>
    /// Treats the subset as a graph in which two nodes are linked when their Coxeter order exceeds
    /// 2, and accepts only if each connected component holds an active node. Example, A4 with
    /// active {1}: {0,1} is one component containing 1 and is accepted; {0,2} splits into {0} and
    /// {2}, neither active, and is rejected; {1,3} splits into {1} and the inactive {3} and is
    /// rejected.
    /// </summary>
    private static bool EveryComponentTouchesActive(
        int[,] coxeterMatrix,
        int[] subset,
        int[] activeNodes)
    {
        if (subset == null || subset.Length == 0) return false;

        bool[] inSubset = new bool[Rank];
        for (int i = 0; i < subset.Length; i++) inSubset[subset[i]] = true;
        bool[] visited = new bool[Rank];

        // Each subset node not yet reached starts a new depth-first search, and inSubset keeps
        // that search inside the subset.
        for (int start = 0; start < subset.Length; start++)
        {
            int startNode = subset[start];
            if (visited[startNode]) continue;

            bool componentContainsActive = false;
            Stack<int> stack = new Stack<int>();
            stack.Push(startNode);
            visited[startNode] = true;

            while (stack.Count > 0)
            {
                int node = stack.Pop();
                if (ContainsNode(activeNodes, node)) componentContainsActive = true;
                for (int neighbor = 0; neighbor < Rank; neighbor++)
                {
                    // Order 2 means the two mirrors commute, so such a pair does not join a
                    // component.
                    if (!inSubset[neighbor] || visited[neighbor] || coxeterMatrix[node, neighbor] <= 2) continue;
                    visited[neighbor] = true;
                    stack.Push(neighbor);
                }
            }

            if (!componentContainsActive) return false;
        }

        return true;
    }

    /// <summary>
    /// A null list counts as containing no node.
    /// </summary>
    private static bool ContainsNode(int[] nodes, int node)
    {
        if (nodes == null) return false;
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] == node) return true;
        }

        return false;
    }

    /// <summary>
    /// Throws ArgumentException on an index outside 0..3 or a repeated index, and otherwise returns
    /// a sorted copy: {2,0} becomes {0,2}, {1,1} throws, and an empty or null input gives an empty
    /// array.
    /// </summary>
    private static int[] NormalizeActiveNodes(int[] activeNodes)
    {
        if (activeNodes == null) return Array.Empty<int>();
        List<int> output = new List<int>(activeNodes.Length);
        for (int i = 0; i < activeNodes.Length; i++)
        {
            int node = activeNodes[i];
            if (node < 0 || node >= Rank || output.Contains(node))
                throw new ArgumentException("Active Wythoff nodes must be unique rank-4 node indices.", nameof(activeNodes));
            output.Add(node);
        }

        output.Sort();
        return output.ToArray();
    }

    /// <summary>
    /// Applies the model count checks first, then requires the computed group order to equal the
    /// table value, the cell count to equal the catalog's, and both cell lists to have one entry
    /// per cell, before checking that faces are shared by two cells.
    /// </summary>
    private static void ValidateUniformWythoffShape(
        UniformWythoffDescriptor descriptor,
        Shape4D.CoxeterTopologySpec4D spec,
        CoxeterWythoffShape4D shape)
    {
        // Passing shape?.Model means a null shape fails inside ValidateUniformWythoffModel with
        // its own message before shape is dereferenced below.
        ValidateUniformWythoffModel(descriptor, spec, shape?.Model);

        if (shape.GroupElementCount != descriptor.groupElementCount ||
            shape.CellCount != spec.expectedCounts.cells ||
            shape.CellVertexIndices.Count != shape.CellCount ||
            shape.CellFaceIndices.Count != shape.CellCount)
        {
            throw new InvalidOperationException(
                spec.displayName + " active-node Wythoff descriptor generated unexpected cell incidence.");
        }

        ValidateCellFaceIncidence(
            spec.displayName,
            shape.Model,
            shape.CellVertexIndices,
            shape.CellFaceIndices);
    }

    /// <summary>
    /// The generator is chosen from the catalog's runtime shape, not from the row's active nodes,
    /// and any shape outside these fifteen gives null and an exception. The result must match the
    /// catalog's vertex, edge, face and cell counts and have one incidence entry per cell; the
    /// group order stored on the result is the table value.
    /// </summary>
    private static CoxeterWythoffShape4D CreateH4UniformWythoff(
        UniformWythoffDescriptor descriptor,
        Shape4D.CoxeterTopologySpec4D spec,
        float scale)
    {
        H4UniformCellularShape4D shape = spec.runtimeShape switch
        {
            Shape4D.Shape4DType.SixHundredCell => H4UniformIncidence4D.CreateRegularSixHundredCell(scale),
            Shape4D.Shape4DType.HundredTwentyCell => H4UniformIncidence4D.CreateRegularHundredTwentyCell(scale),
            Shape4D.Shape4DType.RectifiedSixHundredCell => H4UniformIncidence4D.CreateRectifiedSixHundredCell(scale),
            Shape4D.Shape4DType.TruncatedSixHundredCell => H4UniformIncidence4D.CreateTruncatedSixHundredCell(scale),
            Shape4D.Shape4DType.RectifiedHundredTwentyCell => H4UniformIncidence4D.CreateRectifiedHundredTwentyCell(scale),
            Shape4D.Shape4DType.CantellatedSixHundredCell => H4UniformIncidence4D.CreateCantellatedSixHundredCell(scale),
            Shape4D.Shape4DType.BitruncatedHundredTwentyCell => H4UniformIncidence4D.CreateBitruncatedHundredTwentyCell(scale),
            Shape4D.Shape4DType.CantitruncatedSixHundredCell => H4UniformIncidence4D.CreateCantitruncatedSixHundredCell(scale),
            Shape4D.Shape4DType.RuncinatedHundredTwentyCell => H4UniformIncidence4D.CreateRuncinatedHundredTwentyCell(scale),
            Shape4D.Shape4DType.CantellatedHundredTwentyCell => H4UniformIncidence4D.CreateCantellatedHundredTwentyCell(scale),
            Shape4D.Shape4DType.RuncitruncatedSixHundredCell => H4UniformIncidence4D.CreateRuncitruncatedSixHundredCell(scale),
            Shape4D.Shape4DType.TruncatedHundredTwentyCell => H4UniformIncidence4D.CreateTruncatedHundredTwentyCell(scale),
            Shape4D.Shape4DType.RuncitruncatedHundredTwentyCell => H4UniformIncidence4D.CreateRuncitruncatedHundredTwentyCell(scale),
            Shape4D.Shape4DType.CantitruncatedHundredTwentyCell => H4UniformIncidence4D.CreateCantitruncatedHundredTwentyCell(scale),
            Shape4D.Shape4DType.OmnitruncatedHundredTwentyCell => H4UniformIncidence4D.CreateOmnitruncatedHundredTwentyCell(scale),
            _ => null
        };

        if (shape == null || shape.Model == null)
        {
            throw new InvalidOperationException(
                spec.displayName + " H4 Wythoff incidence generator returned no model.");
        }

        ValidateUniformWythoffModel(descriptor, spec, shape.Model);
        if (shape.CellCount != spec.expectedCounts.cells ||
            shape.CellVertexIndices.Count != shape.CellCount ||
            shape.CellFaceIndices.Count != shape.CellCount)
        {
            throw new InvalidOperationException(
                spec.displayName + " H4 Wythoff incidence generator returned unexpected cell incidence.");
        }

        return new CoxeterWythoffShape4D(
            spec.displayName,
            spec.id,
            spec.schlafli,
            spec.runtimeShape,
            descriptor.activeNodes,
            shape.Model,
            shape.CellVertexIndices,
            shape.CellFaceIndices,
            descriptor.groupElementCount);
    }

    /// <summary>
    /// Throws for a null or invalid model, a catalog entry missing any of the four expected counts,
    /// or a vertex, edge or face count mismatch. Cell counts are left to the callers. Routes other
    /// than ExactRuntimeCellIncidence and RuntimeModelOnly must also list at least one active node.
    /// </summary>
    private static void ValidateUniformWythoffModel(
        UniformWythoffDescriptor descriptor,
        Shape4D.CoxeterTopologySpec4D spec,
        ShapeModel4D model)
    {
        if (model == null || !model.IsValid())
        {
            throw new InvalidOperationException(
                spec.displayName + " Wythoff descriptor generated an invalid model.");
        }

        Shape4D.TopologyCounts4D expected = spec.expectedCounts;
        if (!expected.HasAllCounts)
        {
            throw new InvalidOperationException(
                spec.displayName + " Wythoff descriptor requires complete expected V/E/F/C counts.");
        }

        if (model.VertexCount != expected.vertices ||
            model.EdgeCount != expected.edges ||
            model.FaceCount != expected.faces)
        {
            throw new InvalidOperationException(
                spec.displayName + " Wythoff descriptor generated unexpected model counts.");
        }

        if (RequiresActiveNodeDescriptor(descriptor.source))
        {
            if (descriptor.activeNodes == null || descriptor.activeNodes.Length == 0)
            {
                throw new InvalidOperationException(
                    spec.displayName + " Wythoff descriptor has no active nodes.");
            }
        }
    }

    /// <summary>
    /// ExactRuntimeCellIncidence and RuntimeModelOnly are the only sources allowed to have no
    /// active nodes.
    /// </summary>
    private static bool RequiresActiveNodeDescriptor(UniformWythoffSource source)
    {
        return source != UniformWythoffSource.ExactRuntimeCellIncidence &&
               source != UniformWythoffSource.RuntimeModelOnly;
    }

    /// <summary>
    /// Maps each private source to the public route of the same name; a value with no case gives
    /// None.
    /// </summary>
    private static CoxeterWythoffSupportRoute4D MapSupportRoute(UniformWythoffSource source)
    {
        return source switch
        {
            UniformWythoffSource.RuntimeModelOnly => CoxeterWythoffSupportRoute4D.RuntimeModelOnly,
            UniformWythoffSource.ExactRuntimeCellIncidence => CoxeterWythoffSupportRoute4D.ExactRuntimeCellIncidence,
            UniformWythoffSource.ActiveNodeCoxeterIncidence => CoxeterWythoffSupportRoute4D.ActiveNodeCoxeterIncidence,
            UniformWythoffSource.H4ExactIncidence => CoxeterWythoffSupportRoute4D.H4ExactIncidence,
            UniformWythoffSource.RegularConvexChain => CoxeterWythoffSupportRoute4D.RegularConvexChain,
            _ => CoxeterWythoffSupportRoute4D.None
        };
    }

    /// <summary>
    /// Scale is clamped to at least 0.0001. A scale within 0.0001 of 1 returns the same model
    /// instance; otherwise every vertex is multiplied and a new model is built from the existing
    /// edge and face lists. Example: scale 2 maps (0.5,0,0,0) to (1,0,0,0), and scale 0 acts as
    /// 0.0001.
    /// </summary>
    private static ShapeModel4D ScaleRuntimeModel(ShapeModel4D model, float scale)
    {
        if (model == null) return null;
        float appliedScale = Mathf.Max(0.0001f, scale);
        if (Mathf.Abs(appliedScale - 1f) <= 0.0001f) return model;

        Vector4[] vertices = new Vector4[model.VertexCount];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = model.Vertices[i] * appliedScale;
        }

        return new ShapeModel4D(vertices, model.EdgePairs, model.FacePolygons, null);
    }

    /// <summary>
    /// For each face, each vertex joined by an edge to the face but not on it is tried as a fourth
    /// point. Face plus candidate spans a hyperplane, and if no model vertex lies clearly on both
    /// sides, the vertices lying on it form one cell. Cells found from several faces collapse by
    /// sorted key, face lists are assigned by containment, and cells with fewer than four vertices
    /// or faces are dropped before the count and sharing checks. The input must have at least four
    /// vertices and one face.
    /// </summary>
    private static void BuildConvexCellIncidence(
        string shapeName,
        ShapeModel4D model,
        int expectedCellCount,
        out List<int[]> cellVertices,
        out List<int[]> cellFaces,
        bool requireClosedFacePairs = true)
    {
        cellVertices = new List<int[]>();
        cellFaces = new List<int[]>();
        if (model == null || model.VertexCount < 4 || model.FaceCount == 0)
        {
            throw new InvalidOperationException(
                shapeName + " convex Wythoff cell inference requires a valid model with faces.");
        }

        HashSet<int>[] adjacency = BuildModelAdjacency(model);
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

        for (int faceIndex = 0; faceIndex < model.FacePolygons.Count; faceIndex++)
        {
            int[] face = model.FacePolygons[faceIndex];
            // Faces with fewer than three vertices cannot fix a plane and are skipped.
            if (face == null || face.Length < 3) continue;

            List<int> candidates = BuildCellCandidateVertices(face, adjacency);
            for (int c = 0; c < candidates.Count; c++)
            {
                int candidate = candidates[c];
                if (FaceContainsVertex(face, candidate)) continue;
                if (!TryBuildSupportingCell(
                        model.Vertices,
                        face,
                        candidate,
                        out int[] cell))
                {
                    continue;
                }

                string key = SetKey(cell);
                if (!seen.Add(key)) continue;
                cellVertices.Add(cell);
            }
        }

        // Assigns each cell every face whose vertices all lie in its vertex set, then drops
        // degenerate cells from both lists at the same index.
        cellFaces = BuildCellFaceIncidence(model.FacePolygons, cellVertices);
        RemoveDegenerateCells(cellVertices, cellFaces);
        // A negative expected count skips this check, as TryInferConvexCellIncidence uses.
        if (expectedCellCount >= 0 && cellVertices.Count != expectedCellCount)
        {
            throw new InvalidOperationException(
                string.Format(
                    "{0} convex Wythoff cell inference expected {1} cells, found {2}.",
                    shapeName,
                    expectedCellCount,
                    cellVertices.Count));
        }

        ValidateCellFaceIncidence(shapeName, model, cellVertices, cellFaces, requireClosedFacePairs);
    }

    /// <summary>
    /// Walks backwards so that RemoveAt does not shift entries not yet visited, and removes from
    /// both lists at the same index to keep cell i paired with face list i.
    /// </summary>
    private static void RemoveDegenerateCells(
        List<int[]> cellVertices,
        List<int[]> cellFaces)
    {
        if (cellVertices == null || cellFaces == null) return;

        for (int i = cellVertices.Count - 1; i >= 0; i--)
        {
            int[] vertices = cellVertices[i];
            int[] faces = i < cellFaces.Count ? cellFaces[i] : null;
            if (vertices == null ||
                vertices.Length < 4 ||
                faces == null ||
                faces.Length < 4)
            {
                cellVertices.RemoveAt(i);
                if (i < cellFaces.Count) cellFaces.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Builds undirected neighbour sets from the edge list; sets absorb repeated edges, and edges
    /// with an out-of-range end or two equal ends are skipped.
    /// </summary>
    private static HashSet<int>[] BuildModelAdjacency(ShapeModel4D model)
    {
        HashSet<int>[] adjacency = new HashSet<int>[model.VertexCount];
        for (int i = 0; i < adjacency.Length; i++)
        {
            adjacency[i] = new HashSet<int>();
        }

        for (int i = 0; i < model.EdgePairs.Count; i++)
        {
            Vector2Int edge = model.EdgePairs[i];
            if (edge.x < 0 || edge.y < 0 || edge.x >= adjacency.Length || edge.y >= adjacency.Length || edge.x == edge.y) continue;
            adjacency[edge.x].Add(edge.y);
            adjacency[edge.y].Add(edge.x);
        }

        return adjacency;
    }

    /// <summary>
    /// Gathers every edge neighbour of the face's vertices that is not itself on the face, then
    /// sorts ascending so the candidate order, and with it the order in which cells are found, does
    /// not depend on hash-set iteration.
    /// </summary>
    private static List<int> BuildCellCandidateVertices(
        int[] face,
        HashSet<int>[] adjacency)
    {
        HashSet<int> candidates = new HashSet<int>();
        List<int> ordered = new List<int>();
        for (int v = 0; v < face.Length; v++)
        {
            int vertex = face[v];
            if (vertex < 0 || vertex >= adjacency.Length) continue;
            foreach (int neighbor in adjacency[vertex])
            {
                if (FaceContainsVertex(face, neighbor)) continue;
                if (candidates.Add(neighbor)) ordered.Add(neighbor);
            }
        }

        ordered.Sort();
        return ordered;
    }

    /// <summary>
    /// Builds a unit normal to the hyperplane through the face and the candidate, then classifies
    /// every vertex by signed distance with an absolute tolerance of 0.00075 in model units. It
    /// stops with false as soon as vertices lie on both sides, and otherwise requires at least four
    /// vertices on the plane, returned in ascending order.
    /// </summary>
    private static bool TryBuildSupportingCell(
        Vector4[] vertices,
        int[] face,
        int candidate,
        out int[] verticesOnPlane)
    {
        verticesOnPlane = Array.Empty<int>();
        const float planeTolerance = 0.00075f;

        if (!TryBuildFaceBasis(vertices, face, candidate, out Vector4 origin, out Vector4 basisA, out Vector4 basisB, out Vector4 basisC))
        {
            return false;
        }

        // The three basis vectors are orthonormal, so this cofactor vector has length close to 1;
        // a length near zero means the basis collapsed.
        Vector4 raw = Orthogonal4(basisA, basisB, basisC);
        float rawMagnitude = raw.magnitude;
        if (rawMagnitude <= 0.00001f) return false;

        Vector4 normal = raw / rawMagnitude;
        int positive = 0;
        int negative = 0;
        List<int> onPlane = new List<int>();

        for (int i = 0; i < vertices.Length; i++)
        {
            float distance = Vector4.Dot(normal, vertices[i] - origin);
            if (distance > planeTolerance)
            {
                positive++;
            }
            else if (distance < -planeTolerance)
            {
                negative++;
            }
            else
            {
                onPlane.Add(i);
            }

            if (positive > 0 && negative > 0) return false;
        }

        if (onPlane.Count < 4) return false;
        verticesOnPlane = onPlane.ToArray();
        Array.Sort(verticesOnPlane);
        return true;
    }

    /// <summary>
    /// Takes face[0] as origin and orthonormalizes the offsets to the other face vertices. It needs
    /// at least two independent face directions and the candidate must add one more; the first
    /// three basis vectors are returned.
    /// </summary>
    private static bool TryBuildFaceBasis(
        Vector4[] vertices,
        int[] face,
        int candidate,
        out Vector4 origin,
        out Vector4 basisA,
        out Vector4 basisB,
        out Vector4 basisC)
    {
        origin = vertices[face[0]];
        basisA = Vector4.zero;
        basisB = Vector4.zero;
        basisC = Vector4.zero;
        List<Vector4> basis = new List<Vector4>(3);

        for (int i = 1; i < face.Length; i++)
        {
            AddIndependentDirection(vertices[face[i]] - origin, basis);
        }

        if (basis.Count < 2) return false;
        if (!AddIndependentDirection(vertices[candidate] - origin, basis) || basis.Count < 3) return false;

        basisA = basis[0];
        basisB = basis[1];
        basisC = basis[2];
        return true;
    }

    /// <summary>
    /// Removes the projection onto each stored unit vector, rejects a remainder with squared length
    /// at most 1e-6 (length at most 0.001) and otherwise appends it normalized. Example: basis
    /// {(1,0,0,0)} and direction (2,3,0,0) leave (0,3,0,0), so (0,1,0,0) is added.
    /// </summary>
    private static bool AddIndependentDirection(Vector4 direction, List<Vector4> basis)
    {
        Vector4 remainder = direction;
        for (int i = 0; i < basis.Count; i++)
        {
            remainder -= basis[i] * Vector4.Dot(remainder, basis[i]);
        }

        if (remainder.sqrMagnitude <= 0.000001f) return false;
        basis.Add(remainder.normalized);
        return true;
    }

    /// <summary>
    /// Four-dimensional counterpart of the cross product: cofactor expansion of a 4x4 determinant
    /// whose first row is the unit axes, giving a vector perpendicular to a, b and c. Example:
    /// a=(1,0,0,0), b=(0,1,0,0), c=(0,0,1,0) give (0,0,0,-1).
    /// </summary>
    private static Vector4 Orthogonal4(Vector4 a, Vector4 b, Vector4 c)
    {
        return new Vector4(
            Det3(a.y, a.z, a.w, b.y, b.z, b.w, c.y, c.z, c.w),
            -Det3(a.x, a.z, a.w, b.x, b.z, b.w, c.x, c.z, c.w),
            Det3(a.x, a.y, a.w, b.x, b.y, b.w, c.x, c.y, c.w),
            -Det3(a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z));
    }

    /// <summary>
    /// 3x3 determinant by expansion along the first row; the identity gives 1.
    /// </summary>
    private static float Det3(
        float a00, float a01, float a02,
        float a10, float a11, float a12,
        float a20, float a21, float a22)
    {
        return a00 * (a11 * a22 - a12 * a21) -
               a01 * (a10 * a22 - a12 * a20) +
               a02 * (a10 * a21 - a11 * a20);
    }

    private static bool FaceContainsVertex(int[] face, int vertex)
    {
        if (face == null) return false;
        for (int i = 0; i < face.Length; i++)
        {
            if (face[i] == vertex) return true;
        }

        return false;
    }

    /// <summary>
    /// Requires one face list per cell and at least four vertices and four in-range face indices
    /// per cell, then counts how many cells use each face. Every face must be used at least once,
    /// and exactly twice when requireClosedFacePairs is set, which is the default.
    /// </summary>
    private static void ValidateCellFaceIncidence(
        string shapeName,
        ShapeModel4D model,
        IReadOnlyList<int[]> cellVertices,
        IReadOnlyList<int[]> cellFaces,
        bool requireClosedFacePairs = true)
    {
        if (cellFaces.Count != cellVertices.Count)
        {
            throw new InvalidOperationException(
                shapeName + " convex Wythoff cell inference produced mismatched cell-face incidence.");
        }

        int[] incidentCellCounts = new int[model.FaceCount];
        for (int i = 0; i < cellFaces.Count; i++)
        {
            int[] vertices = cellVertices[i];
            int[] faces = cellFaces[i];
            if (vertices == null || vertices.Length < 4 || faces == null || faces.Length < 4)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "{0} convex Wythoff cell inference produced an invalid cell at index {1} with {2} vertices and {3} faces.",
                        shapeName,
                        i,
                        vertices != null ? vertices.Length : 0,
                        faces != null ? faces.Length : 0));
            }

            for (int f = 0; f < faces.Length; f++)
            {
                int faceIndex = faces[f];
                if (faceIndex < 0 || faceIndex >= model.FaceCount)
                {
                    throw new InvalidOperationException(
                        shapeName + " convex Wythoff cell inference produced a face index outside the model.");
                }

                incidentCellCounts[faceIndex]++;
            }
        }

        for (int i = 0; i < incidentCellCounts.Length; i++)
        {
            if (incidentCellCounts[i] <= 0)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "{0} convex Wythoff cell inference expected every face to be incident to at least one cell; face {1} had no owning cell.",
                        shapeName,
                        i));
            }

            if (requireClosedFacePairs && incidentCellCounts[i] != 2)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "{0} convex Wythoff cell inference expected every face to be incident to exactly two cells; face {1} was used {2} times.",
                        shapeName,
                        i,
                        incidentCellCounts[i]));
            }
        }
    }

    /// <summary>
    /// Linear diagram 0-1-2-3 with orders m01, m12 and m23. Non-neighbour pairs get 2 and the
    /// diagonal 1, as ValidateCoxeterMatrix requires.
    /// </summary>
    private static int[,] CreateChainMatrix(int m01, int m12, int m23)
    {
        return new int[,]
        {
            { 1, m01, 2, 2 },
            { m01, 1, m12, 2 },
            { 2, m12, 1, m23 },
            { 2, 2, m23, 1 }
        };
    }

    /// <summary>
    /// Two separate pairs, 0-1 and 2-3, with every cross pair commuting.
    /// </summary>
    private static int[,] CreateProductMatrix(int m01, int m23)
    {
        return new int[,]
        {
            { 1, m01, 2, 2 },
            { m01, 1, 2, 2 },
            { 2, 2, 1, m23 },
            { 2, 2, m23, 1 }
        };
    }

    /// <summary>
    /// Node 1 is the branch point, linked to node 0 by m01, node 2 by m12 and node 3 by m13; nodes
    /// 0, 2 and 3 commute with each other.
    /// </summary>
    private static int[,] CreateD4Matrix(int m01, int m12, int m13)
    {
        return new int[,]
        {
            { 1, m01, 2, 2 },
            { m01, 1, m12, m13 },
            { 2, m12, 1, 2 },
            { 2, m13, 2, 1 }
        };
    }

    /// <summary>
    /// After the matrix checks, chainNodes must hold each of 0..3 exactly once, so {0,1,2,3} and
    /// {3,2,1,0} pass but {0,0,1,2} throws.
    /// </summary>
    private static void ValidateInput(int[,] coxeterMatrix, int[] chainNodes)
    {
        ValidateCoxeterMatrix(coxeterMatrix);
        if (chainNodes == null || chainNodes.Length != Rank)
        {
            throw new ArgumentException("A four-node Coxeter chain is required.", nameof(chainNodes));
        }

        bool[] seen = new bool[Rank];
        for (int i = 0; i < Rank; i++)
        {
            int node = chainNodes[i];
            if (node < 0 || node >= Rank || seen[node])
            {
                throw new ArgumentException("Coxeter chain nodes must contain each rank-4 node exactly once.", nameof(chainNodes));
            }

            seen[node] = true;
        }
    }

    /// <summary>
    /// Checks only the form: a 4x4 size, 1 on the diagonal, symmetry and entries of at least 1.
    /// Whether the group is finite shows up later, in the Cholesky step or the group-size limit.
    /// </summary>
    private static void ValidateCoxeterMatrix(int[,] coxeterMatrix)
    {
        if (coxeterMatrix == null || coxeterMatrix.GetLength(0) != Rank || coxeterMatrix.GetLength(1) != Rank)
        {
            throw new ArgumentException("Rank-4 Coxeter matrix is required.", nameof(coxeterMatrix));
        }

        for (int i = 0; i < Rank; i++)
        {
            if (coxeterMatrix[i, i] != 1)
            {
                throw new ArgumentException("Coxeter matrix diagonal entries must be 1.", nameof(coxeterMatrix));
            }

            for (int j = 0; j < Rank; j++)
            {
                if (coxeterMatrix[i, j] != coxeterMatrix[j, i] || coxeterMatrix[i, j] < 1)
                {
                    throw new ArgumentException("Coxeter matrix must be symmetric with positive entries.", nameof(coxeterMatrix));
                }
            }
        }
    }

    /// <summary>
    /// Fills the Gram matrix with 1 on the diagonal and -cos(pi/m) elsewhere (m=2 gives about 0,
    /// m=3 gives -0.5, m=4 about -0.707, m=5 about -0.809). A Cholesky factorization then yields
    /// lower-triangular rows: unit vectors whose pairwise dot products equal those entries.
    /// Example, A4: root 0 is (1,0,0,0), root 1 is (-0.5,0.866,0,0), and root 2 is about
    /// (0,-0.577,0.816,0).
    /// </summary>
    private static double[,] BuildSimpleRoots(int[,] coxeterMatrix)
    {
        double[,] gram = new double[Rank, Rank];
        for (int i = 0; i < Rank; i++)
        {
            for (int j = 0; j < Rank; j++)
            {
                gram[i, j] = i == j ? 1.0 : -Math.Cos(Math.PI / coxeterMatrix[i, j]);
            }
        }

        double[,] roots = new double[Rank, Rank];
        for (int i = 0; i < Rank; i++)
        {
            for (int j = 0; j <= i; j++)
            {
                double sum = gram[i, j];
                for (int k = 0; k < j; k++) sum -= roots[i, k] * roots[j, k];

                if (i == j)
                {
                    // A non-positive pivot means the Gram matrix is not positive definite, which
                    // is the case for diagrams whose reflection group is infinite; such input
                    // fails here with InvalidOperationException.
                    if (sum <= 0.0) throw new InvalidOperationException("Coxeter Gram matrix is not positive definite.");
                    roots[i, j] = Math.Sqrt(sum);
                }
                else
                {
                    roots[i, j] = sum / roots[j, j];
                }
            }
        }

        return roots;
    }

    /// <summary>
    /// Each matrix is I - 2 r rᵀ for a unit root r; it reverses r and fixes every vector orthogonal
    /// to it. Each is symmetric and its own inverse, which relies on the roots having length
    /// exactly 1.
    /// </summary>
    private static List<double[,]> BuildReflections(double[,] roots)
    {
        List<double[,]> reflections = new List<double[,]>(Rank);
        for (int generator = 0; generator < Rank; generator++)
        {
            double[,] matrix = Identity();
            for (int row = 0; row < Rank; row++)
            {
                for (int col = 0; col < Rank; col++)
                {
                    matrix[row, col] -= 2.0 * roots[generator, row] * roots[generator, col];
                }
            }

            reflections.Add(matrix);
        }

        return reflections;
    }

    /// <summary>
    /// Breadth-first closure from the identity, right-multiplying each found element by every
    /// generator and keeping products whose rounded key is new. Because each generator is its own
    /// inverse, this reaches every product of generators. The identity comes first, then elements
    /// by word length. Examples: one reflection gives 2 elements; two mirrors of order 3 give 6.
    /// </summary>
    private static List<double[,]> GenerateGroup(List<double[,]> reflections)
    {
        List<double[,]> elements = new List<double[,]>();
        Queue<double[,]> frontier = new Queue<double[,]>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

        double[,] identity = Identity();
        elements.Add(identity);
        frontier.Enqueue(identity);
        seen.Add(MatrixKey(identity));

        while (frontier.Count > 0)
        {
            double[,] current = frontier.Dequeue();
            for (int i = 0; i < reflections.Count; i++)
            {
                double[,] next = Multiply(current, reflections[i]);
                string key = MatrixKey(next);
                if (!seen.Add(key)) continue;
                // The limit check runs only for a new key, so a group of exactly 20000 elements
                // still completes.
                if (elements.Count >= MaxFiniteGroupElements)
                {
                    throw new InvalidOperationException("Coxeter group generation exceeded the finite rank-4 safety limit.");
                }

                elements.Add(next);
                frontier.Enqueue(next);
            }
        }

        return elements;
    }

    /// <summary>
    /// Uses only the first nodeCount entries of chainNodes as generators, so the chain order
    /// decides which mirrors form the base edge, face and cell. Orbit points repeated under
    /// rounding are dropped.
    /// </summary>
    private static double[][] CreateSubgroupOrbit(double[] seed, List<double[,]> reflections, int[] chainNodes, int nodeCount)
    {
        List<double[,]> subgroupGenerators = new List<double[,]>(nodeCount);
        for (int i = 0; i < nodeCount; i++) subgroupGenerators.Add(reflections[chainNodes[i]]);

        List<double[,]> subgroup = GenerateGroup(subgroupGenerators);
        List<double[]> orbit = new List<double[]>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < subgroup.Count; i++)
        {
            double[] point = Apply(subgroup[i], seed);
            if (!seen.Add(VectorKey(point))) continue;
            orbit.Add(point);
        }

        return orbit.ToArray();
    }

    /// <summary>
    /// Same orbit as the prefix overload but over an arbitrary node list; an empty or null list
    /// returns a copy of the seed alone.
    /// </summary>
    private static double[][] CreateSubgroupOrbit(
        double[] seed,
        List<double[,]> reflections,
        int[] nodes)
    {
        if (nodes == null || nodes.Length == 0) return new[] { (double[])seed.Clone() };

        List<double[,]> subgroupGenerators = new List<double[,]>(nodes.Length);
        for (int i = 0; i < nodes.Length; i++) subgroupGenerators.Add(reflections[nodes[i]]);

        List<double[,]> subgroup = GenerateGroup(subgroupGenerators);
        List<double[]> orbit = new List<double[]>();
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < subgroup.Count; i++)
        {
            double[] point = Apply(subgroup[i], seed);
            if (!seen.Add(VectorKey(point))) continue;
            orbit.Add(point);
        }

        return orbit.ToArray();
    }

    /// <summary>
    /// Maps both endpoints through every group element and resolves them to vertex indices. Images
    /// that land on one vertex are skipped, and the rest are deduplicated as ordered pairs and
    /// sorted. A base with other than two points gives an empty list.
    /// </summary>
    private static List<Vector2Int> BuildEdgeOrbit(List<double[,]> group, double[][] baseEdge, Dictionary<string, int> vertexLookup)
    {
        List<Vector2Int> edges = new List<Vector2Int>();
        if (baseEdge.Length != 2) return edges;

        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < group.Count; i++)
        {
            int a = ResolveVertex(Apply(group[i], baseEdge[0]), vertexLookup);
            int b = ResolveVertex(Apply(group[i], baseEdge[1]), vertexLookup);
            if (a == b) continue;
            Vector2Int edge = Ordered(a, b);
            string key = edge.x + "," + edge.y;
            if (!seen.Add(key)) continue;
            edges.Add(edge);
        }

        edges.Sort((left, right) =>
        {
            int leftCompare = left.x.CompareTo(right.x);
            return leftCompare != 0 ? leftCompare : left.y.CompareTo(right.y);
        });
        return edges;
    }

    /// <summary>
    /// Resolves the base face under every group element, deduplicates by unordered vertex set, and
    /// orders the first copy of each face cyclically. Images with fewer than three distinct
    /// vertices are dropped.
    /// </summary>
    private static List<int[]> BuildFaceOrbit(List<double[,]> group, double[][] baseFace, List<double[]> rawVertices, Dictionary<string, int> vertexLookup)
    {
        List<int[]> faces = new List<int[]>();
        if (baseFace.Length < 3) return faces;

        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < group.Count; i++)
        {
            int[] face = ResolveDistinctSet(group[i], baseFace, vertexLookup);
            if (face.Length < 3) continue;
            string key = SetKey(face);
            if (!seen.Add(key)) continue;
            // OrderPolygon sorts the resolved array in place; the dedup key was already taken from
            // a sorted copy, so the order does not affect it.
            faces.Add(OrderPolygon(face, rawVertices));
        }

        return faces;
    }

    /// <summary>
    /// Like the face orbit, but each cell stays a sorted index array and needs at least four
    /// distinct vertices.
    /// </summary>
    private static List<int[]> BuildCellOrbit(List<double[,]> group, double[][] baseCell, Dictionary<string, int> vertexLookup)
    {
        List<int[]> cells = new List<int[]>();
        if (baseCell.Length < 4) return cells;

        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < group.Count; i++)
        {
            int[] cell = ResolveDistinctSet(group[i], baseCell, vertexLookup);
            if (cell.Length < 4) continue;
            Array.Sort(cell);
            if (!seen.Add(SetKey(cell))) continue;
            cells.Add(cell);
        }

        return cells;
    }

    /// <summary>
    /// For each cell, scans all faces and keeps those whose vertices all lie in the cell, so the
    /// cost is cells times faces. A null or empty cell gets an empty face list, which keeps the
    /// result aligned with the cell list; null inputs give an empty list.
    /// </summary>
    private static List<int[]> BuildCellFaceIncidence(
        IReadOnlyList<int[]> faces,
        IReadOnlyList<int[]> cells)
    {
        List<int[]> cellFaces = new List<int[]>(cells?.Count ?? 0);
        if (faces == null || cells == null) return cellFaces;

        for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
        {
            int[] currentCell = cells[cellIndex];
            if (currentCell == null || currentCell.Length == 0)
            {
                cellFaces.Add(Array.Empty<int>());
                continue;
            }

            HashSet<int> cellVertices = new HashSet<int>(currentCell);
            List<int> ownedFaces = new List<int>();
            for (int faceIndex = 0; faceIndex < faces.Count; faceIndex++)
            {
                if (!FaceIsSubsetOfCell(faces[faceIndex], cellVertices)) continue;
                ownedFaces.Add(faceIndex);
            }

            cellFaces.Add(ownedFaces.ToArray());
        }

        return cellFaces;
    }

    private static bool FaceIsSubsetOfCell(
        int[] face,
        HashSet<int> cellVertices)
    {
        // A null or empty face or cell is never treated as contained.
        if (face == null || face.Length == 0 || cellVertices == null || cellVertices.Count == 0)
            return false;

        for (int i = 0; i < face.Length; i++)
        {
            if (!cellVertices.Contains(face[i])) return false;
        }

        return true;
    }

    /// <summary>
    /// Resolves every transformed point to a vertex index, keeping first-seen order and merging
    /// points that resolve to the same vertex.
    /// </summary>
    private static int[] ResolveDistinctSet(double[,] groupElement, double[][] points, Dictionary<string, int> vertexLookup)
    {
        List<int> resolved = new List<int>(points.Length);
        HashSet<int> seenIndices = new HashSet<int>();
        for (int i = 0; i < points.Length; i++)
        {
            int index = ResolveVertex(Apply(groupElement, points[i]), vertexLookup);
            if (!seenIndices.Add(index)) continue;
            resolved.Add(index);
        }

        return resolved.ToArray();
    }

    /// <summary>
    /// A transformed point whose rounded key is not a known vertex throws, so every base point must
    /// land on an orbit vertex within key rounding.
    /// </summary>
    private static int ResolveVertex(double[] point, Dictionary<string, int> vertexLookup)
    {
        if (vertexLookup.TryGetValue(VectorKey(point), out int index)) return index;
        throw new InvalidOperationException("Coxeter/Wythoff incidence referenced a vertex outside the solved orbit.");
    }

    /// <summary>
    /// The first point with a given key keeps its index, and later points with that key are
    /// ignored.
    /// </summary>
    private static void AddVertex(double[] point, List<double[]> vertices, Dictionary<string, int> vertexLookup)
    {
        string key = VectorKey(point);
        if (vertexLookup.ContainsKey(key)) return;
        vertexLookup[key] = vertices.Count;
        vertices.Add(point);
    }

    /// <summary>
    /// Converts to float and finds the largest vertex length, then multiplies by 1.12 times
    /// max(scale, 0.0001) divided by that radius, which puts the farthest vertex at 1.12 times
    /// scale. Example: largest radius 2 and scale 1 give a factor of 0.56. If every vertex is
    /// within 0.0001 of the origin, the factor is just the clamped scale.
    /// </summary>
    private static Vector4[] ScaleVertices(List<double[]> rawVertices, float scale)
    {
        Vector4[] scaled = new Vector4[rawVertices.Count];
        float maxRadius = 0f;
        for (int i = 0; i < rawVertices.Count; i++)
        {
            scaled[i] = new Vector4((float)rawVertices[i][0], (float)rawVertices[i][1], (float)rawVertices[i][2], (float)rawVertices[i][3]);
            maxRadius = Mathf.Max(maxRadius, scaled[i].magnitude);
        }

        float radiusScale = maxRadius > 0.0001f ? 1.12f * Mathf.Max(0.0001f, scale) / maxRadius : Mathf.Max(0.0001f, scale);
        for (int i = 0; i < scaled.Length; i++) scaled[i] *= radiusScale;
        return scaled;
    }

    /// <summary>
    /// Triangles are returned unchanged. Otherwise a plane basis is built from offsets to the
    /// centroid, and the array is sorted in place by atan2 angle in that plane, which for a planar
    /// polygon around its centroid gives the boundary order. If no two independent offsets exist,
    /// the input order is kept.
    /// </summary>
    private static int[] OrderPolygon(int[] indices, List<double[]> rawVertices)
    {
        if (indices.Length <= 3) return indices;

        double[] center = new double[Rank];
        for (int i = 0; i < indices.Length; i++)
        {
            double[] point = rawVertices[indices[i]];
            for (int d = 0; d < Rank; d++) center[d] += point[d] / indices.Length;
        }

        double[] basisU = null;
        double[] basisV = null;
        for (int i = 0; i < indices.Length; i++)
        {
            double[] offset = Subtract(rawVertices[indices[i]], center);
            if (LengthSquared(offset) <= 0.000000001) continue;

            if (basisU == null)
            {
                basisU = Normalize(offset);
                continue;
            }

            double[] projected = Subtract(offset, Scale(basisU, Dot(offset, basisU)));
            if (LengthSquared(projected) <= 0.000000001) continue;

            basisV = Normalize(projected);
            break;
        }

        if (basisU == null || basisV == null) return indices;

        Array.Sort(indices, (left, right) =>
        {
            double[] a = Subtract(rawVertices[left], center);
            double[] b = Subtract(rawVertices[right], center);
            double angleA = Math.Atan2(Dot(a, basisV), Dot(a, basisU));
            double angleB = Math.Atan2(Dot(b, basisV), Dot(b, basisU));
            return angleA.CompareTo(angleB);
        });
        return indices;
    }

    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting on a 4x5 augmented matrix, returning x with
    /// matrix · x = target. A best pivot of magnitude at most 1e-12 throws. Example, A4 roots with
    /// target (1,0,0,0): row 0 gives x0 = 1, and row 1 gives -0.5 + 0.866 x1 = 0, so x1 is about
    /// 0.577.
    /// </summary>
    private static double[] SolveLinearSystem(double[,] matrix, double[] target)
    {
        double[,] augmented = new double[Rank, Rank + 1];
        for (int row = 0; row < Rank; row++)
        {
            for (int col = 0; col < Rank; col++) augmented[row, col] = matrix[row, col];
            augmented[row, Rank] = target[row];
        }

        for (int pivotRow = 0; pivotRow < Rank; pivotRow++)
        {
            int best = pivotRow;
            for (int row = pivotRow + 1; row < Rank; row++)
            {
                if (Math.Abs(augmented[row, pivotRow]) > Math.Abs(augmented[best, pivotRow])) best = row;
            }

            if (Math.Abs(augmented[best, pivotRow]) <= 0.000000000001)
            {
                throw new InvalidOperationException("Coxeter root system produced a singular fundamental-weight solve.");
            }

            if (best != pivotRow)
            {
                for (int col = pivotRow; col <= Rank; col++)
                {
                    double tmp = augmented[pivotRow, col];
                    augmented[pivotRow, col] = augmented[best, col];
                    augmented[best, col] = tmp;
                }
            }

            double pivot = augmented[pivotRow, pivotRow];
            for (int col = pivotRow; col <= Rank; col++) augmented[pivotRow, col] /= pivot;

            for (int row = 0; row < Rank; row++)
            {
                if (row == pivotRow) continue;
                double factor = augmented[row, pivotRow];
                for (int col = pivotRow; col <= Rank; col++) augmented[row, col] -= factor * augmented[pivotRow, col];
            }
        }

        double[] solution = new double[Rank];
        for (int row = 0; row < Rank; row++) solution[row] = augmented[row, Rank];
        return solution;
    }

    private static double[,] Identity()
    {
        double[,] matrix = new double[Rank, Rank];
        for (int i = 0; i < Rank; i++) matrix[i, i] = 1.0;
        return matrix;
    }

    /// <summary>
    /// Plain 4x4 product; GenerateGroup calls it as current times reflection.
    /// </summary>
    private static double[,] Multiply(double[,] left, double[,] right)
    {
        double[,] result = new double[Rank, Rank];
        for (int row = 0; row < Rank; row++)
        {
            for (int col = 0; col < Rank; col++)
            {
                double sum = 0.0;
                for (int k = 0; k < Rank; k++) sum += left[row, k] * right[k, col];
                result[row, col] = sum;
            }
        }

        return result;
    }

    /// <summary>
    /// Matrix-times-column-vector product.
    /// </summary>
    private static double[] Apply(double[,] matrix, double[] vector)
    {
        double[] result = new double[Rank];
        for (int row = 0; row < Rank; row++)
        {
            double sum = 0.0;
            for (int col = 0; col < Rank; col++) sum += matrix[row, col] * vector[col];
            result[row] = sum;
        }

        return result;
    }

    /// <summary>
    /// Joins the scaled, rounded entries row by row with commas, so the identity gives
    /// "1000000000,0,0,0,0,1000000000,...". Values that round to zero, including -0.0, give 0.
    /// </summary>
    private static string MatrixKey(double[,] matrix)
    {
        StringBuilder builder = new StringBuilder(Rank * Rank * 24);
        for (int row = 0; row < Rank; row++)
        {
            for (int col = 0; col < Rank; col++)
            {
                if (builder.Length > 0) builder.Append(',');
                builder.Append((long)Math.Round(matrix[row, col] * MatrixKeyScale));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Example: (0.5, 0, 0, -0.25) gives "50000000,0,0,-25000000".
    /// </summary>
    private static string VectorKey(double[] vector)
    {
        StringBuilder builder = new StringBuilder(Rank * 24);
        for (int i = 0; i < Rank; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append((long)Math.Round(vector[i] * VectorKeyScale));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds the key from a sorted copy, so the caller's array keeps its order and any permutation
    /// of the same indices gives one key: {3,1,2} gives "1,2,3", and an empty array gives an empty
    /// string.
    /// </summary>
    internal static string SetKey(int[] indices)
    {
        int[] sorted = (int[])indices.Clone();
        Array.Sort(sorted);
        StringBuilder builder = new StringBuilder(sorted.Length * 6);
        for (int i = 0; i < sorted.Length; i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append(sorted[i]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Puts the smaller index first so each undirected edge has a single key.
    /// </summary>
    private static Vector2Int Ordered(int a, int b)
    {
        return a < b ? new Vector2Int(a, b) : new Vector2Int(b, a);
    }

    private static double Dot(double[] left, double[] right)
    {
        double sum = 0.0;
        for (int i = 0; i < Rank; i++) sum += left[i] * right[i];
        return sum;
    }

    private static double LengthSquared(double[] value)
    {
        return Dot(value, value);
    }

    /// <summary>
    /// A vector of length at most 1e-9 comes back as an unscaled copy instead of being divided by
    /// near zero.
    /// </summary>
    private static double[] Normalize(double[] value)
    {
        double length = Math.Sqrt(Math.Max(LengthSquared(value), 0.0));
        if (length <= 0.000000001) return (double[])value.Clone();
        return Scale(value, 1.0 / length);
    }

    private static double[] Scale(double[] value, double scale)
    {
        double[] result = new double[Rank];
        for (int i = 0; i < Rank; i++) result[i] = value[i] * scale;
        return result;
    }

    private static double[] Subtract(double[] left, double[] right)
    {
        double[] result = new double[Rank];
        for (int i = 0; i < Rank; i++) result[i] = left[i] - right[i];
        return result;
    }

    /// <summary>
    /// Route selector for uniform rows. RegularConvexChain, H4ExactIncidence and
    /// ActiveNodeCoxeterIncidence each have their own branch in CreateUniformWythoff, and every
    /// other value goes through the runtime factory model, with RuntimeModelOnly stopping before
    /// cells are inferred.
    /// </summary>
    private enum UniformWythoffSource
    {
        ConvexRuntimeIncidence,
        RuntimeModelOnly,
        ExactRuntimeCellIncidence,
        ActiveNodeCoxeterIncidence,
        H4ExactIncidence,
        RegularConvexChain
    }

    /// <summary>
    /// One uniform-table row. m01, m12 and m23 are read only on the ActiveNodeCoxeterIncidence
    /// route, and groupElementCount is compared with a computed order only on that route; the other
    /// routes copy it onto the result.
    /// </summary>
    private readonly struct UniformWythoffDescriptor
    {
        public readonly string topologyId;
        public readonly string familyName;
        public readonly int m01;
        public readonly int m12;
        public readonly int m23;
        public readonly int[] activeNodes;
        public readonly int groupElementCount;
        public readonly UniformWythoffSource source;

        public UniformWythoffDescriptor(
            string topologyId,
            string familyName,
            int m01,
            int m12,
            int m23,
            int[] activeNodes,
            int groupElementCount,
            UniformWythoffSource source)
        {
            this.topologyId = topologyId;
            this.familyName = familyName;
            this.m01 = m01;
            this.m12 = m12;
            this.m23 = m23;
            // A null active-node list is stored as empty so that Length checks downstream never
            // meet null.
            this.activeNodes = activeNodes ?? Array.Empty<int>();
            this.groupElementCount = groupElementCount;
            this.source = source;
        }
    }

    /// <summary>
    /// Rows are searched in order by id. The regular rows repeat ids from regularConvexDescriptors,
    /// which the RegularConvexChain route depends on, and each id must also have a catalog entry
    /// with a runtime shape and full expected counts.
    /// </summary>
    private static readonly UniformWythoffDescriptor[] uniformWythoffDescriptors =
    {
        // A4 / {3,3,3}.
        A4("5-cell", new[] { 0 }, UniformWythoffSource.RegularConvexChain),
        A4("rectified-5-cell", new[] { 1 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        A4("truncated-5-cell", new[] { 0, 1 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        A4("bitruncated-5-cell", new[] { 1, 2 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        A4("runcinated-5-cell", new[] { 0, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        A4("cantellated-5-cell", new[] { 0, 2 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        A4("runcitruncated-5-cell", new[] { 0, 1, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        A4("cantitruncated-5-cell", new[] { 1, 2, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        A4("omnitruncated-5-cell", new[] { 0, 1, 2, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),

        // B4 / {4,3,3}.
        B4("tesseract", new[] { 0 }, UniformWythoffSource.RegularConvexChain),
        B4("16-cell", new[] { 3 }, UniformWythoffSource.RegularConvexChain),
        B4("truncated-16-cell", new[] { 2, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("rectified-tesseract", new[] { 1 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("bitruncated-tesseract", new[] { 1, 2 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("runcinated-tesseract", new[] { 0, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("cantellated-tesseract", new[] { 0, 2 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("runcitruncated-16-cell", new[] { 0, 2, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("truncated-tesseract", new[] { 0, 1 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("runcitruncated-tesseract", new[] { 0, 1, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("cantitruncated-tesseract", new[] { 0, 1, 2 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        B4("omnitruncated-tesseract", new[] { 0, 1, 2, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),

        // F4 / {3,4,3}.
        F4("24-cell", new[] { 0 }, UniformWythoffSource.RegularConvexChain),
        F4("rectified-24-cell", new[] { 1 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        F4("bitruncated-24-cell", new[] { 1, 2 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        F4("runcinated-24-cell", new[] { 0, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        F4("cantellated-24-cell", new[] { 0, 2 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        F4("truncated-24-cell", new[] { 0, 1 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        F4("runcitruncated-24-cell", new[] { 0, 1, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        F4("cantitruncated-24-cell", new[] { 0, 1, 2 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        F4("omnitruncated-24-cell", new[] { 0, 1, 2, 3 }, UniformWythoffSource.ActiveNodeCoxeterIncidence),
        F4("snub-24-cell", Array.Empty<int>(), UniformWythoffSource.ExactRuntimeCellIncidence),

        // H4 / {3,3,5}.
        H4("600-cell", new[] { 0 }, UniformWythoffSource.H4ExactIncidence),
        H4("120-cell", new[] { 3 }, UniformWythoffSource.H4ExactIncidence),
        H4("rectified-600-cell", new[] { 1 }, UniformWythoffSource.H4ExactIncidence),
        H4("truncated-600-cell", new[] { 0, 1 }, UniformWythoffSource.H4ExactIncidence),
        H4("rectified-120-cell", new[] { 2 }, UniformWythoffSource.H4ExactIncidence),
        H4("cantellated-600-cell", new[] { 0, 2 }, UniformWythoffSource.H4ExactIncidence),
        H4("bitruncated-120-cell", new[] { 1, 2 }, UniformWythoffSource.H4ExactIncidence),
        H4("cantitruncated-600-cell", new[] { 0, 1, 2 }, UniformWythoffSource.H4ExactIncidence),
        H4("runcinated-120-cell", new[] { 0, 3 }, UniformWythoffSource.H4ExactIncidence),
        H4("cantellated-120-cell", new[] { 1, 3 }, UniformWythoffSource.H4ExactIncidence),
        H4("runcitruncated-600-cell", new[] { 0, 1, 3 }, UniformWythoffSource.H4ExactIncidence),
        H4("truncated-120-cell", new[] { 2, 3 }, UniformWythoffSource.H4ExactIncidence),
        H4("runcitruncated-120-cell", new[] { 0, 2, 3 }, UniformWythoffSource.H4ExactIncidence),
        H4("cantitruncated-120-cell", new[] { 1, 2, 3 }, UniformWythoffSource.H4ExactIncidence),
        H4("omnitruncated-120-cell", new[] { 0, 1, 2, 3 }, UniformWythoffSource.H4ExactIncidence),

        SpecialUniform("grand-antiprism", 400, UniformWythoffSource.ExactRuntimeCellIncidence)
    };

    /// <summary>
    /// A4 family: chain 3,3,3 and a stored group order of 120, with ActiveNodeCoxeterIncidence as
    /// the default source.
    /// </summary>
    private static UniformWythoffDescriptor A4(
        string topologyId,
        int[] activeNodes,
        UniformWythoffSource source = UniformWythoffSource.ActiveNodeCoxeterIncidence)
    {
        return new UniformWythoffDescriptor(topologyId, "A4", 3, 3, 3, activeNodes, 120, source);
    }

    /// <summary>
    /// B4 family: chain 4,3,3, so mirrors 0 and 1 meet at order 4, and a group order of 384.
    /// </summary>
    private static UniformWythoffDescriptor B4(
        string topologyId,
        int[] activeNodes,
        UniformWythoffSource source = UniformWythoffSource.ActiveNodeCoxeterIncidence)
    {
        return new UniformWythoffDescriptor(topologyId, "B4", 4, 3, 3, activeNodes, 384, source);
    }

    /// <summary>
    /// F4 family: chain 3,4,3 and a group order of 1152.
    /// </summary>
    private static UniformWythoffDescriptor F4(
        string topologyId,
        int[] activeNodes,
        UniformWythoffSource source = UniformWythoffSource.ActiveNodeCoxeterIncidence)
    {
        return new UniformWythoffDescriptor(topologyId, "F4", 3, 4, 3, activeNodes, 1152, source);
    }

    /// <summary>
    /// H4 family: chain 3,3,5 and a group order of 14400; the default source is
    /// ConvexRuntimeIncidence, but every H4 row passes H4ExactIncidence explicitly.
    /// </summary>
    private static UniformWythoffDescriptor H4(
        string topologyId,
        int[] activeNodes,
        UniformWythoffSource source = UniformWythoffSource.ConvexRuntimeIncidence)
    {
        return new UniformWythoffDescriptor(topologyId, "H4", 3, 3, 5, activeNodes, 14400, source);
    }

    /// <summary>
    /// Fills the chain with order 2 and no active nodes; the only row, grand-antiprism, uses
    /// ExactRuntimeCellIncidence, which reads neither, and stores a group order of 400.
    /// </summary>
    private static UniformWythoffDescriptor SpecialUniform(
        string topologyId,
        int groupElementCount,
        UniformWythoffSource source)
    {
        return new UniformWythoffDescriptor(
            topologyId,
            "Special",
            2,
            2,
            2,
            Array.Empty<int>(),
            groupElementCount,
            source);
    }

    /// <summary>
    /// One star-table row; the Schläfli string and runtime shape must equal the catalog's, and the
    /// group order is copied onto the result unchanged.
    /// </summary>
    private readonly struct RegularStarDescriptor
    {
        public readonly string topologyId;
        public readonly string schlafli;
        public readonly Shape4D.Shape4DType runtimeShape;
        public readonly int groupElementCount;

        public RegularStarDescriptor(
            string topologyId,
            string schlafli,
            Shape4D.Shape4DType runtimeShape,
            int groupElementCount)
        {
            this.topologyId = topologyId;
            this.schlafli = schlafli;
            this.runtimeShape = runtimeShape;
            this.groupElementCount = groupElementCount;
        }
    }

    /// <summary>
    /// Ten star rows, each storing a group order of 14400. A row's runtime shape must have a case
    /// in CreateRegularStarIncidence, or creating it throws.
    /// </summary>
    private static readonly RegularStarDescriptor[] regularStarDescriptors =
    {
        new RegularStarDescriptor(
            "icosahedral-120-cell",
            "{3,5,5/2}",
            Shape4D.Shape4DType.IcosahedralHundredTwentyCell,
            14400),
        new RegularStarDescriptor(
            "small-stellated-120-cell",
            "{5/2,5,3}",
            Shape4D.Shape4DType.SmallStellatedHundredTwentyCell,
            14400),
        new RegularStarDescriptor(
            "great-120-cell",
            "{5,5/2,5}",
            Shape4D.Shape4DType.GreatHundredTwentyCell,
            14400),
        new RegularStarDescriptor(
            "grand-120-cell",
            "{5,3,5/2}",
            Shape4D.Shape4DType.GrandHundredTwentyCell,
            14400),
        new RegularStarDescriptor(
            "great-stellated-120-cell",
            "{5/2,3,5}",
            Shape4D.Shape4DType.GreatStellatedHundredTwentyCell,
            14400),
        new RegularStarDescriptor(
            "grand-stellated-120-cell",
            "{5/2,5,5/2}",
            Shape4D.Shape4DType.GrandStellatedHundredTwentyCell,
            14400),
        new RegularStarDescriptor(
            "great-grand-120-cell",
            "{5,5/2,3}",
            Shape4D.Shape4DType.GreatGrandHundredTwentyCell,
            14400),
        new RegularStarDescriptor(
            "great-icosahedral-120-cell",
            "{3,5/2,5}",
            Shape4D.Shape4DType.GreatIcosahedralHundredTwentyCell,
            14400),
        new RegularStarDescriptor(
            "grand-600-cell",
            "{3,3,5/2}",
            Shape4D.Shape4DType.GrandSixHundredCell,
            14400),
        new RegularStarDescriptor(
            "great-grand-stellated-120-cell",
            "{5/2,3,3}",
            Shape4D.Shape4DType.GreatGrandStellatedHundredTwentyCell,
            14400)
    };

    /// <summary>
    /// One convex-table row. The m values build a chain matrix, chainNodes must be a permutation of
    /// 0..3 whose first entry is the single active mirror, and the expected group order and counts
    /// are compared with the generated shape.
    /// </summary>
    private readonly struct RegularConvexDescriptor
    {
        public readonly string topologyId;
        public readonly string displayName;
        public readonly string schlafli;
        public readonly Shape4D.Shape4DType runtimeShape;
        public readonly int m01;
        public readonly int m12;
        public readonly int m23;
        public readonly int[] chainNodes;
        public readonly int expectedGroupElements;
        public readonly Shape4D.TopologyCounts4D expectedCounts;

        public RegularConvexDescriptor(
            string topologyId,
            string displayName,
            string schlafli,
            Shape4D.Shape4DType runtimeShape,
            int m01,
            int m12,
            int m23,
            int[] chainNodes,
            int expectedGroupElements,
            Shape4D.TopologyCounts4D expectedCounts)
        {
            this.topologyId = topologyId;
            this.displayName = displayName;
            this.schlafli = schlafli;
            this.runtimeShape = runtimeShape;
            this.m01 = m01;
            this.m12 = m12;
            this.m23 = m23;
            this.chainNodes = chainNodes;
            this.expectedGroupElements = expectedGroupElements;
            this.expectedCounts = expectedCounts;
        }
    }

    /// <summary>
    /// The 16-cell and 120-cell reuse the B4 and H4 matrices with the chain reversed, which makes
    /// mirror 3 active and builds the base subgroups from that end. Example, 120-cell: the edge
    /// comes from mirror 3, the face from mirrors 3 and 2, which meet at order 5 and give a
    /// five-point pentagon, and the cell from mirrors 3, 2 and 1.
    /// </summary>
    private static readonly RegularConvexDescriptor[] regularConvexDescriptors =
    {
        new RegularConvexDescriptor(
            "5-cell",
            "5-Cell",
            "{3,3,3}",
            Shape4D.Shape4DType.FiveCell,
            3,
            3,
            3,
            new[] { 0, 1, 2, 3 },
            120,
            new Shape4D.TopologyCounts4D(5, 10, 10, 5)),
        new RegularConvexDescriptor(
            "tesseract",
            "Tesseract",
            "{4,3,3}",
            Shape4D.Shape4DType.Tesseract,
            4,
            3,
            3,
            new[] { 0, 1, 2, 3 },
            384,
            new Shape4D.TopologyCounts4D(16, 32, 24, 8)),
        new RegularConvexDescriptor(
            "16-cell",
            "16-Cell",
            "{3,3,4}",
            Shape4D.Shape4DType.SixteenCell,
            4,
            3,
            3,
            new[] { 3, 2, 1, 0 },
            384,
            new Shape4D.TopologyCounts4D(8, 24, 32, 16)),
        new RegularConvexDescriptor(
            "24-cell",
            "24-Cell",
            "{3,4,3}",
            Shape4D.Shape4DType.TwentyFourCell,
            3,
            4,
            3,
            new[] { 0, 1, 2, 3 },
            1152,
            new Shape4D.TopologyCounts4D(24, 96, 96, 24)),
        new RegularConvexDescriptor(
            "600-cell",
            "600-Cell",
            "{3,3,5}",
            Shape4D.Shape4DType.SixHundredCell,
            3,
            3,
            5,
            new[] { 0, 1, 2, 3 },
            14400,
            new Shape4D.TopologyCounts4D(120, 720, 1200, 600)),
        new RegularConvexDescriptor(
            "120-cell",
            "120-Cell",
            "{5,3,3}",
            Shape4D.Shape4DType.HundredTwentyCell,
            3,
            3,
            5,
            new[] { 3, 2, 1, 0 },
            14400,
            new Shape4D.TopologyCounts4D(600, 1200, 720, 120))
    };
}
