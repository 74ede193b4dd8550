/*
 * Decides whether pointer or keyboard input currently belongs to the UI, so that other input
 * handling can stand down. Pointer checks look at an active slider capture first, then ask the
 * EventSystem directly, then raycast through it. As a last resort they scan every active
 * raycastable Graphic together with its CanvasGroup chain. Keyboard blocking combines a per-frame
 * consumed flag, slider capture, text field focus (including a field forced by callers), UI
 * selection and the pointer check. All state is static and shared across callers.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class UiPointerGuard
{
    /// <summary>
    /// Reused by every raycast instead of allocating a list per query; it is cleared before each
    /// use, so it only ever holds the latest call's hits.
    /// </summary>
    private static readonly List<RaycastResult> RaycastResults = new List<RaycastResult>(16);
    /// <summary>
    /// Field reported as focused even when the EventSystem selection is elsewhere; it stays set
    /// until a matching or argument-less clear.
    /// </summary>
    private static TMP_InputField forcedTextInputFocus;

    public static void ForceTextInputFocus(TMP_InputField input)
    {
        forcedTextInputFocus = input;
    }

    /// <summary>
    /// With no argument this clears unconditionally; with an argument it clears only if that same
    /// field holds the forced focus, so one field cannot drop another field's focus.
    /// </summary>
    public static void ClearForcedTextInputFocus(TMP_InputField input = null)
    {
        if (input == null || forcedTextInputFocus == input)
        {
            forcedTextInputFocus = null;
        }
    }

    public static bool IsPointerOverUi()
    {
        if (DesktopSliderInputSurface.HasActivePointerCapture)
        {
            return true;
        }

        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null)
        {
            return false;
        }

        if (eventSystem.IsPointerOverGameObject())
        {
            return true;
        }

        // Each touch is tested by its finger id, because the parameterless check above only covers
        // the mouse pointer.
        for (int i = 0; i < Input.touchCount; i++)
        {
            Touch touch = Input.GetTouch(i);
            if (eventSystem.IsPointerOverGameObject(touch.fingerId))
            {
                return true;
            }
        }

        // The costly scene-wide graphic fallback runs only while a mouse button is held or the
        // wheel moved. For example, a plain hover with no buttons pressed returns only the raycast
        // result.
        bool mousePresent = Input.GetMouseButton(0) ||
                            Input.GetMouseButton(1) ||
                            Input.GetMouseButton(2) ||
                            !Mathf.Approximately(Input.GetAxis("Mouse ScrollWheel"), 0f);

        return IsPointerOverUi(Input.mousePosition, eventSystem, mousePresent);
    }

    /// <summary>
    /// Callers passing an explicit position always get the graphic fallback.
    /// </summary>
    public static bool IsPointerOverUi(Vector2 pointer)
    {
        if (DesktopSliderInputSurface.HasActivePointerCapture)
        {
            return true;
        }

        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null)
        {
            return false;
        }

        return IsPointerOverUi(pointer, eventSystem, true);
    }

    public static bool IsUiSelectionActive()
    {
        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
        {
            return false;
        }

        GameObject selected = eventSystem.currentSelectedGameObject;
        if (!selected.activeInHierarchy)
        {
            return false;
        }

        // A selection counts only under a Canvas, and the RectTransform test lets any UI element
        // qualify even without a Selectable.
        return selected.GetComponentInParent<Canvas>() != null &&
               (selected.GetComponentInParent<Selectable>() != null ||
                selected.GetComponentInParent<DesktopSliderInputSurface>() != null ||
                selected.GetComponent<RectTransform>() != null);
    }

    public static bool IsUiBlockingKeyboardInput()
    {
        // The terms run cheapest first, and short-circuiting skips the raycast and possible scene
        // scan whenever an earlier term is true.
        return UiInputGate.WasConsumedThisFrame ||
               DesktopSliderInputSurface.HasActivePointerCapture ||
               IsTextInputFocused() ||
               IsUiSelectionActive() ||
               IsPointerOverUi();
    }

    public static bool IsTextInputFocused()
    {
        // A forced field must still pass the same active, interactable and, for TMP, not-read-only
        // checks.
        if (forcedTextInputFocus != null && IsTextInputObject(forcedTextInputFocus.gameObject))
        {
            return true;
        }

        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
        {
            return false;
        }

        return IsTextInputObject(eventSystem.currentSelectedGameObject);
    }

    private static bool IsTextInputObject(GameObject selected)
    {
        if (selected == null || !selected.activeInHierarchy)
        {
            return false;
        }

        // Inactive parents are searched too, so the field is found and then judged by its own
        // activeInHierarchy. The legacy InputField is consulted only when no TMP field is an
        // ancestor.
        TMP_InputField tmpInput = selected.GetComponentInParent<TMP_InputField>(true);
        if (tmpInput != null)
        {
            return tmpInput.gameObject.activeInHierarchy &&
                   tmpInput.interactable &&
                   !tmpInput.readOnly;
        }

        InputField legacyInput = selected.GetComponentInParent<InputField>(true);
        return legacyInput != null &&
               legacyInput.gameObject.activeInHierarchy &&
               legacyInput.interactable;
    }

    private static bool IsPointerOverUi(Vector2 pointer, EventSystem eventSystem, bool includeGraphicFallback)
    {
        // A NaN coordinate reports no UI instead of raycasting.
        if (float.IsNaN(pointer.x) || float.IsNaN(pointer.y))
        {
            return false;
        }

        PointerEventData pointerData = new PointerEventData(eventSystem)
        {
            position = pointer
        };

        RaycastResults.Clear();
        eventSystem.RaycastAll(pointerData, RaycastResults);
        if (RaycastResults.Count > 0)
        {
            return true;
        }

        return includeGraphicFallback && IsInsideRaycastableGraphic(pointer);
    }

    private static bool IsInsideRaycastableGraphic(Vector2 pointer)
    {
        // Every active Graphic in the scene is searched, unsorted, on each call, and the first one
        // that contains the point ends the search.
        Graphic[] graphics = Object.FindObjectsByType<Graphic>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < graphics.Length; i++)
        {
            Graphic graphic = graphics[i];
            if (graphic == null || !graphic.raycastTarget || !graphic.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (!GraphicAllowsRaycasts(graphic.transform))
            {
                continue;
            }

            Canvas canvas = graphic.canvas;
            if (canvas == null || !canvas.isActiveAndEnabled)
            {
                continue;
            }

            // Overlay canvases need a null camera for screen-point tests; other canvases use their
            // world camera, falling back to the main camera.
            Camera eventCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : canvas.worldCamera != null ? canvas.worldCamera : Camera.main;

            if (RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, pointer, eventCamera))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Climbs from the graphic to the root: any enabled group with blocksRaycasts off rejects it,
    /// while ignoreParentGroups stops the climb. For example, a child group with ignoreParentGroups
    /// on under a parent with blocksRaycasts off returns true.
    /// </summary>
    private static bool GraphicAllowsRaycasts(Transform transform)
    {
        Transform current = transform;
        while (current != null)
        {
            CanvasGroup[] groups = current.GetComponents<CanvasGroup>();
            for (int i = 0; i < groups.Length; i++)
            {
                CanvasGroup group = groups[i];
                if (group == null || !group.enabled)
                {
                    continue;
                }

                if (!group.blocksRaycasts)
                {
                    return false;
                }

                if (group.ignoreParentGroups)
                {
                    return true;
                }
            }

            current = current.parent;
        }

        return true;
    }
}
