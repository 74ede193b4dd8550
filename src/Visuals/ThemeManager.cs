/*
 * Swaps the shared material of tagged scene renderers to a chosen theme material or to a
 * high-contrast material, caching each renderer's earlier material the first time it is changed so
 * it can be put back. ApplyTheme and SetHighContrast both take renderers from GetManagedRenderers
 * and skip those carrying VisualOverrideExempt or tagged anything other than Geometry, Themed or
 * Untagged. Switching high contrast off restores the cache, empties it, then reapplies the last
 * chosen theme.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ThemeManager : MonoBehaviour
{
    [Header("Color Themes")]
    public Material[] colorThemes;
    public Material highContrastTheme;
    public bool highContrastEnabled = false;

    public bool autoDiscoverRenderers = true;
    public List<Renderer> managedRenderers = new List<Renderer>();

    /// <summary>
    /// Holds each renderer's material from before its first change here; later changes never
    /// overwrite an entry, so it keeps that first material until cleared.
    /// </summary>
    private Dictionary<Renderer, Material> originalMaterials = new Dictionary<Renderer, Material>();
    /// <summary>
    /// -1 means no theme has been applied yet, so turning high contrast off has nothing to reapply.
    /// </summary>
    private int currentThemeIndex = -1;

    public void ApplyTheme(int index)
    {
        if (index < 0 || index >= colorThemes.Length)
        {
            Debug.LogWarning("ThemeManager: Invalid theme index.");
            return;
        }

        Material theme = colorThemes[index];
        if (theme == null)
        {
            Debug.LogWarning("ThemeManager: Theme material is null.");
            return;
        }

        // Recorded before the loop so that SetHighContrast(false) can reapply this theme
        // afterwards.
        currentThemeIndex = index;

        int changedCount = 0;

        foreach (Renderer renderer in GetManagedRenderers())
        {
            if (renderer == null)
                continue;

            if (renderer.GetComponent<VisualOverrideExempt>() != null)
                continue;

            // Only themed objects should change automatically.
            // Story text, narration markers, and other readable overlay content
            // should keep their original authored appearance.
            if (!renderer.gameObject.CompareTag("Geometry") &&
                !renderer.gameObject.CompareTag("Themed") &&
                !renderer.gameObject.CompareTag("Untagged"))
            {
                continue;
            }

            // Example: applying theme 0 and then theme 1 leaves the cache holding the material
            // from before theme 0, so a restore returns to that material, not to theme 0.
            if (!originalMaterials.ContainsKey(renderer))
            {
                originalMaterials[renderer] = renderer.sharedMaterial;
            }

            // Assigning sharedMaterial gives every changed renderer the same material asset rather
            // than a per-renderer instance.
            renderer.sharedMaterial = theme;
            changedCount++;
        }

        Debug.Log($"ThemeManager: Applied theme {index} to {changedCount} objects.");
    }

    public void SetHighContrast(bool enabled)
    {
        // The earlier value separates a real switch-off from a repeated false call, which changes
        // nothing.
        bool wasEnabled = highContrastEnabled;
        highContrastEnabled = enabled;

        if (!enabled)
        {
            if (wasEnabled)
            {
                // Restoring and then clearing lets the following ApplyTheme cache the restored
                // materials afresh.
                RestoreOriginalMaterials();
                originalMaterials.Clear();
                if (currentThemeIndex >= 0)
                    ApplyTheme(currentThemeIndex);
            }
            return;
        }

        if (highContrastTheme == null)
        {
            Debug.LogWarning("ThemeManager: highContrastTheme is not assigned.");
            return;
        }

        int changedCount = 0;

        foreach (Renderer renderer in GetManagedRenderers())
        {
            if (renderer == null)
                continue;

            if (renderer.GetComponent<VisualOverrideExempt>() != null)
                continue;

            if (!renderer.gameObject.CompareTag("Geometry") &&
                !renderer.gameObject.CompareTag("Themed") &&
                !renderer.gameObject.CompareTag("Untagged"))
            {
                continue;
            }

            if (!originalMaterials.ContainsKey(renderer))
            {
                originalMaterials[renderer] = renderer.sharedMaterial;
            }

            renderer.sharedMaterial = highContrastTheme;
            changedCount++;
        }

        Debug.Log($"ThemeManager: Applied high contrast theme to {changedCount} objects.");
    }

    public void RestoreOriginalMaterials()
    {
        int restoredCount = 0;

        foreach (var pair in originalMaterials)
        {
            // Destroyed renderers compare equal to null in Unity, so they are skipped but stay in
            // the dictionary.
            if (pair.Key != null)
            {
                pair.Key.sharedMaterial = pair.Value;
                restoredCount++;
            }
        }

        Debug.Log($"ThemeManager: Restored {restoredCount} original materials.");
    }

    /// <summary>
    /// Clearing without restoring makes the current materials the baseline for the next restore.
    /// </summary>
    public void ClearOriginalCache()
    {
        originalMaterials.Clear();
        Debug.Log("ThemeManager: Cleared material restore cache.");
    }

    [ContextMenu("Refresh Managed Renderers")]
    public void RefreshManagedRenderers()
    {
        // The rescan replaces the whole list, so any hand-assigned entries are lost.
        managedRenderers = Object.FindObjectsOfType<Renderer>()
            .Where(r =>
                r != null &&
                (r.gameObject.CompareTag("Geometry") ||
                 r.gameObject.CompareTag("Themed") ||
                 r.gameObject.CompareTag("Untagged")))
            .ToList();
    }

    /// <summary>
    /// Being an iterator, the refresh or pruning runs only when enumeration starts.
    /// </summary>
    private IEnumerable<Renderer> GetManagedRenderers()
    {
        if (autoDiscoverRenderers)
        {
            RefreshManagedRenderers();
        }
        else if (managedRenderers != null)
        {
            // Prunes destroyed entries from the serialized list in place.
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
}
