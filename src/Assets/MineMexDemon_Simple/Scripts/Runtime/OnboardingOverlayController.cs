/*
 * Shows a paged first-run tutorial overlay and pauses a running challenge while it is up. Start
 * sets the initial state: hidden when suppressed under an XR runtime, shown once when the
 * PlayerPrefs flag is unset, and hidden otherwise. Buttons and keys both drive NextPage,
 * PreviousPage and Hide, which move PageIndex; Refresh then rewrites the body, progress line and
 * button states. Show remembers whether it paused the challenge, so Hide resumes only a pause it
 * caused.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class OnboardingOverlayController : MonoBehaviour
{
    [Header("UI")]
    public CanvasGroup overlayGroup;
    public TMP_Text bodyText;
    public TMP_Text progressText;
    public Button previousButton;
    public Button nextButton;
    public Button closeButton;
    public Text nextButtonLabel;
    public bool suppressInXrRuntime = false;

    [Header("Behavior")]
    public bool showOnFirstRun = true;
    public string prefsKey = "OnboardingSeen";
    public KeyCode nextKey = KeyCode.Space;
    public KeyCode previousKey = KeyCode.Backspace;
    public KeyCode closeKey = KeyCode.Escape;
    public bool pauseChallengeWhileVisible = true;
    public string[] pages =
    {
        "Welcome to 4D Shapes.\nUse the Shapes segment to add forms, then use Edit Objects to pick the exact object you want to change.",
        "Start Here:\nTesseract teaches the axes. Duocylinder, Clifford Torus, Hopf Fibration, and Klein Bottle show continuous shapes.",
        "Motion:\nAuto Rotate lives under Motion. Manual stick rotation stops it; turn Auto back on when you want it again.",
        "Appearance:\nFaces, edges, vertices, Color Gradient, color animation, color wheels, and surface textures all apply to the selected object.",
        "Creator Tools:\nSurface Textures can import local sets or URL manifests. Creator Export writes transparent PNG stills and full automation PNG sequences."
    };

    /// <summary>
    /// IsVisible gates key handling, Refresh and button interactivity. It is tracked even when no
    /// CanvasGroup is assigned.
    /// </summary>
    public bool IsVisible { get; private set; }
    public int PageIndex { get; private set; }

    /// <summary>
    /// Set only when Show itself paused a Playing challenge, so Hide never resumes a pause that
    /// came from elsewhere.
    /// </summary>
    private bool resumeChallengeOnHide = false;
    public TesseractChallengeManager challengeManager;

    private void Awake()
    {
        // Awake runs before Start, so the overlay is already hidden when Start decides whether to
        // show it.
        BindButtons();
        ApplyVisible(false);
        IsVisible = false;
    }

    private void Start()
    {
        // Binding twice is harmless: BindButtons removes each listener before adding it, so a
        // button never holds two copies.
        BindButtons();
        CacheChallengeReference();

        if (suppressInXrRuntime && XRRuntimeBootstrap.IsRuntimeLikelyActive())
        {
            Hide();
            return;
        }

        if (showOnFirstRun && PlayerPrefs.GetInt(prefsKey, 0) == 0)
        {
            Show();
            // The seen flag is written and saved as soon as the overlay opens, so quitting partway
            // through the tour does not bring it back on the next run.
            PlayerPrefs.SetInt(prefsKey, 1);
            PlayerPrefs.Save();
            return;
        }

        Hide();
    }

    private void Update()
    {
        if (!IsVisible)
        {
            return;
        }

        // Keys are ignored while a text field has focus, so typing Space or Backspace does not
        // turn pages.
        if (UiPointerGuard.IsTextInputFocused())
        {
            return;
        }

        // At most one action runs per frame, checked in the order close, next, previous. The frame
        // is consumed through UiInputGate before acting.
        if (Input.GetKeyDown(closeKey))
        {
            UiInputGate.ConsumeCurrentFrame();
            Hide();
            return;
        }

        if (Input.GetKeyDown(nextKey))
        {
            UiInputGate.ConsumeCurrentFrame();
            NextPage();
            return;
        }

        if (Input.GetKeyDown(previousKey))
        {
            UiInputGate.ConsumeCurrentFrame();
            PreviousPage();
        }
    }

    public void Show()
    {
        if (pages == null || pages.Length == 0)
        {
            return;
        }

        CacheChallengeReference();

        IsVisible = true;
        // Clamping keeps a stale index in range. For example, index 6 with a 5-page array becomes
        // 4.
        PageIndex = Mathf.Clamp(PageIndex, 0, pages.Length - 1);
        ApplyVisible(true);
        Refresh();

        if (!pauseChallengeWhileVisible || challengeManager == null)
        {
            return;
        }

        if (challengeManager.State == ChallengeState.Playing)
        {
            challengeManager.PauseChallenge();
            resumeChallengeOnHide = true;
        }
        else
        {
            resumeChallengeOnHide = false;
        }
    }

    public void ShowFromBeginning()
    {
        PageIndex = 0;
        Show();
    }

    public void Hide()
    {
        IsVisible = false;
        ApplyVisible(false);
        RefreshButtons();

        if (!pauseChallengeWhileVisible || challengeManager == null || !resumeChallengeOnHide)
        {
            return;
        }
        // Resume only if the challenge is still paused. If its state changed while the overlay was
        // up, the flag is simply cleared.
        if (challengeManager.State == ChallengeState.Paused)
        {
            challengeManager.ResumeChallenge();
        }
        resumeChallengeOnHide = false;
    }

    public void NextPage()
    {
        if (pages == null || pages.Length == 0)
        {
            Hide();
            return;
        }

        // On the last page, Next acts as Done: with 5 pages, index 4 hides the overlay instead of
        // advancing.
        if (PageIndex >= pages.Length - 1)
        {
            Hide();
            return;
        }

        PageIndex++;
        Refresh();
    }

    public void PreviousPage()
    {
        if (pages == null || pages.Length == 0)
        {
            return;
        }

        PageIndex = Mathf.Max(0, PageIndex - 1);
        Refresh();
    }

    private void Refresh()
    {
        // Nothing is written while hidden. Show sets IsVisible before calling Refresh, so the text
        // catches up then.
        if (!IsVisible)
        {
            return;
        }

        if (bodyText != null && pages != null && pages.Length > 0)
        {
            bodyText.text = pages[Mathf.Clamp(PageIndex, 0, pages.Length - 1)];
        }

        if (progressText != null && pages != null && pages.Length > 0)
        {
            // With the default keys, 5 pages and index 2, this reads "3/5  Prev:Backspace
            // Next:Space  Close:Escape"; the key names come from formatting the KeyCode enum
            // values.
            progressText.text = XRRuntimeBootstrap.IsRuntimeLikelyActive()
                ? string.Format(
                    "{0}/{1}  Trigger buttons below to navigate",
                    PageIndex + 1,
                    pages.Length)
                : string.Format(
                    "{0}/{1}  Prev:{2}  Next:{3}  Close:{4}",
                    PageIndex + 1,
                    pages.Length,
                    previousKey,
                    nextKey,
                    closeKey);
        }

        RefreshButtons();
    }

    private void BindButtons()
    {
        if (previousButton != null)
        {
            previousButton.onClick.RemoveListener(PreviousPage);
            previousButton.onClick.AddListener(PreviousPage);
        }

        if (nextButton != null)
        {
            nextButton.onClick.RemoveListener(NextPage);
            nextButton.onClick.AddListener(NextPage);
        }

        if (closeButton != null)
        {
            closeButton.onClick.RemoveListener(Hide);
            closeButton.onClick.AddListener(Hide);
        }
    }

    private void RefreshButtons()
    {
        bool hasPages = pages != null && pages.Length > 0;
        if (previousButton != null)
        {
            // Next stays clickable on the last page because it then closes the overlay, matching
            // the Done label set below.
            previousButton.interactable = IsVisible && hasPages && PageIndex > 0;
        }
        if (nextButton != null)
        {
            nextButton.interactable = IsVisible && hasPages;
        }
        if (closeButton != null)
        {
            closeButton.interactable = IsVisible;
        }
        if (nextButtonLabel != null && hasPages)
        {
            nextButtonLabel.text = PageIndex >= pages.Length - 1 ? "Done" : "Next";
        }
    }

    private void ApplyVisible(bool visible)
    {
        // Without a CanvasGroup, nothing visual changes and the world-menu layout is not notified,
        // though IsVisible still flips.
        if (overlayGroup == null)
        {
            return;
        }

        overlayGroup.alpha = visible ? 1f : 0f;
        overlayGroup.interactable = visible;
        overlayGroup.blocksRaycasts = visible;
        VrQuickMenuController.NotifyWorldMenuLayoutChanged();
    }

    private void CacheChallengeReference()
    {
        if (challengeManager == null)
        {
            challengeManager = FindObjectOfType<TesseractChallengeManager>();
        }
    }
}
