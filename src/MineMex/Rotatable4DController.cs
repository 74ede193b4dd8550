/*
 * Keeps a running 4D rotation matrix for a Rotatable4DObject, pushes each updated matrix to that
 * target and raises RotationChanged. Plane rotations are built with Quaternion4D and
 * premultiplied, so each new turn is applied after all earlier ones. The chosen plane persists in
 * axisA and axisB between calls, starting as axes 0 and 1.
 */
using System;
using UnityEngine;

public class Rotatable4DController : MonoBehaviour, IRotatable4D
{
    public Rotatable4DObject rotatableTarget;
    public float rotationSpeed = 1f;
    public float projectionDistance = 4f;

    private int axisA;
    private int axisB = 1;
    private Matrix4x4 accumulatedRotation = Matrix4x4.identity;

    public Matrix4x4 CurrentRotation => accumulatedRotation;

    public event Action<Matrix4x4> RotationChanged;
    public event Action<Vector2Int, float> PlaneRotationApplied;

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor; it fills the target
    /// from the same GameObject.
    /// </summary>
    private void Reset()
    {
        if (rotatableTarget == null)
            rotatableTarget = GetComponent<Rotatable4DObject>();
    }

    public void SetRotationPlane(int a, int b)
    {
        if (!IsValidAxis(a) || !IsValidAxis(b) || a == b)
        {
            Debug.LogWarning($"Invalid rotation plane ({a}, {b}). Expected two distinct axes in [0..3].");
            return;
        }

        axisA = a;
        axisB = b;
    }

    /// <summary>
    /// If SetRotationPlane rejects the plane, the previously stored axes are used for both the
    /// rotation and the event.
    /// </summary>
    public void ApplyRotation(Vector2Int plane, float angle)
    {
        SetRotationPlane(plane.x, plane.y);
        Quaternion4D rotation = Quaternion4D.FromPlaneAngle(axisA, axisB, angle);
        ApplyRotation(rotation.ToMatrix());
        PlaneRotationApplied?.Invoke(new Vector2Int(axisA, axisB), angle);
    }

    public void ApplyRotation(Matrix4x4 matrix)
    {
        // Without a target the method returns before changing accumulatedRotation, so nothing is
        // stored and no event fires.
        if (rotatableTarget == null)
            return;

        accumulatedRotation = matrix * accumulatedRotation;
        rotatableTarget.ApplyRotation(accumulatedRotation);
        RotationChanged?.Invoke(accumulatedRotation);
    }

    /// <summary>
    /// Unlike ApplyRotation, this stores the matrix even when there is no target; passing notify as
    /// false updates without raising RotationChanged.
    /// </summary>
    public void SetRotation(Matrix4x4 rotation, bool notify = true)
    {
        accumulatedRotation = rotation;
        if (rotatableTarget != null)
            rotatableTarget.ApplyRotation(accumulatedRotation);

        if (notify)
            RotationChanged?.Invoke(accumulatedRotation);
    }

    public void ResetRotation()
    {
        SetRotation(Matrix4x4.identity, true);
    }

    private bool IsValidAxis(int axis)
    {
        return axis >= 0 && axis < 4;
    }

    /// <summary>
    /// Clamps inspector edits: speed to zero or more, distance to at least 0.01.
    /// </summary>
    private void OnValidate()
    {
        if (rotationSpeed < 0f)
            rotationSpeed = 0f;

        if (projectionDistance < 0.01f)
            projectionDistance = 0.01f;
    }
}
