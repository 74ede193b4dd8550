/*
 * Holds a list of demo presets and applies one at a time to GeometryManager and ModeManager,
 * stepping forward or backward with wraparound. Presets are filled lazily by EnsurePresets, which
 * substitutes four built-in defaults when the array is null or empty and createDefaultsWhenEmpty
 * is set. Start finds any unassigned managers in the scene, clamps the starting index and can
 * apply that preset at once. Every apply attempt that gets past the preset and GeometryManager
 * checks reports its result through GameEventBus.PublishMessage.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class DemoScenePresetController : MonoBehaviour {
    /// <summary>
    /// KeepCurrent matches neither branch in ApplyDemoByIndex, so the active interaction mode is
    /// left as it is.
    /// </summary>
    public enum DemoInteractionMode {
        KeepCurrent = 0,
        Manipulate = 1,
        Explore = 2
    }

    [System.Serializable]
    public class DemoPreset {
        public Shape4D.Shape4DType shape;
        public Shape4D.GeometrySpaceType space;
        public bool multiShapeMode;

        public string title = "Demo";
        [TextArea(1, 3)]
        public string subtitle = string.Empty;

        /// <summary>
        /// Range only limits the Inspector slider; values set in code are passed on unclamped.
        /// </summary>
        [Range(0.1f, 3f)]
        public float hyperbolicCurvature = 1f;
        public bool psychedelicMode = true;
        public bool autoRotate = true;
        /// <summary>
        /// When false, existing shapes are left in place before the preset's shape is loaded.
        /// </summary>
        public bool clearAllBeforeApply = true;
        /// <summary>
        /// Defaults to Explore, so a preset that does not set this switches the app to Explore
        /// mode.
        /// </summary>
        public DemoInteractionMode modeOverride = DemoInteractionMode.Explore;
        public float shapeScale = 1f;
        public float vertexSizeMultiplier = 1f;
        public float edgeThicknessMultiplier = 1f;
        public float colorCycleSpeedMultiplier = 1f;

        [Range(0f, 1f)]
        public float duocylinderMeshContinuity = 0.72f;
        [Range(0f, 1f)]
        public float duocylinderColorContinuity = 0.8f;
    }

    [Header("References")]
    public GeometryManager geometryManager;
    public ModeManager modeManager;

    [Header("Presets")]
    public bool createDefaultsWhenEmpty = true;
    public DemoPreset[] presets;
    /// <summary>
    /// Kept non-negative by OnValidate; the upper bound is applied only when Start clamps it.
    /// </summary>
    public int startPresetIndex;
    public bool applyPresetOnStart;

    /// <summary>
    /// Set before the preset slot is checked for null, so stepping still moves past an empty slot
    /// even though that apply returns false.
    /// </summary>
    private int currentPresetIndex;

    public int CurrentPresetIndex => currentPresetIndex;
    public int PresetCount => presets != null ? presets.Length : 0;

    /// <summary>
    /// Missing references are found by scene search here, so the applies below need GeometryManager
    /// to exist by Start.
    /// </summary>
    private void Start() {
        if (geometryManager == null) {
            geometryManager = UnityEngine.Object.FindObjectOfType<GeometryManager>();
        }
        if (modeManager == null) {
            modeManager = UnityEngine.Object.FindObjectOfType<ModeManager>();
        }

        EnsurePresets();
        if (PresetCount <= 0) {
            return;
        }

        // E.g. startPresetIndex 7 with 4 presets clamps to 3.
        currentPresetIndex = Mathf.Clamp(startPresetIndex, 0, PresetCount - 1);
        if (applyPresetOnStart) {
            ApplyCurrentDemo();
        }
    }

    /// <summary>
    /// No presets check here; ApplyDemoByIndex runs EnsurePresets itself.
    /// </summary>
    public bool ApplyCurrentDemo() {
        return ApplyDemoByIndex(currentPresetIndex);
    }

    public bool ApplyNextDemo() {
        EnsurePresets();
        if (PresetCount <= 0) {
            return false;
        }

        // Wraps to the first preset; index 3 of 4 gives (3 + 1) % 4 = 0.
        int next = (currentPresetIndex + 1) % PresetCount;
        return ApplyDemoByIndex(next);
    }

    public bool ApplyPreviousDemo() {
        EnsurePresets();
        if (PresetCount <= 0) {
            return false;
        }

        // Adding PresetCount keeps the dividend non-negative, since C# % keeps its sign; index 0
        // of 4 gives (0 - 1 + 4) % 4 = 3.
        int prev = (currentPresetIndex - 1 + PresetCount) % PresetCount;
        return ApplyDemoByIndex(prev);
    }

    /// <summary>
    /// Returns false with a message when there are no presets or no GeometryManager, and silently
    /// when the slot is null. Out-of-range indices are clamped rather than wrapped: -2 becomes 0,
    /// and 9 with 4 presets becomes 3.
    /// </summary>
    public bool ApplyDemoByIndex(int index) {
        EnsurePresets();
        if (PresetCount <= 0) {
            GameEventBus.PublishMessage("No demo presets available.");
            return false;
        }
        if (geometryManager == null) {
            GameEventBus.PublishMessage("Demo presets unavailable: GeometryManager not configured.");
            return false;
        }

        int clamped = Mathf.Clamp(index, 0, PresetCount - 1);
        currentPresetIndex = clamped;

        DemoPreset preset = presets[currentPresetIndex];
        if (preset == null) {
            return false;
        }

        if (preset.clearAllBeforeApply) {
            geometryManager.DeleteAllShapes();
        }

        // Multi-shape mode is switched on for every preset, then space and curvature are set
        // before the shape loads and scale and appearance after it.
        geometryManager.SetMultiShapeMode(true);
        geometryManager.SetSpace(preset.space);
        geometryManager.SetHyperbolicCurvature(preset.hyperbolicCurvature);
        geometryManager.LoadShape(preset.shape);
        geometryManager.SetShapeScale(preset.shapeScale);
        geometryManager.SetVertexSizeMultiplier(preset.vertexSizeMultiplier);
        geometryManager.SetEdgeThicknessMultiplier(preset.edgeThicknessMultiplier);
        geometryManager.SetColorCycleSpeedMultiplier(preset.colorCycleSpeedMultiplier);
        geometryManager.SetDuocylinderSurfaceContinuity(preset.duocylinderMeshContinuity);
        geometryManager.SetDuocylinderColorContinuity(preset.duocylinderColorContinuity);
        geometryManager.SetPsychedelicMode(preset.psychedelicMode);

        // Without a ModeManager the preset still loads; only the mode switch is skipped.
        if (modeManager != null) {
            if (preset.modeOverride == DemoInteractionMode.Manipulate) {
                modeManager.SetMode(InteractionMode.Manipulate);
            } else if (preset.modeOverride == DemoInteractionMode.Explore) {
                modeManager.SetMode(InteractionMode.Explore);
            }
        }
        geometryManager.SetSelectedShapeAutoRotation(preset.autoRotate);

        // A blank title falls back to the 1-based position, e.g. "Demo 2" for index 1; the
        // subtitle gets a ": " prefix only when not blank, giving "Demo loaded [2/4] Braided
        // Duocylinder: Circular braid with high continuity".
        string title = string.IsNullOrWhiteSpace(preset.title) ? $"Demo {currentPresetIndex + 1}" : preset.title.Trim();
        string subtitle = string.IsNullOrWhiteSpace(preset.subtitle) ? string.Empty : $": {preset.subtitle.Trim()}";
        GameEventBus.PublishMessage($"Demo loaded [{currentPresetIndex + 1}/{PresetCount}] {title}{subtitle}");
        return true;
    }

    /// <summary>
    /// A non-empty array is never replaced; with createDefaultsWhenEmpty off an empty array stays
    /// empty and callers report that no presets exist.
    /// </summary>
    private void EnsurePresets() {
        if (presets != null && presets.Length > 0) {
            return;
        }
        if (!createDefaultsWhenEmpty) {
            return;
        }
        presets = CreateDefaultPresets();
    }

    /// <summary>
    /// Builds four new preset instances on each call; fields not listed keep the DemoPreset
    /// defaults, such as clearAllBeforeApply true.
    /// </summary>
    private static DemoPreset[] CreateDefaultPresets() {
        return new[] {
            new DemoPreset {
                title = "Hyperbolic Flow Gallery",
                subtitle = "Twisted torus in curved space",
                shape = Shape4D.Shape4DType.TwistedTorus4D,
                space = Shape4D.GeometrySpaceType.Hyperbolic3D_Poincare,
                hyperbolicCurvature = 1.45f,
                psychedelicMode = true,
                autoRotate = true,
                modeOverride = DemoInteractionMode.Explore,
                shapeScale = 1.05f,
                vertexSizeMultiplier = 0.62f,
                edgeThicknessMultiplier = 0.4f,
                colorCycleSpeedMultiplier = 1.55f,
                duocylinderMeshContinuity = 0.82f,
                duocylinderColorContinuity = 0.9f
            },
            new DemoPreset {
                title = "Braided Duocylinder",
                subtitle = "Circular braid with high continuity",
                shape = Shape4D.Shape4DType.BraidedDuocylinder,
                space = Shape4D.GeometrySpaceType.Euclidean4D,
                hyperbolicCurvature = 1f,
                psychedelicMode = true,
                autoRotate = true,
                modeOverride = DemoInteractionMode.Manipulate,
                shapeScale = 1f,
                vertexSizeMultiplier = 0.58f,
                edgeThicknessMultiplier = 0.33f,
                colorCycleSpeedMultiplier = 1.8f,
                duocylinderMeshContinuity = 0.9f,
                duocylinderColorContinuity = 0.96f
            },
            new DemoPreset {
                title = "Fiber Lattice",
                subtitle = "Hopf torus family showcase",
                shape = Shape4D.Shape4DType.HopfTorusFamily,
                space = Shape4D.GeometrySpaceType.Euclidean4D,
                hyperbolicCurvature = 1f,
                psychedelicMode = true,
                autoRotate = true,
                modeOverride = DemoInteractionMode.Explore,
                shapeScale = 1.12f,
                vertexSizeMultiplier = 0.45f,
                edgeThicknessMultiplier = 0.28f,
                colorCycleSpeedMultiplier = 1.35f,
                duocylinderMeshContinuity = 0.76f,
                duocylinderColorContinuity = 0.84f
            },
            new DemoPreset {
                title = "Tesseract Baseline",
                subtitle = "Reference scene for controls",
                shape = Shape4D.Shape4DType.Tesseract,
                space = Shape4D.GeometrySpaceType.Euclidean4D,
                hyperbolicCurvature = 1f,
                psychedelicMode = true,
                autoRotate = false,
                modeOverride = DemoInteractionMode.Manipulate,
                shapeScale = 1f,
                vertexSizeMultiplier = 1f,
                edgeThicknessMultiplier = 1f,
                colorCycleSpeedMultiplier = 1f,
                duocylinderMeshContinuity = 0.72f,
                duocylinderColorContinuity = 0.8f
            }
        };
    }

    /// <summary>
    /// Runs when Inspector values change in the editor and enforces only the lower bound.
    /// </summary>
    private void OnValidate() {
        if (startPresetIndex < 0) {
            startPresetIndex = 0;
        }
    }
}
