/*
 * Turns Meta Interaction SDK canvas pointer events into per-hand UI hit state that other code can
 * query. Awake and Update both run the same three setup steps: find references, prepare an
 * EventSystem with the pointable canvas module (or fall back to standalone input on desktop), and
 * bind left and right ray interactors by searching transform names. When a pointer starts whose
 * identifier matches a bound interactor, per-hand update and dispose handlers are attached to it.
 * Updates copy the current raycast into a HandUiState, and disposal clears it. TryGetMenuHit reads
 * that state and rejects it when the controller is untracked, the hit is stale, or the hit lies
 * outside a given menu root.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR;

/// <summary>
/// The negative execution order runs Awake and Update before scripts at the default order of 0, so
/// the module and bindings are refreshed before those scripts query hits in the same frame.
/// </summary>
[DefaultExecutionOrder(-200)]
public class MetaQuestNativeUiBridge : MonoBehaviour
{
    [Header("References")]
    public XRRuntimeBootstrap xrBootstrap;
    public QuestHandsAndControllersRig questRig;
    public Camera referenceCamera;

    [Header("Behavior")]
    public float staleHitTimeoutSeconds = 0.08f;

    private EventSystem eventSystem;
    private Oculus.Interaction.PointableCanvasModule pointableCanvasModule;

    /// <summary>
    /// The per-hand state objects are created once and reused. interactorId starts at int.MinValue,
    /// which marks a hand as unbound and is what IsReady checks.
    /// </summary>
    private readonly HandUiState leftState = new HandUiState { node = XRNode.LeftHand };
    private readonly HandUiState rightState = new HandUiState { node = XRNode.RightHand };

    /// <summary>
    /// Tracks the subscription to the static WhenPointerStarted event, so the handler is added only
    /// once and OnDisable can remove it. After it is reset, the next Update in Meta mode subscribes
    /// again.
    /// </summary>
    private bool subscribedToPointerStarts;

    /// <summary>
    /// True only when the module exists and both hands have a bound interactor and a real
    /// identifier.
    /// </summary>
    public bool IsReady => pointableCanvasModule != null && leftState.rayInteractor != null && rightState.rayInteractor != null && leftState.interactorId != int.MinValue && rightState.interactorId != int.MinValue;

    private void Awake()
    {
        EnsureReferences();
        EnsureBridge();
        EnsureInteractorBindings();
    }

    private void Update()
    {
        // Repeating setup every frame picks up rigs, cameras or interactors that appear after
        // Awake. Each step only looks up or creates what is still missing.
        EnsureReferences();
        EnsureBridge();
        EnsureInteractorBindings();
    }

    private void OnDisable()
    {
        if (subscribedToPointerStarts)
        {
            Oculus.Interaction.PointableCanvasModule.WhenPointerStarted -= HandlePointerStarted;
            subscribedToPointerStarts = false;
        }
    }

    /// <summary>
    /// Prepares a canvas for both mouse and Meta pointer input. World-space canvases get the
    /// reference camera as their event camera, and a missing GraphicRaycaster or PointableCanvas is
    /// added. A null canvas is ignored.
    /// </summary>
    public void EnsureCanvasConfigured(Canvas canvas)
    {
        if (canvas == null)
        {
            return;
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }

        if (canvas.renderMode == RenderMode.WorldSpace && referenceCamera != null)
        {
            canvas.worldCamera = referenceCamera;
        }

        if (canvas.GetComponent<GraphicRaycaster>() == null)
        {
            canvas.gameObject.AddComponent<GraphicRaycaster>();
        }

        var pointableCanvas = canvas.GetComponent<Oculus.Interaction.PointableCanvas>();
        if (pointableCanvas == null)
        {
            pointableCanvas = canvas.gameObject.AddComponent<Oculus.Interaction.PointableCanvas>();
        }
        // InjectCanvas is called even on an existing PointableCanvas, so its canvas reference
        // always points at this canvas.
        pointableCanvas.InjectCanvas(canvas);
    }

    /// <summary>
    /// Returns false with a default hit unless every check passes. A null menuRoot accepts a hit on
    /// any canvas.
    /// </summary>
    public bool TryGetMenuHit(XRNode node, Transform menuRoot, out UiTargetHit hit)
    {
        hit = default;
        if (!IsControllerPoseUsable(node))
        {
            return false;
        }

        HandUiState state = ResolveState(node);
        if (state == null || state.lastHitObject == null)
        {
            return false;
        }

        // For example, with the default 0.08, a hit recorded at 10.00 is accepted until 10.08 and
        // rejected at 10.09. Unscaled time keeps staleness working while timeScale is zero.
        if (Time.unscaledTime - state.lastUpdatedAt > Mathf.Max(0.05f, staleHitTimeoutSeconds))
        {
            return false;
        }

        // IsChildOf also returns true for menuRoot itself, so a hit on the root object counts as
        // inside the menu.
        if (menuRoot != null && !state.lastHitObject.transform.IsChildOf(menuRoot))
        {
            return false;
        }

        if (state.lastCanvas == null)
        {
            return false;
        }

        hit.hitObject = state.lastHitObject;
        // These lookups search up the hierarchy, so hitting a button's child label still yields
        // the button's Selectable. Components that are not found stay null.
        hit.selectable = state.lastHitObject.GetComponentInParent<Selectable>();
        hit.scrollRect = state.lastHitObject.GetComponentInParent<ScrollRect>();
        hit.slider = state.lastHitObject.GetComponentInParent<Slider>();
        hit.scrollbar = state.lastHitObject.GetComponentInParent<Scrollbar>();
        hit.canvas = state.lastCanvas;
        hit.distance = state.lastDistance;
        hit.point = state.lastWorldPoint;
        hit.valid = true;
        return true;
    }

    private void EnsureReferences()
    {
        // Scene searches happen only while a field is still null.
        if (xrBootstrap == null)
        {
            xrBootstrap = FindFirstObjectByType<XRRuntimeBootstrap>();
        }

        if (questRig == null)
        {
            questRig = FindFirstObjectByType<QuestHandsAndControllersRig>();
        }

        // The camera is chosen in this order: the inspector value, then the bootstrap's
        // targetCamera, then Camera.main.
        if (referenceCamera == null && xrBootstrap != null)
        {
            referenceCamera = xrBootstrap.targetCamera;
        }

        if (referenceCamera == null)
        {
            referenceCamera = Camera.main;
        }
    }

    private void EnsureBridge()
    {
        if (eventSystem == null)
        {
            eventSystem = FindFirstObjectByType<EventSystem>();
        }

        // Creates an EventSystem when the scene has none, so the input modules below have a host.
        if (eventSystem == null)
        {
            var go = new GameObject("EventSystem", typeof(EventSystem));
            eventSystem = go.GetComponent<EventSystem>();
        }

        pointableCanvasModule = eventSystem.GetComponent<Oculus.Interaction.PointableCanvasModule>();
        if (pointableCanvasModule == null)
        {
            pointableCanvasModule = eventSystem.gameObject.AddComponent<Oculus.Interaction.PointableCanvasModule>();
        }

        pointableCanvasModule.ExclusiveMode = false;
        var useMetaNativeUi = ShouldUseMetaNativeUi();
        // The pointable module is enabled only in Meta mode. The desktop branch returns before the
        // pointer subscription, so no hit state is recorded there.
        pointableCanvasModule.enabled = useMetaNativeUi;

        if (!useMetaNativeUi)
        {
            EnsureDesktopStandaloneInput();
            return;
        }

        if (useMetaNativeUi)
        {
            // An EventSystem should drive a single input module, so every module except the
            // pointable one is disabled.
            var inputModules = eventSystem.GetComponents<BaseInputModule>();
            foreach (var inputModule in inputModules)
            {
                if (inputModule == null)
                {
                    continue;
                }

                inputModule.enabled = inputModule == pointableCanvasModule;
            }

            var xrInputModule = eventSystem.GetComponent<UnityEngine.XR.Interaction.Toolkit.UI.XRUIInputModule>();
            if (xrInputModule != null)
            {
                xrInputModule.enabled = false;
            }
        }

        if (!subscribedToPointerStarts)
        {
            Oculus.Interaction.PointableCanvasModule.WhenPointerStarted += HandlePointerStarted;
            subscribedToPointerStarts = true;
        }
    }

    /// <summary>
    /// The desktop fallback ensures a StandaloneInputModule exists and leaves it as the only
    /// enabled input module.
    /// </summary>
    private void EnsureDesktopStandaloneInput()
    {
        var standaloneInputModule = eventSystem.GetComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        if (standaloneInputModule == null)
        {
            standaloneInputModule = eventSystem.gameObject.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
        }
        standaloneInputModule.enabled = true;

        var xrInputModule = eventSystem.GetComponent<UnityEngine.XR.Interaction.Toolkit.UI.XRUIInputModule>();
        if (xrInputModule != null)
        {
            xrInputModule.enabled = false;
        }

        var inputModules = eventSystem.GetComponents<BaseInputModule>();
        foreach (var inputModule in inputModules)
        {
            if (inputModule == null)
            {
                continue;
            }

            inputModule.enabled = inputModule == standaloneInputModule;
        }
    }

    private void EnsureInteractorBindings()
    {
        if (!ShouldUseMetaNativeUi() || questRig == null)
        {
            return;
        }

        // Binding stops once both hands have an interactor. A hand that is still missing causes a
        // rescan every frame.
        if (leftState.rayInteractor != null && rightState.rayInteractor != null)
        {
            return;
        }

        // The search root is the rig's metaInteractionRigRoot if set, otherwise the root of the
        // rig's own hierarchy.
        Transform metaInteractionRoot = questRig.metaInteractionRigRoot != null ? questRig.metaInteractionRigRoot : questRig.transform.root;
        if (metaInteractionRoot == null)
        {
            return;
        }

        // Passing true includes inactive objects, so interactors disabled at startup are still
        // found.
        var rayInteractors = metaInteractionRoot.GetComponentsInChildren<Oculus.Interaction.RayInteractor>(true);
        foreach (var interactor in rayInteractors)
        {
            if (interactor == null)
            {
                continue;
            }

            // The first match for each hand wins. The left test runs first, so a path containing
            // both "left" and "right" goes to the left hand while it is free.
            if (MatchesHand(interactor.transform, isLeftHand: true) && leftState.rayInteractor == null)
            {
                leftState.rayInteractor = interactor;
                leftState.interactorId = interactor.Identifier;
            }
            else if (MatchesHand(interactor.transform, isLeftHand: false) && rightState.rayInteractor == null)
            {
                rightState.rayInteractor = interactor;
                rightState.interactorId = interactor.Identifier;
            }
        }
    }

    /// <summary>
    /// The pointer's Identifier is compared with the stored interactor ids, and pointers from other
    /// interactors are ignored. Removing each handler before adding it keeps it attached only once
    /// if the same pointer starts again.
    /// </summary>
    private void HandlePointerStarted(Oculus.Interaction.PointableCanvasModule.Pointer pointer)
    {
        if (pointer == null)
        {
            return;
        }

        if (pointer.Identifier == leftState.interactorId)
        {
            pointer.WhenUpdated -= HandleLeftPointerUpdated;
            pointer.WhenUpdated += HandleLeftPointerUpdated;
            pointer.WhenDisposed -= HandleLeftPointerDisposed;
            pointer.WhenDisposed += HandleLeftPointerDisposed;
            return;
        }

        if (pointer.Identifier == rightState.interactorId)
        {
            pointer.WhenUpdated -= HandleRightPointerUpdated;
            pointer.WhenUpdated += HandleRightPointerUpdated;
            pointer.WhenDisposed -= HandleRightPointerDisposed;
            pointer.WhenDisposed += HandleRightPointerDisposed;
        }
    }

    private void HandleLeftPointerUpdated(PointerEventData pointerEventData)
    {
        UpdatePointerState(leftState, isLeftHand: true, pointerEventData);
    }

    private void HandleRightPointerUpdated(PointerEventData pointerEventData)
    {
        UpdatePointerState(rightState, isLeftHand: false, pointerEventData);
    }

    private void HandleLeftPointerDisposed()
    {
        ClearState(leftState);
    }

    private void HandleRightPointerDisposed()
    {
        ClearState(rightState);
    }

    private void UpdatePointerState(HandUiState state, bool isLeftHand, PointerEventData pointerEventData)
    {
        if (state == null || pointerEventData == null)
        {
            return;
        }

        // An untracked controller clears the hand's state instead of recording a hit, so
        // TryGetMenuHit fails for that hand.
        if (questRig != null && !questRig.IsControllerPoseTracked(isLeftHand))
        {
            ClearState(state);
            return;
        }

        var raycast = pointerEventData.pointerCurrentRaycast;
        state.lastRaycast = raycast;
        state.lastHitObject = raycast.gameObject;
        state.lastCanvas = raycast.gameObject != null ? raycast.gameObject.GetComponentInParent<Canvas>() : null;

        var rayOrigin = questRig != null ? questRig.GetInteractionRayOrigin(isLeftHand) : null;
        var point = raycast.worldPosition;
        // A zero worldPosition is treated as missing, and the point is projected along the ray
        // origin's forward direction. For example, origin (0,1,0), forward (0,0,1) and distance 0
        // give (0,1,0.75).
        if (point == Vector3.zero && rayOrigin != null)
        {
            var predictedDistance = raycast.distance > 0f ? raycast.distance : 0.75f;
            point = rayOrigin.position + rayOrigin.forward * predictedDistance;
        }
        state.lastWorldPoint = point;
        // The distance is measured from the ray origin to the point when both are available.
        // Otherwise the raycast distance is used, clamped to be non-negative.
        state.lastDistance = rayOrigin != null && point != Vector3.zero
            ? Vector3.Distance(rayOrigin.position, point)
            : Mathf.Max(0f, raycast.distance);
        // The timestamp is what the stale-hit check in TryGetMenuHit compares against.
        state.lastUpdatedAt = Time.unscaledTime;
    }

    private bool IsControllerPoseUsable(XRNode node)
    {
        // Without a rig, poses count as usable. Nodes other than the two hands also return true,
        // but ResolveState then returns null, so the hit query still fails.
        if (questRig == null)
        {
            return true;
        }

        if (node == XRNode.LeftHand)
        {
            return questRig.IsControllerPoseTracked(isLeftHand: true);
        }

        return node != XRNode.RightHand || questRig.IsControllerPoseTracked(isLeftHand: false);
    }

    private void ClearState(HandUiState state)
    {
        if (state == null)
        {
            return;
        }

        state.lastRaycast = default;
        state.lastHitObject = null;
        state.lastCanvas = null;
        state.lastWorldPoint = Vector3.zero;
        state.lastDistance = 0f;
        // NegativeInfinity makes a cleared state older than any timeout.
        state.lastUpdatedAt = float.NegativeInfinity;
    }

    private HandUiState ResolveState(XRNode node)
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

    private bool ShouldUseMetaNativeUi()
    {
        // Meta UI requires a rig with SDK bindings. The bootstrap's IsXrActive decides when a
        // bootstrap exists, and the static runtime check decides otherwise.
        if (questRig == null || !questRig.HasMetaInteractionSdkBindings)
        {
            return false;
        }

        if (xrBootstrap != null)
        {
            return xrBootstrap.IsXrActive;
        }

        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    private static bool MatchesHand(Transform transform, bool isLeftHand)
    {
        if (transform == null)
        {
            return false;
        }

        // Matching uses lowercase substrings of the full hierarchy path, so any ancestor name
        // containing "left" or "right" marks the hand.
        string path = BuildPath(transform).ToLowerInvariant();
        if (!isLeftHand)
        {
            return path.Contains("rightinteractors") || path.Contains("right");
        }

        return path.Contains("leftinteractors") || path.Contains("left");
    }

    private static string BuildPath(Transform transform)
    {
        if (transform == null)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        Transform current = transform;
        // Walks up through the parents and prepends each name, producing paths like
        // "Root/Rig/LeftInteractors/Ray".
        while (current != null)
        {
            if (builder.Length > 0)
            {
                builder.Insert(0, "/");
            }
            builder.Insert(0, current.name);
            current = current.parent;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Mutable per-hand record. The binding fields stay set once assigned, while the hit fields are
    /// overwritten on each pointer update and reset by ClearState.
    /// </summary>
    private sealed class HandUiState
    {
        public XRNode node;
        public Oculus.Interaction.RayInteractor rayInteractor;
        public int interactorId = int.MinValue;
        public RaycastResult lastRaycast;
        public GameObject lastHitObject;
        public Canvas lastCanvas;
        public Vector3 lastWorldPoint;
        public float lastDistance;
        public float lastUpdatedAt = float.NegativeInfinity;
    }

    /// <summary>
    /// The hit result returned by TryGetMenuHit. valid is true only when that method fills it in,
    /// and the component fields may be null when no such component is an ancestor of the hit.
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
