/*
 * Clamps and snaps the parameters that pick and tune the class's 4D shapes to supported values:
 * Coxeter edge-order signatures, active-node bitmasks, custom diagrams, honeycomb lattice presets,
 * and zonotope, sweep-tube and halfspace settings. Each Sanitize method turns any input into an
 * allowed value, and the Get…Label methods sanitize first so the text matches what will be built.
 * Coxeter signatures are first clamped edge by edge, then matched exactly or snapped to the
 * nearest finite table entry. Active-node masks are 4-bit sets from 1 to 15. A mask is accepted
 * for a matrix only when every connected component of its Coxeter graph holds at least one active
 * node; the Next… helpers cycle through accepted masks with wraparound.
 */
using System.Collections.Generic;
using UnityEngine;
using Shape4D;

public static partial class ShapeModelFactory4D
{
    /// <summary>
    /// Steps one component of a branch signature (0 = m01, 1 = m12, any other index = m13) to its
    /// next finite value while the other two stay fixed. It gathers the distinct values of that
    /// component over FiniteGeneralBranchSignatures entries that match the fixed pair, sorts them,
    /// and returns the smallest value above the current one, wrapping to the lowest. For example,
    /// if the values found are {3,4,5}, a current 4 gives 5 and a current 5 wraps to 3.
    /// </summary>
    private static int GetNextGeneralCoxeterBranchComponentValue(int m01, int m12, int m13, int componentIndex)
    {
        List<int> values = new List<int>();
        int currentValue = componentIndex == 0 ? m01 : componentIndex == 1 ? m12 : m13;

        for (int i = 0; i < FiniteGeneralBranchSignatures.Length; i++)
        {
            GeneralCoxeterBranchSignature signature = FiniteGeneralBranchSignatures[i];
            // An entry counts only if its two non-stepped components equal the caller's, so
            // stepping never changes the other edges.
            bool compatible = componentIndex == 0
                ? signature.m12 == m12 && signature.m13 == m13
                : componentIndex == 1
                    ? signature.m01 == m01 && signature.m13 == m13
                    : signature.m01 == m01 && signature.m12 == m12;
            if (!compatible)
            {
                continue;
            }

            int value = componentIndex == 0
                ? signature.m01
                : componentIndex == 1
                    ? signature.m12
                    : signature.m13;
            // Several entries can share a value in this component, and duplicates would make the
            // next-value scan return the same number twice.
            if (!values.Contains(value))
            {
                values.Add(value);
            }
        }

        // When no finite entry matches the fixed pair, the current value is returned unchanged
        // rather than making up a combination.
        if (values.Count == 0)
        {
            return currentValue;
        }

        values.Sort();
        for (int i = 0; i < values.Count; i++)
        {
            if (values[i] > currentValue)
            {
                return values[i];
            }
        }

        // Nothing is larger than the current value, so the cycle wraps to the smallest value; a
        // current value missing from the list also lands on the next larger one.
        return values[0];
    }

    /// <summary>
    /// Turns any chain (linear diagram 0-1-2-3) signature into a finite one. Each edge order is
    /// first clamped by SanitizeGeneralCoxeterChainEdgeOrder, then resolved exactly if possible,
    /// and otherwise snapped to the FiniteGeneralChainSignatures entry at the smallest Manhattan
    /// distance. For example, clamped input (3,3,6) lies at distance 1 from an entry (3,3,5) and at
    /// 4 from (3,4,3), so it would snap to (3,3,5).
    /// </summary>
    public static void SanitizeGeneralCoxeterChainSignature(int m01, int m12, int m23, out int sanitizedM01, out int sanitizedM12, out int sanitizedM23)
    {
        sanitizedM01 = SanitizeGeneralCoxeterChainEdgeOrder(m01);
        sanitizedM12 = SanitizeGeneralCoxeterChainEdgeOrder(m12);
        sanitizedM23 = SanitizeGeneralCoxeterChainEdgeOrder(m23);

        // An exact match writes back the resolved signature's values and skips the distance
        // search.
        if (TryResolveFiniteGeneralCoxeterChainSignature(sanitizedM01, sanitizedM12, sanitizedM23, out GeneralCoxeterChainSignature exactSignature))
        {
            sanitizedM01 = exactSignature.m01;
            sanitizedM12 = exactSignature.m12;
            sanitizedM23 = exactSignature.m23;
            return;
        }

        int bestDistance = int.MaxValue;
        GeneralCoxeterChainSignature bestSignature = default;
        bool foundBest = false;
        for (int i = 0; i < FiniteGeneralChainSignatures.Length; i++)
        {
            GeneralCoxeterChainSignature signature = FiniteGeneralChainSignatures[i];
            int distance = Mathf.Abs(sanitizedM01 - signature.m01) + Mathf.Abs(sanitizedM12 - signature.m12) + Mathf.Abs(sanitizedM23 - signature.m23);
            // The strict less-than keeps the earliest table entry on ties, so the table order
            // decides between equally near signatures.
            if (!foundBest || distance < bestDistance)
            {
                foundBest = true;
                bestDistance = distance;
                bestSignature = signature;
            }
        }

        if (foundBest)
        {
            sanitizedM01 = bestSignature.m01;
            sanitizedM12 = bestSignature.m12;
            sanitizedM23 = bestSignature.m23;
            return;
        }

        // This fixed chain is reached only when the finite table has no entries, so the outputs
        // are always set.
        sanitizedM01 = 3;
        sanitizedM12 = 3;
        sanitizedM23 = 4;
    }

    /// <summary>
    /// Same pipeline as the chain version, but for the branched diagram whose centre node 1 joins
    /// nodes 0, 2 and 3. The edge orders are clamped, resolved exactly if possible, and otherwise
    /// snapped to the closest FiniteGeneralBranchSignatures entry by summed absolute difference,
    /// with the earlier entry winning a tie. With an empty table the result falls back to all
    /// threes.
    /// </summary>
    public static void SanitizeGeneralCoxeterBranchSignature(int m01, int m12, int m13, out int sanitizedM01, out int sanitizedM12, out int sanitizedM13)
    {
        sanitizedM01 = SanitizeGeneralCoxeterChainEdgeOrder(m01);
        sanitizedM12 = SanitizeGeneralCoxeterChainEdgeOrder(m12);
        sanitizedM13 = SanitizeGeneralCoxeterChainEdgeOrder(m13);

        if (TryResolveFiniteGeneralCoxeterBranchSignature(sanitizedM01, sanitizedM12, sanitizedM13, out GeneralCoxeterBranchSignature exactSignature))
        {
            sanitizedM01 = exactSignature.m01;
            sanitizedM12 = exactSignature.m12;
            sanitizedM13 = exactSignature.m13;
            return;
        }

        int bestDistance = int.MaxValue;
        GeneralCoxeterBranchSignature bestSignature = default;
        bool foundBest = false;
        for (int i = 0; i < FiniteGeneralBranchSignatures.Length; i++)
        {
            GeneralCoxeterBranchSignature signature = FiniteGeneralBranchSignatures[i];
            int distance = Mathf.Abs(sanitizedM01 - signature.m01) + Mathf.Abs(sanitizedM12 - signature.m12) + Mathf.Abs(sanitizedM13 - signature.m13);
            if (!foundBest || distance < bestDistance)
            {
                foundBest = true;
                bestDistance = distance;
                bestSignature = signature;
            }
        }

        if (foundBest)
        {
            sanitizedM01 = bestSignature.m01;
            sanitizedM12 = bestSignature.m12;
            sanitizedM13 = bestSignature.m13;
            return;
        }

        sanitizedM01 = 3;
        sanitizedM12 = 3;
        sanitizedM13 = 3;
    }

    public static int CustomCoxeterDiagramCount => CustomCoxeterDiagrams.Length;

    /// <summary>
    /// Linear membership test in CustomCoxeterDiagrams. The sanitize, index and label helpers below
    /// all rely on it to decide whether a diagram is kept or replaced.
    /// </summary>
    public static bool SupportsCustomCoxeterDiagram(CoxeterDiagram4D diagram)
    {
        for (int i = 0; i < CustomCoxeterDiagrams.Length; i++)
        {
            if (CustomCoxeterDiagrams[i] == diagram)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any diagram not in the supported list is replaced by A4, so later code never sees an
    /// unsupported diagram.
    /// </summary>
    public static CoxeterDiagram4D SanitizeCustomCoxeterDiagram(CoxeterDiagram4D diagram)
    {
        return SupportsCustomCoxeterDiagram(diagram) ? diagram : CoxeterDiagram4D.A4;
    }

    /// <summary>
    /// Keeps a mask within the four node bits by clamping, not masking. An empty mask 0 becomes 1
    /// (node 0 only) and 16 becomes 15 (all nodes), so at least one node is always active.
    /// </summary>
    public static int SanitizeCustomCoxeterActiveNodeMask(int activeNodeMask)
    {
        return Mathf.Clamp(activeNodeMask, 1, 15);
    }

    /// <summary>
    /// Only A2xA2 restricts masks. Its nodes form two separate pairs, {0,1} (bits 0b0011) and {2,3}
    /// (bits 0b1100), and each pair needs an active node. For example, mask 3 fails because it has
    /// no inner node, while 5 passes. Any other diagram, including an unsupported one that is read
    /// as A4, accepts every mask from 1 to 15.
    /// </summary>
    public static bool SupportsCustomCoxeterActiveNodeMask(CoxeterDiagram4D diagram, int activeNodeMask)
    {
        CoxeterDiagram4D sanitizedDiagram = SanitizeCustomCoxeterDiagram(diagram);
        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        if (sanitizedDiagram != CoxeterDiagram4D.A2xA2)
        {
            return true;
        }

        bool hasOuterNode = (sanitizedMask & ((1 << 0) | (1 << 1))) != 0;
        bool hasInnerNode = (sanitizedMask & ((1 << 2) | (1 << 3))) != 0;
        return hasOuterNode && hasInnerNode;
    }

    /// <summary>
    /// Keeps a clamped mask when the diagram accepts it. Only A2xA2 can reject a mask, so the
    /// fallback is in practice nodes 0 and 2 (mask 5), one from each pair. The 0+1 branch applies
    /// to any other diagram.
    /// </summary>
    public static int SanitizeCustomCoxeterActiveNodeMask(CoxeterDiagram4D diagram, int activeNodeMask)
    {
        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        if (SupportsCustomCoxeterActiveNodeMask(diagram, sanitizedMask))
        {
            return sanitizedMask;
        }

        return SanitizeCustomCoxeterDiagram(diagram) == CoxeterDiagram4D.A2xA2
            ? (1 << 0) | (1 << 2)
            : (1 << 0) | (1 << 1);
    }

    /// <summary>
    /// Advances to the next accepted mask after the current one. The candidate formula walks
    /// current+1 up to 15 and then wraps to 1, for example current 15 with offset 1 gives
    /// ((14+1)%15)+1 = 1. Offset 15 comes back to the current mask itself, so a lone accepted mask
    /// is returned again.
    /// </summary>
    public static int GetNextSupportedCustomCoxeterActiveNodeMask(CoxeterDiagram4D diagram, int currentMask)
    {
        int sanitizedCurrent = SanitizeCustomCoxeterActiveNodeMask(currentMask);
        for (int offset = 1; offset <= 15; offset++)
        {
            int candidate = ((sanitizedCurrent - 1 + offset) % 15) + 1;
            if (SupportsCustomCoxeterActiveNodeMask(diagram, candidate))
            {
                return candidate;
            }
        }

        return SanitizeCustomCoxeterActiveNodeMask(diagram, currentMask);
    }

    /// <summary>
    /// Builds the shape's sanitized 4×4 Coxeter matrix, then applies the connected-component rule
    /// to the clamped mask.
    /// </summary>
    public static bool SupportsGeneralCoxeterActiveNodeMaskForShape(Shape4D.Shape4DType shapeType, int m01, int m12, int m23, int activeNodeMask)
    {
        int[,] coxeterMatrix = BuildGeneralCoxeterMatrixForShape(shapeType, m01, m12, m23);
        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        return SupportsGeneralCoxeterActiveNodeMask(coxeterMatrix, sanitizedMask);
    }

    /// <summary>
    /// Builds a full six-edge Coxeter matrix and asks IsFiniteCoxeterMatrix whether it is accepted
    /// as finite.
    /// </summary>
    public static bool IsFiniteCoxeterMatrixSupported(int m01, int m02, int m03, int m12, int m13, int m23)
    {
        return IsFiniteCoxeterMatrix(CreateFiniteCoxeterMatrix(m01, m02, m03, m12, m13, m23));
    }

    /// <summary>
    /// Sanitizes a mask for the finite-Coxeter mode. Regular-star presets always use all four nodes
    /// (15). A matrix that is not finite gives nodes 0+1 (3). Otherwise an accepted mask is kept
    /// and any other is snapped to the nearest accepted mask by bit difference.
    /// </summary>
    public static int SanitizeFiniteCoxeterActiveNodeMask(int presetIndex, int m01, int m02, int m03, int m12, int m13, int m23, int activeNodeMask)
    {
        int sanitizedPreset = SanitizeFiniteCoxeterPresetIndex(presetIndex);
        if (IsFiniteCoxeterRegularStarPreset(sanitizedPreset))
        {
            return 15;
        }

        int[,] coxeterMatrix = CreateFiniteCoxeterMatrix(m01, m02, m03, m12, m13, m23);
        if (!IsFiniteCoxeterMatrix(coxeterMatrix))
        {
            return (1 << 0) | (1 << 1);
        }

        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        if (SupportsGeneralCoxeterActiveNodeMask(coxeterMatrix, sanitizedMask))
        {
            return sanitizedMask;
        }

        int snappedMask = ResolveNearestSupportedGeneralCoxeterActiveNodeMask(coxeterMatrix, sanitizedMask);
        // A negative snap result means no mask from 1 to 15 was accepted, so nodes 0+1 are used
        // instead.
        return snappedMask > 0 ? snappedMask : ((1 << 0) | (1 << 1));
    }

    /// <summary>
    /// Cycles masks for the finite-Coxeter mode, with the same star-preset and non-finite shortcuts
    /// as the sanitizer. The walk starts from the sanitized mask, so an invalid current mask first
    /// snaps and then advances from there.
    /// </summary>
    public static int GetNextSupportedFiniteCoxeterActiveNodeMask(int presetIndex, int m01, int m02, int m03, int m12, int m13, int m23, int currentMask)
    {
        int sanitizedPreset = SanitizeFiniteCoxeterPresetIndex(presetIndex);
        if (IsFiniteCoxeterRegularStarPreset(sanitizedPreset))
        {
            return 15;
        }

        int[,] coxeterMatrix = CreateFiniteCoxeterMatrix(m01, m02, m03, m12, m13, m23);
        if (!IsFiniteCoxeterMatrix(coxeterMatrix))
        {
            return (1 << 0) | (1 << 1);
        }

        int sanitizedCurrent = SanitizeFiniteCoxeterActiveNodeMask(sanitizedPreset, m01, m02, m03, m12, m13, m23, currentMask);
        for (int offset = 1; offset <= 15; offset++)
        {
            int candidate = ((sanitizedCurrent - 1 + offset) % 15) + 1;
            if (SupportsGeneralCoxeterActiveNodeMask(coxeterMatrix, candidate))
            {
                return candidate;
            }
        }

        return sanitizedCurrent;
    }

    /// <summary>
    /// Same keep-or-snap rule as the finite sanitizer, but the matrix comes from the shape type and
    /// its three-edge preview signature.
    /// </summary>
    public static int SanitizeGeneralCoxeterActiveNodeMaskForShape(Shape4D.Shape4DType shapeType, int m01, int m12, int m23, int activeNodeMask)
    {
        int[,] coxeterMatrix = BuildGeneralCoxeterMatrixForShape(shapeType, m01, m12, m23);
        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        if (SupportsGeneralCoxeterActiveNodeMask(coxeterMatrix, sanitizedMask))
        {
            return sanitizedMask;
        }

        int snappedMask = ResolveNearestSupportedGeneralCoxeterActiveNodeMask(coxeterMatrix, sanitizedMask);
        return snappedMask > 0 ? snappedMask : ((1 << 0) | (1 << 1));
    }

    public static int GetNextSupportedGeneralCoxeterActiveNodeMaskForShape(Shape4D.Shape4DType shapeType, int m01, int m12, int m23, int currentMask)
    {
        int[,] coxeterMatrix = BuildGeneralCoxeterMatrixForShape(shapeType, m01, m12, m23);
        // Sanitizing first means the cycle starts from a mask the matrix accepts; if no other
        // candidate is accepted, that mask is returned.
        int sanitizedCurrent = SanitizeGeneralCoxeterActiveNodeMaskForShape(shapeType, m01, m12, m23, currentMask);
        for (int offset = 1; offset <= 15; offset++)
        {
            int candidate = ((sanitizedCurrent - 1 + offset) % 15) + 1;
            if (SupportsGeneralCoxeterActiveNodeMask(coxeterMatrix, candidate))
            {
                return candidate;
            }
        }

        return sanitizedCurrent;
    }

    /// <summary>
    /// Branch preview shapes read the three edge values as a branch signature, where the third
    /// argument becomes the m13 edge through SanitizeGeneralCoxeterBranchPreviewSignature. Every
    /// other shape reads them as a linear chain. Both paths sanitize before building, so the matrix
    /// always comes from a preview-sanitized signature.
    /// </summary>
    private static int[,] BuildGeneralCoxeterMatrixForShape(Shape4D.Shape4DType shapeType, int m01, int m12, int m23)
    {
        if (IsGeneralCoxeterWythoffBranchPreviewShape(shapeType))
        {
            SanitizeGeneralCoxeterBranchPreviewSignature(m01, m12, m23, out int branchM01, out int branchM12, out int branchM13);
            return BuildFiniteGeneralCoxeterBranchMatrix(branchM01, branchM12, branchM13);
        }

        SanitizeGeneralCoxeterChainPreviewSignature(m01, m12, m23, out int sanitizedM01, out int sanitizedM12, out int sanitizedM23);
        return BuildFiniteGeneralCoxeterChainMatrix(sanitizedM01, sanitizedM12, sanitizedM23);
    }

    /// <summary>
    /// Symmetric Coxeter matrix for the path 0-1-2-3. The diagonal is 1 and a 2 marks nodes with no
    /// edge, here every non-neighbouring pair.
    /// </summary>
    private static int[,] BuildFiniteGeneralCoxeterChainMatrix(int m01, int m12, int m23)
    {
        return new int[4, 4]
        {
            { 1, m01, 2, 2 },
            { m01, 1, m12, 2 },
            { 2, m12, 1, m23 },
            { 2, 2, m23, 1 }
        };
    }

    /// <summary>
    /// Symmetric Coxeter matrix for the branched diagram. Node 1 links to 0, 2 and 3 through m01,
    /// m12 and m13, and the three outer nodes are pairwise unlinked (2).
    /// </summary>
    private static int[,] BuildFiniteGeneralCoxeterBranchMatrix(int m01, int m12, int m13)
    {
        return new int[4, 4]
        {
            { 1, m01, 2, 2 },
            { m01, 1, m12, m13 },
            { 2, m12, 1, 2 },
            { 2, m13, 2, 1 }
        };
    }

    /// <summary>
    /// Breadth-first search over the Coxeter graph, where only entries greater than 2 count as
    /// edges. Every connected component must share a bit with the mask. For example, the chain
    /// (3,2,3) splits into {0,1} and {2,3}, so mask 0b0011 is rejected while 0b0101 passes; a fully
    /// connected matrix accepts any mask from 1 to 15.
    /// </summary>
    private static bool SupportsGeneralCoxeterActiveNodeMask(int[,] coxeterMatrix, int activeNodeMask)
    {
        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        bool[] visited = new bool[4];

        for (int start = 0; start < 4; start++)
        {
            if (visited[start])
            {
                continue;
            }

            // Bitmask of the nodes reached from this start, compared with the active mask once the
            // search ends.
            int componentMask = 0;
            Queue<int> pending = new Queue<int>();
            pending.Enqueue(start);
            visited[start] = true;

            while (pending.Count > 0)
            {
                int node = pending.Dequeue();
                componentMask |= 1 << node;
                for (int other = 0; other < 4; other++)
                {
                    // An order of 2 or less means the nodes are unlinked. Both builders above
                    // produce symmetric matrices, so reading the row of the current node is
                    // enough.
                    if (visited[other] || other == node || coxeterMatrix[node, other] <= 2)
                    {
                        continue;
                    }

                    visited[other] = true;
                    pending.Enqueue(other);
                }
            }

            // One inactive component is enough to reject the mask; the search stops there without
            // visiting the remaining nodes.
            if ((sanitizedMask & componentMask) == 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Picks the accepted mask nearest to the clamped input by Hamming distance (set bits of the
    /// XOR), with the smaller mask value winning a tie. For components {0,1} and {2,3}, input 3 is
    /// 1 bit from both 7 and 11, so 7 is returned. The result is -1 when no mask is accepted, which
    /// callers replace.
    /// </summary>
    private static int ResolveNearestSupportedGeneralCoxeterActiveNodeMask(int[,] coxeterMatrix, int activeNodeMask)
    {
        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        int bestMask = -1;
        int bestDistance = int.MaxValue;

        for (int candidate = 1; candidate <= 15; candidate++)
        {
            if (!SupportsGeneralCoxeterActiveNodeMask(coxeterMatrix, candidate))
            {
                continue;
            }

            int distance = CountSetBits(sanitizedMask ^ candidate);
            if (distance < bestDistance || (distance == bestDistance && (bestMask < 0 || candidate < bestMask)))
            {
                bestDistance = distance;
                bestMask = candidate;
            }
        }

        return bestMask;
    }

    /// <summary>
    /// Each pass clears the lowest set bit (mask &amp; (mask-1)), so the loop runs once per set
    /// bit. For example 6 → 4 → 0 gives 2.
    /// </summary>
    private static int CountSetBits(int mask)
    {
        int count = 0;
        while (mask != 0)
        {
            mask &= mask - 1;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Out-of-range indices clamp to the first or last diagram instead of failing.
    /// </summary>
    public static CoxeterDiagram4D GetCustomCoxeterDiagram(int diagramIndex)
    {
        int clampedIndex = Mathf.Clamp(diagramIndex, 0, CustomCoxeterDiagrams.Length - 1);
        return CustomCoxeterDiagrams[clampedIndex];
    }

    /// <summary>
    /// Inverse of GetCustomCoxeterDiagram for a sanitized diagram; 0 is returned if that diagram is
    /// not found in the list.
    /// </summary>
    public static int GetCustomCoxeterDiagramIndex(CoxeterDiagram4D diagram)
    {
        CoxeterDiagram4D safeDiagram = SanitizeCustomCoxeterDiagram(diagram);
        for (int i = 0; i < CustomCoxeterDiagrams.Length; i++)
        {
            if (CustomCoxeterDiagrams[i] == safeDiagram)
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Display names of the supported diagrams. Sanitizing first means an unsupported value shows
    /// as A4, the diagram it is replaced with.
    /// </summary>
    public static string GetCustomCoxeterDiagramLabel(CoxeterDiagram4D diagram)
    {
        switch (SanitizeCustomCoxeterDiagram(diagram))
        {
            case CoxeterDiagram4D.A4:
                return "A4";
            case CoxeterDiagram4D.B4:
                return "B4";
            case CoxeterDiagram4D.F4:
                return "F4";
            case CoxeterDiagram4D.H4:
                return "H4";
            case CoxeterDiagram4D.A2xA2:
                return "A2xA2";
            case CoxeterDiagram4D.D4:
                return "D4";
            default:
                return "A4";
        }
    }

    /// <summary>
    /// Lists the active node indices in ascending order. The mask is clamped first, so the array
    /// always has one to four entries.
    /// </summary>
    public static int[] GetCustomCoxeterActiveNodes(int activeNodeMask)
    {
        int sanitizedMask = SanitizeCustomCoxeterActiveNodeMask(activeNodeMask);
        List<int> nodes = new List<int>(4);
        for (int node = 0; node < 4; node++)
        {
            if ((sanitizedMask & (1 << node)) != 0)
            {
                nodes.Add(node);
            }
        }

        return nodes.ToArray();
    }

    /// <summary>
    /// Joins the active node indices with '+'. For example, mask 13 (0b1101) becomes "0+2+3".
    /// </summary>
    public static string GetCustomCoxeterActiveNodeMaskLabel(int activeNodeMask)
    {
        int[] activeNodes = GetCustomCoxeterActiveNodes(activeNodeMask);
        if (activeNodes.Length == 0)
        {
            return "0";
        }

        return string.Join("+", activeNodes);
    }

    public static int PolytopeSliceSourceCount => PolytopeSliceSourceTypes.Length;
    public static int HoneycombLatticeCount => HoneycombLattices.Length;
    public static int HoneycombOriginPresetCount => HoneycombOriginPresets.Length;
    public static int HoneycombNeighborhoodPresetCount => HoneycombNeighborhoodPresetLabels.Length;
    public static int HoneycombSlicePresetCount => HoneycombSlicePresetLabels.Length;

    /// <summary>
    /// Clamps into PolytopeSliceSourceTypes so the label and shape getters can index it directly.
    /// </summary>
    public static int SanitizePolytopeSliceSourceIndex(int sourceIndex)
    {
        return Mathf.Clamp(sourceIndex, 0, PolytopeSliceSourceTypes.Length - 1);
    }

    public static Shape4D.Shape4DType GetPolytopeSliceSourceShape(int sourceIndex)
    {
        return PolytopeSliceSourceTypes[SanitizePolytopeSliceSourceIndex(sourceIndex)];
    }

    /// <summary>
    /// Uses the catalog display name when one exists and is not blank; otherwise the enum name is
    /// shown.
    /// </summary>
    public static string GetPolytopeSliceSourceLabel(int sourceIndex)
    {
        Shape4D.Shape4DType shapeType = GetPolytopeSliceSourceShape(sourceIndex);
        if (Shape4D.ShapeCatalog.TryGetEntry(shapeType, out Shape4D.ShapeCatalogEntry entry) && !string.IsNullOrWhiteSpace(entry.displayName))
        {
            return entry.displayName;
        }

        return shapeType.ToString();
    }

    /// <summary>
    /// Keeps a lattice found in HoneycombLattices and maps anything else to Tesseractic, the
    /// lattice the label switch also uses by default.
    /// </summary>
    public static HoneycombLattice4D SanitizeHoneycombLattice(HoneycombLattice4D lattice)
    {
        for (int i = 0; i < HoneycombLattices.Length; i++)
        {
            if (HoneycombLattices[i] == lattice)
            {
                return lattice;
            }
        }

        return HoneycombLattice4D.Tesseractic;
    }

    /// <summary>
    /// Position of the sanitized lattice in HoneycombLattices, or 0 when it is not found.
    /// </summary>
    public static int GetHoneycombLatticeIndex(HoneycombLattice4D lattice)
    {
        HoneycombLattice4D safeLattice = SanitizeHoneycombLattice(lattice);
        for (int i = 0; i < HoneycombLattices.Length; i++)
        {
            if (HoneycombLattices[i] == safeLattice)
            {
                return i;
            }
        }

        return 0;
    }

    public static HoneycombLattice4D GetHoneycombLattice(int latticeIndex)
    {
        int clampedIndex = Mathf.Clamp(latticeIndex, 0, HoneycombLattices.Length - 1);
        return HoneycombLattices[clampedIndex];
    }

    /// <summary>
    /// Display label per lattice, used as the prefix in the neighbourhood and slice preset labels.
    /// </summary>
    public static string GetHoneycombLatticeLabel(HoneycombLattice4D lattice)
    {
        switch (SanitizeHoneycombLattice(lattice))
        {
            case HoneycombLattice4D.Tesseractic:
                return "Tesseractic";
            case HoneycombLattice4D.SixteenCell:
                return "16-Cell";
            case HoneycombLattice4D.TwentyFourCell:
                return "24-Cell";
            default:
                return "Tesseractic";
        }
    }

    public static int SanitizeHoneycombOriginPresetIndex(int presetIndex)
    {
        return Mathf.Clamp(presetIndex, 0, HoneycombOriginPresets.Length - 1);
    }

    /// <summary>
    /// Returns the origin table entry at the clamped index; its label goes through
    /// GetHoneycombOriginLabel, which clamps each coordinate to -3..3.
    /// </summary>
    public static Vector4Int GetHoneycombOriginPreset(int presetIndex)
    {
        return HoneycombOriginPresets[SanitizeHoneycombOriginPresetIndex(presetIndex)];
    }

    public static string GetHoneycombOriginPresetLabel(int presetIndex)
    {
        return GetHoneycombOriginLabel(GetHoneycombOriginPreset(presetIndex));
    }

    public static int SanitizeHoneycombNeighborhoodPresetIndex(int presetIndex)
    {
        return Mathf.Clamp(presetIndex, 0, HoneycombNeighborhoodPresetLabels.Length - 1);
    }

    /// <summary>
    /// Preset 4 is shown with its own label alone; every other preset is prefixed by the lattice
    /// name, for example "16-Cell " followed by the preset text for SixteenCell.
    /// </summary>
    public static string GetHoneycombNeighborhoodPresetLabel(HoneycombLattice4D lattice, int presetIndex)
    {
        int sanitizedPreset = SanitizeHoneycombNeighborhoodPresetIndex(presetIndex);
        string presetLabel = HoneycombNeighborhoodPresetLabels[sanitizedPreset];
        return sanitizedPreset == 4
            ? presetLabel
            : $"{GetHoneycombLatticeLabel(lattice)} {presetLabel}";
    }

    /// <summary>
    /// Resolves a neighbourhood preset into an origin and per-axis extents. Preset 4 returns false
    /// with origin preset 0 and a uniform extent. Every other preset returns true with a
    /// lattice-specific origin and a preset-shaped extent vector. An extent below 1 is raised to 1
    /// first.
    /// </summary>
    public static bool TryResolveHoneycombNeighborhoodPreset(
        HoneycombLattice4D lattice,
        int presetIndex,
        int extent,
        out Vector4Int origin,
        out Vector4Int axisExtents)
    {
        int sanitizedPreset = SanitizeHoneycombNeighborhoodPresetIndex(presetIndex);
        int sanitizedExtent = Mathf.Max(1, extent);
        HoneycombLattice4D sanitizedLattice = SanitizeHoneycombLattice(lattice);
        if (sanitizedPreset == 4)
        {
            origin = GetHoneycombOriginPreset(0);
            axisExtents = new Vector4Int(sanitizedExtent, sanitizedExtent, sanitizedExtent, sanitizedExtent);
            return false;
        }

        origin = ResolveHoneycombNeighborhoodOrigin(sanitizedLattice, sanitizedPreset);
        axisExtents = ResolveHoneycombNeighborhoodAxisExtents(sanitizedPreset, sanitizedExtent);
        return true;
    }

    public static int SanitizeHoneycombSlicePresetIndex(int presetIndex)
    {
        return Mathf.Clamp(presetIndex, 0, HoneycombSlicePresetLabels.Length - 1);
    }

    /// <summary>
    /// Same labelling rule as the neighbourhood presets: preset 4 stands alone, others get the
    /// lattice prefix.
    /// </summary>
    public static string GetHoneycombSlicePresetLabel(HoneycombLattice4D lattice, int presetIndex)
    {
        int sanitizedPreset = SanitizeHoneycombSlicePresetIndex(presetIndex);
        string presetLabel = HoneycombSlicePresetLabels[sanitizedPreset];
        return sanitizedPreset == 4
            ? presetLabel
            : $"{GetHoneycombLatticeLabel(lattice)} {presetLabel}";
    }

    /// <summary>
    /// Preset 4 returns false with sliceW 0. Other presets return true with the W value listed for
    /// that lattice and preset.
    /// </summary>
    public static bool TryResolveHoneycombSlicePreset(HoneycombLattice4D lattice, int presetIndex, out float sliceW)
    {
        int sanitizedPreset = SanitizeHoneycombSlicePresetIndex(presetIndex);
        if (sanitizedPreset == 4)
        {
            sliceW = 0f;
            return false;
        }

        sliceW = ResolveHoneycombSlicePresetW(
            SanitizeHoneycombLattice(lattice),
            sanitizedPreset);
        return true;
    }

    /// <summary>
    /// Honeycomb origin coordinates are limited to -3..3 on each axis.
    /// </summary>
    public static int SanitizeHoneycombOriginCoordinate(int value)
    {
        return Mathf.Clamp(value, -3, 3);
    }

    public static Vector4Int SanitizeHoneycombOrigin(Vector4Int origin)
    {
        return new Vector4Int(
            SanitizeHoneycombOriginCoordinate(origin.x),
            SanitizeHoneycombOriginCoordinate(origin.y),
            SanitizeHoneycombOriginCoordinate(origin.z),
            SanitizeHoneycombOriginCoordinate(origin.w));
    }

    public static string GetHoneycombOriginLabel(Vector4Int origin)
    {
        Vector4Int sanitizedOrigin = SanitizeHoneycombOrigin(origin);
        return $"({sanitizedOrigin.x},{sanitizedOrigin.y},{sanitizedOrigin.z},{sanitizedOrigin.w})";
    }

    /// <summary>
    /// The extent itself is capped to 1..3, then the value to 1..extent. For example, extent 5 and
    /// value 4 give 3.
    /// </summary>
    public static int SanitizeHoneycombAxisExtent(int value, int extent)
    {
        int sanitizedExtent = Mathf.Clamp(extent, 1, 3);
        return Mathf.Clamp(value, 1, sanitizedExtent);
    }

    public static Vector4Int SanitizeHoneycombAxisExtents(Vector4Int axisExtents, int extent)
    {
        return new Vector4Int(
            SanitizeHoneycombAxisExtent(axisExtents.x, extent),
            SanitizeHoneycombAxisExtent(axisExtents.y, extent),
            SanitizeHoneycombAxisExtent(axisExtents.z, extent),
            SanitizeHoneycombAxisExtent(axisExtents.w, extent));
    }

    /// <summary>
    /// Fixed origin per lattice and preset index. Any index outside 0..3, or an unlisted lattice,
    /// gives the zero origin.
    /// </summary>
    private static Vector4Int ResolveHoneycombNeighborhoodOrigin(HoneycombLattice4D lattice, int presetIndex)
    {
        switch (lattice)
        {
            case HoneycombLattice4D.Tesseractic:
                switch (presetIndex)
                {
                    case 0:
                        return new Vector4Int(0, 0, 0, 0);
                    case 1:
                        return new Vector4Int(1, 0, 0, 0);
                    case 2:
                        return new Vector4Int(1, -1, 0, 0);
                    case 3:
                        return new Vector4Int(2, -1, 1, 0);
                    default:
                        return new Vector4Int(0, 0, 0, 0);
                }

            case HoneycombLattice4D.SixteenCell:
                switch (presetIndex)
                {
                    case 0:
                        return new Vector4Int(0, 0, 0, 0);
                    case 1:
                        return new Vector4Int(1, -1, 0, 0);
                    case 2:
                        return new Vector4Int(2, -1, 1, 0);
                    case 3:
                        return new Vector4Int(-1, 2, 1, 0);
                    default:
                        return new Vector4Int(0, 0, 0, 0);
                }

            case HoneycombLattice4D.TwentyFourCell:
                switch (presetIndex)
                {
                    case 0:
                        return new Vector4Int(0, 0, 0, 0);
                    case 1:
                        return new Vector4Int(1, 0, 0, 0);
                    case 2:
                        return new Vector4Int(-1, 2, 1, 0);
                    case 3:
                        return new Vector4Int(2, -1, 1, 0);
                    default:
                        return new Vector4Int(0, 0, 0, 0);
                }

            default:
                return new Vector4Int(0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Preset 1 shortens y and w by one, preset 2 shortens x and z, and preset 3 keeps only y and z
    /// at full extent. These three are then capped at 3 per axis by SanitizeHoneycombAxisExtents.
    /// Presets 0 and default are not capped: extent 5 gives (5,5,5,5) under preset 0, but under
    /// preset 1 the vector (5,4,5,4) becomes (3,3,3,3).
    /// </summary>
    private static Vector4Int ResolveHoneycombNeighborhoodAxisExtents(int presetIndex, int extent)
    {
        int sanitizedExtent = Mathf.Max(1, extent);
        switch (presetIndex)
        {
            case 0:
                return new Vector4Int(sanitizedExtent, sanitizedExtent, sanitizedExtent, sanitizedExtent);
            case 1:
                return SanitizeHoneycombAxisExtents(
                    new Vector4Int(sanitizedExtent, Mathf.Max(1, sanitizedExtent - 1), sanitizedExtent, Mathf.Max(1, sanitizedExtent - 1)),
                    sanitizedExtent);
            case 2:
                return SanitizeHoneycombAxisExtents(
                    new Vector4Int(Mathf.Max(1, sanitizedExtent - 1), sanitizedExtent, Mathf.Max(1, sanitizedExtent - 1), sanitizedExtent),
                    sanitizedExtent);
            case 3:
                return SanitizeHoneycombAxisExtents(
                    new Vector4Int(1, sanitizedExtent, sanitizedExtent, 1),
                    sanitizedExtent);
            default:
                return new Vector4Int(sanitizedExtent, sanitizedExtent, sanitizedExtent, sanitizedExtent);
        }
    }

    /// <summary>
    /// Slice W offset per lattice and preset. Presets 0 and 2 give the same values on every lattice
    /// (0 and 0.04), preset 1 differs per lattice, and preset 3 returns one of the class's named
    /// constants instead of a literal.
    /// </summary>
    private static float ResolveHoneycombSlicePresetW(HoneycombLattice4D lattice, int presetIndex)
    {
        switch (lattice)
        {
            case HoneycombLattice4D.Tesseractic:
                switch (presetIndex)
                {
                    case 0:
                        return 0f;
                    case 1:
                        return 0.12f;
                    case 2:
                        return 0.04f;
                    case 3:
                        return MaxSweepTubeRadius;
                    default:
                        return 0f;
                }

            case HoneycombLattice4D.SixteenCell:
                switch (presetIndex)
                {
                    case 0:
                        return 0f;
                    case 1:
                        return 0.08f;
                    case 2:
                        return 0.04f;
                    case 3:
                        return MaxHalfspaceSkew;
                    default:
                        return 0f;
                }

            case HoneycombLattice4D.TwentyFourCell:
                switch (presetIndex)
                {
                    case 0:
                        return 0f;
                    case 1:
                        return 0.06f;
                    case 2:
                        return 0.04f;
                    case 3:
                        return DefaultSweepTubeRadius;
                    default:
                        return 0f;
                }

            default:
                return 0f;
        }
    }

    /// <summary>
    /// Lists the shape types for which the fixed-W slice controls apply: the SDF, polytope, custom-
    /// and general-Coxeter Wythoff slice families, the honeycomb local window slice, and Custom.
    /// </summary>
    public static bool SupportsFixedWSliceControls(Shape4D.Shape4DType shapeType)
    {
        return IsSdfSliceShape(shapeType) ||
               IsPolytopeSliceShape(shapeType) ||
               IsCustomCoxeterWythoffSliceShape(shapeType) ||
               IsGeneralCoxeterWythoffPreviewSliceShape(shapeType) ||
               shapeType == Shape4D.Shape4DType.HoneycombLocalWindowSlice4D ||
               shapeType == Shape4D.Shape4DType.Custom;
    }

    public static bool IsCustomZonotopeAuthoringShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.Zonotope4D;
    }

    public static bool IsCustomSweepTubeAuthoringShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.SweepTube4D;
    }

    public static bool IsCustomHalfspaceAuthoringShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.HalfspaceIntersection4D;
    }

    public static bool IsCustomConvexHullAuthoringShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.ConvexHull4D;
    }

    /// <summary>
    /// The three custom polyhedral variants (prism, cone, suspension) share one authoring path,
    /// while the predicates above each match a single type.
    /// </summary>
    public static bool IsCustomPolyhedralAuthoringShape(Shape4D.Shape4DType shapeType)
    {
        return shapeType == Shape4D.Shape4DType.CustomPolyhedralPrism4D ||
               shapeType == Shape4D.Shape4DType.CustomPolyhedralCone4D ||
               shapeType == Shape4D.Shape4DType.CustomPolyhedralSuspension4D;
    }

    /// <summary>
    /// Zonotope generator count is limited to 4..6.
    /// </summary>
    public static int SanitizeZonotopeGeneratorCount(int count)
    {
        return Mathf.Clamp(count, 4, 6);
    }

    public static float SanitizeZonotopeSpread(float spread)
    {
        return Mathf.Clamp(spread, 0.72f, 1.36f);
    }

    public static float SanitizeZonotopeWShear(float shear)
    {
        return Mathf.Clamp(shear, MinZonotopeWShear, MaxZonotopeWShear);
    }

    public static string GetZonotopeGeneratorCountLabel(int count)
    {
        return SanitizeZonotopeGeneratorCount(count).ToString();
    }

    /// <summary>
    /// Labels show the clamped value to two decimals; float.ToString with a format string uses the
    /// current culture's decimal separator.
    /// </summary>
    public static string GetZonotopeSpreadLabel(float spread)
    {
        return SanitizeZonotopeSpread(spread).ToString("0.00");
    }

    public static string GetZonotopeWShearLabel(float shear)
    {
        return SanitizeZonotopeWShear(shear).ToString("0.00");
    }

    public static int SweepTubePathPresetCount => SweepTubePathPresetLabels.Length;

    /// <summary>
    /// Max(0, …) keeps the upper bound at zero or more, so the clamp range stays valid even for an
    /// empty label table.
    /// </summary>
    public static int SanitizeSweepTubePathPresetIndex(int index)
    {
        return Mathf.Clamp(index, 0, Mathf.Max(0, SweepTubePathPresetLabels.Length - 1));
    }

    public static int SanitizeSweepTubePathSegments(int segments)
    {
        return Mathf.Clamp(segments, MinSweepTubePathSegments, MaxSweepTubePathSegments);
    }

    /// <summary>
    /// Radial segments have a fixed lower bound of 6, while the upper bound comes from
    /// MaxSweepTubeRadialSegments.
    /// </summary>
    public static int SanitizeSweepTubeRadialSegments(int segments)
    {
        return Mathf.Clamp(segments, 6, MaxSweepTubeRadialSegments);
    }

    public static float SanitizeSweepTubeRadius(float radius)
    {
        return Mathf.Clamp(radius, MinSweepTubeRadius, MaxSweepTubeRadius);
    }

    public static float SanitizeSweepTubeWWarp(float warp)
    {
        return Mathf.Clamp(warp, MinSweepTubeWWarp, MaxSweepTubeWWarp);
    }

    public static string GetSweepTubePathPresetLabel(int index)
    {
        return SweepTubePathPresetLabels[SanitizeSweepTubePathPresetIndex(index)];
    }

    public static string GetSweepTubePathSegmentsLabel(int segments)
    {
        return SanitizeSweepTubePathSegments(segments).ToString();
    }

    public static string GetSweepTubeRadialSegmentsLabel(int segments)
    {
        return SanitizeSweepTubeRadialSegments(segments).ToString();
    }

    public static string GetSweepTubeRadiusLabel(float radius)
    {
        return SanitizeSweepTubeRadius(radius).ToString("0.00");
    }

    public static string GetSweepTubeWWarpLabel(float warp)
    {
        return SanitizeSweepTubeWWarp(warp).ToString("0.00");
    }

    public static int HalfspaceFamilyCount => HalfspaceFamilyLabels.Length;

    /// <summary>
    /// Clamps a family index into HalfspaceFamilyLabels, using the same zero-floored upper bound as
    /// the sweep-tube preset index.
    /// </summary>
    public static int SanitizeHalfspaceFamilyIndex(int index)
    {
        return Mathf.Clamp(index, 0, Mathf.Max(0, HalfspaceFamilyLabels.Length - 1));
    }

    /// <summary>
    /// Halfspace offsets are clamped between MinHalfspaceOffset and MaxHalfspaceOffset.
    /// </summary>
    public static float SanitizeHalfspaceOffset(float offset)
    {
        return Mathf.Clamp(offset, MinHalfspaceOffset, MaxHalfspaceOffset);
    }
}
