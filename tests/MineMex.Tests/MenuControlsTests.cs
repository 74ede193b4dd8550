/*
 * Tests two menu controls by sending synthetic pointer events straight to their objects with
 * ExecuteEvents on a 1920x1080 screen. The first is a colour picker whose wheel maps a pointer's
 * angle to hue and its distance from the centre to saturation, while a slider sets brightness. The
 * second is a layout controller that splits the screen height between two stacked menu frames at a
 * draggable divider. Objects are wired while inactive and activated afterwards, so none of them
 * runs before its references are set. Because events skip raycasting, the wheel's raycast filter
 * is checked on its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

public class MenuControlsTests : SceneFixture
{
    private readonly GameObject canvas;
    /// <summary>
    /// Each PointerEventData built in the tests belongs to this event system.
    /// </summary>
    private readonly EventSystem eventSystem;

    public MenuControlsTests()
    {
        canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        eventSystem = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).GetComponent<EventSystem>();
    }

    // A rect anchored at its parent's top-left corner, placed by its centre.
    private static RectTransform NewUi(string name, Transform parent, Vector2 centre, Vector2 size, params Type[] components)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        // With both anchors at (0, 1), anchoredPosition is an offset from the parent's top-left
        // corner, so a negative y places the rect below the top.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = centre;
        rect.sizeDelta = size;
        foreach (Type type in components)
        {
            rect.gameObject.AddComponent(type);
        }
        return rect;
    }

    private static void AssertColor(Color expected, Color actual)
    {
        // Only RGB is compared, each within 1e-4; alpha is ignored.
        Assert.True(Mathf.Abs(expected.r - actual.r) < 1e-4f && Mathf.Abs(expected.g - actual.g) < 1e-4f && Mathf.Abs(expected.b - actual.b) < 1e-4f,
            $"expected {expected} but got {actual}");
    }

    [Fact]
    public void ColourWheelPointerReportsTheColourAtThatWheelPosition()
    {
        GameObject pickerObject = new GameObject("VertexColorPicker", typeof(RectTransform));
        pickerObject.SetActive(false);
        RectTransform pickerRect = pickerObject.GetComponent<RectTransform>();
        pickerRect.SetParent(canvas.transform, false);
        // Stretching the picker over the whole canvas puts its top-left corner at the screen's
        // top-left, so the wheel's centre lands at (150, 1080 - 150) in screen pixels.
        pickerRect.anchorMin = Vector2.zero;
        pickerRect.anchorMax = Vector2.one;
        pickerRect.sizeDelta = Vector2.zero;
        MenuColorPickerControl picker = pickerObject.AddComponent<MenuColorPickerControl>();
        RectTransform wheel = NewUi("Wheel", pickerRect, new Vector2(150f, -150f), new Vector2(200f, 200f), typeof(RawImage), typeof(MenuColorWheelPointerSurface));
        MenuColorWheelPointerSurface surface = wheel.GetComponent<MenuColorWheelPointerSurface>();
        surface.owner = picker;
        picker.wheelRect = wheel;
        picker.wheelImage = wheel.GetComponent<RawImage>();
        picker.brightnessSlider = NewUi("Brightness", pickerRect, new Vector2(150f, -280f), new Vector2(200f, 20f), typeof(Slider)).GetComponent<Slider>();
        picker.swatchImage = NewUi("Swatch", pickerRect, new Vector2(300f, -150f), new Vector2(40f, 40f), typeof(Image)).GetComponent<Image>();
        picker.hexReadout = NewUi("Hex", pickerRect, new Vector2(300f, -200f), new Vector2(120f, 30f), typeof(Text)).GetComponent<Text>();
        pickerObject.SetActive(true);
        List<Color> reported = new List<Color>();
        picker.onColorChanged.AddListener(reported.Add);

        // The wheel's centre is 150 px from the left and 150 px below the top of the 1920x1080 screen;
        // 80 px straight above it is hue 90 degrees at 80% saturation.
        Vector2 centre = new Vector2(150f, Screen.height - 150f);
        // The wheel is 200 px wide, so its radius is 100. A point 80 px straight up lies at 90
        // degrees, which is hue 0.25, and at saturation 80 / 100 = 0.8.
        PointerEventData press = new PointerEventData(eventSystem) { position = centre + new Vector2(0f, 80f) };
        ExecuteEvents.Execute(wheel.gameObject, press, ExecuteEvents.pointerDownHandler);

        Assert.Single(reported);
        AssertColor(Color.HSVToRGB(0.25f, 0.8f, 1f), reported[0]);
        AssertColor(reported[0], picker.swatchImage.color);
        // HSV(90 degrees, 0.8, 1) is RGB (0.6, 1, 0.2). Times 255 that is 153, 255 and 51, which
        // is #99FF33.
        Assert.Equal("#99FF33", picker.hexReadout.text);
        Assert.NotNull(picker.wheelImage.texture);

        // Moving the slider reports a new colour with brightness 0.5 and keeps the hue and
        // saturation from the wheel.
        picker.brightnessSlider.value = 0.5f;
        Assert.Equal(2, reported.Count);
        AssertColor(Color.HSVToRGB(0.25f, 0.8f, 0.5f), reported[1]);

        // (95, 95) is about 134 px from the centre, outside the 100 px radius. The raycast filter
        // refuses it, and a drag sent there directly reports nothing either.
        PointerEventData outside = new PointerEventData(eventSystem) { position = centre + new Vector2(95f, 95f) };
        Assert.False(surface.IsRaycastLocationValid(outside.position, null));
        ExecuteEvents.Execute(wheel.gameObject, outside, ExecuteEvents.dragHandler);
        Assert.Equal(2, reported.Count);

        // 50 px to the left is 180 degrees, which is hue 0.5, at saturation 50 / 100 = 0.5.
        // Brightness stays at the slider's 0.5.
        PointerEventData drag = new PointerEventData(eventSystem) { position = centre + new Vector2(-50f, 0f) };
        Assert.True(surface.IsRaycastLocationValid(drag.position, null));
        ExecuteEvents.Execute(wheel.gameObject, drag, ExecuteEvents.dragHandler);
        AssertColor(Color.HSVToRGB(0.5f, 0.5f, 0.5f), reported[2]);
    }

    [Fact]
    public void DraggingTheDividerMovesTheSplitBetweenTheStackedMenus()
    {
        canvas.SetActive(false);
        DesktopStackedMenuLayoutController layout = canvas.AddComponent<DesktopStackedMenuLayoutController>();
        RectTransform main = NewUi("MainMenuFrame", canvas.transform, Vector2.zero, new Vector2(540f, 100f));
        RectTransform edit = NewUi("EditObjectsFrame", canvas.transform, Vector2.zero, new Vector2(540f, 100f));
        RectTransform divider = NewUi("Divider", canvas.transform, Vector2.zero, new Vector2(540f, 12f), typeof(Image), typeof(DesktopStackedMenuDividerHandle));
        layout.mainMenuFrame = main;
        layout.editObjectsFrame = edit;
        layout.dividerHandle = divider;
        canvas.SetActive(true);

        // 1080 px less the bottom margin and gap leaves 1050 px, shared half and half.
        Assert.Equal(525f, edit.sizeDelta.y, 3);
        // The edit frame sits below the 525 px main frame plus the 12 px divider.
        Assert.Equal(-(525f + 12f), edit.anchoredPosition.y, 3);

        // Screen y grows upward, so dragging from y 540 to y 640 raises the divider by 100 px. The
        // edit frame grows to 625 and the main frame shrinks to 425.
        ExecuteEvents.Execute(divider.gameObject, new PointerEventData(eventSystem) { position = new Vector2(300f, 540f) }, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.Execute(divider.gameObject, new PointerEventData(eventSystem) { position = new Vector2(300f, 640f) }, ExecuteEvents.dragHandler);
        ExecuteEvents.Execute(divider.gameObject, new PointerEventData(eventSystem) { position = new Vector2(300f, 640f) }, ExecuteEvents.pointerUpHandler);

        Assert.Equal(625f, edit.sizeDelta.y, 3);
        Assert.Equal(425f, main.sizeDelta.y, 3);
        Assert.Equal(-(425f + 12f), edit.anchoredPosition.y, 3);
        Assert.Equal(-425f, divider.anchoredPosition.y, 3);

        // A smaller screen keeps the same share for the edit objects panel.
        Host.ScreenSize(1280, 720);
        Host.Step();
        Assert.Equal(690f * 625f / 1050f, edit.sizeDelta.y, 2);
        Assert.Equal(690f * 425f / 1050f, main.sizeDelta.y, 2);
    }
}
