/*
 * Turns a Select pointer event on this object's Grabbable into a shape selection in
 * GeometryManager, and can announce it on GameEventBus.
 */
using Oculus.Interaction;
using UnityEngine;

[DisallowMultipleComponent]
public class MetaQuestNativeGrabTarget : MonoBehaviour
{
    public GeometryManager geometryManager;
    public Grabbable grabbable;
    public bool selectShapeOnSelect = true;
    public bool publishSelectionMessages = false;

    void Awake()
    {
        if (geometryManager == null)
            geometryManager = FindFirstObjectByType<GeometryManager>();
        if (grabbable == null)
            grabbable = GetComponent<Grabbable>();
    }

    /// <summary>
    /// Subscribing here and unsubscribing in OnDisable keeps one handler attached while the
    /// component is enabled. The Grabbable is looked up again in case it was missing at Awake.
    /// </summary>
    void OnEnable()
    {
        if (grabbable == null)
            grabbable = GetComponent<Grabbable>();

        if (grabbable != null)
            grabbable.WhenPointerEventRaised += HandlePointerEventRaised;
    }

    void OnDisable()
    {
        if (grabbable != null)
            grabbable.WhenPointerEventRaised -= HandlePointerEventRaised;
    }

    private void HandlePointerEventRaised(PointerEvent evt)
    {
        // Every event type other than Select is ignored, and the message is published only when
        // the selection call reports success.
        if (!selectShapeOnSelect || evt.Type != PointerEventType.Select)
            return;
        if (geometryManager == null)
            return;
        if (geometryManager.TrySelectShapeFromSceneObjectForGrab(gameObject, false))
        {
            if (publishSelectionMessages)
                GameEventBus.PublishMessage("Selected grabbed shape.");
        }
    }
}
