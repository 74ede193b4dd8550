/*
 * Gives VR controller rays something to hit on the menu canvases. It adds trigger BoxColliders
 * sized to UI rects, disables them, or removes them, and picks the best menu element along each
 * controller ray. EnsureRectColliders has to run on a canvas first, because Physics.RaycastAll
 * finds colliders, not UI graphics. After that, UpdatePointer runs per pointer: it raycasts,
 * updates hover, handles the primary-button submit, and turns trigger press and release edges into
 * activation or drags. Per-pointer state (previousMenuGrabPressed), the shared dragState, and the
 * cached devices with their refresh time carry over from one call to the next.
 */
using Oculus.Interaction;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.XR;

public partial class VrQuickMenuController : MonoBehaviour
{
/// <summary>
/// Includes inactive children, so elements hidden since the last pass are still visited and their
/// existing colliders get disabled by EnsureRectCollider. A rect found by more than one query, such
/// as a Slider that is also a Selectable, is processed more than once with the same result.
/// </summary>
private void EnsureRectColliders(Canvas canvas)
{
    if (canvas == null)
    {
        return;
    }

    // The canvas root rect gets a collider covering the whole canvas. Hits on it with no
    // actionable component still become fallback hits in FindBestMenuHitInternal.
    EnsureRectCollider(canvas.GetComponent<RectTransform>());

    Selectable[] selectables = canvas.GetComponentsInChildren<Selectable>(true);
    for (int i = 0; i < selectables.Length; i++)
    {
        EnsureRectCollider(selectables[i] != null ? selectables[i].GetComponent<RectTransform>() : null);
    }

    ScrollRect[] scrollRects = canvas.GetComponentsInChildren<ScrollRect>(true);
    for (int i = 0; i < scrollRects.Length; i++)
    {
        EnsureRectCollider(scrollRects[i] != null ? scrollRects[i].GetComponent<RectTransform>() : null);
    }

    VrColorWheelControl[] colorWheels = canvas.GetComponentsInChildren<VrColorWheelControl>(true);
    for (int i = 0; i < colorWheels.Length; i++)
    {
        EnsureRectCollider(colorWheels[i] != null ? colorWheels[i].GetComponent<RectTransform>() : null);
    }

    VrColorWheelHitProxy[] colorWheelProxies = canvas.GetComponentsInChildren<VrColorWheelHitProxy>(true);
    for (int i = 0; i < colorWheelProxies.Length; i++)
    {
        EnsureRectCollider(colorWheelProxies[i] != null ? colorWheelProxies[i].GetComponent<RectTransform>() : null);
    }

    VrSliderHitProxy[] sliderProxies = canvas.GetComponentsInChildren<VrSliderHitProxy>(true);
    for (int i = 0; i < sliderProxies.Length; i++)
    {
        EnsureRectCollider(sliderProxies[i] != null ? sliderProxies[i].GetComponent<RectTransform>() : null);
    }

    ShapeAutomationPanelController[] automationPanels = canvas.GetComponentsInChildren<ShapeAutomationPanelController>(true);
    for (int i = 0; i < automationPanels.Length; i++)
    {
        // Automation panels are given a collider on their panelRoot field rather than on the rect
        // that carries the component.
        EnsureRectCollider(automationPanels[i] != null ? automationPanels[i].panelRoot : null);
    }

    ShapeAutomationPanelResizeHandle[] resizeHandles = canvas.GetComponentsInChildren<ShapeAutomationPanelResizeHandle>(true);
    for (int i = 0; i < resizeHandles.Length; i++)
    {
        EnsureRectCollider(resizeHandles[i] != null ? resizeHandles[i].GetComponent<RectTransform>() : null);
    }

    ShapeAutomationCurveEditorView[] curveEditors = canvas.GetComponentsInChildren<ShapeAutomationCurveEditorView>(true);
    for (int i = 0; i < curveEditors.Length; i++)
    {
        EnsureRectCollider(curveEditors[i] != null ? curveEditors[i].GetComponent<RectTransform>() : null);
    }

    // The extra utility roots are visited only when their display flag is on. A root whose flag is
    // off is not visited here, so a collider it already has keeps its current enabled state. The
    // inspector and quick-menu roots are always visited.
    if (canvas == utilityCanvas)
    {
        if (showPanelGrabBridge)
        {
            EnsureRectCollider(panelGrabBridgeRoot);
        }

        if (showUtilityDebugActions)
        {
            EnsureRectCollider(alwaysVisibleActionsRoot);
        }

        if (showVrContextStrip)
        {
            EnsureRectCollider(contextStripRoot);
        }

        if (showControlsLegendToggle)
        {
            EnsureRectCollider(controlsLegendRoot);
        }

        EnsureRectCollider(inspectorRoot);
        EnsureRectCollider(quickMenuRoot);

        if (showModeSegmentButtons)
        {
            EnsureRectCollider(featureModeHeaderRoot);
        }

        if (showUtilityDebugActions)
        {
            EnsureRectCollider(featurePanelCategoryRoot);
        }
    }
}

/// <summary>
/// Creates or updates one trigger box matching the rect. When the rect is not touchable, or too
/// small, an existing box is disabled rather than destroyed, so a later call can re-enable it
/// without adding a new component.
/// </summary>
private void EnsureRectCollider(RectTransform rect)
{
    if (rect == null)
    {
        return;
    }

    BoxCollider collider = rect.GetComponent<BoxCollider>();
    if (!IsRectTransformTouchable(rect))
    {
        if (collider != null)
        {
            collider.enabled = false;
        }

        return;
    }

    // Size is in the rect's local units. A rect of 0.5 by 40 fails the 1-unit minimum, and its box
    // is disabled.
    Vector2 size = rect.rect.size;
    if (size.x < 1f || size.y < 1f)
    {
        if (collider != null)
        {
            collider.enabled = false;
        }

        return;
    }

    if (collider == null)
    {
        collider = rect.gameObject.AddComponent<BoxCollider>();
    }

    collider.enabled = true;
    // Being a trigger keeps the box out of physical collisions. The menu raycast passes
    // QueryTriggerInteraction.Collide, so it still finds the box.
    collider.isTrigger = true;

    // Thickness has a floor of 0.002. The box sits on the negative local Z side of the rect plane.
    // With a thickness of 0.01, an ordinary box is centred at -0.005 and spans -0.01 to 0, flush
    // with the rect. The grab-bridge box is centred at -0.025 and spans -0.03 to -0.02, so it
    // stands off the plane.
    float thickness = Mathf.Max(0.002f, menuColliderThickness);
    float centerZ = rect == panelGrabBridgeRoot ? -thickness * 2.5f : -thickness * 0.5f;
    // rect.rect is expressed relative to the pivot, so using its center keeps the box aligned even
    // when the pivot is not centred.
    collider.center = new Vector3(rect.rect.center.x, rect.rect.center.y, centerZ);
    collider.size = new Vector3(size.x, size.y, thickness);
}

/// <summary>
/// Checks run in order: hierarchy active with no blocking CanvasGroup, then the nearest Canvas
/// visible, then the first matching component type decides. A rect with none of those components,
/// such as a canvas root or panel root, counts as touchable once the first two checks pass. A rect
/// with no Canvas above it skips the visibility check.
/// </summary>
private bool IsRectTransformTouchable(RectTransform rect)
{
    if (rect == null || !IsTransformActiveAndRaycastable(rect))
    {
        return false;
    }

    Canvas canvas = rect.GetComponentInParent<Canvas>();
    if (canvas != null && !IsVisibleMenuCanvas(canvas))
    {
        return false;
    }

    Selectable selectable = rect.GetComponent<Selectable>();
    if (selectable != null)
    {
        return IsSelectableHitEligible(selectable);
    }

    VrColorWheelControl colorWheel = rect.GetComponent<VrColorWheelControl>();
    if (colorWheel != null)
    {
        return colorWheel.interactable;
    }

    VrColorWheelHitProxy colorWheelProxy = rect.GetComponent<VrColorWheelHitProxy>();
    if (colorWheelProxy != null)
    {
        return colorWheelProxy.target != null && colorWheelProxy.target.interactable;
    }

    VrSliderHitProxy sliderProxy = rect.GetComponent<VrSliderHitProxy>();
    if (sliderProxy != null)
    {
        return sliderProxy.target != null && sliderProxy.target.interactable;
    }

    return true;
}

/// <summary>
/// Walks from the transform up to the scene root. Any CanvasGroup that is almost fully transparent
/// (alpha at or below 0.01) or has blocksRaycasts off makes the result false. A group with
/// ignoreParentGroups stops the walk after it passes, so a child group with that flag stays
/// hittable even under a parent group with alpha 0.
/// </summary>
private static bool IsTransformActiveAndRaycastable(Transform transform)
{
    if (transform == null || !transform.gameObject.activeInHierarchy)
    {
        return false;
    }

    Transform current = transform;
    while (current != null)
    {
        CanvasGroup group = current.GetComponent<CanvasGroup>();
        if (group != null)
        {
            if (group.alpha <= 0.01f || !group.blocksRaycasts)
            {
                return false;
            }

            if (group.ignoreParentGroups)
            {
                break;
            }
        }

        current = current.parent;
    }

    return true;
}

private void RemoveGeneratedRectColliders(Canvas canvas)
{
    if (canvas == null)
    {
        return;
    }

    RemoveGeneratedRectCollider(canvas.GetComponent<RectTransform>());

    Selectable[] selectables = canvas.GetComponentsInChildren<Selectable>(true);
    for (int i = 0; i < selectables.Length; i++)
    {
        RemoveGeneratedRectCollider(selectables[i] != null ? selectables[i].GetComponent<RectTransform>() : null);
    }

    ScrollRect[] scrollRects = canvas.GetComponentsInChildren<ScrollRect>(true);
    for (int i = 0; i < scrollRects.Length; i++)
    {
        RemoveGeneratedRectCollider(scrollRects[i] != null ? scrollRects[i].GetComponent<RectTransform>() : null);
    }

    VrColorWheelControl[] colorWheels = canvas.GetComponentsInChildren<VrColorWheelControl>(true);
    for (int i = 0; i < colorWheels.Length; i++)
    {
        RemoveGeneratedRectCollider(colorWheels[i] != null ? colorWheels[i].GetComponent<RectTransform>() : null);
    }

    VrColorWheelHitProxy[] colorWheelProxies = canvas.GetComponentsInChildren<VrColorWheelHitProxy>(true);
    for (int i = 0; i < colorWheelProxies.Length; i++)
    {
        RemoveGeneratedRectCollider(colorWheelProxies[i] != null ? colorWheelProxies[i].GetComponent<RectTransform>() : null);
    }

    VrSliderHitProxy[] sliderProxies = canvas.GetComponentsInChildren<VrSliderHitProxy>(true);
    for (int i = 0; i < sliderProxies.Length; i++)
    {
        RemoveGeneratedRectCollider(sliderProxies[i] != null ? sliderProxies[i].GetComponent<RectTransform>() : null);
    }

    if (canvas == utilityCanvas)
    {
        RemoveGeneratedRectCollider(panelGrabBridgeRoot);
        RemoveGeneratedRectCollider(alwaysVisibleActionsRoot);
        RemoveGeneratedRectCollider(contextStripRoot);
        RemoveGeneratedRectCollider(controlsLegendRoot);
        RemoveGeneratedRectCollider(inspectorRoot);
        RemoveGeneratedRectCollider(quickMenuRoot);
        RemoveGeneratedRectCollider(featureModeHeaderRoot);
        RemoveGeneratedRectCollider(featurePanelCategoryRoot);
    }
}

private static void RemoveGeneratedRectCollider(RectTransform rect)
{
    if (rect == null)
    {
        return;
    }

    BoxCollider collider = rect.GetComponent<BoxCollider>();
    if (collider == null)
    {
        return;
    }

    // Destroy is deferred to the end of the frame and is for play mode. DestroyImmediate is used
    // outside play mode, where Destroy cannot be called.
    if (Application.isPlaying)
    {
        Destroy(collider);
        return;
    }

    DestroyImmediate(collider);
}

/// <summary>
/// Device lookups are throttled to at most one per interval, with a floor of 0.2 s. While either
/// hand's device is invalid, though, the lookup runs on every call until both are valid.
/// </summary>
private void EnsureDevices()
{
    if (Time.unscaledTime < nextDeviceRefreshAt && leftDevice.isValid && rightDevice.isValid)
    {
        return;
    }

    nextDeviceRefreshAt = Time.unscaledTime + Mathf.Max(0.2f, deviceRefreshIntervalSeconds);
    leftDevice = XRRuntimeBootstrap.GetControllerDevice(XRNode.LeftHand);
    rightDevice = XRRuntimeBootstrap.GetControllerDevice(XRNode.RightHand);
}

private Transform ResolveRayOrigin(bool isLeft)
{
    // A null origin makes UpdatePointer clear the pointer's state instead of raycasting.
    if (questRig == null)
    {
        return null;
    }

    return questRig.GetInteractionRayOrigin(isLeft);
}

/// <summary>
/// The order matters. Hover is updated first, then the primary-button submit, then the trigger
/// press and release edges. The trigger state is stored last, so each edge test compares against
/// the previous call.
/// </summary>
private void UpdatePointer(PointerState pointer)
{
    // The pointer is cleared when no menu is visible, it has no ray origin, or its controller pose
    // is untracked.
    if (!IsAnyMenuVisible || pointer.rayOrigin == null || !IsPointerPoseUsable(pointer))
    {
        ClearPointerState(pointer);
        return;
    }

    MenuHit hit = FindBestMenuHitInternal(pointer.rayOrigin, true);
    UpdatePointerHover(pointer, hit);

    bool primaryPressed = ReadButton(pointer.device, CommonUsages.primaryButton);
    if (ConsumeSubmitJustPressed(pointer, false, primaryPressed))
    {
        ActivateFocusedTarget(pointer);
    }

    float triggerAmount = ReadTrigger(pointer.device);
    bool menuGrabPressed = triggerAmount >= triggerPressThreshold;

    // On the trigger press edge, buttons, toggles and input fields are activated immediately.
    // Otherwise the code tries a control drag. If that fails, any valid hit starts a drag,
    // including a non-actionable fallback hit.
    if (menuGrabPressed && !pointer.previousMenuGrabPressed)
    {
        MenuHit dragStartHit = ResolveDragStartHit(pointer, hit);
        if (ShouldActivateHitOnTrigger(dragStartHit))
        {
            ActivateFocusedTarget(pointer);
        }
        else if (!TryBeginControlDrag(pointer, dragStartHit) && dragStartHit.valid)
        {
            BeginDrag(pointer, dragStartHit);
        }
    }
    else if (menuGrabPressed)
    {
        // While the trigger stays held, the active control drag follows the current hit.
        UpdateActiveControlDrag(pointer, hit);
    }

    // On the release edge, the shared dragState is cleared only if this pointer owns it. That way,
    // releasing one hand does not end a drag held by the other.
    if (!menuGrabPressed && pointer.previousMenuGrabPressed)
    {
        EndControlDrag(pointer);

        if (ReferenceEquals(dragState.pointer, pointer))
        {
            dragState.Clear();
        }
    }

    pointer.previousMenuGrabPressed = menuGrabPressed;
}

/// <summary>
/// With no pointer or no rig, tracking cannot be checked, so the pose is treated as usable. Nodes
/// other than the two hands are also treated as usable.
/// </summary>
private bool IsPointerPoseUsable(PointerState pointer)
{
    if (pointer == null || questRig == null)
    {
        return true;
    }

    if (pointer.node == XRNode.LeftHand)
    {
        return questRig.IsControllerPoseTracked(true);
    }

    return pointer.node != XRNode.RightHand || questRig.IsControllerPoseTracked(false);
}

/// <summary>
/// Sliders, scrollbars and color wheels are excluded before the component checks, so a trigger
/// press on them goes to the drag path instead of activating.
/// </summary>
private static bool ShouldActivateHitOnTrigger(MenuHit hit)
{
    if (!hit.valid ||
        hit.slider != null ||
        hit.scrollbar != null ||
        hit.colorWheel != null)
    {
        return false;
    }

    GameObject hitTarget = hit.target;
    if (hitTarget == null)
    {
        return false;
    }

    return hitTarget.GetComponent<Button>() != null ||
           hitTarget.GetComponent<Toggle>() != null ||
           hitTarget.GetComponent<TMP_InputField>() != null ||
           hitTarget.GetComponent<InputField>() != null;
}

private MenuHit FindBestMenuHit(Transform rayOrigin)
{
    return FindBestMenuHitInternal(rayOrigin, true);
}

/// <summary>
/// Casts along the ray origin's forward direction for at least 0.5 units, on every layer, including
/// triggers, which the generated boxes are. Hits are sorted by distance, since RaycastAll does not
/// return them in distance order. The best actionable hit, chosen by IsBetterActionableMenuHit,
/// wins over the fallback even when the fallback is nearer.
/// </summary>
private MenuHit FindBestMenuHitInternal(Transform rayOrigin, bool includeNonActionableFallback)
{
    MenuHit bestActionable = default;
    MenuHit bestFallback = default;

    RaycastHit[] hits = Physics.RaycastAll(
        rayOrigin.position,
        rayOrigin.forward,
        Mathf.Max(0.5f, rayLength),
        ~0,
        QueryTriggerInteraction.Collide
    );

    if (hits == null || hits.Length == 0)
    {
        return default;
    }

    // Because of this sort, the first non-actionable hit accepted below is the nearest one. The
    // later `!bestFallback.valid` checks keep that first one.
    System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

    for (int i = 0; i < hits.Length; i++)
    {
        Collider collider = hits[i].collider;
        if (collider == null || !collider.enabled)
        {
            continue;
        }

        if (!IsVisibleMenuCollider(collider.transform))
        {
            continue;
        }

        RectTransform hitRect = collider.GetComponent<RectTransform>();
        if (hitRect != null && !IsRectTransformTouchable(hitRect))
        {
            continue;
        }

        // Items in a scroll list that are scrolled out of the viewport still have enabled
        // colliders. This check lets the ray pass through them.
        if (!IsColliderInsideVisibleScrollViewport(collider))
        {
            continue;
        }

        if (TryBuildMenuHit(rayOrigin, hits[i], out MenuHit hit))
        {
            if (IsActionableMenuHit(hit))
            {
                if (IsBetterActionableMenuHit(hit, bestActionable))
                {
                    bestActionable = hit;
                }
            }
            else if (includeNonActionableFallback && !bestFallback.valid)
            {
                bestFallback = hit;
            }

            continue;
        }

        // A menu collider that TryBuildMenuHit cannot turn into a hit still becomes a fallback
        // hit. It carries only the collider, the distances, the canvas and the point.
        if (includeNonActionableFallback && !bestFallback.valid)
        {
            Canvas canvas = collider.GetComponentInParent<Canvas>();
            bestFallback = new MenuHit
            {
                valid = true,
                collider = collider,
                distance = hits[i].distance,
                surfaceDistance = ResolveMenuSurfaceDistance(rayOrigin, canvas, hits[i].distance),
                canvas = canvas,
                point = hits[i].point
            };
        }
    }

    if (bestActionable.valid)
    {
        return bestActionable;
    }

    return includeNonActionableFallback ? bestFallback : default;
}

/// <summary>
/// The collider must sit under panelRoot. The first listed canvas that contains it decides, in the
/// fixed order below. A collider under panelRoot but in none of the listed canvases is rejected.
/// </summary>
private bool IsVisibleMenuCollider(Transform hitTransform)
{
    if (hitTransform == null || panelRoot == null)
    {
        return false;
    }

    if (!hitTransform.IsChildOf(panelRoot))
    {
        return false;
    }

    if (featureMenuCanvas != null &&
        (hitTransform == featureMenuCanvas.transform || hitTransform.IsChildOf(featureMenuCanvas.transform)))
    {
        return IsFeatureMenuVisible();
    }

    if (shapeSelectorCanvas != null &&
        (hitTransform == shapeSelectorCanvas.transform || hitTransform.IsChildOf(shapeSelectorCanvas.transform)))
    {
        return IsShapeSelectorVisible();
    }

    if (shapeAutomationCanvas != null &&
        (hitTransform == shapeAutomationCanvas.transform || hitTransform.IsChildOf(shapeAutomationCanvas.transform)))
    {
        return IsShapeAutomationPanelVisible();
    }

    if (mathLabCanvas != null &&
        (hitTransform == mathLabCanvas.transform || hitTransform.IsChildOf(mathLabCanvas.transform)))
    {
        return IsMathLabVisible();
    }

    if (systemCanvas != null &&
        (hitTransform == systemCanvas.transform || hitTransform.IsChildOf(systemCanvas.transform)))
    {
        return IsSystemVisible();
    }

    if (coursePresetCanvas != null &&
        (hitTransform == coursePresetCanvas.transform || hitTransform.IsChildOf(coursePresetCanvas.transform)))
    {
        return IsCourseMenuVisible();
    }

    if (utilityCanvas != null &&
        (hitTransform == utilityCanvas.transform || hitTransform.IsChildOf(utilityCanvas.transform)))
    {
        return IsUtilityVisible();
    }

    if (ambientCanvas != null &&
        (hitTransform == ambientCanvas.transform || hitTransform.IsChildOf(ambientCanvas.transform)))
    {
        return IsAmbientCardVisible();
    }

    if (textKeyboardCanvas != null &&
        (hitTransform == textKeyboardCanvas.transform || hitTransform.IsChildOf(textKeyboardCanvas.transform)))
    {
        return IsTextKeyboardVisible();
    }

    return false;
}

/// <summary>
/// Matches by identity only. GetComponentInParent returns the nearest Canvas, so a rect under a
/// nested sub-canvas that is not one of these fields gets false here and counts as untouchable.
/// </summary>
private bool IsVisibleMenuCanvas(Canvas canvas)
{
    if (canvas == null)
    {
        return false;
    }

    if (canvas == featureMenuCanvas)
    {
        return IsFeatureMenuVisible();
    }

    if (canvas == shapeSelectorCanvas)
    {
        return IsShapeSelectorVisible();
    }

    if (canvas == shapeAutomationCanvas)
    {
        return IsShapeAutomationPanelVisible();
    }

    if (canvas == mathLabCanvas)
    {
        return IsMathLabVisible();
    }

    if (canvas == systemCanvas)
    {
        return IsSystemVisible();
    }

    if (canvas == coursePresetCanvas)
    {
        return IsCourseMenuVisible();
    }

    if (canvas == utilityCanvas)
    {
        return IsUtilityVisible();
    }

    if (canvas == ambientCanvas)
    {
        return IsAmbientCardVisible();
    }

    return canvas == textKeyboardCanvas && IsTextKeyboardVisible();
}

/// <summary>
/// A hit is actionable when TryBuildMenuHit filled any of its component references.
/// </summary>
private static bool IsActionableMenuHit(MenuHit hit)
{
    return hit.target != null ||
           hit.selectable != null ||
           hit.scrollRect != null ||
           hit.slider != null ||
           hit.scrollbar != null ||
           hit.colorWheel != null ||
           hit.automationPanel != null ||
           hit.automationResizeHandle != null ||
           hit.automationCurveEditor != null;
}

/// <summary>
/// Hits within 0.085 units of the nearer one count as the same depth and are ranked by priority
/// first. Example: a slider at 1.05 (priority 95) against a button at 1.00 (priority 80). Both lie
/// within 1.085, so the slider wins. At 1.10 the slider is outside the band, distance decides, and
/// the button stays. Equal priorities, or a hit outside the band, fall back to the strictly nearer
/// hit, so an exact tie keeps the current one.
/// </summary>
private static bool IsBetterActionableMenuHit(MenuHit candidate, MenuHit current)
{
    if (!candidate.valid)
    {
        return false;
    }

    if (!current.valid)
    {
        return true;
    }

    const float sameDepthTolerance = 0.085f;
    float nearestDistance = Mathf.Min(candidate.distance, current.distance);
    bool candidateShallow = candidate.distance <= nearestDistance + sameDepthTolerance;
    bool currentShallow = current.distance <= nearestDistance + sameDepthTolerance;

    if (candidateShallow && currentShallow)
    {
        int candidatePriority = ResolveMenuHitPriority(candidate);
        int currentPriority = ResolveMenuHitPriority(current);

        if (candidatePriority != currentPriority)
        {
            return candidatePriority > currentPriority;
        }
    }

    return candidate.distance < current.distance;
}

/// <summary>
/// A color wheel ranks above curve editors and resize handles. Those rank above sliders and
/// scrollbars, which rank above buttons and other selectables. Scroll areas and automation panels
/// come last, followed by anything else.
/// </summary>
private static int ResolveMenuHitPriority(MenuHit hit)
{
    if (!hit.valid)
    {
        return -1;
    }

    if (hit.colorWheel != null)
    {
        return 100;
    }

    if (hit.automationCurveEditor != null ||
        hit.automationResizeHandle != null)
    {
        return 98;
    }

    if (hit.slider != null || hit.scrollbar != null)
    {
        return 95;
    }

    if (hit.target != null || hit.selectable != null)
    {
        return 80;
    }

    if (hit.scrollRect != null)
    {
        return 40;
    }

    if (hit.automationPanel != null)
    {
        return 35;
    }

    return 10;
}

private bool IsColliderInsideVisibleScrollViewport(Collider collider)
{
    if (collider == null)
    {
        return true;
    }

    return IsRectInsideVisibleScrollViewport(collider.GetComponent<RectTransform>());
}

/// <summary>
/// Returns false only for a rect inside the content of its nearest ScrollRect whose bounds, in
/// viewport space, miss the viewport rect by more than 4 units on some axis. Any overlap counts, so
/// a partly clipped item stays hittable. An outer, enclosing ScrollRect is not checked.
/// </summary>
private bool IsRectInsideVisibleScrollViewport(RectTransform hitRect)
{
    if (hitRect == null)
    {
        return true;
    }

    ScrollRect scrollRect = hitRect.GetComponentInParent<ScrollRect>();
    if (scrollRect == null || scrollRect.viewport == null || scrollRect.content == null)
    {
        return true;
    }

    if (hitRect == scrollRect.viewport || hitRect == scrollRect.GetComponent<RectTransform>())
    {
        return true;
    }

    if (!hitRect.IsChildOf(scrollRect.content))
    {
        return true;
    }

    // Bounds are computed in the viewport's local space, so they compare directly with
    // viewport.rect whatever the scroll offset or scale.
    Bounds viewportBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scrollRect.viewport, hitRect);
    Rect viewportRect = scrollRect.viewport.rect;
    const float viewportTolerance = 4f;

    return viewportBounds.max.x >= viewportRect.xMin - viewportTolerance &&
           viewportBounds.min.x <= viewportRect.xMax + viewportTolerance &&
           viewportBounds.max.y >= viewportRect.yMin - viewportTolerance &&
           viewportBounds.min.y <= viewportRect.yMax + viewportTolerance;
}

/// <summary>
/// True for the bridge root and its descendants, but only while the bridge is shown.
/// </summary>
private bool IsPanelGrabBridgeCollider(Collider collider)
{
    return showPanelGrabBridge &&
           panelGrabBridgeRoot != null &&
           collider != null &&
           (collider.transform == panelGrabBridgeRoot || collider.transform.IsChildOf(panelGrabBridgeRoot));
}
}
