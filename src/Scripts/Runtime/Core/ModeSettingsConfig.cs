/*
 * An editor-created asset that maps the explore, manipulate, dice, auto-rotate and highlight modes
 * to number-row keys 1 to 5.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ModeSettingsConfig", menuName = "4D Shapes/Config/Mode Settings")]
public class ModeSettingsConfig : ScriptableObject
{
    public KeyCode exploreKey = KeyCode.Alpha1;
    public KeyCode manipulateKey = KeyCode.Alpha2;
    public KeyCode diceKey = KeyCode.Alpha3;
    public KeyCode autoRotateKey = KeyCode.Alpha4;
    public KeyCode highlightKey = KeyCode.Alpha5;
}
