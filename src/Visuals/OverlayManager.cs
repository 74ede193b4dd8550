using System.Collections.Generic;
using UnityEngine;

public class OverlayManager : MonoBehaviour
{
    [Header("Overlay Layers")]
    public List<GameObject> overlayLayers = new(); // Optional: multiple layers (slice planes, projection rings, etc.)

    /// <summary>
    /// Hook this to a UI Toggle, VR Button, etc.
    /// </summary>
    public void SetOverlayActive(bool isActive)
    {
        if (overlayLayers.Count == 0)
        {
            Debug.LogWarning("OverlayManager: No overlay layers assigned.");
            return;
        }

        foreach (GameObject overlay in overlayLayers)
        {
            if (overlay != null)
            {
                overlay.SetActive(isActive);
                Debug.Log($"OverlayManager: {(isActive ? "Enabled" : "Disabled")} overlay: {overlay.name}");
            }
        }
    }

    /// <summary>
    /// Returns true if any overlay is active.
    /// </summary>
    public bool IsOverlayActive()
    {
        foreach (var overlay in overlayLayers)
        {
            if (overlay != null && overlay.activeSelf)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Adds a new overlay layer at runtime.
    /// </summary>
    public void RegisterOverlay(GameObject newOverlay)
    {
        if (newOverlay != null && !overlayLayers.Contains(newOverlay))
        {
            overlayLayers.Add(newOverlay);
        }
    }

    /// <summary>
    /// Removes all overlays from the manager.
    /// </summary>
    public void ClearOverlays()
    {
        overlayLayers.Clear();
    }
}
