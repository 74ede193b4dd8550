/*
 * Mirrors a UI control onto another GameObject, found by exact name in a loaded scene. User input
 * on this object's Button, Toggle, Slider, TMP_InputField or colour picker is forwarded to the
 * matching component on the target. Each LateUpdate copies the target's value, range, interactable
 * state and texts back onto the proxy, mostly through the WithoutNotify setters. A shared
 * forwarding flag stops either direction from re-entering the other. Components are resolved
 * lazily and cached, and ResolveComponents runs before every forward and sync.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class GeneratedUiControlProxy : MonoBehaviour
{
    /// <summary>
    /// Exact, case-sensitive name of the target GameObject. When it is blank or whitespace, nothing
    /// is resolved on either side and the proxy stays inert.
    /// </summary>
    public string targetName;
    /// <summary>
    /// When true, each sync copies interactable from target to proxy for the button, toggle, slider
    /// and input. The colour picker is never mirrored this way.
    /// </summary>
    public bool mirrorInteractable = true;
    /// <summary>
    /// When true, each sync copies label texts from target to proxy, pairing them by child index.
    /// </summary>
    public bool mirrorText = true;

    private Button proxyButton;
    private Button targetButton;
    private Toggle proxyToggle;
    private Toggle targetToggle;
    private Slider proxySlider;
    private Slider targetSlider;
    private TMP_InputField proxyInput;
    private TMP_InputField targetInput;
    private MenuColorPickerControl proxyColorPicker;
    private MenuColorPickerControl targetColorPicker;
    /// <summary>
    /// Texts are paired with the target's by position in GetComponentsInChildren order, so both
    /// hierarchies need matching layouts for the labels to line up.
    /// </summary>
    private Text[] proxyLegacyTexts;
    private Text[] targetLegacyTexts;
    private TMP_Text[] proxyTmpTexts;
    private TMP_Text[] targetTmpTexts;
    /// <summary>
    /// Re-entrancy guard set while values are pushed in either direction. Any listener fired by
    /// those writes that lands back in this component returns early instead of bouncing the value
    /// around again.
    /// </summary>
    private bool forwarding;

    private void Awake()
    {
        ResolveComponents();
        BindProxyEvents();
    }

    private void OnEnable()
    {
        ResolveComponents();
        BindProxyEvents();
        // Syncing on enable shows the target's state immediately rather than a frame later.
        SyncFromTarget();
    }

    private void LateUpdate()
    {
        // The target is polled every frame because no listeners are ever attached to it.
        SyncFromTarget();
    }

    private void ResolveComponents()
    {
        // Returns before caching anything, so a name assigned later still resolves on the next
        // call.
        if (string.IsNullOrWhiteSpace(targetName))
        {
            return;
        }

        // `is null` tests the plain C# reference, so a component that is absent is looked up again
        // on every call while a found one is kept. The text arrays, once fetched, are kept even
        // when empty.
        if (proxyButton is null)
        {
            proxyButton = GetComponent<Button>();
        }

        if (proxyToggle is null)
        {
            proxyToggle = GetComponent<Toggle>();
        }

        if (proxySlider is null)
        {
            // The slider is also searched for in children, inactive ones included. The other
            // controls must sit on this object itself.
            proxySlider = GetComponentInChildren<Slider>(true);
        }

        if (proxyInput is null)
        {
            proxyInput = GetComponent<TMP_InputField>();
        }

        if (proxyColorPicker is null)
        {
            proxyColorPicker = GetComponent<MenuColorPickerControl>();
        }

        if (proxyLegacyTexts == null)
        {
            proxyLegacyTexts = GetComponentsInChildren<Text>(true);
        }

        if (proxyTmpTexts == null)
        {
            proxyTmpTexts = GetComponentsInChildren<TMP_Text>(true);
        }

        // The name search runs on every call, including each LateUpdate. A missing target, or a
        // match on this very object, leaves the target fields unset.
        GameObject target = FindSceneGameObject(targetName);
        if (target == null || target == gameObject)
        {
            return;
        }

        // Once found, target components stay cached. The first object matched by name remains the
        // target even if another object with that name appears later.
        if (targetButton is null)
        {
            targetButton = target.GetComponent<Button>();
        }

        if (targetToggle is null)
        {
            targetToggle = target.GetComponent<Toggle>();
        }

        if (targetSlider is null)
        {
            targetSlider = target.GetComponentInChildren<Slider>(true);
        }

        if (targetInput is null)
        {
            targetInput = target.GetComponent<TMP_InputField>();
        }

        if (targetColorPicker is null)
        {
            targetColorPicker = target.GetComponent<MenuColorPickerControl>();
        }

        if (targetLegacyTexts == null)
        {
            targetLegacyTexts = target.GetComponentsInChildren<Text>(true);
        }

        if (targetTmpTexts == null)
        {
            targetTmpTexts = target.GetComponentsInChildren<TMP_Text>(true);
        }
    }

    private void BindProxyEvents()
    {
        if (proxyButton != null)
        {
            // Removing before adding keeps exactly one listener per event across the repeated
            // Awake and OnEnable calls.
            proxyButton.onClick.RemoveListener(ForwardButtonClick);
            proxyButton.onClick.AddListener(ForwardButtonClick);
        }

        if (proxyToggle != null)
        {
            proxyToggle.onValueChanged.RemoveListener(ForwardToggleValue);
            proxyToggle.onValueChanged.AddListener(ForwardToggleValue);
        }

        if (proxySlider != null)
        {
            proxySlider.onValueChanged.RemoveListener(ForwardSliderValue);
            proxySlider.onValueChanged.AddListener(ForwardSliderValue);
        }

        if (proxyInput != null)
        {
            // End-edit and submit both reach ForwardInputValue, so either way of finishing an edit
            // pushes the text to the target.
            proxyInput.onEndEdit.RemoveListener(ForwardInputValue);
            proxyInput.onEndEdit.AddListener(ForwardInputValue);
            proxyInput.onSubmit.RemoveListener(ForwardInputValue);
            proxyInput.onSubmit.AddListener(ForwardInputValue);
        }

        if (proxyColorPicker != null)
        {
            proxyColorPicker.onColorChanged.RemoveListener(ForwardColorValue);
            proxyColorPicker.onColorChanged.AddListener(ForwardColorValue);
        }
    }

    private void ForwardButtonClick()
    {
        if (forwarding)
        {
            return;
        }

        // Resolving again here lets a target that loaded after OnEnable still be found at click
        // time.
        ResolveComponents();
        if (targetButton == null)
        {
            return;
        }

        forwarding = true;
        // Invoking onClick directly runs the target's listeners even when the target button is not
        // interactable.
        targetButton.onClick.Invoke();
        forwarding = false;
    }

    private void ForwardToggleValue(bool value)
    {
        if (forwarding)
        {
            return;
        }

        ResolveComponents();
        if (targetToggle == null)
        {
            return;
        }

        forwarding = true;
        // Using the isOn setter rather than the WithoutNotify form fires the target's
        // onValueChanged, so its listeners react as if the toggle had been clicked.
        targetToggle.isOn = value;
        forwarding = false;
    }

    private void ForwardSliderValue(float value)
    {
        if (forwarding)
        {
            return;
        }

        ResolveComponents();
        if (targetSlider == null)
        {
            return;
        }

        forwarding = true;
        // Assigning value fires the target's onValueChanged, and the target slider clamps the
        // value to its own range.
        targetSlider.value = value;
        forwarding = false;
    }

    private void ForwardInputValue(string value)
    {
        if (forwarding)
        {
            return;
        }

        ResolveComponents();
        if (targetInput == null)
        {
            return;
        }

        forwarding = true;
        // The text is set silently and onEndEdit is then raised once by hand. Passing
        // targetInput.text hands listeners the text as the field stored it. A null value becomes
        // an empty string.
        targetInput.SetTextWithoutNotify(value ?? string.Empty);
        targetInput.onEndEdit.Invoke(targetInput.text);
        forwarding = false;
    }

    private void ForwardColorValue(Color value)
    {
        if (forwarding)
        {
            return;
        }

        ResolveComponents();
        if (targetColorPicker == null)
        {
            return;
        }

        forwarding = true;
        // Same pattern as the input field: the colour is set silently, then onColorChanged is
        // raised once with the forwarded value.
        targetColorPicker.SetColorWithoutNotify(value);
        targetColorPicker.onColorChanged.Invoke(value);
        forwarding = false;
    }

    private void SyncFromTarget()
    {
        if (forwarding)
        {
            return;
        }

        ResolveComponents();
        // Held for the whole sync, so any proxy listener triggered by these writes returns early
        // instead of pushing back to the target.
        forwarding = true;

        if (proxyButton != null && targetButton != null && mirrorInteractable)
        {
            proxyButton.interactable = targetButton.interactable;
        }

        if (proxyToggle != null && targetToggle != null)
        {
            if (mirrorInteractable)
            {
                proxyToggle.interactable = targetToggle.interactable;
            }

            proxyToggle.SetIsOnWithoutNotify(targetToggle.isOn);
        }

        if (proxySlider != null && targetSlider != null)
        {
            if (mirrorInteractable)
            {
                proxySlider.interactable = targetSlider.interactable;
            }

            // Range and whole-number mode are copied before the value so the value is clamped
            // against the target's range. For example, a target value of 80 with max 100 is not
            // cut to 1 by a proxy still at the default 0–1 range.
            proxySlider.minValue = targetSlider.minValue;
            proxySlider.maxValue = targetSlider.maxValue;
            proxySlider.wholeNumbers = targetSlider.wholeNumbers;
            proxySlider.SetValueWithoutNotify(targetSlider.value);
        }

        if (proxyInput != null && targetInput != null)
        {
            if (mirrorInteractable)
            {
                proxyInput.interactable = targetInput.interactable;
            }

            // A focused proxy field is left alone so the target's text does not overwrite the
            // user's typing every frame. The ordinal comparison skips writes when nothing changed.
            if (!proxyInput.isFocused && !string.Equals(proxyInput.text, targetInput.text, StringComparison.Ordinal))
            {
                proxyInput.SetTextWithoutNotify(targetInput.text);
            }
        }

        if (proxyColorPicker != null && targetColorPicker != null)
        {
            // Only the colour is copied for the picker; it has no interactable mirroring.
            proxyColorPicker.SetColorWithoutNotify(targetColorPicker.CurrentColor);
        }

        if (mirrorText)
        {
            SyncTextArrays();
        }

        forwarding = false;
    }

    private void SyncTextArrays()
    {
        if (proxyLegacyTexts != null && targetLegacyTexts != null)
        {
            // Only the overlapping prefix is paired. With 3 proxy texts and 5 target texts,
            // indices 0–2 are copied and target texts 3–4 are ignored.
            int count = Mathf.Min(proxyLegacyTexts.Length, targetLegacyTexts.Length);
            for (int i = 0; i < count; i++)
            {
                // Cached entries compare equal to null once their component is destroyed, so each
                // pair is checked before copying.
                if (proxyLegacyTexts[i] != null && targetLegacyTexts[i] != null)
                {
                    proxyLegacyTexts[i].text = targetLegacyTexts[i].text;
                }
            }
        }

        if (proxyTmpTexts != null && targetTmpTexts != null)
        {
            int count = Mathf.Min(proxyTmpTexts.Length, targetTmpTexts.Length);
            for (int i = 0; i < count; i++)
            {
                if (proxyTmpTexts[i] != null && targetTmpTexts[i] != null)
                {
                    proxyTmpTexts[i].text = targetTmpTexts[i].text;
                }
            }
        }
    }

    private static GameObject FindSceneGameObject(string objectName)
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets such as prefabs. The scene
        // check keeps only objects in a valid, loaded scene, and the first match in array order
        // wins.
        GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
        for (int i = 0; i < all.Length; i++)
        {
            GameObject candidate = all[i];
            if (candidate == null || !string.Equals(candidate.name, objectName, StringComparison.Ordinal))
            {
                continue;
            }

            Scene scene = candidate.scene;
            if (scene.IsValid() && scene.isLoaded)
            {
                return candidate;
            }
        }

        return null;
    }
}
