/*
 * Holds the shared types, ordering tables and colour palette for the partial VR quick menu
 * controller. Fixed arrays set the order in which tool modes, 4D rotation planes and edge, vertex
 * and face effects are stepped through. Nested classes hold per-pointer input state, saved canvas
 * settings, highlighted targets and an in-progress drag, and a struct carries one menu hit result.
 * Static colours define the panel, button, text and accent palette.
 */
using System.Collections.Generic;
using Unity.XR.CoreUtils;
using TMPro;
using Oculus.Interaction.Input;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.Management;
using UnityEngine.XR.OpenXR;
using UnityEngine.Events;

public partial class VrQuickMenuController : MonoBehaviour
{
    /// <summary>
    /// Seven modes, with index i holding the mode whose value is i (ShapeLibrary 0 to Settings 6);
    /// None and the three aliases are left out, so a lookup by index never yields them.
    /// </summary>
    private static readonly GlobalToolMode[] ToolModeOrder =
    {
        GlobalToolMode.ShapeLibrary,
        GlobalToolMode.EditObjects,
        GlobalToolMode.Appearance,
        GlobalToolMode.Motion,
        GlobalToolMode.Workspace,
        GlobalToolMode.Export,
        GlobalToolMode.Settings
    };

    /// <summary>
    /// None is -1 so that it sits outside the 0 to 6 range used to index ToolModeOrder.
    /// </summary>
    public enum GlobalToolMode
    {
        None = -1,
        ShapeLibrary = 0,
        EditObjects = 1,
        Appearance = 2,
        Motion = 3,
        Workspace = 4,
        Export = 5,
        Settings = 6,
        /// <summary>
        /// These aliases share values with ShapeLibrary, Appearance and Workspace, so Build ==
        /// ShapeLibrary is true, and one switch cannot carry both labels because C# rejects
        /// duplicate case values.
        /// </summary>
        Build = ShapeLibrary,
        Transform = Appearance,
        Analyze = Workspace
    }

    /// <summary>
    /// Four axes give six coordinate planes (4 choose 2), and each appears here once.
    /// </summary>
    private static readonly RotationPlane4D[] InspectorWanderPlaneOrder =
    {
        RotationPlane4D.XY,
        RotationPlane4D.XZ,
        RotationPlane4D.XW,
        RotationPlane4D.YZ,
        RotationPlane4D.YW,
        RotationPlane4D.ZW
    };

    /// <summary>
    /// Eighteen entries with Off first; the array, not the enum's declared values, sets the
    /// stepping order.
    /// </summary>
    private static readonly EdgeColorEffectMode[] InspectorEdgeEffectOrder =
    {
        EdgeColorEffectMode.Off,
        EdgeColorEffectMode.SolidStrobe,
        EdgeColorEffectMode.PrismaticStrobe,
        EdgeColorEffectMode.RainbowEdges,
        EdgeColorEffectMode.Electric,
        EdgeColorEffectMode.Plasma,
        EdgeColorEffectMode.Fire,
        EdgeColorEffectMode.FlowDashes,
        EdgeColorEffectMode.NeonTube,
        EdgeColorEffectMode.EnergyBeam,
        EdgeColorEffectMode.LightningBranches,
        EdgeColorEffectMode.CometTrails,
        EdgeColorEffectMode.DottedChase,
        EdgeColorEffectMode.CircuitPulse,
        EdgeColorEffectMode.BraidedRope,
        EdgeColorEffectMode.GlassFiber,
        EdgeColorEffectMode.EmberSparks,
        EdgeColorEffectMode.SpectralFilament
    };

    /// <summary>
    /// Eleven entries, Off first, in the order the inspector steps through vertex effects.
    /// </summary>
    private static readonly VertexEffectMode[] InspectorVertexEffectOrder =
    {
        VertexEffectMode.Off,
        VertexEffectMode.Glow,
        VertexEffectMode.Pulse,
        VertexEffectMode.Spark,
        VertexEffectMode.Halo,
        VertexEffectMode.Orbit,
        VertexEffectMode.BeaconBlink,
        VertexEffectMode.Trail,
        VertexEffectMode.CometParticles,
        VertexEffectMode.Burst,
        VertexEffectMode.ConstellationPins
    };

    /// <summary>
    /// Eighteen entries, Off first; SpectralFilament here is a FaceColorEffectMode, separate from
    /// the EdgeColorEffectMode of the same name.
    /// </summary>
    private static readonly FaceColorEffectMode[] InspectorFaceEffectOrder =
    {
        FaceColorEffectMode.Off,
        FaceColorEffectMode.HueOrbit,
        FaceColorEffectMode.SolidStrobe,
        FaceColorEffectMode.PastelGradient,
        FaceColorEffectMode.PrismaticWash,
        FaceColorEffectMode.ColorRamp,
        FaceColorEffectMode.FacePalette,
        FaceColorEffectMode.Iridescent,
        FaceColorEffectMode.ContourBands,
        FaceColorEffectMode.HologramScanlines,
        FaceColorEffectMode.Heatmap,
        FaceColorEffectMode.LiquidMetal,
        FaceColorEffectMode.GlassGel,
        FaceColorEffectMode.MoireRipple,
        FaceColorEffectMode.StarfieldShimmer,
        FaceColorEffectMode.CellularVoronoi,
        FaceColorEffectMode.CheckerGrid,
        FaceColorEffectMode.SpectralFilament
    };

    /// <summary>
    /// Mutable state for one XR node's pointer. Hovered, focused, dragged and stick-captured fields
    /// are kept apart, so each can refer to a different control at the same time.
    /// </summary>
    private sealed class PointerState
    {
        public XRNode node;
        public UnityEngine.XR.InputDevice device;
        public Transform rayOrigin;
        public GameObject hoveredTarget;
        public GameObject focusedTarget;
        public Collider hoveredCollider;
        public ScrollRect hoveredScrollRect;
        public Slider hoveredSlider;
        public Scrollbar hoveredScrollbar;
        public VrColorWheelControl hoveredColorWheel;
        public Selectable focusedSelectable;
        public ScrollRect focusedScrollRect;
        public Canvas focusedCanvas;
        public bool hoverCapturesScene;
        public bool previousTriggerPressed;
        public bool previousPrimaryPressed;
        public bool previousMenuGrabPressed;
        public bool previousBackPressed;
        public float nextNavigationAt;
        public PointerEventData pointerEventData;
        public Slider draggedSlider;
        public Scrollbar draggedScrollbar;
        public VrColorWheelControl draggedColorWheel;
        public ShapeAutomationPanelController draggedAutomationPanel;
        public ShapeAutomationPanelResizeHandle draggedAutomationResizeHandle;
        public ShapeAutomationCurveEditorView draggedAutomationCurveEditor;
        public RectTransform draggedControlRect;
        /// <summary>
        /// Starting local point and panel scale, kept together so that later pointer movement can
        /// be measured against where the automation panel drag began.
        /// </summary>
        public Vector2 draggedAutomationStartLocalPoint;
        public float draggedAutomationStartPanelScale;
        /// <summary>
        /// Together with the stickCaptured fields, records which control a thumbstick gesture is
        /// bound to, separate from trigger dragging.
        /// </summary>
        public bool stickGestureActive;
        public Slider stickCapturedSlider;
        public Scrollbar stickCapturedScrollbar;
        public VrColorWheelControl stickCapturedColorWheel;
        public ScrollRect stickCapturedScrollRect;
    }

    /// <summary>
    /// Pairs a highlighted rect and graphic with the scale and colour they had before emphasis.
    /// </summary>
    private sealed class EmphasizedTargetState
    {
        public RectTransform rect;
        public Vector3 originalScale;
        public Graphic graphic;
        public Color originalColor;
    }

    /// <summary>
    /// Snapshot of a canvas's place in the hierarchy (parent and sibling index), its render and
    /// sorting settings, rect layout, transform and pixels-per-unit values.
    /// </summary>
    private sealed class CanvasBindingState
    {
        public Transform parent;
        public int siblingIndex;
        public RenderMode renderMode;
        public Camera worldCamera;
        public bool overrideSorting;
        public int sortingOrder;
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector3 anchoredPosition3D;
        public Vector3 localScale;
        public Quaternion localRotation;
        public float referencePixelsPerUnit;
        public float dynamicPixelsPerUnit;
    }

    /// <summary>
    /// An in-progress drag. The owning pointer is its only activity flag, and the other fields
    /// describe the ray and grab geometry captured for that pointer.
    /// </summary>
    private sealed class DragState
    {
        public PointerState pointer;
        public float rayDistance;
        public float initialRayDistance;
        public Vector3 startRayOriginPosition;
        public Vector3 depthAxis;
        public Vector3 rootOffset;
        public Vector3 localGrabPoint;

        /// <summary>
        /// Derived rather than stored, so a drag cannot be marked active without a pointer.
        /// </summary>
        public bool IsActive => pointer != null;

        public void Clear()
        {
            // Nulling the pointer is what ends the drag; the zeroing below only stops stale
            // geometry from leaking into the next drag.
            pointer = null;
            rayDistance = 0f;
            initialRayDistance = 0f;
            startRayOriginPosition = Vector3.zero;
            depthAxis = Vector3.zero;
            rootOffset = Vector3.zero;
            localGrabPoint = Vector3.zero;
        }
    }

    /// <summary>
    /// Three panel groupings, separate from GlobalToolMode and SectionModeGroup.
    /// </summary>
    private enum FeaturePanelCategory
    {
        Objects,
        MathLab,
        System
    }

    /// <summary>
    /// One hit result for a menu ray. Because default(MenuHit) has valid false, an unset or failed
    /// hit reads as invalid without any extra check.
    /// </summary>
    private struct MenuHit
    {
        public bool valid;
        public Collider collider;
        public GameObject target;
        public Selectable selectable;
        public ScrollRect scrollRect;
        public Slider slider;
        public Scrollbar scrollbar;
        public VrColorWheelControl colorWheel;
        public ShapeAutomationPanelController automationPanel;
        public ShapeAutomationPanelResizeHandle automationResizeHandle;
        public ShapeAutomationCurveEditorView automationCurveEditor;
        public Canvas canvas;
        /// <summary>
        /// Two separate distances are kept; point holds the hit position in world space.
        /// </summary>
        public float distance;
        public float surfaceDistance;
        public Vector3 point;
    }

    /// <summary>
    /// Repeats the seven tool mode names and adds System, with no None and no aliases; as a
    /// separate enum it needs an explicit cast to convert to or from GlobalToolMode.
    /// </summary>
    private enum SectionModeGroup
    {
        ShapeLibrary,
        EditObjects,
        Appearance,
        Motion,
        Workspace,
        Export,
        Settings,
        System
    }

    /// <summary>
    /// Shared by every instance. Readonly fixes only the list reference, and its contents can still
    /// change.
    /// </summary>
    private static readonly List<VrQuickMenuController> ActiveControllers = new List<VrQuickMenuController>();
    /// <summary>
    /// Channels are RGBA in the 0 to 1 range; most surfaces are near-black greys that differ only
    /// in the second or third decimal.
    /// </summary>
    private static readonly Color UiPanelShell = new Color(0.056f, 0.056f, 0.06f, 0.995f);
    private static readonly Color UiPanel = new Color(0.07f, 0.07f, 0.076f, 0.99f);
    private static readonly Color UiPanelRaised = new Color(0.104f, 0.104f, 0.112f, 0.995f);
    private static readonly Color UiCard = new Color(0.082f, 0.082f, 0.09f, 0.985f);
    private static readonly Color UiCardSoft = new Color(0.068f, 0.068f, 0.074f, 0.92f);
    private static readonly Color UiButton = new Color(0.145f, 0.145f, 0.155f, 0.995f);
    private static readonly Color UiButtonMuted = new Color(0.095f, 0.095f, 0.104f, 0.93f);
    /// <summary>
    /// The one saturated blue button colour, set against the grey neutral and muted states.
    /// </summary>
    private static readonly Color UiButtonActive = new Color(0.0f, 0.36f, 0.78f, 0.995f);
    private static readonly Color UiModeTabSelected = new Color(0.205f, 0.205f, 0.22f, 0.995f);
    private static readonly Color UiModeTabHover = new Color(0.182f, 0.182f, 0.194f, 1.0f);
    /// <summary>
    /// Lower alpha (0.62) than the other button colours, so disabled buttons read as faded.
    /// </summary>
    private static readonly Color UiButtonDisabled = new Color(0.066f, 0.066f, 0.072f, 0.62f);
    private static readonly Color UiTextPrimary = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    private static readonly Color UiTitleText = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    private static readonly Color UiTitleOutline = new Color(0f, 0f, 0f, 0.88f);
    private static readonly Color UiTextSecondary = new Color(0.9f, 0.93f, 0.96f, 0.985f);
    private static readonly Color UiTextMuted = new Color(0.65f, 0.7f, 0.76f, 0.9f);
    private static readonly Color UiAccentBlue = new Color(0f, 0.478f, 1f, 0.98f);
    private static readonly Color UiAccentBlueSoft = new Color(0.18f, 0.56f, 1f, 0.98f);
    private static readonly Color UiAccentViolet = new Color(0.64f, 0.56f, 0.84f, 0.98f);
    private static readonly Color UiAccentAmber = new Color(0.9f, 0.66f, 0.26f, 0.98f);
    private static readonly Color UiAccentRose = new Color(0.82f, 0.42f, 0.5f, 0.98f);
    /// <summary>
    /// Static initializers run in declaration order, so UiPanelShell must stay above this line;
    /// otherwise this would read default(Color), which is transparent black.
    /// </summary>
    private static readonly Color UiGrabBridge = UiPanelShell;
}
