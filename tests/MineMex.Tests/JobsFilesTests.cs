/*
 * Drives the main scene through its file features and checks what lands on disk and what comes
 * back into the scene. It covers custom shape files imported from the upload folder, automation
 * clips written and read as JSON and CSV, creator PNG stills and sequences, interchange mesh and
 * data exports, and favorites and environment layouts. Each test builds the scene, then acts
 * mostly by invoking UI button handlers or tapping keys on the host, advancing frames where the
 * work needs them. It then inspects files under dataDir or the export folders alongside
 * GeometryManager state. Most tests end by asserting that the errors list stayed empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// Jobs 11, 13, 16-19: custom shape files, automation files, creator and interchange exports, favorites, environment recall.
public class JobsFilesTests : SceneFixture
{
    // The main scene behind the licence gate, on a start after the intro and onboarding were seen.
    private static UIManager Scene()
    {
        BuildScene();
        return Find<UIManager>();
    }

    /// <summary>
    /// Opens the automation tools with F5, then presses the random five-second button so the player
    /// holds a fresh random clip, waiting two frames after each step before the player is looked
    /// up. Later tests rely on that clip lasting five seconds.
    /// </summary>
    private static ShapeAutomationPlayer RandomClip()
    {
        Host.TapKey(KeyCode.F5);
        Host.Frames(2);
        Find<ShapeAutomationPanelController>().randomFiveSecondButton.onClick.Invoke();
        Host.Frames(2);
        return Find<ShapeAutomationPlayer>();
    }

    /// <summary>
    /// Holds left Shift around a single tap so the key arrives as a Shift chord, then lets one more
    /// frame pass after the release so the next step starts with no key down.
    /// </summary>
    private static void ShiftTap(KeyCode key)
    {
        Host.PressKey(KeyCode.LeftShift);
        Tap(key);
        Host.ReleaseKey(KeyCode.LeftShift);
        Host.Frames(1);
    }

    [Fact]
    public void CustomShapeTemplatesImportAndTheObjBecomesPrismConeAndSuspension()
    {
        UIManager ui = Scene();
        GeometryManager geometry = Find<GeometryManager>();
        CustomShapeUploadLab lab = Find<CustomShapeUploadLab>();
        string folder = lab.EnsureAndGetUploadFolderPath();

        // Each template button writes a file into the upload folder, and import-latest loads the
        // newest one; the JSON template yields 5 vertices, 10 edges and 10 faces, the counts of a
        // five-cell.
        ui.customShapeWriteJsonTemplateButton.onClick.Invoke();
        ui.customShapeImportLatestButton.onClick.Invoke();
        Assert.Equal(Shape4D.Shape4DType.Custom, geometry.currentShape);
        Assert.Equal(5, CurrentRotatable(geometry).VertexCount);
        Assert.Equal(10, CurrentRotatable(geometry).EdgeCount);
        Assert.Equal(10, CurrentRotatable(geometry).FaceCount);

        // The JSON template is deleted first so the CSV written next is the file import-latest
        // picks; its edge count and source label must match the JSON's, showing both formats
        // describe the same shape.
        File.Delete(Path.Combine(folder, "custom_shape_template.json"));
        ui.customShapeWriteCsvTemplateButton.onClick.Invoke();
        ui.customShapeImportLatestButton.onClick.Invoke();
        Assert.Equal(10, CurrentRotatable(geometry).EdgeCount);
        Assert.Equal("custom_shape_template", geometry.GetCustomShapeSourceLabel());

        // The OBJ template imports as a prism, and the two mode presses turn it into a cone and
        // then a suspension. The counts fit an eight-vertex 3D mesh: doubled for the prism (16),
        // one apex added for the cone (9), and two for the suspension (10).
        ui.customShapeWriteObjTemplateButton.onClick.Invoke();
        ui.customShapeImportLatestButton.onClick.Invoke();
        Host.Frames(2);
        Assert.Equal("custom_shape_prism_template", geometry.GetCustomShapeSourceLabel());
        Assert.Equal(16, CurrentRotatable(geometry).VertexCount);
        ui.customShapeObjModeButton.onClick.Invoke();
        Assert.Equal(9, CurrentRotatable(geometry).VertexCount);
        ui.customShapeObjModeButton.onClick.Invoke();
        Assert.Equal(10, CurrentRotatable(geometry).VertexCount);
        Assert.Empty(errors);
    }

    [Fact]
    public void CustomShapeFilesOfOnlyVerticesMakeAHullAndBrokenFilesAreRefused()
    {
        Scene();
        GeometryManager geometry = Find<GeometryManager>();
        CustomShapeUploadLab lab = Find<CustomShapeUploadLab>();
        string folder = lab.EnsureAndGetUploadFolderPath();
        // With nothing yet written to the upload folder, import reports failure.
        Assert.False(lab.ImportLatestShapeFile(false, false));

        StringBuilder tesseract = new StringBuilder("x,y,z,w\n");
        for (int i = 0; i < 16; i++)
        {
            // Each bit of i picks -1 or +1 for one axis, bit 0 for x through bit 3 for w, so the
            // 16 rows are the corners of a tesseract; i = 5 (binary 0101) gives 1,-1,1,-1. The
            // file lists vertices only, so the importer has to build the hull, whose 32 edges are
            // the tesseract's.
            tesseract.AppendLine($"{(i & 1) * 2 - 1},{(i >> 1 & 1) * 2 - 1},{(i >> 2 & 1) * 2 - 1},{(i >> 3 & 1) * 2 - 1}");
        }

        File.WriteAllText(Path.Combine(folder, "hull.csv"), tesseract.ToString());
        Assert.True(lab.ImportLatestShapeFile(true, false));
        Assert.Equal(16, CurrentRotatable(geometry).VertexCount);
        Assert.Equal(32, CurrentRotatable(geometry).EdgeCount);
        // Importing again with the same arguments, while hull.csv is still the newest file, is
        // expected to fail.
        Assert.False(lab.ImportLatestShapeFile(true, false));

        string[] broken = { "v,1,2\nv,0,0,0,0\n", "o flat\nv 0 0 0\nv 1 0 0\nv 0 1 0\n", "{\"vertices\":[{\"x\":1,\"y\":0,\"z\":0,\"w\":0}]}", "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 7\n" };
        string[] names = { "short_row.csv", "no_face.obj", "one_vertex.json", "missing_vertex.obj" };
        for (int i = 0; i < broken.Length; i++)
        {
            File.WriteAllText(Path.Combine(folder, names[i]), broken[i]);
            // Each broken file is stamped i+1 minutes into the future so it is newer than every
            // earlier file and becomes the one import-latest picks.
            File.SetLastWriteTimeUtc(Path.Combine(folder, names[i]), DateTime.UtcNow.AddMinutes(i + 1));
            // The broken files are a row with too few coordinates, an OBJ with no faces, a JSON
            // with a single vertex, and a face pointing at vertex 7 of 3. Each is refused, and the
            // hull stays the loaded custom shape.
            Assert.False(lab.ImportLatestShapeFile(false, false));
            Assert.Equal("hull", geometry.GetCustomShapeSourceLabel());
        }
    }

    [Fact]
    public void AutomationExportsJsonAndCsvAndImportsBackEqual()
    {
        Scene();
        ShapeAutomationPlayer player = RandomClip();
        ShapeAutomationPanelController panel = Find<ShapeAutomationPanelController>();
        // The CSV text of the clips serves as a comparable fingerprint of their content before any
        // export.
        string exported = ShapeAutomationExporter.ToCsv(player.clips);

        panel.exportJsonCsvButton.onClick.Invoke();
        // The export button writes exactly one JSON and one CSV file, both with the
        // shape_automation_ prefix, into the automation folder under dataDir.
        string folder = Path.Combine(dataDir, "automation");
        Assert.Single(Directory.GetFiles(folder, "shape_automation_*.json"));
        Assert.Single(Directory.GetFiles(folder, "shape_automation_*.csv"));

        // A new random clip must change the fingerprint, or the later equality would prove
        // nothing; importing the latest export must then bring back the exact exported clips.
        panel.randomFiveSecondButton.onClick.Invoke();
        Assert.NotEqual(exported, ShapeAutomationExporter.ToCsv(player.clips));
        panel.importLatestJsonCsvButton.onClick.Invoke();
        Assert.Equal(exported, ShapeAutomationExporter.ToCsv(player.clips));
        Assert.Empty(errors);
    }

    [Fact]
    public void AutomationJsonAndCsvFilesReadTheSameClipsAndBadFilesAreReported()
    {
        Scene();
        ShapeAutomationPlayer player = RandomClip();
        string folder = Path.Combine(dataDir, "automation-test");
        // The automation-test folder has not been written yet, so reading its latest clip file
        // fails with a message instead of throwing.
        Assert.False(ShapeAutomationExporter.TryReadLatestClipFile(folder, out ShapeAutomationImportResult missing));
        Assert.StartsWith("No automation", missing.message);

        // A step curve holds the low value, then the high one; weighted keys keep their weights in both files.
        AnimationCurve step = ShapeAutomationTrack.CreatePresetCurve(ShapeAutomationCurvePreset.Step, 0f, 1f);
        // Evaluating at 0.25 and 0.75 lands on either side of the step, giving 0 and then 1.
        Assert.Equal(new[] { 0f, 1f }, new[] { step.Evaluate(0.25f), step.Evaluate(0.75f) });
        step.AddKey(new Keyframe(0.9f, 0.5f, 0f, 0f, 0.2f, 0.6f) { weightedMode = WeightedMode.Both });
        player.clips[0].tracks[0].curve = step;
        // WriteJsonAndCsv returns both paths in written; each file is read back by path and
        // re-encoded as CSV, and must match the player's clips, so neither format loses curve
        // data.
        Assert.True(ShapeAutomationExporter.WriteJsonAndCsv(player.clips, folder, "clip", out ShapeAutomationExportResult written));
        Assert.True(ShapeAutomationExporter.TryReadClipFile(written.jsonPath, out ShapeAutomationImportResult json));
        Assert.True(ShapeAutomationExporter.TryReadClipFile(written.csvPath, out ShapeAutomationImportResult csv));
        Assert.Equal(ShapeAutomationExporter.ToCsv(player.clips), ShapeAutomationExporter.ToCsv(json.clips));
        Assert.Equal(ShapeAutomationExporter.ToCsv(player.clips), ShapeAutomationExporter.ToCsv(csv.clips));

        // A JSON holding only a format version parses but has no clips; stamped a minute ahead, it
        // becomes the newest file, so read-latest picks it and reports why it failed.
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{ \"formatVersion\": 2 }");
        File.SetLastWriteTimeUtc(Path.Combine(folder, "broken.json"), DateTime.UtcNow.AddMinutes(1));
        Assert.False(ShapeAutomationExporter.TryReadLatestClipFile(folder, out ShapeAutomationImportResult broken));
        Assert.Contains("does not contain automation clips", broken.message);
    }

    // A PNG's width, height and colour type from its header.
    private static int[] PngHeader(string path)
    {
        byte[] png = File.ReadAllBytes(path);
        // Latin1 maps each byte to one character, so the 0x89 signature byte compares intact.
        Assert.Equal("\u0089PNG", Encoding.Latin1.GetString(png, 0, 4));
        // The PNG signature fills bytes 0 to 7 and the IHDR chunk follows, so width sits
        // big-endian in bytes 16 to 19, height in bytes 20 to 23, and colour type in byte 25.
        return new[] { (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23], png[25] };
    }

    /// <summary>
    /// Reads a file as Latin1 so every byte becomes exactly one character, and text checks work
    /// even on files that carry binary content.
    /// </summary>
    private static string Text(string folder, string file)
    {
        return Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(folder, file)));
    }

    [Fact]
    public void CreatorExportWritesATransparentStillAndASequenceWithItsManifest()
    {
        UIManager ui = Scene();
        CreatorExportController creator = Find<CreatorExportController>();
        // A 10-pixel height is below the controller's minimum, so the still is expected at
        // MinExportDimension rather than 10, while the 300-pixel width is kept.
        creator.exportWidth = 300;
        creator.exportHeight = 10;
        creator.sequenceFrameCount = 3;
        Transform shape = Find<GeometryManager>().GetCurrentShape().transform;
        // The shape's rotation is saved so the test can check that the sequence export leaves the
        // shape as it found it.
        Quaternion rotation = shape.rotation;

        ui.creatorExportStillButton.onClick.Invoke();
        Host.Frames(2);
        string still = Directory.GetFiles(creator.ExportFolder, "4DShapes_Transparent_*.png").Single();
        // Colour type 6 in the PNG standard is truecolour with alpha, which is how the still is
        // known to carry transparency.
        Assert.Equal(new[] { 300, CreatorExportController.MinExportDimension, 6 }, PngHeader(still));

        ui.creatorExportSequenceButton.onClick.Invoke();
        // The sequence export runs across frames: IsExporting is set as soon as the button is
        // pressed and cleared within six frames for three images.
        Assert.True(creator.IsExporting);
        Host.Frames(6);
        Assert.False(creator.IsExporting);
        string sequence = Directory.GetDirectories(creator.ExportFolder, "4DShapes_Sequence_*").Single();
        // Frames are numbered from 0001 with four digits; sorting the names makes the check
        // independent of directory listing order.
        Assert.Equal(new[] { "frame_0001.png", "frame_0002.png", "frame_0003.png" },
            Directory.GetFiles(sequence, "*.png").Select(Path.GetFileName).OrderBy(name => name).ToArray());
        string manifest = File.ReadAllText(Path.Combine(sequence, "manifest.json"));
        Assert.Contains("\"frames\": 3,", manifest);
        // No random clip is made in this test, and the manifest records automationRendered as
        // false.
        Assert.Contains("\"automationRendered\": false,", manifest);
        Assert.Equal(rotation, shape.rotation);
        Assert.Empty(errors);
    }

    [Fact]
    public void ASequenceFollowsTheAutomationTimelineOnlyWhileATrackIsAudible()
    {
        Scene();
        ShapeAutomationPlayer player = RandomClip();
        CreatorExportController creator = Find<CreatorExportController>();
        creator.exportWidth = 256;
        creator.exportHeight = 256;
        creator.sequenceFrameCount = 2;
        creator.sequenceDurationSeconds = 2f;
        // The random clip gives one five-second clip whose tracks all count, and the timeline is
        // found even though the creator settings ask for 2 frames over 2 seconds.
        Assert.True(CreatorExportController.TryResolveAutomationTimeline(player, out float duration, out int clips, out int tracks));
        Assert.Equal(5f, duration);
        Assert.Equal(1, clips);
        Assert.Equal(player.clips[0].tracks.Count, tracks);
        // Two frames over two seconds is one frame per second, so stretched over the five-second
        // timeline the sequence needs 5 frames, which the export then writes and records.
        Assert.Equal(5, CreatorExportController.ResolveAutomationSequenceFrameCount(2, 2f, duration));

        creator.ExportTransparentPngSequence();
        // Ten frames let the five-image export finish before the folder is read.
        Host.Frames(10);
        string sequence = Directory.GetDirectories(creator.ExportFolder).Single();
        string manifest = File.ReadAllText(Path.Combine(sequence, "manifest.json"));
        Assert.Contains("\"frames\": 5,", manifest);
        Assert.Contains("\"automationRendered\": true,", manifest);
        Assert.Equal(5, Directory.GetFiles(sequence, "*.png").Length);

        // Once every track is muted, no track is audible, so no automation timeline is resolved.
        player.clips[0].tracks.ForEach(track => track.muted = true);
        Assert.False(CreatorExportController.TryResolveAutomationTimeline(player, out _, out _, out _));
    }

    [Fact]
    public void InterchangeExportWritesEachScopesFormatsWithTheShapesVertices()
    {
        UIManager ui = Scene();
        GeometryManager geometry = Find<GeometryManager>();
        // Only meshes that are active in the hierarchy, hold a shared mesh and have an enabled
        // renderer are summed, giving the vertex count the exports are expected to report.
        int meshVertices = geometry.GetCurrentShape().GetComponentsInChildren<MeshFilter>()
            .Where(filter => filter.gameObject.activeInHierarchy && filter.sharedMesh != null && filter.GetComponent<Renderer>().enabled)
            .Sum(filter => filter.sharedMesh.vertexCount);
        Assert.True(meshVertices > 0);
        string root = Path.Combine(dataDir, "CreatorExports");

        // Each of the four buttons writes its own timestamped folder under CreatorExports, named
        // for its scope.
        ui.creatorExportInterchangeBundleButton.onClick.Invoke();
        ui.creatorExportMeshFormatsButton.onClick.Invoke();
        ui.creatorExportMathDataFormatsButton.onClick.Invoke();
        ui.creatorExportVectorPhysicsFormatsButton.onClick.Invoke();
        string[] mesh = { "mesh.obj", "mesh.mtl", "mesh.stl", "mesh.ply", "mesh.usda", "mesh.fbx", "mesh.bin", "mesh.gltf", "mesh.glb", "mesh.usdz" };
        string[] math = { "mesh.json", "mesh_vertices.csv", "mesh_triangles.csv", "mesh_edges.csv", "source_4d_vertices.csv", "source_4d_topology.json", "mesh_numpy.py", "mesh_matlab.m", "mesh_wolfram.wl", "mesh.npz", "mesh.mat" };
        string[] vector = { "mesh_wire.svg", "mesh.vtk", "mesh.vtp" };
        // Bundle holds every format, Mesh and MathData hold only their own lists, and
        // VectorPhysics holds the mesh formats plus the vector files.
        var scopes = new Dictionary<string, string[]>
        {
            { "Bundle", mesh.Concat(math).Concat(vector).ToArray() },
            { "Mesh", mesh },
            { "MathData", math },
            { "VectorPhysics", mesh.Concat(vector).ToArray() }
        };
        foreach (KeyValuePair<string, string[]> scope in scopes)
        {
            string folder = Directory.GetDirectories(root, "4DShapes_Interchange_" + scope.Key + "_*").Single();
            // Every scope also writes an unsupported-exports list and a manifest; both sides are
            // sorted so the check ignores listing order.
            string[] expected = scope.Value.Concat(new[] { "unsupported_package_exports.json", "export_manifest.json" }).OrderBy(name => name).ToArray();
            Assert.Equal(expected, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name).ToArray());
            string manifest = File.ReadAllText(Path.Combine(folder, "export_manifest.json"));
            Assert.Contains($"\"vertexCount\": {meshVertices},", manifest);
            // The starter shape is a tesseract, so the 4D source reports 16 vertices whatever the
            // triangulated mesh count is.
            Assert.Contains("\"source4DVertexCount\": 16,", manifest);
        }

        string bundle = Directory.GetDirectories(root, "4DShapes_Interchange_Bundle_*").Single();
        // In OBJ each vertex is one line starting with "v ", so counting those lines checks the
        // file against the scene; the glTF position accessor must carry the same count as VEC3
        // elements.
        Assert.Equal(meshVertices, File.ReadAllLines(Path.Combine(bundle, "mesh.obj")).Count(line => line.StartsWith("v ")));
        Assert.Contains($"\"count\": {meshVertices}, \"type\": \"VEC3\"", File.ReadAllText(Path.Combine(bundle, "mesh.gltf")));
        Assert.Empty(errors);
    }

    [Fact]
    public void InterchangeFilesAreWellFormedAndAnEmptySelectionIsRefused()
    {
        Scene();
        string folder = Path.Combine(dataDir, "interchange");
        GameObject shape = Find<GeometryManager>().GetCurrentShape();
        // Exporting the current shape straight into a fixed folder returns the mesh vertex and
        // triangle counts that each file is then checked against.
        Assert.True(InterchangeExportController.TryExportRootsToDirectory(new[] { shape }, folder, InterchangeExportScope.Bundle, out InterchangeExportResult result, out _));
        int vertices = result.VertexCount;
        int triangles = result.TriangleCount;

        // GLB layout per glTF 2.0 is a 12-byte header of magic, version 2 and total length, then a
        // JSON chunk padded to a multiple of 4, whose length sits at byte 12 and type at byte 16.
        // A BIN chunk header follows right after the JSON data. The total is therefore 12 + 8 +
        // jsonLength + 8 + binLength, the 28 in the last check.
        byte[] glb = File.ReadAllBytes(Path.Combine(folder, "mesh.glb"));
        Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
        Assert.Equal(2, BitConverter.ToInt32(glb, 4));
        Assert.Equal(glb.Length, BitConverter.ToInt32(glb, 8));
        int jsonLength = BitConverter.ToInt32(glb, 12);
        Assert.Equal("JSON", Encoding.ASCII.GetString(glb, 16, 4));
        Assert.Equal(0, jsonLength % 4);
        Assert.Equal("BIN\0", Encoding.ASCII.GetString(glb, 24 + jsonLength, 4));
        Assert.Equal(glb.Length, 28 + jsonLength + BitConverter.ToInt32(glb, 20 + jsonLength));

        using (ZipArchive npz = ZipFile.OpenRead(Path.Combine(folder, "mesh.npz")))
        {
            // The npz is a zip of .npy arrays in a fixed order; the first 128 bytes of
            // vertices.npy are read to find the NumPy magic and a shape entry of vertices by 3.
            Assert.Equal(new[] { "vertices.npy", "triangles.npy", "edges.npy", "source4d_vertices.npy", "source4d_rotated.npy" }, npz.Entries.Select(entry => entry.Name).ToArray());
            byte[] npy = new byte[128];
            npz.Entries[0].Open().Read(npy, 0, npy.Length);
            Assert.Equal("\u0093NUMPY", Encoding.Latin1.GetString(npy, 0, 6));
            Assert.Contains($"'shape': ({vertices}, 3)", Encoding.ASCII.GetString(npy));
        }

        using (ZipArchive usdz = ZipFile.OpenRead(Path.Combine(folder, "mesh.usdz")))
        {
            // The usdz is a zip holding a single entry, which must be a USDA text layer.
            Assert.StartsWith("#usda 1.0", new StreamReader(usdz.Entries.Single().Open()).ReadToEnd());
        }

        string ply = Text(folder, "mesh.ply");
        Assert.StartsWith("ply\n", ply);
        Assert.Contains($"\nelement vertex {vertices}\n", ply);
        Assert.Contains($"\nelement face {triangles}\n", ply);
        string stl = Text(folder, "mesh.stl");
        Assert.StartsWith("solid ", stl);
        // An ASCII STL writes one "facet normal" per triangle, so splitting on it yields one more
        // piece than the triangle count.
        Assert.Equal(triangles, stl.Split("facet normal").Length - 1);
        string vtk = Text(folder, "mesh.vtk");
        Assert.StartsWith("# vtk DataFile Version", vtk);
        Assert.Contains($"\nPOINTS {vertices} float\n", vtk);
        Assert.StartsWith("#usda 1.0", Text(folder, "mesh.usda"));

        // An empty root list has no mesh to gather, so the export fails with this exact message.
        Assert.False(InterchangeExportController.TryExportRootsToDirectory(new GameObject[0], folder, InterchangeExportScope.MeshFormats, out _, out string error));
        Assert.Equal("selected shapes did not expose a mesh to export", error);
    }

    [Fact]
    public void FavoritesSaveAndRestoreShapeSetUpsAutomationClipsAndEnvironments()
    {
        UIManager ui = Scene();
        GeometryManager geometry = Find<GeometryManager>();
        // Edge visibility and a 1.7 scale are set before saving so the restore can be checked for
        // more than the shape type.
        geometry.SetSelectionEdgesVisible(true);
        geometry.SetShapeScale(1.7f);
        ui.saveShapeFavoriteButton.onClick.Invoke();
        // Every shape is deleted before restoring, so the single tesseract afterwards must come
        // from the favorite.
        geometry.DeleteAllShapes();
        Host.Frames(2);
        ui.restoreShapeFavoriteButton.onClick.Invoke();
        Host.Frames(2);
        Assert.Equal(1, geometry.GetLoadedShapeCount());
        Assert.Equal(Shape4D.Shape4DType.Tesseract, geometry.currentShape);
        Assert.True(geometry.GetSelectedShapeEdgesVisible());
        Assert.Equal(1.7f, geometry.GetSelectedShapeScale(), 3);

        ShapeAutomationPlayer player = RandomClip();
        string saved = ShapeAutomationExporter.ToCsv(player.clips);
        ui.saveAutomationFavoriteButton.onClick.Invoke();
        Find<ShapeAutomationPanelController>().randomFiveSecondButton.onClick.Invoke();
        ui.applyAutomationFavoriteButton.onClick.Invoke();
        Host.Frames(2);
        // Both CSVs drop their first line and everything up to the first comma of each row, so
        // only the fields after the first column must match between the saved and re-applied
        // clips.
        Assert.Equal(saved.Split('\n').Skip(1).Select(row => row.Substring(row.IndexOf(',') + 1)),
            ShapeAutomationExporter.ToCsv(player.clips).Split('\n').Skip(1).Select(row => row.Substring(row.IndexOf(',') + 1)));

        ui.saveEnvironmentPresetButton.onClick.Invoke();
        // The environment preset was saved with one shape; adding a second and restoring must
        // bring the count back to one, with the saved edge setting.
        geometry.LoadShapeAsNewObject(Shape4D.Shape4DType.Tesseract);
        Assert.Equal(2, geometry.GetLoadedShapeCount());
        ui.restoreEnvironmentPresetButton.onClick.Invoke();
        Host.Frames(2);
        Assert.Equal(1, geometry.GetLoadedShapeCount());
        Assert.True(geometry.GetSelectedShapeEdgesVisible());

        // Each favorite kind now holds one entry, and the favorites file on disk records an entry
        // with kind 2.
        Assert.Equal(1, geometry.GetFavoriteShapeCount());
        Assert.Equal(1, geometry.GetFavoriteAutomationCount());
        Assert.Equal(1, geometry.GetFavoriteEnvironmentCount());
        Assert.Contains("\"kind\": 2", File.ReadAllText(Path.Combine(dataDir, "4d_shapes_favorites.json")));
        Assert.Empty(errors);
    }

    [Fact]
    public void EnvironmentRecallPinsSavesAndRestoresTheLayoutByKeysAndButtons()
    {
        UIManager ui = Scene();
        GeometryManager geometry = Find<GeometryManager>();
        GraphWorkspaceController functionLab = Find<GraphWorkspaceController>();
        string layoutPath = Path.Combine(dataDir, "minemex_ambient_layout.json");

        // Shift with F6 turns ambient mode on, pins the one loaded shape, and leaves the function
        // lab inactive.
        ShiftTap(KeyCode.F6);
        Assert.True(geometry.GetAmbientModeEnabled());
        Assert.Equal(1, geometry.GetAmbientPinnedShapeCount());
        Assert.False(functionLab.IsActive);

        // F6 alone saves an environment favorite and writes the ambient layout file to dataDir.
        Tap(KeyCode.F6);
        Assert.Equal(1, geometry.GetFavoriteEnvironmentCount());
        Assert.True(File.Exists(layoutPath));

        geometry.LoadShapeAsNewObject(Shape4D.Shape4DType.Tesseract);
        // The new shape is moved to a distinctive position so the restore can be checked by its
        // exact coordinates.
        geometry.GetCurrentShape().transform.localPosition = new Vector3(1.5f, 0.25f, 0f);
        ui.saveEnvironmentLayoutButton.onClick.Invoke();
        Assert.Contains("\"shapes\"", File.ReadAllText(layoutPath));
        // Ambient mode is switched off and all shapes are deleted, so the restore has to rebuild
        // both the shapes and the mode from the saved file.
        ui.environmentRecallToggleButton.onClick.Invoke();
        Assert.False(geometry.GetAmbientModeEnabled());
        geometry.DeleteAllShapes();
        Host.Frames(2);
        Assert.Equal(0, geometry.GetLoadedShapeCount());

        ui.restoreEnvironmentLayoutButton.onClick.Invoke();
        Host.Frames(2);
        Assert.Equal(2, geometry.GetLoadedShapeCount());
        Assert.True(geometry.GetAmbientModeEnabled());
        Assert.Equal(new Vector3(1.5f, 0.25f, 0f), geometry.GetCurrentShape().transform.localPosition);

        // F7 leaves a single shape loaded.
        Tap(KeyCode.F7);
        Assert.Equal(1, geometry.GetLoadedShapeCount());
        // Clearing deletes the layout file, after which restoring the ambient layout reports
        // failure.
        ui.clearEnvironmentLayoutButton.onClick.Invoke();
        Assert.False(File.Exists(layoutPath));
        Assert.False(geometry.TryRestoreAmbientLayout(false));
        Assert.Empty(errors);
    }
}
