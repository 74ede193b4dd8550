/*
 * Creates, pools and places world-space text labels on targets, grouped by label type and an
 * optional scope string so that several separate sets of one type can exist side by side.
 * ApplyLabels reads the matching LabelGroup settings, grows a per-scope pool, binds each label to
 * a target and fills in its text. UpdateLabelPositions rebinds existing labels to new targets
 * without creating any. Unless a group parents labels to their targets, LateUpdate moves each
 * active label to its tracked target plus an offset every frame. Visibility combines a global
 * switch with per-type flags and is reapplied per scope along with any scope color, while
 * highlighting turns labels yellow for a while and then restores them.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using MineMex;
using UnityEngine.UI;

public class LabelManager : MonoBehaviour
{
    /// <summary>
    /// Dictionary key made of a label type and a scope string, compared ordinally, so "Main" and
    /// "main" are different scopes.
    /// </summary>
    private readonly struct LabelScopeKey : System.IEquatable<LabelScopeKey>
    {
        public readonly LabelType type;
        public readonly string scopeKey;

        public LabelScopeKey(LabelType type, string scopeKey)
        {
            this.type = type;
            // Null becomes empty, so calls that pass null and calls that pass "" reach the same
            // label set.
            this.scopeKey = scopeKey ?? string.Empty;
        }

        public bool Equals(LabelScopeKey other)
        {
            return type == other.type &&
                   string.Equals(scopeKey, other.scopeKey, System.StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is LabelScopeKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The type is scaled by 397 before the XOR, so the same scope string under
                // different types tends to hash differently; unchecked lets the multiply wrap
                // instead of throwing.
                return ((int)type * 397) ^ (scopeKey != null ? System.StringComparer.Ordinal.GetHashCode(scopeKey) : 0);
            }
        }
    }

    [Header("Label Settings")]
    public List<LabelGroup> labelGroups = new List<LabelGroup>();
    public bool labelsVisible = true;
    /// <summary>
    /// When false, ClearLabels destroys labels instead of hiding them; ApplyLabels still draws from
    /// the pool either way.
    /// </summary>
    public bool usePooling = true;
    [Header("Runtime Follow")]
    public bool followTargetsInLateUpdate = true;

    /// <summary>
    /// Kept parallel to activeTargets: index i of one list pairs with index i of the other.
    /// </summary>
    private readonly Dictionary<LabelScopeKey, List<GameObject>> activeLabels = new Dictionary<LabelScopeKey, List<GameObject>>();
    /// <summary>
    /// Every label created for a scope, shown or hidden; after ApplyLabels the first N entries are
    /// the active ones.
    /// </summary>
    private readonly Dictionary<LabelScopeKey, List<GameObject>> pooledLabels = new Dictionary<LabelScopeKey, List<GameObject>>();
    private readonly Dictionary<LabelScopeKey, List<Transform>> activeTargets = new Dictionary<LabelScopeKey, List<Transform>>();
    private readonly Dictionary<LabelScopeKey, Color> scopeColors = new Dictionary<LabelScopeKey, Color>();
    /// <summary>
    /// A type with no entry here counts as visible.
    /// </summary>
    private readonly Dictionary<LabelType, bool> typeVisibility = new Dictionary<LabelType, bool>();
    private Coroutine highlightRoutine;
    /// <summary>
    /// Filled only when a component has no entry yet, so a highlight restarted mid-run keeps the
    /// pre-highlight color rather than yellow.
    /// </summary>
    private readonly Dictionary<TextMeshPro, Color> highlightOriginalColors = new Dictionary<TextMeshPro, Color>();

    private static LabelScopeKey BuildScopeKey(LabelType type, string scopeKey)
    {
        return new LabelScopeKey(type, scopeKey);
    }

    /// <summary>
    /// Binds one pooled label per target by index and returns early if the type has no group or the
    /// group has no prefab. Example: with 5 pooled labels and 3 targets, labels 0–2 are bound and
    /// 3–4 are hidden; with 7 targets, 2 new labels are created first.
    /// </summary>
    public void ApplyLabels(LabelType type, Transform[] targets, string[] customTexts = null, string scopeKey = null)
    {
        LabelGroup group = labelGroups.Find(g => g.labelType == type);
        if (group?.labelPrefab == null) return;

        if (targets == null)
        {
            // Null targets count as empty, so every pooled label of the scope ends up hidden
            // below.
            targets = System.Array.Empty<Transform>();
        }

        LabelScopeKey key = BuildScopeKey(type, scopeKey);
        if (!activeLabels.ContainsKey(key)) activeLabels[key] = new List<GameObject>();
        if (!pooledLabels.ContainsKey(key)) pooledLabels[key] = new List<GameObject>();
        if (!activeTargets.ContainsKey(key)) activeTargets[key] = new List<Transform>();

        // Old assignments are dropped here; labels that are not reused are hidden after the loop.
        activeLabels[key].Clear();
        activeTargets[key].Clear();

        // After this the pool holds at least targets.Length labels, so pooledLabels[key][i] below
        // stays in range.
        EnsurePoolSize(key, targets.Length, group);

        for (int i = 0; i < targets.Length; i++)
        {
            GameObject label = pooledLabels[key][i];
            label.transform.localScale = Vector3.one * group.labelScale;

            Transform target = targets[i];
            WorldLabelFollower follower = label.GetComponent<WorldLabelFollower>();
            if (follower == null) follower = label.AddComponent<WorldLabelFollower>();

            follower.target = target;
            follower.worldOffset = group.worldOffset;
            follower.billboardToCamera = group.billboardToCamera;
            follower.referenceCamera = group.billboardCameraOverride;

            // Attached mode: the label becomes a child of the target, the offset is in the
            // target's local space, and the follower is turned off. LateUpdate also skips such
            // groups.
            if (group.attachToTargetTransform && target != null)
            {
                label.transform.SetParent(target, false);
                label.transform.localPosition = group.worldOffset;
                label.transform.localRotation = Quaternion.identity;
                follower.followEnabled = false;
            }
            else
            {
                // Placed at once so the label does not show at a stale spot until the next
                // LateUpdate. With a null target the label stays where it is, but the null is
                // still tracked.
                label.transform.SetParent(group.parentOverride ?? transform, false);
                if (target != null)
                {
                    label.transform.position = target.position + group.worldOffset;
                }
                follower.followEnabled = true;
            }

            TextMeshPro tmp = label.GetComponent<TextMeshPro>();
            if (tmp != null)
            {
                // Missing custom text falls back to the enum name followed by the index, for
                // example "{type} 2".
                tmp.text = customTexts != null && i < customTexts.Length
                    ? customTexts[i]
                    : $"{type} {i}";
                if (scopeColors.TryGetValue(key, out Color scopedColor))
                {
                    tmp.color = scopedColor;
                }
            }

            label.SetActive(ShouldTypeBeVisible(type));
            activeLabels[key].Add(label);
            activeTargets[key].Add(target);
        }

        for (int i = targets.Length; i < pooledLabels[key].Count; i++)
        {
            pooledLabels[key][i].SetActive(false);
        }

        // Visibility and the scope color are reapplied across the whole scope after binding.
        ApplyScopeVisibility(key);
    }

    /// <summary>
    /// Runs after every Update, so target moves made in Update show in the same frame.
    /// </summary>
    private void LateUpdate()
    {
        if (!followTargetsInLateUpdate) return;
        UpdateAllLabelPositions();
    }

    /// <summary>
    /// Per-type flags are kept, so turning labels back on restores each type's own setting.
    /// </summary>
    public void ToggleLabels(bool state)
    {
        labelsVisible = state;
        foreach (LabelType type in System.Enum.GetValues(typeof(LabelType)))
        {
            ApplyTypeVisibility(type);
        }
    }

    /// <summary>
    /// The flag is stored even if no labels exist yet, so later ApplyLabels calls use it.
    /// </summary>
    public void SetVisibility(LabelType type, bool state)
    {
        typeVisibility[type] = state;
        ApplyTypeVisibility(type);
    }

    public bool IsVisible(LabelType type)
    {
        // Reports only the per-type flag and ignores the global labelsVisible, unlike
        // ShouldTypeBeVisible.
        return !typeVisibility.TryGetValue(type, out bool visible) || visible;
    }

    /// <summary>
    /// With pooling, labels are hidden but stay in the pool for reuse. Without it, they are
    /// destroyed and removed from the pool. The scope color and the dictionary keys remain.
    /// </summary>
    public void ClearLabels(LabelType type, string scopeKey = null)
    {
        LabelScopeKey key = BuildScopeKey(type, scopeKey);
        if (!activeLabels.TryGetValue(key, out List<GameObject> labels)) return;

        foreach (GameObject label in labels)
        {
            if (label == null) continue;

            if (usePooling)
            {
                label.SetActive(false);
            }
            else
            {
                pooledLabels[key].Remove(label);
                Destroy(label);
            }
        }

        labels.Clear();
        if (activeTargets.TryGetValue(key, out List<Transform> targets))
        {
            targets.Clear();
        }
    }

    public void SetScopeColor(LabelType type, Color color, string scopeKey = null)
    {
        LabelScopeKey key = BuildScopeKey(type, scopeKey);
        scopeColors[key] = color;
        ApplyScopeColor(key);
    }

    /// <summary>
    /// Removes only the stored color. Labels already tinted keep their text color until something
    /// else sets it.
    /// </summary>
    public void ClearScopeColor(LabelType type, string scopeKey = null)
    {
        LabelScopeKey key = BuildScopeKey(type, scopeKey);
        scopeColors.Remove(key);
    }

    public void ClearAllLabels()
    {
        // Keys are copied into a list first, so the loop does not enumerate activeLabels while
        // ClearLabels works on it.
        List<LabelScopeKey> keys = new List<LabelScopeKey>(activeLabels.Keys);
        for (int i = 0; i < keys.Count; i++)
        {
            ClearLabels(keys[i].type, keys[i].scopeKey);
        }
    }

    /// <summary>
    /// Rebinds only labels that already exist and never creates any; count is the smaller of the
    /// two lengths. Example: 4 labels and 6 targets track only the first 4 targets, while 6 labels
    /// and 4 targets hide labels 4 and 5.
    /// </summary>
    public void UpdateLabelPositions(LabelType type, Transform[] targets, string scopeKey = null)
    {
        LabelScopeKey key = BuildScopeKey(type, scopeKey);
        if (!activeLabels.TryGetValue(key, out List<GameObject> labels)) return;

        if (!activeTargets.ContainsKey(key))
        {
            activeTargets[key] = new List<Transform>();
        }

        List<Transform> tracked = activeTargets[key];
        // After this, tracked holds only count entries, which is the set LateUpdate follows.
        tracked.Clear();

        int targetsCount = targets?.Length ?? 0;
        int labelsCount = labels.Count;
        int count = Mathf.Min(targetsCount, labelsCount);

        LabelGroup group = labelGroups.Find(g => g.labelType == type);
        Vector3 offset = group != null ? group.worldOffset : Vector3.zero;
        // With no group, labels billboard, use a zero offset and follow detached under this
        // manager.
        bool billboard = group == null || group.billboardToCamera;
        Camera overrideCamera = group != null ? group.billboardCameraOverride : null;
        bool attachedMode = group != null && group.attachToTargetTransform;

        for (int i = 0; i < count; i++)
        {
            Transform target = targets[i];
            tracked.Add(target);
            GameObject label = labels[i];
            if (label == null) continue;

            WorldLabelFollower follower = label.GetComponent<WorldLabelFollower>();
            if (follower == null) follower = label.AddComponent<WorldLabelFollower>();
            follower.target = target;
            follower.worldOffset = offset;
            follower.billboardToCamera = billboard;
            follower.referenceCamera = overrideCamera;

            if (attachedMode && target != null)
            {
                label.transform.SetParent(target, false);
                label.transform.localPosition = offset;
                label.transform.localRotation = Quaternion.identity;
                follower.followEnabled = false;
            }
            else
            {
                label.transform.SetParent(group?.parentOverride ?? transform, false);
                if (target != null)
                {
                    label.transform.position = target.position + offset;
                }
                follower.followEnabled = true;
            }
            label.SetActive(ShouldTypeBeVisible(type));
        }

        for (int i = count; i < labelsCount; i++)
        {
            GameObject label = labels[i];
            if (label == null) continue;
            label.SetActive(false);
        }
    }

    public void HighlightAllLabels()
    {
        HighlightAllLabels(0.8f);
    }

    /// <summary>
    /// Coroutines cannot start on an inactive or disabled behaviour, so the labels turn yellow at
    /// once with no timed restore.
    /// </summary>
    public void HighlightAllLabels(float durationSeconds)
    {
        if (!isActiveAndEnabled)
        {
            ApplyImmediateHighlightColor(Color.yellow);
            return;
        }

        if (highlightRoutine != null)
        {
            // Stopping the earlier run cancels its restore; the originals it recorded stay in
            // highlightOriginalColors for the new run to restore.
            StopCoroutine(highlightRoutine);
        }

        // Durations under 0.05 seconds are raised to 0.05.
        highlightRoutine = StartCoroutine(HighlightLabelsRoutine(Mathf.Max(0.05f, durationSeconds)));
    }

    /// <summary>
    /// Destroys every pooled label in every scope and empties all label and target maps;
    /// scopeColors and typeVisibility are kept.
    /// </summary>
    public void HardClearAllLabels()
    {
        foreach (KeyValuePair<LabelScopeKey, List<GameObject>> keyValue in pooledLabels)
        {
            List<GameObject> pooled = keyValue.Value;
            foreach (GameObject label in pooled)
            {
                if (label != null)
                {
                    Destroy(label);
                }
            }
        }

        pooledLabels.Clear();
        activeLabels.Clear();
        activeTargets.Clear();
    }

    private void EnsurePoolSize(LabelScopeKey key, int targetCount, LabelGroup group)
    {
        // Drops entries whose objects were destroyed elsewhere (Unity's == null is true for them),
        // such as a label parented to a destroyed target.
        pooledLabels[key].RemoveAll(label => label == null);

        if (pooledLabels[key].Count >= targetCount) return;

        for (int i = pooledLabels[key].Count; i < targetCount; i++)
        {
            // New labels start hidden under the parent override or this manager until ApplyLabels
            // activates them.
            GameObject label = Instantiate(group.labelPrefab, group.parentOverride ?? transform);
            label.transform.localScale = Vector3.one * group.labelScale;
            label.SetActive(false);
            pooledLabels[key].Add(label);
        }
    }

    private void UpdateAllLabelPositions()
    {
        foreach (KeyValuePair<LabelScopeKey, List<GameObject>> labelEntry in activeLabels)
        {
            LabelScopeKey key = labelEntry.Key;
            List<GameObject> labelObjects = labelEntry.Value;

            if (labelObjects == null || labelObjects.Count == 0) continue;
            if (!activeTargets.TryGetValue(key, out List<Transform> tracked) || tracked == null || tracked.Count == 0) continue;

            LabelGroup group = labelGroups.Find(g => g.labelType == key.type);
            // Attached labels move with their parent transform, so they are skipped here.
            if (group != null && group.attachToTargetTransform) continue;
            Vector3 offset = group != null ? group.worldOffset : Vector3.zero;
            int count = Mathf.Min(labelObjects.Count, tracked.Count);
            for (int index = 0; index < count; index++)
            {
                GameObject label = labelObjects[index];
                Transform target = tracked[index];
                // A null or destroyed target leaves its label where it last was.
                if (label == null || target == null) continue;
                label.transform.position = target.position + offset;
            }
        }
    }

    private void ApplyTypeVisibility(LabelType type)
    {
        foreach (KeyValuePair<LabelScopeKey, List<GameObject>> labelEntry in activeLabels)
        {
            if (labelEntry.Key.type != type)
            {
                continue;
            }
            ApplyScopeVisibility(labelEntry.Key);
        }
    }

    /// <summary>
    /// Sets every label in the scope to its type's visibility, then reapplies the scope color,
    /// which undoes any forced show or yellow tint.
    /// </summary>
    private void ApplyScopeVisibility(LabelScopeKey key)
    {
        if (!activeLabels.TryGetValue(key, out List<GameObject> labels))
        {
            return;
        }

        bool typeVisible = ShouldTypeBeVisible(key.type);
        foreach (GameObject label in labels)
        {
            if (label != null)
            {
                label.SetActive(typeVisible);
            }
        }

        ApplyScopeColor(key);
    }

    private void ApplyScopeColor(LabelScopeKey key)
    {
        List<GameObject> labels = null;
        bool foundScopeLabels = activeLabels.TryGetValue(key, out labels);
        // Returns if the scope has no labels or no stored color.
        if (!foundScopeLabels || labels == null || labels.Count == 0 || !scopeColors.TryGetValue(key, out Color scopedColor))
        {
            return;
        }

        for (int i = 0; i < labels.Count; i++)
        {
            GameObject label = labels[i];
            if (label == null) continue;
            TextMeshPro tmp = label.GetComponent<TextMeshPro>();
            if (tmp != null)
            {
                tmp.color = scopedColor;
            }
        }
    }

    private bool ShouldTypeBeVisible(LabelType type)
    {
        // The global switch overrides every per-type flag.
        if (!labelsVisible) return false;
        return !typeVisibility.TryGetValue(type, out bool visible) || visible;
    }

    /// <summary>
    /// Saves the original colors, forces every active label visible and yellow, waits, then
    /// restores the colors and reruns scope visibility, which hides labels of hidden types again
    /// and reapplies scope colors.
    /// </summary>
    private IEnumerator HighlightLabelsRoutine(float durationSeconds)
    {
        foreach (List<GameObject> labelList in activeLabels.Values)
        {
            foreach (GameObject label in labelList)
            {
                if (label == null) continue;
                TextMeshPro tmp = label.GetComponent<TextMeshPro>();
                if (tmp == null) continue;

                if (!highlightOriginalColors.ContainsKey(tmp))
                {
                    highlightOriginalColors[tmp] = tmp.color;
                }
                label.SetActive(true);
                tmp.color = Color.yellow;
            }
        }

        float elapsed = 0f;
        while (elapsed < durationSeconds)
        {
            // Unscaled time keeps the highlight length the same when Time.timeScale is 0 or
            // altered.
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        foreach (KeyValuePair<TextMeshPro, Color> original in highlightOriginalColors)
        {
            if (original.Key == null) continue;
            original.Key.color = original.Value;
        }

        highlightOriginalColors.Clear();
        foreach (LabelScopeKey key in activeLabels.Keys)
        {
            ApplyScopeVisibility(key);
        }

        // Cleared so a later call does not try to stop a coroutine that has already ended.
        highlightRoutine = null;
    }

    /// <summary>
    /// No original colors are recorded here, so nothing restores them on its own; a later
    /// ApplyScopeVisibility reapplies only scope colors.
    /// </summary>
    private void ApplyImmediateHighlightColor(Color color)
    {
        foreach (List<GameObject> labelList in activeLabels.Values)
        {
            foreach (GameObject label in labelList)
            {
                if (label == null) continue;
                label.SetActive(true);

                TextMeshPro tmp = label.GetComponent<TextMeshPro>();
                if (tmp != null)
                {
                    tmp.color = color;
                }
            }
        }
    }
}
