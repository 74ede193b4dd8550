/*
 * Keeps the camera orbiting a target at a yaw, pitch and distance driven by the mouse: the scroll
 * wheel zooms and holding the rotate button drags the angles, unless the pointer is over UI.
 * LateUpdate reads input first, then ApplyOrbitTransform places the camera, easing its position
 * with SmoothDamp when smoothing is on. SnapToTarget jumps straight there and clears the damping
 * velocity.
 */
using UnityEngine;

public class OrbitCameraController : MonoBehaviour
{
    [Header("Target")]
    public Transform target;

    [Header("Orbit")]
    public float yaw = 35f;
    public float pitch = 20f;
    public float rotateSensitivity = 180f;
    public Vector2 pitchLimits = new Vector2(-80f, 80f);
    public int rotateMouseButton = 1; // Right mouse button

    [Header("Zoom")]
    public float distance = 6f;
    public float minDistance = 0.45f;
    public float maxDistance = 20f;
    public float zoomSensitivity = 2.5f;
    public bool ignoreInputWhenPointerOverUi = true;

    [Header("Smoothing")]
    public bool smoothMotion = true;
    public float smoothTime = 0.08f;

    private Vector3 velocity;

    private void Start()
    {
        SnapToTarget();
    }

    private void Reset()
    {
        if (target == null)
        {
            // When the component is reset in the editor with no target set, it picks a
            // Rotatable4DObject found in the scene.
            Rotatable4DObject rotatable = FindObjectOfType<Rotatable4DObject>();
            if (rotatable != null)
            {
                target = rotatable.transform;
            }
        }
    }

    private void LateUpdate()
    {
        if (target == null)
        {
            return;
        }

        bool blocked = ignoreInputWhenPointerOverUi && UiPointerGuard.IsPointerOverUi();
        if (!blocked)
        {
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (!Mathf.Approximately(scroll, 0f))
            {
                // Scrolling up gives a positive axis value and shortens the distance, for example
                // 6 - 0.1 * 2.5 = 5.75, which is then clamped to the min/max range.
                distance = Mathf.Clamp(distance - scroll * zoomSensitivity, minDistance, maxDistance);
            }

            if (Input.GetMouseButton(rotateMouseButton))
            {
                // Unscaled time keeps orbiting responsive while timeScale is 0. Pitch subtracts
                // Mouse Y, so moving the mouse up lowers the pitch.
                yaw += Input.GetAxis("Mouse X") * rotateSensitivity * Time.unscaledDeltaTime;
                pitch -= Input.GetAxis("Mouse Y") * rotateSensitivity * Time.unscaledDeltaTime;
                pitch = Mathf.Clamp(pitch, pitchLimits.x, pitchLimits.y);
            }
        }

        ApplyOrbitTransform(smoothMotion);
    }

    public void SnapToTarget()
    {
        ApplyOrbitTransform(false);
        velocity = Vector3.zero;
    }

    private void ApplyOrbitTransform(bool smooth)
    {
        if (target == null)
        {
            return;
        }

        Quaternion orbitRotation = Quaternion.Euler(pitch, yaw, 0f);
        // The camera sits distance units back along the rotated -Z axis. With pitch 0, yaw 0 and
        // distance 6 it is at target + (0, 0, -6), and the same rotation then faces the target.
        // Only position is smoothed; rotation is set directly.
        Vector3 desiredPosition = target.position + orbitRotation * new Vector3(0f, 0f, -distance);

        transform.position = smooth
            ? Vector3.SmoothDamp(transform.position, desiredPosition, ref velocity, smoothTime)
            : desiredPosition;

        transform.rotation = orbitRotation;
    }

    private void OnValidate()
    {
        // Keeps Inspector edits consistent: min is at least 0.1, max is at least min, and distance
        // stays inside that range.
        if (minDistance < 0.1f)
        {
            minDistance = 0.1f;
        }

        if (maxDistance < minDistance)
        {
            maxDistance = minDistance;
        }

        distance = Mathf.Clamp(distance, minDistance, maxDistance);

        if (smoothTime < 0f)
        {
            smoothTime = 0f;
        }
    }
}
