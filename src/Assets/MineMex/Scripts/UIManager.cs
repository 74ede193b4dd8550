using System.IO;
using Oculus.Interaction;
using UnityEngine.XR;
#if UNITY_EDITOR
using UnityEditor;
#endif
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;
using TMPro;

public partial class UIManager : MonoBehaviour
{
    private void SyncShapeDialValuesFromGeometry()
    {
        if (geometryManager == null) return;

        SyncWanderPlaneTogglesFromGeometry();

        if (shapeScaleDial != null) shapeScaleDial.SetValueWithoutNotify(geometryManager.shapeScale);
        if (vertexSizeDial != null) vertexSizeDial.SetValueWithoutNotify(geometryManager.vertexSizeMultiplier);
        if (edgeThicknessDial != null) edgeThicknessDial.SetValueWithoutNotify(geometryManager.edgeThicknessMultiplier);
        if (numberingToggle != null) numberingToggle.SetIsOnWithoutNotify(geometryManager.GetSelectedShapeLabelsVisible());
        if (vertexToggle != null) vertexToggle.SetIsOnWithoutNotify(geometryManager.GetSelectedShapeVerticesVisible());
        if (edgeToggle != null) edgeToggle.SetIsOnWithoutNotify(geometryManager.GetSelectedShapeEdgesVisible());
        if (faceToggle != null) faceToggle.SetIsOnWithoutNotify(geometryManager.GetSelectedShapeFacesVisible());
        SetButtonLabel(edgeVisibilityModeButton, $"Edge View: {geometryManager.GetSelectedShapeEdgeVisibilityModeLabel()}");
        SetButtonLabel(vertexEffectCycleButton, $"Vertex FX: {geometryManager.GetSelectedShapeVertexEffectLabel()}");
        SyncVertexEffectPickerButtons();
        SetButtonLabel(edgeEffectCycleButton, $"Edge FX: {geometryManager.GetSelectedShapeEdgeColorEffectLabel()}");
        SyncEdgeEffectPickerButtons();
        SetButtonLabel(faceEffectCycleButton, $"Face FX: {geometryManager.GetSelectedShapeFaceColorEffectLabel()}");
        SyncFaceEffectPickerButtons();
        SetButtonLabel(
            prismaticPointColorPresetButton,
            geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.PrismaticWash
                ? "Prismatic Colors: ON"
                : "Prismatic Colors");
        SetButtonLabel(
            spectralFilamentPresetButton,
            geometryManager.GetSelectedShapeSpectralFilamentPreset()
                ? "Spectral Filament: ON"
                : "Spectral Filament");
        SetButtonLabel(
            surfaceTextureSpectralFilamentButton,
            geometryManager.GetSelectedShapeSpectralFilamentPreset()
                ? "Spectral Filament: ON"
                : "Spectral Filament");
        bool usingFaceRampPresetButtonMode =
            geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.ColorRamp;
        int activeFaceRampStopCountForUi = geometryManager.GetSelectedFaceRampStopCount();
        int activeFaceRampStopIndexForUi = geometryManager.GetSelectedFaceRampActiveStopIndex();
        bool usingFacePaletteButtonMode =
            geometryManager.GetSelectedShapeFaceColorEffectMode() == FaceColorEffectMode.FacePalette;
        int activeFacePaletteFaceCountForUi = geometryManager.GetSelectedFacePaletteFaceCount();
        int activeFacePaletteFaceIndexForUi = geometryManager.GetSelectedFacePaletteActiveFaceIndex();
        SetButtonLabel(
            faceColorRampButton,
            usingFaceRampPresetButtonMode
                ? "Face Gradient: ON"
                : "Face Gradient");
        SetButtonLabel(
            faceColorRampNextStopButton,
            usingFaceRampPresetButtonMode
                ? $"Edit Gradient Stop {activeFaceRampStopIndexForUi + 1}/{Mathf.Max(1, activeFaceRampStopCountForUi)}"
                : "Edit Gradient Stop");
        SetButtonLabel(
            faceColorRampAddStopButton,
            activeFaceRampStopCountForUi >= 250
                ? "Max Stops (250)"
                : $"Add Gradient Stop ({activeFaceRampStopCountForUi}/250)");
        SetButtonLabel(
            faceColorRampRemoveStopButton,
            activeFaceRampStopCountForUi > 1
                ? "Remove Gradient Stop"
                : "Min Stops (1)");
        SetButtonLabel(
            facePaletteButton,
            usingFacePaletteButtonMode
                ? "Face Color Slots: ON"
                : "Face Color Slots");
        SetButtonLabel(
            facePaletteNextFaceButton,
            usingFacePaletteButtonMode
                ? $"Edit Face Slot {activeFacePaletteFaceIndexForUi + 1}/{Mathf.Max(1, activeFacePaletteFaceCountForUi)}"
                : "Edit Face Slot");
        SetButtonLabel(
            facePaletteAddColorButton,
            activeFacePaletteFaceCountForUi >= 250
                ? "Max Face Slots (250)"
                : $"Add Face Slot ({activeFacePaletteFaceCountForUi}/250)");
        SetButtonLabel(
            facePaletteRemoveColorButton,
            activeFacePaletteFaceCountForUi > 1
                ? "Remove Face Slot"
                : "Min Face Slots (1)");
        if (colorCycleSpeedDial != null) colorCycleSpeedDial.SetValueWithoutNotify(geometryManager.colorCycleSpeedMultiplier);
        if (duocylinderMeshContinuityDial != null) duocylinderMeshContinuityDial.SetValueWithoutNotify(geometryManager.duocylinderSurfaceContinuity);
        if (duocylinderColorContinuityDial != null) duocylinderColorContinuityDial.SetValueWithoutNotify(geometryManager.duocylinderColorContinuity);
        SyncSmoothSurfaceControlPresentation();
        if (duoprismSidesADial != null) duoprismSidesADial.SetValueWithoutNotify(geometryManager.GetParametricDuoprismSidesA());
        if (duoprismSidesBDial != null) duoprismSidesBDial.SetValueWithoutNotify(geometryManager.GetParametricDuoprismSidesB());
        if (honeycombExtentDial != null) honeycombExtentDial.SetValueWithoutNotify(geometryManager.GetSelectedHoneycombExtent());
        if (honeycombSpacingDial != null) honeycombSpacingDial.SetValueWithoutNotify(geometryManager.GetSelectedHoneycombSpacing());
        if (honeycombLatticeButton != null)
            SetButtonLabel(
                honeycombLatticeButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Lattice: {geometryManager.GetSelectedHoneycombLatticeLabel()}"
                    : "Honeycomb Lattice");
        if (honeycombNeighborhoodPresetButton != null)
            SetButtonLabel(
                honeycombNeighborhoodPresetButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Focus: {geometryManager.GetSelectedHoneycombNeighborhoodPresetLabel()}"
                    : "Honeycomb Focus");
        if (honeycombSlicePresetButton != null)
            SetButtonLabel(
                honeycombSlicePresetButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Slice: {geometryManager.GetSelectedHoneycombSlicePresetLabel()}"
                    : "Honeycomb Slice");
        if (honeycombOriginButton != null)
            SetButtonLabel(
                honeycombOriginButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Origin: {geometryManager.GetSelectedHoneycombOriginPresetLabel()}"
                    : "Honeycomb Origin");
        if (honeycombOriginXButton != null)
            SetButtonLabel(
                honeycombOriginXButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Origin X: {geometryManager.GetSelectedHoneycombOrigin().x}"
                    : "Honeycomb Origin X");
        if (honeycombOriginYButton != null)
            SetButtonLabel(
                honeycombOriginYButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Origin Y: {geometryManager.GetSelectedHoneycombOrigin().y}"
                    : "Honeycomb Origin Y");
        if (honeycombOriginZButton != null)
            SetButtonLabel(
                honeycombOriginZButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Origin Z: {geometryManager.GetSelectedHoneycombOrigin().z}"
                    : "Honeycomb Origin Z");
        if (honeycombOriginWButton != null)
            SetButtonLabel(
                honeycombOriginWButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Origin W: {geometryManager.GetSelectedHoneycombOrigin().w}"
                    : "Honeycomb Origin W");
        if (honeycombAxisExtentXButton != null)
            SetButtonLabel(
                honeycombAxisExtentXButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Axis X: {geometryManager.GetSelectedHoneycombAxisExtents().x}"
                    : "Honeycomb Axis X");
        if (honeycombAxisExtentYButton != null)
            SetButtonLabel(
                honeycombAxisExtentYButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Axis Y: {geometryManager.GetSelectedHoneycombAxisExtents().y}"
                    : "Honeycomb Axis Y");
        if (honeycombAxisExtentZButton != null)
            SetButtonLabel(
                honeycombAxisExtentZButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Axis Z: {geometryManager.GetSelectedHoneycombAxisExtents().z}"
                    : "Honeycomb Axis Z");
        if (honeycombAxisExtentWButton != null)
            SetButtonLabel(
                honeycombAxisExtentWButton,
                geometryManager.GetSelectedShapeSupportsHoneycombControls()
                    ? $"Honeycomb Axis W: {geometryManager.GetSelectedHoneycombAxisExtents().w}"
                    : "Honeycomb Axis W");
        if (sdfSliceWDial != null) sdfSliceWDial.SetValueWithoutNotify(geometryManager.GetSelectedSdfSliceW());
        if (sdfSliceThicknessDial != null) sdfSliceThicknessDial.SetValueWithoutNotify(geometryManager.GetSelectedSdfSliceThickness());
        if (sdfGridResolutionDial != null) sdfGridResolutionDial.SetValueWithoutNotify(geometryManager.GetSelectedSdfGridResolution());
        if (sdfFractalIterationsDial != null)
        {
            sdfFractalIterationsDial.interactable = geometryManager.GetSelectedShapeSupportsSdfFractalControls();
            sdfFractalIterationsDial.SetValueWithoutNotify(geometryManager.GetSelectedSdfFractalIterations());
        }
        if (sdfFractalBailoutDial != null)
        {
            sdfFractalBailoutDial.interactable = geometryManager.GetSelectedShapeSupportsSdfFractalControls();
            sdfFractalBailoutDial.SetValueWithoutNotify(geometryManager.GetSelectedSdfFractalBailout());
        }
        if (sdfFractalPresetButton != null)
            SetButtonLabel(
                sdfFractalPresetButton,
                geometryManager.GetSelectedShapeSupportsSdfFractalControls()
                    ? $"Fractal Preset: {geometryManager.GetSelectedSdfFractalPresetLabel()}"
                    : "Fractal Preset");
        if (sdfCsgBlendDial != null)
        {
            sdfCsgBlendDial.interactable = geometryManager.GetSelectedShapeSupportsSdfCsgControls();
            sdfCsgBlendDial.SetValueWithoutNotify(geometryManager.GetSelectedSdfCsgBlend());
        }
        if (sdfCsgPresetButton != null)
            SetButtonLabel(
                sdfCsgPresetButton,
                geometryManager.GetSelectedShapeSupportsSdfCsgControls()
                    ? $"CSG Preset: {geometryManager.GetSelectedSdfCsgPresetLabel()}"
                    : "CSG Preset");
        if (polytopeSliceSourceButton != null)
            SetButtonLabel(
                polytopeSliceSourceButton,
                geometryManager.GetSelectedShapeSupportsPolytopeSliceControls()
                    ? $"Slice Source: {geometryManager.GetSelectedPolytopeSliceSourceLabel()}"
                    : "Slice Source");
        if (zonotopeGeneratorCountButton != null)
            SetButtonLabel(
                zonotopeGeneratorCountButton,
                geometryManager.GetSelectedShapeSupportsZonotopeControls()
                    ? $"Zonotope Generators: {geometryManager.GetSelectedZonotopeGeneratorCount()}"
                    : "Zonotope Generators");
        if (zonotopeSpreadButton != null)
            SetButtonLabel(
                zonotopeSpreadButton,
                geometryManager.GetSelectedShapeSupportsZonotopeControls()
                    ? $"Zonotope Spread: {geometryManager.GetSelectedZonotopeSpread():0.00}"
                    : "Zonotope Spread");
        if (zonotopeWShearButton != null)
            SetButtonLabel(
                zonotopeWShearButton,
                geometryManager.GetSelectedShapeSupportsZonotopeControls()
                    ? $"Zonotope W Shear: {geometryManager.GetSelectedZonotopeWShear():0.00}"
                    : "Zonotope W Shear");
        if (convexHullPresetButton != null)
            SetButtonLabel(
                convexHullPresetButton,
                geometryManager.GetSelectedShapeSupportsConvexHullControls()
                    ? $"Convex Hull Preset: {geometryManager.GetSelectedConvexHullPresetLabel()}"
                    : "Convex Hull Preset");
        if (convexHullSpreadButton != null)
            SetButtonLabel(
                convexHullSpreadButton,
                geometryManager.GetSelectedShapeSupportsConvexHullControls()
                    ? $"Convex Hull Spread: {geometryManager.GetSelectedConvexHullSpread():0.00}"
                    : "Convex Hull Spread");
        if (convexHullWStretchButton != null)
            SetButtonLabel(
                convexHullWStretchButton,
                geometryManager.GetSelectedShapeSupportsConvexHullControls()
                    ? $"Convex Hull W Stretch: {geometryManager.GetSelectedConvexHullWStretch():0.00}"
                    : "Convex Hull W Stretch");
        if (customPolyhedralFamilyButton != null)
            SetButtonLabel(
                customPolyhedralFamilyButton,
                geometryManager.GetSelectedShapeSupportsCustomPolyhedralControls()
                    ? $"Polyhedral Base: {geometryManager.GetSelectedCustomPolyhedralFamilyLabel()}"
                    : "Polyhedral Base");
        if (customPolyhedralScaleButton != null)
            SetButtonLabel(
                customPolyhedralScaleButton,
                geometryManager.GetSelectedShapeSupportsCustomPolyhedralControls()
                    ? $"Polyhedral Scale: {geometryManager.GetSelectedCustomPolyhedralScale():0.00}"
                    : "Polyhedral Scale");
        if (customPolyhedralHalfLengthWButton != null)
            SetButtonLabel(
                customPolyhedralHalfLengthWButton,
                geometryManager.GetSelectedShapeSupportsCustomPolyhedralControls()
                    ? $"Polyhedral W Height: {geometryManager.GetSelectedCustomPolyhedralHalfLengthW():0.00}"
                    : "Polyhedral W Height");
        if (customShapeObjModeButton != null)
            SetButtonLabel(
                customShapeObjModeButton,
                geometryManager.GetSelectedShapeSupportsCustomImportControls()
                    ? $"Imported OBJ Mode: {geometryManager.GetSelectedCustomImportMeshModeLabel()}"
                    : "Imported OBJ Mode");
        if (customShapeObjPrismScaleButton != null)
            SetButtonLabel(
                customShapeObjPrismScaleButton,
                geometryManager.GetSelectedShapeSupportsCustomImportControls()
                    ? $"Imported OBJ Scale: {geometryManager.GetSelectedCustomImportMeshPrismScale():0.00}"
                    : "Imported OBJ Scale");
        if (customShapeObjPrismHalfLengthWButton != null)
            SetButtonLabel(
                customShapeObjPrismHalfLengthWButton,
                geometryManager.GetSelectedShapeSupportsCustomImportControls()
                    ? $"Imported OBJ W Extent: {geometryManager.GetSelectedCustomImportMeshPrismHalfLengthW():0.00}"
                    : "Imported OBJ W Extent");
        if (sweepTubePathPresetButton != null)
            SetButtonLabel(
                sweepTubePathPresetButton,
                geometryManager.GetSelectedShapeSupportsSweepTubeControls()
                    ? $"Sweep Path: {geometryManager.GetSelectedSweepTubePathPresetLabel()}"
                    : "Sweep Path");
        if (sweepTubePathSegmentsButton != null)
            SetButtonLabel(
                sweepTubePathSegmentsButton,
                geometryManager.GetSelectedShapeSupportsSweepTubeControls()
                    ? $"Sweep Path Segments: {geometryManager.GetSelectedSweepTubePathSegments()}"
                    : "Sweep Path Segments");
        if (sweepTubeRadialSegmentsButton != null)
            SetButtonLabel(
                sweepTubeRadialSegmentsButton,
                geometryManager.GetSelectedShapeSupportsSweepTubeControls()
                    ? $"Sweep Radial Segments: {geometryManager.GetSelectedSweepTubeRadialSegments()}"
                    : "Sweep Radial Segments");
        if (sweepTubeRadiusButton != null)
            SetButtonLabel(
                sweepTubeRadiusButton,
                geometryManager.GetSelectedShapeSupportsSweepTubeControls()
                    ? $"Sweep Radius: {geometryManager.GetSelectedSweepTubeRadius():0.00}"
                    : "Sweep Radius");
        if (sweepTubeWWarpButton != null)
            SetButtonLabel(
                sweepTubeWWarpButton,
                geometryManager.GetSelectedShapeSupportsSweepTubeControls()
                    ? $"Sweep W Warp: {geometryManager.GetSelectedSweepTubeWWarp():0.00}"
                    : "Sweep W Warp");
        if (halfspaceFamilyButton != null)
            SetButtonLabel(
                halfspaceFamilyButton,
                geometryManager.GetSelectedShapeSupportsHalfspaceControls()
                    ? $"Halfspace Family: {geometryManager.GetSelectedHalfspaceFamilyLabel()}"
                    : "Halfspace Family");
        if (halfspaceOffsetButton != null)
            SetButtonLabel(
                halfspaceOffsetButton,
                geometryManager.GetSelectedShapeSupportsHalfspaceControls()
                    ? $"Halfspace Offset: {geometryManager.GetSelectedHalfspaceOffset():0.00}"
                    : "Halfspace Offset");
        if (halfspaceSkewButton != null)
            SetButtonLabel(
                halfspaceSkewButton,
                geometryManager.GetSelectedShapeSupportsHalfspaceControls()
                    ? $"Halfspace Skew: {geometryManager.GetSelectedHalfspaceSkew():0.00}"
                    : "Halfspace Skew");
        if (coxeterDiagramButton != null)
            SetButtonLabel(
                coxeterDiagramButton,
                geometryManager.GetSelectedShapeSupportsCustomCoxeterControls()
                    ? $"Coxeter Preset: {geometryManager.GetSelectedCustomCoxeterDiagramLabel()}"
                    : "Coxeter Preset");
        if (coxeterActiveNodesButton != null)
            SetButtonLabel(
                coxeterActiveNodesButton,
                geometryManager.GetSelectedShapeSupportsCoxeterActiveNodeControls()
                    ? $"Active Nodes: {geometryManager.GetSelectedCustomCoxeterActiveNodeMaskLabel()}"
                    : "Active Nodes");
        if (coxeterChainM01Button != null)
            SetButtonLabel(
                coxeterChainM01Button,
                geometryManager.GetSelectedShapeSupportsGeneralCoxeterChainControls()
                    ? $"m01: {geometryManager.GetSelectedGeneralCoxeterM01()}"
                    : "m01");
        if (coxeterChainM02Button != null)
            SetButtonLabel(
                coxeterChainM02Button,
                geometryManager.GetSelectedShapeSupportsGeneralCoxeterChainControls()
                    ? $"m02: {geometryManager.GetSelectedFiniteCoxeterM02()}"
                    : "m02");
        if (coxeterChainM03Button != null)
            SetButtonLabel(
                coxeterChainM03Button,
                geometryManager.GetSelectedShapeSupportsGeneralCoxeterChainControls()
                    ? $"m03: {geometryManager.GetSelectedFiniteCoxeterM03()}"
                    : "m03");
        if (coxeterChainM12Button != null)
            SetButtonLabel(
                coxeterChainM12Button,
                geometryManager.GetSelectedShapeSupportsGeneralCoxeterChainControls()
                    ? $"m12: {geometryManager.GetSelectedGeneralCoxeterM12()}"
                    : "m12");
        if (coxeterChainM13Button != null)
            SetButtonLabel(
                coxeterChainM13Button,
                geometryManager.GetSelectedShapeSupportsGeneralCoxeterChainControls()
                    ? $"m13: {geometryManager.GetSelectedFiniteCoxeterM13()}"
                    : "m13");
        if (coxeterChainM23Button != null)
            SetButtonLabel(
                coxeterChainM23Button,
                geometryManager.GetSelectedShapeSupportsGeneralCoxeterChainControls()
                    ? $"m23: {geometryManager.GetSelectedGeneralCoxeterM23()}"
                    : "m23");
        if (coxeterRouteButton != null)
            SetButtonLabel(
                coxeterRouteButton,
                geometryManager.GetSelectedShapeSupportsGeneralCoxeterChainControls()
                    ? $"Coxeter Route: {geometryManager.GetSelectedFiniteCoxeterRouteLabel()}"
                    : "Coxeter Route");
        if (coxeterTruthButton != null)
            SetButtonLabel(
                coxeterTruthButton,
                geometryManager.GetSelectedShapeSupportsGeneralCoxeterChainControls()
                    ? $"Coxeter Truth: {geometryManager.GetSelectedFiniteCoxeterTruthLabel()}"
                    : "Coxeter Truth");
        if (vertexColorPicker != null) vertexColorPicker.SetColorWithoutNotify(geometryManager.GetSelectedShapeVertexColor());
        if (edgeColorPicker != null) edgeColorPicker.SetColorWithoutNotify(geometryManager.GetSelectedShapeEdgeColor());
        if (faceColorPicker != null)
        {
            Color syncedFaceColorForUi = usingFacePaletteButtonMode
                ? geometryManager.GetSelectedFacePaletteActiveFaceColor()
                : usingFaceRampPresetButtonMode
                    ? geometryManager.GetSelectedFaceRampActiveStopColor()
                    : geometryManager.GetSelectedShapeFaceColor();
            faceColorPicker.SetColorWithoutNotify(syncedFaceColorForUi);
        }
        if (faceOpacityDial != null) faceOpacityDial.SetValueWithoutNotify(geometryManager.GetSelectedShapeFaceOpacity());
        if (vertexOpacityDial != null) vertexOpacityDial.SetValueWithoutNotify(geometryManager.GetSelectedShapeVertexOpacity());
        if (vertexTrailLifetimeDial != null) vertexTrailLifetimeDial.SetValueWithoutNotify(geometryManager.GetSelectedShapeVertexTrailLifetime());
        RefreshInlineVisualSizeControlsLayout();
        ApplyDesktopEffectSubsectionLayout();
    }

    private void EnsureFaceOpacityDial()
    {
        if (faceOpacityDial != null) return;
        RectTransform pickerRect = faceColorPicker != null ? faceColorPicker.transform.parent as RectTransform : null;
        RectTransform templateRect =
            colorCycleSpeedDial != null ? colorCycleSpeedDial.transform.parent as RectTransform :
            menuOpacityDial != null ? menuOpacityDial.transform.parent as RectTransform :
            null;
        if (pickerRect == null || templateRect == null || pickerRect.parent == null) return;

        GameObject rowObj = Instantiate(templateRect.gameObject, pickerRect.parent, false);
        rowObj.name = "SldFaceOpacity_Row";
        RectTransform rowRect = rowObj.transform as RectTransform;
        if (rowRect != null)
        {
            rowRect.SetSiblingIndex(pickerRect.GetSiblingIndex() + 1);
            rowRect.anchorMin = pickerRect.anchorMin;
            rowRect.anchorMax = pickerRect.anchorMax;
            rowRect.pivot = pickerRect.pivot;
            float rowSpacing = SectionTopPadding;
            float rowStep = rowRect.sizeDelta.y + rowSpacing;
            rowRect.anchoredPosition = new Vector2(
                pickerRect.anchoredPosition.x,
                pickerRect.anchoredPosition.y - rowStep);

            RectTransform parentSlotRect = pickerRect.parent as RectTransform;
            if (parentSlotRect != null)
            {
                for (int i = 0; i < parentSlotRect.childCount; i++)
                {
                    RectTransform child = parentSlotRect.GetChild(i) as RectTransform;
                    if (child == null || child == rowRect) continue;
                    if (child.anchoredPosition.y < pickerRect.anchoredPosition.y)
                    {
                        child.anchoredPosition = new Vector2(
                            child.anchoredPosition.x,
                            child.anchoredPosition.y - rowStep);
                    }
                }

                parentSlotRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, parentSlotRect.rect.height + rowStep);
                LayoutElement parentSlotLayout = parentSlotRect.GetComponent<LayoutElement>();
                if (parentSlotLayout != null)
                {
                    parentSlotLayout.minHeight += rowStep;
                    parentSlotLayout.preferredHeight += rowStep;
                }
            }
        }

        faceOpacityDial = rowObj.GetComponentInChildren<Slider>(true);
        if (faceOpacityDial != null)
        {
            faceOpacityDial.name = "SldFaceOpacity";
            faceOpacityDial.minValue = 0.05f;
            faceOpacityDial.maxValue = 1f;
            faceOpacityDial.wholeNumbers = false;
            faceOpacityDial.SetValueWithoutNotify(geometryManager != null ? geometryManager.GetSelectedShapeFaceOpacity() : 0.72f);
        }

        Text[] labels = rowObj.GetComponentsInChildren<Text>(true);
        for (int i = 0; i < labels.Length; i++)
        {
            if (labels[i] == null || string.IsNullOrWhiteSpace(labels[i].text)) continue;
            labels[i].text = "Face Opacity";
            break;
        }
    }
}
