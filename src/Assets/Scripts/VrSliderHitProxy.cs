/*
 * Component that only holds a UI Slider reference, assignable in the Unity Inspector.
 */
using UnityEngine;
using UnityEngine.UI;

public class VrSliderHitProxy : MonoBehaviour
{
    public Slider target;
}
