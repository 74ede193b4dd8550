/*
 * Shows or hides a sidebar's CanvasGroup by setting alpha to 1 or 0 and switching interaction and
 * raycast blocking with it. Visibility is set from startVisible in Start, from a toggle key in
 * Update, or through SetVisible. The key is ignored while UiPointerGuard reports focused text
 * input. Each show re-applies the desktop menu width and the stacked layout from components on the
 * same GameObject, which are looked up lazily, then updates canvases.
 */
using UnityEngine;

public class SidebarVisibilityController : MonoBehaviour
{
    public CanvasGroup targetGroup;
    public KeyCode toggleKey = KeyCode.F2;
    public bool startVisible = true;

    private DesktopFeatureMenuScaler desktopMenuScaler;
    private DesktopStackedMenuLayoutController desktopStackedMenuLayout;

    public bool IsVisible { get; private set; }

    private void Awake()
    {
        ResolveDesktopLayoutControllers();
    }

    private void Start()
    {
        ApplyVisibility(startVisible);
    }

    private void Update()
    {
        // Prevents typing the toggle key into a text field from hiding the sidebar.
        if (UiPointerGuard.IsTextInputFocused())
        {
            return;
        }

        if (Input.GetKeyDown(toggleKey))
        {
            ApplyVisibility(!IsVisible);
        }
    }

    public void SetVisible(bool visible)
    {
        ApplyVisibility(visible);
    }

    private void ApplyVisibility(bool visible)
    {
        // Set even without a targetGroup, so later key presses still alternate.
        IsVisible = visible;
        if (targetGroup == null)
        {
            return;
        }

        targetGroup.alpha = visible ? 1f : 0f;
        targetGroup.interactable = visible;
        targetGroup.blocksRaycasts = visible;

        if (visible)
        {
            RefreshDesktopMenuLayout();
        }
    }

    private void RefreshDesktopMenuLayout()
    {
        // Looks the components up again in case they were missing at Awake; ones already found are
        // kept.
        ResolveDesktopLayoutControllers();
        // Passes the scaler its own CurrentWidth, re-applying the existing width without changing
        // it.
        desktopMenuScaler?.SetMenuWidth(desktopMenuScaler.CurrentWidth);
        desktopStackedMenuLayout?.ApplyLayout();
        Canvas.ForceUpdateCanvases();
    }

    private void ResolveDesktopLayoutControllers()
    {
        if (desktopMenuScaler == null)
        {
            desktopMenuScaler = GetComponent<DesktopFeatureMenuScaler>();
        }

        if (desktopStackedMenuLayout == null)
        {
            desktopStackedMenuLayout = GetComponent<DesktopStackedMenuLayoutController>();
        }
    }
}
