using UnityEngine;

/// <summary>
/// Marks a renderer as intentionally excluded from centralized visual
/// overrides such as global shading or blanket theme application.
/// </summary>
public class VisualOverrideExempt : MonoBehaviour
{
    [Tooltip("Optional note for debugging why this renderer is excluded.")]
    public string reason = "Keep authored visual style";
}
