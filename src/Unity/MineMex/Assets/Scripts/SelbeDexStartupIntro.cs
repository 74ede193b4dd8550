/*
 * Drives the look of a startup intro canvas. It finds scene references, then either loads optional
 * launch artwork or draws a line-drawn cube logo, and fills the title, subtitle and hint text for
 * the launch card or the safety warning. ConfigurePresentation picks one of three canvas modes: a
 * screen overlay, a world-space panel placed in front of the head, or a logo-only overlay. Each
 * mode then picks a visual set from the contextGuideActive and controlsDemoActive flags, and the
 * guide flag is checked first. The visual methods share the captured modal defaults, artworkLoaded
 * and the cached mode flags, so CacheReferences runs before them, and the seen-intro flag is kept
 * in PlayerPrefs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public partial class SelbeDexStartupIntro : MonoBehaviour
{
    /// <summary>
    /// Fills only the references that are still null, so it can be called repeatedly; references
    /// set in the Inspector are kept.
    /// </summary>
    private void CacheReferences()
    {
        // Runs first so the UI fields it may create exist before the null checks below and before
        // the modal defaults are captured.
        BuildPresentationUiIfNeeded();

        if (challengeManager == null)
        {
            challengeManager = FindAnyObjectByType<TesseractChallengeManager>();
        }

        if (rootCanvas == null)
        {
            rootCanvas = GetComponent<Canvas>();
        }

        if (overlayGroup == null)
        {
            overlayGroup = GetComponent<CanvasGroup>();
        }

        if (xrBootstrap == null)
        {
            xrBootstrap = FindAnyObjectByType<XRRuntimeBootstrap>();
        }

        // Prefers the XR bootstrap's target camera and falls back to Camera.main, so world-space
        // placement follows the XR head when one is configured.
        if (referenceCamera == null)
        {
            referenceCamera = xrBootstrap != null && xrBootstrap.targetCamera != null
                ? xrBootstrap.targetCamera
                : Camera.main;
        }

        // Vector3.zero marks the scale as not yet captured, so the logo's first non-zero scale is
        // kept as the base that the minimal visuals later restore.
        if (logoRoot != null && baseLogoScale == Vector3.zero)
        {
            baseLogoScale = logoRoot.localScale;
        }

        CaptureModalDefaultsIfNeeded();
    }

    /// <summary>
    /// Records the modal's anchored position and size once, so the presentation modes can resize
    /// the modal freely and still return it to its authored layout.
    /// </summary>
    private void CaptureModalDefaultsIfNeeded()
    {
        if (modalDefaultsCaptured || modalRoot == null)
        {
            return;
        }

        modalDefaultAnchoredPosition = modalRoot.anchoredPosition;
        modalDefaultSizeDelta = modalRoot.sizeDelta;
        modalDefaultsCaptured = true;
    }

    /// <summary>
    /// Loads the launch artwork from Resources at most once; a missing texture leaves artworkLoaded
    /// false, so a later call tries the load again.
    /// </summary>
    private void LoadArtworkIfAvailable()
    {
        if (artworkImage == null || artworkLoaded)
        {
            return;
        }

        // Artwork that is turned off or has no path is hidden and cleared, so the procedural logo
        // shows instead.
        if (!useLaunchCardArtwork || string.IsNullOrWhiteSpace(artworkResourcePath))
        {
            artworkLoaded = false;
            artworkImage.sprite = null;
            artworkImage.enabled = false;
            artworkImage.gameObject.SetActive(false);
            return;
        }

        var artworkTexture = Resources.Load<Texture2D>(artworkResourcePath);
        if (artworkTexture == null)
        {
            artworkImage.gameObject.SetActive(false);
            return;
        }

        // Wraps the whole texture in a sprite with a centred pivot and 100 pixels per unit; a 512
        // by 256 texture gives a sprite 5.12 by 2.56 units.
        var artworkSprite = Sprite.Create(
            artworkTexture,
            new Rect(0f, 0f, artworkTexture.width, artworkTexture.height),
            new Vector2(0.5f, 0.5f),
            100f);
        artworkSprite.name = artworkTexture.name + "_RuntimeSprite";
        artworkImage.gameObject.SetActive(true);
        artworkImage.sprite = artworkSprite;
        artworkImage.preserveAspect = true;
        artworkImage.color = Color.white;

        artworkLoaded = true;
        // Re-applies the intro content so the artwork replaces the logo at once.
        ApplyIntroContent();
    }

    /// <summary>
    /// With artwork loaded the procedural logo is never rebuilt; otherwise the logo children are
    /// recreated before the content is refreshed.
    /// </summary>
    private void BuildLogoIfNeeded()
    {
        if (artworkLoaded)
        {
            ApplyIntroContent();
            return;
        }

        BuildLogo();
        ApplyIntroContent();
    }

    /// <summary>
    /// Needs both the option and a successful load, so turning the option off hides artwork that
    /// was already loaded.
    /// </summary>
    private bool ShouldShowLaunchArtwork()
    {
        return useLaunchCardArtwork && artworkLoaded;
    }

    /// <summary>
    /// Resets the intro to the launch card: the controls demo and context guide flags are cleared
    /// and hidden first, so no later visual pass brings them back.
    /// </summary>
    private void ApplyIntroContent()
    {
        controlsDemoActive = false;
        contextGuideActive = false;
        SetControlsDemoVisible(false);
        SetContextGuideVisible(false);
        ApplyLaunchTextSizing(false);
        // Artwork and procedural logo are mutually exclusive: exactly one of them is active.
        var showArtwork = ShouldShowLaunchArtwork();

        if (artworkImage != null)
        {
            artworkImage.enabled = showArtwork;
            artworkImage.gameObject.SetActive(showArtwork);
        }

        if (logoRoot != null)
        {
            logoRoot.gameObject.SetActive(!showArtwork);
        }

        if (titleText != null)
        {
            titleText.enabled = true;
            titleText.text = LaunchHeadline;
        }

        if (subtitleText != null)
        {
            subtitleText.enabled = true;
            // During the opening transition the subtitle and hint switch to their opening variants
            // instead of the continue prompt.
            subtitleText.text = openingTransitionActive
                ? LaunchOpeningSubtitle
                : LaunchSubtitle;
        }

        if (hintText != null)
        {
            hintText.enabled = true;
            hintText.text = openingTransitionActive
                ? LaunchOpeningHint
                : ResolveContinueHint();
        }
    }

    /// <summary>
    /// Shows the safety warning in the same modal, reusing the logo area and replacing the three
    /// texts.
    /// </summary>
    private void ApplySafetyWarningContent()
    {
        controlsDemoActive = false;
        contextGuideActive = false;
        SetControlsDemoVisible(false);
        SetContextGuideVisible(false);
        ApplySafetyTextSizing();

        if (artworkImage != null)
        {
            // Shows the artwork whenever it loaded, without checking useLaunchCardArtwork as
            // ShouldShowLaunchArtwork does.
            artworkImage.gameObject.SetActive(artworkLoaded);
        }

        if (logoRoot != null)
        {
            if (!artworkLoaded)
            {
                // This can reach BuildLogo, which applies the intro content, so the safety texts
                // below are written after it.
                EnsureProceduralLogoBuilt();
            }

            logoRoot.gameObject.SetActive(!artworkLoaded);
        }

        if (titleText != null)
        {
            titleText.text = safetyTitle;
        }

        if (subtitleText != null)
        {
            subtitleText.text = safetySubtitle;
        }

        if (hintText != null)
        {
            // When the desktop controls demo is used, the hint announces the keyboard guide
            // instead of safetyHint.
            hintText.text = ShouldUseDesktopControlsDemo()
                ? "Keyboard guide opens next."
                : safetyHint;
        }
    }

    /// <summary>
    /// Treats a logo root without children as not yet built, so the cube is drawn only once unless
    /// BuildLogo is called directly.
    /// </summary>
    private void EnsureProceduralLogoBuilt()
    {
        if (logoRoot == null)
        {
            return;
        }

        if (logoRoot.childCount == 0)
        {
            BuildLogo();
        }
    }

    private void BuildLogo()
    {
        if (logoRoot == null)
        {
            return;
        }

        // Children are destroyed from the last index down, so removing one never shifts an index
        // still to be visited.
        for (var index = logoRoot.childCount - 1; index >= 0; index--)
        {
            var child = logoRoot.GetChild(index);
            if (child != null)
            {
                Destroy(child.gameObject);
            }
        }

        // Back face of the cube as four corners in canvas pixels, in drawing order around the
        // face.
        var backPoints = new[]
        {
            new Vector2(-170f, 44f),
            new Vector2(-28f, 108f),
            new Vector2(-28f, -42f),
            new Vector2(-170f, -106f)
        };
        // The front face is the back face shifted by this offset, which gives the oblique depth;
        // back corner (-170, 44) becomes front corner (-44, 102).
        var offset = new Vector2(126f, 58f);
        var frontPoints = new[]
        {
            backPoints[0] + offset,
            backPoints[1] + offset,
            backPoints[2] + offset,
            backPoints[3] + offset
        };

        // Thickness has a floor of 2 pixels, and dots are 2.4 times thicker; a lineThickness of 1
        // gives thickness 2 and dots 4.8.
        var thickness = Mathf.Max(2f, lineThickness);
        var dotSize = thickness * 2.4f;

        // Four edges each for the back face and the front face, then four edges joining matching
        // corners, for twelve cube edges.
        DrawCubeSegment(backPoints[0], backPoints[1], thickness, dotSize);
        DrawCubeSegment(backPoints[1], backPoints[2], thickness, dotSize);
        DrawCubeSegment(backPoints[2], backPoints[3], thickness, dotSize);
        DrawCubeSegment(backPoints[3], backPoints[0], thickness, dotSize);

        DrawCubeSegment(frontPoints[0], frontPoints[1], thickness, dotSize);
        DrawCubeSegment(frontPoints[1], frontPoints[2], thickness, dotSize);
        DrawCubeSegment(frontPoints[2], frontPoints[3], thickness, dotSize);
        DrawCubeSegment(frontPoints[3], frontPoints[0], thickness, dotSize);

        DrawCubeSegment(backPoints[0], frontPoints[0], thickness, dotSize);
        DrawCubeSegment(backPoints[1], frontPoints[1], thickness, dotSize);
        DrawCubeSegment(backPoints[2], frontPoints[2], thickness, dotSize);
        DrawCubeSegment(backPoints[3], frontPoints[3], thickness, dotSize);

        // The monogram is a horizontal and a vertical stroke of half-length 82, plus two thinner
        // diagonals reaching 58 on each axis, all centred near the cube's middle.
        var monogramCenter = new Vector2(-2f, 4f);
        DrawMonogramSegment(
            monogramCenter + new Vector2(-82f, 0f),
            monogramCenter + new Vector2(82f, 0f),
            thickness * 0.92f,
            dotSize * 0.82f);
        DrawMonogramSegment(
            monogramCenter + new Vector2(0f, -82f),
            monogramCenter + new Vector2(0f, 82f),
            thickness * 0.92f,
            dotSize * 0.82f);
        DrawMonogramSegment(
            monogramCenter + new Vector2(-58f, -58f),
            monogramCenter + new Vector2(58f, 58f),
            thickness * 0.78f,
            dotSize * 0.72f);
        DrawMonogramSegment(
            monogramCenter + new Vector2(-58f, 58f),
            monogramCenter + new Vector2(58f, -58f),
            thickness * 0.78f,
            dotSize * 0.72f);

        // The intro content is re-applied after drawing, and the hint is then replaced with the
        // skip instruction that names skipKey.
        ApplyIntroContent();
        if (hintText != null)
        {
            hintText.text = string.Format("Hold A + X together, or hold {0}, to skip", skipKey);
        }
    }

    /// <summary>
    /// Picks the canvas mode in this order: logo-only overlay, then world space, then screen space.
    /// Unless force is set, it does nothing when the wanted mode matches the one already applied.
    /// </summary>
    private void ConfigurePresentation(bool force)
    {
        CacheReferences();

        // World space needs both the preference and an active XR runtime; the logo-only overlay
        // further needs the minimal and overlay options and no context guide.
        var wantsWorldSpace = preferWorldSpaceInXr && IsXrActuallyActive();
        var wantsOverlayLogoPresentation = wantsWorldSpace &&
            useMinimalWorldSpacePresentation &&
            useOverlayLogoPresentationInXr &&
            !useContextGuide;
        if (!force && presentationConfigured && usingWorldSpacePresentation == wantsWorldSpace && usingOverlayLogoPresentation == wantsOverlayLogoPresentation)
        {
            return;
        }

        // The flags are stored before the mode is applied, because the visual methods read
        // usingWorldSpacePresentation to choose backdrop colours.
        presentationConfigured = true;
        usingWorldSpacePresentation = wantsWorldSpace;
        usingOverlayLogoPresentation = wantsOverlayLogoPresentation;

        if (wantsOverlayLogoPresentation)
        {
            ApplyLogoOnlyOverlayPresentation();
            return;
        }

        if (wantsWorldSpace)
        {
            ApplyWorldSpacePresentation();
            return;
        }

        ApplyScreenSpacePresentation();
    }

    /// <summary>
    /// Turns the canvas into a full-screen overlay, with the root rect stretched over the whole
    /// screen at unit scale.
    /// </summary>
    private void ApplyScreenSpacePresentation()
    {
        if (rootCanvas == null)
        {
            return;
        }

        rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        rootCanvas.worldCamera = null;
        ApplyRootCanvasPriority();

        var rect = rootCanvas.GetComponent<RectTransform>();
        if (rect != null)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        if (backdropImage != null)
        {
            backdropImage.enabled = true;
            backdropImage.color = desktopBackdropColor;
        }

        // Picks the visual set: context guide first, then controls demo, otherwise the standard
        // launch card.
        if (contextGuideActive)
        {
            ApplyContextGuidePresentationVisuals();
        }
        else if (controlsDemoActive)
        {
            ApplyControlsDemoPresentationVisuals();
        }
        else
        {
            RestoreStandardPresentationVisuals();
        }
    }

    /// <summary>
    /// Raises the canvas sort order to the largest of its current value, contextGuideSortingOrder
    /// and the default constant, so it is never lowered.
    /// </summary>
    private void ApplyRootCanvasPriority()
    {
        if (rootCanvas == null)
        {
            return;
        }

        rootCanvas.overrideSorting = true;
        rootCanvas.sortingOrder = Mathf.Max(
            rootCanvas.sortingOrder,
            contextGuideSortingOrder,
            DefaultContextGuideSortingOrder);
    }

    /// <summary>
    /// Attaches the world-space canvas to the quick menu's context guide anchor; returns false,
    /// leaving the head-relative placement, when the option, the guide, world space or the anchor
    /// is missing.
    /// </summary>
    private bool TryApplyContextGuideMenuFollowPresentation(RectTransform canvasRect)
    {
        if (!contextGuideFollowMenuInXr || !useContextGuide || !usingWorldSpacePresentation)
        {
            return false;
        }

        ResolveContextGuideReferences();
        Transform anchor;
        Vector2 anchorPixelSize;
        float anchorLossyScale;
        if (vrQuickMenu == null ||
            !vrQuickMenu.TryGetContextGuideMenuAnchor(out anchor, out anchorPixelSize, out anchorLossyScale) ||
            anchor == null)
        {
            return false;
        }

        if (canvasRect != null)
        {
            // The canvas grows to the anchor's pixel size plus a non-negative extra margin, but
            // never below the minimum size the panel placement needs.
            ResolveContextGuideXrPanelPlacement(out _, out var minimumCanvasPixelSize);
            var extraSize = new Vector2(
                Mathf.Max(0f, contextGuideMenuFollowExtraSize.x),
                Mathf.Max(0f, contextGuideMenuFollowExtraSize.y));
            canvasRect.anchorMin = new Vector2(0.5f, 0.5f);
            canvasRect.anchorMax = new Vector2(0.5f, 0.5f);
            canvasRect.pivot = new Vector2(0.5f, 0.5f);
            canvasRect.sizeDelta = new Vector2(
                Mathf.Max(minimumCanvasPixelSize.x, anchorPixelSize.x + extraSize.x),
                Mathf.Max(minimumCanvasPixelSize.y, anchorPixelSize.y + extraSize.y));
            // Copying the anchor's lossy scale makes one canvas pixel match one menu pixel in the
            // world.
            canvasRect.localScale = Vector3.one * Mathf.Max(0.0001f, anchorLossyScale);
        }

        // The canvas sits at least 0.002 units from the anchor, moved against its forward axis, so
        // it does not fight the menu surface in depth.
        var frontOffset = Mathf.Max(0.002f, contextGuideMenuFrontOffset);
        // A zero-length anchor forward falls back to world forward, so normalising cannot divide
        // by zero.
        var outwardNormal = anchor.forward.sqrMagnitude > 0.0001f
            ? anchor.forward.normalized
            : Vector3.forward;
        rootCanvas.transform.SetPositionAndRotation(
            anchor.position - outwardNormal * frontOffset,
            anchor.rotation);

        ApplyRootCanvasPriority();
        return true;
    }

    /// <summary>
    /// Derives where the guide modal sits and how large the canvas must be to hold it beside the
    /// quick menu panels; outside world space, or without a quick menu, the configured offset and
    /// world canvas size are returned unchanged.
    /// </summary>
    private void ResolveContextGuideXrPanelPlacement(out Vector2 modalOffset, out Vector2 minimumCanvasSize)
    {
        modalOffset = contextGuideModalOffset;
        minimumCanvasSize = worldCanvasSize;

        if (!usingWorldSpacePresentation || vrQuickMenu == null)
        {
            return;
        }

        // Panel world scale has a floor of 0.0006, which converts world-space offsets into canvas
        // pixels.
        var controlsScale = Mathf.Max(0.0006f, vrQuickMenu.panelWorldScale);
        if (controlsScale <= 0.00001f)
        {
            return;
        }

        // The utility canvas offset relative to the feature canvas, in pixels; with scale 0.001
        // and x offsets 0.5 and 0.1, this gives 400.
        var utilityOffsetFromFeatureX = (vrQuickMenu.utilityCanvasLocalOffset.x - vrQuickMenu.featureCanvasLocalOffset.x) / controlsScale;
        var utilityOffsetFromFeatureY = (vrQuickMenu.utilityCanvasLocalOffset.y - vrQuickMenu.featureCanvasLocalOffset.y) / controlsScale;
        modalOffset = new Vector2(
            utilityOffsetFromFeatureX + vrQuickMenu.controlsLegendAnchoredPosition.x,
            utilityOffsetFromFeatureY + vrQuickMenu.controlsLegendAnchoredPosition.y);

        // The width must cover the modal's distance from the centre, half its width and an 80
        // pixel margin, plus the feature panel. Example: an offset of 420 and a modal 600 wide
        // give 800, a feature canvas 800 wide gives 820, so the required width is 1620.
        var modalLeft = Mathf.Abs(modalOffset.x) + contextGuideModalSize.x * 0.5f + 80f;
        var featureWidth = Mathf.Max(520f, vrQuickMenu.featureCanvasPixelSize.x * 0.5f + 420f);
        var requiredWidth = modalLeft + featureWidth;
        // The height covers the taller of modal and feature canvas plus 220 pixels, or the legend
        // panel plus 120, whichever is larger.
        var requiredHeight = Mathf.Max(
            Mathf.Max(contextGuideModalSize.y, vrQuickMenu.featureCanvasPixelSize.y) + 220f,
            vrQuickMenu.controlsLegendPanelPixelSize.y + 120f);
        minimumCanvasSize = new Vector2(
            Mathf.Max(worldCanvasSize.x, requiredWidth),
            Mathf.Max(worldCanvasSize.y, requiredHeight));
    }

    /// <summary>
    /// The current key decides first; the legacy key counts only when the context guide is off, so
    /// enabling the guide shows the intro again to users who only have the old flag.
    /// </summary>
    private bool HasSeenIntro()
    {
        if (PlayerPrefs.GetInt(prefsKey, 0) == 1)
        {
            return true;
        }

        return !useContextGuide &&
            PlayerPrefs.GetInt(LegacyPrefsKey, 0) == 1;
    }

    /// <summary>
    /// A runtime that disables the intro wins over showEveryLaunch.
    /// </summary>
    private bool ShouldShowOnThisLaunch()
    {
        if (ShouldDisableForCurrentRuntime())
        {
            return false;
        }

        return showEveryLaunch || !HasSeenIntro();
    }

    /// <summary>
    /// Sets the current key, deletes the legacy key if it was set so the flag moves to the new key,
    /// and saves so the result survives an abrupt quit.
    /// </summary>
    private void MarkIntroSeen()
    {
        PlayerPrefs.SetInt(prefsKey, 1);
        if (PlayerPrefs.GetInt(LegacyPrefsKey, 0) == 1)
        {
            PlayerPrefs.DeleteKey(LegacyPrefsKey);
        }
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Places the canvas as a world-space panel: the quick menu anchor when the context guide can
    /// follow it, otherwise a pose in front of the head.
    /// </summary>
    private void ApplyWorldSpacePresentation()
    {
        if (rootCanvas == null)
        {
            return;
        }

        rootCanvas.renderMode = RenderMode.WorldSpace;
        rootCanvas.worldCamera = referenceCamera;
        ApplyRootCanvasPriority();

        var rect = rootCanvas.GetComponent<RectTransform>();
        if (rect != null)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = worldCanvasSize;
            rect.localScale = Vector3.one * Mathf.Max(0.0001f, worldCanvasScale);
        }

        if (contextGuideActive && TryApplyContextGuideMenuFollowPresentation(rect))
        {
            ApplyContextGuidePresentationVisuals();
            return;
        }

        var cameraTransform = referenceCamera != null ? referenceCamera.transform : null;
        // Without a camera the head defaults to 1.6 units above the origin looking along world
        // forward.
        var headPosition = cameraTransform != null
            ? XRRuntimeBootstrap.ResolveComfortHeadWorldPosition(referenceCamera, 1.2f)
            : new Vector3(0f, 1.6f, 0f);
        var forward = cameraTransform != null ? cameraTransform.forward : Vector3.forward;
        var right = cameraTransform != null ? cameraTransform.right : Vector3.right;
        var up = cameraTransform != null ? cameraTransform.up : Vector3.up;
        // Forward is flattened onto the horizontal plane so the panel stays upright; looking
        // straight up or down keeps the raw direction, and a zero vector falls back to world
        // forward.
        if (Vector3.ProjectOnPlane(forward, Vector3.up).sqrMagnitude >= 0.0001f)
        {
            forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
        }
        else if (forward.sqrMagnitude >= 0.0001f)
        {
            forward.Normalize();
        }
        else
        {
            forward = Vector3.forward;
        }

        // With locking on, the pose is computed once and reused on later calls; with locking off,
        // worldSpacePoseLocked stays false and the pose follows the head each time.
        if (!lockWorldSpacePose || !worldSpacePoseLocked)
        {
            // Example: head (0, 1.6, 0), forward (0, 0, 1), distance 2 and offset (0.3, -0.1) with
            // unit right and up vectors give a target of (0.3, 1.5, 2).
            var targetPosition = headPosition +
                forward * worldSpaceDistance +
                right * worldSpaceOffset.x +
                up * worldSpaceOffset.y;

            // The panel faces along the line from the head to the target, with world up kept
            // upright.
            var targetRotation = Quaternion.LookRotation((targetPosition - headPosition).normalized, Vector3.up);
            lockedWorldSpacePosition = targetPosition;
            lockedWorldSpaceRotation = targetRotation;
            worldSpacePoseLocked = lockWorldSpacePose;
        }

        rootCanvas.transform.SetPositionAndRotation(lockedWorldSpacePosition, lockedWorldSpaceRotation);

        // Chooses visuals in this order: context guide, minimal mode, transparent artwork, then
        // the standard card over the XR backdrop; the controls demo takes the place of the last
        // three when it is active.
        if (contextGuideActive)
        {
            ApplyContextGuidePresentationVisuals();
        }
        else if (useMinimalWorldSpacePresentation)
        {
            if (controlsDemoActive)
            {
                ApplyControlsDemoPresentationVisuals();
            }
            else
            {
                ApplyMinimalWorldSpacePresentationVisuals();
            }
        }
        else if (artworkLoaded)
        {
            if (controlsDemoActive)
            {
                ApplyControlsDemoPresentationVisuals();
            }
            else
            {
                ApplyTransparentXrArtworkPresentationVisuals();
            }
        }
        else
        {
            if (backdropImage != null)
            {
                backdropImage.enabled = true;
                backdropImage.color = xrBackdropColor;
            }

            if (controlsDemoActive)
            {
                ApplyControlsDemoPresentationVisuals();
            }
            else
            {
                RestoreStandardPresentationVisuals();
            }
        }
    }

    /// <summary>
    /// Uses a full-screen overlay even in XR and shows the minimal title-only visuals unless the
    /// guide or the demo is active.
    /// </summary>
    private void ApplyLogoOnlyOverlayPresentation()
    {
        if (rootCanvas == null)
        {
            return;
        }

        rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        rootCanvas.worldCamera = null;
        ApplyRootCanvasPriority();

        var rect = rootCanvas.GetComponent<RectTransform>();
        if (rect != null)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        if (contextGuideActive)
        {
            ApplyContextGuidePresentationVisuals();
        }
        else if (controlsDemoActive)
        {
            ApplyControlsDemoPresentationVisuals();
        }
        else
        {
            ApplyMinimalWorldSpacePresentationVisuals();
        }
    }

    /// <summary>
    /// Returns to the standard launch card: authored modal layout, decorative images on, and the
    /// artwork or the logo shown.
    /// </summary>
    private void RestoreStandardPresentationVisuals()
    {
        CaptureModalDefaultsIfNeeded();
        if (!controlsDemoActive)
        {
            SetControlsDemoVisible(false);
        }
        ApplyLaunchTextSizing(false);
        if (modalRoot != null && modalDefaultsCaptured)
        {
            modalRoot.anchoredPosition = modalDefaultAnchoredPosition;
            modalRoot.sizeDelta = modalDefaultSizeDelta;
        }

        SetNonLogoImagesEnabled(true);
        SetContextGuideVisible(false);
        var showArtwork = ShouldShowLaunchArtwork();

        if (artworkImage != null)
        {
            artworkImage.enabled = showArtwork;
            artworkImage.gameObject.SetActive(showArtwork);
        }

        if (logoRoot != null)
        {
            logoRoot.gameObject.SetActive(!showArtwork);
        }

        if (!showArtwork)
        {
            // Building the logo here can re-apply the intro content, so the texts below are set
            // after it and win.
            EnsureProceduralLogoBuilt();
        }

        if (titleText != null)
        {
            titleText.enabled = true;
            titleText.text = LaunchHeadline;
        }

        if (subtitleText != null)
        {
            subtitleText.enabled = true;
            subtitleText.text = LaunchSubtitle;
        }

        if (hintText != null)
        {
            hintText.enabled = true;
            // A fixed continue prompt is used here instead of ResolveContinueHint.
            hintText.text = "Press Space or A to continue.";
        }
    }

    /// <summary>
    /// Strips the card down to the logo or artwork and the headline: the modal moves to the minimal
    /// offset and size, the backdrop is off, and the subtitle and hint are emptied.
    /// </summary>
    private void ApplyMinimalWorldSpacePresentationVisuals()
    {
        CaptureModalDefaultsIfNeeded();
        if (!controlsDemoActive)
        {
            SetControlsDemoVisible(false);
        }

        if (modalRoot != null)
        {
            modalRoot.anchoredPosition = minimalWorldSpaceModalOffset;
            modalRoot.sizeDelta = minimalWorldSpaceModalSize;
        }

        if (backdropImage != null)
        {
            backdropImage.enabled = false;
            backdropImage.color = xrBackdropColor;
        }

        SetNonLogoImagesEnabled(false);

        var showArtwork = ShouldShowLaunchArtwork();
        if (artworkImage != null)
        {
            artworkImage.enabled = showArtwork;
            artworkImage.gameObject.SetActive(showArtwork);
        }

        if (logoRoot != null)
        {
            logoRoot.gameObject.SetActive(!showArtwork);
            // The logo scale goes back to the scale captured in CacheReferences, undoing any
            // scaling done elsewhere.
            logoRoot.localScale = baseLogoScale;
        }

        if (!showArtwork)
        {
            EnsureProceduralLogoBuilt();
        }

        if (titleText != null)
        {
            titleText.enabled = true;
            titleText.text = LaunchHeadline;
        }

        if (subtitleText != null)
        {
            subtitleText.enabled = false;
            subtitleText.text = string.Empty;
        }

        if (hintText != null)
        {
            hintText.enabled = false;
            hintText.text = string.Empty;
        }
    }

    /// <summary>
    /// Shows only the artwork at its authored modal layout, with backdrop, logo and all text
    /// hidden, so the artwork floats alone in XR.
    /// </summary>
    private void ApplyTransparentXrArtworkPresentationVisuals()
    {
        CaptureModalDefaultsIfNeeded();
        if (!controlsDemoActive)
        {
            SetControlsDemoVisible(false);
        }

        if (modalRoot != null && modalDefaultsCaptured)
        {
            modalRoot.anchoredPosition = modalDefaultAnchoredPosition;
            modalRoot.sizeDelta = modalDefaultSizeDelta;
        }

        if (backdropImage != null)
        {
            backdropImage.enabled = false;
            backdropImage.color = xrBackdropColor;
        }

        SetNonLogoImagesEnabled(false);

        if (artworkImage != null)
        {
            artworkImage.enabled = true;
            artworkImage.gameObject.SetActive(true);
            artworkImage.color = Color.white;
        }

        if (logoRoot != null)
        {
            logoRoot.gameObject.SetActive(false);
        }

        if (titleText != null)
        {
            titleText.enabled = false;
            titleText.text = string.Empty;
        }

        if (subtitleText != null)
        {
            subtitleText.enabled = false;
            subtitleText.text = string.Empty;
        }

        if (hintText != null)
        {
            hintText.enabled = false;
            hintText.text = string.Empty;
        }
    }

    /// <summary>
    /// Swaps the card for the controls demo: the modal keeps its default position but takes the
    /// demo size.
    /// </summary>
    private void ApplyControlsDemoPresentationVisuals()
    {
        CaptureModalDefaultsIfNeeded();
        if (modalRoot != null)
        {
            if (modalDefaultsCaptured)
            {
                modalRoot.anchoredPosition = modalDefaultAnchoredPosition;
            }

            modalRoot.sizeDelta = controlsDemoModalSize;
        }

        if (backdropImage != null)
        {
            // The backdrop is enabled only when the chosen colour's alpha is above 0.001, so a
            // fully transparent colour skips drawing it.
            var backdropColor = usingWorldSpacePresentation ? xrBackdropColor : desktopBackdropColor;
            backdropImage.enabled = backdropColor.a > 0.001f;
            backdropImage.color = backdropColor;
        }

        SetNonLogoImagesEnabled(false);

        if (artworkImage != null)
        {
            artworkImage.enabled = false;
            artworkImage.gameObject.SetActive(false);
        }

        if (logoRoot != null)
        {
            logoRoot.gameObject.SetActive(false);
        }

        // The demo is built before it is shown, and the demo text sizing follows.
        BuildControlsDemoIfNeeded();
        SetControlsDemoVisible(true);
        ApplyLaunchTextSizing(true);

        if (titleText != null)
        {
            titleText.enabled = false;
            titleText.text = string.Empty;
        }

        if (subtitleText != null)
        {
            subtitleText.enabled = false;
            subtitleText.text = string.Empty;
        }

        if (hintText != null)
        {
            hintText.enabled = false;
            hintText.text = string.Empty;
        }
    }

    /// <summary>
    /// Shows only the context guide. Sort priority is raised first so the guide draws over other
    /// canvases.
    /// </summary>
    private void ApplyContextGuidePresentationVisuals()
    {
        ApplyRootCanvasPriority();

        CaptureModalDefaultsIfNeeded();
        SetControlsDemoVisible(false);

        if (modalRoot != null)
        {
            // The modal position comes from the quick menu layout in world space and from
            // contextGuideModalOffset otherwise.
            ResolveContextGuideXrPanelPlacement(out var anchoredPosition, out _);
            modalRoot.anchoredPosition = anchoredPosition;
            modalRoot.sizeDelta = contextGuideModalSize;
        }

        if (backdropImage != null)
        {
            backdropImage.enabled = false;
            backdropImage.color = usingWorldSpacePresentation ? xrBackdropColor : desktopBackdropColor;
        }

        SetNonLogoImagesEnabled(false);

        if (artworkImage != null)
        {
            artworkImage.enabled = false;
            artworkImage.gameObject.SetActive(false);
        }

        if (logoRoot != null)
        {
            logoRoot.gameObject.SetActive(false);
        }

        if (titleText != null)
        {
            titleText.enabled = false;
            titleText.text = string.Empty;
        }

        if (subtitleText != null)
        {
            subtitleText.enabled = false;
            subtitleText.text = string.Empty;
        }

        if (hintText != null)
        {
            hintText.enabled = false;
            hintText.text = string.Empty;
        }

        // Visibility follows the flag, so calling this while the guide is inactive hides it.
        SetContextGuideVisible(contextGuideActive);
    }
}
