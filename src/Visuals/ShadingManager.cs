/*
 * Swaps the materials of scene renderers between a smooth and a flat override material, and can
 * put the authored materials back. SetShadingEnabled picks the mode. ApplyMaterialOverride gets
 * renderers through GetManagedRenderers and filters them with IsShadingCandidate. Before
 * overwriting a renderer's materials, it records that renderer's first material array in
 * originalMaterials, and RestoreOriginalMaterials writes those arrays back. Every entry point
 * first calls PruneMaterialCache, so destroyed renderers are dropped from the cache.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ShadingManager : MonoBehaviour
{
    [Header("Shading Profiles")]
    public Material flatShadingMaterial;
    public Material smoothShadingMaterial;
    public bool disabledUsesFlatMaterial = false;

    [Header("Renderer Discovery")]
    public bool autoDiscoverRenderers = true;
    public List<Renderer> managedRenderers = new List<Renderer>();

    /// <summary>
    /// Baseline arrays keyed by renderer are recorded only on a renderer's first override.
    /// Switching from smooth to flat and back therefore still restores the authored materials, not
    /// the previous override.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> originalMaterials = new Dictionary<Renderer, Material[]>();

    /// <summary>
    /// Mode flag read by ToggleShading and IsSmoothShading. SetShadingEnabled sets it first, before
    /// any material check.
    /// </summary>
    private bool usingSmooth = false;

    /// <summary>
    /// Swaps the object's material between flat and smooth shader profiles.
    /// Supports both multi-material and preserved baseline material restore.
    /// </summary>
    /// <param name="smooth">True = smooth shading, false = flat shading or baseline restore</param>
    public void SetShadingEnabled(bool smooth)
    {
        usingSmooth = smooth;

        PruneMaterialCache();

        if (smooth)
        {
            if (smoothShadingMaterial == null)
            {
                Debug.LogWarning("ShadingManager: smoothShadingMaterial is not assigned.");
                return;
            }

            ApplyMaterialOverride(smoothShadingMaterial);
            Debug.Log("Shading mode set to: Smooth");
        }
        else
        {
            // Turning smoothing off applies the flat material only when disabledUsesFlatMaterial
            // is set and a flat material exists. Otherwise the recorded originals are restored and
            // the cache is cleared, so the next override records whatever materials the renderers
            // carry at that time.
            if (disabledUsesFlatMaterial && flatShadingMaterial != null)
            {
                ApplyMaterialOverride(flatShadingMaterial);
                Debug.Log("Shading mode set to: Flat");
                return;
            }

            RestoreOriginalMaterials(clearCache: true);
            Debug.Log("Shading mode set to: Original");
        }
    }

    public void ToggleShading()
    {
        SetShadingEnabled(!usingSmooth);
    }

    public void ToggleShading(bool smooth)
    {
        SetShadingEnabled(smooth);
    }

    public bool IsSmoothShading() => usingSmooth;

    [ContextMenu("Refresh Managed Renderers")]
    public void RefreshManagedRenderers()
    {
        managedRenderers = Object.FindObjectsOfType<Renderer>()
            .Where(r => r != null)
            .ToList();
    }

    /// <summary>
    /// With clearCache false the baselines stay recorded, so a later override keeps the first-seen
    /// materials instead of recapturing an override.
    /// </summary>
    public void RestoreOriginalMaterials(bool clearCache = false)
    {
        PruneMaterialCache();

        int restoredCount = 0;
        foreach (var pair in originalMaterials)
        {
            if (pair.Key == null)
                continue;

            pair.Key.sharedMaterials = pair.Value;
            restoredCount++;
        }

        if (clearCache)
        {
            originalMaterials.Clear();
        }

        Debug.Log($"ShadingManager: Restored {restoredCount} original materials.");
    }

    private void ApplyMaterialOverride(Material overrideMaterial)
    {
        PruneMaterialCache();

        int changedCount = 0;

        foreach (Renderer renderer in GetManagedRenderers())
        {
            if (!IsShadingCandidate(renderer))
                continue;

            if (!originalMaterials.ContainsKey(renderer))
            {
                originalMaterials[renderer] = renderer.sharedMaterials;
            }

            // A renderer with three slots ends up with a three-entry array holding
            // overrideMaterial in each entry. A renderer with no slots is skipped, but its empty
            // baseline stays recorded.
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
                continue;

            Material[] newMaterials = new Material[materials.Length];

            // Apply the same override to all slots.
            // This avoids hard-coded slot assumptions and supports both
            // single-material and authored multi-material objects.
            for (int i = 0; i < newMaterials.Length; i++)
            {
                newMaterials[i] = overrideMaterial;
            }

            renderer.sharedMaterials = newMaterials;
            changedCount++;
        }

        Debug.Log($"ShadingManager: Applied material override to {changedCount} objects.");
    }

    private void PruneMaterialCache()
    {
        if (originalMaterials.Count == 0)
            return;

        // Destroyed Unity objects compare equal to null, so their keys are gathered first and
        // removed after the loop, because a Dictionary cannot be changed while it is being
        // enumerated. The list is allocated only when something needs removing.
        List<Renderer> toRemove = null;

        foreach (var pair in originalMaterials)
        {
            if (pair.Key == null)
            {
                toRemove ??= new List<Renderer>();
                toRemove.Add(pair.Key);
            }
        }

        if (toRemove == null)
            return;

        for (int i = 0; i < toRemove.Count; i++)
        {
            originalMaterials.Remove(toRemove[i]);
        }
    }

    private IEnumerable<Renderer> GetManagedRenderers()
    {
        // With auto discovery on, managedRenderers is replaced by a fresh scene scan on every
        // override, discarding any hand-assigned list. Otherwise the assigned list is kept and
        // only destroyed entries are removed.
        if (autoDiscoverRenderers)
        {
            RefreshManagedRenderers();
        }
        else if (managedRenderers != null)
        {
            managedRenderers.RemoveAll(r => r == null);
        }

        if (managedRenderers == null)
            yield break;

        foreach (Renderer renderer in managedRenderers)
        {
            if (renderer != null)
                yield return renderer;
        }
    }

    /// <summary>
    /// Accepts only MeshRenderers that have a MeshFilter, and SkinnedMeshRenderers, that sit
    /// outside any Canvas and lack a VisualOverrideExempt component. Any other renderer type, such
    /// as a SpriteRenderer, falls through to false.
    /// </summary>
    private static bool IsShadingCandidate(Renderer renderer)
    {
        if (renderer == null)
            return false;

        if (renderer.GetComponent<VisualOverrideExempt>() != null)
            return false;

        // Do not override non-mesh render types here.
        if (renderer is LineRenderer ||
            renderer is TrailRenderer ||
            renderer is ParticleSystemRenderer)
            return false;

        // Do not override UI materials.
        if (renderer.GetComponentInParent<Canvas>() != null)
            return false;

        // For MeshRenderer, prefer shared meshes with a MeshFilter.
        if (renderer is MeshRenderer)
        {
            return renderer.GetComponent<MeshFilter>() != null;
        }

        // SkinnedMeshRenderer is allowed for shading override.
        return renderer is SkinnedMeshRenderer;
    }
}
