/*
 * Drives the controller anchors and the room placement of content for an XR session. Each Update
 * fills in missing scene references and watches headset presence. On the first frame XR is active,
 * it captures a head-based room origin, anchors the primary content and workspace, and opens timed
 * startup recovery windows. On every active frame it reads controller poses, from Meta Interaction
 * SDK ControllerRef components when they are bound or from UnityEngine.XR devices otherwise, and
 * writes them into grip, aim, grab and select anchor transforms that WireInteractionTargets hands
 * to ObjectManipulator and HandRotationController. Newly loaded shapes are laid out in numbered
 * slots on an arc in front of the viewer. Pause, focus, device and headset-presence events clear
 * the pose state and open a recovery window with faster device polling; passthrough setup and
 * boundary suppression are handled alongside.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Oculus.Interaction;
using Oculus.Interaction.Input;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.XR;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.Management;
using UnityEngine.XR.OpenXR;
using UnityEngine.XR.OpenXR.Features;
using Unity.XR.CoreUtils;

public class QuestHandsAndControllersRig : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key holding 1 or 0 for the pointer-ray toggle; it is only read at Awake when the
    /// key exists, so the inspector value applies until the user first changes the setting.
    /// </summary>
    private const string ControllerRaysVisiblePrefKey = "4DShapes.ControllerRaysVisible";
    /// <summary>
    /// The hit marker is one sorting step above the ray so that the marker draws over the line
    /// where the two overlap.
    /// </summary>
    private const int PointerRaySortingOrder = 240;
    private const int PointerHitMarkerSortingOrder = 241;
    /// <summary>
    /// Render queue above Unity's Overlay queue (4000), used with depth test Always so pointer
    /// visuals draw over scene geometry.
    /// </summary>
    private const int PointerOverlayRenderQueue = 4100;
    /// <summary>
    /// Assembly-qualified names are resolved with Type.GetType at runtime, so this class compiles
    /// without referencing that assembly; if it is not loaded, GetType returns null and boundary
    /// suppression quietly does nothing.
    /// </summary>
    private const string BoundaryVisibilityFeatureTypeName = "UnityEngine.XR.OpenXR.Features.Meta.BoundaryVisibilityFeature, Unity.XR.MetaOpenXR";
    private const string BoundaryVisibilityEnumTypeName = "UnityEngine.XR.OpenXR.Features.Meta.XrBoundaryVisibility, Unity.XR.MetaOpenXR";
    private const string BoundaryVisibilitySuppressedValueName = "VisibilitySuppressed";
    /// <summary>
    /// Custom feature usages are looked up by name; a device that does not expose a given name
    /// simply fails TryGetFeatureValue and the next source is tried.
    /// </summary>
    private static readonly InputFeatureUsage<Vector3> PointerPositionUsage = new InputFeatureUsage<Vector3>("pointerPosition");
    private static readonly InputFeatureUsage<Quaternion> PointerRotationUsage = new InputFeatureUsage<Quaternion>("pointerRotation");
    private static readonly InputFeatureUsage<Vector3> AimPositionUsage = new InputFeatureUsage<Vector3>("aimPosition");
    private static readonly InputFeatureUsage<Quaternion> AimRotationUsage = new InputFeatureUsage<Quaternion>("aimRotation");
    private static readonly InputFeatureUsage<Vector3> GripPositionUsage = new InputFeatureUsage<Vector3>("gripPosition");
    private static readonly InputFeatureUsage<Quaternion> GripRotationUsage = new InputFeatureUsage<Quaternion>("gripRotation");
    /// <summary>
    /// Keywords are tried in this order by TryReadPointerLikePoseFromFeatureUsages, so a usage pair
    /// containing "pointer" wins over one containing "aim".
    /// </summary>
    private static readonly string[] PointerLikeFeatureKeywords =
    {
        "pointer",
        "aim"
    };
    /// <summary>
    /// Static scratch lists are shared by every instance; each lookup clears its list before
    /// filling it, so the contents are only meaningful right after that call.
    /// </summary>
    private static readonly List<InputDevice> LeftHeldControllerDevices = new List<InputDevice>();
    private static readonly List<InputDevice> RightHeldControllerDevices = new List<InputDevice>();
    private static readonly List<InputDevice> AnyHeldControllerDevices = new List<InputDevice>();

    [Header("References")]
    public XRRuntimeBootstrap xrBootstrap;
    public Camera referenceCamera;
    public Transform primaryContentRoot;
    public GeometryManager geometryManager;
    public GraphWorkspaceController workspaceController;
    public SelbeDexStartupIntro startupIntro;
    public ObjectManipulator objectManipulator;
    public HandRotationController handRotationController;

    [Header("Meta Interaction SDK")]
    public bool preferMetaInteractionSdkDataSources = false;
    public bool useCustomOverlayRaysWithMetaInteractionSdk = false;
    /// <summary>
    /// Optional search root for ControllerRef and ray visuals; when empty, ControllerRefs are
    /// searched across the whole scene and ray visuals under this object's hierarchy root.
    /// </summary>
    public Transform metaInteractionRigRoot;

    [Header("Rig Anchors")]
    public Transform leftGripAnchor;
    public Transform rightGripAnchor;
    public Transform leftAimAnchor;
    public Transform rightAimAnchor;
    public Transform leftGrabAnchor;
    public Transform rightGrabAnchor;
    public Transform leftSelectAnchor;
    public Transform rightSelectAnchor;
    /// <summary>
    /// Added to the x offset of slot 0 only, shifting the primary content sideways from the
    /// straight-ahead comfort spot.
    /// </summary>
    public float primaryContentLateralOffset = 0f;
    public bool enableTrackingHeightCorrection = false;

    [Header("Comfort")]
    public bool anchorPrimaryContentOnFirstXrActivation = true;
    public bool onlyReanchorContentWhenTooClose = true;
    public float nearHeadsetDistance = 0.9f;
    /// <summary>
    /// Each use floors this at 1.1 before passing it to ResolveComfortHeadWorldPosition, and
    /// OnValidate keeps it at 0.2 or more.
    /// </summary>
    public float minHeadHeightForRoomAnchoring = 1.2f;
    public float comfortableSpawnDistance = 1.85f;
    public Vector3 comfortableSpawnOffset = new Vector3(0f, -0.04f, 0f);
    public bool faceContentTowardUser = true;
    public bool placeLoadedShapesIntoEnvironment = true;
    public bool placeFirstLoadedShapeBesideStartupMenu = true;
    /// <summary>
    /// Used for slot 1 when placeFirstLoadedShapeBesideStartupMenu is set; its z component is
    /// floored at 0.5 m when used.
    /// </summary>
    public Vector3 firstLoadedShapeStartupOffset = new Vector3(1.55f, -0.06f, 1.9f);
    public float spawnedShapeLateralSpacing = 0.62f;
    public float spawnedShapeForwardSpacing = 0.45f;
    public float spawnedShapeVerticalOffset = -0.02f;
    /// <summary>
    /// Slots from 2 on are grouped into rings of this many positions; each later ring is pushed
    /// spawnedShapeForwardSpacing further out.
    /// </summary>
    public int spawnedShapeSlotsPerArc = 6;
    [Range(45f, 170f)]
    public float spawnedShapeArcDegrees = 124f;
    [Range(0f, 70f)]
    public float spawnedShapeCenterClearDegrees = 32f;
    /// <summary>
    /// Content is kept no lower than head height minus this value, and never below
    /// minimumContentWorldHeight; both are floored at 0.05 when used.
    /// </summary>
    public float maxContentDropBelowHead = 0.55f;
    public float minimumContentWorldHeight = 0.35f;
    /// <summary>
    /// Length of the window after XR activation in which one delayed placement and visibility
    /// recovery runs; 0 or less disables it.
    /// </summary>
    public float startupPlacementRecoverySeconds = 0.9f;
    public float startupPlacementRecoveryIntervalSeconds = 0.18f;
    /// <summary>
    /// Length of the window in which periodic debug snapshots are written after XR activation; 0 or
    /// less disables it.
    /// </summary>
    public float startupSanityTraceSeconds = 5f;
    public float startupSanityTraceIntervalSeconds = 0.5f;
    public bool reanchorRoomLayoutOnHeadsetResume = true;
    public bool preserveLoadedShapePlacementOnHeadsetResume = true;
    public float headsetResumePlacementRecoverySeconds = 0.9f;
    public float headsetResumePlacementRecoveryIntervalSeconds = 0.18f;

    [Header("Fallback Controller Visuals")]
    public bool showControllerVisuals = false;
    public bool showControllerPointerRays = true;
    public bool forceAndroidControllerRayFallback = true;
    public bool suppressHeadsetFallbackControllerRays = true;
    public float controllerBodyLength = 0.15f;
    public float controllerBodyThickness = 0.034f;
    public float controllerRayLength = 2.8f;
    public float controllerRayWidth = 0.004f;
    public float controllerMenuHitMarkerSize = 0.018f;
    /// <summary>
    /// Local axes assumed as controller forward and up when a device pose has to be turned into an
    /// aim pose and no better axis can be inferred.
    /// </summary>
    public Vector3 controllerAimForwardLocalAxis = Vector3.forward;
    public Vector3 controllerAimUpLocalAxis = Vector3.up;
    /// <summary>
    /// Offset in the aim frame that is applied when the aim pose sits on top of the grip pose,
    /// moving the ray start 6 cm forward and 1 cm down with the default value.
    /// </summary>
    public Vector3 controllerAimOriginLocalOffset = new Vector3(0f, -0.010f, 0.06f);
    public Color leftControllerColor = new Color(0.36f, 0.86f, 1f, 0.95f);
    public Color rightControllerColor = new Color(1f, 0.56f, 0.34f, 0.95f);
    public Color menuHoverRayColor = new Color(1f, 1f, 1f, 0.96f);

    [Header("Controller Pose Safety")]
    public bool rejectImplausibleControllerPoses = true;
    public bool requireTrackedControllerDeviceState = true;
    public bool clearStaleControllerPosesOnHeadsetSleep = true;
    /// <summary>
    /// Plausibility limits for controller poses; at use they are floored at 0.30 m, 0.75 m and 0.01
    /// m, so a bad inspector value cannot reject every pose.
    /// </summary>
    public float maxControllerDropBelowHead = 1.35f;
    public float maxControllerDistanceFromHead = 3.2f;
    public float minimumControllerWorldHeight = 0.08f;
    /// <summary>
    /// Recovery lasts at least 0.1 s; during it devices are polled every
    /// controllerPoseRecoveryRefreshIntervalSeconds (at least 0.01 s) instead of every 0.5 s.
    /// </summary>
    public float controllerPoseRecoverySeconds = 2.5f;
    public float controllerPoseRecoveryRefreshIntervalSeconds = 0.02f;

    [Header("Passthrough")]
    public bool ensurePassthroughRuntimeComponents = true;
    public bool suppressBoundaryVisibilityWhenPassthroughActive = true;

    /// <summary>
    /// Cached devices; a default InputDevice is invalid, which makes EnsureDevices look them up
    /// again.
    /// </summary>
    private InputDevice leftController;
    private InputDevice rightController;
    /// <summary>
    /// Unscaled time of the next device lookup; setting it to 0 forces a lookup on the next
    /// EnsureDevices call.
    /// </summary>
    private float nextDeviceRefreshAt;
    private float nextBoundaryRequestAt;
    private bool xrWasActive;
    private bool headsetPresenceKnown;
    /// <summary>
    /// Starts true, but UpdateHeadsetPresenceRecovery overwrites it with the first real
    /// userPresence reading before comparing.
    /// </summary>
    private bool headsetWasPresent = true;
    private bool comfortAnchorApplied;
    private bool contentVisibilityRecoveryAttempted;
    private bool roomPlacementOriginCaptured;
    /// <summary>
    /// Head-based origin for room slots: world position of the head and a yaw-only rotation; every
    /// slot position is expressed relative to it.
    /// </summary>
    private Vector3 roomPlacementOriginPosition;
    private Quaternion roomPlacementOriginRotation = Quaternion.identity;
    /// <summary>
    /// The recovery and trace end times use -1 to mean that no window is open; the matching next-at
    /// fields hold the earliest time the next step may run.
    /// </summary>
    private float controllerPoseRecoveryEndsAt = -1f;
    private float startupPlacementRecoveryEndsAt = -1f;
    private float nextStartupPlacementRecoveryAt;
    private bool startupPlacementRecoveryApplied;
    private float startupSanityTraceEndsAt = -1f;
    private float nextStartupSanityTraceAt;
    private float headsetResumePlacementRecoveryEndsAt = -1f;
    private float nextHeadsetResumePlacementRecoveryAt;
    private bool headsetResumePlacementRecoveryApplied;
    /// <summary>
    /// Set while a headset-resume recovery is pending; the preserve flag also pauses
    /// EnsureComfortAnchorHeightSafety until that window ends.
    /// </summary>
    private bool headsetResumeRecoveryForceMenuVisible;
    private bool headsetResumeRecoveryPreserveLoadedShapePlacement;
    private ControllerVisual leftControllerVisual;
    private ControllerVisual rightControllerVisual;
    private Material leftControllerMaterial;
    private Material rightControllerMaterial;
    private ControllerRef leftMetaControllerRef;
    private ControllerRef rightMetaControllerRef;
    /// <summary>
    /// Set once the Meta ray visuals have been disabled, so that suppression runs once per binding;
    /// ForceRebindRuntimeControllerSources clears it.
    /// </summary>
    private bool metaRayVisualsSuppressed;
    /// <summary>
    /// Becomes true when no Meta ray or cursor visual could be found to enable, which switches
    /// UseCustomOverlayRays on.
    /// </summary>
    private bool forceCustomOverlayRayFallback;
    private OpenXRFeature boundaryVisibilityFeature;
    private MethodInfo requestBoundaryVisibilityMethod;
    private Type boundaryVisibilityEnumType;
    /// <summary>
    /// Maps a transform's instance ID to its assigned slot; an entry stops later non-forced
    /// placements from moving that transform again.
    /// </summary>
    private readonly Dictionary<int, int> placedContentSlots = new Dictionary<int, int>();
    /// <summary>
    /// Reusable list handed to GeometryManager.GetLoadedShapeRoots by several methods, so its
    /// contents reflect the most recent such call.
    /// </summary>
    private readonly List<GameObject> loadedShapeBuffer = new List<GameObject>();
    /// <summary>
    /// Tracks one past the highest spawned-shape slot seen; slot 0 belongs to the primary content
    /// and slot 9 to the workspace.
    /// </summary>
    private int nextSpawnedShapeSlot = 1;

    /// <summary>
    /// Written together at the end of each UpdateControllerAnchors and reset to false by
    /// ClearControllerPoseState.
    /// </summary>
    public bool LeftControllerTracked { get; private set; }
    public bool RightControllerTracked { get; private set; }
    public ControllerAimSource LeftControllerAimPoseSource { get; private set; }
    public ControllerAimSource RightControllerAimPoseSource { get; private set; }
    /// <summary>
    /// Idempotent: an assigned anchor is kept as it is, and only missing ones get a new child
    /// GameObject under this transform.
    /// </summary>
    public void EnsureRigAnchorsCreated()
    {
        leftGripAnchor = EnsureChild(leftGripAnchor, "LeftGripAnchor", transform);
        rightGripAnchor = EnsureChild(rightGripAnchor, "RightGripAnchor", transform);
        leftAimAnchor = EnsureChild(leftAimAnchor, "LeftAimAnchor", transform);
        rightAimAnchor = EnsureChild(rightAimAnchor, "RightAimAnchor", transform);
        leftGrabAnchor = EnsureChild(leftGrabAnchor, "LeftGrabAnchor", transform);
        rightGrabAnchor = EnsureChild(rightGrabAnchor, "RightGrabAnchor", transform);
        leftSelectAnchor = EnsureChild(leftSelectAnchor, "LeftSelectAnchor", transform);
        rightSelectAnchor = EnsureChild(rightSelectAnchor, "RightSelectAnchor", transform);
    }

    /// <summary>
    /// Rays start at the aim anchor, which holds the pointer pose or the corrected aim pose rather
    /// than the grip pose.
    /// </summary>
    public Transform GetInteractionRayOrigin(bool isLeftHand)
    {
        return isLeftHand ? leftAimAnchor : rightAimAnchor;
    }

    /// <summary>
    /// True when at least one hand has a bound ControllerRef, not necessarily both.
    /// </summary>
    public bool HasMetaInteractionSdkBindings => HasMetaInteractionSdkRig();

    public void ForceEnsurePassthroughSetupForTests()
    {
        EnsureReferences();
        EnsurePassthroughSetup();
    }

    /// <summary>
    /// Defers to the bootstrap when there is one; otherwise the local
    /// ensurePassthroughRuntimeComponents flag is the answer.
    /// </summary>
    public bool IsPassthroughEnabled()
    {
        if (xrBootstrap != null)
        {
            return xrBootstrap.IsPassthroughEnabled();
        }

        return ensurePassthroughRuntimeComponents;
    }

    public bool IsControllerPoseTracked(bool isLeftHand)
    {
        return isLeftHand ? LeftControllerTracked : RightControllerTracked;
    }

    /// <summary>
    /// The local flag is stored even when delegating, so that IsPassthroughEnabled and
    /// EnsurePassthroughSetup agree if the bootstrap reference is lost later.
    /// </summary>
    public void SetPassthroughEnabled(bool enabled)
    {
        ensurePassthroughRuntimeComponents = enabled;

        if (xrBootstrap != null)
        {
            xrBootstrap.SetPassthroughEnabled(enabled);
            return;
        }

        if (enabled)
        {
            EnsureReferences();
            EnsurePassthroughSetup();
        }
        else
        {
            DisablePassthroughSetup();
        }
    }

    public void ForceApplyComfortAnchoringForTests()
    {
        comfortAnchorApplied = false;
        TryApplyComfortAnchoring();
    }

    public void ForceClearControllerPoseStateForTests()
    {
        EnsureRigAnchorsCreated();
        EnsureReferences();
        ClearControllerPoseState(resetAnchorsToHeadFallback: true);
    }

    /// <summary>
    /// Clears comfortAnchorApplied so TryApplyComfortAnchoring runs again, then force-places every
    /// loaded shape outside the primary root in list order from slot 1. For example, with three
    /// shapes where the second is under primaryContentRoot, the first goes to slot 1, the third to
    /// slot 2, and nextSpawnedShapeSlot ends at 3.
    /// </summary>
    public void ReanchorComfortContentNow()
    {
        comfortAnchorApplied = false;
        TryApplyComfortAnchoring();

        if (geometryManager == null)
        {
            return;
        }

        geometryManager.GetLoadedShapeRoots(loadedShapeBuffer);
        var nextSlot = 1;
        for (var index = 0; index < loadedShapeBuffer.Count; index++)
        {
            var shapeRoot = loadedShapeBuffer[index];
            if (shapeRoot == null)
            {
                continue;
            }

            var shapeTransform = shapeRoot.transform;
            if (primaryContentRoot != null && (shapeTransform == primaryContentRoot || shapeTransform.IsChildOf(primaryContentRoot)))
            {
                continue;
            }

            PlaceTransformInRoomSlot(shapeTransform, nextSlot, true);
            nextSlot++;
        }

        nextSpawnedShapeSlot = Mathf.Max(1, nextSlot);
    }

    /// <summary>
    /// Anchors are created before references are resolved and wired so that ObjectManipulator and
    /// HandRotationController receive non-null transforms from the start.
    /// </summary>
    private void Awake()
    {
        LoadControllerRayVisibilityPreference();
        EnsureRigAnchorsCreated();
        EnsureReferences();
        EnsurePassthroughSetup();
        EnsureVisualsCreated();
        WireInteractionTargets();
    }

    public bool AreControllerPointerRaysVisible()
    {
        return showControllerPointerRays;
    }

    /// <summary>
    /// Returns early when nothing changes so PlayerPrefs is not rewritten; otherwise the new value
    /// is saved at once and the visuals refresh on the spot.
    /// </summary>
    public void SetControllerPointerRaysVisible(bool visible)
    {
        if (showControllerPointerRays == visible)
        {
            return;
        }

        showControllerPointerRays = visible;
        PlayerPrefs.SetInt(ControllerRaysVisiblePrefKey, visible ? 1 : 0);
        PlayerPrefs.Save();
        UpdateVisualVisibility();
    }

    /// <summary>
    /// The inspector value stays in force unless a stored preference exists; a missing value
    /// defaults to visible.
    /// </summary>
    private void LoadControllerRayVisibilityPreference()
    {
        if (PlayerPrefs.HasKey(ControllerRaysVisiblePrefKey))
        {
            showControllerPointerRays = PlayerPrefs.GetInt(ControllerRaysVisiblePrefKey, 1) != 0;
        }
    }

    /// <summary>
    /// The same four handlers are removed in OnDisable, so a disabled rig neither places shapes nor
    /// reacts to device changes.
    /// </summary>
    private void OnEnable()
    {
        GameEventBus.ShapeLoaded += HandleShapeLoadedForRoomPlacement;
        InputDevices.deviceConnected += HandleInputDeviceConnected;
        InputDevices.deviceDisconnected += HandleInputDeviceDisconnected;
        InputDevices.deviceConfigChanged += HandleInputDeviceConfigChanged;
    }

    private void OnDisable()
    {
        GameEventBus.ShapeLoaded -= HandleShapeLoadedForRoomPlacement;
        InputDevices.deviceConnected -= HandleInputDeviceConnected;
        InputDevices.deviceDisconnected -= HandleInputDeviceDisconnected;
        InputDevices.deviceConfigChanged -= HandleInputDeviceConfigChanged;
        // Anchors are not reset here because the rig is going inactive and nothing reads them
        // until it is enabled again.
        ClearControllerPoseState(resetAnchorsToHeadFallback: false);
    }

    /// <summary>
    /// On resume the sources are rebound before recovery starts, so the fast polling window begins
    /// against freshly found devices and ControllerRefs.
    /// </summary>
    private void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            BeginControllerPoseInvalidation("app-pause");
        }
        else
        {
            ForceRebindRuntimeControllerSources();
            BeginControllerPoseRecovery("app-resume");
        }
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            BeginControllerPoseInvalidation("app-focus-lost");
        }
        else
        {
            ForceRebindRuntimeControllerSources();
            BeginControllerPoseRecovery("app-focus-restored");
        }
    }

    /// <summary>
    /// Start runs after every Awake in the scene, so references created by other objects during
    /// their Awake can be found here and wired.
    /// </summary>
    private void Start()
    {
        EnsureReferences();
        WireInteractionTargets();
    }

    /// <summary>
    /// Per-frame order matters: references and headset presence first, then the XR activation edge,
    /// then device and anchor updates, then placement repairs and recoveries, and visuals and
    /// wiring last so they reflect this frame's poses.
    /// </summary>
    private void Update()
    {
        EnsureReferences();
        UpdateHeadsetPresenceRecovery();

        // Every recovery window and one-shot flag is reset while XR is inactive so the next
        // activation starts clean; pose state is cleared only on the active-to-inactive edge.
        if (!IsXrActive())
        {
            if (xrWasActive)
            {
                ClearControllerPoseState(resetAnchorsToHeadFallback: true);
            }

            xrWasActive = false;
            contentVisibilityRecoveryAttempted = false;
            startupPlacementRecoveryEndsAt = -1f;
            nextStartupPlacementRecoveryAt = 0f;
            startupPlacementRecoveryApplied = false;
            startupSanityTraceEndsAt = -1f;
            nextStartupSanityTraceAt = 0f;
            headsetResumePlacementRecoveryEndsAt = -1f;
            nextHeadsetResumePlacementRecoveryAt = 0f;
            headsetResumePlacementRecoveryApplied = false;
            headsetResumeRecoveryForceMenuVisible = false;
            headsetResumeRecoveryPreserveLoadedShapePlacement = false;
            UpdateVisualVisibility();
            return;
        }

        // First active frame: the room origin is captured before comfort anchoring because
        // placement is relative to it, and a duplicate primary shape is removed before the
        // recovery windows open.
        if (!xrWasActive)
        {
            xrWasActive = true;
            contentVisibilityRecoveryAttempted = false;
            BeginControllerPoseRecovery("xr-activated");
            CaptureRoomPlacementOrigin();
            TryApplyComfortAnchoring();
            EnsurePassthroughSetup();
            var duplicateRemoved = TryCullStartupDuplicatePrimaryShape();
            BeginStartupPlacementRecoveryWindow();
            BeginStartupSanityTraceWindow();
            // Breadcrumb logs -1 for loaded shapes when there is no GeometryManager.
            RuntimeBreadcrumbLog.Write("startup", $"XR activated primaryContent={(primaryContentRoot != null ? primaryContentRoot.name : "none")} loadedShapes={(geometryManager != null ? geometryManager.GetLoadedShapeCount() : -1)} duplicateRemoved={duplicateRemoved}");
            WriteStartupDebugSnapshot("xr-activated", includeRendererAudit: true, includeCameraAudit: true);
        }

        // Devices are refreshed before anchors are updated so the pose read this frame comes from
        // the current device handles.
        EnsureDevices();
        UpdateControllerAnchors();

        if (!comfortAnchorApplied)
        {
            TryApplyComfortAnchoring();
        }

        // Height repair is skipped while a hand is grabbing, so a shape being held below the floor
        // target is not snatched away.
        if (!IsLiveManipulationActive())
        {
            EnsureComfortAnchorHeightSafety();
        }

        EnsurePrimaryContentVisibility();
        ApplyStartupPlacementRecoveryIfNeeded();
        ApplyHeadsetResumePlacementRecoveryIfNeeded();
        UpdateStartupSanityTraceIfNeeded();

        // Runs every frame, but non-forced placement skips transforms already in
        // placedContentSlots, so in practice only new shapes move; the origin is recaptured first,
        // so new shapes land relative to the current head pose.
        UpdateEnvironmentPlacements();
        UpdateVisualVisibility();
        TrySuppressBoundaryVisibility();
        // Wiring repeats every frame because the manipulator and rotation controller may only be
        // found after Awake and Start.
        WireInteractionTargets();
    }

    /// <summary>
    /// The shape type is ignored; any load triggers a non-forced pass that slots only shapes not
    /// placed yet.
    /// </summary>
    private void HandleShapeLoadedForRoomPlacement(Shape4D.Shape4DType _)
    {
        if (!IsXrActive())
        {
            return;
        }

        if (!placeLoadedShapesIntoEnvironment || referenceCamera == null || geometryManager == null)
        {
            return;
        }

        if (IsLiveManipulationActive())
        {
            return;
        }

        CaptureRoomPlacementOrigin();
        EnsureLoadedShapesRendererState();
        PlaceLoadedShapesIntoRoomSlots(false);
        // Syncs transforms moved by placement into the physics scene so queries later in this
        // frame see the new positions.
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Each missing reference is found by a scene search; the camera comes from the bootstrap's
    /// target camera first, then Camera.main. Searches repeat on each call while an object type is
    /// absent.
    /// </summary>
    private void EnsureReferences()
    {
        if (xrBootstrap == null)
        {
            xrBootstrap = FindAnyObjectByType<XRRuntimeBootstrap>();
        }

        if (referenceCamera == null && xrBootstrap != null)
        {
            referenceCamera = xrBootstrap.targetCamera;
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        if (workspaceController == null)
        {
            workspaceController = FindAnyObjectByType<GraphWorkspaceController>();
        }

        if (geometryManager == null)
        {
            geometryManager = FindAnyObjectByType<GeometryManager>();
        }

        if (startupIntro == null)
        {
            startupIntro = FindAnyObjectByType<SelbeDexStartupIntro>();
        }

        if (objectManipulator == null)
        {
            objectManipulator = FindAnyObjectByType<ObjectManipulator>();
        }

        if (handRotationController == null)
        {
            handRotationController = FindAnyObjectByType<HandRotationController>();
        }

        EnsureMetaInteractionSdkBindings();
    }

    /// <summary>
    /// Once both hands are bound, only the ray-visual checks run; otherwise ControllerRefs are
    /// collected, including inactive ones, and the last one found for each handedness wins. Refs
    /// with any other handedness are skipped.
    /// </summary>
    private void EnsureMetaInteractionSdkBindings()
    {
        if (!preferMetaInteractionSdkDataSources)
        {
            return;
        }

        if (leftMetaControllerRef != null && rightMetaControllerRef != null)
        {
            if (!UseCustomOverlayRays())
            {
                // If the Meta ray and cursor visuals cannot be enabled, the custom overlay rays
                // are forced on instead, so some pointer ray is always available.
                forceCustomOverlayRayFallback = !EnsureMetaInteractionSdkRayVisualsEnabled();
            }

            if (ShouldSuppressMetaRayVisuals())
            {
                SuppressMetaInteractionSdkRayVisuals();
            }

            return;
        }

        var searchRoot = metaInteractionRigRoot;
        var foundRefs = searchRoot != null
            ? searchRoot.GetComponentsInChildren<ControllerRef>(true)
            : UnityEngine.Object.FindObjectsByType<ControllerRef>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
        foreach (var candidate in foundRefs)
        {
            if (candidate == null)
            {
                continue;
            }

            if (candidate.Handedness == Handedness.Left)
            {
                leftMetaControllerRef = candidate;
            }
            else if (candidate.Handedness == Handedness.Right)
            {
                rightMetaControllerRef = candidate;
            }
        }

        if (!UseCustomOverlayRays())
        {
            forceCustomOverlayRayFallback = !EnsureMetaInteractionSdkRayVisualsEnabled();
        }

        if (ShouldSuppressMetaRayVisuals())
        {
            SuppressMetaInteractionSdkRayVisuals();
        }
    }

    /// <summary>
    /// Custom rays are used when asked for in the inspector, when the Meta visuals were not found,
    /// or when the forced fallback flag and IsAndroidRuntime are both true.
    /// </summary>
    private bool UseCustomOverlayRays()
    {
        return useCustomOverlayRaysWithMetaInteractionSdk ||
            forceCustomOverlayRayFallback ||
            (forceAndroidControllerRayFallback && IsAndroidRuntime());
    }

    /// <summary>
    /// Meta visuals are suppressed only once per binding and only after a controller is tracked, so
    /// nothing is hidden before custom rays can show.
    /// </summary>
    private bool ShouldSuppressMetaRayVisuals()
    {
        return UseCustomOverlayRays() && !metaRayVisualsSuppressed && (LeftControllerTracked || RightControllerTracked);
    }

    /// <summary>
    /// Enables every ray and cursor visual under the search root, inactive objects included, and
    /// reports whether at least one was found.
    /// </summary>
    private bool EnsureMetaInteractionSdkRayVisualsEnabled()
    {
        var searchRoot = metaInteractionRigRoot != null ? metaInteractionRigRoot : transform.root;
        if (searchRoot == null)
        {
            return false;
        }

        var enabledAny = false;
        foreach (var rayVisual in searchRoot.GetComponentsInChildren<RayInteractorRayVisual>(true))
        {
            if (rayVisual == null)
            {
                continue;
            }

            rayVisual.enabled = true;
            enabledAny = true;
        }

        foreach (var cursor in searchRoot.GetComponentsInChildren<RayInteractorCursorVisual>(true))
        {
            if (cursor == null)
            {
                continue;
            }

            cursor.enabled = true;
            enabledAny = true;
        }

        return enabledAny;
    }

    /// <summary>
    /// Disables four kinds of Meta ray visuals so they do not draw on top of the custom overlay
    /// rays; the flag makes repeated calls cheap until a rebind clears it.
    /// </summary>
    private void SuppressMetaInteractionSdkRayVisuals()
    {
        if (metaRayVisualsSuppressed)
        {
            return;
        }

        var searchRoot = metaInteractionRigRoot != null ? metaInteractionRigRoot : transform.root;
        if (searchRoot == null)
        {
            return;
        }

        foreach (var rayVisual in searchRoot.GetComponentsInChildren<RayInteractorRayVisual>(true))
        {
            rayVisual.enabled = false;
        }

        foreach (var cursor in searchRoot.GetComponentsInChildren<RayInteractorCursorVisual>(true))
        {
            cursor.enabled = false;
        }

        foreach (var handCursor in searchRoot.GetComponentsInChildren<HandRayInteractorCursorVisual>(true))
        {
            handCursor.enabled = false;
        }

        foreach (var pinchVisual in searchRoot.GetComponentsInChildren<RayInteractorPinchVisual>(true))
        {
            pinchVisual.enabled = false;
        }

        metaRayVisualsSuppressed = true;
    }

    private bool HasMetaInteractionSdkRig()
    {
        return leftMetaControllerRef != null || rightMetaControllerRef != null;
    }

    /// <summary>
    /// With a bootstrap, setup is delegated after giving it this camera if it has none. Without
    /// one, the camera is cleared to fully transparent black so the passthrough layer shows behind
    /// rendered content.
    /// </summary>
    private void EnsurePassthroughSetup()
    {
        if (!ensurePassthroughRuntimeComponents || referenceCamera == null)
        {
            return;
        }

        if (xrBootstrap != null)
        {
            if (xrBootstrap.targetCamera == null)
            {
                xrBootstrap.targetCamera = referenceCamera;
            }

            xrBootstrap.ForceEnsurePassthroughSetupForTests();
            return;
        }

        referenceCamera.clearFlags = CameraClearFlags.SolidColor;
        referenceCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        XRRuntimeBootstrap.ForceDisplaySubsystemTransparentForPassthrough();
        XRRuntimeBootstrap.EnsureArFoundationPassthroughComponents(referenceCamera);
        XRRuntimeBootstrap.TryEnableMetaPassthrough(referenceCamera);
        XRRuntimeBootstrap.EnsureMetaOpenXrPassthroughLayer();
    }

    /// <summary>
    /// The mirror of EnsurePassthroughSetup: delegates when possible; otherwise restores an opaque
    /// black background and turns the passthrough components and layer off.
    /// </summary>
    private void DisablePassthroughSetup()
    {
        if (xrBootstrap != null)
        {
            xrBootstrap.SetPassthroughEnabled(false);
            return;
        }

        if (referenceCamera == null)
        {
            return;
        }

        referenceCamera.clearFlags = CameraClearFlags.SolidColor;
        referenceCamera.backgroundColor = new Color(0f, 0f, 0f, 1f);
        XRRuntimeBootstrap.DisableArFoundationPassthroughComponents(referenceCamera);
        XRRuntimeBootstrap.TrySetMetaPassthroughEnabled(referenceCamera, false);
        XRRuntimeBootstrap.DisableMetaOpenXrPassthroughLayer();
    }

    /// <summary>
    /// Each hand's visual is built once; ForceRebindRuntimeControllerSources calls this again, so
    /// the null check prevents duplicate visuals.
    /// </summary>
    private void EnsureVisualsCreated()
    {
        if (leftControllerVisual == null)
        {
            leftControllerVisual = CreateControllerVisual("LeftControllerVisual", leftControllerColor, ref leftControllerMaterial);
        }

        if (rightControllerVisual == null)
        {
            rightControllerVisual = CreateControllerVisual("RightControllerVisual", rightControllerColor, ref rightControllerMaterial);
        }
    }

    /// <summary>
    /// Builds an inactive hierarchy of a cube body, a two-point line ray and a sphere hit marker,
    /// each under one root. Colliders are removed from the primitives so they do not block raycasts
    /// or physics. The body shares the cached per-hand material, while the ray and marker each get
    /// a new overlay material.
    /// </summary>
    private ControllerVisual CreateControllerVisual(string name, Color color, ref Material cachedMaterial)
    {
        if (cachedMaterial is null)
        {
            cachedMaterial = CreateTintMaterial(color);
        }

        var root = new GameObject(name);
        root.transform.SetParent(transform, false);

        var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
        body.name = "Body";
        body.transform.SetParent(root.transform, false);
        DestroyCollider(body);
        var bodyRenderer = body.GetComponent<MeshRenderer>();
        bodyRenderer.sharedMaterial = cachedMaterial;

        var rayRoot = new GameObject("Ray");
        rayRoot.transform.SetParent(root.transform, false);
        var line = rayRoot.AddComponent<LineRenderer>();
        ConfigureLineRenderer(line, CreateTintMaterial(color, true), controllerRayWidth, PointerRaySortingOrder);

        var hitMarker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        hitMarker.name = "HitMarker";
        hitMarker.transform.SetParent(root.transform, false);
        DestroyCollider(hitMarker);
        var hitRenderer = hitMarker.GetComponent<MeshRenderer>();
        hitRenderer.sharedMaterial = CreateTintMaterial(menuHoverRayColor, true);
        hitRenderer.sortingOrder = PointerHitMarkerSortingOrder;
        hitRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        hitRenderer.receiveShadows = false;
        hitMarker.SetActive(false);

        root.SetActive(false);
        return new ControllerVisual
        {
            root = root,
            body = body.transform,
            ray = line,
            hitMarker = hitMarker.transform
        };
    }

    /// <summary>
    /// World-space positions are set directly each frame by UpdateControllerVisual; view alignment
    /// keeps the thin line facing the camera.
    /// </summary>
    private void ConfigureLineRenderer(LineRenderer line, Material material, float width, int sortingOrder)
    {
        line.sharedMaterial = material;
        line.useWorldSpace = true;
        line.alignment = LineAlignment.View;
        line.positionCount = 2;
        line.startWidth = width;
        line.endWidth = width;
        line.numCapVertices = 4;
        line.numCornerVertices = 2;
        line.textureMode = LineTextureMode.Stretch;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.generateLightingData = false;
        line.sortingOrder = sortingOrder;
    }

    /// <summary>
    /// Sprites/Default is tried first, with Unlit/Color as fallback. For overlays, depth writes are
    /// turned off and the depth test is set to Always where the shader exposes those properties,
    /// and the queue is raised to 4100 so the material draws over everything else.
    /// </summary>
    private Material CreateTintMaterial(Color color, bool overlay = false)
    {
        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            shader = Shader.Find("Unlit/Color");
        }

        var material = new Material(shader);
        material.color = color;

        if (overlay)
        {
            if (material.HasProperty("_ZWrite"))
            {
                material.SetInt("_ZWrite", 0);
            }

            if (material.HasProperty("_ZTest"))
            {
                material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }

            material.renderQueue = PointerOverlayRenderQueue;
        }

        return material;
    }

    /// <summary>
    /// Skips the lookup until the refresh time only while both devices are valid; an invalid device
    /// forces a lookup every frame. The interval is 0.5 s normally and the recovery interval (at
    /// least 0.01 s) during pose recovery.
    /// </summary>
    private void EnsureDevices()
    {
        if (Time.unscaledTime < nextDeviceRefreshAt && leftController.isValid && rightController.isValid)
        {
            return;
        }

        var refreshInterval = IsControllerPoseRecoveryActive()
            ? Mathf.Max(0.01f, controllerPoseRecoveryRefreshIntervalSeconds)
            : 0.5f;
        nextDeviceRefreshAt = Time.unscaledTime + refreshInterval;
        leftController = XRRuntimeBootstrap.GetControllerDevice(XRNode.LeftHand);
        rightController = XRRuntimeBootstrap.GetControllerDevice(XRNode.RightHand);

        if (!leftController.isValid)
        {
            TryResolveControllerDevice(true, out leftController);
        }

        if (!rightController.isValid)
        {
            TryResolveControllerDevice(false, out rightController);
        }
    }

    /// <summary>
    /// Tries the XR node and handed lookups first. If the other hand already resolves to a handed
    /// device, it gives up rather than take that controller. Otherwise it takes the first valid
    /// held controller of any handedness, so a single controller that reports no handedness can
    /// fill this hand.
    /// </summary>
    private bool TryResolveControllerDevice(bool isLeftHand, out InputDevice device)
    {
        device = default;
        if (TryResolveDirectOrHandedControllerDevice(isLeftHand, out device))
        {
            return true;
        }

        if (HasDirectOrHandedControllerDevice(!isLeftHand))
        {
            return false;
        }

        AnyHeldControllerDevices.Clear();
        InputDevices.GetDevicesWithCharacteristics(
            InputDeviceCharacteristics.HeldInHand |
                InputDeviceCharacteristics.Controller,
            AnyHeldControllerDevices);
        for (var index = 0; index < AnyHeldControllerDevices.Count; index++)
        {
            if (!AnyHeldControllerDevices[index].isValid)
            {
                continue;
            }

            device = AnyHeldControllerDevices[index];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Three stages: the device at the hand's XRNode, then a valid held-in-hand controller with the
    /// matching handedness, then any valid controller with that handedness. Whichever matches first
    /// is returned.
    /// </summary>
    private static bool TryResolveDirectOrHandedControllerDevice(bool isLeftHand, out InputDevice device)
    {
        device = InputDevices.GetDeviceAtXRNode(isLeftHand ? XRNode.LeftHand : XRNode.RightHand);
        if (device.isValid)
        {
            return true;
        }

        var handedness = isLeftHand ? InputDeviceCharacteristics.Left : InputDeviceCharacteristics.Right;
        var bucket = isLeftHand ? LeftHeldControllerDevices : RightHeldControllerDevices;

        bucket.Clear();
        InputDevices.GetDevicesWithCharacteristics(
            InputDeviceCharacteristics.HeldInHand |
                InputDeviceCharacteristics.Controller |
                handedness,
            bucket);
        for (var index = 0; index < bucket.Count; index++)
        {
            if (!bucket[index].isValid)
            {
                continue;
            }

            device = bucket[index];
            return true;
        }

        bucket.Clear();
        InputDevices.GetDevicesWithCharacteristics(
            InputDeviceCharacteristics.Controller |
                handedness,
            bucket);
        for (var index = 0; index < bucket.Count; index++)
        {
            if (!bucket[index].isValid)
            {
                continue;
            }

            device = bucket[index];
            return true;
        }

        device = default;
        return false;
    }

    private static bool HasDirectOrHandedControllerDevice(bool isLeftHand)
    {
        return TryResolveDirectOrHandedControllerDevice(isLeftHand, out _);
    }

    private static bool IsAndroidRuntime()
    {
        return false;
    }

    /// <summary>
    /// Needs suppression off, the forced-fallback flag on and IsAndroidRuntime true; the hand then
    /// qualifies if its device is valid or can be resolved.
    /// </summary>
    private bool ShouldUseForcedControllerFallbackPose(bool isLeftHand)
    {
        if (suppressHeadsetFallbackControllerRays || !forceAndroidControllerRayFallback || !IsAndroidRuntime())
        {
            return false;
        }

        return isLeftHand
            ? leftController.isValid || TryResolveControllerDevice(true, out _)
            : rightController.isValid || TryResolveControllerDevice(false, out _);
    }

    /// <summary>
    /// For each hand the Meta ControllerRef path is tried first, and the XR device path runs only
    /// when Meta produced no pose. Untracked hands get their anchors parked at the head-relative
    /// fallback pose, and the public tracking properties are written last so readers never see a
    /// half-updated pair.
    /// </summary>
    private void UpdateControllerAnchors()
    {
        var leftMetaUpdated = TryUpdateControllerAnchorsFromMeta(
            leftMetaControllerRef,
            leftGripAnchor,
            leftAimAnchor,
            leftGrabAnchor,
            leftSelectAnchor,
            isLeftHand: true,
            out var leftTracked,
            out var leftSource);
        if (!leftMetaUpdated)
        {
            leftSource = UpdateControllerAnchors(
            leftController,
            leftGripAnchor,
            leftAimAnchor,
            leftGrabAnchor,
            leftSelectAnchor,
                isLeftHand: true,
                out leftTracked);
        }

        var rightMetaUpdated = TryUpdateControllerAnchorsFromMeta(
            rightMetaControllerRef,
            rightGripAnchor,
            rightAimAnchor,
            rightGrabAnchor,
            rightSelectAnchor,
            isLeftHand: false,
            out var rightTracked,
            out var rightSource);
        if (!rightMetaUpdated)
        {
            rightSource = UpdateControllerAnchors(
            rightController,
            rightGripAnchor,
            rightAimAnchor,
            rightGrabAnchor,
            rightSelectAnchor,
                isLeftHand: false,
                out rightTracked);
        }

        if (!leftTracked && ShouldUseForcedControllerFallbackPose(true))
        {
            ApplyFallbackControllerPose(true, leftGripAnchor, leftAimAnchor, leftGrabAnchor, leftSelectAnchor);
            leftTracked = true;
            if (leftSource == ControllerAimSource.None)
            {
                leftSource = ControllerAimSource.GripPose;
            }
        }

        if (!rightTracked && ShouldUseForcedControllerFallbackPose(false))
        {
            ApplyFallbackControllerPose(false, rightGripAnchor, rightAimAnchor, rightGrabAnchor, rightSelectAnchor);
            rightTracked = true;
            if (rightSource == ControllerAimSource.None)
            {
                rightSource = ControllerAimSource.GripPose;
            }
        }

        // Parking untracked anchors in front of the head keeps consumers away from stale world
        // poses from before a sleep or disconnect.
        if (!leftTracked)
        {
            ResetControllerHandAnchorsToHeadsetSafePose(true);
            leftSource = ControllerAimSource.None;
        }

        if (!rightTracked)
        {
            ResetControllerHandAnchorsToHeadsetSafePose(false);
            rightSource = ControllerAimSource.None;
        }

        LeftControllerAimPoseSource = leftSource;
        RightControllerAimPoseSource = rightSource;
        LeftControllerTracked = leftTracked;
        RightControllerTracked = rightTracked;
    }

    /// <summary>
    /// Reads the grip and pointer poses from the ControllerRef and drops any that fail
    /// plausibility. The select anchor follows the pointer pose and falls back to grip. Returning
    /// true stops the XR fallback even when IsConnected is false; tracked then stays false and the
    /// hand is parked.
    /// </summary>
    private bool TryUpdateControllerAnchorsFromMeta(
        ControllerRef controllerRef,
        Transform gripAnchor,
        Transform aimAnchor,
        Transform grabAnchor,
        Transform selectAnchor,
        bool isLeftHand,
        out bool tracked,
        out ControllerAimSource aimSource)
    {
        tracked = false;
        aimSource = ControllerAimSource.None;
        if (controllerRef == null)
        {
            return false;
        }

        var haveGripPose = controllerRef.TryGetPose(out var gripPose);
        var havePointerPose = controllerRef.TryGetPointerPose(out var pointerPose);
        if (haveGripPose && !IsPlausibleControllerPose(gripPose, isLeftHand, "Meta grip"))
        {
            haveGripPose = false;
        }
        if (havePointerPose && !IsPlausibleControllerPose(pointerPose, isLeftHand, "Meta pointer"))
        {
            havePointerPose = false;
        }

        if (haveGripPose)
        {
            ApplyTrackingPose(gripAnchor, gripPose);
        }

        if (havePointerPose)
        {
            ApplyTrackingPose(aimAnchor, pointerPose);
        }

        if (haveGripPose)
        {
            CopyAnchor(grabAnchor, gripAnchor);
        }

        if (havePointerPose)
        {
            CopyAnchor(selectAnchor, aimAnchor);
        }
        else if (haveGripPose)
        {
            CopyAnchor(selectAnchor, gripAnchor);
        }

        tracked = controllerRef.IsConnected && (havePointerPose || haveGripPose);
        // A grip-only Meta pose is reported as DevicePose here, unlike the XR path, which reports
        // GripPose for that case.
        aimSource = havePointerPose ? ControllerAimSource.PointerPose : haveGripPose ? ControllerAimSource.DevicePose : ControllerAimSource.None;
        return havePointerPose || haveGripPose;
    }

    /// <summary>
    /// Grip comes from the gripPosition and gripRotation usages, or else the device pose; the
    /// pointer comes from the pointer chain, and the device pose is read on its own. Each is
    /// filtered for plausibility, and a missing grip borrows the pointer pose. The aim is then
    /// chosen by priority, and the source is returned only when the hand ends up tracked.
    /// </summary>
    private ControllerAimSource UpdateControllerAnchors(InputDevice device, Transform gripAnchor, Transform aimAnchor, Transform grabAnchor, Transform selectAnchor, bool isLeftHand, out bool tracked)
    {
        var haveGripPose = TryReadPose(device, GripPositionUsage, GripRotationUsage, out var gripPose) ||
            TryReadPose(device, CommonUsages.devicePosition, CommonUsages.deviceRotation, out gripPose);
        var havePointerPose = TryReadControllerPointerPose(device, out var pointerPose);
        var haveDevicePose = TryReadPose(device, CommonUsages.devicePosition, CommonUsages.deviceRotation, out var devicePose);

        if (haveGripPose && !IsPlausibleControllerPose(gripPose, isLeftHand, "XR grip"))
        {
            haveGripPose = false;
        }

        if (havePointerPose && !IsPlausibleControllerPose(pointerPose, isLeftHand, "XR pointer"))
        {
            havePointerPose = false;
        }

        if (haveDevicePose && !IsPlausibleControllerPose(devicePose, isLeftHand, "XR device"))
        {
            haveDevicePose = false;
        }

        if (!haveGripPose && havePointerPose)
        {
            haveGripPose = true;
            gripPose = pointerPose;
        }

        var haveAimPose = TryResolveControllerAimPose(
            havePointerPose,
            pointerPose,
            haveDevicePose,
            devicePose,
            haveGripPose,
            gripPose,
            out var resolvedAimPose,
            out var anchorSource);

        if (haveGripPose)
        {
            ApplyTrackingPose(gripAnchor, gripPose);
        }

        if (haveAimPose)
        {
            ApplyTrackingPose(aimAnchor, resolvedAimPose);
        }

        if (haveGripPose)
        {
            CopyAnchor(grabAnchor, gripAnchor);
        }

        if (haveAimPose)
        {
            CopyAnchor(selectAnchor, aimAnchor);
        }
        else if (haveGripPose)
        {
            CopyAnchor(selectAnchor, gripAnchor);
        }

        tracked = haveGripPose || haveAimPose;
        // A valid device that reports tracking or any input activity still gets a synthetic
        // head-relative pose, so a controller with a failing pose keeps a usable ray.
        if (!tracked && !suppressHeadsetFallbackControllerRays && ShouldUseControllerFallbackPose(device))
        {
            ApplyFallbackControllerPose(isLeftHand, gripAnchor, aimAnchor, grabAnchor, selectAnchor);
            tracked = true;
            if (anchorSource == ControllerAimSource.None)
            {
                anchorSource = ControllerAimSource.GripPose;
            }
        }

        return tracked && anchorSource != ControllerAimSource.None ? anchorSource : ControllerAimSource.None;
    }

    /// <summary>
    /// Treats any sign of life as enough: isTracked, any pressed button, trigger or grip above
    /// 0.05, or a stick deflection above 0.02 (squared magnitude 0.0004).
    /// </summary>
    private bool ShouldUseControllerFallbackPose(InputDevice device)
    {
        if (!device.isValid)
        {
            return false;
        }

        if (device.TryGetFeatureValue(CommonUsages.isTracked, out var tracked) && tracked)
        {
            return true;
        }

        if (device.TryGetFeatureValue(CommonUsages.triggerButton, out var triggerButton) && triggerButton)
        {
            return true;
        }

        if (device.TryGetFeatureValue(CommonUsages.gripButton, out var gripButton) && gripButton)
        {
            return true;
        }

        if (device.TryGetFeatureValue(CommonUsages.primaryButton, out var primaryButton) && primaryButton)
        {
            return true;
        }

        if (device.TryGetFeatureValue(CommonUsages.secondaryButton, out var secondaryButton) && secondaryButton)
        {
            return true;
        }

        if (device.TryGetFeatureValue(CommonUsages.menuButton, out var menuButton) && menuButton)
        {
            return true;
        }

        if (device.TryGetFeatureValue(CommonUsages.trigger, out var trigger) && trigger > 0.05f)
        {
            return true;
        }

        if (device.TryGetFeatureValue(CommonUsages.grip, out var grip) && grip > 0.05f)
        {
            return true;
        }

        if (device.TryGetFeatureValue(CommonUsages.primary2DAxis, out var axis) && axis.sqrMagnitude > 0.0004f)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rejects non-finite positions, poses below the world-height floor, poses further below the
    /// head than the drop limit, and poses too far from the head. Example: with the head at 1.6 m
    /// and the defaults, a controller at y 0.2 fails the 1.6 - 1.35 = 0.25 limit, and one 3.3 m
    /// from the head fails the 3.2 m limit.
    /// </summary>
    private bool IsPlausibleControllerPose(Pose pose, bool isLeftHand, string source)
    {
        if (!rejectImplausibleControllerPoses || referenceCamera == null)
        {
            return true;
        }

        if (!IsFiniteVector(pose.position))
        {
            return false;
        }

        var headWorldPosition = XRRuntimeBootstrap.ResolveComfortHeadWorldPosition(referenceCamera, Mathf.Max(1.1f, minHeadHeightForRoomAnchoring));
        if (pose.position.y < Mathf.Max(0.01f, minimumControllerWorldHeight))
        {
            return false;
        }

        var maxDrop = Mathf.Max(0.30f, maxControllerDropBelowHead);
        if (pose.position.y < headWorldPosition.y - maxDrop)
        {
            return false;
        }

        var maxDistance = Mathf.Max(0.75f, maxControllerDistanceFromHead);
        if (Vector3.Distance(pose.position, headWorldPosition) > maxDistance)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts a device when isTracked is true or trackingState has both Position and Rotation. A
    /// device that reports these signals but is not tracked is rejected. One that reports neither
    /// is accepted except during pose recovery, when explicit tracking is required.
    /// </summary>
    private bool IsControllerDeviceTrackingUsable(InputDevice device)
    {
        if (!requireTrackedControllerDeviceState)
        {
            return true;
        }

        if (!device.isValid)
        {
            return false;
        }

        var hasTrackedSignal = false;
        var trackedNow = false;
        if (device.TryGetFeatureValue(CommonUsages.isTracked, out var isTracked))
        {
            hasTrackedSignal = true;
            trackedNow = trackedNow || isTracked;
        }

        if (device.TryGetFeatureValue(CommonUsages.trackingState, out var trackingState))
        {
            hasTrackedSignal = true;
            var hasPosition = (trackingState & InputTrackingState.Position) != 0;
            var hasRotation = (trackingState & InputTrackingState.Rotation) != 0;
            trackedNow = trackedNow || (hasPosition && hasRotation);
        }

        if (trackedNow)
        {
            return true;
        }

        // Some headsets do not expose tracking feature usages from the generic XR provider on device yet.
        // In that case, remain permissive once pose data itself has passed plausibility checks.
        return !hasTrackedSignal && !IsControllerPoseRecoveryActive();
    }

    private static bool IsFiniteVector(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
            !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
            !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    /// <summary>
    /// Synthesizes a pose from the camera: grip 0.36 m forward, 0.12 m down and 0.20 m to the
    /// hand's side, aim a further 0.08 m forward, 0.015 m up and 0.02 m outward. Both share a
    /// rotation that follows head pitch and yaw but has no roll. Without a camera the anchors keep
    /// their last pose.
    /// </summary>
    private void ApplyFallbackControllerPose(bool isLeftHand, Transform gripAnchor, Transform aimAnchor, Transform grabAnchor, Transform selectAnchor)
    {
        if (referenceCamera == null)
        {
            return;
        }

        var head = referenceCamera.transform;
        var handSideOffset = isLeftHand ? -1f : 1f;
        var gripPosition = head.position + head.forward * 0.36f + head.up * -0.12f + head.right * (0.20f * handSideOffset);
        var gripRotation = Quaternion.LookRotation(head.forward, Vector3.up);
        var aimPosition = gripPosition + head.forward * 0.08f + head.up * 0.015f + head.right * (0.02f * handSideOffset);

        var gripPose = new Pose(gripPosition, gripRotation);
        var aimPose = new Pose(aimPosition, gripRotation);

        ApplyTrackingPose(gripAnchor, gripPose);
        ApplyTrackingPose(aimAnchor, aimPose);
        CopyAnchor(grabAnchor, gripAnchor);
        CopyAnchor(selectAnchor, aimAnchor);
    }

    private void ResetControllerHandAnchorsToHeadsetSafePose(bool isLeftHand)
    {
        if (isLeftHand)
        {
            ApplyFallbackControllerPose(true, leftGripAnchor, leftAimAnchor, leftGrabAnchor, leftSelectAnchor);
        }
        else
        {
            ApplyFallbackControllerPose(false, rightGripAnchor, rightAimAnchor, rightGrabAnchor, rightSelectAnchor);
        }
    }

    /// <summary>
    /// Invalidating the cached devices and zeroing the refresh time makes the next EnsureDevices
    /// query the XR system again instead of reusing handles from before.
    /// </summary>
    private void ClearControllerPoseState(bool resetAnchorsToHeadFallback)
    {
        LeftControllerTracked = false;
        RightControllerTracked = false;
        LeftControllerAimPoseSource = ControllerAimSource.None;
        RightControllerAimPoseSource = ControllerAimSource.None;
        leftController = default;
        rightController = default;
        nextDeviceRefreshAt = 0f;

        if (resetAnchorsToHeadFallback)
        {
            ResetControllerHandAnchorsToHeadsetSafePose(true);
            ResetControllerHandAnchorsToHeadsetSafePose(false);
        }

        UpdateVisualVisibility();
    }

    /// <summary>
    /// Dropping the ControllerRefs and the suppression flag makes EnsureMetaInteractionSdkBindings
    /// search again and reapply suppression to any new Meta visuals; the bootstrap is also asked to
    /// retry its XR state.
    /// </summary>
    private void ForceRebindRuntimeControllerSources()
    {
        leftController = default;
        rightController = default;
        leftMetaControllerRef = null;
        rightMetaControllerRef = null;
        metaRayVisualsSuppressed = false;
        nextDeviceRefreshAt = 0f;

        EnsureReferences();
        EnsureVisualsCreated();
        EnsureMetaInteractionSdkBindings();
        xrBootstrap?.RefreshXrState(forceRetry: true);
    }

    /// <summary>
    /// Ends any recovery window, so device polling returns to 0.5 s and permissive tracking is
    /// allowed again, then parks both hands; the whole step is gated by
    /// clearStaleControllerPosesOnHeadsetSleep.
    /// </summary>
    private void BeginControllerPoseInvalidation(string reason)
    {
        if (!clearStaleControllerPosesOnHeadsetSleep)
        {
            return;
        }

        controllerPoseRecoveryEndsAt = -1f;
        ClearControllerPoseState(resetAnchorsToHeadFallback: true);
        RuntimeBreadcrumbLog.Write("xr", $"Controller poses invalidated: {reason}");
    }

    /// <summary>
    /// Clears pose state, opens a recovery window of at least 0.1 s with fast device polling and
    /// strict tracking checks, and passes the reason on so the room layout may be re-anchored as
    /// well.
    /// </summary>
    private void BeginControllerPoseRecovery(string reason)
    {
        if (!clearStaleControllerPosesOnHeadsetSleep)
        {
            return;
        }

        ClearControllerPoseState(resetAnchorsToHeadFallback: true);
        controllerPoseRecoveryEndsAt = Time.unscaledTime + Mathf.Max(0.1f, controllerPoseRecoverySeconds);
        nextDeviceRefreshAt = 0f;
        BeginHeadsetResumePlacementRecovery(reason);
        RuntimeBreadcrumbLog.Write("xr", $"Controller pose recovery started: {reason}");
    }

    /// <summary>
    /// Only reasons matching a reanchor keyword start layout recovery. Without preservation, slot
    /// records, the origin and the comfort flag are forgotten so everything is re-placed. Example:
    /// "app-resume" with preservation on keeps placements and does not force the menu;
    /// "xr-activated" never preserves and forces the menu visible; "device-connected:..." does
    /// nothing here.
    /// </summary>
    private void BeginHeadsetResumePlacementRecovery(string reason)
    {
        if (!reanchorRoomLayoutOnHeadsetResume)
        {
            return;
        }

        if (!ShouldReanchorRoomLayoutForRecovery(reason))
        {
            return;
        }

        var preserveLoadedShapePlacement = ShouldPreserveLoadedShapePlacementForRecovery(reason);
        if (!preserveLoadedShapePlacement)
        {
            placedContentSlots.Clear();
            roomPlacementOriginCaptured = false;
            comfortAnchorApplied = false;
        }

        contentVisibilityRecoveryAttempted = false;
        headsetResumeRecoveryForceMenuVisible = ShouldForceMenuVisibleForRecovery(reason);
        headsetResumeRecoveryPreserveLoadedShapePlacement = preserveLoadedShapePlacement;
        headsetResumePlacementRecoveryApplied = false;
        headsetResumePlacementRecoveryEndsAt = Time.unscaledTime + Mathf.Max(0.1f, headsetResumePlacementRecoverySeconds);
        nextHeadsetResumePlacementRecoveryAt = Time.unscaledTime + Mathf.Max(0.05f, headsetResumePlacementRecoveryIntervalSeconds);
        RuntimeBreadcrumbLog.Write("xr", $"Room layout recovery started: {reason}");
    }

    /// <summary>
    /// Case-insensitive substring match, so device-connected and device-config-changed reasons
    /// start pose recovery without moving the room layout.
    /// </summary>
    private static bool ShouldReanchorRoomLayoutForRecovery(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        return reason.IndexOf("xr-activated", StringComparison.OrdinalIgnoreCase) >= 0 ||
            reason.IndexOf("app-resume", StringComparison.OrdinalIgnoreCase) >= 0 ||
            reason.IndexOf("app-focus-restored", StringComparison.OrdinalIgnoreCase) >= 0 ||
            reason.IndexOf("headset-present", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The "xr-activated" reason never preserves placement, because a fresh XR session has no
    /// trustworthy earlier layout.
    /// </summary>
    private bool ShouldPreserveLoadedShapePlacementForRecovery(string reason)
    {
        if (!preserveLoadedShapePlacementOnHeadsetResume)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        return reason.IndexOf("xr-activated", StringComparison.OrdinalIgnoreCase) < 0;
    }

    private static bool ShouldForceMenuVisibleForRecovery(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        return reason.IndexOf("xr-activated", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The end time is inclusive, and -1 means no window is open.
    /// </summary>
    private bool IsControllerPoseRecoveryActive()
    {
        return controllerPoseRecoveryEndsAt >= 0f && Time.unscaledTime <= controllerPoseRecoveryEndsAt;
    }

    /// <summary>
    /// Reads userPresence from the head device. When it is unavailable, the known flag resets so
    /// the next reading is treated as the first one. A first reading only invalidates if the user
    /// is absent; after that, only a change acts, with recovery on put-on and invalidation on
    /// removal.
    /// </summary>
    private void UpdateHeadsetPresenceRecovery()
    {
        if (!clearStaleControllerPosesOnHeadsetSleep)
        {
            return;
        }

        var headDevice = InputDevices.GetDeviceAtXRNode(XRNode.Head);
        if (!headDevice.isValid || !headDevice.TryGetFeatureValue(CommonUsages.userPresence, out var isUserPresent))
        {
            headsetPresenceKnown = false;
            return;
        }

        if (!headsetPresenceKnown)
        {
            headsetPresenceKnown = true;
            headsetWasPresent = isUserPresent;
            if (!isUserPresent)
            {
                BeginControllerPoseInvalidation("headset-not-present");
            }

            return;
        }

        if (isUserPresent == headsetWasPresent)
        {
            return;
        }

        headsetWasPresent = isUserPresent;
        if (isUserPresent)
        {
            BeginControllerPoseRecovery("headset-present");
        }
        else
        {
            BeginControllerPoseInvalidation("headset-removed");
        }
    }

    /// <summary>
    /// Only headset, controller or held-in-hand devices count. The device name goes into the
    /// reason, and such reasons match no layout keyword, so only pose recovery starts.
    /// </summary>
    private void HandleInputDeviceConnected(InputDevice device)
    {
        if (IsHeadsetOrControllerDevice(device))
        {
            ForceRebindRuntimeControllerSources();
            BeginControllerPoseRecovery($"device-connected:{device.name}");
        }
    }

    private void HandleInputDeviceDisconnected(InputDevice device)
    {
        if (IsHeadsetOrControllerDevice(device))
        {
            BeginControllerPoseInvalidation($"device-disconnected:{device.name}");
        }
    }

    private void HandleInputDeviceConfigChanged(InputDevice device)
    {
        if (IsHeadsetOrControllerDevice(device))
        {
            ForceRebindRuntimeControllerSources();
            BeginControllerPoseRecovery($"device-config-changed:{device.name}");
        }
    }

    private static bool IsHeadsetOrControllerDevice(InputDevice device)
    {
        var characteristics = device.characteristics;
        return (characteristics & InputDeviceCharacteristics.HeadMounted) != 0 ||
            (characteristics & InputDeviceCharacteristics.Controller) != 0 ||
            (characteristics & InputDeviceCharacteristics.HeldInHand) != 0;
    }

    /// <summary>
    /// Priority is pointer, then device, then grip. The pointer pose is used as read; device and
    /// grip poses pass through CorrectControllerAimPose because they describe the controller body
    /// rather than a ray.
    /// </summary>
    private bool TryResolveControllerAimPose(bool pointerTracked, Pose pointerPose, bool deviceTracked, Pose devicePose, bool gripTracked, Pose gripPose, out Pose aimPose, out ControllerAimSource aimSource)
    {
        if (pointerTracked)
        {
            aimPose = pointerPose;
            aimSource = ControllerAimSource.PointerPose;
            return true;
        }

        if (deviceTracked)
        {
            aimPose = CorrectControllerAimPose(devicePose, gripTracked, gripPose);
            aimSource = ControllerAimSource.DevicePose;
            return true;
        }

        if (gripTracked)
        {
            aimPose = CorrectControllerAimPose(gripPose, true, gripPose);
            aimSource = ControllerAimSource.GripPose;
            return true;
        }

        aimPose = default;
        aimSource = ControllerAimSource.None;
        return false;
    }

    /// <summary>
    /// The offset from grip to raw aim drives the rotation fix. When the two positions are within 1
    /// cm (squared 0.0001), the aim start is moved to grip plus controllerAimOriginLocalOffset in
    /// the aim frame. A grip-sourced aim always has a zero offset, so it always takes that shift.
    /// </summary>
    private Pose CorrectControllerAimPose(Pose rawAimPose, bool haveGripPose, Pose gripPose)
    {
        var gripToAimOffset = haveGripPose
            ? rawAimPose.position - gripPose.position
            : Vector3.zero;
        var aimRotation = CorrectControllerAimRotation(rawAimPose.rotation, gripToAimOffset, haveGripPose ? gripPose.rotation : Quaternion.identity, haveGripPose ? gripPose.position : rawAimPose.position);
        var aimPosition = rawAimPose.position;
        if (haveGripPose && gripToAimOffset.sqrMagnitude < 0.0001f)
        {
            aimPosition = gripPose.position + (aimRotation * controllerAimOriginLocalOffset);
        }

        return new Pose(aimPosition, aimRotation);
    }

    /// <summary>
    /// With an offset of at least 1 cm, forward is the grip-to-aim direction and up is the grip up
    /// projected off it, falling back to the raw up and then world up. Otherwise forward is the raw
    /// rotation applied to the chosen local axis, and up candidates are projected and tested in
    /// turn.
    /// </summary>
    private Quaternion CorrectControllerAimRotation(Quaternion rawRotation, Vector3 gripToAimOffset, Quaternion gripRotation, Vector3 gripPosition)
    {
        var forwardAxis = ResolveControllerAimForwardAxis(rawRotation, gripToAimOffset);
        var upAxis = ResolveControllerAimUpAxis(rawRotation, gripRotation, forwardAxis);
        var rawForward = rawRotation * forwardAxis;
        var rawUp = rawRotation * upAxis;

        if (gripToAimOffset.sqrMagnitude >= 0.0001f)
        {
            var forward = gripToAimOffset.normalized;
            var up = Vector3.ProjectOnPlane(gripRotation * Vector3.up, forward);
            if (up.sqrMagnitude < 0.0001f)
            {
                up = Vector3.ProjectOnPlane(rawUp, forward);
            }

            if (up.sqrMagnitude < 0.0001f)
            {
                up = Vector3.up;
            }

            return Quaternion.LookRotation(forward, up.normalized);
        }

        var pointerForward = rawForward.sqrMagnitude >= 0.0001f
            ? rawForward.normalized
            : gripRotation * forwardAxis;
        if (pointerForward.sqrMagnitude < 0.0001f)
        {
            pointerForward = Vector3.forward;
        }

        var rawUpCandidate = rawUp;
        rawUpCandidate = Vector3.ProjectOnPlane(rawUpCandidate, pointerForward);
        // A near-zero cross product means the up candidate is parallel to forward or has collapsed
        // to zero, and LookRotation would be ill-defined with it.
        if (Vector3.Cross(pointerForward, rawUpCandidate).sqrMagnitude < 0.0001f)
        {
            rawUpCandidate = Vector3.ProjectOnPlane(gripRotation * Vector3.up, pointerForward);
        }

        if (Vector3.Cross(pointerForward, rawUpCandidate).sqrMagnitude < 0.0001f)
        {
            rawUpCandidate = Vector3.ProjectOnPlane(Vector3.up, pointerForward);
        }

        if (rawUpCandidate.sqrMagnitude < 0.0001f)
        {
            rawUpCandidate = Vector3.up;
        }

        return Quaternion.LookRotation(pointerForward.normalized, rawUpCandidate.normalized);
    }

    /// <summary>
    /// Picks the local axis whose rotated direction lines up best with the grip-to-aim direction,
    /// and accepts it only with a dot of at least 0.45 (within about 63 degrees). Example: identity
    /// rotation and an offset along +z choose Vector3.forward with dot 1.
    /// </summary>
    private Vector3 ResolveControllerAimForwardAxis(Quaternion rawRotation, Vector3 gripToAimOffset)
    {
        if (gripToAimOffset.sqrMagnitude >= 0.0001f)
        {
            var expectedForward = gripToAimOffset.normalized;
            var axes = new[]
            {
                Vector3.forward,
                Vector3.back,
                Vector3.up,
                Vector3.down,
                Vector3.right,
                Vector3.left
            };
            var bestDot = float.NegativeInfinity;
            var bestAxis = Vector3.forward;
            for (var index = 0; index < axes.Length; index++)
            {
                var axis = axes[index];
                var rotatedDot = Vector3.Dot(rawRotation * axis, expectedForward);
                if (rotatedDot > bestDot)
                {
                    bestDot = rotatedDot;
                    bestAxis = axis;
                }
            }

            if (bestDot >= 0.45f)
            {
                return bestAxis;
            }
        }

        // When there is no usable offset or no axis is close enough, the configured forward axis
        // is used, or Vector3.forward if it is zero-length.
        return controllerAimForwardLocalAxis.sqrMagnitude > 0.0001f
            ? controllerAimForwardLocalAxis.normalized
            : Vector3.forward;
    }

    /// <summary>
    /// The configured up axis is used unless it is parallel to forward; then, among the axes not
    /// parallel to forward, the one whose rotated direction best matches the grip's up is chosen.
    /// </summary>
    private Vector3 ResolveControllerAimUpAxis(Quaternion rawRotation, Quaternion gripRotation, Vector3 forwardAxis)
    {
        var preferredUp = controllerAimUpLocalAxis.sqrMagnitude > 0.0001f
            ? controllerAimUpLocalAxis.normalized
            : Vector3.up;
        if (Vector3.Cross(forwardAxis, preferredUp).sqrMagnitude >= 0.0001f)
        {
            return preferredUp;
        }

        var expectedUp = gripRotation * Vector3.up;
        var axes = new[]
        {
            Vector3.up,
            Vector3.down,
            Vector3.right,
            Vector3.left,
            Vector3.forward,
            Vector3.back
        };
        var bestDot = float.NegativeInfinity;
        var bestAxis = Vector3.up;
        for (var index = 0; index < axes.Length; index++)
        {
            var axis = axes[index];
            if (Vector3.Cross(forwardAxis, axis).sqrMagnitude < 0.0001f)
            {
                continue;
            }

            var rotatedDot = Vector3.Dot(rawRotation * axis, expectedUp);
            if (rotatedDot > bestDot)
            {
                bestDot = rotatedDot;
                bestAxis = axis;
            }
        }

        return bestAxis;
    }

    /// <summary>
    /// Both usages must be readable and the device must pass the tracking check; the tracking-space
    /// values are then converted to world space through the tracking origin.
    /// </summary>
    private bool TryReadPose(InputDevice device, InputFeatureUsage<Vector3> positionUsage, InputFeatureUsage<Quaternion> rotationUsage, out Pose pose)
    {
        pose = default;
        if (!device.isValid)
        {
            return false;
        }

        if (!device.TryGetFeatureValue(positionUsage, out var localPosition) ||
            !device.TryGetFeatureValue(rotationUsage, out var localRotation))
        {
            return false;
        }

        if (!IsControllerDeviceTrackingUsable(device))
        {
            return false;
        }

        pose.position = TransformTrackingPosition(localPosition);
        pose.rotation = TransformTrackingRotation(localRotation);
        return true;
    }

    /// <summary>
    /// Tries pointerPosition and pointerRotation, then aimPosition and aimRotation, then any usage
    /// pair whose names contain one of the pointer-like keywords.
    /// </summary>
    private bool TryReadControllerPointerPose(InputDevice device, out Pose pose)
    {
        pose = default;

        if (TryReadPose(device, PointerPositionUsage, PointerRotationUsage, out pose))
        {
            return true;
        }

        if (TryReadPose(device, AimPositionUsage, AimRotationUsage, out pose))
        {
            return true;
        }

        return TryReadPointerLikePoseFromFeatureUsages(device, out pose);
    }

    private bool TryReadPointerLikePoseFromFeatureUsages(InputDevice device, out Pose pose)
    {
        pose = default;
        if (!device.isValid)
        {
            return false;
        }

        // The usage list comes from Unity's collection pool and goes back to it when the using
        // block ends.
        using (CollectionPool<List<InputFeatureUsage>, InputFeatureUsage>.Get(out var usages))
        {
            if (!device.TryGetFeatureUsages(usages))
            {
                return false;
            }

            for (var keywordIndex = 0; keywordIndex < PointerLikeFeatureKeywords.Length; keywordIndex++)
            {
                if (!TryFindPointerLikeUsagePair(
                        usages,
                        PointerLikeFeatureKeywords[keywordIndex],
                        out var positionName,
                        out var rotationName))
                {
                    continue;
                }

                if (TryReadPose(
                        device,
                        new InputFeatureUsage<Vector3>(positionName),
                        new InputFeatureUsage<Quaternion>(rotationName),
                        out pose))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Finds a Vector3 usage containing the keyword and ending in "Position", strips that suffix to
    /// get a base name, then looks for a Quaternion usage containing the keyword, ending in
    /// "Rotation" and starting with the base. Example: "devicePointerPosition" gives the base
    /// "devicePointer" and pairs with "devicePointerRotation".
    /// </summary>
    private static bool TryFindPointerLikeUsagePair(List<InputFeatureUsage> usages, string keyword, out string positionName, out string rotationName)
    {
        positionName = null;
        rotationName = null;
        if (usages == null || usages.Count == 0 || string.IsNullOrWhiteSpace(keyword))
        {
            return false;
        }

        for (var index = 0; index < usages.Count; index++)
        {
            var usage = usages[index];
            if (usage.type != typeof(Vector3) ||
                !NameMatchesPoseKeyword(usage.name, keyword, "Position"))
            {
                continue;
            }

            var baseName = usage.name[..^"Position".Length];
            for (var innerIndex = 0; innerIndex < usages.Count; innerIndex++)
            {
                var candidate = usages[innerIndex];
                if (candidate.type != typeof(Quaternion) ||
                    !NameMatchesPoseKeyword(candidate.name, keyword, "Rotation") ||
                    !candidate.name.StartsWith(baseName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                positionName = usage.name;
                rotationName = candidate.name;
                return true;
            }
        }

        return false;
    }

    private static bool NameMatchesPoseKeyword(string usageName, string keyword, string suffix)
    {
        if (string.IsNullOrWhiteSpace(usageName) ||
            string.IsNullOrWhiteSpace(keyword) ||
            !usageName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return usageName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Device poses are relative to the tracking origin; with no origin found, the value is used
    /// unchanged as a world position.
    /// </summary>
    private Vector3 TransformTrackingPosition(Vector3 localPosition)
    {
        var trackingObjectTransform = GetTrackingOrigin();
        return trackingObjectTransform != null
            ? trackingObjectTransform.TransformPoint(localPosition)
            : localPosition;
    }

    private Quaternion TransformTrackingRotation(Quaternion localRotation)
    {
        var trackingObjectTransform = GetTrackingOrigin();
        return trackingObjectTransform != null
            ? trackingObjectTransform.rotation * localRotation
            : localRotation;
    }

    /// <summary>
    /// Prefers the XROrigin's Origin object, then the XROrigin transform, then the camera's parent;
    /// returns null with no camera.
    /// </summary>
    private Transform GetTrackingOrigin()
    {
        var xrOrigin = referenceCamera != null ? referenceCamera.GetComponentInParent<XROrigin>() : null;
        if (xrOrigin != null)
        {
            return xrOrigin.Origin != null ? xrOrigin.Origin.transform : xrOrigin.transform;
        }

        return referenceCamera != null ? referenceCamera.transform.parent : null;
    }

    /// <summary>
    /// A null anchor is skipped so partially wired rigs keep working.
    /// </summary>
    private void ApplyTrackingPose(Transform anchor, Pose pose)
    {
        if (anchor == null)
        {
            return;
        }

        var correction = enableTrackingHeightCorrection ? ResolveTrackingHeightCorrection() : Vector3.zero;
        anchor.SetPositionAndRotation(pose.position + correction, pose.rotation);
    }

    private Vector3 ResolveTrackingHeightCorrection()
    {
        return Vector3.zero;
    }

    private void CopyAnchor(Transform target, Transform source)
    {
        if (target == null || source == null)
        {
            return;
        }

        target.SetPositionAndRotation(source.position, source.rotation);
    }

    /// <summary>
    /// A hand's visual root is active when that hand is tracked or synthetically tracked. The body
    /// also needs showControllerVisuals, and the ray is further gated by showControllerPointerRays
    /// inside UpdateControllerVisual.
    /// </summary>
    private void UpdateVisualVisibility()
    {
        var syntheticLeftTracked = ShouldUseForcedControllerFallbackPose(true);
        var syntheticRightTracked = ShouldUseForcedControllerFallbackPose(false);

        var leftVisible = (LeftControllerTracked || syntheticLeftTracked) && showControllerVisuals;
        var rightVisible = (RightControllerTracked || syntheticRightTracked) && showControllerVisuals;
        var rayVisible = LeftControllerTracked || syntheticLeftTracked;
        var rightRayVisible = RightControllerTracked || syntheticRightTracked;

        UpdateControllerVisual(leftControllerVisual, leftGripAnchor, GetInteractionRayOrigin(true), rayVisible || leftVisible, leftVisible, leftControllerColor, isLeftHand: true);
        UpdateControllerVisual(rightControllerVisual, rightGripAnchor, GetInteractionRayOrigin(false), rightRayVisible || rightVisible, rightVisible, rightControllerColor, isLeftHand: false);
    }

    /// <summary>
    /// The root follows the grip anchor, or the ray anchor when there is no grip, while the ray
    /// starts at the aim anchor. With defaults the body is scaled 0.034 by 0.0272 by 0.15 and sits
    /// 0.045 m forward. The ray tapers to 45% of its width at the end.
    /// </summary>
    private void UpdateControllerVisual(ControllerVisual visual, Transform poseAnchor, Transform rayAnchor, bool visible, bool showBody, Color color, bool isLeftHand)
    {
        if (visual == null || visual.root == null)
        {
            return;
        }

        visual.root.SetActive(visible);
        if (!visible)
        {
            return;
        }

        var bodyAnchor = poseAnchor != null ? poseAnchor : rayAnchor;
        if (bodyAnchor == null)
        {
            return;
        }

        visual.root.transform.SetPositionAndRotation(bodyAnchor.position, bodyAnchor.rotation);

        if (visual.body != null)
        {
            visual.body.gameObject.SetActive(showBody);
            if (showBody)
            {
                visual.body.localPosition = new Vector3(0f, -controllerBodyThickness * 0.12f, controllerBodyLength * 0.30f);
                visual.body.localRotation = Quaternion.identity;
                visual.body.localScale = new Vector3(controllerBodyThickness, controllerBodyThickness * 0.8f, controllerBodyLength);
            }
        }

        if (visual.ray != null && rayAnchor != null && showControllerPointerRays)
        {
            visual.ray.enabled = true;
            visual.ray.positionCount = 2;
            visual.ray.startWidth = controllerRayWidth;
            visual.ray.endWidth = controllerRayWidth * 0.45f;
            var rayLength = controllerRayLength;
            var displayedRayColor = color;
            // While the quick menu reports a hover for this hand, the ray takes the hover color
            // and stops at the hit, clamped between 0.08 m and the normal length. The final length
            // is floored at 0.1 m, so a hover at 0.05 m still draws 0.1 m.
            if (VrQuickMenuController.TryGetHoveredRayDistance(isLeftHand, out var hoveredDistance))
            {
                displayedRayColor = menuHoverRayColor;
                rayLength = Mathf.Clamp(hoveredDistance, 0.08f, rayLength);
            }

            visual.ray.startColor = displayedRayColor;
            visual.ray.endColor = displayedRayColor;
            visual.ray.SetPosition(0, rayAnchor.position);
            visual.ray.SetPosition(1, rayAnchor.position + (rayAnchor.forward * Mathf.Max(0.1f, rayLength)));
        }
        else if (visual.ray != null)
        {
            visual.ray.enabled = false;
        }

        if (visual.hitMarker != null)
        {
            if (showControllerPointerRays && VrQuickMenuController.TryGetHoveredRayPoint(isLeftHand, out var hoveredPoint))
            {
                visual.hitMarker.gameObject.SetActive(true);
                visual.hitMarker.position = hoveredPoint;
                visual.hitMarker.rotation = Quaternion.identity;
                visual.hitMarker.localScale = Vector3.one * Mathf.Max(0.004f, controllerMenuHitMarkerSize);
            }
            else
            {
                visual.hitMarker.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Runs once until the flag is cleared: the primary content goes to slot 0 and the workspace
    /// root to slot 9. The flag is set even when neither exists, so the attempt is not repeated
    /// every frame.
    /// </summary>
    private void TryApplyComfortAnchoring()
    {
        if (!anchorPrimaryContentOnFirstXrActivation || comfortAnchorApplied || referenceCamera == null)
        {
            return;
        }

        CaptureRoomPlacementOrigin();
        if (!roomPlacementOriginCaptured)
        {
            return;
        }

        if (primaryContentRoot != null)
        {
            PlaceTransformInRoomSlot(primaryContentRoot, 0, true);
        }

        if (workspaceController != null && workspaceController.workspaceRoot != null)
        {
            PlaceTransformInRoomSlot(workspaceController.workspaceRoot.transform, 9, true);
        }

        comfortAnchorApplied = true;
    }

    /// <summary>
    /// The first recovery attempt is delayed by the interval (at least 0.05 s) so shapes loaded
    /// during the first frames of the session can be included.
    /// </summary>
    private void BeginStartupPlacementRecoveryWindow()
    {
        if (startupPlacementRecoverySeconds <= 0f)
        {
            startupPlacementRecoveryEndsAt = -1f;
            return;
        }

        startupPlacementRecoveryEndsAt = Time.unscaledTime + Mathf.Max(0.1f, startupPlacementRecoverySeconds);
        startupPlacementRecoveryApplied = false;
        nextStartupPlacementRecoveryAt = Time.unscaledTime + Mathf.Max(0.05f, startupPlacementRecoveryIntervalSeconds);
    }

    private void BeginStartupSanityTraceWindow()
    {
        if (startupSanityTraceSeconds <= 0f)
        {
            startupSanityTraceEndsAt = -1f;
            return;
        }

        startupSanityTraceEndsAt = Time.unscaledTime + Mathf.Max(0.1f, startupSanityTraceSeconds);
        // A next time of 0 makes the first snapshot run on the next trace update; later ones
        // follow every interval of at least 0.05 s.
        nextStartupSanityTraceAt = 0f;
    }

    private void UpdateStartupSanityTraceIfNeeded()
    {
        if (startupSanityTraceEndsAt < 0f || Time.unscaledTime > startupSanityTraceEndsAt)
        {
            return;
        }

        if (Time.unscaledTime < nextStartupSanityTraceAt)
        {
            return;
        }

        nextStartupSanityTraceAt = Time.unscaledTime + Mathf.Max(0.05f, startupSanityTraceIntervalSeconds);
        WriteStartupDebugSnapshot("startup-trace", includeRendererAudit: false, includeCameraAudit: false);
    }

    /// <summary>
    /// One-shot within the window: it waits for the delay, then defers while a hand is grabbing. If
    /// the window closes while the hand is still grabbing, the recovery never runs for this
    /// activation.
    /// </summary>
    private void ApplyStartupPlacementRecoveryIfNeeded()
    {
        if (startupPlacementRecoveryEndsAt < 0f ||
            startupPlacementRecoveryApplied ||
            Time.unscaledTime > startupPlacementRecoveryEndsAt)
        {
            return;
        }

        if (Time.unscaledTime < nextStartupPlacementRecoveryAt)
        {
            return;
        }

        if (IsLiveManipulationActive())
        {
            return;
        }

        CaptureRoomPlacementOrigin();

        TryRecoverPrimaryContentVisibilityAndPlacement(forceLoadedShapePlacement: true);
        startupPlacementRecoveryApplied = true;
        startupPlacementRecoveryEndsAt = -1f;
    }

    /// <summary>
    /// In preserve mode the origin is not recaptured and no placement runs, but the visibility
    /// check and reload still happen. Visible menus are always re-centered, and the one-shot clears
    /// its preserve flag so height safety resumes.
    /// </summary>
    private void ApplyHeadsetResumePlacementRecoveryIfNeeded()
    {
        if (headsetResumePlacementRecoveryEndsAt < 0f ||
            headsetResumePlacementRecoveryApplied ||
            Time.unscaledTime > headsetResumePlacementRecoveryEndsAt)
        {
            return;
        }

        if (Time.unscaledTime < nextHeadsetResumePlacementRecoveryAt)
        {
            return;
        }

        if (IsLiveManipulationActive())
        {
            return;
        }

        if (!headsetResumeRecoveryPreserveLoadedShapePlacement)
        {
            CaptureRoomPlacementOrigin();
        }
        TryRecoverPrimaryContentVisibilityAndPlacement(
            forceLoadedShapePlacement: !headsetResumeRecoveryPreserveLoadedShapePlacement,
            preserveExistingPlacement: headsetResumeRecoveryPreserveLoadedShapePlacement);
        VrQuickMenuController.RecenterVisibleMenusAfterHeadsetResume(forceMenuVisible: headsetResumeRecoveryForceMenuVisible);
        headsetResumePlacementRecoveryApplied = true;
        headsetResumePlacementRecoveryEndsAt = -1f;
        headsetResumeRecoveryPreserveLoadedShapePlacement = false;
    }

    /// <summary>
    /// Optionally re-places the primary and workspace roots, removes a duplicate primary shape, and
    /// reloads the current shape when nothing is loaded and the user has not cleared everything.
    /// Loaded shapes are then slotted, and the current shape is placed either by re-placing its
    /// primary root or at slot 1.
    /// </summary>
    private void TryRecoverPrimaryContentVisibilityAndPlacement(bool forceLoadedShapePlacement = false, bool preserveExistingPlacement = false)
    {
        if (IsLiveManipulationActive())
        {
            return;
        }

        if (!preserveExistingPlacement && primaryContentRoot != null)
        {
            PlaceTransformInRoomSlot(primaryContentRoot, 0, true);
        }

        if (!preserveExistingPlacement && workspaceController != null && workspaceController.workspaceRoot != null)
        {
            PlaceTransformInRoomSlot(workspaceController.workspaceRoot.transform, 9, true);
        }

        if (geometryManager == null)
        {
            return;
        }

        var current = geometryManager.GetCurrentShape();
        var primaryVisible = HasVisibleRenderer(current);
        var loadedShapeCount = geometryManager.GetLoadedShapeCount();
        var duplicateRemoved = TryCullStartupDuplicatePrimaryShape();
        // Deleting a duplicate changes the current shape and the count, so both are read again
        // before the decisions below.
        if (duplicateRemoved)
        {
            current = geometryManager.GetCurrentShape();
            primaryVisible = HasVisibleRenderer(current);
            loadedShapeCount = geometryManager.GetLoadedShapeCount();
        }

        RuntimeBreadcrumbLog.Write("startup", $"Recovery current={(current != null ? current.name : "none")} visible={primaryVisible} loaded={loadedShapeCount}");

        if (!primaryVisible || loadedShapeCount <= 0)
        {
            WriteStartupDebugSnapshot("pre-recovery", includeRendererAudit: true, includeCameraAudit: false);
        }

        if (loadedShapeCount <= 0)
        {
            // An empty workspace the user chose is left alone instead of having a shape loaded
            // back into it.
            if (geometryManager.UserClearedAllShapes)
            {
                RuntimeBreadcrumbLog.Write("startup", "Recovery found zero loaded shapes after user clear; leaving workspace empty.");
                return;
            }

            RuntimeBreadcrumbLog.Write("startup", "Recovery found zero loaded shapes. Loading current shape.");
            geometryManager.LoadShape(geometryManager.currentShape);
            current = geometryManager.GetCurrentShape();
            loadedShapeCount = geometryManager.GetLoadedShapeCount();
        }

        if (loadedShapeCount <= 0)
        {
            return;
        }

        EnsureLoadedShapesRendererState();

        if (!preserveExistingPlacement)
        {
            PlaceLoadedShapesIntoRoomSlots(forceLoadedShapePlacement);
        }

        if (current == null || !primaryVisible)
        {
            current = geometryManager.GetCurrentShape();
        }
        if (current == null)
        {
            return;
        }

        var currentTransform = current.transform;
        // When the current shape lives under the primary root, the root is moved instead of the
        // shape so the shape keeps its local layout.
        if (primaryContentRoot != null)
        {
            if (currentTransform == primaryContentRoot || currentTransform.IsChildOf(primaryContentRoot))
            {
                if (!preserveExistingPlacement)
                {
                    PlaceTransformInRoomSlot(primaryContentRoot, 0, true);
                }
                return;
            }
        }

        if (!preserveExistingPlacement)
        {
            PlaceTransformInRoomSlot(currentTransform, 1, forceLoadedShapePlacement);
        }
    }

    /// <summary>
    /// Example: with the head at 1.6 m and the defaults, the floor target is max(0.35, 1.6 - 0.55)
    /// = 1.05, and repair triggers when the primary or workspace root is below 0.97 after the 0.08
    /// m tolerance. Repair recaptures the origin and re-places both roots.
    /// </summary>
    private void EnsureComfortAnchorHeightSafety()
    {
        if (IsLiveManipulationActive())
        {
            return;
        }

        // Skipped during a preserve-mode resume window so that saved placements are not overridden
        // before the resume recovery has run.
        if (headsetResumeRecoveryPreserveLoadedShapePlacement &&
            headsetResumePlacementRecoveryEndsAt >= 0f &&
            Time.unscaledTime <= headsetResumePlacementRecoveryEndsAt)
        {
            return;
        }

        if (!IsXrActive() || referenceCamera == null)
        {
            return;
        }

        var headWorldPosition = XRRuntimeBootstrap.ResolveComfortHeadWorldPosition(referenceCamera, Mathf.Max(1.1f, minHeadHeightForRoomAnchoring));
        var floorMin = Mathf.Max(0.05f, minimumContentWorldHeight);
        var floorTarget = Mathf.Max(floorMin, headWorldPosition.y - Mathf.Max(0.05f, maxContentDropBelowHead));
        var shouldRepair = false;

        if (primaryContentRoot != null && primaryContentRoot.position.y < floorTarget - 0.08f)
        {
            shouldRepair = true;
        }

        if (!shouldRepair && workspaceController != null && workspaceController.workspaceRoot != null && workspaceController.workspaceRoot.transform.position.y < floorTarget - 0.08f)
        {
            shouldRepair = true;
        }

        if (!shouldRepair)
        {
            return;
        }

        roomPlacementOriginCaptured = false;
        comfortAnchorApplied = false;
        CaptureRoomPlacementOrigin();
        TryApplyComfortAnchoring();

        if (primaryContentRoot != null)
        {
            PlaceTransformInRoomSlot(primaryContentRoot, 0, true);
        }

        if (workspaceController != null && workspaceController.workspaceRoot != null)
        {
            PlaceTransformInRoomSlot(workspaceController.workspaceRoot.transform, 9, true);
        }
    }

    /// <summary>
    /// Looks for a loaded shape of the same type within 0.85 m of the active primary shape. It
    /// selects and deletes that shape, reselects the primary, and stops after the first removal; a
    /// shape that cannot be selected is skipped.
    /// </summary>
    private bool TryCullStartupDuplicatePrimaryShape()
    {
        if (geometryManager == null || geometryManager.primaryRotatable == null || !geometryManager.primaryRotatable.gameObject.activeInHierarchy)
        {
            return false;
        }

        var primary = geometryManager.primaryRotatable.gameObject;
        if (!geometryManager.TryGetShapeType(primary, out var primaryType))
        {
            return false;
        }

        geometryManager.GetLoadedShapeRoots(loadedShapeBuffer);
        for (var index = 0; index < loadedShapeBuffer.Count; index++)
        {
            var candidate = loadedShapeBuffer[index];
            if (candidate == null || candidate == primary)
            {
                continue;
            }

            if (!geometryManager.TryGetShapeType(candidate, out var candidateType) || candidateType != primaryType)
            {
                continue;
            }

            if (Vector3.Distance(candidate.transform.position, primary.transform.position) > 0.85f)
            {
                continue;
            }

            if (!geometryManager.TrySelectShape(candidate, false))
            {
                continue;
            }

            if (geometryManager.DeleteCurrentShape())
            {
                geometryManager.TrySelectShape(primary, false);
                RuntimeBreadcrumbLog.Write("startup", $"Removed duplicate startup shape {candidate.name} near primary {primary.name}.");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only yaw is kept from the camera, so slots stay level however the head is tilted.
    /// </summary>
    private void CaptureRoomPlacementOrigin()
    {
        if (referenceCamera == null)
        {
            return;
        }

        roomPlacementOriginPosition = XRRuntimeBootstrap.ResolveComfortHeadWorldPosition(referenceCamera, Mathf.Max(1.1f, minHeadHeightForRoomAnchoring));
        roomPlacementOriginRotation = Quaternion.Euler(0f, referenceCamera.transform.eulerAngles.y, 0f);
        roomPlacementOriginCaptured = true;
    }

    private void UpdateEnvironmentPlacements()
    {
        if (!placeLoadedShapesIntoEnvironment || geometryManager == null)
        {
            return;
        }

        if (referenceCamera == null)
        {
            return;
        }

        if (IsLiveManipulationActive())
        {
            return;
        }

        CaptureRoomPlacementOrigin();
        PlaceLoadedShapesIntoRoomSlots(false);
    }

    private void TryAnchorTransform(Transform target)
    {
        if (target == null || referenceCamera == null)
        {
            return;
        }

        if (onlyReanchorContentWhenTooClose)
        {
            var distance = Vector3.Distance(referenceCamera.transform.position, target.position);
            if (distance > Mathf.Max(0.1f, nearHeadsetDistance))
            {
                return;
            }
        }

        PlaceTransformInRoomSlot(target, 1, true);
    }

    /// <summary>
    /// Slot position is origin plus the yaw-rotated slot offset. The y is raised to the safe
    /// minimum, then raised again so the lowest point of the renderer or collider bounds clears it.
    /// With the head at 1.6 m, the minimum is max(1.6 - 0.55, 0.35) = 1.05. Non-forced calls skip
    /// transforms already recorded.
    /// </summary>
    private void PlaceTransformInRoomSlot(Transform target, int requestedSlot, bool forcePlacement)
    {
        if (target == null || referenceCamera == null)
        {
            return;
        }

        if (ShouldSkipAmbientPinnedPlacement(target))
        {
            return;
        }

        CaptureRoomPlacementOrigin();
        if (!roomPlacementOriginCaptured)
        {
            return;
        }

        var targetId = target.GetInstanceID();
        if (!forcePlacement && placedContentSlots.ContainsKey(targetId))
        {
            return;
        }

        var slot = Mathf.Max(0, requestedSlot);
        var roomPosition = roomPlacementOriginPosition + (roomPlacementOriginRotation * GetRoomSlotOffset(slot));
        var minimumSafeHeight = Mathf.Max(roomPlacementOriginPosition.y - Mathf.Max(0.05f, maxContentDropBelowHead), Mathf.Max(0.05f, minimumContentWorldHeight));
        roomPosition.y = Mathf.Max(roomPosition.y, minimumSafeHeight);
        if (TryGetWorldBounds(target, out var bounds))
        {
            var lowestPoint = roomPosition.y + (bounds.min.y - target.position.y);
            if (lowestPoint < minimumSafeHeight)
            {
                roomPosition.y += minimumSafeHeight - lowestPoint;
            }
        }
        target.position = roomPosition;

        // Forward is set along the level direction from the origin to the target; a target
        // directly above or below the origin keeps its rotation.
        if (faceContentTowardUser)
        {
            var toUser = target.position - roomPlacementOriginPosition;
            toUser.y = 0f;
            if (toUser.sqrMagnitude > 0.0001f)
            {
                target.rotation = Quaternion.LookRotation(toUser.normalized, Vector3.up);
            }
        }

        // The first placement records the slot. Slots 1 to 8 also push nextSpawnedShapeSlot past
        // them, while 0 and 9 are reserved and do not.
        if (!placedContentSlots.ContainsKey(targetId))
        {
            placedContentSlots.Add(targetId, slot);
            if (slot > 0 && slot < 9 && slot >= nextSpawnedShapeSlot)
            {
                nextSpawnedShapeSlot = slot + 1;
            }
        }
        else
        {
            placedContentSlots[targetId] = slot;
        }
    }

    /// <summary>
    /// In ambient mode, a target that is, contains, or sits under a pinned shape keeps its
    /// position.
    /// </summary>
    private bool ShouldSkipAmbientPinnedPlacement(Transform target)
    {
        if (target == null || geometryManager == null || !geometryManager.GetAmbientModeEnabled())
        {
            return false;
        }

        geometryManager.GetLoadedShapeRoots(loadedShapeBuffer);
        for (var index = 0; index < loadedShapeBuffer.Count; index++)
        {
            var candidate = loadedShapeBuffer[index];
            if (candidate == null || !geometryManager.IsShapeAmbientPinned(candidate))
            {
                continue;
            }

            var candidateTransform = candidate.transform;
            if (target == candidateTransform || target.IsChildOf(candidateTransform) || candidateTransform.IsChildOf(target))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs at most once per XR activation, or once after a layout recovery, and is marked
    /// attempted only when the current shape has no enabled renderer. It then reloads into an empty
    /// workspace or reslots the loaded shapes.
    /// </summary>
    private void EnsurePrimaryContentVisibility()
    {
        if (contentVisibilityRecoveryAttempted || geometryManager == null)
        {
            return;
        }

        if (IsLiveManipulationActive())
        {
            return;
        }

        var current = geometryManager.GetCurrentShape();
        if (HasVisibleRenderer(current))
        {
            return;
        }

        contentVisibilityRecoveryAttempted = true;
        WriteStartupDebugSnapshot("primary-visibility-recovery", includeRendererAudit: true, includeCameraAudit: false);

        TryCullStartupDuplicatePrimaryShape();
        if (geometryManager.GetLoadedShapeCount() <= 0)
        {
            if (geometryManager.UserClearedAllShapes)
            {
                RuntimeBreadcrumbLog.Write("startup", "Primary visibility recovery found zero loaded shapes after user clear; leaving workspace empty.");
                return;
            }

            RuntimeBreadcrumbLog.Write("startup", "Primary visibility recovery found zero loaded shapes. Loading current shape.");
            geometryManager.LoadShape(geometryManager.currentShape);
            if (primaryContentRoot != null)
            {
                PlaceTransformInRoomSlot(primaryContentRoot, 0, true);
            }

            return;
        }

        EnsureLoadedShapesRendererState();
        PlaceLoadedShapesIntoRoomSlots(false);
    }

    /// <summary>
    /// A grab by either hand suspends every automatic placement path.
    /// </summary>
    private bool IsLiveManipulationActive()
    {
        return objectManipulator != null && objectManipulator.IsAnyHandGrabbing;
    }

    private void EnsureLoadedShapesRendererState()
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.RefreshLoadedShapeVisualChannels();
    }

    private void WriteStartupDebugSnapshot(string reason, bool includeRendererAudit, bool includeCameraAudit)
    {
        RuntimeDebugSnapshot.WriteSnapshot(
            reason,
            xrBootstrap,
            geometryManager,
            objectManipulator,
            referenceCamera,
            includeRendererAudit,
            includeCameraAudit);
    }

    /// <summary>
    /// Slot numbers come from list order, skipping the primary content. Example: with shapes A, B
    /// and C where only C is new, a non-forced pass leaves A and B alone and puts C in slot 3.
    /// </summary>
    private void PlaceLoadedShapesIntoRoomSlots(bool forcePlacement)
    {
        if (geometryManager == null)
        {
            return;
        }

        geometryManager.GetLoadedShapeRoots(loadedShapeBuffer);
        var nextSlot = 1;
        for (var index = 0; index < loadedShapeBuffer.Count; index++)
        {
            var shapeRoot = loadedShapeBuffer[index];
            if (shapeRoot == null)
            {
                continue;
            }

            var target = shapeRoot.transform;
            if (primaryContentRoot != null && (target == primaryContentRoot || target.IsChildOf(primaryContentRoot)))
            {
                continue;
            }

            PlaceTransformInRoomSlot(target, nextSlot, forcePlacement);
            nextSlot++;
        }

        nextSpawnedShapeSlot = Mathf.Max(1, nextSlot);
    }

    /// <summary>
    /// Inactive children are included and only the enabled flag is checked, so a disabled
    /// GameObject with an enabled renderer still counts as visible.
    /// </summary>
    private static bool HasVisibleRenderer(GameObject target)
    {
        if (target == null)
        {
            return false;
        }

        var renderers = target.GetComponentsInChildren<Renderer>(true);
        for (var index = 0; index < renderers.Length; index++)
        {
            var renderer = renderers[index];
            if (renderer != null && renderer.enabled)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Zero size marks empty bounds. Renderer bounds are merged first, and collider bounds are used
    /// only when the renderers yield nothing.
    /// </summary>
    private static bool TryGetWorldBounds(Transform target, out Bounds bounds)
    {
        bounds = default;
        if (target == null)
        {
            return false;
        }

        var renderers = target.GetComponentsInChildren<Renderer>(true);
        for (var index = 0; index < renderers.Length; index++)
        {
            var renderer = renderers[index];
            if (renderer == null)
            {
                continue;
            }

            if (bounds.size == Vector3.zero)
            {
                bounds = renderer.bounds;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        if (bounds.size != Vector3.zero)
        {
            return true;
        }

        var colliders = target.GetComponentsInChildren<Collider>(true);
        for (var index = 0; index < colliders.Length; index++)
        {
            var shapeCollider = colliders[index];
            if (shapeCollider == null)
            {
                continue;
            }

            if (bounds.size == Vector3.zero)
            {
                bounds = shapeCollider.bounds;
            }
            else
            {
                bounds.Encapsulate(shapeCollider.bounds);
            }
        }

        return bounds.size != Vector3.zero;
    }

    /// <summary>
    /// Slot 0 is straight ahead at the comfort distance plus the lateral offset, and slot 1 can sit
    /// beside the startup menu. Later slots fan out on rings. Example with defaults: slot 2 is ring
    /// 0, position 1 at -32 degrees and 1.85 m, giving about (-0.98, -0.06, 1.57). Slot 7 is ring 1
    /// at +39.5 degrees and 2.3 m.
    /// </summary>
    private Vector3 GetRoomSlotOffset(int slot)
    {
        if (slot <= 0)
        {
            return new Vector3(
                comfortableSpawnOffset.x + primaryContentLateralOffset,
                comfortableSpawnOffset.y,
                Mathf.Max(0.5f, comfortableSpawnDistance));
        }

        if (slot == 1 && placeFirstLoadedShapeBesideStartupMenu)
        {
            return new Vector3(
                firstLoadedShapeStartupOffset.x,
                firstLoadedShapeStartupOffset.y,
                Mathf.Max(0.5f, firstLoadedShapeStartupOffset.z));
        }

        var slotsPerArc = Mathf.Max(1, spawnedShapeSlotsPerArc);
        var adjustedSlot = Mathf.Max(0, slot - 1);
        var ring = adjustedSlot / slotsPerArc;
        var slotInRing = adjustedSlot % slotsPerArc;
        var angleDegrees = ResolveViewerArcAngle(slotInRing, slotsPerArc, ring, spawnedShapeArcDegrees, spawnedShapeCenterClearDegrees);
        var angle = angleDegrees * Mathf.Deg2Rad;
        var distance = Mathf.Max(0.5f, comfortableSpawnDistance + ring * Mathf.Max(0.05f, spawnedShapeForwardSpacing));
        var direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));

        return new Vector3(
            direction.x * distance,
            comfortableSpawnOffset.y + spawnedShapeVerticalOffset,
            direction.z * distance);
    }

    /// <summary>
    /// Slots alternate sides, with even slots at positive angles and odd slots at negative ones.
    /// Each pair steps evenly from the center clearance to the half-arc edge. With 6 slots and the
    /// defaults, the pairs sit at 32, 47 and 62 degrees. Odd rings shift by half a step (7.5
    /// degrees here), capped at the edge, so they stagger against the ring in front.
    /// </summary>
    private static float ResolveViewerArcAngle(int slot, int slotCount, int ring, float arcDegrees, float centerClearDegrees)
    {
        var slots = Mathf.Max(1, slotCount);
        var pairIndex = slot / 2;
        var pairsPerRing = Mathf.Max(1, Mathf.CeilToInt(slots / 2f));
        var halfArc = Mathf.Clamp(arcDegrees, 45f, 170f) * 0.5f;
        var centerClear = Mathf.Clamp(centerClearDegrees, 0f, Mathf.Max(0f, halfArc - 1f));
        var usableHalfArc = Mathf.Max(0f, halfArc - centerClear);
        var t = pairsPerRing <= 1 ? 0f : Mathf.Clamp01(pairIndex / (float)(pairsPerRing - 1));
        var angleMagnitude = centerClear + usableHalfArc * t;

        if (ring % 2 == 1 && pairsPerRing > 1)
        {
            var offsetHalfWindow = usableHalfArc / (pairsPerRing - 1) * 0.5f;
            angleMagnitude = Mathf.Clamp(angleMagnitude + offsetHalfWindow, centerClear, halfArc);
        }

        var sign = slot % 2 == 0 ? 1f : -1f;
        return angleMagnitude * sign;
    }

    /// <summary>
    /// Acts only while an enabled ARCameraManager sits on the camera. It tries at most once a
    /// second, and after a successful suppression it waits 8 s before asking again.
    /// </summary>
    private void TrySuppressBoundaryVisibility()
    {
        if (!suppressBoundaryVisibilityWhenPassthroughActive || referenceCamera == null)
        {
            return;
        }

        var cameraManager = referenceCamera.GetComponent<ARCameraManager>();
        if (cameraManager == null || !cameraManager.enabled)
        {
            return;
        }

        if (Time.unscaledTime < nextBoundaryRequestAt)
        {
            return;
        }

        nextBoundaryRequestAt = Time.unscaledTime + 1f;

        if (!TryResolveBoundaryVisibilityFeature())
        {
            return;
        }

        if (boundaryVisibilityFeature == null ||
            !boundaryVisibilityFeature.enabled ||
            requestBoundaryVisibilityMethod == null ||
            boundaryVisibilityEnumType == null)
        {
            return;
        }

        // The enum member is parsed by name and the request is invoked through reflection, because
        // the feature type is only known at runtime.
        var suppressedValue = Enum.Parse(boundaryVisibilityEnumType, BoundaryVisibilitySuppressedValueName);
        var result = requestBoundaryVisibilityMethod.Invoke(boundaryVisibilityFeature, new[] { suppressedValue });
        var success = IsBoundaryVisibilityRequestSuccessful(result);
        if (success)
        {
            nextBoundaryRequestAt = Time.unscaledTime + 8f;
        }
    }

    /// <summary>
    /// The reflected feature, method and enum are cached once all three resolve. A missing OpenXR
    /// settings object, assembly or feature returns false, and the lookup is tried again on a later
    /// call.
    /// </summary>
    private bool TryResolveBoundaryVisibilityFeature()
    {
        if (boundaryVisibilityFeature != null &&
            requestBoundaryVisibilityMethod != null &&
            boundaryVisibilityEnumType != null)
        {
            return true;
        }

        var openXrSettings = OpenXRSettings.Instance;
        if (openXrSettings == null)
        {
            return false;
        }

        var featureType = Type.GetType(BoundaryVisibilityFeatureTypeName);
        if (featureType == null)
        {
            return false;
        }

        boundaryVisibilityFeature = openXrSettings.GetFeature(featureType);
        if (boundaryVisibilityFeature == null)
        {
            return false;
        }

        requestBoundaryVisibilityMethod = featureType.GetMethod(
            "TryRequestBoundaryVisibility",
            BindingFlags.Instance | BindingFlags.Public);

        boundaryVisibilityEnumType = Type.GetType(BoundaryVisibilityEnumTypeName);
        return requestBoundaryVisibilityMethod != null && boundaryVisibilityEnumType != null;
    }

    /// <summary>
    /// Prefers the result type's IsUnqualifiedSuccess method; without it, the result's text is
    /// compared with "Success", ignoring case.
    /// </summary>
    private static bool IsBoundaryVisibilityRequestSuccessful(object result)
    {
        if (result == null)
        {
            return false;
        }

        var successMethod = result.GetType().GetMethod(
            "IsUnqualifiedSuccess",
            BindingFlags.Instance | BindingFlags.Public);
        if (successMethod == null)
        {
            return string.Equals(result.ToString(), "Success", StringComparison.OrdinalIgnoreCase);
        }

        return successMethod.Invoke(result, null) is true;
    }

    /// <summary>
    /// The grab anchors drive hand movement, the grip anchors are attach points and the aim anchors
    /// are ray origins. The bootstrap reference is filled in only when the consumer has none.
    /// </summary>
    private void WireInteractionTargets()
    {
        if (objectManipulator != null)
        {
            objectManipulator.leftHand = leftGrabAnchor;
            objectManipulator.rightHand = rightGrabAnchor;
            objectManipulator.leftAttachPoint = leftGripAnchor;
            objectManipulator.rightAttachPoint = rightGripAnchor;
            objectManipulator.leftRayOrigin = GetInteractionRayOrigin(true);
            objectManipulator.rightRayOrigin = GetInteractionRayOrigin(false);
            objectManipulator.questRig = this;
            if (objectManipulator.xrBootstrap == null)
            {
                objectManipulator.xrBootstrap = xrBootstrap;
            }
        }

        if (handRotationController != null)
        {
            handRotationController.leftHand = leftGrabAnchor;
            handRotationController.rightHand = rightGrabAnchor;
            handRotationController.leftSelectTransform = leftSelectAnchor;
            handRotationController.rightSelectTransform = rightSelectAnchor;
            if (handRotationController.xrBootstrap == null)
            {
                handRotationController.xrBootstrap = xrBootstrap;
            }
        }
    }

    /// <summary>
    /// True when the bootstrap reports XR active, or else when XRRuntimeBootstrap's static check
    /// says a runtime is likely running.
    /// </summary>
    private bool IsXrActive()
    {
        if (xrBootstrap != null && xrBootstrap.IsXrActive)
        {
            return true;
        }

        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    private static Transform EnsureChild(Transform current, string name, Transform parent)
    {
        if (current != null)
        {
            return current;
        }

        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so the collider is still present during the
    /// rest of the current frame.
    /// </summary>
    private static void DestroyCollider(GameObject go)
    {
        var collider = go.GetComponent<Collider>();
        if (collider != null)
        {
            Destroy(collider);
        }
    }

    private sealed class ControllerVisual
    {
        public GameObject root;
        public Transform body;
        public LineRenderer ray;
        public Transform hitMarker;
    }

    /// <summary>
    /// Records where the aim anchor's pose came from: a dedicated pointer or aim usage, a corrected
    /// device pose, a corrected grip pose, or None when the hand is untracked.
    /// </summary>
    public enum ControllerAimSource
    {
        None,
        PointerPose,
        DevicePose,
        GripPose
    }

    /// <summary>
    /// Editor-time clamps that match the floors applied at runtime; the center clearance is kept at
    /// least 1 degree inside half the arc so the usable arc is never empty.
    /// </summary>
    private void OnValidate()
    {
        if (nearHeadsetDistance < 0.1f)
        {
            nearHeadsetDistance = 0.1f;
        }

        if (minHeadHeightForRoomAnchoring < 0.2f)
        {
            minHeadHeightForRoomAnchoring = 0.2f;
        }

        if (comfortableSpawnDistance < 0.5f)
        {
            comfortableSpawnDistance = 0.5f;
        }

        if (spawnedShapeForwardSpacing < 0.05f)
        {
            spawnedShapeForwardSpacing = 0.05f;
        }

        if (spawnedShapeSlotsPerArc < 1)
        {
            spawnedShapeSlotsPerArc = 1;
        }

        spawnedShapeArcDegrees = Mathf.Clamp(spawnedShapeArcDegrees, 45f, 170f);
        spawnedShapeCenterClearDegrees = Mathf.Clamp(spawnedShapeCenterClearDegrees, 0f, Mathf.Max(0f, spawnedShapeArcDegrees * 0.5f - 1f));

        if (controllerBodyLength < 0.05f)
        {
            controllerBodyLength = 0.05f;
        }

        if (controllerBodyThickness < 0.01f)
        {
            controllerBodyThickness = 0.01f;
        }

        if (controllerRayLength < 0.2f)
        {
            controllerRayLength = 0.2f;
        }

        if (controllerRayWidth < 0.001f)
        {
            controllerRayWidth = 0.001f;
        }
    }
}
