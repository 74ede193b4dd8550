/*
 * Provides UI pointing and pressing for each hand through XR Interaction Toolkit ray interactors.
 * This path is used when XR is active and the hand rig has no Meta Interaction SDK bindings, or
 * when the test flag forces it. Awake and every Update re-decide the path: when it is used,
 * EnsureBridge ensures an EventSystem whose only enabled input module is an XRUIInputModule, an
 * XRInteractionManager, and a child object per hand holding a ray interactor fed by custom press
 * and scroll readers; Update then refreshes their settings, ray origin and active state. When the
 * path is not used, the module and interactors are turned off, and without XR a
 * StandaloneInputModule takes over. Other code calls EnsureCanvasConfigured on canvases and
 * TryGetMenuHit to read a hand's current UI hit. The negative DefaultExecutionOrder runs these
 * callbacks ahead of default-order scripts.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Inputs;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Readers;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.UI;
using UnityEngine.UI;

/// <summary>
/// Runtime bridge for official XRI UI input modules and per-hand ray interactors.
/// </summary>
[DefaultExecutionOrder(-31010)]
public class QuestXriUiBridge : MonoBehaviour
{
    /// <summary>
    /// Looked up by EnsureReferences when unassigned. The camera falls back to the bootstrap's
    /// target camera, then to Camera.main.
    /// </summary>
    [Header("References")]
    public XRRuntimeBootstrap xrBootstrap;
    public QuestHandsAndControllersRig questRig;
    public Camera referenceCamera;

    [Header("Behavior")]
    public float uiRayLength = 6f;
    /// <summary>
    /// These values and the two press flags are pushed to the per-hand readers every frame, so
    /// Inspector changes take effect at runtime.
    /// </summary>
    public float triggerPressThreshold = 0.72f;
    public float axisDeadzone = 0.16f;
    public bool allowPrimaryButtonAsUiPress = true;
    public bool allowTriggerAsUiPress;

    /// <summary>
    /// Forces the XRI UI path even without an active XR runtime.
    /// </summary>
    [HideInInspector]
    public bool forceXriUiPathForTests;

    private EventSystem eventSystem;
    private XRUIInputModule uiInputModule;
    private XRInteractionManager interactionManager;
    private HandUiInteractorState leftState;
    private HandUiInteractorState rightState;

    /// <summary>
    /// True once both hand interactors and the input module exist; it doesn't check whether they
    /// are currently active.
    /// </summary>
    public bool IsReady => leftState?.interactor != null && rightState?.interactor != null && uiInputModule != null;

    private void Awake()
    {
        EnsureReferences();
        if (ShouldUseXriUiPath())
        {
            EnsureBridge();
        }
        else
        {
            DisableXriUiPath();
        }
    }

    /// <summary>
    /// Missing references are retried every frame, and the path decision can flip at runtime, e.g.
    /// when XR starts or stops.
    /// </summary>
    private void Update()
    {
        EnsureReferences();
        if (!ShouldUseXriUiPath())
        {
            DisableXriUiPath();
            return;
        }

        EnsureBridge();
        UpdateInteractor(leftState, true);
        UpdateInteractor(rightState, false);
    }

    /// <summary>
    /// Idempotent. World-space canvases get the reference camera as their event camera, and the
    /// TrackedDeviceGraphicRaycaster lets the hand rays hit this canvas's graphics.
    /// </summary>
    public void EnsureCanvasConfigured(Canvas canvas)
    {
        if (canvas == null)
        {
            return;
        }

        // Only Camera.main is tried here, unlike EnsureReferences, which prefers the bootstrap's
        // camera.
        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        if (canvas.renderMode == RenderMode.WorldSpace && referenceCamera != null)
        {
            canvas.worldCamera = referenceCamera;
        }

        if (canvas.GetComponent<TrackedDeviceGraphicRaycaster>() == null)
        {
            canvas.gameObject.AddComponent<TrackedDeviceGraphicRaycaster>();
        }
    }

    public bool TryGetMenuHit(
        XRNode node,
        Transform menuRoot,
        out UiTargetHit hit)
    {
        // Hands other than left and right resolve to no state. An inactive or disabled interactor,
        // e.g. one hidden because its controller isn't tracked, reports no hit.
        hit = default;
        HandUiInteractorState state = ResolveState(node);
        if (state?.interactor == null || !state.interactor.isActiveAndEnabled)
        {
            return false;
        }

        if (!state.interactor.TryGetCurrentUIRaycastResult(out RaycastResult raycastResult))
        {
            return false;
        }

        if (raycastResult.gameObject == null)
        {
            return false;
        }

        // A null menuRoot accepts hits on any UI. Otherwise the hit must lie in menuRoot's
        // hierarchy, with menuRoot itself included.
        if (menuRoot != null && !raycastResult.gameObject.transform.IsChildOf(menuRoot))
        {
            return false;
        }

        hit.hitObject = raycastResult.gameObject;
        // Each control type is taken from the hit object or its nearest ancestor, so a hit on a
        // button's label still yields the button.
        hit.selectable = raycastResult.gameObject.GetComponent<Selectable>()
            ?? raycastResult.gameObject.GetComponentInParent<Selectable>();
        hit.scrollRect = raycastResult.gameObject.GetComponent<ScrollRect>()
            ?? raycastResult.gameObject.GetComponentInParent<ScrollRect>();
        hit.slider = raycastResult.gameObject.GetComponent<Slider>()
            ?? raycastResult.gameObject.GetComponentInParent<Slider>();
        hit.scrollbar = raycastResult.gameObject.GetComponent<Scrollbar>()
            ?? raycastResult.gameObject.GetComponentInParent<Scrollbar>();
        hit.canvas = raycastResult.gameObject.GetComponentInParent<Canvas>();
        hit.distance = raycastResult.distance;
        hit.point = raycastResult.worldPosition;
        // A hit outside any Canvas fills the struct but returns false, with valid cleared.
        hit.valid = hit.canvas != null;
        return hit.valid;
    }

    private void EnsureReferences()
    {
        if (xrBootstrap == null)
        {
            xrBootstrap = FindObjectOfType<XRRuntimeBootstrap>();
        }

        if (questRig == null)
        {
            questRig = FindObjectOfType<QuestHandsAndControllersRig>();
        }

        if (referenceCamera == null && xrBootstrap != null)
        {
            referenceCamera = xrBootstrap.targetCamera;
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }
    }

    /// <summary>
    /// Order matters: interactors are wired to the interaction manager when they are created, so
    /// the manager must exist first.
    /// </summary>
    private void EnsureBridge()
    {
        EnsureEventSystem();
        EnsureInteractionManager();
        EnsureInteractor(ref leftState, XRNode.LeftHand, "Left XRI UI Ray");
        EnsureInteractor(ref rightState, XRNode.RightHand, "Right XRI UI Ray");
    }

    /// <summary>
    /// Interactors are deactivated rather than destroyed, so EnsureBridge can reuse them when the
    /// path turns back on.
    /// </summary>
    private void DisableXriUiPath()
    {
        if (uiInputModule != null && uiInputModule.enabled)
        {
            uiInputModule.enabled = false;
        }

        EnsureDesktopStandaloneInputIfNeeded();

        if (leftState?.interactor != null && leftState.interactor.gameObject.activeSelf)
        {
            leftState.interactor.gameObject.SetActive(false);
        }

        if (rightState?.interactor != null && rightState.interactor.gameObject.activeSelf)
        {
            rightState.interactor.gameObject.SetActive(false);
        }
    }

    private void EnsureEventSystem()
    {
        if (eventSystem == null)
        {
            eventSystem = FindObjectOfType<EventSystem>();
        }

        if (eventSystem == null)
        {
            GameObject eventSystemObject = new GameObject(
                "EventSystem",
                typeof(EventSystem));
            eventSystem = eventSystemObject.GetComponent<EventSystem>();
        }

        // The XRUIInputModule is reused or added, then every other input module on the EventSystem
        // is disabled so only one module drives UI events. Mouse and touch stay enabled, so
        // desktop pointing still works through it.
        uiInputModule = eventSystem.GetComponent<XRUIInputModule>();
        if (uiInputModule == null)
        {
            uiInputModule = eventSystem.gameObject.AddComponent<XRUIInputModule>();
        }

        BaseInputModule[] inputModules = eventSystem.GetComponents<BaseInputModule>();
        for (int i = 0; i < inputModules.Length; i++)
        {
            BaseInputModule module = inputModules[i];
            if (module == null)
            {
                continue;
            }

            module.enabled = module == uiInputModule;
        }

        uiInputModule.enableXRInput = true;
        uiInputModule.enableMouseInput = true;
        uiInputModule.enableTouchInput = true;
        uiInputModule.activeInputMode = XRUIInputModule.ActiveInputMode.InputSystemActions;
    }

    private void EnsureDesktopStandaloneInputIfNeeded()
    {
        // With XR active, the modules are left as they are. Only a non-XR session is switched to
        // the standalone module, which becomes the only enabled module.
        if (IsXrActive())
        {
            return;
        }

        if (eventSystem == null)
        {
            eventSystem = FindObjectOfType<EventSystem>();
        }

        if (eventSystem == null)
        {
            GameObject eventSystemObject = new GameObject(
                "EventSystem",
                typeof(EventSystem));
            eventSystem = eventSystemObject.GetComponent<EventSystem>();
        }

        StandaloneInputModule stdModule = eventSystem.GetComponent<StandaloneInputModule>();
        if (stdModule == null)
        {
            stdModule = eventSystem.gameObject.AddComponent<StandaloneInputModule>();
        }

        stdModule.enabled = true;

        BaseInputModule[] inputModules = eventSystem.GetComponents<BaseInputModule>();
        for (int i = 0; i < inputModules.Length; i++)
        {
            BaseInputModule module = inputModules[i];
            if (module == null)
            {
                continue;
            }

            module.enabled = module == stdModule;
        }
    }

    /// <summary>
    /// Reuses the cached manager, then one found in the scene, and creates a new one only if
    /// neither exists.
    /// </summary>
    private void EnsureInteractionManager()
    {
        if (interactionManager != null)
        {
            return;
        }

        interactionManager = FindObjectOfType<XRInteractionManager>();
        if (interactionManager != null)
        {
            return;
        }

        GameObject interactionManagerObject = new GameObject(
            "XR Interaction Manager");
        interactionManager = interactionManagerObject.AddComponent<XRInteractionManager>();
    }

    private void EnsureInteractor(
        ref HandUiInteractorState state,
        XRNode node,
        string objectName)
    {
        // Called every frame via EnsureBridge but builds only once per hand; a destroyed
        // interactor triggers a rebuild with new readers.
        if (state != null && state.interactor != null)
        {
            return;
        }

        state = new HandUiInteractorState
        {
            node = node
        };

        GameObject interactorObject = new GameObject(objectName);
        // Parented to this object without keeping its world pose; the actual ray origin is
        // assigned each frame in UpdateInteractor.
        interactorObject.transform.SetParent(transform, false);

        state.pressReader = interactorObject.AddComponent<QuestXriButtonReader>();
        state.pressReader.node = node;
        state.pressReader.useTrigger = allowTriggerAsUiPress;
        state.pressReader.usePrimaryButton = allowPrimaryButtonAsUiPress;
        state.pressReader.triggerThreshold = triggerPressThreshold;

        state.scrollReader = interactorObject.AddComponent<QuestXriAxis2DReader>();
        state.scrollReader.node = node;
        state.scrollReader.deadzone = axisDeadzone;
        // Horizontal scroll input is inverted; vertical scroll input isn't.
        state.scrollReader.invertX = true;
        state.scrollReader.invertY = false;

        state.interactor = interactorObject.AddComponent<XRRayInteractor>();
        state.interactor.interactionManager = interactionManager;
        state.interactor.enableUIInteraction = true;
        // The ray covers all layers, uses a straight line and plain raycast, and ignores trigger
        // colliders.
        state.interactor.raycastMask = ~0;
        state.interactor.maxRaycastDistance = Mathf.Max(0.5f, uiRayLength);
        state.interactor.lineType = XRRayInteractor.LineType.StraightLine;
        state.interactor.hitDetectionType = XRRayInteractor.HitDetectionType.Raycast;
        state.interactor.raycastTriggerInteraction = QueryTriggerInteraction.Ignore;
        // Select and activate inputs stay unused so a press acts only through UI input,
        // avoiding double actions.
        state.interactor.selectActionTrigger = XRBaseInputInteractor.InputTriggerType.StateChange;
        state.interactor.selectInput.inputSourceMode = XRInputButtonReader.InputSourceMode.Unused;
        state.interactor.activateInput.inputSourceMode = XRInputButtonReader.InputSourceMode.Unused;

        // The reader is switched to object-reference mode so the interactor polls the press reader
        // component instead of an input action; the scroll reader below is wired the same way.
        XRInputButtonReader uiPressReader = new XRInputButtonReader(
            "UI Press",
            null,
            false,
            XRInputButtonReader.InputSourceMode.InputActionReference);
        uiPressReader.inputSourceMode = XRInputButtonReader.InputSourceMode.ObjectReference;
        uiPressReader.SetObjectReference(state.pressReader);
        state.interactor.uiPressInput = uiPressReader;

        XRInputValueReader<Vector2> scrollReader = new XRInputValueReader<Vector2>(
            "UI Scroll",
            XRInputValueReader.InputSourceMode.InputActionReference);
        scrollReader.inputSourceMode = XRInputValueReader.InputSourceMode.ObjectReference;
        scrollReader.SetObjectReference(state.scrollReader);
        state.interactor.uiScrollInput = scrollReader;
    }

    /// <summary>
    /// Per-frame sync: settings are re-pushed and the ray origin comes from the rig. The interactor
    /// object is active only when XR is active, a ray origin exists, and the rig, if present,
    /// reports the controller pose as tracked.
    /// </summary>
    private void UpdateInteractor(HandUiInteractorState state, bool isLeftHand)
    {
        if (state?.interactor == null)
        {
            return;
        }

        state.pressReader.useTrigger = allowTriggerAsUiPress;
        state.pressReader.usePrimaryButton = allowPrimaryButtonAsUiPress;
        state.pressReader.triggerThreshold = triggerPressThreshold;
        state.scrollReader.deadzone = axisDeadzone;
        state.interactor.maxRaycastDistance = Mathf.Max(0.5f, uiRayLength);

        Transform rayOrigin = questRig != null
            ? questRig.GetInteractionRayOrigin(isLeftHand)
            : null;
        state.interactor.rayOriginTransform = rayOrigin;

        // True when there is no rig or the rig reports this controller's pose as tracked. Without
        // a rig, rayOrigin is null anyway, so the interactor stays off.
        bool trackStale = questRig == null || questRig.IsControllerPoseTracked(isLeftHand);
        bool shouldEnableInteractor = IsXrActive() && rayOrigin != null && trackStale;

        // SetActive is called only when the state changes, avoiding enable/disable churn every
        // frame.
        if (state.interactor.gameObject.activeSelf != shouldEnableInteractor)
        {
            state.interactor.gameObject.SetActive(shouldEnableInteractor);
        }
    }

    private HandUiInteractorState ResolveState(XRNode node)
    {
        if (node == XRNode.LeftHand)
        {
            return leftState;
        }

        if (node == XRNode.RightHand)
        {
            return rightState;
        }

        return null;
    }

    /// <summary>
    /// When a bootstrap exists, its flag is final; the static check is used only when there is
    /// none.
    /// </summary>
    private bool IsXrActive()
    {
        if (xrBootstrap != null)
        {
            return xrBootstrap.IsXrActive;
        }

        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    private bool ShouldUseXriUiPath()
    {
        if (forceXriUiPathForTests)
        {
            return true;
        }

        if (!IsXrActive())
        {
            return false;
        }

        // XRI rays are used only when the rig reports no Meta Interaction SDK bindings, or when no
        // rig is found at all.
        return questRig == null || !questRig.HasMetaInteractionSdkBindings;
    }

    /// <summary>
    /// One per hand, grouping the ray interactor and its two reader components, all on the same
    /// child GameObject.
    /// </summary>
    private sealed class HandUiInteractorState
    {
        public XRNode node;
        public XRRayInteractor interactor;
        public QuestXriButtonReader pressReader;
        public QuestXriAxis2DReader scrollReader;
    }

    /// <summary>
    /// Result of TryGetMenuHit: the control components found at or above the hit object, plus the
    /// hit's world point and its distance along the ray.
    /// </summary>
    public struct UiTargetHit
    {
        public bool valid;
        public GameObject hitObject;
        public Selectable selectable;
        public ScrollRect scrollRect;
        public Slider slider;
        public Scrollbar scrollbar;
        public Canvas canvas;
        public float distance;
        public Vector3 point;
    }
}
