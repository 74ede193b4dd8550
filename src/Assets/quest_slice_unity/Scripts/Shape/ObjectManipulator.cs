/*
 * Lets each tracked hand hover, select and grab physics-backed shapes, using XR controller buttons
 * or keyboard keys. Update calls HandleHand once per hand. Each pass finds a hover target from an
 * overlap sphere and a pointer ray, turns select and grab presses into selection calls or a grab,
 * and moves any held body toward the hand or along the ray. A grab makes the body kinematic, may
 * disable its child colliders and records start poses, and Release puts all of these back.
 * Per-hand state lives in HandState, while the query buffers are shared and emptied after each
 * use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

public class ObjectManipulator : MonoBehaviour
{
    // XR input routing
    public bool enableXrGrabInput = true;
    /// <summary>
    /// Lets the select button pick a shape through TrySelectShape; when off, select presses are
    /// still read and stored each frame but never act.
    /// </summary>
    public bool enableXrSelectionInput = true;
    public bool allowTriggerForXrGrab = true;
    /// <summary>
    /// Minimum seconds between controller lookups in EnsureDevices; both OnValidate and
    /// EnsureDevices keep it at 0.05 or more.
    /// </summary>
    public float deviceRefreshIntervalSeconds = 0.05f;
    /// <summary>
    /// An analog grip or trigger value at or above this counts as pressed, for grab reads and for
    /// trigger select reads. OnValidate clamps it to 0..1.
    /// </summary>
    public float xrGrabThreshold = 0.42f;
    /// <summary>
    /// After a new grab press, TryGrab is retried every frame for this many seconds until a target
    /// is found. A press that starts just before the hand reaches an object therefore still grabs
    /// it.
    /// </summary>
    public float xrGrabRetryWindowSeconds = 0.18f;
    /// <summary>
    /// When on, enabled colliders on child transforms of the held body are disabled for the grab
    /// and re-enabled on release.
    /// </summary>
    public bool suspendChildCollidersWhileGrabbed = true;

    // XR ray grab
    [Header("XR Ray Grab")]
    public bool enableXrRayGrab = true;
    /// <summary>
    /// Maximum ray length for hover, grab and ray selection; callers raise it to at least 0.25.
    /// </summary>
    public float xrRayGrabDistance = 4.5f;

    [Header("XR Ray Grab Motion")]
    public bool scaleRayGrabDepthFromHandMotion = true;
    public float rayGrabDepthScaleMultiplier = 1.8f;
    /// <summary>
    /// Upper clamp for that amplification; OnValidate keeps it at 1 or more.
    /// </summary>
    public float rayGrabMaxDepthScale = 6.5f;
    /// <summary>
    /// Closest distance along the ray that a held object may be pulled in to; OnValidate keeps it
    /// at 0.05 or more.
    /// </summary>
    public float rayGrabMinDistance = 0.12f;
    /// <summary>
    /// Per-frame cap, in world units, on how far a held object moves; see TrySanitizeGrabDelta.
    /// </summary>
    public float maxGrabFrameDelta = 2.5f;
    [Header("Direct Grab Motion")]
    public bool scaleDirectGrabMotionFromHand = true;
    public float directGrabLateralScaleMultiplier = 2.8f;
    public float directGrabVerticalScaleMultiplier = 2.45f;
    public float directGrabDepthScaleMultiplier = 4.2f;
    /// <summary>
    /// Distance within which a near collider wins over a ray target. The effective value is the
    /// larger of this and 0.82 times the larger of grabRadius and hoverRadius, which is 0.65 with
    /// the defaults.
    /// </summary>
    public float nearDirectGrabPriorityDistance = 0.65f;
    /// <summary>
    /// Makes AlignGrabbedObjectToObserver ignore height difference, so only yaw changes.
    /// </summary>
    public bool observerFacingYawOnly = true;

    [Header("Tracked Hands")]
    public Transform leftHand;
    public Transform rightHand;
    public Transform leftAttachPoint;
    public Transform rightAttachPoint;
    public Transform leftRayOrigin;
    public Transform rightRayOrigin;
    /// <summary>
    /// When off, grabbing a vertex handle grabs the nearest non-handle collider of the same body
    /// instead. A handle whose body has no such collider is not grabbed.
    /// </summary>
    public bool allowWholeObjectGrabWhenVertexTargeted = false;
    [Header("XR")]
    public XRRuntimeBootstrap xrBootstrap;
    public QuestHandsAndControllersRig questRig;
    public VrHapticsRouter hapticsRouter;
    public GeometryManager geometryManager;
    /// <summary>
    /// When on, and XR input is active with a rig reporting Meta Interaction SDK bindings,
    /// controller grab presses are masked out in HandleHand; keyboard grabs still work.
    /// </summary>
    public bool deferWholeObjectXrGrabToMetaInteractionSdk = false;
    public bool allowGripForXrGrab = false;
    public bool allowTriggerForXrSelection = false;
    /// <summary>
    /// When on, grabbing stops the shape's auto-rotation and releasing calls the stop again with
    /// false. When off, grabbing asks GeometryManager for a temporary pause instead.
    /// </summary>
    public bool stopAutoRotateOnManualGrab = false;
    /// <summary>
    /// Read only in TrySelectShape, where turning it on disables the auto-rotation resume on
    /// selection.
    /// </summary>
    public bool holdAutoRotatePauseAfterManualGrab = false;
    [Header("Grab Stabilization")]
    public bool orientTowardObserverOnGrab = false;

    [Header("Input")]
    public KeyCode grabLeftKey = KeyCode.Z;
    public KeyCode grabRightKey = KeyCode.C;
    /// <summary>
    /// Overlap radius for direct grabs; the queries use the larger of this and hoverRadius.
    /// </summary>
    public float grabRadius = 0.25f;

    [Header("Hover")]
    public float hoverRadius = 0.28f;
    /// <summary>
    /// Minimum spacing of hover haptic pulses; at use it is held at 0.05 s or more.
    /// </summary>
    public float hoverPulseIntervalSeconds = 0.18f;
    public bool showHoverMarkers = false;
    public Color leftHoverColor = new Color(0.42f, 0.92f, 1f, 0.18f);
    public Color rightHoverColor = new Color(1f, 0.64f, 0.38f, 0.18f);

    /// <summary>
    /// When a query fills the buffer, results may have been cut off, so the code reruns it with the
    /// allocating OverlapSphere or RaycastAll.
    /// </summary>
    private const int GrabOverlapBufferSize = 512;
    private const int GrabRaycastBufferSize = 256;

    /// <summary>
    /// Created once, so sorting ray hits by distance does not build a comparer every frame.
    /// </summary>
    private static readonly IComparer<RaycastHit> RaycastHitDistanceComparer =
        Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

    private readonly HandState leftState = new HandState();
    private readonly HandState rightState = new HandState();
    private readonly Collider[] grabOverlapHits = new Collider[GrabOverlapBufferSize];
    private readonly RaycastHit[] grabRaycastHits = new RaycastHit[GrabRaycastBufferSize];
    /// <summary>
    /// Reusable lists for component scans. bodyColliderBuffer is shared by several methods, and
    /// each one empties it before returning or before calling another user of it.
    /// proxyColliderBuffer is separate because CountUsableBodyColliders runs inside loops that are
    /// iterating bodyColliderBuffer.
    /// </summary>
    private readonly List<Collider> bodyColliderBuffer = new List<Collider>(256);
    private readonly List<Collider> proxyColliderBuffer = new List<Collider>(64);
    /// <summary>
    /// Used only by ComputeWorldBounds for hover marker sizing.
    /// </summary>
    private readonly List<Renderer> boundsRendererBuffer = new List<Renderer>(128);
    private readonly List<Collider> boundsColliderBuffer = new List<Collider>(256);

    /// <summary>
    /// Cached controller devices, refreshed by EnsureDevices. Setting nextDeviceRefreshAt to 0
    /// forces a lookup on the next XR frame.
    /// </summary>
    private InputDevice leftDevice;
    private InputDevice rightDevice;
    private float nextDeviceRefreshAt = 0f;
    /// <summary>
    /// Per-hand hover materials, created with the first marker and reused by later markers.
    /// </summary>
    private Material leftHoverMaterial;
    private Material rightHoverMaterial;

    /// <summary>
    /// Everything one hand keeps between frames: the held body and what Release must restore, the
    /// follow pose recorded at grab time, the current hover target, button states from the previous
    /// frame, and per-press records used to detect selection drift.
    /// </summary>
    private sealed class HandState
    {
        public Transform grabbedTransform;
        public Rigidbody grabbedBody;
        /// <summary>
        /// Parent and kinematic flag of the body at grab time, put back by Release.
        /// </summary>
        public Transform originalParent;
        public bool originalKinematic;
        public Transform followAnchor;
        public Transform followRayOrigin;
        /// <summary>
        /// Anchor positions: the previous-frame position, and the grab-time position that all later
        /// hand motion is measured from.
        /// </summary>
        public Vector3 previousFollowAnchorPosition;
        public Vector3 grabStartAnchorPosition;
        /// <summary>
        /// World point grabbed on the collider, and the same point in the body's local space.
        /// Movement keeps this local point on each frame's target.
        /// </summary>
        public Vector3 grabStartWorldPoint;
        public Vector3 localGrabPoint;
        /// <summary>
        /// Ray grab distances: the last applied value, the grab-time value that depth motion is
        /// added to, and the depth amplification.
        /// </summary>
        public float rayGrabDistance;
        public float initialRayGrabDistance;
        public float rayDepthScale;
        public bool followUsingRay;
        public Collider hoveredCollider;
        public bool hoveredByRay;
        public RaycastHit hoveredRayHit;
        public GameObject hoverMarker;
        public bool grabPressedPreviousFrame;
        public bool selectPressedPreviousFrame;
        public float nextHoverPulseAt;
        /// <summary>
        /// Unscaled time until which a new press keeps retrying TryGrab; -1 when no retry is
        /// pending.
        /// </summary>
        public float pendingGrabUntil;
        /// <summary>
        /// Set once a press has produced a grab, so ShouldAttemptGrabWhileHeld never starts a
        /// second grab on the same press.
        /// </summary>
        public bool grabResolvedThisPress;
        /// <summary>
        /// Shape runtime id, name and position captured at grab time. Later state is compared
        /// against them, and each kind of drift is logged once per press.
        /// </summary>
        public int resolvedRuntimeIdOnPress = -1;
        public string resolvedObjectName = string.Empty;
        public Vector3 resolvedObjectPositionOnPress;
        public bool selectionDriftLoggedThisPress;
        public bool heldObjectDriftLoggedThisPress;
        /// <summary>
        /// True when a select on this press resumed auto-rotation. The grab button is then ignored
        /// until it is let go.
        /// </summary>
        public bool autoRotateResumeConsumedGrabPress;
        public bool resumeAutoRotateAfterGrab;
        /// <summary>
        /// Colliders disabled by SuspendNonEssentialGrabColliders and re-enabled by
        /// RestoreSuspendedGrabColliders.
        /// </summary>
        public readonly List<Collider> suspendedGrabColliders = new List<Collider>();
    }

    /// <summary>
    /// Update uses this to keep a held object following even while the quick menu blocks scene
    /// interaction.
    /// </summary>
    public bool IsAnyHandGrabbing => leftState.grabbedTransform != null || rightState.grabbedTransform != null;

    public bool IsHandGrabbing(bool isLeftHand)
    {
        HandState state = isLeftHand ? leftState : rightState;
        return state.grabbedTransform != null;
    }

    /// <summary>
    /// Returns -1 when the hand holds nothing or there is no GeometryManager; otherwise the id
    /// GeometryManager reports for the held object.
    /// </summary>
    public int GetGrabbedRuntimeId(bool isLeftHand)
    {
        HandState state = isLeftHand ? leftState : rightState;
        if (state.grabbedTransform == null || geometryManager == null)
        {
            return -1;
        }

        return geometryManager.GetShapeRuntimeId(state.grabbedTransform.gameObject);
    }

    public string GetGrabbedObjectName(bool isLeftHand)
    {
        HandState state = isLeftHand ? leftState : rightState;
        return state.grabbedTransform != null
            ? state.grabbedTransform.name
            : string.Empty;
    }

    private HandState GetOtherHandState(bool isLeftHand)
    {
        return isLeftHand ? rightState : leftState;
    }

    /// <summary>
    /// Subscribes here and unsubscribes in OnDisable, so a disabled component gets no shape-load
    /// callbacks.
    /// </summary>
    private void OnEnable()
    {
        GameEventBus.ShapeLoaded += HandleShapeLoaded;
    }

    /// <summary>
    /// Fills any reference left unassigned in the Inspector with the first instance found in the
    /// scene. A reference stays null if none exists, and the rest of the class treats null as that
    /// feature being absent.
    /// </summary>
    private void Start()
    {
        if (xrBootstrap == null)
        {
            xrBootstrap = FindObjectOfType<XRRuntimeBootstrap>();
        }
        if (questRig == null)
        {
            questRig = FindObjectOfType<QuestHandsAndControllersRig>();
        }
        if (hapticsRouter == null)
        {
            hapticsRouter = FindObjectOfType<VrHapticsRouter>();
        }
        if (geometryManager == null)
        {
            geometryManager = FindObjectOfType<GeometryManager>();
        }
    }

    /// <summary>
    /// Releasing both hands restores parent, kinematic flag and suspended colliders of anything
    /// still held. Disabling the component therefore does not leave a body kinematic.
    /// </summary>
    private void OnDisable()
    {
        GameEventBus.ShapeLoaded -= HandleShapeLoaded;
        ReleaseIfHeld(leftState, true);
        ReleaseIfHeld(rightState, false);
    }

    /// <summary>
    /// Pausing drops grabs and hover. Resuming only zeroes nextDeviceRefreshAt, so EnsureDevices
    /// looks the controllers up again on the next frame.
    /// </summary>
    private void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            ClearInteractionStateForRuntimeInterruption("app-pause");
            return;
        }

        nextDeviceRefreshAt = 0f;
    }

    /// <summary>
    /// Same handling as pause: losing focus clears interaction, and regaining it forces a fresh
    /// device lookup.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            ClearInteractionStateForRuntimeInterruption("app-focus-lost");
            return;
        }

        nextDeviceRefreshAt = 0f;
    }

    /// <summary>
    /// Releases both hands, clears hover and press state, and forgets the cached devices so they
    /// are looked up again. wasGrabbing is read before the releases so the log records the state at
    /// the moment of interruption.
    /// </summary>
    private void ClearInteractionStateForRuntimeInterruption(string reason)
    {
        bool wasGrabbing = IsAnyHandGrabbing;
        ReleaseIfHeld(leftState, true);
        ReleaseIfHeld(rightState, false);
        ClearHover(leftState);
        ClearHover(rightState);
        leftDevice = default(InputDevice);
        rightDevice = default(InputDevice);
        nextDeviceRefreshAt = 0f;
        RuntimeBreadcrumbLog.Write(
            "grab",
            "interaction state cleared: " + reason + " wasGrabbing=" + wasGrabbing);
    }

    /// <summary>
    /// Physics.SyncTransforms pushes pending transform changes to the physics scene, so the next
    /// overlap and ray queries see the loaded shape's colliders where they are. Hover is cleared so
    /// no collider reference from before the load is kept.
    /// </summary>
    private void HandleShapeLoaded(Shape4D.Shape4DType _)
    {
        Physics.SyncTransforms();
        ClearHover(leftState);
        ClearHover(rightState);
        nextDeviceRefreshAt = 0f;
    }

    /// <summary>
    /// Left runs before right each frame. The order matters where one hand checks what the other
    /// holds, as in additive selection.
    /// </summary>
    private void Update()
    {
        // While the quick menu blocks the scene, hover is cleared and input is skipped unless
        // something is held, so an existing grab keeps updating.
        if (VrQuickMenuController.BlocksSceneInteraction && !IsAnyHandGrabbing)
        {
            ClearHover(leftState);
            ClearHover(rightState);
            return;
        }

        if (enableXrGrabInput)
        {
            EnsureDevices();
        }

        HandleHand(leftState, leftHand, leftAttachPoint, leftRayOrigin, leftDevice, grabLeftKey, true);
        HandleHand(rightState, rightHand, rightAttachPoint, rightRayOrigin, rightDevice, grabRightKey, false);
    }

    /// <summary>
    /// Per-frame pipeline for one hand. It leaves early when untracked, then updates hover, handles
    /// a new select press and decides whether the grab button is eligible. It then retries or
    /// releases the grab, moves the held object, and stores this frame's button states for edge
    /// detection next frame.
    /// </summary>
    private void HandleHand(HandState state, Transform hand, Transform attachPoint, Transform rayOrigin, InputDevice device, KeyCode key, bool isLeftHand)
    {
        if (hand == null)
        {
            return;
        }

        // The keyboard grab key is ignored while a text field has focus, so typing that key does
        // not grab.
        bool keyboardHeld = !UiPointerGuard.IsTextInputFocused() && Input.GetKey(key);
        bool usesXrInput = ShouldUseXrInput();
        bool xrPoseTracked = usesXrInput && IsControllerPoseTrackedForInteraction(isLeftHand);
        // An untracked controller with no keyboard press drops the grab and wipes press and hover
        // state. A button still held when tracking returns is then treated as a new press.
        if (usesXrInput && !xrPoseTracked && !keyboardHeld)
        {
            if (state.grabbedTransform != null)
            {
                Release(state, isLeftHand);
            }

            state.pendingGrabUntil = -1f;
            state.autoRotateResumeConsumedGrabPress = false;
            ResetResolvedGrabPressState(state);
            ClearHover(state);
            state.selectPressedPreviousFrame = false;
            state.grabPressedPreviousFrame = false;
            return;
        }

        // Hover is recomputed only while empty-handed; while holding, the marker is hidden.
        if (state.grabbedTransform == null)
        {
            UpdateHoveredObject(state, hand, rayOrigin, isLeftHand);
        }
        else
        {
            SetHoverMarkerVisible(state, false);
        }

        bool xrSelectPressed = xrPoseTracked && ReadXrSelectPressed(device);
        bool selectTriggeredThisFrame = false;
        // Select fires only on the frame the button goes down, only with an empty hand, and not
        // while a vertex handle is hovered.
        if (enableXrSelectionInput &&
            xrSelectPressed &&
            !state.selectPressedPreviousFrame &&
            state.grabbedTransform == null &&
            !IsVertexHandleCollider(state.hoveredCollider))
        {
            selectTriggeredThisFrame = TrySelectShape(state, hand, rayOrigin, isLeftHand);
        }

        // When deferral is active, XR grab presses are masked out here; the keyboard still grabs.
        bool allowMetaInteractionSdkWholeObjectGrab = !ShouldDeferWholeObjectXrGrabToMetaInteractionSdk();
        bool grabPressed = keyboardHeld || ((allowMetaInteractionSdkWholeObjectGrab && xrPoseTracked) && ReadXrGrabPressed(device));
        // The consumed flag lasts until the grab button is released, so one press that resumed
        // auto-rotation cannot also grab.
        if (!grabPressed)
        {
            state.autoRotateResumeConsumedGrabPress = false;
        }

        if (selectTriggeredThisFrame)
        {
            state.autoRotateResumeConsumedGrabPress = true;
        }

        bool grabEligible = grabPressed && !state.autoRotateResumeConsumedGrabPress;
        // Letting go, or holding a consumed press, cancels any pending retry, clears the per-press
        // records and releases what is held.
        if (!grabEligible)
        {
            state.pendingGrabUntil = -1f;
            ResetResolvedGrabPressState(state);
            if (state.grabbedTransform != null)
            {
                Release(state, isLeftHand);
            }
        }
        else
        {
            // Example: with the 0.18 s default, a press first seen at unscaled time 10.00 allows
            // grab attempts until 10.18.
            if (!state.grabPressedPreviousFrame)
            {
                state.pendingGrabUntil = Time.unscaledTime + Mathf.Max(0f, xrGrabRetryWindowSeconds);
            }

            if (ShouldAttemptGrabWhileHeld(state, grabEligible))
            {
                TryGrab(state, hand, attachPoint, rayOrigin, isLeftHand);
            }
        }

        // While something is held, the retry window ends, selection is checked against the
        // grab-time record, and the object is moved for this frame.
        if (state.grabbedTransform != null)
        {
            state.pendingGrabUntil = -1f;
            ValidateHeldGrabState(state, isLeftHand);
            UpdateGrabbedObject(state);
        }

        // The marker is shown only with nothing held, only for a current hover target, and only
        // when markers are enabled.
        if (state.grabbedTransform == null && state.grabbedBody == null)
        {
            SetHoverMarkerVisible(state, state.hoveredCollider != null && showHoverMarkers);
        }

        // Storing grabEligible rather than the raw press makes the first eligible frame count as
        // the start of a press, and that frame opens the retry window.
        state.selectPressedPreviousFrame = xrSelectPressed;
        state.grabPressedPreviousFrame = grabEligible;
    }

    /// <summary>
    /// Chooses this hand's hover target from a near collider and a ray hit, pulses haptics when the
    /// target changes, and keeps the marker on the target.
    /// </summary>
    private void UpdateHoveredObject(HandState state, Transform hand, Transform rayOrigin, bool isLeftHand)
    {
        // When the quick menu controller reports a hovered ray distance for this hand, scene hover
        // is cleared for this frame.
        if (VrQuickMenuController.TryGetHoveredRayDistance(isLeftHand, out _))
        {
            state.hoveredCollider = null;
            state.hoveredByRay = false;
            state.hoveredRayHit = default(RaycastHit);
            SetHoverMarkerVisible(state, false);
            return;
        }

        Collider bestCollider = null;
        bool bestIsRay = false;
        RaycastHit bestHit = default(RaycastHit);
        // Uses the same radius and ray length as TryGrab, so what is hovered matches what a press
        // would resolve.
        ResolvePreferredGrabCandidate(hand, rayOrigin, isLeftHand, Mathf.Max(grabRadius, hoverRadius), Mathf.Max(0.25f, xrRayGrabDistance), out bestCollider, out bestIsRay, out bestHit);

        // For the same target in the same mode, only the ray hit and marker placement are
        // refreshed, with no pulse. A steady hover therefore does not buzz every frame.
        if (bestCollider == state.hoveredCollider && bestIsRay == state.hoveredByRay)
        {
            state.hoveredRayHit = bestHit;
            if (bestCollider != null)
            {
                UpdateHoverPresentation(state, bestCollider, isLeftHand);
            }
            return;
        }

        state.hoveredCollider = bestCollider;
        state.hoveredByRay = bestIsRay;
        state.hoveredRayHit = bestHit;

        if (bestCollider == null)
        {
            SetHoverMarkerVisible(state, false);
            return;
        }

        // A new target pulses only after the interval has elapsed. Ray hovers pulse weaker and
        // shorter than near hovers: 0.36/0.30 against 0.45/0.40.
        if (Time.unscaledTime >= state.nextHoverPulseAt)
        {
            PulseHand(isLeftHand, bestIsRay ? 0.36f : 0.45f, bestIsRay ? 0.30f : 0.40f);
            state.nextHoverPulseAt = Time.unscaledTime + Mathf.Max(0.05f, hoverPulseIntervalSeconds);
        }

        UpdateHoverPresentation(state, bestCollider, isLeftHand);
    }

    private void UpdateHoverPresentation(HandState state, Collider hovered, bool isLeftHand)
    {
        if (hovered == null)
        {
            return;
        }

        EnsureHoverMarker(state, isLeftHand);
        // The marker wraps the vertex handle when one is hovered, otherwise the whole body.
        Transform target = ResolveGrabTargetTransform(hovered);
        UpdateHoverMarkerTransform(state.hoverMarker, target);
        SetHoverMarkerVisible(state, showHoverMarkers);
    }

    /// <summary>
    /// Maps a collider to what a hover or grab is about: the enclosing vertex handle, else the
    /// rigidbody's transform, else the collider's own transform.
    /// </summary>
    private Transform ResolveGrabTargetTransform(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }

        if (TryGetVertexHandleTransform(collider, out Transform vertexHandle))
        {
            return vertexHandle;
        }

        return collider.attachedRigidbody != null ? collider.attachedRigidbody.transform : collider.transform;
    }

    private bool IsVertexHandleCollider(Collider collider)
    {
        return TryGetVertexHandleTransform(collider, out _);
    }

    /// <summary>
    /// Walks from the collider up its parents, looking for a name that starts with Vertex_ in any
    /// letter case. The walk stops after the first transform carrying its own Rigidbody, so a
    /// handle is found only between a collider and its body root, never above the root.
    /// </summary>
    private bool TryGetVertexHandleTransform(Collider collider, out Transform vertexHandle)
    {
        vertexHandle = null;
        if (collider == null)
        {
            return false;
        }

        Transform candidate = collider.transform;
        while (candidate != null)
        {
            if (candidate.name.StartsWith("Vertex_", StringComparison.OrdinalIgnoreCase))
            {
                vertexHandle = candidate;
                return true;
            }

            Rigidbody candidateBody = candidate.GetComponent<Rigidbody>();
            if (candidateBody != null && candidate == candidateBody.transform)
            {
                break;
            }

            candidate = candidate.parent;
        }

        return false;
    }

    /// <summary>
    /// Searches in two passes: first ignoring broad root proxy colliders, then accepting them if
    /// nothing else was in range. A body's wrapping sphere or box thus loses to its specific part
    /// colliders.
    /// </summary>
    private Collider FindClosestGrabCollider(Vector3 center, float radius)
    {
        Collider preferredCollider = FindClosestGrabCollider(center, radius, true);
        if (preferredCollider != null)
        {
            return preferredCollider;
        }

        return FindClosestGrabCollider(center, radius, false);
    }

    private Collider FindClosestGrabCollider(Vector3 center, float radius, bool ignoreBroadRootProxyColliders)
    {
        int hitCount = Physics.OverlapSphereNonAlloc(
            center,
            radius,
            grabOverlapHits,
            Physics.AllLayers,
            QueryTriggerInteraction.Ignore);

        // These fallback results sit in a fresh array and are not cleared afterwards.
        if (hitCount >= grabOverlapHits.Length)
        {
            Collider[] fallbackHits = Physics.OverlapSphere(center, radius, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            return FindClosestGrabColliderFromHits(
                fallbackHits,
                fallbackHits.Length,
                center,
                ignoreBroadRootProxyColliders,
                clearHits: false);
        }

        return FindClosestGrabColliderFromHits(
            grabOverlapHits,
            hitCount,
            center,
            ignoreBroadRootProxyColliders,
            clearHits: true);
    }

    /// <summary>
    /// Picks the best-scored collider by lower priority first (vertex handles 0, others 1), then by
    /// smaller distance from center to the collider surface. Example: a handle at 0.20 beats a body
    /// collider at 0.05, because priority is compared before distance.
    /// </summary>
    private Collider FindClosestGrabColliderFromHits(
        Collider[] hits,
        int hitCount,
        Vector3 center,
        bool ignoreBroadRootProxyColliders,
        bool clearHits)
    {
        Collider best = null;
        float bestDistance = float.PositiveInfinity;
        int bestPriority = int.MaxValue;
        int count = hits == null ? 0 : Mathf.Min(hitCount, hits.Length);

        for (int i = 0; i < count; i++)
        {
            Collider hit = hits[i];
            if (clearHits)
            {
                // Nulling each entry as it is read leaves no collider references in the shared
                // buffer after the scan.
                hits[i] = null;
            }

            if (ignoreBroadRootProxyColliders && IsBroadRootProxyCollider(hit))
            {
                continue;
            }

            if (!TryScoreGrabCollider(hit, center, out int candidatePriority, out float candidateDistance))
            {
                continue;
            }

            if (candidatePriority < bestPriority ||
                (candidatePriority == bestPriority && candidateDistance < bestDistance))
            {
                bestPriority = candidatePriority;
                bestDistance = candidateDistance;
                best = hit;
            }
        }

        return best;
    }

    /// <summary>
    /// Casts from the ray origin along its forward and sorts the hits by distance, since
    /// RaycastNonAlloc returns them unordered. It then picks the best hit with the same two passes
    /// as the overlap search. bestHit stays default when nothing qualifies.
    /// </summary>
    private Collider FindRaycastGrabCollider(Transform rayOrigin, float maxDistance, out RaycastHit bestHit)
    {
        bestHit = default(RaycastHit);
        if (rayOrigin == null)
        {
            return null;
        }

        int hitCount = Physics.RaycastNonAlloc(
            rayOrigin.position,
            rayOrigin.forward,
            grabRaycastHits,
            maxDistance,
            Physics.AllLayers,
            QueryTriggerInteraction.Ignore);

        if (hitCount <= 0)
        {
            return null;
        }

        RaycastHit[] sortedHits = grabRaycastHits;
        // A full buffer means hits may have been dropped, so the ray is recast with the allocating
        // RaycastAll.
        if (hitCount >= grabRaycastHits.Length)
        {
            sortedHits = Physics.RaycastAll(
                rayOrigin.position,
                rayOrigin.forward,
                maxDistance,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);
            hitCount = sortedHits == null ? 0 : sortedHits.Length;
            if (hitCount <= 0)
            {
                return null;
            }
        }

        System.Array.Sort(sortedHits, 0, hitCount, RaycastHitDistanceComparer);
        Collider preferredCollider = FindBestRaycastGrabCollider(
            sortedHits,
            hitCount,
            ignoreBroadRootProxyColliders: true,
            out bestHit);
        if (preferredCollider != null)
        {
            return preferredCollider;
        }

        return FindBestRaycastGrabCollider(
            sortedHits,
            hitCount,
            ignoreBroadRootProxyColliders: false,
            out bestHit);
    }

    /// <summary>
    /// Hits arrive sorted by distance. A lower priority replaces the best at any distance, and an
    /// equal priority replaces it only when strictly nearer, so the first hit of the best priority
    /// wins.
    /// </summary>
    private Collider FindBestRaycastGrabCollider(
        RaycastHit[] hits,
        int hitCount,
        bool ignoreBroadRootProxyColliders,
        out RaycastHit bestHit)
    {
        bestHit = default(RaycastHit);
        Collider best = null;
        int bestPriority = int.MaxValue;
        float bestDistance = float.PositiveInfinity;

        for (int i = 0; i < hitCount; i++)
        {
            Collider hitCollider = hits[i].collider;

            if (ignoreBroadRootProxyColliders && IsBroadRootProxyCollider(hitCollider))
            {
                continue;
            }

            // Only the priority and eligibility from scoring are used; ranking uses the hit's
            // distance along the ray.
            if (!TryScoreGrabCollider(hitCollider, hits[i].point, out int candidatePriority, out _))
            {
                continue;
            }

            if (candidatePriority > bestPriority)
            {
                continue;
            }

            if (candidatePriority == bestPriority && hits[i].distance >= bestDistance)
            {
                continue;
            }

            bestPriority = candidatePriority;
            bestDistance = hits[i].distance;
            best = hitCollider;
            bestHit = hits[i];
        }

        return best;
    }

    /// <summary>
    /// A collider is grabbable only if it is enabled, not a trigger, attached to a Rigidbody and,
    /// when a GeometryManager exists, on a shape it reports as interactable. Priority is 0 for
    /// vertex handles and 1 otherwise; distance runs from samplePoint to the collider's closest
    /// point.
    /// </summary>
    private bool TryScoreGrabCollider(Collider collider, Vector3 samplePoint, out int priority, out float distance)
    {
        priority = int.MaxValue;
        distance = float.PositiveInfinity;

        if (collider == null ||
            !collider.enabled ||
            collider.isTrigger ||
            collider.attachedRigidbody == null)
        {
            return false;
        }

        if (geometryManager != null && !geometryManager.IsShapeInteractable(collider.gameObject))
        {
            return false;
        }

        priority = IsVertexHandleCollider(collider) ? 0 : 1;
        distance = Vector3.Distance(samplePoint, collider.ClosestPoint(samplePoint));
        return true;
    }

    /// <summary>
    /// A broad root proxy is a sphere or box collider on the rigidbody's own transform whose body
    /// has at least two usable non-handle colliders, the proxy itself included. Example: a root
    /// sphere plus one child mesh collider makes 2, so it is a proxy; a root box alone makes 1, so
    /// it is not.
    /// </summary>
    private bool IsBroadRootProxyCollider(Collider collider)
    {
        if (collider == null || collider.attachedRigidbody == null)
        {
            return false;
        }

        if (collider.transform != collider.attachedRigidbody.transform)
        {
            return false;
        }

        if (!(collider is SphereCollider) && !(collider is BoxCollider))
        {
            return false;
        }

        return CountUsableBodyColliders(collider.attachedRigidbody) > 1;
    }

    /// <summary>
    /// Counts enabled, solid, non-handle colliders attached to this body, inactive children
    /// included. It stops at 2 because callers only ask whether there is more than one.
    /// </summary>
    private int CountUsableBodyColliders(Rigidbody body)
    {
        if (body == null)
        {
            return 0;
        }

        proxyColliderBuffer.Clear();
        body.GetComponentsInChildren(true, proxyColliderBuffer);
        int count = 0;

        for (int i = 0; i < proxyColliderBuffer.Count; i++)
        {
            Collider collider = proxyColliderBuffer[i];
            if (collider == null || collider.attachedRigidbody != body || !collider.enabled || collider.isTrigger)
            {
                continue;
            }

            if (IsVertexHandleCollider(collider))
            {
                continue;
            }

            count++;
            if (count > 1)
            {
                proxyColliderBuffer.Clear();
                return count;
            }
        }

        proxyColliderBuffer.Clear();
        return count;
    }

    /// <summary>
    /// Tries to make a shape current: first along the pointer ray through GeometryManager when XR
    /// is tracked, else from the hovered collider or the nearest collider around the hand. Returns
    /// true only when the selection resumed the shape's paused auto-rotation, and HandleHand then
    /// consumes the grab press.
    /// </summary>
    private bool TrySelectShape(HandState state, Transform hand, Transform rayOrigin, bool isLeftHand)
    {
        if (geometryManager == null)
        {
            return false;
        }

        if (VrQuickMenuController.TryGetHoveredRayDistance(isLeftHand, out _))
        {
            return false;
        }

        // Captured before selecting, so the resume helpers act only when selection lands on the
        // shape that was already current.
        GameObject previouslyCurrentRoot = geometryManager.GetCurrentShape();
        bool selectedShape = false;

        if (ShouldUseXrInput(isLeftHand) && rayOrigin != null)
        {
            Ray pointerRay = new Ray(rayOrigin.position, rayOrigin.forward);
            selectedShape = geometryManager.TrySelectShapeFromRay(pointerRay, Mathf.Max(0.25f, xrRayGrabDistance), true);
        }

        if (!selectedShape)
        {
            Collider selectionCollider = state.hoveredCollider;
            if (selectionCollider == null)
            {
                selectionCollider = FindClosestGrabCollider(hand.position, Mathf.Max(grabRadius, hoverRadius));
            }

            Transform selectionTarget = ResolveGrabTargetTransform(selectionCollider);
            GameObject selectedSceneObject = selectionTarget != null ? selectionTarget.gameObject : null;
            if (selectedSceneObject != null)
            {
                selectedShape = geometryManager.TrySelectShapeFromSceneObject(selectedSceneObject, true);
            }
        }

        if (selectedShape)
        {
            // Resuming on selection happens only when grabs pause auto-rotation temporarily and
            // holdAutoRotatePauseAfterManualGrab is off.
            bool pauseAutoRotateForManualControl = !stopAutoRotateOnManualGrab && !holdAutoRotatePauseAfterManualGrab;
            bool resumedSelectedShapeRotation = pauseAutoRotateForManualControl &&
                                               TryResumeSelectedShapeAutoRotationForEngagement(previouslyCurrentRoot);
            if (pauseAutoRotateForManualControl && !resumedSelectedShapeRotation)
            {
                TryResumeCurrentShapeOnlyWhenReengagingSameHeldShape(previouslyCurrentRoot);
            }

            // Selection pulses whether or not rotation was resumed, a little weaker when the hover
            // was by ray.
            PulseHand(isLeftHand, state.hoveredByRay ? 0.42f : 0.50f, 0.35f);
            return resumedSelectedShapeRotation;
        }

        return false;
    }

    /// <summary>
    /// Resumes auto-rotation only when the current shape after selection is the one that was
    /// current before and GeometryManager reports it temporarily paused. Re-selecting a paused
    /// shape thus restarts it.
    /// </summary>
    private bool TryResumeSelectedShapeAutoRotationForEngagement(GameObject previouslyCurrentRoot)
    {
        if (stopAutoRotateOnManualGrab)
        {
            return false;
        }

        if (geometryManager == null)
        {
            return false;
        }

        GameObject resolvedCurrentRoot = geometryManager.GetCurrentShape();
        if (resolvedCurrentRoot == null ||
            resolvedCurrentRoot != previouslyCurrentRoot ||
            !geometryManager.IsShapeAutoRotationTemporarilyPaused(resolvedCurrentRoot))
        {
            return false;
        }

        geometryManager.ResumeShapeAutoRotationTemporarily(resolvedCurrentRoot);
        return true;
    }

    /// <summary>
    /// Same checks as the method above without the stopAutoRotateOnManualGrab guard; it does not
    /// report whether it resumed.
    /// </summary>
    private void TryResumeCurrentShapeOnlyWhenReengagingSameHeldShape(GameObject previouslyCurrentRoot)
    {
        if (geometryManager == null)
        {
            return;
        }

        GameObject resolvedCurrentRoot = geometryManager.GetCurrentShape();
        if (resolvedCurrentRoot == null ||
            resolvedCurrentRoot != previouslyCurrentRoot ||
            !geometryManager.IsShapeAutoRotationTemporarilyPaused(resolvedCurrentRoot))
        {
            return;
        }

        geometryManager.ResumeShapeAutoRotationTemporarily(resolvedCurrentRoot);
    }

    /// <summary>
    /// Settles on a target collider and grab mode (ray or direct), then takes the body. It records
    /// restore and follow data, makes the body kinematic, aligns it, selects it and pauses or stops
    /// its auto-rotation. Direct grabs are preferred over ray grabs whenever the hand is close
    /// enough to a collider.
    /// </summary>
    private void TryGrab(HandState state, Transform hand, Transform attachPoint, Transform rayOrigin, bool isLeftHand)
    {
        if (VrQuickMenuController.TryGetHoveredRayDistance(isLeftHand, out _))
        {
            return;
        }

        // Starts from the hover result, which was computed earlier this frame or on an earlier
        // frame.
        Collider targetCollider = state.hoveredCollider;
        RaycastHit hoveredRayHit = state.hoveredRayHit;
        bool grabbedByRay = state.hoveredByRay && state.hoveredCollider != null;
        Collider nearCandidate = hand != null
            ? FindClosestGrabCollider(hand.position, Mathf.Max(grabRadius, hoverRadius))
            : null;

        // A near collider within the direct priority distance can override the hover result;
        // ShouldPreferFreshNearGrabCandidate lists the cases.
        if (ShouldPreferFreshNearGrabCandidate(nearCandidate, targetCollider, grabbedByRay, hand))
        {
            targetCollider = ResolvePreferredDirectGrabCollider(nearCandidate, hand.position);
            grabbedByRay = false;
            hoveredRayHit = default(RaycastHit);
        }

        // With nothing hovered, near and ray candidates are resolved now in the same way hover
        // does it.
        if (targetCollider == null)
        {
            ResolvePreferredGrabCandidate(hand, rayOrigin, isLeftHand, Mathf.Max(grabRadius, hoverRadius), Mathf.Max(0.25f, xrRayGrabDistance), out targetCollider, out grabbedByRay, out hoveredRayHit);
        }
        else if (grabbedByRay && hand != null)
        {
            // A ray target whose body has a collider within direct range becomes a direct grab.
            // Otherwise a near collider still wins when ShouldPreferNearGrabOverExplicitRay allows
            // it.
            if (TryPromoteResolvedRayTargetToDirectGrab(targetCollider, hand.position, out Collider rayPromotedCollider))
            {
                targetCollider = rayPromotedCollider;
                grabbedByRay = false;
                hoveredRayHit = default(RaycastHit);
            }
            else
            {
                Collider currentNearCandidate = FindClosestGrabCollider(hand.position, Mathf.Max(grabRadius, hoverRadius));
                if (currentNearCandidate != null && ShouldPreferNearGrabOverExplicitRay(currentNearCandidate, hand))
                {
                    targetCollider = currentNearCandidate;
                    grabbedByRay = false;
                    hoveredRayHit = default(RaycastHit);
                }
            }
        }

        // A second promotion pass, which also covers ray targets that came from
        // ResolvePreferredGrabCandidate in the first branch.
        if (grabbedByRay &&
            hand != null &&
            TryPromoteResolvedRayTargetToDirectGrab(targetCollider, hand.position, out Collider sanitizedCollider))
        {
            targetCollider = sanitizedCollider;
            grabbedByRay = false;
            hoveredRayHit = default(RaycastHit);
        }

        // Only rigidbody-backed targets on interactable shapes can be grabbed.
        if (targetCollider == null || targetCollider.attachedRigidbody == null)
        {
            return;
        }

        if (geometryManager != null && !geometryManager.IsShapeInteractable(targetCollider.gameObject))
        {
            return;
        }

        // A vertex handle is swapped for the closest non-handle collider of its body, measured
        // from the ray hit or the hand, and the grab then becomes direct.
        if (!allowWholeObjectGrabWhenVertexTargeted && IsVertexHandleCollider(targetCollider))
        {
            Vector3 vertexResolveSample = grabbedByRay ? hoveredRayHit.point : hand.position;
            if (!TryResolveWholeObjectColliderFromVertexTarget(targetCollider, vertexResolveSample, out Collider wholeObjectCollider))
            {
                return;
            }

            targetCollider = wholeObjectCollider;
            grabbedByRay = false;
            hoveredRayHit = default(RaycastHit);
        }

        // Direct grabs settle on the body's root collider if it has one, else on its collider
        // nearest the hand.
        if (!grabbedByRay && hand != null)
        {
            targetCollider = ResolvePreferredDirectGrabCollider(targetCollider, hand.position);
        }

        // The body's transform is what moves, even when the target collider sits on a child.
        Rigidbody body = targetCollider.attachedRigidbody;
        Transform target = body.transform;

        state.grabbedTransform = target;
        state.grabbedBody = body;
        state.originalParent = target.parent;
        state.originalKinematic = body.isKinematic;
        // Ray grabs follow the attach point when set, and direct grabs follow the hand; each falls
        // back to the other.
        state.followAnchor = ResolveFollowAnchor(hand, attachPoint, grabbedByRay);
        state.followRayOrigin = grabbedByRay ? rayOrigin : null;
        // Following the ray needs a ray origin; a ray grab without one moves like a direct grab.
        state.followUsingRay = grabbedByRay && rayOrigin != null;
        state.previousFollowAnchorPosition = state.followAnchor != null ? state.followAnchor.position : target.position;
        state.grabStartAnchorPosition = state.previousFollowAnchorPosition;
        // The grab point is stored in body-local space, so later frames can find where it now is
        // after the body moves or rotates.
        Vector3 grabPoint = ResolveGrabPoint(targetCollider, hand, state.followAnchor, grabbedByRay, hoveredRayHit, target.position);
        state.grabStartWorldPoint = grabPoint;
        state.localGrabPoint = target.InverseTransformPoint(grabPoint);
        // Ray grabs start at rayGrabMinDistance or more, while direct grabs use distance 0 and a
        // depth scale of 1.
        state.initialRayGrabDistance = grabbedByRay ? Mathf.Max(rayGrabMinDistance, hoveredRayHit.distance) : 0f;
        state.rayGrabDistance = state.initialRayGrabDistance;
        state.rayDepthScale = grabbedByRay ? ResolveRayGrabDepthScale(state.followAnchor, state.initialRayGrabDistance) : 1f;
        // Colliders are suspended before the kinematic switch and the alignment; Release restores
        // them.
        SuspendNonEssentialGrabColliders(state, targetCollider);

        // Velocities are zeroed before switching to kinematic so no motion left from simulation
        // remains. A body that was already kinematic is left alone and stays kinematic after
        // release.
        if (!body.isKinematic)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
        }

        // Runs after localGrabPoint is set, because the alignment needs it to keep the grabbed
        // point in place.
        ApplyObserverAlignmentWithoutMovingGrabPoint(state, target);
        // Per-press record that ValidateHeldGrabState compares against and that blocks a second
        // grab on the same press.
        state.grabResolvedThisPress = true;
        state.resolvedRuntimeIdOnPress = geometryManager != null ? geometryManager.GetShapeRuntimeId(target.gameObject) : -1;
        state.resolvedObjectName = target.name;
        state.resolvedObjectPositionOnPress = target.position;
        state.selectionDriftLoggedThisPress = false;
        state.heldObjectDriftLoggedThisPress = false;
        // Hover is cleared so it is recomputed after release rather than reused.
        state.hoveredCollider = null;
        state.hoveredByRay = false;
        state.hoveredRayHit = default(RaycastHit);
        SetHoverMarkerVisible(state, false);

        PulseHand(isLeftHand, 0.95f, 0.9f);
        // Additive when the other hand holds a different object, or when several shapes are
        // selected and this one is not among them; otherwise exclusive.
        bool preserveAdditiveSelection = ShouldUseAdditiveSelectionForGrabTarget(target.gameObject, isLeftHand);
        bool selectionApplied = ApplyGrabSelection(target.gameObject, preserveAdditiveSelection);
        int expectedRuntimeId = state.resolvedRuntimeIdOnPress;
        int actualRuntimeId = geometryManager != null ? geometryManager.GetCurrentShapeRuntimeId() : -1;
        // If the current shape id after selecting differs from the grabbed shape's id, selection
        // is requested once more and the id is re-read for the log. Ids of 0 or less skip the
        // check.
        if (expectedRuntimeId > 0 && actualRuntimeId != expectedRuntimeId)
        {
            geometryManager?.TrySelectShapeFromSceneObjectForGrab(target.gameObject, preserveAdditiveSelection);
            actualRuntimeId = geometryManager != null ? geometryManager.GetCurrentShapeRuntimeId() : -1;
        }
        state.resumeAutoRotateAfterGrab = false;
        if (geometryManager != null)
        {
            geometryManager.MarkAutomationMotionManuallyControlled(target.gameObject, 0.9f);
            if (stopAutoRotateOnManualGrab)
            {
                geometryManager.StopShapeAutoRotationForManualControl(target.gameObject, true);
            }
            else
            {
                Transform expectedAssemblyTransform = target;
                // resumeAutoRotateAfterGrab keeps what EnsureShapeAutoRotationTemporarilyPaused
                // returned. When that is false yet the shape still reports a temporary pause, the
                // pause is lifted.
                state.resumeAutoRotateAfterGrab = geometryManager.EnsureShapeAutoRotationTemporarilyPaused(target.gameObject);
                if (!state.resumeAutoRotateAfterGrab &&
                    geometryManager.IsShapeAutoRotationTemporarilyPaused(expectedAssemblyTransform.gameObject))
                {
                    geometryManager?.ResumeShapeAutoRotationTemporarily(expectedAssemblyTransform.gameObject);
                }
            }
        }
        RuntimeBreadcrumbLog.Write(
            "grab",
            string.Format(
                "{0} acquired {1}{2} mode={3} start={4} selectedAfter={5} selectionApplied={6} selectionMode={7}",
                isLeftHand ? "left" : "right",
                expectedRuntimeId > 0 ? "#" + expectedRuntimeId + " " : string.Empty,
                target.name,
                grabbedByRay ? "ray" : "direct",
                target.position,
                actualRuntimeId,
                selectionApplied,
                preserveAdditiveSelection ? "additive" : "exclusive"));
        // Setting the drift flag here makes ValidateHeldGrabState count this mismatch as already
        // logged.
        if (expectedRuntimeId > 0 && actualRuntimeId != expectedRuntimeId)
        {
            RuntimeBreadcrumbLog.Write(
                "grab",
                string.Format(
                    "{0} selection mismatch after acquire expected=#{1} actual=#{2} target={3}",
                    isLeftHand ? "left" : "right",
                    expectedRuntimeId,
                    actualRuntimeId,
                    target.name));
            state.selectionDriftLoggedThisPress = true;
        }

        Debug.Log("Grabbed " + target.name + " with " + (isLeftHand ? "left" : "right") + " hand");
    }

    /// <summary>
    /// Undoes a grab: parent, suspended colliders, then kinematic flag. It then logs, stops
    /// auto-rotation in stop mode, calls GeometryManager's layout save and wipes all per-grab and
    /// hover fields. It does nothing when the hand holds nothing.
    /// </summary>
    private void Release(HandState state, bool isLeftHand)
    {
        if (state.grabbedTransform == null)
        {
            return;
        }

        Transform released = state.grabbedTransform;
        Rigidbody body = state.grabbedBody;

        // The parent is changed only when it differs, and keeping world position leaves the object
        // where it was released.
        if (released.parent != state.originalParent)
        {
            released.SetParent(state.originalParent, true);
        }

        RestoreSuspendedGrabColliders(state);

        if (body != null)
        {
            body.isKinematic = state.originalKinematic;
        }

        PulseHand(isLeftHand, 0.55f, 0.55f);
        int releasedRuntimeId = geometryManager != null ? geometryManager.GetShapeRuntimeId(released.gameObject) : -1;
        RuntimeBreadcrumbLog.Write(
            "grab",
            string.Format(
                "{0} released {1}{2} at={3}",
                isLeftHand ? "left" : "right",
                releasedRuntimeId > 0 ? "#" + releasedRuntimeId + " " : string.Empty,
                released.name,
                released.position));
        Debug.Log("Released " + released.name + " from " + (isLeftHand ? "left" : "right") + " hand");
        if (stopAutoRotateOnManualGrab)
        {
            geometryManager?.StopShapeAutoRotationForManualControl(released.gameObject, false);
        }
        // Called after each release when a GeometryManager exists; GeometryManager decides whether
        // anything is saved.
        geometryManager?.SaveAmbientLayoutIfEnabled();

        state.grabbedTransform = null;
        state.grabbedBody = null;
        state.originalParent = null;
        state.originalKinematic = false;
        state.followAnchor = null;
        state.followRayOrigin = null;
        state.previousFollowAnchorPosition = Vector3.zero;
        state.grabStartAnchorPosition = Vector3.zero;
        state.grabStartWorldPoint = Vector3.zero;
        state.localGrabPoint = Vector3.zero;
        state.rayGrabDistance = 0f;
        state.initialRayGrabDistance = 0f;
        state.rayDepthScale = 0f;
        state.followUsingRay = false;
        state.resumeAutoRotateAfterGrab = false;
        state.hoveredCollider = null;
        state.hoveredByRay = false;
        state.hoveredRayHit = default(RaycastHit);
        // Forces a controller lookup on the next XR frame.
        nextDeviceRefreshAt = 0f;
        ResetResolvedGrabPressState(state);
    }

    private void ReleaseIfHeld(HandState state, bool isLeftHand)
    {
        if (state.grabbedTransform != null)
        {
            Release(state, isLeftHand);
        }
    }

    /// <summary>
    /// Besides hover, this clears press edges and the retry window, so a button still held
    /// afterwards counts as a new press on the next frame.
    /// </summary>
    private void ClearHover(HandState state)
    {
        state.hoveredCollider = null;
        state.hoveredByRay = false;
        state.hoveredRayHit = default(RaycastHit);
        state.pendingGrabUntil = -1f;
        state.grabPressedPreviousFrame = false;
        state.selectPressedPreviousFrame = false;
        state.autoRotateResumeConsumedGrabPress = false;
        ResetResolvedGrabPressState(state);
        SetHoverMarkerVisible(state, false);
    }

    private void ResetResolvedGrabPressState(HandState state)
    {
        state.grabResolvedThisPress = false;
        state.resolvedRuntimeIdOnPress = -1;
        state.resolvedObjectName = string.Empty;
        state.resolvedObjectPositionOnPress = Vector3.zero;
        state.selectionDriftLoggedThisPress = false;
        state.heldObjectDriftLoggedThisPress = false;
    }

    /// <summary>
    /// Disables each enabled solid collider of the held body that sits on a child transform. When
    /// the body root has no enabled collider of its own, the collider that was grabbed is kept, so
    /// the body keeps at least one. Any earlier suspension is restored first, so a collider is
    /// never recorded twice.
    /// </summary>
    private void SuspendNonEssentialGrabColliders(HandState state, Collider activeGrabCollider)
    {
        if (!suspendChildCollidersWhileGrabbed || state == null || state.grabbedBody == null)
        {
            return;
        }

        RestoreSuspendedGrabColliders(state);

        Rigidbody body = state.grabbedBody;
        // Checked before filling bodyColliderBuffer, because HasEnabledRootBodyCollider uses and
        // empties the same buffer.
        bool hasRootBodyCollider = HasEnabledRootBodyCollider(body);
        body.GetComponentsInChildren(true, bodyColliderBuffer);
        for (int i = 0; i < bodyColliderBuffer.Count; i++)
        {
            Collider candidate = bodyColliderBuffer[i];
            if (candidate == null || candidate.attachedRigidbody != body || !candidate.enabled || candidate.isTrigger)
            {
                continue;
            }

            if (candidate.transform == body.transform)
            {
                continue;
            }

            if (!hasRootBodyCollider && candidate == activeGrabCollider)
            {
                continue;
            }

            candidate.enabled = false;
            state.suspendedGrabColliders.Add(candidate);
        }

        bodyColliderBuffer.Clear();
        if (state.suspendedGrabColliders.Count > 0)
        {
            int runtimeId = geometryManager != null ? geometryManager.GetShapeRuntimeId(body.gameObject) : -1;
            RuntimeBreadcrumbLog.Write(
                "grab",
                "suspended " + state.suspendedGrabColliders.Count + " child colliders while holding " +
                (runtimeId > 0 ? "#" + runtimeId + " " : string.Empty) +
                body.name);
        }
    }

    private void RestoreSuspendedGrabColliders(HandState state)
    {
        if (state == null || state.suspendedGrabColliders.Count == 0)
        {
            return;
        }

        for (int i = 0; i < state.suspendedGrabColliders.Count; i++)
        {
            Collider collider = state.suspendedGrabColliders[i];
            if (collider != null)
            {
                collider.enabled = true;
            }
        }

        state.suspendedGrabColliders.Clear();
    }

    /// <summary>
    /// Looks only at colliders on the body's own GameObject, not its children.
    /// </summary>
    private bool HasEnabledRootBodyCollider(Rigidbody body)
    {
        if (body == null)
        {
            return false;
        }

        body.GetComponents(bodyColliderBuffer);
        for (int i = 0; i < bodyColliderBuffer.Count; i++)
        {
            Collider collider = bodyColliderBuffer[i];
            if (collider != null && collider.enabled && !collider.isTrigger && collider.attachedRigidbody == body)
            {
                bodyColliderBuffer.Clear();
                return true;
            }
        }

        bodyColliderBuffer.Clear();
        return false;
    }

    private bool ApplyGrabSelection(GameObject targetShape, bool additiveSelection)
    {
        if (geometryManager == null || targetShape == null)
        {
            return false;
        }

        return geometryManager.TrySelectShapeFromSceneObjectForGrab(targetShape, additiveSelection);
    }

    private bool ShouldUseAdditiveSelectionForGrabTarget(GameObject targetShape, bool isLeftHand)
    {
        if (geometryManager == null || targetShape == null)
        {
            return false;
        }

        HandState otherState = GetOtherHandState(isLeftHand);
        if (otherState.grabbedTransform != null && otherState.grabbedTransform.gameObject != targetShape)
        {
            return true;
        }

        // With several shapes selected, a target outside them is added to the set rather than
        // replacing it.
        return geometryManager.GetSelectionCount() > 1 && !geometryManager.IsShapeSelected(targetShape);
    }

    /// <summary>
    /// While holding, additive selection is kept if the other hand holds a different object or more
    /// than one shape is selected.
    /// </summary>
    private bool ShouldPreserveAdditiveSelectionWhileHolding(HandState state, bool isLeftHand)
    {
        if (geometryManager == null || state == null || state.grabbedTransform == null)
        {
            return false;
        }

        HandState otherState = GetOtherHandState(isLeftHand);
        if (otherState.grabbedTransform != null && otherState.grabbedTransform != state.grabbedTransform)
        {
            return true;
        }

        return geometryManager.GetSelectionCount() > 1;
    }

    /// <summary>
    /// Runs every frame while holding. It logs once per press if the held object's runtime id has
    /// changed since the grab, then checks that the object is still selected: among the selected
    /// shapes in additive mode, or as the current shape in exclusive mode. Selection is requested
    /// again when it is not.
    /// </summary>
    private void ValidateHeldGrabState(HandState state, bool isLeftHand)
    {
        if (state.grabbedTransform == null || geometryManager == null)
        {
            return;
        }

        int actualRuntimeId = geometryManager.GetShapeRuntimeId(state.grabbedTransform.gameObject);
        if (state.resolvedRuntimeIdOnPress > 0 &&
            actualRuntimeId > 0 &&
            actualRuntimeId != state.resolvedRuntimeIdOnPress &&
            !state.heldObjectDriftLoggedThisPress)
        {
            RuntimeBreadcrumbLog.Write(
                "grab",
                string.Format(
                    "{0} held object drift expected=#{1} actual=#{2} startPos={3} currentPos={4} target={5}",
                    isLeftHand ? "left" : "right",
                    state.resolvedRuntimeIdOnPress,
                    actualRuntimeId,
                    state.resolvedObjectPositionOnPress,
                    state.grabbedTransform.position,
                    state.grabbedTransform.name));
            state.heldObjectDriftLoggedThisPress = true;
        }

        // Without a valid id from grab time there is nothing to compare selection against.
        if (state.resolvedRuntimeIdOnPress <= 0)
        {
            return;
        }

        bool preserveAdditiveSelection = ShouldPreserveAdditiveSelectionWhileHolding(state, isLeftHand);
        if (preserveAdditiveSelection)
        {
            bool expectedShapeSelected = geometryManager.IsShapeSelected(state.grabbedTransform.gameObject);
            if (!expectedShapeSelected)
            {
                bool restoredSelection = geometryManager.TrySelectShapeFromSceneObjectForGrab(state.grabbedTransform.gameObject, true);
                // A failed restore is logged once per drift episode, and a successful restore is
                // always logged. The flag resets once selection is back, so a later drift logs
                // again.
                if (!state.selectionDriftLoggedThisPress || restoredSelection)
                {
                    RuntimeBreadcrumbLog.Write(
                        "grab",
                        string.Format(
                            "{0} additive selection drift restored expected=#{1} target={2} restored={3}",
                            isLeftHand ? "left" : "right",
                            state.resolvedRuntimeIdOnPress,
                            state.grabbedTransform.name,
                            restoredSelection));
                    state.selectionDriftLoggedThisPress = true;
                }
            }
            else
            {
                state.selectionDriftLoggedThisPress = false;
            }

            return;
        }

        int selectedRuntimeId = geometryManager.GetCurrentShapeRuntimeId();
        if (selectedRuntimeId != state.resolvedRuntimeIdOnPress)
        {
            geometryManager.TrySelectShapeFromSceneObjectForGrab(state.grabbedTransform.gameObject, false);
            int restoredRuntimeId = geometryManager.GetCurrentShapeRuntimeId();
            // A successful exclusive restore is logged once per drift episode, and a restore that
            // fails to reach the expected id is logged each frame.
            if (!state.selectionDriftLoggedThisPress || restoredRuntimeId != state.resolvedRuntimeIdOnPress)
            {
                RuntimeBreadcrumbLog.Write(
                    "grab",
                    string.Format(
                        "{0} selection drift while holding expected=#{1} before=#{2} after=#{3} target={4}",
                        isLeftHand ? "left" : "right",
                        state.resolvedRuntimeIdOnPress,
                        selectedRuntimeId,
                        restoredRuntimeId,
                        state.grabbedTransform.name));
                state.selectionDriftLoggedThisPress = true;
            }
        }
        else
        {
            state.selectionDriftLoggedThisPress = false;
        }
    }

    /// <summary>
    /// Moves the held body by translation only, never rotation, so the stored local grab point
    /// lands on this frame's target. The target is a point along the ray for ray grabs, or the
    /// scaled or raw anchor position for direct grabs. Each step passes through
    /// TrySanitizeGrabDelta, and a non-finite step skips the frame.
    /// </summary>
    private void UpdateGrabbedObject(HandState state)
    {
        if (state.grabbedTransform == null)
        {
            return;
        }

        if (state.followUsingRay && state.followRayOrigin != null)
        {
            float desiredDistance = ResolveDesiredRayGrabDistance(state);
            // The target sits at desiredDistance along the ray origin's current forward, so aiming
            // the controller swings the object.
            Vector3 desiredPoint = state.followRayOrigin.position + state.followRayOrigin.forward * desiredDistance;
            Vector3 currentPoint = state.grabbedTransform.TransformPoint(state.localGrabPoint);
            Vector3 delta = desiredPoint - currentPoint;
            if (!TrySanitizeGrabDelta(delta, out delta))
            {
                return;
            }

            if (delta.sqrMagnitude > 0f)
            {
                state.grabbedTransform.position += delta;
                geometryManager?.MarkAutomationMotionManuallyControlled(state.grabbedTransform.gameObject, 0.9f);
            }

            // rayGrabDistance only records the last value. The next frame recomputes from
            // initialRayGrabDistance, so depth is measured from the grab pose rather than
            // accumulated.
            state.rayGrabDistance = desiredDistance;
            if (state.followAnchor != null)
            {
                state.previousFollowAnchorPosition = state.followAnchor.position;
            }
            return;
        }

        // A direct grab with no anchor stays where it is.
        if (state.followAnchor == null)
        {
            return;
        }

        Vector3 currentAnchorPosition = state.followAnchor.position;
        Vector3 desiredGrabPoint = ResolveDesiredDirectGrabPoint(state, currentAnchorPosition);
        Vector3 currentGrabPoint = state.grabbedTransform.TransformPoint(state.localGrabPoint);
        Vector3 moveDelta = desiredGrabPoint - currentGrabPoint;
        if (!TrySanitizeGrabDelta(moveDelta, out moveDelta))
        {
            return;
        }

        if (moveDelta.sqrMagnitude > 0f)
        {
            state.grabbedTransform.position += moveDelta;
            geometryManager?.MarkAutomationMotionManuallyControlled(state.grabbedTransform.gameObject, 0.9f);
        }

        state.previousFollowAnchorPosition = currentAnchorPosition;
    }

    /// <summary>
    /// Rejects NaN or infinite steps and shortens steps longer than maxGrabFrameDelta (at least
    /// 0.05), keeping their direction. Example: with the default 2.5, a 4 m jump becomes 2.5 m, and
    /// the object catches up on later frames because the target is recomputed each time.
    /// </summary>
    private bool TrySanitizeGrabDelta(Vector3 delta, out Vector3 sanitized)
    {
        sanitized = delta;
        if (!IsFiniteVector(delta))
        {
            return false;
        }

        float maxDelta = Mathf.Max(0.05f, maxGrabFrameDelta);
        if (delta.sqrMagnitude > maxDelta * maxDelta)
        {
            sanitized = delta.normalized * maxDelta;
        }

        return true;
    }

    /// <summary>
    /// Ray grabs use the collider's closest point to the ray hit. Direct grabs use the collider's
    /// closest point to the follow anchor, else to the hand, else to fallbackPosition.
    /// </summary>
    private static Vector3 ResolveGrabPoint(Collider targetCollider, Transform hand, Transform followAnchor, bool grabbedByRay, RaycastHit rayHit, Vector3 fallbackPosition)
    {
        if (grabbedByRay)
        {
            return targetCollider != null ? targetCollider.ClosestPoint(rayHit.point) : rayHit.point;
        }

        Vector3 sampleOrigin = followAnchor != null
            ? followAnchor.position
            : (hand != null ? hand.position : fallbackPosition);
        if (targetCollider == null)
        {
            return sampleOrigin;
        }

        Vector3 closestPoint = targetCollider.ClosestPoint(sampleOrigin);
        // A NaN closest point falls back to the sample origin.
        if (!float.IsNaN(closestPoint.x) && !float.IsNaN(closestPoint.y) && !float.IsNaN(closestPoint.z))
        {
            return closestPoint;
        }

        return sampleOrigin;
    }

    private static bool IsFiniteVector(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
               !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
               !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    private static Transform ResolveFollowAnchor(Transform hand, Transform attachPoint, bool grabbedByRay)
    {
        if (grabbedByRay)
        {
            return attachPoint != null ? attachPoint : hand;
        }

        return hand != null ? hand : attachPoint;
    }

    /// <summary>
    /// Rotates the target to face the observer, then translates it back so the grabbed point is
    /// where it was before the rotation; the object turns about the hand's spot.
    /// </summary>
    private void ApplyObserverAlignmentWithoutMovingGrabPoint(HandState state, Transform target)
    {
        if (!ShouldApplyObserverAlignmentOnGrab(state, target))
        {
            return;
        }

        Vector3 grabbedPointBeforeRotation = target.TransformPoint(state.localGrabPoint);
        AlignGrabbedObjectToObserver(target);
        Vector3 grabbedPointAfterRotation = target.TransformPoint(state.localGrabPoint);
        target.position += grabbedPointBeforeRotation - grabbedPointAfterRotation;
    }

    /// <summary>
    /// Applies only to ray follows, and only with orientTowardObserverOnGrab on.
    /// </summary>
    private bool ShouldApplyObserverAlignmentOnGrab(HandState state, Transform target)
    {
        if (!orientTowardObserverOnGrab || state == null || target == null)
        {
            return false;
        }

        return state.followUsingRay;
    }

    /// <summary>
    /// Depth amplification for ray grabs: ray distance divided by the hand's distance from the
    /// camera, times rayGrabDepthScaleMultiplier, clamped to 1..rayGrabMaxDepthScale. Example: hit
    /// at 2.0 m, hand 0.5 m from the camera: 2.0 / 0.5 = 4, times 1.8 = 7.2, clamped to 6.5.
    /// Returns 1 when scaling is off, no camera exists or the hand is within 0.05 of the camera.
    /// </summary>
    private float ResolveRayGrabDepthScale(Transform followAnchor, float initialDistance)
    {
        if (!scaleRayGrabDepthFromHandMotion || followAnchor == null)
        {
            return 1f;
        }

        Camera observer = ResolveObserverCamera();
        if (observer == null)
        {
            return 1f;
        }

        float anchorDistanceFromObserver = Vector3.Distance(observer.transform.position, followAnchor.position);
        if (anchorDistanceFromObserver < 0.05f)
        {
            return 1f;
        }

        float directRayRatio = initialDistance / anchorDistanceFromObserver;
        float size = Mathf.Clamp(directRayRatio * Mathf.Max(0f, rayGrabDepthScaleMultiplier), 1f, Mathf.Max(1f, rayGrabMaxDepthScale));
        return size;
    }

    /// <summary>
    /// Target distance along the ray: the grab-time distance plus hand motion along the camera's
    /// forward since the grab, times the depth scale, never below rayGrabMinDistance. Example:
    /// start 2.0 m, scale 1.8, hand pushed 0.1 m forward gives 2.18 m; pulled back 0.1 m gives 1.82
    /// m.
    /// </summary>
    private float ResolveDesiredRayGrabDistance(HandState state)
    {
        float desiredDistance = state.initialRayGrabDistance > 0f
            ? state.initialRayGrabDistance
            : state.rayGrabDistance;
        if (!scaleRayGrabDepthFromHandMotion || state.followAnchor == null)
        {
            return Mathf.Max(rayGrabMinDistance, desiredDistance);
        }

        Camera observer = ResolveObserverCamera();
        // Falls back to the ray direction, then to world forward, when no camera is found.
        Vector3 viewDirection = observer != null ? observer.transform.forward : (state.followRayOrigin != null ? state.followRayOrigin.forward : Vector3.forward);
        if (viewDirection.sqrMagnitude < 0.0001f)
        {
            viewDirection = Vector3.forward;
        }
        viewDirection.Normalize();

        Vector3 anchorDelta = state.followAnchor.position - state.grabStartAnchorPosition;
        float depthMotion = Vector3.Dot(anchorDelta, viewDirection);
        desiredDistance += depthMotion * Mathf.Max(1f, state.rayDepthScale);

        return Mathf.Max(rayGrabMinDistance, desiredDistance);
    }

    /// <summary>
    /// Target for direct grabs. With scaling off, the grab point is driven to the anchor position
    /// itself. Otherwise hand displacement since the grab is split into lateral, vertical and depth
    /// parts on observer axes, and each part is multiplied and added to the grab-time point.
    /// Example: moving the hand 0.1 m right and 0.1 m away gives 0.28 m right and 0.42 m away with
    /// the defaults.
    /// </summary>
    private Vector3 ResolveDesiredDirectGrabPoint(HandState state, Vector3 currentAnchorPosition)
    {
        if (!ShouldApplyScaledDirectGrabMotion())
        {
            return currentAnchorPosition;
        }

        Vector3 anchorDelta = currentAnchorPosition - state.grabStartAnchorPosition;
        // With no hand motion the target is exactly the grab-time point.
        if (anchorDelta.sqrMagnitude <= 0f)
        {
            return state.grabStartWorldPoint;
        }

        if (!TryResolveDirectGrabAxes(state, out Vector3 lateralAxis, out Vector3 verticalAxis, out Vector3 depthAxis))
        {
            // Without a camera, the whole displacement uses the largest multiplier, 4.2 with the
            // defaults.
            float fallbackScale = Mathf.Max(1f, Mathf.Max(directGrabLateralScaleMultiplier, Mathf.Max(directGrabVerticalScaleMultiplier, directGrabDepthScaleMultiplier)));
            return state.grabStartWorldPoint + anchorDelta * fallbackScale;
        }

        float lateralMotion = Vector3.Dot(anchorDelta, lateralAxis);
        float verticalMotion = Vector3.Dot(anchorDelta, verticalAxis);
        float depthMotion = Vector3.Dot(anchorDelta, depthAxis);

        Vector3 scaledDelta =
            lateralAxis * (lateralMotion * Mathf.Max(1f, directGrabLateralScaleMultiplier)) +
            verticalAxis * (verticalMotion * Mathf.Max(1f, directGrabVerticalScaleMultiplier)) +
            depthAxis * (depthMotion * Mathf.Max(1f, directGrabDepthScaleMultiplier));
        return state.grabStartWorldPoint + scaledDelta;
    }

    /// <summary>
    /// Scaling needs the flag plus either a rig reference or an XR bootstrap reporting XR active;
    /// otherwise the object follows the anchor one to one.
    /// </summary>
    private bool ShouldApplyScaledDirectGrabMotion()
    {
        if (!scaleDirectGrabMotionFromHand)
        {
            return false;
        }

        if (questRig != null)
        {
            return true;
        }

        return xrBootstrap != null && xrBootstrap.IsXrActive;
    }

    /// <summary>
    /// Builds a horizontal frame from the camera: depth points from the camera to the grab-time
    /// point with height removed, vertical is world up, and lateral is up crossed with depth.
    /// Fallbacks cover a point straight above or below the camera and degenerate vectors. Returns
    /// false only when there is no camera.
    /// </summary>
    private bool TryResolveDirectGrabAxes(
        HandState state,
        out Vector3 lateralAxis,
        out Vector3 verticalAxis,
        out Vector3 depthAxis)
    {
        lateralAxis = Vector3.right;
        verticalAxis = Vector3.up;
        depthAxis = Vector3.forward;

        Camera observer = ResolveObserverCamera();
        if (observer == null)
        {
            return false;
        }

        Vector3 startPoint = state.grabStartWorldPoint;
        // Height is removed so depth stays horizontal even when the grab point is above or below
        // the camera.
        Vector3 flatToPoint = Vector3.ProjectOnPlane(startPoint - observer.transform.position, Vector3.up);
        Vector3 resolvedDepthAxis = flatToPoint.sqrMagnitude > 0.0001f
            ? flatToPoint.normalized
            : Vector3.ProjectOnPlane(observer.transform.forward, Vector3.up).normalized;
        if (resolvedDepthAxis.sqrMagnitude <= 0.0001f)
        {
            resolvedDepthAxis = observer.transform.forward.sqrMagnitude > 0.0001f
                ? observer.transform.forward.normalized
                : Vector3.forward;
        }

        Vector3 resolvedVerticalAxis = Vector3.up;
        // Cross(up, forward) is right in Unity's convention, so lateral points to the camera's
        // right of the object.
        Vector3 resolvedLateralAxis = Vector3.Cross(resolvedVerticalAxis, resolvedDepthAxis);
        if (resolvedLateralAxis.sqrMagnitude <= 0.0001f)
        {
            resolvedLateralAxis = observer.transform.right.sqrMagnitude > 0.0001f
                ? observer.transform.right.normalized
                : Vector3.right;
        }
        else
        {
            resolvedLateralAxis.Normalize();
        }

        depthAxis = resolvedDepthAxis;
        verticalAxis = resolvedVerticalAxis;
        lateralAxis = resolvedLateralAxis;
        return true;
    }

    /// <summary>
    /// Turns the target to look toward the camera, ignoring height when observerFacingYawOnly is
    /// set. It does nothing when the camera sits at the object's position.
    /// </summary>
    private void AlignGrabbedObjectToObserver(Transform target)
    {
        if (!orientTowardObserverOnGrab || target == null)
        {
            return;
        }

        Camera observer = ResolveObserverCamera();
        if (observer == null)
        {
            return;
        }

        Vector3 toObserver = observer.transform.position - target.position;
        if (observerFacingYawOnly)
        {
            toObserver.y = 0f;
        }

        if (toObserver.sqrMagnitude < 0.0001f)
        {
            return;
        }

        target.rotation = Quaternion.LookRotation(toObserver.normalized, Vector3.up);
    }

    /// <summary>
    /// Prefers the bootstrap's target camera, then Camera.main, which may be null.
    /// </summary>
    private Camera ResolveObserverCamera()
    {
        if (xrBootstrap != null && xrBootstrap.targetCamera != null)
        {
            return xrBootstrap.targetCamera;
        }

        return Camera.main;
    }

    /// <summary>
    /// XR input is used when enabled and the bootstrap reports XR active, or otherwise when
    /// XRRuntimeBootstrap's static check reports a likely active runtime.
    /// </summary>
    private bool ShouldUseXrInput()
    {
        if (!enableXrGrabInput)
        {
            return false;
        }

        if (xrBootstrap != null && xrBootstrap.IsXrActive)
        {
            return true;
        }

        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    private bool ShouldUseXrInput(bool isLeftHand)
    {
        return ShouldUseXrInput() && IsControllerPoseTrackedForInteraction(isLeftHand);
    }

    /// <summary>
    /// With no rig reference, every pose counts as tracked.
    /// </summary>
    private bool IsControllerPoseTrackedForInteraction(bool isLeftHand)
    {
        return questRig == null || questRig.IsControllerPoseTracked(isLeftHand);
    }

    private bool ShouldDeferWholeObjectXrGrabToMetaInteractionSdk()
    {
        if (!deferWholeObjectXrGrabToMetaInteractionSdk)
        {
            return false;
        }

        if (!ShouldUseXrInput())
        {
            return false;
        }

        if (questRig == null)
        {
            return false;
        }

        return questRig.HasMetaInteractionSdkBindings;
    }

    /// <summary>
    /// Ray candidates need XR input, a tracked pose, ray grab enabled and a ray origin.
    /// </summary>
    private bool ShouldPreferRayInteractions(Transform rayOrigin, bool isLeftHand)
    {
        if (!ShouldUseXrInput(isLeftHand) || !enableXrRayGrab || rayOrigin == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Resolves one candidate from a near overlap around the hand and a ray hit. When both exist
    /// and resolve to the same target, or the near one passes ShouldPreferNearGrabOverExplicitRay,
    /// the near collider wins as a direct grab; otherwise the ray wins. With only one, that one is
    /// used, and rayHit is filled only for ray results.
    /// </summary>
    private void ResolvePreferredGrabCandidate(
        Transform hand,
        Transform rayOrigin,
        bool isLeftHand,
        float nearRadius,
        float maxRayDistance,
        out Collider collider,
        out bool grabbedByRay,
        out RaycastHit rayHit)
    {
        collider = null;
        grabbedByRay = false;
        rayHit = default(RaycastHit);

        Collider nearCollider = null;
        if (hand != null)
        {
            nearCollider = FindClosestGrabCollider(hand.position, nearRadius);
        }

        Collider rayCollider = null;
        RaycastHit bestRayHit = default(RaycastHit);
        if (ShouldPreferRayInteractions(rayOrigin, isLeftHand))
        {
            rayCollider = FindRaycastGrabCollider(rayOrigin, maxRayDistance, out bestRayHit);
        }

        if (nearCollider != null && rayCollider != null)
        {
            Transform nearTarget = ResolveGrabTargetTransform(nearCollider);
            Transform rayTarget = ResolveGrabTargetTransform(rayCollider);
            // Targets are compared after ResolveGrabTargetTransform, so two colliders on the same
            // body with no handles count as the same target.
            bool differentTargets = nearTarget != null && rayTarget != null && nearTarget != rayTarget;
            bool preferNearGrab = !differentTargets ||
                                  ShouldPreferNearGrabOverExplicitRay(nearCollider, hand);

            if (preferNearGrab)
            {
                collider = nearCollider;
                return;
            }

            collider = rayCollider;
            grabbedByRay = true;
            rayHit = bestRayHit;
            return;
        }

        if (nearCollider != null)
        {
            collider = nearCollider;
            return;
        }

        collider = rayCollider;
        grabbedByRay = rayCollider != null;
        rayHit = bestRayHit;
    }

    /// <summary>
    /// Near wins over a ray when it is a vertex handle, or when the hand is within the priority
    /// distance of it. For a broad proxy that distance is measured to the body's combined renderer
    /// bounds, otherwise to the collider surface. Example with defaults: max(0.65, 0.28 × 0.82 ≈
    /// 0.23) = 0.65.
    /// </summary>
    private bool ShouldPreferNearGrabOverExplicitRay(Collider nearCollider, Transform hand)
    {
        if (nearCollider == null)
        {
            return false;
        }

        if (IsVertexHandleCollider(nearCollider))
        {
            return true;
        }

        if (hand == null)
        {
            return false;
        }

        float directPreference = nearDirectGrabPriorityDistance;
        float priorityDistance = Mathf.Max(0f, Mathf.Max(directPreference, Mathf.Max(grabRadius, hoverRadius) * 0.82f));
        bool broadProxyCollider = IsBroadRootProxyCollider(nearCollider);

        if (broadProxyCollider)
        {
            // A proxy on a body with no renderers is never preferred.
            if (!TryResolveBroadProxyRenderableDistance(nearCollider, hand.position, out float broadProxyDistance))
            {
                return false;
            }

            return broadProxyDistance <= priorityDistance;
        }

        Vector3 closestPoint = nearCollider.ClosestPoint(hand.position);
        float distance = Vector3.Distance(hand.position, closestPoint);
        return distance <= priorityDistance;
    }

    /// <summary>
    /// Decides whether a near collider in direct range replaces the hovered target at grab time. It
    /// always does when nothing is hovered. Over a ray target or a different object it does unless
    /// the near collider is a broad proxy, and on the same object it does only to replace a broad
    /// proxy with a finer collider.
    /// </summary>
    private bool ShouldPreferFreshNearGrabCandidate(
        Collider nearCollider,
        Collider currentTargetCollider,
        bool currentTargetIsRay,
        Transform hand)
    {
        if (nearCollider == null || hand == null)
        {
            return false;
        }

        float directPreference = nearDirectGrabPriorityDistance;
        float priorityDistance = Mathf.Max(0f, Mathf.Max(directPreference, Mathf.Max(grabRadius, hoverRadius) * 0.82f));
        // Range here comes from ResolveColliderDistance, which measures to renderer bounds when
        // the body has renderers.
        if (!IsColliderWithinDirectGrabRange(nearCollider, hand.position, priorityDistance))
        {
            return false;
        }

        if (currentTargetCollider == null)
        {
            return true;
        }

        if (currentTargetIsRay)
        {
            return !IsBroadRootProxyCollider(nearCollider);
        }

        Transform nearTarget = ResolveGrabTargetTransform(nearCollider);
        Transform currentTarget = ResolveGrabTargetTransform(currentTargetCollider);
        if (nearTarget == null || currentTarget == null)
        {
            return false;
        }

        if (nearTarget != currentTarget)
        {
            return !IsBroadRootProxyCollider(nearCollider);
        }

        return IsBroadRootProxyCollider(currentTargetCollider) &&
               !IsBroadRootProxyCollider(nearCollider);
    }

    private bool ShouldPreferDirectGrabForResolvedTarget(Collider resolvedCollider, Vector3 samplePoint)
    {
        if (resolvedCollider == null)
        {
            return false;
        }

        return IsColliderWithinDirectGrabRange(
            resolvedCollider,
            samplePoint,
            ResolveEffectiveDirectGrabPriorityDistance());
    }

    /// <summary>
    /// Refines a collider to the one to grab on its body. It takes the first enabled, solid,
    /// non-handle collider on the body's root transform if any. Otherwise it takes the non-proxy
    /// collider nearest samplePoint, and returns the given collider only when no candidate
    /// qualifies.
    /// </summary>
    private Collider ResolvePreferredDirectGrabCollider(Collider resolvedCollider, Vector3 samplePoint)
    {
        if (resolvedCollider == null || resolvedCollider.attachedRigidbody == null)
        {
            return resolvedCollider;
        }

        if (TryResolveRootBodyGrabCollider(resolvedCollider, out Collider rootBodyCollider))
        {
            return rootBodyCollider;
        }

        Rigidbody body = resolvedCollider.attachedRigidbody;
        // The buffer is emptied after the loop so the next user starts clean.
        body.GetComponentsInChildren(true, bodyColliderBuffer);

        Collider best = resolvedCollider;
        float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < bodyColliderBuffer.Count; i++)
        {
            Collider candidate = bodyColliderBuffer[i];
            if (candidate == null || candidate.attachedRigidbody != body || !candidate.enabled || candidate.isTrigger)
            {
                continue;
            }

            if (IsBroadRootProxyCollider(candidate))
            {
                continue;
            }

            float distance = Vector3.Distance(samplePoint, candidate.ClosestPoint(samplePoint));
            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            best = candidate;
        }

        bodyColliderBuffer.Clear();
        return best;
    }

    /// <summary>
    /// The first match in GetComponentsInChildren order is taken.
    /// </summary>
    private bool TryResolveRootBodyGrabCollider(Collider resolvedCollider, out Collider rootCollider)
    {
        rootCollider = null;
        if (resolvedCollider == null || resolvedCollider.attachedRigidbody == null)
        {
            return false;
        }

        Rigidbody body = resolvedCollider.attachedRigidbody;
        body.GetComponentsInChildren(true, bodyColliderBuffer);
        for (int i = 0; i < bodyColliderBuffer.Count; i++)
        {
            Collider candidate = bodyColliderBuffer[i];
            if (candidate == null ||
                candidate.attachedRigidbody != body ||
                !candidate.enabled ||
                candidate.isTrigger ||
                candidate.transform != body.transform ||
                IsVertexHandleCollider(candidate))
            {
                continue;
            }

            rootCollider = candidate;
            bodyColliderBuffer.Clear();
            return true;
        }

        bodyColliderBuffer.Clear();
        return false;
    }

    /// <summary>
    /// Converts a ray target to a direct grab when the hand is close. Among the body's grabbable
    /// colliders within the direct priority distance of samplePoint the nearest is taken, or the
    /// resolved collider itself if only it is in range, and ResolvePreferredDirectGrabCollider then
    /// refines the choice. Returns false, leaving directCollider as the input, when nothing is in
    /// range.
    /// </summary>
    private bool TryPromoteResolvedRayTargetToDirectGrab(
        Collider resolvedCollider,
        Vector3 samplePoint,
        out Collider directCollider)
    {
        directCollider = resolvedCollider;
        if (resolvedCollider == null || resolvedCollider.attachedRigidbody == null)
        {
            return false;
        }

        float directPriorityDistance = ResolveEffectiveDirectGrabPriorityDistance();
        Rigidbody body = resolvedCollider.attachedRigidbody;
        body.GetComponentsInChildren(true, bodyColliderBuffer);

        Collider best = null;
        float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < bodyColliderBuffer.Count; i++)
        {
            Collider candidate = bodyColliderBuffer[i];
            if (candidate == null ||
                candidate.attachedRigidbody != body ||
                !candidate.enabled ||
                candidate.isTrigger)
            {
                continue;
            }

            if (!TryScoreGrabCollider(candidate, samplePoint, out _, out _))
            {
                continue;
            }

            if (!IsColliderWithinDirectGrabRange(candidate, samplePoint, directPriorityDistance))
            {
                continue;
            }

            float candidateDistance = ResolveColliderDistance(candidate, samplePoint);
            if (best != null && candidateDistance >= bestDistance)
            {
                continue;
            }

            best = candidate;
            bestDistance = candidateDistance;
        }

        // The buffer is emptied before ResolvePreferredDirectGrabCollider refills it.
        if (best == null)
        {
            bodyColliderBuffer.Clear();
            if (!ShouldPreferDirectGrabForResolvedTarget(resolvedCollider, samplePoint))
            {
                return false;
            }

            best = resolvedCollider;
        }

        bodyColliderBuffer.Clear();

        directCollider = ResolvePreferredDirectGrabCollider(best, samplePoint);
        return directCollider != null;
    }

    /// <summary>
    /// With defaults: max(0.65, 0.28 × 0.82) = 0.65.
    /// </summary>
    private float ResolveEffectiveDirectGrabPriorityDistance()
    {
        return Mathf.Max(0f, Mathf.Max(nearDirectGrabPriorityDistance, Mathf.Max(grabRadius, hoverRadius) * 0.82f));
    }

    private bool IsColliderWithinDirectGrabRange(Collider collider, Vector3 samplePoint, float maxDistance)
    {
        if (collider == null)
        {
            return false;
        }

        return ResolveColliderDistance(collider, samplePoint) <= Mathf.Max(0f, maxDistance);
    }

    /// <summary>
    /// When the collider's body has any renderer in its hierarchy, inactive ones included, the
    /// distance is taken to the combined renderer bounds of the whole body rather than to the
    /// collider; otherwise it is taken to the collider's closest point.
    /// </summary>
    private float ResolveColliderDistance(Collider collider, Vector3 samplePoint)
    {
        if (collider == null)
        {
            return float.PositiveInfinity;
        }

        if (TryResolveBroadProxyRenderableDistance(collider, samplePoint, out float broadProxyDistance))
        {
            return broadProxyDistance;
        }

        Vector3 closestPoint = collider.ClosestPoint(samplePoint);
        return Vector3.Distance(samplePoint, closestPoint);
    }

    /// <summary>
    /// Builds an axis-aligned box around every renderer under the body and measures to its closest
    /// point, so a point inside the box gives 0. Returns false when the body has no renderers.
    /// </summary>
    private bool TryResolveBroadProxyRenderableDistance(
        Collider proxyCollider,
        Vector3 samplePoint,
        out float distance)
    {
        distance = float.PositiveInfinity;
        if (proxyCollider == null || proxyCollider.attachedRigidbody == null)
        {
            return false;
        }

        var renderers = proxyCollider.attachedRigidbody.GetComponentsInChildren<Renderer>(true);
        Bounds combinedBounds = default(Bounds);
        bool hasBounds = false;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            if (!hasBounds)
            {
                combinedBounds = renderer.bounds;
                hasBounds = true;
            }
            else
            {
                combinedBounds.Encapsulate(renderer.bounds);
            }
        }

        if (!hasBounds)
        {
            return false;
        }

        Vector3 closestPoint = combinedBounds.ClosestPoint(samplePoint);
        distance = Vector3.Distance(samplePoint, closestPoint);
        return true;
    }

    /// <summary>
    /// A grab is attempted on the first eligible frame of a press and then each frame until
    /// pendingGrabUntil passes. It is never attempted while holding, or after this press has
    /// already grabbed.
    /// </summary>
    private bool ShouldAttemptGrabWhileHeld(HandState state, bool grabPressed)
    {
        if (!grabPressed || state == null || state.grabbedTransform != null)
        {
            return false;
        }

        if (state.grabResolvedThisPress)
        {
            return false;
        }

        if (!state.grabPressedPreviousFrame)
        {
            return true;
        }

        return state.pendingGrabUntil >= Time.unscaledTime;
    }

    /// <summary>
    /// Looks the controllers up again when the interval has elapsed or either cached device is
    /// invalid; otherwise it reuses them.
    /// </summary>
    private void EnsureDevices()
    {
        if (Time.unscaledTime < nextDeviceRefreshAt && leftDevice.isValid && rightDevice.isValid)
        {
            return;
        }

        nextDeviceRefreshAt = Time.unscaledTime + Mathf.Max(0.05f, deviceRefreshIntervalSeconds);
        leftDevice = XRRuntimeBootstrap.GetControllerDevice(XRNode.LeftHand);
        rightDevice = XRRuntimeBootstrap.GetControllerDevice(XRNode.RightHand);
    }

    /// <summary>
    /// Finds the non-handle collider of the same body nearest samplePoint, skipping the handle
    /// itself; returns false when the body has only handles.
    /// </summary>
    private bool TryResolveWholeObjectColliderFromVertexTarget(
        Collider vertexCollider,
        Vector3 samplePoint,
        out Collider resolvedCollider)
    {
        resolvedCollider = null;
        if (vertexCollider == null || vertexCollider.attachedRigidbody == null)
        {
            return false;
        }

        Rigidbody body = vertexCollider.attachedRigidbody;
        body.GetComponentsInChildren(true, bodyColliderBuffer);

        float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < bodyColliderBuffer.Count; i++)
        {
            Collider candidate = bodyColliderBuffer[i];
            if (candidate == null ||
                candidate == vertexCollider ||
                candidate.attachedRigidbody != body ||
                !candidate.enabled ||
                candidate.isTrigger ||
                IsVertexHandleCollider(candidate))
            {
                continue;
            }

            float distance = Vector3.Distance(samplePoint, candidate.ClosestPoint(samplePoint));
            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            resolvedCollider = candidate;
        }

        bodyColliderBuffer.Clear();
        return resolvedCollider != null;
    }

    /// <summary>
    /// Grip counts only with allowGripForXrGrab, either as the grip button or as an analog value at
    /// the threshold. Trigger counts only with allowTriggerForXrGrab, in the same two forms.
    /// Example: with the 0.42 default an analog trigger at 0.40 alone does not count, while 0.45
    /// does.
    /// </summary>
    private bool ReadXrGrabPressed(InputDevice device)
    {
        if (!device.isValid)
        {
            return false;
        }

        if (allowGripForXrGrab &&
            ((device.TryGetFeatureValue(CommonUsages.gripButton, out bool gripButton) && gripButton) ||
            (device.TryGetFeatureValue(CommonUsages.grip, out float gripValue) && gripValue >= xrGrabThreshold)))
        {
            return true;
        }

        if (!allowTriggerForXrGrab)
        {
            return false;
        }

        return (device.TryGetFeatureValue(CommonUsages.triggerButton, out bool triggerButton) && triggerButton) ||
               (device.TryGetFeatureValue(CommonUsages.trigger, out float triggerValue) && triggerValue >= xrGrabThreshold);
    }

    /// <summary>
    /// The primary button always selects. The trigger selects only with allowTriggerForXrSelection,
    /// using the same threshold as grab, so with defaults the trigger grabs and the primary button
    /// selects.
    /// </summary>
    private bool ReadXrSelectPressed(InputDevice device)
    {
        if (!device.isValid)
        {
            return false;
        }

        if (device.TryGetFeatureValue(CommonUsages.primaryButton, out bool primaryButton) && primaryButton)
        {
            return true;
        }

        if (!allowTriggerForXrSelection)
        {
            return false;
        }

        if (device.TryGetFeatureValue(CommonUsages.triggerButton, out bool triggerButton) && triggerButton)
        {
            return true;
        }

        return device.TryGetFeatureValue(CommonUsages.trigger, out float triggerValue) && triggerValue >= xrGrabThreshold;
    }

    /// <summary>
    /// Creates the marker lazily, only while markers are enabled, and it starts hidden.
    /// </summary>
    private void EnsureHoverMarker(HandState state, bool isLeftHand)
    {
        if (!showHoverMarkers)
        {
            return;
        }

        if (state.hoverMarker != null)
        {
            return;
        }

        state.hoverMarker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        state.hoverMarker.name = isLeftHand ? "LeftHoverMarker" : "RightHoverMarker";
        // The sphere's collider is destroyed so the marker never turns up in the all-layer overlap
        // and ray queries; Destroy takes effect at the end of the frame.
        Destroy(state.hoverMarker.GetComponent<Collider>());

        MeshRenderer renderer = state.hoverMarker.GetComponent<MeshRenderer>();
        // Each hand's material is created once and cached in its field.
        renderer.sharedMaterial = isLeftHand
            ? (leftHoverMaterial ?? (leftHoverMaterial = CreateHoverMaterial(leftHoverColor)))
            : (rightHoverMaterial ?? (rightHoverMaterial = CreateHoverMaterial(rightHoverColor)));
        state.hoverMarker.SetActive(false);
    }

    private Material CreateHoverMaterial(Color color)
    {
        // Falls back to Unlit/Color when Sprites/Default cannot be found.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            shader = Shader.Find("Unlit/Color");
        }

        Material material = new Material(shader);
        material.color = color;
        return material;
    }

    /// <summary>
    /// Centers the marker on the target's world bounds and sizes it to 1.15 times the largest
    /// extent, at least 0.08. Example: bounds size (0.4, 0.2, 0.3) gives 0.4 × 1.15 = 0.46.
    /// </summary>
    private void UpdateHoverMarkerTransform(GameObject marker, Transform target)
    {
        if (marker == null || target == null)
        {
            return;
        }

        Bounds worldBounds = ComputeWorldBounds(target);
        marker.transform.position = worldBounds.center;
        float boundsScale = Mathf.Max(0.08f, Mathf.Max(worldBounds.size.x, Mathf.Max(worldBounds.size.y, worldBounds.size.z)) * 1.15f);
        marker.transform.localScale = Vector3.one * boundsScale;
    }

    /// <summary>
    /// Union of renderer bounds under the target, inactive ones included, else of collider bounds,
    /// else a 0.12 cube at the target's position. Each buffer is emptied before returning.
    /// </summary>
    private Bounds ComputeWorldBounds(Transform target)
    {
        target.GetComponentsInChildren(true, boundsRendererBuffer);
        if (boundsRendererBuffer.Count > 0)
        {
            Bounds rendererBounds = boundsRendererBuffer[0].bounds;
            for (int i = 1; i < boundsRendererBuffer.Count; i++)
            {
                rendererBounds.Encapsulate(boundsRendererBuffer[i].bounds);
            }

            boundsRendererBuffer.Clear();
            return rendererBounds;
        }

        boundsRendererBuffer.Clear();
        target.GetComponentsInChildren(true, boundsColliderBuffer);
        if (boundsColliderBuffer.Count > 0)
        {
            Bounds colliderBounds = boundsColliderBuffer[0].bounds;
            for (int i = 1; i < boundsColliderBuffer.Count; i++)
            {
                colliderBounds.Encapsulate(boundsColliderBuffer[i].bounds);
            }

            boundsColliderBuffer.Clear();
            return colliderBounds;
        }

        boundsColliderBuffer.Clear();
        return new Bounds(target.position, Vector3.one * 0.12f);
    }

    private void SetHoverMarkerVisible(HandState state, bool visible)
    {
        if (state.hoverMarker != null)
        {
            state.hoverMarker.SetActive(visible);
        }
    }

    /// <summary>
    /// Does nothing without a haptics router; both scales are passed straight to it.
    /// </summary>
    private void PulseHand(bool isLeftHand, float amplitudeScale, float durationScale)
    {
        if (hapticsRouter == null)
        {
            return;
        }

        if (isLeftHand)
        {
            hapticsRouter.PulseLeft(amplitudeScale, durationScale);
            return;
        }

        hapticsRouter.PulseRight(amplitudeScale, durationScale);
    }

    /// <summary>
    /// Clamps Inspector values when they are edited; several of these floors are also applied again
    /// at use with Mathf.Max.
    /// </summary>
    private void OnValidate()
    {
        if (deviceRefreshIntervalSeconds < 0.05f)
        {
            deviceRefreshIntervalSeconds = 0.05f;
        }
        xrGrabThreshold = Mathf.Clamp01(xrGrabThreshold);
        if (grabRadius < 0f)
        {
            grabRadius = 0f;
        }
        if (hoverRadius < 0f)
        {
            hoverRadius = 0f;
        }
        if (hoverPulseIntervalSeconds < 0f)
        {
            hoverPulseIntervalSeconds = 0f;
        }
        if (xrRayGrabDistance < 0.25f)
        {
            xrRayGrabDistance = 0.25f;
        }
        if (rayGrabMinDistance < 0.05f)
        {
            rayGrabMinDistance = 0.05f;
        }
        if (maxGrabFrameDelta < 0.05f)
        {
            maxGrabFrameDelta = 0.05f;
        }
        if (rayGrabDepthScaleMultiplier < 0f)
        {
            rayGrabDepthScaleMultiplier = 0f;
        }
        if (rayGrabMaxDepthScale < 1f)
        {
            rayGrabMaxDepthScale = 1f;
        }
        if (directGrabLateralScaleMultiplier < 1f)
        {
            directGrabLateralScaleMultiplier = 1f;
        }
        if (directGrabVerticalScaleMultiplier < 1f)
        {
            directGrabVerticalScaleMultiplier = 1f;
        }
        if (directGrabDepthScaleMultiplier < 1f)
        {
            directGrabDepthScaleMultiplier = 1f;
        }
        if (nearDirectGrabPriorityDistance < 0f)
        {
            nearDirectGrabPriorityDistance = 0f;
        }
        if (xrGrabRetryWindowSeconds < 0f)
        {
            xrGrabRetryWindowSeconds = 0f;
        }
    }

}
