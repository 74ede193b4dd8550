/*
 * Holds the inspector settings for the startup intro's launch card, safety note, controls demo,
 * context guide and presentation. It also provides two public entry points: one replays the guide
 * and one runs the intro the licence gate held back. Both reset state, re-enable the component and
 * root canvas, hide the rest of the workspace's canvases, and start a coroutine. DeactivateIntro
 * reverses these steps and disables the component, which is why each entry point first sets
 * enabled back to true. It also builds a fallback card UI when no scene card exists, draws lines
 * as rotated images, and precomputes the 16 corners and 32 edges of a tesseract.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;

public partial class SelbeDexStartupIntro : MonoBehaviour
{
    /// <summary>
    /// Static, so one list is shared by every copy of the intro rather than allocated per instance.
    /// </summary>
    private static readonly List<InputDevice> ControllerDevices = new List<InputDevice>();
    private static readonly InputFeatureUsage<bool> PrimaryButtonUsage = CommonUsages.primaryButton;

    // Tesseract corners: bit 0..3 of the index is the sign of x, y, z, w.
    private static readonly Vector4[] ControlsDemoTesseractVertices = BuildControlsDemoTesseractVertices();

    // Flat index pairs: edge e joins [e * 2] and [e * 2 + 1]; corners joined differ in one coordinate.
    private static readonly int[] ControlsDemoTesseractEdges = BuildControlsDemoTesseractEdges();

    /// <summary>
    /// Twelve entries, written in pairs such as A/D and J/L; the order is kept exactly as listed.
    /// </summary>
    private static readonly string[] Desktop4DInputKeys =
    {
        "Key_A", "Key_D", "Key_S", "Key_W", "Key_Q", "Key_E",
        "Key_J", "Key_L", "Key_K", "Key_I", "Key_U", "Key_O"
    };

    /// <summary>
    /// Fifteen names: six arrow and size keys, four colour-mode keys, then five toggle keys.
    /// </summary>
    private static readonly string[] DesktopObjectInputKeys =
    {
        "ArrowLeft", "ArrowRight", "ArrowUp", "ArrowDown", "Minus", "Equals",
        "Alpha6Smooth", "Alpha7Pulse", "Alpha8Spectrum", "Alpha9Wander",
        "Key_VVertices", "Key_FFaces", "Key_NLabels", "Key_HContrast", "Key_PDisco"
    };

    [Header("Launch Flow")]
    public bool showSafetyWarningBeforeIntro = true;
    public bool useContextGuide = true;
    public bool showControlsDemo = true;
    public bool showLaunchCardBeforeControlsDemo = true;
    public bool showEveryLaunch = false;
    public string prefsKey = "SelbeDexStartupIntroSeen";
    public bool suppressInXrRuntime = false;
    public bool pauseChallengeWhileVisible = true;
    public bool deferStarterShapeUntilContextGuide = true;

    [Header("Input")]
    public KeyCode skipKey = KeyCode.Space;
    public bool dismissOnControllerInput = true;
    public float controllerDismissChordHoldSeconds = 0.8f;

    [Header("Launch Card")]
    public float fadeInSeconds = 0.6f;
    public float holdSeconds = 3.5f;
    public float fadeOutSeconds = 0.6f;
    public bool launchCardRequiresExplicitContinue = false;
    public bool useLaunchCardArtwork = true;
    public string artworkResourcePath = "StartupIntro/LaunchCard";
    public float lineThickness = 6f;
    public float pulseSpeed = 2.2f;
    public float pulseScale = 0.035f;

    [Header("Safety Warning")]
    public string safetyTitle = "Before You Begin";
    public string safetySubtitle = "Clear the space around you and take a break if you feel any discomfort. Some color modes pulse and flash; switch them off in Settings if flashing light bothers you.";
    public string safetyHint = "Controller guide opens next.";
    public float safetyFadeInSeconds = 0.4f;
    public float safetyHoldSeconds = 4f;
    public float safetyFadeOutSeconds = 0.4f;
    public bool safetyWarningRequiresExplicitContinue = false;

    [Header("Controls Demo")]
    public string controlsDemoTitle = "Quest Touch Controls";
    public string controlsDemoSubtitle = "Step through the controller basics. Highlighted controls drive the tesseract preview.";
    public string controlsDemoHint = "A: next step    Hold A + X: skip";
    public float controlsDemoFadeInSeconds = 0.4f;
    public float controlsDemoFadeOutSeconds = 0.4f;
    public float controlsDemoSeconds = 16f;
    public float controlsDemoCycleSeconds = 8f;
    public float controlsDemoSkipHoldSeconds = 1.2f;
    public bool controlsDemoRequiresExplicitContinue = true;
    public Vector2 controlsDemoModalSize = new Vector2(1080f, 860f);
    public Color controlsDemoPanelColor = new Color(0.012f, 0.016f, 0.02f, 0.94f);
    public Color controlsDemoControllerColor = new Color(0.16f, 0.18f, 0.2f, 1f);
    public Color controlsDemoAccentColor = new Color(0.36f, 0.94f, 0.78f, 1f);
    public Color controlsDemoSecondaryAccentColor = new Color(1f, 0.74f, 0.32f, 1f);

    [Header("Context Guide")]
    public string contextGuideWelcomeTitle = "Welcome To 4D Shapes";
    public Vector2 contextGuideModalSize = new Vector2(920f, 560f);
    public Vector2 contextGuideModalOffset = Vector2.zero;
    public Color contextGuidePanelColor = new Color(0.02f, 0.03f, 0.035f, 0.92f);
    public Color contextGuideAccentColor = new Color(0.36f, 0.94f, 0.78f, 1f);
    public Color contextGuideSecondaryAccentColor = new Color(1f, 0.74f, 0.32f, 1f);
    public int contextGuideSortingOrder = DefaultContextGuideSortingOrder;
    public bool contextGuideFollowMenuInXr = true;
    public Vector2 contextGuideMenuFollowExtraSize = new Vector2(240f, 160f);
    public float contextGuideMenuFrontOffset = 0.01f;

    [Header("Presentation")]
    public Color desktopBackdropColor = new Color(0.008f, 0.01f, 0.014f, 0.94f);
    public Color xrBackdropColor = new Color(0.01f, 0.012f, 0.016f, 0.72f);
    public bool preferWorldSpaceInXr = true;
    public float xrActivationWaitSeconds = 1.5f;
    public bool useMinimalWorldSpacePresentation = false;
    public bool useOverlayLogoPresentationInXr = false;
    public Vector2 minimalWorldSpaceModalOffset = new Vector2(0f, 40f);
    public Vector2 minimalWorldSpaceModalSize = new Vector2(820f, 440f);
    public Vector2 worldCanvasSize = new Vector2(1600f, 1000f);
    /// <summary>
    /// A very small scale that goes with worldCanvasSize, which is given in canvas units rather
    /// than metres.
    /// </summary>
    public float worldCanvasScale = 0.001f;
    public float worldSpaceDistance = 1.8f;
    public Vector2 worldSpaceOffset = new Vector2(0f, -0.1f);
    public bool lockWorldSpacePose = true;

    private readonly List<RectTransform> controlsDemoTesseractCoreLines = new List<RectTransform>();
    private readonly List<RectTransform> controlsDemoTesseractGlowLines = new List<RectTransform>();
    private readonly List<Image> controlsDemoControllerGripImages = new List<Image>();
    private readonly List<Image> controlsDemoControllerPrimaryButtonImages = new List<Image>();
    private readonly List<Image> controlsDemoControllerSecondaryButtonImages = new List<Image>();
    private readonly List<Image> controlsDemoControllerStickImages = new List<Image>();
    private readonly List<Image> controlsDemoControllerTriggerImages = new List<Image>();
    private readonly List<Image> controlsDemoKeyboard4dKeyImages = new List<Image>();
    private readonly List<Image> controlsDemoKeyboardObjectKeyImages = new List<Image>();
    private readonly Dictionary<string, Image> controlsDemoKeyboardKeyImagesByName = new Dictionary<string, Image>();
    private readonly List<CanvasGroup> controlsDemoJoystickCallouts = new List<CanvasGroup>();
    private readonly List<CanvasGroup> controlsDemoStickClickCallouts = new List<CanvasGroup>();
    private readonly List<CanvasGroup> controlsDemoTriggerGripCallouts = new List<CanvasGroup>();
    private readonly List<CanvasGroup> controlsDemoFaceButtonCallouts = new List<CanvasGroup>();
    private readonly Dictionary<Renderer, bool> contextGuideHiddenStarterRendererStates = new Dictionary<Renderer, bool>();
    private readonly Dictionary<Collider, bool> contextGuideHiddenStarterColliderStates = new Dictionary<Collider, bool>();
    /// <summary>
    /// Maps each canvas this intro switched off to the enabled state it had before, so restoring
    /// brings back the original value; it is emptied after every restore.
    /// </summary>
    private readonly Dictionary<Canvas, bool> hiddenContentCanvasStates = new Dictionary<Canvas, bool>();

    /// <summary>
    /// Negative means not shown. PlayGuide sets it to the unscaled time when the guide appears, and
    /// DeactivateIntro resets it to -1.
    /// </summary>
    private float visibleSinceUnscaled = -1f;
    private Vector3 baseLogoScale;
    private Quaternion lockedWorldSpaceRotation = Quaternion.identity;

    /// <summary>
    /// The six rotation values are named by the six axis pairs that can be formed from x, y, z and
    /// w. The remaining fields carry 3D rotation, scale, offset and edge styling.
    /// </summary>
    private struct ControlsDemoPreviewInput
    {
        public float xy;
        public float xz;
        public float xw;
        public float yz;
        public float yw;
        public float zw;
        public float yaw;
        public float pitch;
        public float roll;
        public float scale;
        public Vector2 offset;
        public float edgePulse;
        public bool spectrumEdges;
    }

    private struct GuideTarget
    {
        /// <summary>
        /// Default leaves valid and highlight false and sets center and size to zero.
        /// </summary>
        public static readonly GuideTarget None = default;

        public bool valid;
        public Vector2 center;
        public Vector2 size;
        public bool highlight;
    }

    /// <summary>
    /// Replays the guide from its first step (settings panel and tutorial button), whether or not it was seen.
    /// </summary>
    public void ShowGuideFromBeginning()
    {
        // Needed because DeactivateIntro turns the component off; without this line the coroutine
        // started below could not run.
        enabled = true;
        // Stops any intro or guide already running, so two sequences never drive the same UI at
        // once.
        StopAllCoroutines();
        CacheReferences();
        // Both flags are cleared before ApplyHiddenContentState(true) below. With
        // contextGuideActive false, that call hides the other canvases instead of restoring them.
        controlsDemoActive = false;
        contextGuideActive = false;
        SetControlsDemoVisible(false);
        SetContextGuideVisible(false);

        if (rootCanvas != null)
        {
            rootCanvas.enabled = true;
        }

        ConfigurePresentation(true);
        // Marks the presentation as pending before content is hidden and the guide coroutine
        // starts.
        startupPresentationPending = true;
        ApplyHiddenContentState(true);
        StartCoroutine(PlayGuide());
    }

    /// <summary>
    /// Runs the startup presentation the licence gate held back, once the gate has opened.
    /// </summary>
    public void ReplayAfterLicenseGate()
    {
        enabled = true;
        StopAllCoroutines();
        CacheReferences();

        // When the intro should not play this launch, the deferred starter shape is resolved
        // first, and then the automatic presentation is hidden without ever starting.
        if (!playAutomaticallyOnStartup || !ShouldShowOnThisLaunch())
        {
            ResolveDeferredStarterShapeBeforeExit();
            HideAutomaticStartupPresentation();
            return;
        }

        // In a likely active XR runtime with suppression on, the intro is dismissed outright
        // instead of shown.
        if (suppressInXrRuntime && XRRuntimeBootstrap.IsRuntimeLikelyActive())
        {
            ForceDismiss();
            return;
        }

        if (rootCanvas != null)
        {
            rootCanvas.enabled = true;
        }

        ConfigurePresentation(true);
        startupPresentationPending = true;
        ApplyHiddenContentState(true);
        // Unlike ShowGuideFromBeginning, this path runs PlayIntro rather than PlayGuide.
        StartCoroutine(PlayIntro());
    }

    /// <summary>
    /// Runs the chosen section as a nested coroutine and waits for it to finish before
    /// CompleteIntro is called. The start time and skip flag are reset first, so a replay begins
    /// clean.
    /// </summary>
    private IEnumerator PlayGuide()
    {
        IsVisible = true;
        skipRequested = false;
        visibleSinceUnscaled = Time.unscaledTime;
        PauseChallengeIfNeeded();

        if (useContextGuide)
        {
            yield return PlayContextGuide();
        }
        else
        {
            yield return PlayControlsDemo();
        }

        CompleteIntro();
    }

    // Only one startup intro runs per launch: a second copy in the scene stands down while the first presents.
    private bool ShouldDisableForCurrentRuntime()
    {
        SelbeDexStartupIntro[] intros = FindObjectsByType<SelbeDexStartupIntro>(FindObjectsSortMode.None);
        for (int i = 0; i < intros.Length; i++)
        {
            // The caller is excluded, so a lone copy never disables itself; the first other active
            // copy that is presenting is enough to return true.
            if (intros[i] != null && intros[i] != this && intros[i].isActiveAndEnabled && intros[i].IsPresenting)
            {
                return true;
            }
        }

        return false;
    }

    private void DeactivateIntro()
    {
        StopAllCoroutines();
        startupPresentationPending = false;
        IsVisible = false;
        visibleSinceUnscaled = -1f;
        // Passing zero applies the hidden state at once, without a fade.
        ApplyVisible(false, 0f);
        // Restores the canvases hidden earlier before the root canvas and the component are
        // switched off.
        ApplyHiddenContentState(false);

        if (rootCanvas != null)
        {
            rootCanvas.enabled = false;
        }

        enabled = false;
    }

    // While the card, safety note or controls demo shows, the workspace's other canvases are hidden and
    // later restored to their own state; the context guide points at the menu, so it keeps them shown.
    private void ApplyHiddenContentState(bool hidden)
    {
        // Any of three cases restores and clears the saved states: unhiding, hiding turned off by
        // configuration, or the context guide being active. Destroyed canvases compare equal to
        // null and are skipped.
        if (!hidden || !hideContentRootsWhileVisible || contextGuideActive)
        {
            foreach (KeyValuePair<Canvas, bool> state in hiddenContentCanvasStates)
            {
                if (state.Key != null)
                {
                    state.Key.enabled = state.Value;
                }
            }

            hiddenContentCanvasStates.Clear();
            return;
        }

        Transform ownRoot = rootCanvas != null ? rootCanvas.transform : transform;
        Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
        for (int i = 0; i < canvases.Length; i++)
        {
            Canvas canvas = canvases[i];
            // Skipping canvases already recorded keeps repeated calls from overwriting a saved
            // true with false. Skipping the intro's own canvas, its ancestors and every nested
            // canvas leaves only the other root canvases to be switched off.
            if (canvas == null ||
                hiddenContentCanvasStates.ContainsKey(canvas) ||
                canvas.transform.IsChildOf(ownRoot) ||
                ownRoot.IsChildOf(canvas.transform) ||
                (canvas.transform.parent != null && canvas.transform.parent.GetComponentInParent<Canvas>() != null))
            {
                continue;
            }

            // The state is recorded before the canvas is disabled, so a canvas that was already
            // off stays off after the restore.
            hiddenContentCanvasStates[canvas] = canvas.enabled;
            canvas.enabled = false;
        }
    }

    // With no scene-built card, the intro builds its own canvas: backdrop, centred modal, logo and three texts.
    private void BuildPresentationUiIfNeeded()
    {
        // An existing modal means the UI was built already or supplied in the scene, so repeated
        // calls do nothing.
        if (modalRoot != null)
        {
            return;
        }

        if (rootCanvas == null)
        {
            rootCanvas = GetComponent<Canvas>();
        }

        if (rootCanvas == null)
        {
            // A Canvas needs a RectTransform, so one is added first when the object still has a
            // plain Transform.
            if (!(transform is RectTransform))
            {
                gameObject.AddComponent<RectTransform>();
            }

            rootCanvas = gameObject.AddComponent<Canvas>();
            rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            gameObject.AddComponent<CanvasScaler>();
            gameObject.AddComponent<GraphicRaycaster>();
        }

        if (overlayGroup == null)
        {
            overlayGroup = GetComponent<CanvasGroup>();
        }

        if (overlayGroup == null)
        {
            overlayGroup = gameObject.AddComponent<CanvasGroup>();
        }

        RectTransform canvasRect = rootCanvas.transform as RectTransform;
        if (backdropImage == null)
        {
            // Zero anchors to one, with zero offsets, stretch the backdrop over the whole canvas.
            // Making it a raycast target lets pointer hits land on it instead of passing through.
            RectTransform backdrop = CreateDemoImage(canvasRect, "IntroBackdrop", Vector2.zero, Vector2.zero, desktopBackdropColor);
            backdrop.anchorMin = Vector2.zero;
            backdrop.anchorMax = Vector2.one;
            backdrop.offsetMin = Vector2.zero;
            backdrop.offsetMax = Vector2.zero;
            backdropImage = backdrop.GetComponent<Image>();
            backdropImage.raycastTarget = true;
        }

        // Reached only when modalRoot was null, so exactly one modal is created: 880 by 540,
        // centred on the canvas.
        GameObject modalObject = new GameObject("IntroModal");
        modalObject.transform.SetParent(canvasRect, false);
        modalRoot = modalObject.AddComponent<RectTransform>();
        modalRoot.anchorMin = new Vector2(0.5f, 0.5f);
        modalRoot.anchorMax = new Vector2(0.5f, 0.5f);
        modalRoot.pivot = new Vector2(0.5f, 0.5f);
        modalRoot.anchoredPosition = Vector2.zero;
        modalRoot.sizeDelta = new Vector2(880f, 540f);

        // The logo is anchored to the modal's top centre, 200 units down, in a 420 by 300 box.
        if (logoRoot == null)
        {
            GameObject logoObject = new GameObject("IntroLogo");
            logoObject.transform.SetParent(modalRoot, false);
            logoRoot = logoObject.AddComponent<RectTransform>();
            logoRoot.anchorMin = new Vector2(0.5f, 1f);
            logoRoot.anchorMax = new Vector2(0.5f, 1f);
            logoRoot.pivot = new Vector2(0.5f, 0.5f);
            logoRoot.anchoredPosition = new Vector2(0f, -200f);
            logoRoot.sizeDelta = new Vector2(420f, 300f);
        }

        // Texts already assigned are kept; only missing ones are created.
        titleText = titleText != null ? titleText : CreateIntroCardText("IntroTitle", FontStyles.Bold);
        subtitleText = subtitleText != null ? subtitleText : CreateIntroCardText("IntroSubtitle", FontStyles.Normal);
        hintText = hintText != null ? hintText : CreateIntroCardText("IntroHint", FontStyles.Italic);
    }

    private TMP_Text CreateIntroCardText(string name, FontStyles style)
    {
        // Each text starts 760 by 40 at size 20, off-white and centred, anchored to the modal's
        // top centre at position zero.
        TMP_Text text = CreateDemoText(modalRoot, name, Vector2.zero, new Vector2(760f, 40f), string.Empty, 20, new Color(0.92f, 0.96f, 0.93f, 0.98f), TextAlignmentOptions.Center);
        text.rectTransform.anchorMin = new Vector2(0.5f, 1f);
        text.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        text.fontStyle = style;
        return text;
    }

    private void DrawCubeSegment(Vector2 from, Vector2 to, float thickness, float dotSize)
    {
        // Only the start point gets a corner dot, so a chain in which each segment starts where
        // the last ended marks every corner once.
        CreateLine(logoRoot, "LogoCubeEdge", from, to, thickness, controlsDemoAccentColor);
        CreateGuideCircle(logoRoot, "LogoCubeCorner", from, new Vector2(dotSize, dotSize), controlsDemoAccentColor);
    }

    private void DrawMonogramSegment(Vector2 from, Vector2 to, float thickness, float dotSize)
    {
        // Monogram strokes put a dot on both ends, since their ends need not meet another stroke.
        CreateLine(logoRoot, "LogoMonogramStroke", from, to, thickness, controlsDemoSecondaryAccentColor);
        CreateGuideCircle(logoRoot, "LogoMonogramEnd", from, new Vector2(dotSize, dotSize), controlsDemoSecondaryAccentColor);
        CreateGuideCircle(logoRoot, "LogoMonogramEnd", to, new Vector2(dotSize, dotSize), controlsDemoSecondaryAccentColor);
    }

    private static RectTransform CreateLine(RectTransform parent, string name, Vector2 from, Vector2 to, float thickness, Color color)
    {
        // The image is created at the start point with zero size, and UpdateLine then sets its
        // real position, length and angle.
        RectTransform line = CreateDemoImage(parent, name, from, Vector2.zero, color);
        UpdateLine(line, from, to, thickness);
        return line;
    }

    // A line is a thin image centred between its ends, as long as they are apart and turned along them.
    private static void UpdateLine(RectTransform line, Vector2 from, Vector2 to, float thickness)
    {
        if (line == null)
        {
            return;
        }

        // For example, from (0,0) to (3,4) gives centre (1.5,2), length 5 and an angle of about
        // 53.13 degrees. Equal ends give length 0 and angle 0, and thickness never drops below
        // 0.5.
        Vector2 delta = to - from;
        line.anchoredPosition = (from + to) * 0.5f;
        line.sizeDelta = new Vector2(delta.magnitude, Mathf.Max(0.5f, thickness));
        line.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
    }

    private static Vector4[] BuildControlsDemoTesseractVertices()
    {
        // Index 5 is binary 0101, which gives the corner (1, -1, 1, -1).
        Vector4[] vertices = new Vector4[16];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = new Vector4(
                (i & 1) != 0 ? 1f : -1f,
                (i & 2) != 0 ? 1f : -1f,
                (i & 4) != 0 ? 1f : -1f,
                (i & 8) != 0 ? 1f : -1f);
        }

        return vertices;
    }

    private static int[] BuildControlsDemoTesseractEdges()
    {
        // The loops write 32 pairs (16 corners times 4 axes, halved), so
        // ControlsDemoTesseractEdgeCount must be at least 32 for the array to hold them.
        int[] edges = new int[ControlsDemoTesseractEdgeCount * 2];
        int edge = 0;
        for (int i = 0; i < 16; i++)
        {
            for (int axis = 0; axis < 4; axis++)
            {
                // Setting a bit that is already set leaves j equal to i, so each edge is written
                // once, from its lower-index end. For i = 5, only axes 1 and 3 add edges, to
                // corners 7 and 13.
                int j = i | (1 << axis);
                if (j == i)
                {
                    continue;
                }

                edges[edge * 2] = i;
                edges[edge * 2 + 1] = j;
                edge++;
            }
        }

        return edges;
    }
}
