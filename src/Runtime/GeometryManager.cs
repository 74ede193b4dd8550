/*
 * Edits the look and geometry settings of the selected 4D shapes: face palette entries, edge and
 * face color channels, face opacity, surface textures, 4D rotation reset, mesh and color
 * continuity, custom duoprism side counts and zonotope parameters. Most selection setters pass
 * IterateSelectedShapes a callback that writes into a shape's ShapeDialProfile and then re-applies
 * the affected visual channel to that shape's root. Palette edits call EnsureFacePaletteDefaults
 * before indexing the palette, then switch the shape to face-palette coloring with faces shown.
 * Texture choices use an index where 0 is Default and choice i+1 is library entry i.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;

public partial class GeometryManager : MonoBehaviour
{
    /// <summary>
    /// Grayscale is read as one minus the HSV saturation of the active palette color, so saturation
    /// 0.25 gives 0.75; a gray color gives 1 and a fully saturated one gives 0. Hue and value are
    /// discarded.
    /// </summary>
    public float GetSelectedFacePaletteActiveFaceGrayscale()
    {
        Color.RGBToHSV(GetSelectedFacePaletteActiveFaceColor(), out _, out float saturation, out _);
        return Mathf.Clamp01(1f - saturation);
    }

    public void CycleSelectionFacePaletteActiveFace()
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            // The palette defaults are ensured first, so the modulo below uses the count that
            // EnsureFacePaletteDefaults settles on.
            EnsureFacePaletteDefaults(profile, ResolveEditableFacePaletteCount(shapeRoot, shapeType, profile));
            // Steps the active index forward and wraps past the last color, so with 3 colors index
            // 2 becomes 0. Mathf.Max(1, …) keeps the divisor from being zero when the count is 0.
            profile.facePaletteActiveFaceIndex = (profile.facePaletteActiveFaceIndex + 1) % Mathf.Max(1, profile.facePaletteColorCount);
            // A palette edit forces face-palette coloring and visible faces. It then reapplies
            // opacity, continuity coloring and the psychedelic pass to the root so the change
            // shows.
            profile.faceColorEffectMode = FaceColorEffectMode.FacePalette;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void AddSelectionFacePaletteColor()
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFacePaletteDefaults(profile, ResolveEditableFacePaletteCount(shapeRoot, shapeType, profile));
            // The palette is capped at 250 colors, and a shape already at the cap is skipped
            // unchanged.
            if (profile.facePaletteColorCount >= 250)
            {
                return;
            }

            int newIndex = profile.facePaletteColorCount;
            // The new color is the midpoint of the active color and the default color for the new
            // slot, with the active index clamped into range. For example, black and white blend
            // to mid-gray at t 0.5.
            Color current = GetFacePaletteColor(profile, Mathf.Clamp(profile.facePaletteActiveFaceIndex, 0, profile.facePaletteColorCount - 1));
            Color blend = DefaultFacePaletteColor(newIndex);
            SetFacePaletteColor(profile, newIndex, Color.Lerp(current, blend, 0.5f));

            // The count grows only after the new slot is written, and the new entry becomes the
            // active face.
            profile.facePaletteColorCount = Mathf.Clamp(newIndex + 1, 1, 250);
            profile.facePaletteActiveFaceIndex = newIndex;
            profile.faceColorEffectMode = FaceColorEffectMode.FacePalette;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void RemoveSelectionFacePaletteColor()
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFacePaletteDefaults(profile, ResolveEditableFacePaletteCount(shapeRoot, shapeType, profile));
            // A palette with one color or fewer is left alone, so removal never takes the count
            // below 1.
            if (profile.facePaletteColorCount <= 1)
            {
                return;
            }

            int currentIndex = Mathf.Clamp(profile.facePaletteActiveFaceIndex, 0, profile.facePaletteColorCount - 1);
            // The entry is removed only if the list exists and holds that index, because
            // facePaletteColors can be null or shorter than the count.
            if (profile.facePaletteColors != null && currentIndex < profile.facePaletteColors.Count)
            {
                profile.facePaletteColors.RemoveAt(currentIndex);
            }

            profile.facePaletteColorCount = Mathf.Max(1, profile.facePaletteColorCount - 1);
            // The active index stays on the removed slot, clamped to the new last index. Removing
            // index 3 of 4 colors leaves index 2 active.
            profile.facePaletteActiveFaceIndex = Mathf.Clamp(currentIndex, 0, profile.facePaletteColorCount - 1);
            // Defaults are ensured again with the reduced count so the list and the count agree
            // after the removal.
            EnsureFacePaletteDefaults(profile, profile.facePaletteColorCount);
            profile.faceColorEffectMode = FaceColorEffectMode.FacePalette;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void SetSelectionFacePaletteActiveFaceHue(float value)
    {
        // Mathf.Repeat wraps the hue into [0,1), so 1.25 becomes 0.25 and -0.1 becomes 0.9.
        float hue = Mathf.Repeat(value, 1f);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFacePaletteDefaults(profile, ResolveEditableFacePaletteCount(shapeRoot, shapeType, profile));
            Color current = GetFacePaletteColor(profile, profile.facePaletteActiveFaceIndex);
            // Only the hue is replaced, and the saturation and value of the current color are
            // kept.
            Color.RGBToHSV(current, out _, out float saturation, out float grayscaleValue);
            Color resolved = Color.HSVToRGB(hue, Mathf.Clamp01(saturation), Mathf.Clamp01(grayscaleValue));
            // Alpha comes from the old color but is held in [0.05, 1], so this edit cannot leave
            // the entry fully transparent.
            resolved.a = Mathf.Clamp(current.a, 0.05f, 1f);
            SetFacePaletteColor(profile, profile.facePaletteActiveFaceIndex, resolved);
            profile.faceColorEffectMode = FaceColorEffectMode.FacePalette;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void SetSelectionFacePaletteActiveFaceGrayscale(float value)
    {
        float grayscale = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFacePaletteDefaults(profile, ResolveEditableFacePaletteCount(shapeRoot, shapeType, profile));
            Color current = GetFacePaletteColor(profile, profile.facePaletteActiveFaceIndex);
            // Hue and brightness are kept, and saturation is written as one minus grayscale.
            // Grayscale 0.3 gives saturation 0.7, the inverse of
            // GetSelectedFacePaletteActiveFaceGrayscale.
            Color.RGBToHSV(current, out float hue, out _, out float brightness);
            Color resolved = Color.HSVToRGB(Mathf.Repeat(hue, 1f), Mathf.Clamp01(1f - grayscale), Mathf.Clamp01(brightness));
            resolved.a = Mathf.Clamp(current.a, 0.05f, 1f);
            SetFacePaletteColor(profile, profile.facePaletteActiveFaceIndex, resolved);
            profile.faceColorEffectMode = FaceColorEffectMode.FacePalette;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void SetSelectionFacePaletteActiveFaceColor(Color color)
    {
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            EnsureFacePaletteDefaults(profile, ResolveEditableFacePaletteCount(shapeRoot, shapeType, profile));
            // The color is passed on with its own alpha, with no 0.05 floor applied here, unlike
            // the hue and grayscale setters.
            SetFacePaletteColor(profile, profile.facePaletteActiveFaceIndex, color);
            profile.faceColorEffectMode = FaceColorEffectMode.FacePalette;
            profile.facesVisible = true;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
            ApplyPsychedelicModeToRoot(shapeRoot);
        });
    }

    public void SetSelectionEdgeHue(float value)
    {
        // The edge hue is wrapped once before the loop, and the same value is written to every
        // visited profile.
        float sanitized = Mathf.Repeat(value, 1f);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.edgeHue = sanitized;
            ApplyEdgeColorToRoot(shapeRoot, profile);
        });
        // ApplyEdgeThicknessToLoadedShapes runs once after the loop, not once per shape.
        ApplyEdgeThicknessToLoadedShapes();
    }

    public void SetSelectionEdgeGrayscale(float value)
    {
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.edgeGrayscale = sanitized;
            ApplyEdgeColorToRoot(shapeRoot, profile);
        });
        ApplyEdgeThicknessToLoadedShapes();
    }

    public void SetSelectionEdgeColor(Color color)
    {
        // The color is split once into hue, grayscale and value by ColorToProfileChannels, and the
        // same three numbers go to each selected profile.
        ColorToProfileChannels(color, out float hue, out float grayscale, out float value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.edgeHue = hue;
            profile.edgeGrayscale = grayscale;
            profile.edgeValue = value;
            ApplyEdgeColorToRoot(shapeRoot, profile);
        });
        ApplyEdgeThicknessToLoadedShapes();
    }

    public void SetSelectionFaceHue(float value)
    {
        float sanitized = Mathf.Repeat(value, 1f);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            // Unlike the palette setters, the face hue and grayscale setters leave
            // faceColorEffectMode and facesVisible untouched.
            profile.faceHue = sanitized;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
        });
    }

    public void SetSelectionFaceGrayscale(float value)
    {
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.faceGrayscale = sanitized;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
        });
    }

    public void SetSelectionFaceColor(Color color)
    {
        ColorToProfileChannels(color, out float hue, out float grayscale, out float value);
        float alpha = Mathf.Clamp01(color.a);
        // An alpha at or below BatchedLineThicknessTolerance is treated as unset and replaced by
        // defaultFaceAlpha, so a color passed with alpha 0 gets the default face alpha instead.
        if (alpha <= BatchedLineThicknessTolerance)
        {
            alpha = Mathf.Clamp01(defaultFaceAlpha);
        }
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.faceHue = hue;
            profile.faceGrayscale = grayscale;
            profile.faceValue = value;
            profile.faceAlpha = alpha;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
        });
    }

    public void SetSelectionFaceOpacity(float value)
    {
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.faceAlpha = sanitized;
            ApplySurfaceOpacityToRoot(shapeRoot, profile);
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
        });
        // The message is published once after the loop, with the opacity shown to two decimals and
        // the selection count.
        GameEventBus.PublishMessage($"Face opacity: {sanitized:0.00} ({GetSelectionCount()} selected).");
    }

    public int GetSurfaceTextureChoiceCount()
    {
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        // Choice 0 is the built-in Default, so the count is the number of library entries plus
        // one, or 1 when there is no library.
        return 1 + (library != null ? library.Count : 0);
    }

    public int GetSelectedSurfaceTextureIndex()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        // Returns 0 when there is no profile, no texture id, or an id the library cannot find.
        // Otherwise it returns the library position plus one, in choice-index space.
        if (profile == null || string.IsNullOrWhiteSpace(profile.surfaceTextureId))
        {
            return 0;
        }
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        int index = library != null ? library.IndexOf(profile.surfaceTextureId) : -1;
        if (index < 0) return 0;
        return index + 1;
    }

    public string GetSelectedSurfaceTextureLabel()
    {
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        if (profile == null || string.IsNullOrWhiteSpace(profile.surfaceTextureId))
        {
            return "Default";
        }
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        // The label falls back to "Default" when no texture is set or there is no library.
        return library != null ? library.GetLabel(profile.surfaceTextureId) : "Default";
    }

    public string GetSurfaceTextureChoiceLabel(int index)
    {
        // The index is in choice space, so choice 1 reads library entry 0 and anything at or below
        // 0 is Default.
        if (index <= 0) return "Default";
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        return library != null ? library.GetEntryLabelAt(index - 1) : "Default";
    }

    public string GetSurfaceTextureFolderSummary()
    {
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        return library != null ? library.GetLibraryFolderSummary() : string.Empty;
    }

    public void SelectPreviousSurfaceTextureForSelection()
    {
        // Both arrows go through CycleSurfaceTextureForSelection, which wraps at either end of the
        // choice list.
        CycleSurfaceTextureForSelection(-1);
    }

    public void SelectNextSurfaceTextureForSelection()
    {
        CycleSurfaceTextureForSelection(1);
    }

    public void ClearSelectionSurfaceTexture()
    {
        SetSelectionSurfaceTextureByIndex(0);
    }

    public bool SetSelectionSurfaceTextureById(string textureId)
    {
        // A blank id clears the texture and counts as success. An unknown id publishes a message
        // and returns false, leaving every shape as it was.
        if (string.IsNullOrWhiteSpace(textureId))
        {
            SetSelectionSurfaceTextureByIndex(0);
            return true;
        }

        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        int index = library != null ? library.IndexOf(textureId) : -1;
        if (index < 0)
        {
            GameEventBus.PublishMessage("Texture preset is not available.");
            return false;
        }

        SetSelectionSurfaceTextureByIndex(index + 1);
        return true;
    }

    public bool SetSelectionSurfaceTextureByToken(string value)
    {
        // Tokens are tried in order: clear words first (default, none, off, clear), then an
        // integer choice index, then a match against library ids or labels.
        string normalized = NormalizeSurfaceTextureToken(value);
        if (string.IsNullOrEmpty(normalized) ||
            normalized == "default" ||
            normalized == "none" ||
            normalized == "off" ||
            normalized == "clear")
        {
            SetSelectionSurfaceTextureByIndex(0);
            return true;
        }

        // The raw value, not the normalized one, is parsed with invariant culture. The index is
        // clamped later, so "-1" selects Default and "99" with 3 entries selects choice 3, the
        // last entry.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int requestedIndex))
        {
            SetSelectionSurfaceTextureByIndex(requestedIndex);
            return true;
        }

        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        if (library == null)
        {
            return false;
        }

        // Both the id and the label are normalized, and the first entry that matches either one
        // wins. So "Brick Wall" and "brick_wall" both match an entry labelled "Brick-Wall".
        for (int i = 0; i < library.Count; i++)
        {
            string entryId = NormalizeSurfaceTextureToken(library.GetEntryIdAt(i));
            string entryLabel = NormalizeSurfaceTextureToken(library.GetEntryLabelAt(i));
            if (normalized == entryId || normalized == entryLabel)
            {
                SetSelectionSurfaceTextureByIndex(i + 1);
                return true;
            }
        }

        return false;
    }

    private static string NormalizeSurfaceTextureToken(string value)
    {
        // Keeps only letters and digits and lowercases them with the invariant culture. A null or
        // whitespace value gives an empty string, which the caller treats as a clear request.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var builder = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c))
            {
                builder.Append(char.ToLowerInvariant(c));
            }
        }
        return builder.ToString();
    }

    public void RefreshSurfaceTextureLibrary()
    {
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        library?.RefreshLibrary();
        ApplyVisualChannelsToLoadedShapes();
        // The preset count in the message excludes the Default choice and is floored at 0.
        GameEventBus.PublishMessage($"Texture library refreshed ({Mathf.Max(0, GetSurfaceTextureChoiceCount() - 1)} presets/custom).");
    }

    public bool ImportLatestSurfaceTextureSet()
    {
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        string importedLabel;
        // Returns false and publishes a message when there is no library or the library reports no
        // imported set. On success it selects the last choice, count minus one, but only if a
        // current shape exists.
        if (library == null || !library.ImportLatestTextureSet(out importedLabel))
        {
            GameEventBus.PublishMessage("No texture set found in the 4DShapesTextures import folder.");
            return false;
        }

        GameEventBus.PublishMessage("Imported texture set: " + importedLabel);
        if (GetCurrentShape() != null)
        {
            SetSelectionSurfaceTextureByIndex(Mathf.Max(0, GetSurfaceTextureChoiceCount() - 1));
        }
        return true;
    }

    public IEnumerator ImportSurfaceTextureSetFromUrl(string url)
    {
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        if (library == null)
        {
            GameEventBus.PublishMessage("Texture library is not configured.");
            yield break;
        }

        bool completed = false;
        bool imported = false;
        string importedLabel = string.Empty;
        string error = string.Empty;
        // Waits on the library's import routine. The callback fills these locals, and if the
        // routine ends without calling it, completed stays false and the import is reported as
        // failed.
        yield return library.ImportTextureSetFromUrl(url, (success, label, failure) =>
        {
            completed = true;
            imported = success;
            importedLabel = label;
            error = failure;
        });

        if (!completed || !imported)
        {
            // An empty error string is reported as "unknown error".
            GameEventBus.PublishMessage("Texture URL import failed: " + (string.IsNullOrWhiteSpace(error) ? "unknown error" : error));
            yield break;
        }

        // Loaded shapes have their visual channels reapplied before the last choice is selected, a
        // step ImportLatestSurfaceTextureSet does not take.
        ApplyVisualChannelsToLoadedShapes();
        GameEventBus.PublishMessage("Imported texture URL: " + importedLabel);
        if (GetCurrentShape() != null)
        {
            SetSelectionSurfaceTextureByIndex(Mathf.Max(0, GetSurfaceTextureChoiceCount() - 1));
        }
    }

    public void SetSelectionSurfaceTextureByIndex(int index)
    {
        SurfaceTextureLibrary library = EnsureSurfaceTextureLibrary();
        int choiceCount = Mathf.Max(0, library != null ? library.Count : 0);
        // The index is clamped to [0, entry count]. Choice 0 or a missing library gives an empty
        // id and the Default label, and choice n reads entry n-1.
        int clampedIndex = Mathf.Clamp(index, 0, choiceCount);
        string textureId = clampedIndex <= 0 || library == null ? string.Empty : library.GetEntryIdAt(clampedIndex - 1);
        string textureLabel = clampedIndex <= 0 || library == null ? "Default" : library.GetEntryLabelAt(clampedIndex - 1);
        bool changed = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            if (profile == null) return;
            // Profiles whose id already matches, ignoring case, are skipped, so the message is
            // published only when at least one profile actually changed.
            if (string.Equals(profile.surfaceTextureId, textureId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            ApplySurfaceTextureSelectionToProfile(shapeRoot, shapeType, profile, textureId);
            changed = true;
        });
        if (changed)
        {
            GameEventBus.PublishMessage($"Surface texture: {textureLabel} ({GetSelectionCount()} selected).");
        }
    }

    private void CycleSurfaceTextureForSelection(int direction)
    {
        int choiceCount = GetSurfaceTextureChoiceCount();
        if (choiceCount <= 0) return;
        int currentIndex = GetSelectedSurfaceTextureIndex();
        // Math.Sign limits each call to one step. The double modulo wraps negative sums: with 4
        // choices, stepping back from 0 gives ((0-1)%4+4)%4 = 3, and stepping forward from 3 gives
        // 0.
        int nextIndex = ((currentIndex + Math.Sign(direction)) % choiceCount + choiceCount) % choiceCount;
        SetSelectionSurfaceTextureByIndex(nextIndex);
    }

    public void ResetSelection4DRotation()
    {
        bool reset = false;
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            // Shapes with no rotation controller are skipped. The message is published only if at
            // least one shape was reset.
            Rotatable4DController controller = ResolveRotationControllerForShape(shapeRoot);
            if (controller == null)
            {
                return;
            }

            controller.ResetRotation();
            // After the reset, the profile's autoRotateEnabled setting is applied to the shape
            // again.
            ApplyAutoRotationState(shapeRoot, profile, profile.autoRotateEnabled, null);
            reset = true;
        });
        if (reset)
        {
            GameEventBus.PublishMessage($"Reset 4D rotation for {GetSelectionCount()} selected.");
        }
    }

    public void SetDuocylinderSurfaceContinuity(float value)
    {
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        GameObject shape = GetCurrentShape();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        // Acts on the current shape and its profile only, not the whole selection. The runtime
        // scale is saved into the profile before the refresh, which rebuilds geometry only for
        // types that SupportsContinuityGeometryRebuild accepts.
        PreserveRuntimeScaleInProfile(shape, profile);
        profile.duocylinderSurfaceContinuity = Mathf.Clamp01(value);
        // The shared duocylinderSurfaceContinuity field mirrors the clamped profile value so the
        // message and later reads agree.
        duocylinderSurfaceContinuity = profile.duocylinderSurfaceContinuity;
        RefreshSelectedShapeContinuityPresentation(
            shape,
            shapeType,
            profile,
            SupportsContinuityGeometryRebuild(shapeType));
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Mesh resolution: {duocylinderSurfaceContinuity:0.00} ({DescribeMeshContinuityForShape(shapeType)})");
    }

    public void SetSelectionDuocylinderSurfaceContinuity(float value)
    {
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            PreserveRuntimeScaleInProfile(shapeRoot, profile);
            profile.duocylinderSurfaceContinuity = sanitized;
            RefreshSelectedShapeContinuityPresentation(shapeRoot, shapeType, profile, SupportsContinuityGeometryRebuild(shapeType));
        });
        // After the loop, the shared field is read back from the selected shape instead of being
        // set to the sanitized input.
        duocylinderSurfaceContinuity = GetSelectedShapeMeshContinuity();
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Mesh resolution: {duocylinderSurfaceContinuity:0.00} ({GetSelectionCount()} selected).");
    }

    public void SetDuocylinderColorContinuity(float value)
    {
        GameObject shape = GetCurrentShape();
        Shape4D.Shape4DType shapeType = GetSelectedShapeType();
        ShapeDialProfile profile = GetSelectedShapeDialProfile();
        // Only color continuity changes here, so no scale preservation or geometry rebuild is
        // involved, unlike the surface continuity setter.
        profile.duocylinderColorContinuity = Mathf.Clamp01(value);
        duocylinderColorContinuity = profile.duocylinderColorContinuity;
        ApplyDuocylinderColorContinuityToRoot(shape, shapeType, profile);
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Surface color smoothness: {duocylinderColorContinuity:0.00}");
    }

    public void SetSelectionDuocylinderColorContinuity(float value)
    {
        float sanitized = Mathf.Clamp01(value);
        IterateSelectedShapes((shapeRoot, shapeType, profile) =>
        {
            profile.duocylinderColorContinuity = sanitized;
            ApplyDuocylinderColorContinuityToRoot(shapeRoot, shapeType, profile);
        });
        // The shared color continuity field is refreshed from the selected shape after every
        // selected profile has been written.
        duocylinderColorContinuity = GetSelectedShapeColorContinuity();
        SyncShapePhysicsNow();
        GameEventBus.PublishMessage($"Surface color smoothness: {duocylinderColorContinuity:0.00} ({GetSelectionCount()} selected).");
    }

    public int GetParametricDuoprismSidesA()
    {
        // A custom duoprism returns the selected profile's count, and any other type returns the
        // shared default. Both pass through SanitizeDuoprismSideCount.
        return GetSelectedShapeType() == Shape4D.Shape4DType.DuoprismCustom
            ? SanitizeDuoprismSideCount(GetSelectedShapeDialProfile().duoprismSidesA)
            : SanitizeDuoprismSideCount(defaultDuoprismSidesA);
    }

    public int GetParametricDuoprismSidesB()
    {
        return GetSelectedShapeType() == Shape4D.Shape4DType.DuoprismCustom
            ? SanitizeDuoprismSideCount(GetSelectedShapeDialProfile().duoprismSidesB)
            : SanitizeDuoprismSideCount(defaultDuoprismSidesB);
    }

    public void SetParametricDuoprismSidesA(float value)
    {
        // Slider values are rounded and paired with the other axis's current count, so changing A
        // keeps B. Mathf.RoundToInt rounds halves to even, so 4.5 gives 4.
        SetParametricDuoprismSides(Mathf.RoundToInt(value), GetParametricDuoprismSidesB());
    }

    public void SetParametricDuoprismSidesB(float value)
    {
        SetParametricDuoprismSides(GetParametricDuoprismSidesA(), Mathf.RoundToInt(value));
    }

    public void SetParametricDuoprismSides(int sidesA, int sidesB)
    {
        // The sanitized counts become the shared defaults and are also written into the default
        // DuoprismCustom profile, whether or not a custom duoprism is selected.
        defaultDuoprismSidesA = SanitizeDuoprismSideCount(sidesA);
        defaultDuoprismSidesB = SanitizeDuoprismSideCount(sidesB);

        ShapeDialProfile defaultProfile = EnsureDefaultShapeDialProfile(Shape4D.Shape4DType.DuoprismCustom);
        defaultProfile.duoprismSidesA = defaultDuoprismSidesA;
        defaultProfile.duoprismSidesB = defaultDuoprismSidesB;

        GameObject shape = GetCurrentShape();
        if (shape != null && GetSelectedShapeType() == Shape4D.Shape4DType.DuoprismCustom)
        {
            ShapeDialProfile profile = ResolveShapeDialProfile(shape, Shape4D.Shape4DType.DuoprismCustom);
            profile.duoprismSidesA = defaultDuoprismSidesA;
            profile.duoprismSidesB = defaultDuoprismSidesB;
            // The scale is saved before RebuildRotatableShapeRoot regenerates the root. The
            // refresh after it is called with false, since the rebuild has already run.
            PreserveRuntimeScaleInProfile(shape, profile);
            RebuildRotatableShapeRoot(shape, Shape4D.Shape4DType.DuoprismCustom);
            RefreshSelectedShapeContinuityPresentation(shape, Shape4D.Shape4DType.DuoprismCustom, profile, false);
            SyncShapePhysicsNow();
        }

        GameEventBus.PublishMessage($"Custom duoprism: {defaultDuoprismSidesA}-{defaultDuoprismSidesB}");
    }

    public void CycleZonotopeGeneratorCount()
    {
        // The count steps 4, 5, 6 and back to 4. A count of 6 or more resets to 4, and a count
        // below 4 steps up by one, so 3 becomes 4.
        int next = GetSelectedZonotopeGeneratorCount() >= 6 ? 4 : GetSelectedZonotopeGeneratorCount() + 1;
        SetSelectedZonotopeProfile(
            profile => profile.zonotopeGeneratorCount = next,
            profile => "Zonotope generators: " + ShapeModelFactory4D.GetZonotopeGeneratorCountLabel(profile.zonotopeGeneratorCount));
    }

    public void CycleZonotopeSpread()
    {
        float[] values = new[] { 0.78f, 0.92f, 1f, 1.12f, 1.28f };
        // The current spread is matched to a table entry within BatchedLineThicknessTolerance, and
        // the next entry is chosen, wrapping from 1.28 to 0.78. A spread that matches no entry
        // starts over at 0.78.
        float current = GetSelectedZonotopeSpread();
        int nextIndex = 0;
        for (int i = 0; i < values.Length; i++)
        {
            if (Mathf.Abs(values[i] - current) <= BatchedLineThicknessTolerance)
            {
                nextIndex = (i + 1) % values.Length;
                break;
            }
        }

        SetSelectedZonotopeProfile(
            profile => profile.zonotopeSpread = values[nextIndex],
            profile => "Zonotope spread: " + ShapeModelFactory4D.GetZonotopeSpreadLabel(profile.zonotopeSpread));
    }

    public void CycleZonotopeWShear()
    {
        // The matching works the same way as for spread. The last two entries are the values of
        // DefaultSdfSliceThickness and DefaultVertexTrailLifetimeSeconds, and an unmatched shear
        // falls back to -0.24.
        float[] values = new[] { -0.24f, -0.12f, 0f, DefaultSdfSliceThickness, DefaultVertexTrailLifetimeSeconds };
        float current = GetSelectedZonotopeWShear();
        int nextIndex = 0;
        for (int i = 0; i < values.Length; i++)
        {
            if (Mathf.Abs(values[i] - current) <= BatchedLineThicknessTolerance)
            {
                nextIndex = (i + 1) % values.Length;
                break;
            }
        }

        // The first lambda writes the chosen entry into the profile. The second builds the status
        // message from the value stored in the profile.
        SetSelectedZonotopeProfile(
            profile => profile.zonotopeWShear = values[nextIndex],
            profile => "Zonotope W shear: " + ShapeModelFactory4D.GetZonotopeWShearLabel(profile.zonotopeWShear));
    }
}
