/*
 * Component that only holds a color wheel control reference, assignable in the Unity Inspector.
 */
using UnityEngine;

public class VrColorWheelHitProxy : MonoBehaviour
{
    public VrColorWheelControl target;
}
