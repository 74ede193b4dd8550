/*
 * Builds a keyboard panel at runtime under this object and edits the text of one bound input field
 * at a time. Show binds a TMP or a legacy field, saves its text for Cancel, resets shift and
 * symbol mode, and makes the panel visible. Key presses and dictation all go through
 * SetActiveText, which writes the field quietly, raises onValueChanged by hand and refreshes the
 * preview. Dictation uses a lazily created IVoiceTextProvider that is polled every frame while the
 * panel is open: partial results replace whatever follows voiceBaseText, and final results extend
 * it. Done and Cancel only invoke the close callback, and the panel stays visible until Hide is
 * called.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MineMex
{
    /// <summary>
    /// World-space QWERTY keyboard that writes directly into the active
    /// TMP_InputField or legacy InputField, with optional voice dictation.
    /// </summary>
    public sealed class VrTextKeyboardController : MonoBehaviour
    {
        /// <summary>
        /// The rows hold 10, 10, 9 and 7 keys. The grid always has 10 buttons per row, so buttons
        /// past a row's length are hidden.
        /// </summary>
        private static readonly string[][] AlphaRows =
        {
            new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0" },
            new[] { "q", "w", "e", "r", "t", "y", "u", "i", "o", "p" },
            new[] { "a", "s", "d", "f", "g", "h", "j", "k", "l" },
            new[] { "z", "x", "c", "v", "b", "n", "m" }
        };

        /// <summary>
        /// Must have as many rows as AlphaRows, because the grid is built and refreshed using
        /// AlphaRows.Length. The last row has 5 entries, so in symbol mode only 5 of its 10 buttons
        /// are shown.
        /// </summary>
        private static readonly string[][] SymbolRows =
        {
            new[] { "!", "@", "#", "$", "%", "^", "&", "*", "(", ")" },
            new[] { "-", "_", "=", "+", "[", "]", "{", "}", "/", "\\" },
            new[] { ";", ":", "'", "\"", ",", ".", "?", "<", ">" },
            new[] { "`", "~", "|", ".", "," }
        };

        /// <summary>
        /// These parallel lists are filled row by row with 10 entries per row, so the key at row r
        /// and column c sits at index r*10+c; RefreshMode depends on that order.
        /// </summary>
        private readonly List<Button> characterButtons = new List<Button>();
        private readonly List<TextMeshProUGUI> characterLabels = new List<TextMeshProUGUI>();
        private CanvasGroup canvasGroup;
        private RectTransform root;
        private TMP_Text titleText;
        private TMP_Text previewText;
        private TMP_Text voiceStatusText;
        private Button shiftButton;
        private Button modeButton;
        private Button voiceButton;
        private TMP_InputField activeTmpInput;
        private InputField activeLegacyInput;
        private IVoiceTextProvider voiceTextProvider;
        /// <summary>
        /// Holds the field's text from the moment Show was called; Cancel writes it back.
        /// </summary>
        private string originalText = string.Empty;
        /// <summary>
        /// Dictation is appended after this prefix. Each partial result is shown as prefix plus
        /// partial, so a new partial replaces the last one instead of piling up.
        /// </summary>
        private string voiceBaseText = string.Empty;
        private string lastVoicePartial = string.Empty;
        /// <summary>
        /// Shift lasts for one keystroke: PressCharacter turns it off after one letter. It has no
        /// effect in symbol mode.
        /// </summary>
        private bool shift;
        private bool symbols;
        /// <summary>
        /// Receives true for Done and false for Cancel.
        /// </summary>
        private Action<bool> closeRequested;

        /// <summary>
        /// Openness comes from the alpha value set by SetVisible; before the panel is built this is
        /// false.
        /// </summary>
        public bool IsOpen => canvasGroup != null && canvasGroup.alpha > 0.001f;
        /// <summary>
        /// A bound TMP field takes precedence over a legacy one; with nothing bound the text is
        /// empty.
        /// </summary>
        public string CurrentText => activeTmpInput != null ? activeTmpInput.text : activeLegacyInput != null ? activeLegacyInput.text : string.Empty;

        private void Awake()
        {
            // The panel is built up front and then hidden, so the keyboard starts closed but
            // ready.
            EnsureBuilt();
            SetVisible(false);
        }

        private void Update()
        {
            PollVoiceProvider();
        }

        private void OnDestroy()
        {
            // The controller owns its provider and disposes it here.
            voiceTextProvider?.Dispose();
            voiceTextProvider = null;
        }

        public void Show(TMP_InputField input, string placeholder, Action<bool> onClose)
        {
            // A null field is ignored, so any previous binding and its callback stay in place.
            if (input == null) return;
            EnsureBuilt();
            EnsureVoiceProvider();
            activeTmpInput = input;
            // Clearing the other field type keeps exactly one binding, because SetActiveText
            // writes to every field that is set.
            activeLegacyInput = null;
            originalText = input.text ?? string.Empty;
            closeRequested = onClose;
            voiceBaseText = originalText;
            lastVoicePartial = string.Empty;
            shift = false;
            symbols = false;
            RefreshMode();
            RefreshVoiceControls();
            SetVisible(true);
            // The placeholder appears only while the field is empty, and only until the next edit
            // passes null.
            UpdatePreview(placeholder);
        }

        /// <summary>
        /// Mirrors the TMP overload for a legacy InputField.
        /// </summary>
        public void Show(InputField input, string placeholder, Action<bool> onClose)
        {
            if (input == null) return;
            EnsureBuilt();
            EnsureVoiceProvider();
            activeTmpInput = null;
            activeLegacyInput = input;
            originalText = input.text ?? string.Empty;
            closeRequested = onClose;
            voiceBaseText = originalText;
            lastVoicePartial = string.Empty;
            shift = false;
            symbols = false;
            RefreshMode();
            RefreshVoiceControls();
            SetVisible(true);
            UpdatePreview(placeholder);
        }

        public void Hide()
        {
            // Voice is stopped before the binding is cleared, because StopVoiceInput reads
            // CurrentText to rebase the dictation prefix.
            StopVoiceInput();
            SetVisible(false);
            activeTmpInput = null;
            activeLegacyInput = null;
            closeRequested = null;
            originalText = string.Empty;
            voiceBaseText = string.Empty;
            lastVoicePartial = string.Empty;
            // With no field bound, this disables the Mic button and shows the prompt to select a
            // text field.
            RefreshVoiceControls();
        }

        public void SetVoiceTextProviderForTesting(IVoiceTextProvider provider)
        {
            // Without this check the provider being installed would be disposed and then stored.
            if (ReferenceEquals(voiceTextProvider, provider)) return;
            voiceTextProvider?.Dispose();
            voiceTextProvider = provider;
            RefreshVoiceControls();
        }

        public void PollVoiceProviderForTesting()
        {
            // Runs one poll step on demand; it still does nothing unless the panel is open and the
            // provider is available.
            PollVoiceProvider();
        }

        public void PressCharacter(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            // For example, with shift on in letter mode "q" becomes "Q" and shift then turns off.
            // Text is always appended at the end, whatever the caret position.
            var output = !symbols && shift ? value.ToUpperInvariant() : value;
            SetActiveText((CurrentText ?? string.Empty) + output);
            if (shift && !symbols)
            {
                shift = false;
                RefreshMode();
            }
        }

        public void PressSpace()
        {
            PressCharacter(" ");
        }

        public void PressBackspace()
        {
            // Removes the last UTF-16 character; an empty field is left alone and no change event
            // is raised.
            var current = CurrentText ?? string.Empty;
            if (current.Length == 0) return;
            SetActiveText(current.Substring(0, current.Length - 1));
        }

        public void PressClear()
        {
            // Clearing still raises onValueChanged with an empty string.
            SetActiveText(string.Empty);
        }

        public void ToggleShift()
        {
            shift = !shift;
            RefreshMode();
        }

        public void ToggleSymbols()
        {
            symbols = !symbols;
            // Entering or leaving symbol mode always turns shift off.
            shift = false;
            RefreshMode();
        }

        public void PressDone()
        {
            // The edited text is kept; hiding the panel is left to whoever handles the callback.
            StopVoiceInput();
            closeRequested?.Invoke(true);
        }

        public void PressCancel()
        {
            StopVoiceInput();
            // The saved text is written back through SetActiveText, so listeners see the revert
            // before the callback runs.
            SetActiveText(originalText);
            closeRequested?.Invoke(false);
        }

        public void ToggleVoiceInput()
        {
            EnsureVoiceProvider();
            // Shows the provider's own error text when there is one, otherwise a generic message,
            // and then returns without starting.
            if (voiceTextProvider == null || !voiceTextProvider.IsAvailable)
            {
                SetVoiceStatus(voiceTextProvider != null && !string.IsNullOrWhiteSpace(voiceTextProvider.LastError)
                    ? voiceTextProvider.LastError
                    : "Voice input is unavailable on this platform.");
                RefreshVoiceControls();
                return;
            }

            // The same button toggles: pressing it while listening stops dictation.
            if (voiceTextProvider.IsListening)
            {
                StopVoiceInput();
                return;
            }

            // Dictation starts after whatever has already been typed.
            voiceBaseText = CurrentText ?? string.Empty;
            lastVoicePartial = string.Empty;
            voiceTextProvider.StartListening();
            // StartListening may not take effect at once; if the provider is still not listening
            // afterwards, the status reports that it is waiting for permission.
            SetVoiceStatus(voiceTextProvider.IsListening
                ? voiceTextProvider.ProviderName + ": listening"
                : voiceTextProvider.ProviderName + ": waiting for permission");
            RefreshVoiceControls();
        }

        /// <summary>
        /// Writes without the field's own notification and then raises onValueChanged once with the
        /// final value, so listeners hear each edit exactly once. ForceLabelUpdate redraws the TMP
        /// label right away. A null value becomes an empty string.
        /// </summary>
        private void SetActiveText(string value)
        {
            if (value == null) value = string.Empty;
            if (activeTmpInput != null)
            {
                activeTmpInput.SetTextWithoutNotify(value);
                activeTmpInput.ForceLabelUpdate();
                activeTmpInput.onValueChanged.Invoke(value);
            }

            if (activeLegacyInput != null)
            {
                activeLegacyInput.SetTextWithoutNotify(value);
                activeLegacyInput.onValueChanged.Invoke(value);
            }

            // Passing null means an emptied field shows "Type..." rather than the placeholder
            // given to Show.
            UpdatePreview(null);
        }

        private void EnsureBuilt()
        {
            // Building happens once: an existing root means the hierarchy is already in place.
            if (root != null) return;

            var rootObject = new GameObject("VrTextKeyboardRoot", typeof(RectTransform), typeof(Image), typeof(CanvasGroup), typeof(VerticalLayoutGroup));
            rootObject.transform.SetParent(transform, false);
            root = rootObject.GetComponent<RectTransform>();
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            // An 860 by 430 panel centred on the parent. Key rows need 10*62 + 9*7 = 683 units,
            // within the 820 left after padding.
            root.sizeDelta = new Vector2(860f, 430f);
            root.anchoredPosition = Vector2.zero;

            var background = rootObject.GetComponent<Image>();
            background.color = new Color(0.018f, 0.024f, 0.034f, 0.96f);
            // The background catches clicks that land between keys, so they do not reach UI behind
            // the panel.
            background.raycastTarget = true;

            canvasGroup = rootObject.GetComponent<CanvasGroup>();
            var layout = rootObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(20, 20, 16, 18);
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            // Height is not force-expanded, so each row keeps the preferred height set by its
            // LayoutElement.
            layout.childForceExpandHeight = false;

            titleText = CreateLabel(root, "Title", "VR Keyboard", 22f, 30f, TextAlignmentOptions.MidlineLeft, new Color(0.88f, 0.94f, 1f, 1f));
            previewText = CreateLabel(root, "Preview", string.Empty, 18f, 34f, TextAlignmentOptions.MidlineLeft, new Color(1f, 1f, 1f, 1f));
            // This initial text is replaced right away by RefreshVoiceControls at the end of
            // EnsureBuilt.
            voiceStatusText = CreateLabel(root, "VoiceStatus", "Voice input unavailable until a provider is ready.", 15f, 22f, TextAlignmentOptions.MidlineLeft, new Color(0.68f, 0.78f, 0.9f, 1f));

            // Key rows are created here in the same order that the button lists are indexed.
            for (var i = 0; i < AlphaRows.Length; i++)
            {
                CreateCharacterRow(i);
            }

            CreateCommandRow();
            RefreshMode();
            RefreshVoiceControls();
        }

        private TMP_Text CreateLabel(Transform parent, string name, string value, float fontSize, float height, TextAlignmentOptions alignment, Color color)
        {
            // Inside the vertical layout, LayoutElement.preferredHeight sets the label's height;
            // text stays on one line and long text ends in an ellipsis.
            var labelObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
            labelObject.transform.SetParent(parent, false);
            var layout = labelObject.GetComponent<LayoutElement>();
            layout.preferredHeight = height;
            var label = labelObject.GetComponent<TextMeshProUGUI>();
            label.text = value;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = color;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            return label;
        }

        private void CreateCharacterRow(int rowIndex)
        {
            var row = new GameObject("KeyRow" + rowIndex, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(root, false);
            var rowLayout = row.GetComponent<LayoutElement>();
            rowLayout.preferredHeight = 48f;
            var group = row.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 7f;
            group.childAlignment = TextAnchor.MiddleCenter;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = true;

            // Every row gets 10 buttons whatever its length, so both tables can share the same
            // grid.
            for (var column = 0; column < 10; column++)
            {
                var button = CreateButton(row.transform, "Key" + rowIndex + "_" + column, string.Empty, 62f);
                // The loop variables are copied because a for-loop variable is shared by all
                // closures; without the copies every key would see column 10 and type nothing. The
                // key is looked up at click time, so the same button types a letter or a symbol
                // depending on the current mode.
                var capturedRow = rowIndex;
                var capturedColumn = column;
                button.onClick.AddListener(() => PressCharacter(ResolveKey(capturedRow, capturedColumn)));
                characterButtons.Add(button);
                // The label is the button's only TextMeshProUGUI child, as created by
                // CreateButton.
                characterLabels.Add(button.GetComponentInChildren<TextMeshProUGUI>());
            }
        }

        private void CreateCommandRow()
        {
            var row = new GameObject("CommandRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(root, false);
            var rowLayout = row.GetComponent<LayoutElement>();
            // The eight command buttons need 726 units of width plus 7 gaps of 8, which is 782 and
            // fits the 820 available.
            rowLayout.preferredHeight = 56f;
            var group = row.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 8f;
            group.childAlignment = TextAnchor.MiddleCenter;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = true;

            // Shift, mode and voice buttons are kept in fields so their labels and interactable
            // state can change later.
            shiftButton = CreateButton(row.transform, "Shift", "Shift", 84f);
            shiftButton.onClick.AddListener(ToggleShift);
            modeButton = CreateButton(row.transform, "Symbols", "Symbols", 90f);
            modeButton.onClick.AddListener(ToggleSymbols);
            voiceButton = CreateButton(row.transform, "Voice", "Mic", 74f);
            voiceButton.onClick.AddListener(ToggleVoiceInput);
            var space = CreateButton(row.transform, "Space", "Space", 150f);
            space.onClick.AddListener(PressSpace);
            var backspace = CreateButton(row.transform, "Backspace", "Back", 82f);
            backspace.onClick.AddListener(PressBackspace);
            var clear = CreateButton(row.transform, "Clear", "Clear", 74f);
            clear.onClick.AddListener(PressClear);
            var cancel = CreateButton(row.transform, "Cancel", "Cancel", 86f);
            cancel.onClick.AddListener(PressCancel);
            var done = CreateButton(row.transform, "Done", "Done", 86f);
            done.onClick.AddListener(PressDone);
        }

        private Button CreateButton(Transform parent, string name, string label, float width)
        {
            var buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            buttonObject.transform.SetParent(parent, false);
            var layout = buttonObject.GetComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.preferredHeight = 46f;
            layout.flexibleWidth = 0f;

            var image = buttonObject.GetComponent<Image>();
            image.color = new Color(0.078f, 0.105f, 0.145f, 0.98f);
            image.raycastTarget = true;

            var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelObject.transform.SetParent(buttonObject.transform, false);
            // The label is stretched with zero offsets to fill the whole button.
            var labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            var labelText = labelObject.GetComponent<TextMeshProUGUI>();
            labelText.text = label;
            labelText.fontSize = 20f;
            labelText.alignment = TextAlignmentOptions.Midline;
            labelText.color = new Color(0.93f, 0.97f, 1f, 1f);
            labelText.textWrappingMode = TextWrappingModes.NoWrap;

            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            colors.normalColor = image.color;
            colors.highlightedColor = new Color(0.16f, 0.31f, 0.52f, 1f);
            colors.pressedColor = new Color(0.22f, 0.46f, 0.78f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(0.04f, 0.05f, 0.07f, 0.5f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.06f;
            button.colors = colors;
            // Navigation is turned off, so arrow or gamepad input does not move the selection
            // between keys.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            return button;
        }

        private string ResolveKey(int row, int column)
        {
            var rows = symbols ? SymbolRows : AlphaRows;
            // Returns an empty string for any missing cell, which PressCharacter ignores; for
            // example row 3, column 8 in letter mode, where that row has only 7 keys.
            if (row < 0 || row >= rows.Length || column < 0 || column >= rows[row].Length) return string.Empty;
            return rows[row][column];
        }

        private void RefreshMode()
        {
            // Walks all 40 buttons in creation order, so buttonIndex always equals row*10+column.
            // Cells beyond the active row's length are hidden, and in letter mode with shift on
            // the labels are shown in uppercase.
            var rows = symbols ? SymbolRows : AlphaRows;
            var buttonIndex = 0;
            for (var row = 0; row < AlphaRows.Length; row++)
            {
                for (var column = 0; column < 10; column++)
                {
                    var button = characterButtons[buttonIndex];
                    var label = characterLabels[buttonIndex];
                    var active = row < rows.Length && column < rows[row].Length;
                    button.gameObject.SetActive(active);
                    if (active)
                    {
                        var value = rows[row][column];
                        label.text = !symbols && shift ? value.ToUpperInvariant() : value;
                    }

                    buttonIndex++;
                }
            }

            SetButtonLabel(shiftButton, shift ? "SHIFT" : "Shift");
            // The mode button names the mode it switches to, not the current one.
            SetButtonLabel(modeButton, symbols ? "Letters" : "Symbols");
        }

        private void EnsureVoiceProvider()
        {
            // The provider is created on first need; it may still report itself as unavailable.
            if (voiceTextProvider == null)
            {
                voiceTextProvider = VoiceTextProviderFactory.CreateDefault();
            }
        }

        private void StopVoiceInput()
        {
            // Does nothing unless the provider is listening.
            if (voiceTextProvider == null || !voiceTextProvider.IsListening) return;
            voiceTextProvider.StopListening();
            lastVoicePartial = string.Empty;
            // Rebases the prefix on the current text, so the last partial shown is kept and a
            // later session appends after it.
            voiceBaseText = CurrentText ?? string.Empty;
            SetVoiceStatus(voiceTextProvider.ProviderName + ": stopped");
            RefreshVoiceControls();
        }

        private void PollVoiceProvider()
        {
            // Polling stops while the panel is closed, so results are not written to a hidden
            // field.
            if (voiceTextProvider == null || !voiceTextProvider.IsAvailable || !IsOpen) return;
            var update = voiceTextProvider.Poll();
            if (update.HasError)
            {
                SetVoiceStatus(update.error);
            }

            // When an update carries both, the final text wins and the partial is ignored; an
            // error is shown but does not block the text.
            if (update.HasFinalText)
            {
                ApplyVoiceText(update.finalText, true);
            }
            else if (update.HasPartialText)
            {
                ApplyVoiceText(update.partialText, false);
            }

            // Runs on every polled frame, so the button label follows IsListening even when the
            // provider stops by itself.
            RefreshVoiceControls();
        }

        private void ApplyVoiceText(string text, bool final)
        {
            // For example, with prefix "hello" the partial "wor" gives "hello wor" and the partial
            // "world" gives "hello world". A final "world." then makes "hello world." the new
            // prefix. Whitespace-only results are ignored.
            if (string.IsNullOrWhiteSpace(text)) return;
            var basePrefix = voiceBaseText ?? string.Empty;
            var separator = NeedsSeparator(basePrefix, text) ? " " : string.Empty;
            var next = basePrefix + separator + text.Trim();
            SetActiveText(next);

            if (final)
            {
                voiceBaseText = next;
                lastVoicePartial = string.Empty;
                SetVoiceStatus(voiceTextProvider.ProviderName + ": added dictation");
            }
            else if (!string.Equals(text, lastVoicePartial, StringComparison.Ordinal))
            {
                lastVoicePartial = text;
                SetVoiceStatus(voiceTextProvider.ProviderName + ": listening...");
            }
        }

        private static bool NeedsSeparator(string existing, string incoming)
        {
            // A space is added only when the existing text ends in a non-space and the incoming
            // text starts, after trimming, with something other than punctuation. So "hi" plus ",
            // there" gives "hi, there". The early return on whitespace guarantees that TrimStart
            // leaves at least one character.
            if (string.IsNullOrEmpty(existing) || string.IsNullOrWhiteSpace(incoming)) return false;
            var left = existing[existing.Length - 1];
            var right = incoming.TrimStart()[0];
            return !char.IsWhiteSpace(left) && !char.IsPunctuation(right);
        }

        private void RefreshVoiceControls()
        {
            // The voice button is null until EnsureBuilt has run.
            if (voiceButton == null) return;
            // The Mic button works only when a field is bound and the provider is available.
            // Status messages are checked in that same order.
            var hasInput = activeTmpInput != null || activeLegacyInput != null;
            var available = voiceTextProvider != null && voiceTextProvider.IsAvailable;
            voiceButton.interactable = hasInput && available;
            SetButtonLabel(voiceButton, voiceTextProvider != null && voiceTextProvider.IsListening ? "Stop" : "Mic");

            if (!hasInput)
            {
                SetVoiceStatus("Voice input starts from a selected text field.");
                return;
            }

            if (voiceTextProvider == null)
            {
                SetVoiceStatus("Voice provider not initialized.");
                return;
            }

            if (!available)
            {
                SetVoiceStatus(string.IsNullOrWhiteSpace(voiceTextProvider.LastError)
                    ? "Voice input unavailable."
                    : voiceTextProvider.LastError);
                return;
            }

            // While listening the status is left alone, so messages such as "listening..." stay on
            // screen.
            if (!voiceTextProvider.IsListening)
            {
                SetVoiceStatus(voiceTextProvider.ProviderName + ": tap Mic to dictate.");
            }
        }

        private void SetVoiceStatus(string status)
        {
            if (voiceStatusText != null)
            {
                // Null or whitespace clears the status line.
                voiceStatusText.text = string.IsNullOrWhiteSpace(status) ? string.Empty : status;
            }
        }

        private static void SetButtonLabel(Button button, string value)
        {
            if (button == null) return;
            // Takes the first TMP_Text in the button's children, which is the label CreateButton
            // made.
            var label = button.GetComponentInChildren<TMP_Text>();
            if (label != null) label.text = value;
        }

        private void UpdatePreview(string placeholder)
        {
            if (previewText == null) return;
            var current = CurrentText ?? string.Empty;
            // Empty text falls back to the placeholder, or to "Type..." when the placeholder is
            // blank.
            if (string.IsNullOrEmpty(current)) current = string.IsNullOrWhiteSpace(placeholder) ? "Type..." : placeholder;
            previewText.text = current;
        }

        private void SetVisible(bool visible)
        {
            if (canvasGroup == null) return;
            // Only alpha, interaction and raycast blocking change. The GameObject stays active, so
            // Update keeps running and IsOpen can read the alpha.
            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
        }
    }
}
