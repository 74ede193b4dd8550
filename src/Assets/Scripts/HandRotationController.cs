/*
 * Lets each hand pick vertices of a projected 4D shape and then spin the shape by circling the
 * hand around it. Every frame Update resolves the target controller, bails out and clears both
 * selections when the shape is not interactable, a menu blocks the scene or a text field has
 * focus, and otherwise reads select input from keys or XR controllers. Press edges drive a
 * per-hand anchor/partner state machine whose two picked vertices define a rotation plane, and
 * while select is held the hand's angular motion around the shape becomes a clamped rotation in
 * that plane. The two SelectionState objects and a dirty flag feed the vertex highlighting, which
 * is rebuilt only when a selection or the target changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

/// <summary>
/// Update's order matters: selection changes are settled before the orbit delta is read, so a press
/// that re-anchors or clears a hand yields no rotation that same frame.
/// </summary>
public class HandRotationController : MonoBehaviour
{
    /// <summary>
    /// Capacity of the non-allocating collider raycast; hits past this count are dropped by
    /// Physics.RaycastNonAlloc.
    /// </summary>
    private const int VertexRaycastBufferSize = 256;

    [Header("Rotation Target")]
    public Rotatable4DController targetRotator;
    /// <summary>
    /// When true, EnsureTargetRotator replaces targetRotator with the geometry manager's current
    /// input controller each frame.
    /// </summary>
    public bool autoResolveTargetFromGeometryManager = true;

    public GeometryManager geometryManager;
    public Camera referenceCamera;

    [Header("Tracked Hands")]
    public Transform leftHand;
    public Transform rightHand;
    /// <summary>
    /// Optional select origins; when set they are used instead of the hand transforms for picking
    /// and orbiting.
    /// </summary>
    public Transform leftSelectTransform;
    public Transform rightSelectTransform;

    [Header("XR")]
    public XRRuntimeBootstrap xrBootstrap;
    public VrHapticsRouter hapticsRouter;
    public bool enableXrSelectInput = true;
    /// <summary>
    /// Each allow flag enables one XR input source, and ReadSelectHeld reports held if any enabled
    /// source is active.
    /// </summary>
    public bool allowTriggerForXrSelect;
    public bool allowGripForXrSelect;
    public bool allowPrimaryButtonForXrSelect = true;
    /// <summary>
    /// Minimum spacing between device re-queries; EnsureDevices and OnValidate both raise it to 0.2
    /// seconds.
    /// </summary>
    public float deviceRefreshIntervalSeconds = 0.5f;
    public float xrSelectThreshold = 0.75f;
    public KeyCode selectLeftKey;
    public KeyCode selectRightKey;

    [Header("Vertex Rotation")]
    public float detectionRadius = 0.2f;
    public bool preferRaySelectionForXrControllers = true;
    public bool preferColliderRaycastForXrControllers = true;
    /// <summary>
    /// Ray length for both ray pick modes; raised to at least 0.25 where used.
    /// </summary>
    public float xrRaySelectionDistance = 4.5f;
    public float xrRayCaptureRadius = 0.12f;
    public float continuousRotationMultiplier = 1f;
    public float maxRotationRadiansPerFrame = 0.16f;
    /// <summary>
    /// Hand offsets shorter than this, measured in the camera plane, are too close to the shape's
    /// centre to give a stable angle and produce no rotation.
    /// </summary>
    public float minimumOrbitMagnitude = 0.05f;

    [Header("Auto Rotate")]
    public bool stopAutoRotateOnManualRotation = true;
    /// <summary>
    /// Only consulted when stopAutoRotateOnManualRotation is false, since stopping takes
    /// precedence.
    /// </summary>
    public bool pauseAutoRotateOnManualRotation;

    [Header("Vertex Guidance")]
    public Color leftAnchorColor = new Color(0.18f, 0.78f, 1f, 1f);
    public Color leftPartnerColor = new Color(0.1f, 0.45f, 1f, 1f);
    public Color rightAnchorColor = new Color(1f, 0.68f, 0.18f, 1f);
    public Color rightPartnerColor = new Color(1f, 0.32f, 0.14f, 1f);
    /// <summary>
    /// Tint for vertices that would form a valid plane with the current anchor but are not yet
    /// picked.
    /// </summary>
    public Color pendingPartnerColor = new Color(0.76f, 0.76f, 0.8f, 1f);
    public Color dimmedVertexColor = new Color(0.2f, 0.2f, 0.22f, 0.92f);
    public float selectedVertexScaleMultiplier = 1.35f;
    public float compatibleVertexScaleMultiplier = 1.12f;
    public float dimmedVertexScaleMultiplier = 0.88f;

    /// <summary>
    /// One selection per hand; both are read when highlights are built, so either hand's change
    /// marks the guidance dirty.
    /// </summary>
    private readonly SelectionState leftState = new SelectionState();
    private readonly SelectionState rightState = new SelectionState();
    private readonly RaycastHit[] vertexRaycastHits = new RaycastHit[VertexRaycastBufferSize];
    /// <summary>
    /// Per-vertex visuals handed to the target, resized to its VertexVisualCount; the priority
    /// array runs parallel to it so stronger states win over weaker ones.
    /// </summary>
    private Rotatable4DObject.VertexVisualState[] vertexVisualBuffer = Array.Empty<Rotatable4DObject.VertexVisualState>();
    private int[] vertexVisualPriorityBuffer = Array.Empty<int>();
    /// <summary>
    /// Starts true so the first UpdateVertexGuidance with a target writes its visuals.
    /// </summary>
    private bool vertexGuidanceDirty = true;

    /// <summary>
    /// Cached so sorting raycast hits does not build a new comparer each call; RaycastNonAlloc
    /// returns hits in no set order.
    /// </summary>
    private static readonly IComparer<RaycastHit> RaycastHitDistanceComparer =
        Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

    private InputDevice leftDevice;
    private InputDevice rightDevice;
    /// <summary>
    /// Compared against unscaled time so device refresh keeps running when the time scale is zero.
    /// </summary>
    private float nextDeviceRefreshAt;
    /// <summary>
    /// The object whose vertex visuals were last written, kept so they can be reset when the target
    /// changes or goes away.
    /// </summary>
    private Rotatable4DObject lastGuidanceTarget;

    /// <summary>
    /// Fills any reference left empty in the inspector; targetRotator itself is resolved later,
    /// each frame, by EnsureTargetRotator.
    /// </summary>
    private void Start()
    {
        if (xrBootstrap == null)
        {
            xrBootstrap = FindFirstObjectByType<XRRuntimeBootstrap>();
        }

        if (hapticsRouter == null)
        {
            hapticsRouter = FindFirstObjectByType<VrHapticsRouter>();
        }

        if (geometryManager == null)
        {
            geometryManager = FindFirstObjectByType<GeometryManager>();
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }
    }

    private void Update()
    {
        EnsureTargetRotator();
        if (targetRotator == null)
        {
            return;
        }

        // Clearing before UpdateVertexGuidance lets highlights drop in the same frame the shape
        // stops being interactable.
        if (geometryManager != null && !geometryManager.IsShapeInteractable(geometryManager.GetCurrentShape()))
        {
            ClearSelection(leftState);
            ClearSelection(rightState);
            UpdateVertexGuidance();
            return;
        }

        if (VrQuickMenuController.BlocksSceneInteraction)
        {
            ClearSelection(leftState);
            ClearSelection(rightState);
            UpdateVertexGuidance();
            return;
        }

        if (UiPointerGuard.IsTextInputFocused())
        {
            ClearSelection(leftState);
            ClearSelection(rightState);
            UpdateVertexGuidance();
            return;
        }

        if (enableXrSelectInput)
        {
            EnsureDevices();
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        Transform leftSource = leftSelectTransform != null ? leftSelectTransform : leftHand;
        Transform rightSource = rightSelectTransform != null ? rightSelectTransform : rightHand;
        // Keyboard and XR inputs are ORed, so either one can hold a selection for that hand.
        bool leftSelectHeld = Input.GetKey(selectLeftKey) || ReadSelectHeld(leftDevice);
        bool rightSelectHeld = Input.GetKey(selectRightKey) || ReadSelectHeld(rightDevice);

        // The bool marks the left hand; it picks the haptic channel and which ray the quick menu
        // is asked about.
        UpdateSelection(leftState, leftSource, leftDevice, leftSelectHeld, true);
        UpdateSelection(rightState, rightSource, rightDevice, rightSelectHeld, false);

        float leftAngleDelta = ConsumeOrbitDelta(leftState, leftSource, leftSelectHeld);
        float rightAngleDelta = ConsumeOrbitDelta(rightState, rightSource, rightSelectHeld);

        ApplySelectionRotation(leftState, leftAngleDelta);
        ApplySelectionRotation(rightState, rightAngleDelta);
        UpdateVertexGuidance();
    }

    /// <summary>
    /// Resolution rules: a non-interactable current shape forces null; otherwise the manager's
    /// current controller wins, except that a null from the manager keeps an already assigned
    /// target. Any change drops both selections and resets the old target's highlights.
    /// </summary>
    private void EnsureTargetRotator()
    {
        Rotatable4DController resolvedTarget = targetRotator;
        if (autoResolveTargetFromGeometryManager)
        {
            if (geometryManager == null)
            {
                geometryManager = FindFirstObjectByType<GeometryManager>();
            }

            if (geometryManager != null)
            {
                if (!geometryManager.IsShapeInteractable(geometryManager.GetCurrentShape()))
                {
                    resolvedTarget = null;
                }
                else
                {
                    Rotatable4DController currentInput = geometryManager.GetCurrentInputController();
                    // A null from the manager only replaces a target when there is none, so an
                    // inspector-assigned rotator survives the manager having no controller.
                    if (currentInput != null || targetRotator == null)
                    {
                        resolvedTarget = currentInput;
                    }
                }
            }
        }

        if (resolvedTarget == targetRotator)
        {
            return;
        }

        targetRotator = resolvedTarget;
        ClearSelection(leftState);
        ClearSelection(rightState);
        // Resets the previous object's highlights so they do not stay coloured after the target
        // switches away from it.
        lastGuidanceTarget?.ResetVertexVisualStates();
        lastGuidanceTarget = null;
        vertexGuidanceDirty = true;
    }

    /// <summary>
    /// Runs only on press and release edges. A press with no vertex found changes nothing; the
    /// first pick sets the anchor, a second compatible pick sets the partner and plane, an
    /// incompatible pick moves the anchor, and pressing an already chosen vertex clears the hand.
    /// </summary>
    private void UpdateSelection(SelectionState state, Transform source, InputDevice device, bool selectHeld, bool isLeftHand)
    {
        if (source == null)
        {
            ClearSelection(state);
            return;
        }

        bool selectPressed = selectHeld && !state.previousSelectHeld;
        bool selectReleased = !selectHeld && state.previousSelectHeld;
        // Stored before any early return so the next frame's edge detection sees this frame's
        // input even when no vertex is hit.
        state.previousSelectHeld = selectHeld;

        if (selectReleased)
        {
            // Dropping the orbit reference on release means the next hold starts measuring from
            // fresh, so moving the hand while released does not become a jump in angle.
            ResetOrbit(state);
        }

        if (!selectPressed)
        {
            return;
        }

        if (!TryFindSelectableVertex(source, device, isLeftHand, out Vector4 logicalVertex, out int vertexIndex))
        {
            return;
        }

        if (!state.HasAnchor)
        {
            SetAnchorSelection(state, logicalVertex, vertexIndex);
            PulseSelection(isLeftHand, 0.45f, 0.4f);
            return;
        }

        if (!state.HasPlane)
        {
            if (vertexIndex == state.anchorIndex)
            {
                ClearSelection(state);
                // ClearSelection zeroes previousSelectHeld; restoring it stops the still-held
                // button from being read as a new press next frame.
                state.previousSelectHeld = selectHeld;
                return;
            }

            // Example: anchor (1,1,1,1) and pick (-1,1,1,-1) differ in x and w, giving plane
            // (0,3); a pick differing in x only has no second axis and becomes the new anchor
            // instead.
            if (TryGetRotationPlane(state.anchorVertex.Value, logicalVertex, out Vector2Int plane))
            {
                // The hand position at the press seeds the orbit reference, so rotation is
                // measured from where the partner was picked.
                SetPartnerSelection(state, logicalVertex, vertexIndex, plane, source.position);
                PulseSelection(isLeftHand, 0.7f, 0.55f);
            }
            else
            {
                SetAnchorSelection(state, logicalVertex, vertexIndex);
                PulseSelection(isLeftHand, 0.45f, 0.4f);
            }

            return;
        }

        // With a full plane, pressing either chosen vertex deselects, while any other vertex
        // starts a new anchor.
        if (vertexIndex == state.anchorIndex || vertexIndex == state.partnerIndex)
        {
            ClearSelection(state);
            state.previousSelectHeld = selectHeld;
            return;
        }

        SetAnchorSelection(state, logicalVertex, vertexIndex);
        PulseSelection(isLeftHand, 0.45f, 0.4f);
    }

    /// <summary>
    /// Scales the orbit angle, clamps it to the per-frame limit, skips near-zero results, then
    /// applies it to the target and tells the geometry manager that manual control happened.
    /// </summary>
    private void ApplySelectionRotation(SelectionState state, float angleDelta)
    {
        if (!state.HasPlane || targetRotator == null)
        {
            return;
        }

        // Example: a 0.3 rad delta with multiplier 1 and limit 0.16 becomes 0.16; a limit of 0
        // still allows 0.001 each way because of the Max guard.
        float limitedAngle = Mathf.Clamp(
            angleDelta * Mathf.Max(0f, continuousRotationMultiplier),
            -Mathf.Max(0.001f, maxRotationRadiansPerFrame),
            Mathf.Max(0.001f, maxRotationRadiansPerFrame));
        // Deltas under 0.0005 rad are dropped, so a still hand neither logs nor stops
        // auto-rotation.
        if (Mathf.Abs(limitedAngle) < 0.0005f)
        {
            return;
        }

        Vector2Int plane = state.rotationPlane.Value;
        int runtimeId = geometryManager != null && targetRotator != null
            ? geometryManager.GetShapeRuntimeId(targetRotator.gameObject)
            : -1;
        bool autoAllowed = geometryManager != null &&
                           targetRotator != null &&
                           geometryManager.TryGetShapeAutoRotationAllowedForRuntime(targetRotator.gameObject, out bool allowed) &&
                           allowed;
        // Writes one breadcrumb per applied rotation; the shape id prefix is shown only for
        // positive runtime ids.
        RuntimeBreadcrumbLog.Write(
            "motion",
            $"source=hand-rotation shape={(runtimeId > 0 ? $"#{runtimeId} " : string.Empty)}{(targetRotator != null ? targetRotator.gameObject.name : "none")} plane=({plane.x},{plane.y}) angle={limitedAngle:0.###} autoAllowed={autoAllowed}");
        // The plane is set on the rotator before the rotation is applied with the same pair of
        // axes.
        targetRotator.SetRotationPlane(plane.x, plane.y);
        targetRotator.ApplyRotation(plane, limitedAngle);
        geometryManager?.MarkAutomationMotionManuallyControlled(targetRotator.gameObject, 0.9f);
        StopOrPauseAutoRotateForManualRotation();
    }

    /// <summary>
    /// Stopping and pausing are exclusive: with stop enabled the pause flag is never read.
    /// </summary>
    private void StopOrPauseAutoRotateForManualRotation()
    {
        if (geometryManager == null || targetRotator == null)
        {
            return;
        }

        if (stopAutoRotateOnManualRotation)
        {
            geometryManager.StopShapeAutoRotationForManualControl(targetRotator.gameObject, true);
            return;
        }

        if (pauseAutoRotateOnManualRotation)
        {
            geometryManager.EnsureShapeAutoRotationTemporarilyPaused(targetRotator.gameObject);
        }
    }

    /// <summary>
    /// Returns the signed angle, in radians, the hand swept around the shape since last frame. The
    /// first usable frame after a reset or after the hand passes near the centre only records a
    /// reference and returns zero.
    /// </summary>
    private float ConsumeOrbitDelta(SelectionState state, Transform source, bool selectHeld)
    {
        if (!state.HasPlane || source == null || !selectHeld)
        {
            return 0f;
        }

        Vector2 currentVector = ComputeOrbitVector(source.position);
        // Compared squared to avoid a square root; with 0.05 the threshold is 0.0025.
        float magnitudeThreshold = minimumOrbitMagnitude * minimumOrbitMagnitude;
        if (currentVector.sqrMagnitude < magnitudeThreshold)
        {
            // Near the centre the reference is still updated but marked uninitialized, so the next
            // usable frame re-seeds instead of measuring from a tiny, unstable vector.
            state.previousOrbitVector = currentVector;
            state.orbitInitialized = false;
            return 0f;
        }

        if (!state.orbitInitialized || state.previousOrbitVector.sqrMagnitude < magnitudeThreshold)
        {
            state.previousOrbitVector = currentVector;
            state.orbitInitialized = true;
            return 0f;
        }

        // SignedAngle is in degrees and positive for counter-clockwise turns; example: (0.1,0) to
        // (0,0.1) gives 90, about 1.571 rad, which the per-frame clamp then limits.
        float deltaDegrees = Vector2.SignedAngle(state.previousOrbitVector, currentVector);
        state.previousOrbitVector = currentVector;
        return deltaDegrees * Mathf.Deg2Rad;
    }

    /// <summary>
    /// Projects the hand's offset from the shape's position onto the camera's right and up axes, so
    /// orbiting is judged as seen by the viewer; without a camera, world X and Y are used.
    /// </summary>
    private Vector2 ComputeOrbitVector(Vector3 sourcePosition)
    {
        // Falls back to this component's transform when no target exists, so the call never
        // dereferences a null rotator.
        Transform frame = targetRotator != null ? targetRotator.transform : transform;
        Vector3 local = sourcePosition - frame.position;
        Vector3 right = referenceCamera != null ? referenceCamera.transform.right : Vector3.right;
        Vector3 up = referenceCamera != null ? referenceCamera.transform.up : Vector3.up;
        return new Vector2(Vector3.Dot(local, right), Vector3.Dot(local, up));
    }

    /// <summary>
    /// Replaces the anchor and clears any partner and plane, so the hand returns to waiting for a
    /// partner.
    /// </summary>
    private void SetAnchorSelection(SelectionState state, Vector4 logicalVertex, int vertexIndex)
    {
        state.anchorVertex = logicalVertex;
        state.anchorIndex = vertexIndex;
        state.partnerVertex = null;
        state.partnerIndex = -1;
        state.rotationPlane = null;
        ResetOrbit(state);
        vertexGuidanceDirty = true;
    }

    private void SetPartnerSelection(SelectionState state, Vector4 logicalVertex, int vertexIndex, Vector2Int plane, Vector3 sourcePosition)
    {
        state.partnerVertex = logicalVertex;
        state.partnerIndex = vertexIndex;
        state.rotationPlane = plane;
        state.previousOrbitVector = ComputeOrbitVector(sourcePosition);
        // The orbit counts as initialized only if the press happened far enough from the centre;
        // otherwise ConsumeOrbitDelta re-seeds on the first usable frame.
        state.orbitInitialized = state.previousOrbitVector.sqrMagnitude >= minimumOrbitMagnitude * minimumOrbitMagnitude;
        vertexGuidanceDirty = true;
    }

    private void ResetOrbit(SelectionState state)
    {
        state.previousOrbitVector = Vector2.zero;
        state.orbitInitialized = false;
    }

    /// <summary>
    /// Resets every field of the hand, including the held flag, but marks guidance dirty only if
    /// something was selected, so the blocking branches in Update do not rebuild highlights every
    /// frame.
    /// </summary>
    private void ClearSelection(SelectionState state)
    {
        bool hadSelection = state.HasAnchor || state.HasPlane || state.partnerIndex >= 0;
        state.anchorVertex = null;
        state.anchorIndex = -1;
        state.partnerVertex = null;
        state.partnerIndex = -1;
        state.rotationPlane = null;
        state.previousSelectHeld = false;
        ResetOrbit(state);
        if (hadSelection)
        {
            vertexGuidanceDirty = true;
        }
    }

    private void EnsureDevices()
    {
        // Re-queries once the interval passes or whenever either hand's device is invalid, so a
        // missing controller is polled every frame until found.
        if (Time.unscaledTime < nextDeviceRefreshAt && leftDevice.isValid && rightDevice.isValid)
        {
            return;
        }

        nextDeviceRefreshAt = Time.unscaledTime + Mathf.Max(0.2f, deviceRefreshIntervalSeconds);
        leftDevice = XRRuntimeBootstrap.GetControllerDevice(XRNode.LeftHand);
        rightDevice = XRRuntimeBootstrap.GetControllerDevice(XRNode.RightHand);
    }

    private bool ReadSelectHeld(InputDevice device)
    {
        if (!ShouldUseXrInput() || !device.isValid)
        {
            return false;
        }

        // Each enabled source counts if its digital button reports pressed or its analog value
        // reaches xrSelectThreshold; with the defaults only the primary button is read.
        if ((allowTriggerForXrSelect &&
             ((device.TryGetFeatureValue(CommonUsages.triggerButton, out bool triggerButton) && triggerButton) ||
              (device.TryGetFeatureValue(CommonUsages.trigger, out float triggerValue) && triggerValue >= xrSelectThreshold))) ||
            (allowGripForXrSelect &&
             ((device.TryGetFeatureValue(CommonUsages.gripButton, out bool gripButton) && gripButton) ||
              (device.TryGetFeatureValue(CommonUsages.grip, out float gripValue) && gripValue >= xrSelectThreshold))) ||
            (allowPrimaryButtonForXrSelect &&
             device.TryGetFeatureValue(CommonUsages.primaryButton, out bool primaryButton) && primaryButton))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// XR input is read only when enabled and the bootstrap reports XR active, or failing that when
    /// the runtime is likely active.
    /// </summary>
    private bool ShouldUseXrInput()
    {
        if (!enableXrSelectInput)
        {
            return false;
        }

        if (xrBootstrap != null && xrBootstrap.IsXrActive)
        {
            return true;
        }

        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    /// <summary>
    /// Linear scan over all logical vertices for the nearest projected world position strictly
    /// within detectionRadius; returns false when none qualifies.
    /// </summary>
    private bool TryFindClosestVertex(Vector3 worldPos, out Vector4 logicalVertex, out int vertexIndex)
    {
        logicalVertex = default;
        vertexIndex = -1;
        float best = float.MaxValue;

        int vertexCount = GetLogicalVertexCount();
        for (int i = 0; i < vertexCount; i++)
        {
            if (!TryGetLogicalVertex(i, out Vector4 candidate))
            {
                continue;
            }

            // Vertices are projected to 3D and then placed by the target rotator's transform,
            // matching how they are compared with the hand.
            Vector3 candidateWorld = targetRotator.transform.TransformPoint(ProjectTo3D(candidate));
            float distance = Vector3.Distance(candidateWorld, worldPos);
            if (distance >= detectionRadius || distance >= best)
            {
                continue;
            }

            logicalVertex = candidate;
            vertexIndex = i;
            best = distance;
        }

        return vertexIndex >= 0;
    }

    /// <summary>
    /// Chooses the pick mode: nothing while the quick menu reports a UI hover for this hand, ray
    /// modes for controller-like XR devices, and proximity otherwise.
    /// </summary>
    private bool TryFindSelectableVertex(Transform source, InputDevice device, bool isLeftHand, out Vector4 logicalVertex, out int vertexIndex)
    {
        logicalVertex = default;
        vertexIndex = -1;

        if (source == null)
        {
            return false;
        }

        if (VrQuickMenuController.TryGetHoveredRayDistance(isLeftHand, out float uiHoverDistance))
        {
            return false;
        }

        if (preferRaySelectionForXrControllers && IsControllerLikeDevice(device))
        {
            // Physics colliders are tried first; the geometric ray test below is the fallback when
            // no vertex collider is hit.
            if (preferColliderRaycastForXrControllers && TryFindVertexFromColliderRaycast(
                    source.position,
                    source.forward,
                    out logicalVertex,
                    out vertexIndex))
            {
                return true;
            }

            return TryFindClosestVertexAlongRay(source.position, source.forward, out logicalVertex, out vertexIndex);
        }

        return TryFindClosestVertex(source.position, out logicalVertex, out vertexIndex);
    }

    /// <summary>
    /// Picks the vertex closest to the ray's line, within the capture radius and between the origin
    /// and the maximum distance; near ties in side distance go to the vertex nearer the origin.
    /// </summary>
    private bool TryFindClosestVertexAlongRay(Vector3 rayOrigin, Vector3 rayDirection, out Vector4 logicalVertex, out int vertexIndex)
    {
        logicalVertex = default;
        vertexIndex = -1;

        if (targetRotator == null || rayDirection.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        Vector3 direction = rayDirection.normalized;
        float bestSideDistance = float.PositiveInfinity;
        float bestForwardDistance = float.PositiveInfinity;
        int vertexCount = GetLogicalVertexCount();
        for (int i = 0; i < vertexCount; i++)
        {
            if (!TryGetLogicalVertex(i, out Vector4 candidate))
            {
                continue;
            }

            Vector3 candidateWorld = targetRotator.transform.TransformPoint(ProjectTo3D(candidate));
            float forwardDistance = Vector3.Dot(candidateWorld - rayOrigin, direction);
            // Negative forward distance means the vertex is behind the controller.
            if (forwardDistance < 0f || forwardDistance > Mathf.Max(0.25f, xrRaySelectionDistance))
            {
                continue;
            }

            Vector3 rayPoint = rayOrigin + (direction * forwardDistance);
            float sideDistance = Vector3.Distance(candidateWorld, rayPoint);
            if (sideDistance > Mathf.Max(0.01f, xrRayCaptureRadius))
            {
                continue;
            }

            // Example: with a best side distance of 0.05, a candidate at 0.0504 is rejected, while
            // one at 0.05005 counts as tied and wins only if it is nearer along the ray.
            if (sideDistance > bestSideDistance + 0.0001f)
            {
                continue;
            }

            if (sideDistance < bestSideDistance - 0.0001f || forwardDistance < bestForwardDistance)
            {
                logicalVertex = candidate;
                vertexIndex = i;
                bestSideDistance = sideDistance;
                bestForwardDistance = forwardDistance;
            }
        }

        return vertexIndex >= 0;
    }

    /// <summary>
    /// Raycasts all layers, ignores triggers, sorts hits by distance and returns the first enabled
    /// collider under the target's transform whose own name or ancestor names parse as a vertex
    /// index the target accepts.
    /// </summary>
    private bool TryFindVertexFromColliderRaycast(Vector3 rayOrigin, Vector3 rayDirection, out Vector4 logicalVertex, out int vertexIndex)
    {
        logicalVertex = default;
        vertexIndex = -1;

        if (targetRotator == null || rayDirection.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        // Hits are limited to the rotatable object's hierarchy when it exists, else to the
        // controller's, so colliders of other objects are skipped.
        Transform targetTransform = targetRotator.rotatableTarget != null
            ? targetRotator.rotatableTarget.transform
            : targetRotator.transform;
        int hitCount = Physics.RaycastNonAlloc(
            rayOrigin,
            rayDirection.normalized,
            vertexRaycastHits,
            Mathf.Max(0.25f, xrRaySelectionDistance),
            ~0,
            QueryTriggerInteraction.Ignore);
        if (hitCount <= 0)
        {
            return false;
        }

        Array.Sort(vertexRaycastHits, 0, hitCount, RaycastHitDistanceComparer);
        for (int i = 0; i < hitCount; i++)
        {
            Collider collider = vertexRaycastHits[i].collider;
            if (collider == null || !collider.enabled)
            {
                continue;
            }

            if (targetTransform != null && !collider.transform.IsChildOf(targetTransform))
            {
                continue;
            }

            if (TryResolveVertexIndexFromCollider(collider, out int candidateIndex) &&
                TryGetLogicalVertex(candidateIndex, out Vector4 candidateVertex))
            {
                vertexIndex = candidateIndex;
                logicalVertex = candidateVertex;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks up from the collider testing each name, and stops after testing the first transform
    /// that carries a Rigidbody.
    /// </summary>
    private static bool TryResolveVertexIndexFromCollider(Collider collider, out int vertexIndex)
    {
        vertexIndex = -1;
        if (collider == null)
        {
            return false;
        }

        Transform current = collider.transform;
        while (current != null)
        {
            if (TryParseVertexIndex(current.name, out vertexIndex))
            {
                return true;
            }

            Rigidbody ownerBody = current.GetComponent<Rigidbody>();
            if (ownerBody != null && ownerBody.transform == current)
            {
                break;
            }

            current = current.parent;
        }

        return false;
    }

    /// <summary>
    /// Accepts names beginning with "Vertex_" in any case followed by an integer, such as
    /// "Vertex_12" giving 12; a non-numeric suffix fails.
    /// </summary>
    private static bool TryParseVertexIndex(string name, out int vertexIndex)
    {
        vertexIndex = -1;
        if (string.IsNullOrEmpty(name) || !name.StartsWith("Vertex_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(name.Substring("Vertex_".Length), out vertexIndex);
    }

    /// <summary>
    /// Falls back to 16, the count of the built-in ±1 hypercube vertices from IndexToVertex, when
    /// there is no target or it reports none.
    /// </summary>
    private int GetLogicalVertexCount()
    {
        Rotatable4DObject target = targetRotator != null ? targetRotator.rotatableTarget : null;
        if (target != null && target.VertexCount > 0)
        {
            return target.VertexCount;
        }

        return 16;
    }

    /// <summary>
    /// Negative indices always fail; with a target the lookup is delegated to it, otherwise only
    /// indices 0 to 15 map to hypercube corners.
    /// </summary>
    private bool TryGetLogicalVertex(int index, out Vector4 logicalVertex)
    {
        logicalVertex = default;
        if (index < 0)
        {
            return false;
        }

        Rotatable4DObject target = targetRotator != null ? targetRotator.rotatableTarget : null;
        if (target != null)
        {
            return target.TryGetVertex(index, out logicalVertex);
        }

        if (index >= 16)
        {
            return false;
        }

        Vector4Int vertex = IndexToVertex(index);
        logicalVertex = new Vector4(vertex.x, vertex.y, vertex.z, vertex.w);
        return true;
    }

    /// <summary>
    /// Treats a device as a controller if it reports any of trigger, grip or a primary 2D axis.
    /// </summary>
    private bool IsControllerLikeDevice(InputDevice device)
    {
        if (!device.isValid || !ShouldUseXrInput())
        {
            return false;
        }

        return device.TryGetFeatureValue(CommonUsages.trigger, out float _) ||
               device.TryGetFeatureValue(CommonUsages.grip, out float _) ||
               device.TryGetFeatureValue(CommonUsages.primary2DAxis, out Vector2 _);
    }

    /// <summary>
    /// Rebuilds highlights only when dirty. All vertices are dimmed while any hand has an anchor,
    /// then each hand layers its own states through SetVertexVisual's priorities: 1 dimmed, 3
    /// compatible, 4 anchor, 5 partner.
    /// </summary>
    private void UpdateVertexGuidance()
    {
        Rotatable4DObject target = targetRotator != null ? targetRotator.rotatableTarget : null;
        if (lastGuidanceTarget != target)
        {
            lastGuidanceTarget?.ResetVertexVisualStates();
            lastGuidanceTarget = target;
            vertexGuidanceDirty = true;
        }

        if (target == null || target.VertexVisualCount == 0)
        {
            return;
        }

        if (!vertexGuidanceDirty)
        {
            return;
        }

        int vertexCount = target.VertexVisualCount;
        EnsureVertexVisualBuffers(vertexCount);
        // Without any anchor every entry is a default state with priority 0, which clears the
        // target's highlights.
        bool hasActiveSelection = leftState.HasAnchor || rightState.HasAnchor;
        for (int i = 0; i < vertexCount; i++)
        {
            vertexVisualBuffer[i] = hasActiveSelection
                ? CreateVertexVisual(dimmedVertexColor, dimmedVertexScaleMultiplier)
                : default;
            vertexVisualPriorityBuffer[i] = hasActiveSelection ? 1 : 0;
        }

        ApplySelectionVisuals(leftState, leftAnchorColor, leftPartnerColor);
        // Right is applied after left, so when both hands give one vertex the same priority the
        // right hand's colour wins.
        ApplySelectionVisuals(rightState, rightAnchorColor, rightPartnerColor);
        target.SetVertexVisualStates(vertexVisualBuffer);
        vertexGuidanceDirty = false;
    }

    private void EnsureVertexVisualBuffers(int vertexCount)
    {
        if (vertexVisualBuffer.Length == vertexCount && vertexVisualPriorityBuffer.Length == vertexCount)
        {
            return;
        }

        vertexVisualBuffer = new Rotatable4DObject.VertexVisualState[vertexCount];
        vertexVisualPriorityBuffer = new int[vertexCount];
    }

    /// <summary>
    /// With a full plane only anchor and partner are lit; otherwise every vertex forming a valid
    /// plane with the anchor is marked compatible.
    /// </summary>
    private void ApplySelectionVisuals(SelectionState state, Color anchorColor, Color partnerColor)
    {
        if (!state.HasAnchor || state.anchorIndex < 0)
        {
            return;
        }

        SetVertexVisual(state.anchorIndex, anchorColor, selectedVertexScaleMultiplier, 4);

        if (state.HasPlane && state.partnerIndex >= 0)
        {
            SetVertexVisual(state.partnerIndex, partnerColor, selectedVertexScaleMultiplier, 5);
            return;
        }

        Vector4 anchorVertex = state.anchorVertex.Value;
        for (int i = 0; i < vertexVisualBuffer.Length; i++)
        {
            if (i == state.anchorIndex)
            {
                continue;
            }

            if (!TryGetLogicalVertex(i, out Vector4 candidateVertex))
            {
                continue;
            }

            if (TryGetRotationPlane(anchorVertex, candidateVertex, out _))
            {
                SetVertexVisual(i, pendingPartnerColor, compatibleVertexScaleMultiplier, 3);
            }
        }
    }

    private Rotatable4DObject.VertexVisualState CreateVertexVisual(Color color, float scaleMultiplier)
    {
        return new Rotatable4DObject.VertexVisualState
        {
            active = true,
            color = color,
            scaleMultiplier = scaleMultiplier
        };
    }

    /// <summary>
    /// Writes a state only if its priority is at least the current one; example: a left anchor (4)
    /// on vertex 3 is kept when the right hand marks vertex 3 compatible (3).
    /// </summary>
    private void SetVertexVisual(int index, Color color, float scaleMultiplier, int priority)
    {
        if (index < 0 || index >= vertexVisualBuffer.Length)
        {
            return;
        }

        if (priority < vertexVisualPriorityBuffer[index])
        {
            return;
        }

        vertexVisualBuffer[index] = CreateVertexVisual(color, scaleMultiplier);
        vertexVisualPriorityBuffer[index] = priority;
    }

    /// <summary>
    /// Uses the two coordinates that differ most between the vertices as the plane's axes (0 to 3
    /// for x to w). Ties keep the lower index, and both differences must be at least 0.0001.
    /// </summary>
    private bool TryGetRotationPlane(Vector4 a, Vector4 b, out Vector2Int plane)
    {
        float dx = Mathf.Abs(a.x - b.x);
        float dy = Mathf.Abs(a.y - b.y);
        float dz = Mathf.Abs(a.z - b.z);
        float dw = Mathf.Abs(a.w - b.w);

        float[] deltas = { dx, dy, dz, dw };
        int strongest = -1;
        int secondStrongest = -1;
        for (int i = 0; i < deltas.Length; i++)
        {
            // A new maximum pushes the old one into second place; example: deltas (2,0,0,2) end
            // with strongest 0 and second 3.
            if (strongest < 0 || deltas[i] > deltas[strongest])
            {
                secondStrongest = strongest;
                strongest = i;
            }
            else if (secondStrongest < 0 || deltas[i] > deltas[secondStrongest])
            {
                secondStrongest = i;
            }
        }

        if (strongest < 0 || secondStrongest < 0 || deltas[strongest] < 0.0001f || deltas[secondStrongest] < 0.0001f)
        {
            plane = default;
            return false;
        }

        plane = new Vector2Int(strongest, secondStrongest);
        return true;
    }

    /// <summary>
    /// Perspective divide by (projectionDistance - w); example: with a projection distance of 3,
    /// (1,1,1,1) becomes (0.5,0.5,0.5).
    /// </summary>
    private Vector3 ProjectTo3D(Vector4 v)
    {
        float denominator = targetRotator.projectionDistance - v.w;
        if (Mathf.Abs(denominator) < 1e-5f)
        {
            // Near-zero denominators are pushed to ±1e-5 with their sign kept, avoiding a division
            // by zero.
            denominator = denominator >= 0f ? 1e-5f : -1e-5f;
        }

        float scale = 1f / denominator;
        return new Vector3(v.x, v.y, v.z) * scale;
    }

    /// <summary>
    /// Bits 3 to 0 of the index become x, y, z and w, each mapped from 0/1 to -1/+1; example: 5
    /// (0101) gives (-1,1,-1,1).
    /// </summary>
    private Vector4Int IndexToVertex(int index)
    {
        int x = (index >> 3) & 1;
        int y = (index >> 2) & 1;
        int z = (index >> 1) & 1;
        int w = index & 1;
        return new Vector4Int(2 * x - 1, 2 * y - 1, 2 * z - 1, 2 * w - 1);
    }

    /// <summary>
    /// Anchor picks use the weaker pulse (0.45, 0.4) and partner picks the stronger one (0.7,
    /// 0.55).
    /// </summary>
    private void PulseSelection(bool isLeftHand, float amplitude, float duration)
    {
        if (isLeftHand)
        {
            hapticsRouter?.PulseLeft(amplitude, duration);
        }
        else
        {
            hapticsRouter?.PulseRight(amplitude, duration);
        }
    }

    /// <summary>
    /// Inspector clamps that mirror the runtime Max guards, keeping edited values within the ranges
    /// the methods expect.
    /// </summary>
    private void OnValidate()
    {
        if (deviceRefreshIntervalSeconds < 0.2f)
        {
            deviceRefreshIntervalSeconds = 0.2f;
        }

        if (detectionRadius < 0f)
        {
            detectionRadius = 0f;
        }

        if (xrRaySelectionDistance < 0.25f)
        {
            xrRaySelectionDistance = 0.25f;
        }

        if (xrRayCaptureRadius < 0.01f)
        {
            xrRayCaptureRadius = 0.01f;
        }

        if (continuousRotationMultiplier < 0f)
        {
            continuousRotationMultiplier = 0f;
        }

        if (maxRotationRadiansPerFrame < 0f)
        {
            maxRotationRadiansPerFrame = 0f;
        }

        if (minimumOrbitMagnitude < 0f)
        {
            minimumOrbitMagnitude = 0f;
        }

        if (xrSelectThreshold < 0f)
        {
            xrSelectThreshold = 0f;
        }

        if (xrSelectThreshold > 1f)
        {
            xrSelectThreshold = 1f;
        }

        if (selectedVertexScaleMultiplier < 0.05f)
        {
            selectedVertexScaleMultiplier = 0.05f;
        }

        if (compatibleVertexScaleMultiplier < 0.05f)
        {
            compatibleVertexScaleMultiplier = 0.05f;
        }

        if (dimmedVertexScaleMultiplier < 0.05f)
        {
            dimmedVertexScaleMultiplier = 0.05f;
        }
    }

    /// <summary>
    /// Per-hand selection. The nullable vertex and plane fields carry the state; an index of -1
    /// means that vertex is not set.
    /// </summary>
    private sealed class SelectionState
    {
        public Vector4? anchorVertex;
        public Vector4? partnerVertex;
        public Vector2Int? rotationPlane;
        public Vector2 previousOrbitVector;
        public bool orbitInitialized;
        public bool previousSelectHeld;

        public bool HasAnchor => anchorVertex.HasValue;
        public bool HasPlane => rotationPlane.HasValue;
        /// <summary>
        /// Kept in step with anchorVertex and partnerVertex by SetAnchorSelection,
        /// SetPartnerSelection and ClearSelection.
        /// </summary>
        public int anchorIndex = -1;
        public int partnerIndex = -1;
    }
}
