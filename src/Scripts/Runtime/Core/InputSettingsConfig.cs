/*
 * An editor-created input asset: rotation speed in radians per second, a direction flip, and an
 * optional hold key (left Shift by default).
 */
using UnityEngine;

[CreateAssetMenu(fileName = "InputSettingsConfig", menuName = "4D Shapes/Config/Input Settings")]
public class InputSettingsConfig : ScriptableObject
{
    public float radiansPerSecond = 1.5f;
    public bool invertDirection;
    public bool requireHoldModifier;
    public KeyCode holdModifier = KeyCode.LeftShift;
}
