/*
 * Scene tests for how the selected 4D shape looks: visibility keys and toggles, labels, colours,
 * size and opacity dials, edge and face effects, surface textures, curved geometry spaces, the
 * hyperbolic point cloud, view helper keys, menu styling and the onboarding gate. Each test builds
 * the main scene without the licence gate through StartScene. It then finds the shape's renderers
 * by GameObject name with Part and checks materials, meshes, transforms and manager state after
 * keys and UI events. The last test works on a standalone SurfaceTextureLibrary instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

public class JobsVisualsTests : SceneFixture
{
    /// <summary>
    /// The saved onboarding flag decides whether the onboarding overlay is up when the scene
    /// starts. The startup intro is dismissed with frames run on either side before the selected
    /// GeometryManager is returned.
    /// </summary>
    private static GeometryManager StartScene(bool onboardingSeen = true)
    {
        PlayerPrefs.SetInt("OnboardingSeen", onboardingSeen ? 1 : 0);
        Host.RunInitializeOnLoadMethods();
        MainScene.Build(withLicenseGate: false);
        Host.Frames(2);
        UnityEngine.Object.FindAnyObjectByType<SelbeDexStartupIntro>().ForceDismiss();
        Host.Frames(2);
        return UnityEngine.Object.FindAnyObjectByType<GeometryManager>();
    }

    /// <summary>
    /// Walks every renderer under root, inactive ones included, and returns the first in hierarchy
    /// order whose GameObject has the given name, or null.
    /// </summary>
    private static Renderer Part(GameObject root, string name)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.gameObject.name == name)
            {
                return renderer;
            }
        }

        return null;
    }

    /// <summary>
    /// The default view shows faces and hides the batched edges. V, G and F toggle vertices, edges
    /// and faces; N shows vertex labels; H swaps in the high-contrast material and back; P turns
    /// off psychedelic mode, which starts on.
    /// </summary>
    [Fact]
    public void VisualChannelKeysTogglesAndEdgeViewDriveTheSelectedShape()
    {
        GeometryManager geometry = StartScene();
        UIManager ui = UnityEngine.Object.FindAnyObjectByType<UIManager>();
        GameObject shape = geometry.GetCurrentShape();
        Renderer vertex = Part(shape, "Vertex_0");
        Renderer edges = Part(shape, "BatchedEdges");
        Renderer face = Part(shape, "Face_00");
        Assert.True(face.enabled && !edges.enabled);

        Tap(KeyCode.V);
        Tap(KeyCode.G);
        Tap(KeyCode.F);
        Assert.True(vertex.enabled && vertex.gameObject.activeSelf);
        Assert.True(edges.enabled && edges.gameObject.activeInHierarchy);
        Assert.False(face.enabled);

        Tap(KeyCode.N);
        Assert.True(geometry.GetSelectedShapeLabelsVisible());
        Assert.Contains(UnityEngine.Object.FindObjectsByType<TMPro.TextMeshPro>(FindObjectsSortMode.None), label => label.text == "V0");

        // The material in use before any change, used to check that H and the shading toggle both
        // restore the same instance.
        Material vertexMaterial = vertex.sharedMaterial;
        Tap(KeyCode.H);
        Assert.Same(UnityEngine.Object.FindAnyObjectByType<ThemeManager>().highContrastTheme, vertex.sharedMaterial);
        Tap(KeyCode.H);
        Assert.Same(vertexMaterial, vertex.sharedMaterial);

        Assert.True(geometry.psychedelicMode);
        Tap(KeyCode.P);
        Assert.False(geometry.psychedelicMode);

        ui.shadingToggle.isOn = true;
        Assert.Same(ui.shadingManager.smoothShadingMaterial, vertex.sharedMaterial);
        ui.shadingToggle.isOn = false;
        Assert.Same(vertexMaterial, vertex.sharedMaterial);

        // Flips the overlay toggle from whatever state it starts in and checks that the overlay
        // follows.
        ui.parallelOverlayToggle.isOn = !ui.overlayManager.IsOverlayActive();
        Assert.Equal(ui.parallelOverlayToggle.isOn, ui.overlayManager.IsOverlayActive());

        Mesh edgeMesh = edges.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(64, edgeMesh.GetIndices(0).Length);
        ui.edgeVisibilityModeButton.onClick.Invoke();
        Host.Frames(2);
        Assert.Equal(EdgeVisibilityMode.FrontLayerOnly, geometry.GetSelectedShapeEdgeVisibilityMode());
        // Front-layer edge view keeps some but not all of the 64 edge indices, between 2 and 62.
        Assert.InRange(edgeMesh.GetIndices(0).Length, 2, 62);
        Assert.Empty(errors);
    }

    /// <summary>
    /// Pooling is off, and the first label group is attached to its target with a 0.1 upward
    /// offset, so V0 sits at exactly that local offset. Hiding and then showing the labels again
    /// should leave an active V0 label.
    /// </summary>
    [Fact]
    public void VertexLabelsKeepTheirGroupOffsetAndComeBackWhenShownAgainWithoutPooling()
    {
        GeometryManager geometry = StartScene();
        LabelManager labels = UnityEngine.Object.FindAnyObjectByType<LabelManager>();
        labels.labelGroups[0].attachToTargetTransform = true;
        labels.labelGroups[0].worldOffset = new Vector3(0f, 0.1f, 0f);
        labels.usePooling = false;
        Tap(KeyCode.V);
        Tap(KeyCode.N);
        TMPro.TextMeshPro label = Array.Find(UnityEngine.Object.FindObjectsByType<TMPro.TextMeshPro>(FindObjectsSortMode.None), l => l.text == "V0");
        Assert.Equal(new Vector3(0f, 0.1f, 0f), label.transform.localPosition);

        geometry.SetSelectionLabelsVisible(false);
        geometry.SetSelectionLabelsVisible(true);
        Host.Frames(1);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<TMPro.TextMeshPro>(FindObjectsSortMode.None), l => l.text == "V0" && l.gameObject.activeInHierarchy);
    }

    /// <summary>
    /// Vertex colour goes through a MaterialPropertyBlock, edge colour through the edges' shared
    /// material, the size dial scales the vertex transform, and the face opacity dial writes alpha
    /// into the face mesh's vertex colours. Then 7 and 8 select edge effects, a second 8 turns them
    /// off, and 6 hides the vertices.
    /// </summary>
    [Fact]
    public void ColourPickersDialsAndEffectKeysRestyleTheSelectedShape()
    {
        GeometryManager geometry = StartScene();
        UIManager ui = UnityEngine.Object.FindAnyObjectByType<UIManager>();
        GameObject shape = geometry.GetCurrentShape();
        Tap(KeyCode.V);
        Tap(KeyCode.G);
        Renderer vertex = Part(shape, "Vertex_0");
        Renderer edges = Part(shape, "BatchedEdges");
        Mesh faceMesh = Part(shape, "Face_00").GetComponent<MeshFilter>().sharedMesh;
        float vertexScale = vertex.transform.localScale.x;
        Assert.Equal(1f, geometry.GetSelectedShapeVertexSizeMultiplier());

        ui.vertexColorPicker.onColorChanged.Invoke(new Color(1f, 0f, 0f, 1f));
        ui.edgeColorPicker.onColorChanged.Invoke(new Color(0f, 1f, 0f, 1f));
        ui.vertexSizeDial.value = 0.5f;
        ui.faceOpacityDial.value = 0.3f;
        Host.Frames(2);
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        vertex.GetPropertyBlock(block);
        Assert.True(block.GetColor("_Color").r > 0.9f && block.GetColor("_Color").g < 0.3f);
        Assert.True(edges.sharedMaterial.color.g > 0.9f && edges.sharedMaterial.color.r < 0.1f);
        // A dial value of 0.5 halves the scale read before any change; for example, 0.2 becomes
        // 0.1.
        Assert.Equal(vertexScale * 0.5f, vertex.transform.localScale.x, 3);
        Assert.Equal(0.3f, faceMesh.colors[0].a, 3);

        Tap(KeyCode.Alpha7);
        Assert.Equal(EdgeColorEffectMode.SolidStrobe, geometry.GetSelectedShapeEdgeColorEffectMode());
        Tap(KeyCode.Alpha8);
        Assert.Equal(EdgeColorEffectMode.RainbowEdges, geometry.GetSelectedShapeEdgeColorEffectMode());
        Color[] rainbow = edges.GetComponent<MeshFilter>().sharedMesh.colors;
        Assert.Equal(64, rainbow.Length);
        // Rainbow mode writes per-vertex colours into the edge mesh, so vertex 0 and vertex 32 get
        // different colours.
        Assert.NotEqual(rainbow[0], rainbow[32]);
        Tap(KeyCode.Alpha8);
        Assert.Equal(EdgeColorEffectMode.Off, geometry.GetSelectedShapeEdgeColorEffectMode());

        ui.faceColorRampButton.onClick.Invoke();
        ui.faceColorPicker.onColorChanged.Invoke(new Color(0f, 0f, 1f, 1f));
        Host.Frames(2);
        Assert.Equal(FaceColorEffectMode.ColorRamp, geometry.GetSelectedShapeFaceColorEffectMode());

        // Psychedelic mode starts on in each fresh scene, so a single P press turns it off.
        Tap(KeyCode.P);
        Assert.False(geometry.psychedelicMode);
        Tap(KeyCode.Alpha6);
        Assert.False(geometry.GetSelectedShapeVerticesVisible());
        Assert.Empty(errors);
    }

    /// <summary>
    /// Textures come from three sources: the Gold preset button, the newest set in the
    /// 4DShapesTextures folder under the data directory, and a URL. A file in the set that does not
    /// decode is passed over, and the set takes its folder's name. The URL import names the texture
    /// after the decoded file name and keeps a copy in the textures folder.
    /// </summary>
    [Fact]
    public void SurfaceTexturesComeFromPresetsTheTexturesFolderAndAUrl()
    {
        GeometryManager geometry = StartScene();
        UIManager ui = UnityEngine.Object.FindAnyObjectByType<UIManager>();
        Material face = Part(geometry.GetCurrentShape(), "Face_00").sharedMaterial;

        ui.surfaceTextureGoldButton.onClick.Invoke();
        Assert.Equal("liquid_gold", face.mainTexture.name);
        Assert.Equal("Liquid Gold", geometry.GetSelectedSurfaceTextureLabel());

        // Any valid PNG will do here; the swatch's pixels do not matter.
        Texture2D swatch = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        byte[] png = swatch.EncodeToPNG();
        string set = Path.Combine(dataDir, "4DShapesTextures", "Basalt");
        Directory.CreateDirectory(set);
        // A few bytes that do not decode as an image, placed beside the valid file in the same
        // set.
        File.WriteAllBytes(Path.Combine(set, "notes.png"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(set, "basalt_albedo.png"), png);
        ui.surfaceTextureImportLatestButton.onClick.Invoke();
        Assert.Equal("Basalt", face.mainTexture.name);

        using (ServeOnce(200, png, out string baseUrl))
        {
            // %20 is decoded, so both the texture and the saved file are named "Slate Tile".
            ui.surfaceTextureUrlInput.text = baseUrl + "sets/Slate%20Tile.png";
            ui.surfaceTextureImportUrlButton.onClick.Invoke();
            StepUntil(() => face.mainTexture.name == "Slate Tile", 300);
        }

        Assert.Equal("Slate Tile", face.mainTexture.name);
        Assert.True(File.Exists(Path.Combine(dataDir, "4DShapesTextures", "Slate Tile.png")));
        Assert.Empty(errors);
    }

    /// <summary>
    /// The space buttons move vertices by formula. In the Poincaré view x becomes
    /// x*1.5/(1+k*|p|^2), where k is the curvature dial; in Klein it becomes x*(1+1.4*(1-|p|));
    /// Euclidean restores the original. For example, a vertex with |p|^2 = 0.5 keeps its x at k=1
    /// and gets 0.75 of it at k=2. R then replaces the hyperbolic cloud.
    /// </summary>
    [Fact]
    public void GeometrySpaceButtonsAndCurvatureReshapeShapesAndRDrawsANewHyperbolicCloud()
    {
        GeometryManager geometry = StartScene();
        UIManager ui = UnityEngine.Object.FindAnyObjectByType<UIManager>();
        // Read in the Euclidean start state as the reference value for every formula below.
        Vector3 euclidean = Part(geometry.GetCurrentShape(), "Vertex_1").transform.localPosition;

        ui.poincareButton.onClick.Invoke();
        // The tesseract button loads a second shape, hence two loaded shapes at the end, and the
        // vertex is looked up again on the new current shape.
        ui.tesseractButton.onClick.Invoke();
        Host.Frames(2);
        Assert.Equal(Shape4D.GeometrySpaceType.Hyperbolic3D_Poincare, geometry.currentSpace);
        Transform vertex = Part(geometry.GetCurrentShape(), "Vertex_1").transform;
        Assert.Equal(euclidean.x * 1.5f / (1f + euclidean.sqrMagnitude), vertex.localPosition.x, 3);

        ui.hyperbolicCurvatureDial.value = 2f;
        Host.Frames(2);
        Assert.Equal(euclidean.x * 1.5f / (1f + 2f * euclidean.sqrMagnitude), vertex.localPosition.x, 3);
        ui.kleinButton.onClick.Invoke();
        Host.Frames(2);
        Assert.Equal(euclidean.x * (1f + 1.4f * (1f - euclidean.magnitude)), vertex.localPosition.x, 3);
        ui.euclideanButton.onClick.Invoke();
        Host.Frames(2);
        Assert.Equal(euclidean.x, vertex.localPosition.x, 3);
        Assert.Equal(2, geometry.GetLoadedShapeCount());

        HyperbolicManager hyperbolic = UnityEngine.Object.FindAnyObjectByType<HyperbolicManager>();
        Transform firstPoint = hyperbolic.transform.GetChild(0);
        Assert.Equal(hyperbolic.pointCount, hyperbolic.GetComponentsInChildren<MeshRenderer>().Length);
        Tap(KeyCode.R);
        // Unity's overloaded equality reports a destroyed object as null, so this shows the old
        // first point is gone.
        Assert.True(firstPoint == null);
        Assert.Equal(hyperbolic.pointCount, hyperbolic.GetComponentsInChildren<MeshRenderer>().Length);
        // At least one geodesic line, and no more than geodesicPairs.
        Assert.InRange(hyperbolic.GetComponentsInChildren<LineRenderer>().Length, 1, hyperbolic.geodesicPairs);
        Assert.Empty(errors);
    }

    /// <summary>
    /// With the parallel overlay on and sliceW set to 1, the slice draws 8 markers. F1 focus view
    /// hides the canvas and the slice and then brings them back. F2 fades the sidebar to 0 and back
    /// to 1, F3 turns the debug overlay off, and a theme colour button applies that theme's
    /// material to the vertices.
    /// </summary>
    [Fact]
    public void ViewHelperKeysThemesAndWSliceMarkers()
    {
        GeometryManager geometry = StartScene();
        UIManager ui = UnityEngine.Object.FindAnyObjectByType<UIManager>();
        Canvas canvas = ui.GetComponent<Canvas>();
        Slice4DVisualizer slice = UnityEngine.Object.FindAnyObjectByType<Slice4DVisualizer>(FindObjectsInactive.Include);
        slice.sliceW = 1f;
        ui.parallelOverlayToggle.isOn = true;
        Host.Frames(2);
        Assert.Equal(8, slice.GetComponentsInChildren<MeshRenderer>().Length);

        Tap(KeyCode.F1);
        Assert.True(ui.focusViewToggle.isOn);
        Assert.False(canvas.enabled || slice.gameObject.activeSelf);
        Tap(KeyCode.F1);
        Assert.True(canvas.enabled && slice.gameObject.activeSelf);

        CanvasGroup sidebar = UnityEngine.Object.FindAnyObjectByType<SidebarVisibilityController>().targetGroup;
        Tap(KeyCode.F2);
        Assert.Equal(0f, sidebar.alpha);
        Tap(KeyCode.F2);
        Assert.Equal(1f, sidebar.alpha);
        DebugOverlayController debug = UnityEngine.Object.FindAnyObjectByType<DebugOverlayController>();
        Tap(KeyCode.F3);
        Assert.False(debug.visible);

        Tap(KeyCode.V);
        Renderer vertex = Part(geometry.GetCurrentShape(), "Vertex_0");
        ui.colorButton2.onClick.Invoke();
        Tap(KeyCode.N);
        Assert.Same(ui.themeManager.colorThemes[1], vertex.sharedMaterial);
        Assert.Empty(errors);
    }

    /// <summary>
    /// The button colour picker sets the hue while the opacity dial sets alpha, so red picked at
    /// 0.2 alpha shows at 0.6, and a dial value of 0.1 ends as alpha 0.35. The background picker
    /// and dial tint the FeatureMenu background. Reset restores the default button colour, clears
    /// the tint, and sets the dial to the default alpha.
    /// </summary>
    [Fact]
    public void MenuColoursOpacityAndResetRestyleTheMenus()
    {
        StartScene();
        UIManager ui = UnityEngine.Object.FindAnyObjectByType<UIManager>();
        Color defaultButton = ui.resetButton.colors.normalColor;

        ui.menuButtonColorPicker.onColorChanged.Invoke(new Color(1f, 0f, 0f, 0.2f));
        ui.menuOpacityDial.value = 0.6f;
        Assert.Equal(new Color(1f, 0f, 0f, 0.6f), ui.resetButton.colors.normalColor);
        ui.menuOpacityDial.value = 0.1f;
        Assert.Equal(0.35f, ui.resetButton.colors.normalColor.a);

        ui.menuBackgroundColorPicker.onColorChanged.Invoke(new Color(0f, 0f, 1f, 1f));
        ui.menuBackgroundOpacityDial.value = 0.6f;
        Image tint = GameObject.Find("FeatureMenu").transform.Find("MenuBackgroundTint").GetComponent<Image>();
        Assert.Equal(new Color(0f, 0f, 1f, 0.6f), tint.color);

        ui.menuThemeResetButton.onClick.Invoke();
        Assert.Equal(defaultButton, ui.resetButton.colors.normalColor);
        Assert.Equal(0f, tint.color.a);
        Assert.Equal(defaultButton.a, ui.menuOpacityDial.value);
        Assert.Empty(errors);
    }

    /// <summary>
    /// With onboarding unseen, V does nothing until Escape closes the overlay. The edge view button
    /// then cycles FrontLayerOnly, BackLayerOnly and All, with edges visible in each.
    /// </summary>
    [Fact]
    public void ShortcutsWaitForTheOnboardingOverlayAndEdgeViewCyclesThroughThreeModes()
    {
        GeometryManager geometry = StartScene(onboardingSeen: false);
        UIManager ui = UnityEngine.Object.FindAnyObjectByType<UIManager>();
        Tap(KeyCode.V);
        Assert.False(geometry.GetSelectedShapeVerticesVisible());
        Tap(KeyCode.Escape);
        Tap(KeyCode.V);
        Assert.True(geometry.GetSelectedShapeVerticesVisible());

        List<string> modes = new List<string>();
        for (int i = 0; i < 3; i++)
        {
            ui.edgeVisibilityModeButton.onClick.Invoke();
            modes.Add(geometry.GetSelectedShapeEdgeVisibilityMode() + " " + geometry.GetSelectedShapeEdgesVisible());
        }

        Assert.Equal(new[] { "FrontLayerOnly True", "BackLayerOnly True", "All True" }, modes);
        Assert.Empty(errors);
    }

    /// <summary>
    /// A standalone library starts with 12 entries and nothing to import. Given a folder set dated
    /// an hour back and a loose PNG written now, import latest picks the newer one. Both are
    /// appended at indexes 12 and 13, older first. A blank URL, a 404 and a non-image body each
    /// report a failure and add no entry, which leaves 14.
    /// </summary>
    [Fact]
    public void TextureLibraryTakesTheNewestSetAndRefusesEmptyUrlsFailedDownloadsAndNonImages()
    {
        SurfaceTextureLibrary library = new GameObject("Textures").AddComponent<SurfaceTextureLibrary>();
        Assert.Equal(12, library.Count);
        Assert.False(library.ImportLatestTextureSet(out _));

        byte[] png = new Texture2D(2, 2).EncodeToPNG();
        string older = Path.Combine(library.EnsureAndGetLibraryFolderPath(), "Old Set");
        Directory.CreateDirectory(older);
        File.WriteAllBytes(Path.Combine(older, "old.png"), png);
        // Backdates the folder so that the loose file written next is clearly the newest.
        Directory.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
        File.WriteAllBytes(Path.Combine(library.EnsureAndGetLibraryFolderPath(), "New Tile.png"), png);
        library.RefreshLibrary();
        Assert.True(library.ImportLatestTextureSet(out string label));
        Assert.Equal("New Tile", label);
        Assert.Equal(new[] { "Old Set", "New Tile" }, new[] { library.GetEntryLabelAt(12), library.GetEntryLabelAt(13) });

        List<string> failures = new List<string>();
        // A single space counts as no URL.
        library.StartCoroutine(library.ImportTextureSetFromUrl(" ", (ok, name, error) => failures.Add(error)));
        using (ServeOnce(404, new byte[0], out string missing))
        {
            // For the 404 case, only success or failure is recorded, not the error text.
            library.StartCoroutine(library.ImportTextureSetFromUrl(missing + "gone.png", (ok, name, error) => failures.Add(ok ? "imported" : "download failed")));
            StepUntil(() => failures.Count == 2, 300);
        }

        using (ServeOnce(200, new byte[] { 60, 104, 116, 109, 108, 62 }, out string page))
        {
            library.StartCoroutine(library.ImportTextureSetFromUrl(page + "index.html", (ok, name, error) => failures.Add(error)));
            StepUntil(() => failures.Count == 3, 300);
        }

        Assert.Equal(new[] { "no URL given", "download failed", "the download is not a PNG or JPEG image" }, failures);
        Assert.Equal(14, library.Count);
    }
}
