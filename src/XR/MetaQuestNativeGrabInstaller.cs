/*
 * Hands whole-object grabbing of loaded shapes to the Meta Interaction SDK when a Quest rig with
 * SDK bindings is present and XR is running. Each frame, Update tells ObjectManipulator whether to
 * defer its own grab. At a throttled interval it asks GeometryManager for the loaded shape roots
 * and gives each one a kinematic Rigidbody, a Grabbable, the chosen interactables and a
 * MetaQuestNativeGrabTarget. Installation is get-or-add, so repeated scans reuse existing
 * components and only re-apply their settings.
 */
using System.Collections.Generic;
using Oculus.Interaction;
using Oculus.Interaction.Grab;
using Oculus.Interaction.HandGrab;
using UnityEngine;

[DisallowMultipleComponent]
public class MetaQuestNativeGrabInstaller : MonoBehaviour
{
    public XRRuntimeBootstrap xrBootstrap;
    public QuestHandsAndControllersRig questRig;
    public GeometryManager geometryManager;
    public ObjectManipulator objectManipulator;

    public bool enableMetaNativeGrab = true;
    public bool installControllerGrab = true;
    public bool installHandGrab = true;
    public bool installDistanceHandGrab = true;
    public bool publishSelectionMessages = false;
    public float scanIntervalSeconds = 0.35f;

    private readonly List<GameObject> shapeRoots = new List<GameObject>();
    private float nextScanAt;

    /// <summary>
    /// References left empty in the inspector are filled with the first matching object in the
    /// scene.
    /// </summary>
    void Start()
    {
        if (xrBootstrap == null)
            xrBootstrap = FindFirstObjectByType<XRRuntimeBootstrap>();
        if (questRig == null)
            questRig = FindFirstObjectByType<QuestHandsAndControllersRig>();
        if (geometryManager == null)
            geometryManager = FindFirstObjectByType<GeometryManager>();
        if (objectManipulator == null)
            objectManipulator = FindFirstObjectByType<ObjectManipulator>();
    }

    void Update()
    {
        // While native grab is disabled, the defer flag is cleared every frame, so
        // ObjectManipulator keeps handling grabs itself.
        if (!enableMetaNativeGrab)
        {
            if (objectManipulator != null)
                objectManipulator.deferWholeObjectXrGrabToMetaInteractionSdk = false;
            return;
        }

        bool useNativeGrab = ShouldUseMetaNativeGrab();
        if (objectManipulator != null)
            objectManipulator.deferWholeObjectXrGrabToMetaInteractionSdk = useNativeGrab;

        // Scans run on unscaled time, so they continue while timeScale is zero. The interval is
        // floored at 0.1 seconds: 0.35 scans about three times a second, and 0.02 is raised to
        // 0.1.
        if (!useNativeGrab || Time.unscaledTime < nextScanAt)
            return;

        nextScanAt = Time.unscaledTime + Mathf.Max(0.1f, scanIntervalSeconds);
        EnsureInstalledOnLoadedShapes();
    }

    /// <summary>
    /// A rig with SDK bindings is required. After that, an active bootstrap decides the result, and
    /// the static runtime check covers a missing or inactive bootstrap.
    /// </summary>
    private bool ShouldUseMetaNativeGrab()
    {
        if (questRig == null || !questRig.HasMetaInteractionSdkBindings)
            return false;

        if (xrBootstrap != null && xrBootstrap.IsXrActive)
            return true;

        return XRRuntimeBootstrap.IsRuntimeLikelyActive();
    }

    private void EnsureInstalledOnLoadedShapes()
    {
        if (geometryManager == null)
            return;

        geometryManager.GetLoadedShapeRoots(shapeRoots);
        for (int i = 0; i < shapeRoots.Count; i++)
        {
            EnsureNativeGrabInstalled(shapeRoots[i]);
        }
    }

    private void EnsureNativeGrabInstalled(GameObject shapeRoot)
    {
        if (shapeRoot == null)
            return;

        // Colliders on inactive children count too. A root with none is skipped now and checked
        // again on the next scan.
        Collider[] colliders = shapeRoot.GetComponentsInChildren<Collider>(true);
        if (colliders == null || colliders.Length == 0)
            return;

        Rigidbody body = shapeRoot.GetComponent<Rigidbody>();
        if (body == null)
            body = shapeRoot.AddComponent<Rigidbody>();
        // The body is kinematic and gravity-free, so the shape moves only when the grab
        // transformer moves it and never falls.
        body.isKinematic = true;
        body.useGravity = false;
        body.interpolation = RigidbodyInterpolation.Interpolate;

        GrabFreeTransformer freeTransformer = shapeRoot.GetComponent<GrabFreeTransformer>();
        if (freeTransformer == null)
            freeTransformer = shapeRoot.AddComponent<GrabFreeTransformer>();

        Grabbable grabbable = shapeRoot.GetComponent<Grabbable>();
        if (grabbable == null)
            grabbable = shapeRoot.AddComponent<Grabbable>();

        // One grab point, the free transformer and no throw on release. These values are
        // re-injected on every scan, not only when the components are first added.
        grabbable.InjectOptionalRigidbody(body);
        grabbable.InjectOptionalTargetTransform(shapeRoot.transform);
        grabbable.InjectOptionalKinematicWhileSelected(true);
        grabbable.InjectOptionalThrowWhenUnselected(false);
        grabbable.InjectOptionalOneGrabTransformer(freeTransformer);
        grabbable.MaxGrabPoints = 1;

        // The controller flag adds both the near and the distance grab interactables. Switching
        // any install flag off later leaves components already added in place.
        if (installControllerGrab)
        {
            GrabInteractable grabInteractable = shapeRoot.GetComponent<GrabInteractable>();
            if (grabInteractable == null)
                grabInteractable = shapeRoot.AddComponent<GrabInteractable>();

            grabInteractable.InjectRigidbody(body);
            grabInteractable.InjectOptionalPointableElement(grabbable);
            grabInteractable.UseClosestPointAsGrabSource = true;
            grabInteractable.ResetGrabOnGrabsUpdated = true;

            DistanceGrabInteractable distanceGrab = shapeRoot.GetComponent<DistanceGrabInteractable>();
            if (distanceGrab == null)
                distanceGrab = shapeRoot.AddComponent<DistanceGrabInteractable>();

            distanceGrab.InjectRigidbody(body);
            distanceGrab.InjectOptionalPointableElement(grabbable);
        }

        if (installHandGrab)
        {
            HandGrabInteractable handGrabInteractable = shapeRoot.GetComponent<HandGrabInteractable>();
            if (handGrabInteractable == null)
                handGrabInteractable = shapeRoot.AddComponent<HandGrabInteractable>();

            handGrabInteractable.InjectRigidbody(body);
            handGrabInteractable.InjectOptionalPointableElement(grabbable);
            // Hand grab accepts both pinch and palm grabs.
            handGrabInteractable.InjectSupportedGrabTypes(GrabTypeFlags.Pinch | GrabTypeFlags.Palm);
        }

        if (installDistanceHandGrab)
        {
            DistanceHandGrabInteractable distanceHandGrab = shapeRoot.GetComponent<DistanceHandGrabInteractable>();
            if (distanceHandGrab == null)
                distanceHandGrab = shapeRoot.AddComponent<DistanceHandGrabInteractable>();

            distanceHandGrab.InjectRigidbody(body);
            distanceHandGrab.InjectOptionalPointableElement(grabbable);
        }

        MetaQuestNativeGrabTarget target = shapeRoot.GetComponent<MetaQuestNativeGrabTarget>();
        if (target == null)
            target = shapeRoot.AddComponent<MetaQuestNativeGrabTarget>();

        // Copied on every scan, so changing publishSelectionMessages here reaches shapes already
        // set up on the next pass.
        target.geometryManager = geometryManager;
        target.grabbable = grabbable;
        target.publishSelectionMessages = publishSelectionMessages;
    }
}
