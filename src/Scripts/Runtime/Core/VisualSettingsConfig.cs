/*
 * An editor-created asset of startup visual options: high contrast off, theme 0 and smooth shading
 * on by default.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "VisualSettingsConfig", menuName = "4D Shapes/Config/Visual Settings")]
public class VisualSettingsConfig : ScriptableObject
{
    public bool enableHighContrastOnStart;
    public int initialThemeIndex;
    public bool smoothShading = true;
}
