/*
 * Turns a physics raycast hit against the world-space menu into a MenuHit that names the control
 * under the ray, then uses that hit for hover, focus, activation, text entry and drag start.
 * TryBuildMenuHit resolves a selectable target from the exact hit point and collects sliders,
 * scrollbars, colour wheels and automation-panel parts, dropping any that are not interactable.
 * UpdatePointerHoverInternal compares the new target with the pointer's stored hover target, so
 * that pointer exit and enter events fire only on a change. Text entry keeps shared state: the
 * active input field, its original value and the touch keyboard. Each new entry first ends the
 * previous one with commit, and the custom VR keyboard is tried before the system touch keyboard.
 * BeginDrag and TryBeginControlDrag record per-drag state, either for moving the whole panel or
 * for dragging a single control.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using TouchScreenKeyboard = UnityEngine.TouchScreenKeyboard;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Returns false when the collider resolves to nothing the menu can act on. Target precedence
    /// is: a selectable found at the exact hit point, then the collider's own parent selectable,
    /// then a lookup under the grab bridge.
    /// </summary>
    private bool TryBuildMenuHit(Transform rayOrigin, RaycastHit raycastHit, out MenuHit hit)
    {
        // Assigning default first means every early false return leaves hit.valid false.
        hit = default;
        Collider collider = raycastHit.collider;
        if (collider == null)
        {
            return false;
        }

        GameObject target = ResolveTarget(collider);
        // A single large collider can cover several buttons, so the world point picks the one
        // actually under the ray and overrides the parent-chain result.
        GameObject childScopedSelectableTarget = ResolveChildSelectableTargetAtWorldPoint(collider, raycastHit.point);
        if (childScopedSelectableTarget != null)
        {
            target = childScopedSelectableTarget;
        }
        else if (target == null && IsPanelGrabBridgeCollider(collider))
        {
            // This runs only when neither lookup found a target. A bare grab-bridge collider then
            // searches the bridge root's children, using wider padding.
            target = ResolvePanelGrabBridgeChildTarget(raycastHit.point);
        }
        Selectable selectable = target != null ? target.GetComponent<Selectable>() : null;
        // Each control type is found by walking up from the collider first. The resolved target
        // itself is the fallback, and a hit proxy's target is used when the collider sits on a
        // separate hit surface.
        ScrollRect scrollRect = collider.GetComponentInParent<ScrollRect>();
        Slider slider = collider.GetComponentInParent<Slider>();
        if (slider == null && target != null)
        {
            slider = target.GetComponent<Slider>();
        }
        VrSliderHitProxy sliderHitProxy = collider.GetComponentInParent<VrSliderHitProxy>();
        if (slider == null && sliderHitProxy != null)
        {
            slider = sliderHitProxy.target;
        }
        Scrollbar scrollbar = collider.GetComponentInParent<Scrollbar>();
        if (scrollbar == null && target != null)
        {
            scrollbar = target.GetComponent<Scrollbar>();
        }
        // A slider or scrollbar that is not interactable is discarded so that it cannot start a
        // drag. The hit can still be valid through its target or scroll rect.
        if (slider != null && !slider.interactable)
        {
            slider = null;
        }
        if (scrollbar != null && !scrollbar.interactable)
        {
            scrollbar = null;
        }
        VrColorWheelControl colorWheel = collider.GetComponentInParent<VrColorWheelControl>();
        if (colorWheel == null && target != null)
        {
            colorWheel = target.GetComponent<VrColorWheelControl>();
        }
        VrColorWheelHitProxy colorWheelHitProxy = collider.GetComponentInParent<VrColorWheelHitProxy>();
        if (colorWheel == null && colorWheelHitProxy != null)
        {
            colorWheel = colorWheelHitProxy.target;
        }
        if (colorWheel != null && !colorWheel.interactable)
        {
            colorWheel = null;
        }
        // The colour wheel counts only when the point passes ContainsWorldPointInWheel. A hit
        // elsewhere on its collider does not grab the wheel.
        if (colorWheel != null && !colorWheel.ContainsWorldPointInWheel(raycastHit.point))
        {
            colorWheel = null;
        }
        ShapeAutomationPanelResizeHandle automationResizeHandle = collider.GetComponentInParent<ShapeAutomationPanelResizeHandle>();
        ShapeAutomationCurveEditorView automationCurveEditor = collider.GetComponentInParent<ShapeAutomationCurveEditorView>();
        ShapeAutomationPanelController automationPanel = collider.GetComponentInParent<ShapeAutomationPanelController>();
        // Only one automation part stays non-null, in this priority: resize handle, then curve
        // editor, then panel. This lets TryBeginControlDrag route to exactly one drag.
        if (automationResizeHandle != null)
        {
            automationCurveEditor = null;
            automationPanel = null;
        }
        else if (automationCurveEditor != null)
        {
            automationPanel = null;
        }
        // A direct control wins over its enclosing ScrollRect, so dragging moves the control
        // instead of scrolling the view.
        if (slider != null || scrollbar != null || colorWheel != null)
        {
            scrollRect = null;
        }

        Canvas canvas = collider.GetComponentInParent<Canvas>();
        // The bridge surface counts only when nothing else resolved, so grabbing empty bridge
        // space still yields a valid hit.
        bool isPanelGrabBridgeSurface = IsPanelGrabBridgeCollider(collider) &&
                                        target == null &&
                                        scrollRect == null &&
                                        slider == null &&
                                        scrollbar == null &&
                                        colorWheel == null;
        // An automation part or the bridge surface alone is enough to make the hit valid, even
        // with no target.
        if (target == null && scrollRect == null && slider == null && scrollbar == null && colorWheel == null &&
            automationPanel == null && automationResizeHandle == null && automationCurveEditor == null && !isPanelGrabBridgeSurface)
        {
            return false;
        }

        hit.valid = true;
        hit.collider = collider;
        // Precedence is colour wheel, then target, then slider, then scrollbar. The result is null
        // when the hit is valid only through a scroll rect, an automation part or the bridge
        // surface.
        hit.target = colorWheel != null
            ? colorWheel.gameObject
            : (target != null
            ? target
            : (slider != null ? slider.gameObject : (scrollbar != null ? scrollbar.gameObject : null)));
        hit.selectable = selectable;
        hit.scrollRect = scrollRect;
        hit.slider = slider;
        hit.scrollbar = scrollbar;
        hit.colorWheel = colorWheel;
        hit.automationPanel = automationPanel;
        hit.automationResizeHandle = automationResizeHandle;
        hit.automationCurveEditor = automationCurveEditor;
        hit.canvas = canvas;
        hit.distance = raycastHit.distance;
        // surfaceDistance later sets the captured ray end point and the starting panel drag
        // distance.
        hit.surfaceDistance = ResolveMenuSurfaceDistance(rayOrigin, canvas, raycastHit.distance);
        hit.point = raycastHit.point;
        return true;
    }

    /// <summary>
    /// Null-safe overload that forwards the collider's GameObject.
    /// </summary>
    private GameObject ResolveTarget(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }

        return ResolveTarget(collider.gameObject);
    }

    /// <summary>
    /// The nearest Selectable in the parent chain wins when it is eligible. TMP_InputField and
    /// InputField are themselves Selectables, so the later checks only matter when that nearest
    /// Selectable is ineligible; they let an eligible input field higher up still be returned.
    /// </summary>
    private GameObject ResolveTarget(GameObject hitObject)
    {
        if (hitObject == null)
        {
            return null;
        }

        Selectable selectable = hitObject.GetComponentInParent<Selectable>();
        if (IsSelectableHitEligible(selectable))
        {
            return selectable.gameObject;
        }

        TMP_InputField tmpInputField = hitObject.GetComponentInParent<TMP_InputField>();
        if (tmpInputField != null && IsSelectableHitEligible(tmpInputField))
        {
            return tmpInputField.gameObject;
        }

        InputField legacyInputField = hitObject.GetComponentInParent<InputField>();
        if (legacyInputField != null && IsSelectableHitEligible(legacyInputField))
        {
            return legacyInputField.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Searches under the collider's own transform first and widens to the whole enclosing canvas
    /// only when that finds nothing.
    /// </summary>
    private GameObject ResolveChildSelectableTargetAtWorldPoint(Collider collider, Vector3 worldPoint)
    {
        if (collider == null)
        {
            return null;
        }

        Transform scopeRoot = collider.transform;
        GameObject localChildTarget = ResolveBestSelectableAtWorldPoint(scopeRoot, worldPoint);
        if (localChildTarget != null)
        {
            return localChildTarget;
        }

        Canvas hitCanvas = collider.GetComponentInParent<Canvas>();
        if (hitCanvas == null)
        {
            return null;
        }

        return ResolveBestSelectableAtWorldPoint(hitCanvas.transform, worldPoint);
    }

    /// <summary>
    /// Prefers the deepest candidate below the scope, then the smallest rect area. For example, a
    /// button at depth 3 loses to a toggle at depth 4. Between two depth-3 candidates of 100x40
    /// (area 4000) and 20x20 (area 400), the 400 one wins.
    /// </summary>
    private GameObject ResolveBestSelectableAtWorldPoint(Transform scope, Vector3 worldPoint)
    {
        if (scope == null)
        {
            return null;
        }

        // Passing false skips inactive children.
        Selectable[] selectables = scope.GetComponentsInChildren<Selectable>(false);
        Selectable best = null;
        // The infinite area and depth -1 guarantee that the first eligible candidate is taken.
        float bestArea = float.PositiveInfinity;
        int bestDepth = -1;

        for (int i = 0; i < selectables.Length; i++)
        {
            Selectable candidate = selectables[i];
            if (!IsSelectableHitEligible(candidate))
            {
                continue;
            }

            RectTransform candidateRect = candidate.transform as RectTransform;
            // The 4-unit padding is in the rect's local units, so a point just past an edge still
            // selects the control.
            if (!RectContainsWorldPoint(candidateRect, worldPoint, 4f))
            {
                continue;
            }
            // Candidates scrolled outside their visible viewport are skipped, even when the point
            // lies inside their rect.
            if (!IsRectInsideVisibleScrollViewport(candidateRect))
            {
                continue;
            }

            // Abs keeps a negative width or height from producing an area that always wins.
            float area = Mathf.Abs(candidateRect.rect.width * candidateRect.rect.height);
            int depth = ResolveTransformDepth(scope, candidate.transform);
            if (best == null || depth > bestDepth || (depth == bestDepth && area < bestArea))
            {
                best = candidate;
                bestDepth = depth;
                bestArea = area;
            }
        }

        return best != null ? best.gameObject : null;
    }

    /// <summary>
    /// Eligible means active in the hierarchy, interactable, passing
    /// IsTransformActiveAndRaycastable, and under a canvas that IsVisibleMenuCanvas accepts. A
    /// selectable with no parent canvas is rejected.
    /// </summary>
    private bool IsSelectableHitEligible(Selectable selectable)
    {
        if (selectable == null || !selectable.gameObject.activeInHierarchy || !selectable.IsInteractable())
        {
            return false;
        }

        if (!IsTransformActiveAndRaycastable(selectable.transform))
        {
            return false;
        }

        Canvas selectableCanvas = selectable.GetComponentInParent<Canvas>();
        return selectableCanvas != null && IsVisibleMenuCanvas(selectableCanvas);
    }

    /// <summary>
    /// Maps the world point into the rect's local space and grows every side by padding. For
    /// example, a 100-wide rect with a centred pivot spans x -50..50, and with padding 4 it spans
    /// -54..54, so local x 52 passes. Local z is ignored, so points in front of or behind the plane
    /// still count.
    /// </summary>
    private static bool RectContainsWorldPoint(RectTransform rect, Vector3 worldPoint, float padding)
    {
        if (rect == null)
        {
            return false;
        }

        Vector3 localPoint = rect.InverseTransformPoint(worldPoint);
        Rect bounds = rect.rect;
        bounds.xMin -= padding;
        bounds.xMax += padding;
        bounds.yMin -= padding;
        bounds.yMax += padding;
        return bounds.Contains(new Vector2(localPoint.x, localPoint.y));
    }

    /// <summary>
    /// Counts parent steps from child up to root, so child == root gives 0. If root is not an
    /// ancestor, the count runs to the top of the hierarchy.
    /// </summary>
    private static int ResolveTransformDepth(Transform root, Transform child)
    {
        int depth = 0;
        for (Transform current = child; current != null && current != root; current = current.parent)
        {
            depth++;
        }

        return depth;
    }

    /// <summary>
    /// Unlike ResolveBestSelectableAtWorldPoint, this returns the first eligible match in
    /// GetComponentsInChildren order rather than the deepest. It uses 12 units of padding.
    /// </summary>
    private GameObject ResolvePanelGrabBridgeChildTarget(Vector3 worldPoint)
    {
        if (panelGrabBridgeRoot == null)
        {
            return null;
        }

        Selectable[] selectables = panelGrabBridgeRoot.GetComponentsInChildren<Selectable>(false);
        for (int i = 0; i < selectables.Length; i++)
        {
            Selectable candidate = selectables[i];
            if (!IsSelectableHitEligible(candidate))
            {
                continue;
            }

            RectTransform candidateRect = candidate.transform as RectTransform;
            if (candidateRect == null)
            {
                continue;
            }

            if (!RectContainsWorldPoint(candidateRect, worldPoint, 12f))
            {
                continue;
            }

            return candidate.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Hover update that also sends pointer enter and exit events.
    /// </summary>
    private void UpdatePointerHover(PointerState pointer, MenuHit hit)
    {
        UpdatePointerHoverInternal(pointer, hit, true);
    }

    /// <summary>
    /// Events and the hover pulse happen only when the target changes. The remaining hover fields,
    /// focus and ray capture are refreshed on every call.
    /// </summary>
    private void UpdatePointerHoverInternal(PointerState pointer, MenuHit hit, bool sendPointerEvents)
    {
        GameObject nextTarget = hit.valid ? hit.target : null;
        if (pointer.hoveredTarget != nextTarget)
        {
            if (sendPointerEvents)
            {
                // Exit is sent before hoveredTarget is replaced so the old object receives it.
                SendPointerExit(pointer.hoveredTarget, pointer);
            }

            pointer.hoveredTarget = nextTarget;

            if (sendPointerEvents)
            {
                SendPointerEnter(pointer.hoveredTarget, pointer);
            }

            // The pulse fires only when moving onto a non-null target; leaving a control gives no
            // pulse.
            if (nextTarget != null)
            {
                PulsePointer(pointer, hoverPulseAmplitudeScale, hoverPulseDurationScale);
            }
        }

        pointer.hoveredCollider = hit.valid ? hit.collider : null;
        pointer.hoveredScrollRect = hit.valid ? hit.scrollRect : null;
        pointer.hoveredSlider = hit.valid ? hit.slider : null;
        pointer.hoveredScrollbar = hit.valid ? hit.scrollbar : null;
        pointer.hoveredColorWheel = hit.valid ? hit.colorWheel : null;
        // Any valid hit captures the scene, including hits with no target, such as a scroll area
        // or the grab bridge.
        pointer.hoverCapturesScene = hit.valid;
        if (nextTarget != null)
        {
            // Focus follows hover and is cleared as soon as the ray leaves every target.
            SetFocusedTarget(pointer, nextTarget, hit.selectable, hit.scrollRect, hit.canvas, false);
        }
        else
        {
            ClearFocus(pointer);
        }

        // The captured end point lies along the ray's forward axis at the surface distance. It is
        // zero when the hit is invalid or the pointer has no ray origin.
        Vector3 capturedEndPoint = hit.valid && pointer.rayOrigin != null
            ? pointer.rayOrigin.position + pointer.rayOrigin.forward * hit.surfaceDistance
            : Vector3.zero;
        SetPointerRayCaptureState(pointer.node, hit.valid, hit.valid ? hit.surfaceDistance : 0f, capturedEndPoint);
    }

    /// <summary>
    /// Each pointer lazily creates one PointerEventData, marked as the left button, and reuses it
    /// for later events.
    /// </summary>
    private void SendPointerEnter(GameObject target, PointerState pointer)
    {
        if (target == null || eventSystem == null)
        {
            return;
        }

        if (pointer.pointerEventData == null)
        {
            pointer.pointerEventData = new PointerEventData(eventSystem)
            {
                button = PointerEventData.InputButton.Left
            };
        }

        ExecuteEvents.Execute(target, pointer.pointerEventData, ExecuteEvents.pointerEnterHandler);
    }

    private void SendPointerExit(GameObject target, PointerState pointer)
    {
        // Without event data no enter was ever sent, so the exit is skipped.
        if (target == null || eventSystem == null || pointer.pointerEventData == null)
        {
            return;
        }

        ExecuteEvents.Execute(target, pointer.pointerEventData, ExecuteEvents.pointerExitHandler);
    }

    /// <summary>
    /// The focused target wins over the hovered one. Buttons and toggles get a click and a pulse,
    /// and input fields start text entry, which pulses on its own. Only components on the target
    /// itself are checked, not its children.
    /// </summary>
    private void ActivateFocusedTarget(PointerState pointer)
    {
        GameObject target = pointer.focusedTarget != null ? pointer.focusedTarget : pointer.hoveredTarget;
        if (target == null)
        {
            return;
        }

        if (target.GetComponent<Button>() != null)
        {
            DispatchPointerClick(target, pointer);
            PulsePointer(pointer, submitPulseAmplitudeScale, submitPulseDurationScale);
            return;
        }

        if (target.GetComponent<Toggle>() != null)
        {
            DispatchPointerClick(target, pointer);
            PulsePointer(pointer, submitPulseAmplitudeScale, submitPulseDurationScale);
            return;
        }

        TMP_InputField tmpInput = target.GetComponent<TMP_InputField>();
        if (tmpInput != null)
        {
            BeginTextEntry(tmpInput, pointer);
            return;
        }

        InputField legacyInput = target.GetComponent<InputField>();
        if (legacyInput != null)
        {
            BeginTextEntry(legacyInput, pointer);
        }
    }

    /// <summary>
    /// Ending the previous entry with commit keeps its edit when switching fields. The original
    /// text is stored so that a cancel can restore it.
    /// </summary>
    private void BeginTextEntry(TMP_InputField input, PointerState pointer)
    {
        if (input == null)
        {
            return;
        }

        EndActiveTextEntry(commit: true);

        activeTmpInputField = input;
        activeLegacyInputField = null;
        activeTextEntryOriginalValue = input.text ?? string.Empty;
        if (eventSystem != null)
        {
            eventSystem.SetSelectedGameObject(input.gameObject);
        }

        input.Select();
        input.ActivateInputField();
        // The system touch keyboard opens only when the custom VR keyboard is disabled.
        if (!OpenCustomVrTextKeyboard(input, ResolvePlaceholderText(input.placeholder)))
        {
            OpenTouchKeyboard(activeTextEntryOriginalValue, ResolvePlaceholderText(input.placeholder));
        }
        PulsePointer(pointer, submitPulseAmplitudeScale, submitPulseDurationScale);
    }

    /// <summary>
    /// Entry point for input fields outside the menu, with no pointer and so no pulse. Returns true
    /// when the custom keyboard opened or a touch keyboard exists. When both keyboards are disabled
    /// it returns before touching the current entry.
    /// </summary>
    public bool TryOpenTextKeyboardForExternalInput(TMP_InputField input)
    {
        if (input == null || (!enableVrCustomTextKeyboard && !enableVrTouchKeyboard))
        {
            return false;
        }

        EndActiveTextEntry(commit: true);

        activeTmpInputField = input;
        activeLegacyInputField = null;
        activeTextEntryOriginalValue = input.text ?? string.Empty;
        if (eventSystem != null)
        {
            eventSystem.SetSelectedGameObject(input.gameObject);
        }

        input.Select();
        input.ActivateInputField();
        if (OpenCustomVrTextKeyboard(input, ResolvePlaceholderText(input.placeholder)))
        {
            return true;
        }

        OpenTouchKeyboard(activeTextEntryOriginalValue, ResolvePlaceholderText(input.placeholder));
        return activeTouchKeyboard != null;
    }

    /// <summary>
    /// Same flow as the TMP overload, but for a legacy InputField.
    /// </summary>
    private void BeginTextEntry(InputField input, PointerState pointer)
    {
        if (input == null)
        {
            return;
        }

        EndActiveTextEntry(commit: true);

        activeTmpInputField = null;
        activeLegacyInputField = input;
        activeTextEntryOriginalValue = input.text ?? string.Empty;
        if (eventSystem != null)
        {
            eventSystem.SetSelectedGameObject(input.gameObject);
        }

        input.Select();
        input.ActivateInputField();
        if (!OpenCustomVrTextKeyboard(input, ResolvePlaceholderText(input.placeholder)))
        {
            OpenTouchKeyboard(activeTextEntryOriginalValue, ResolvePlaceholderText(input.placeholder));
        }
        PulsePointer(pointer, submitPulseAmplitudeScale, submitPulseDurationScale);
    }

    /// <summary>
    /// Returns true whenever the custom keyboard is enabled and the input is non-null. The keyboard
    /// reports closing through OnCustomVrTextKeyboardClosed. The panel root is activated and a
    /// geometry refresh is scheduled so the layout includes the keyboard.
    /// </summary>
    private bool OpenCustomVrTextKeyboard(TMP_InputField input, string placeholderText)
    {
        if (!enableVrCustomTextKeyboard || input == null)
        {
            return false;
        }

        EnsureTextKeyboardCanvas();
        ConfigureCanvasForWorldSpace(
            textKeyboardCanvas,
            textKeyboardCanvasPixelSize,
            textKeyboardCanvasLocalOffset,
            190);
        SetTextKeyboardVisible(true);
        textKeyboardController.Show(input, placeholderText, OnCustomVrTextKeyboardClosed);
        if (panelRoot != null)
        {
            panelRoot.gameObject.SetActive(true);
        }
        ScheduleDeferredMenuGeometryRefresh(true, 0f);
        return true;
    }

    /// <summary>
    /// Legacy InputField twin of the TMP overload, with identical canvas setup and callback.
    /// </summary>
    private bool OpenCustomVrTextKeyboard(InputField input, string placeholderText)
    {
        if (!enableVrCustomTextKeyboard || input == null)
        {
            return false;
        }

        EnsureTextKeyboardCanvas();
        ConfigureCanvasForWorldSpace(
            textKeyboardCanvas,
            textKeyboardCanvasPixelSize,
            textKeyboardCanvasLocalOffset,
            190);
        SetTextKeyboardVisible(true);
        textKeyboardController.Show(input, placeholderText, OnCustomVrTextKeyboardClosed);
        if (panelRoot != null)
        {
            panelRoot.gameObject.SetActive(true);
        }
        ScheduleDeferredMenuGeometryRefresh(true, 0f);
        return true;
    }

    /// <summary>
    /// Ends the entry with the keyboard's commit flag, then recomputes menu visibility.
    /// </summary>
    private void OnCustomVrTextKeyboardClosed(bool commit)
    {
        EndActiveTextEntry(commit);
        UpdateVisibilityState();
    }

    /// <summary>
    /// Hiding uses CanvasGroup alpha, interactable and blocksRaycasts, so the keyboard object stays
    /// active. Both pointers' state on the keyboard canvas is cleared so that no stale hover or
    /// focus survives the hide.
    /// </summary>
    private void SetTextKeyboardVisible(bool visible)
    {
        if (textKeyboardGroup == null)
        {
            return;
        }

        textKeyboardGroup.alpha = visible ? 1f : 0f;
        textKeyboardGroup.interactable = visible;
        textKeyboardGroup.blocksRaycasts = visible;
        if (!visible)
        {
            ClearPointerStateForCanvas(leftPointer, textKeyboardCanvas);
            ClearPointerStateForCanvas(rightPointer, textKeyboardCanvas);
        }
    }

    private void OpenTouchKeyboard(string startingText, string placeholderText)
    {
        // Cleared first, so it stays null when the touch keyboard is disabled or unsupported.
        // UpdateActiveTextEntry treats null as custom-keyboard mode.
        activeTouchKeyboard = null;
        if (!enableVrTouchKeyboard || !TouchScreenKeyboard.isSupported)
        {
            return;
        }

        activeTouchKeyboard = TouchScreenKeyboard.Open(
            startingText ?? string.Empty,
            TouchScreenKeyboardType.Default,
            autocorrection: false,
            multiline: false,
            secure: false,
            alert: false,
            textPlaceholder: placeholderText ?? string.Empty);
    }

    /// <summary>
    /// TMP placeholder text is checked before legacy Text. "Type..." is returned when there is no
    /// placeholder or its text is blank.
    /// </summary>
    private static string ResolvePlaceholderText(Graphic placeholderGraphic)
    {
        if (placeholderGraphic == null)
        {
            return "Type...";
        }

        TMP_Text tmpPlaceholder = placeholderGraphic.GetComponent<TMP_Text>();
        if (tmpPlaceholder != null && !string.IsNullOrWhiteSpace(tmpPlaceholder.text))
        {
            return tmpPlaceholder.text;
        }

        Text legacyPlaceholder = placeholderGraphic.GetComponent<Text>();
        if (legacyPlaceholder != null && !string.IsNullOrWhiteSpace(legacyPlaceholder.text))
        {
            return legacyPlaceholder.text;
        }

        return "Type...";
    }

    /// <summary>
    /// Without a touch keyboard, this only ends the entry when the input field becomes inactive in
    /// the hierarchy. With one, it mirrors the keyboard text into the field on each call: Done and
    /// LostFocus commit, and Canceled restores the original.
    /// </summary>
    private void UpdateActiveTextEntry()
    {
        if (activeTmpInputField == null && activeLegacyInputField == null)
        {
            return;
        }

        if (activeTouchKeyboard == null)
        {
            if ((activeTmpInputField != null && !activeTmpInputField.gameObject.activeInHierarchy) ||
                (activeLegacyInputField != null && !activeLegacyInputField.gameObject.activeInHierarchy))
            {
                EndActiveTextEntry(commit: true);
            }

            return;
        }

        ApplyActiveTextValue(activeTouchKeyboard.text ?? string.Empty);

        switch (activeTouchKeyboard.status)
        {
            case TouchScreenKeyboard.Status.Done:
            case TouchScreenKeyboard.Status.LostFocus:
                EndActiveTextEntry(commit: true);
                break;
            case TouchScreenKeyboard.Status.Canceled:
                EndActiveTextEntry(commit: false);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// SetTextWithoutNotify updates the text without raising onValueChanged during typing. The TMP
    /// field additionally needs ForceLabelUpdate to redraw.
    /// </summary>
    private void ApplyActiveTextValue(string value)
    {
        if (activeTmpInputField != null)
        {
            activeTmpInputField.SetTextWithoutNotify(value);
            activeTmpInputField.ForceLabelUpdate();
        }

        if (activeLegacyInputField != null)
        {
            activeLegacyInputField.SetTextWithoutNotify(value);
        }
    }

    /// <summary>
    /// Even with no active field, it still hides the custom keyboard and resets its state. On
    /// commit the touch keyboard's text is applied. In custom-keyboard mode finalValue is null, so
    /// the field keeps the text already in it. On cancel the original value is restored.
    /// </summary>
    private void EndActiveTextEntry(bool commit)
    {
        if (activeTmpInputField == null && activeLegacyInputField == null)
        {
            activeTouchKeyboard = null;
            if (textKeyboardController != null)
            {
                textKeyboardController.Hide();
            }
            SetTextKeyboardVisible(false);
            activeTextEntryOriginalValue = string.Empty;
            return;
        }

        string finalValue = activeTouchKeyboard != null ? activeTouchKeyboard.text : null;
        if (!commit)
        {
            finalValue = activeTextEntryOriginalValue;
        }

        if (finalValue != null)
        {
            ApplyActiveTextValue(finalValue);
        }

        if (activeTmpInputField != null)
        {
            activeTmpInputField.DeactivateInputField(false);
        }

        if (activeLegacyInputField != null)
        {
            activeLegacyInputField.DeactivateInputField();
        }

        if (textKeyboardController != null)
        {
            textKeyboardController.Hide();
        }

        SetTextKeyboardVisible(false);
        activeTouchKeyboard = null;
        activeTmpInputField = null;
        activeLegacyInputField = null;
        activeTextEntryOriginalValue = string.Empty;
        // Field references are cleared only after deactivation, so the deactivate calls still
        // reach the right inputs.
        ScheduleDeferredMenuGeometryRefresh(true, 0f);
    }

    /// <summary>
    /// Requires the panel root, a ray origin and a valid hit. The grab point is stored in
    /// panel-root local space so later movement can keep it under the ray.
    /// </summary>
    private void BeginDrag(PointerState pointer, MenuHit hit)
    {
        if (panelRoot == null || pointer.rayOrigin == null || !hit.valid)
        {
            return;
        }

        dragState.pointer = pointer;
        // A non-positive surface distance falls back to the raw ray distance.
        float resolvedDistance = hit.surfaceDistance > 0f ? hit.surfaceDistance : hit.distance;
        // For example, with min 0.3 and max 2, a 0.05 hit clamps to 0.3. If max is below min, the
        // upper bound becomes min and the distance is fixed at min.
        dragState.rayDistance = Mathf.Clamp(
            resolvedDistance,
            Mathf.Max(0.08f, menuDragMinDistance),
            Mathf.Max(menuDragMinDistance, menuDragMaxDistance));
        dragState.initialRayDistance = dragState.rayDistance;
        dragState.startRayOriginPosition = pointer.rayOrigin.position;
        dragState.depthAxis = ResolveMenuDragDepthAxis(pointer.rayOrigin);
        dragState.rootOffset = Vector3.zero;
        // A zero hit point is treated as missing, and the point along the ray at the drag distance
        // is used instead.
        Vector3 grabPoint = hit.point != Vector3.zero
            ? hit.point
            : pointer.rayOrigin.position + pointer.rayOrigin.forward * dragState.rayDistance;
        dragState.localGrabPoint = panelRoot.InverseTransformPoint(grabPoint);
        PulsePointer(pointer, submitPulseAmplitudeScale * 0.7f, submitPulseDurationScale * 0.8f);
    }

    /// <summary>
    /// Uses the current hit if it is valid, otherwise a fresh FindBestMenuHitInternal raycast. If
    /// both are invalid, it returns the invalid current hit.
    /// </summary>
    private MenuHit ResolveDragStartHit(PointerState pointer, MenuHit currentHit)
    {
        if (currentHit.valid)
        {
            return currentHit;
        }

        if (pointer?.rayOrigin != null)
        {
            MenuHit freshHit = FindBestMenuHitInternal(pointer.rayOrigin, true);
            if (freshHit.valid)
            {
                return freshHit;
            }
        }

        return currentHit;
    }

    /// <summary>
    /// Routing order is resize handle, curve editor, a bare automation panel with no target,
    /// selectable or scroll rect, and then slider, scrollbar or colour wheel. Returns false when
    /// none of these apply.
    /// </summary>
    private bool TryBeginControlDrag(PointerState pointer, MenuHit hit)
    {
        if (pointer == null || !hit.valid)
        {
            return false;
        }

        if (hit.automationResizeHandle != null)
        {
            return TryBeginAutomationResizeDrag(pointer, hit);
        }

        if (hit.automationCurveEditor != null)
        {
            return TryBeginAutomationCurveDrag(pointer, hit);
        }

        if (hit.automationPanel != null && hit.target == null && hit.selectable == null && hit.scrollRect == null)
        {
            return TryBeginAutomationPanelDrag(pointer, hit);
        }

        Slider slider = hit.slider;
        Scrollbar scrollbar = hit.scrollbar;
        RectTransform controlRect = slider != null ? slider.GetComponent<RectTransform>()
            : scrollbar != null ? scrollbar.GetComponent<RectTransform>()
            : hit.colorWheel != null ? hit.colorWheel.GetComponent<RectTransform>()
            : null;
        if (controlRect == null)
        {
            return false;
        }

        pointer.draggedSlider = slider;
        pointer.draggedScrollbar = scrollbar;
        pointer.draggedColorWheel = hit.colorWheel;
        pointer.draggedControlRect = controlRect;
        // Applies the first drag step immediately. Its result only weakens the pulse when nothing
        // changed; the drag is still registered and true is returned.
        bool dragApplied = UpdateActiveControlDrag(pointer, hit);
        PulsePointer(pointer, dragApplied ? submitPulseAmplitudeScale : submitPulseAmplitudeScale * 0.7f, submitPulseDurationScale * 0.8f);
        return true;
    }
}
