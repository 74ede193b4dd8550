/*
 * Imports user-made 4D shapes from a folder under Application.persistentDataPath and hands them to
 * the GeometryManager. ImportLatestShapeFile picks the newest file with a listed extension, and
 * ImportShapeFile dispatches on that extension: OBJ text becomes a 3D mesh for
 * SetCustomImportedObjPrismSource, while JSON and CSV are parsed into a ShapeFile that BuildModel
 * turns into a ShapeModel4D. After a successful apply, the file's path and write time are stored,
 * so a later onlyIfChanged call skips that unchanged file. The template writers put example files
 * in the same folder, which EnsureAndGetUploadFolderPath creates when needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class CustomShapeUploadLab : MonoBehaviour
{
    [Header("References")]
    public GeometryManager geometryManager;

    [Header("Upload Folder")]
    public string uploadFolderName = "4DShapes/Shapes";
    /// <summary>
    /// File extensions are lower-cased before this list is searched, so entries must be lower case
    /// and include the dot.
    /// </summary>
    public string[] shapeFileExtensions = { ".json", ".csv", ".obj" };

    /// <summary>
    /// These are set only after a successful apply, so a file that failed is tried again on the
    /// next onlyIfChanged call.
    /// </summary>
    private string lastImportedPath = string.Empty;
    private DateTime lastImportedWriteTimeUtc;

    /// <summary>
    /// JsonUtility reads and writes these field names as the JSON keys, with each vertex as an
    /// object holding x, y, z and w.
    /// </summary>
    [Serializable]
    private class ShapeFile
    {
        public string name;
        public List<Vector4> vertices = new List<Vector4>();
        public List<EdgeEntry> edges = new List<EdgeEntry>();
        public List<FaceEntry> faces = new List<FaceEntry>();
    }

    /// <summary>
    /// Zero-based indices into the vertex list.
    /// </summary>
    [Serializable]
    private class EdgeEntry
    {
        public int a;
        public int b;
    }

    /// <summary>
    /// Each face's index array is wrapped in an object because JsonUtility cannot serialize a list
    /// of arrays directly.
    /// </summary>
    [Serializable]
    private class FaceEntry
    {
        public int[] vertices;
    }

    public string EnsureAndGetUploadFolderPath()
    {
        string path = Path.Combine(Application.persistentDataPath, uploadFolderName);
        // CreateDirectory does nothing when the folder already exists, so every caller can go
        // through this method.
        Directory.CreateDirectory(path);
        return path;
    }

    public bool ImportLatestShapeFile(bool onlyIfChanged, bool announce)
    {
        string folder = EnsureAndGetUploadFolderPath();
        // GetFiles is not recursive, so only files directly in the folder count; among them, the
        // latest last-write time wins.
        FileInfo latest = new DirectoryInfo(folder).GetFiles()
            .Where(file => shapeFileExtensions.Contains(file.Extension.ToLowerInvariant()))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault();

        if (latest == null)
        {
            GameEventBus.PublishMessage($"No custom shape file ({string.Join(", ", shapeFileExtensions)}) in {folder}.");
            return false;
        }

        // Both the path and the write time must match for a skip. Saving the same file again
        // changes its write time and brings a re-import, and a call without onlyIfChanged always
        // re-imports.
        if (onlyIfChanged && latest.FullName == lastImportedPath && latest.LastWriteTimeUtc == lastImportedWriteTimeUtc)
        {
            return false;
        }

        return ImportShapeFile(latest, announce);
    }

    public bool ReapplyLastImportedShape()
    {
        // The && stops before the geometry manager is used when none could be found.
        return ResolveGeometryManager() != null && geometryManager.ReapplyCustomShapeOverride(true);
    }

    public void OpenUploadFolderInFileBrowser(bool announce)
    {
        string folder = EnsureAndGetUploadFolderPath();
        Application.OpenURL("file://" + folder);
        if (announce)
        {
            GameEventBus.PublishMessage("Opened custom shape folder: " + folder);
        }
    }

    public void WriteJsonTemplateFile(string fileName, bool overwrite, bool announce)
    {
        // The JSON and CSV templates both describe this same five-cell, built at size 1.
        ShapeModel4D model = ShapeModelFactory4D.CreateFiveCell(1f);
        ShapeFile file = new ShapeFile { name = "5-cell template" };
        file.vertices.AddRange(model.Vertices);
        // Each edge pair's x and y become the a and b keys.
        file.edges.AddRange(model.EdgePairs.Select(edge => new EdgeEntry { a = edge.x, b = edge.y }));
        file.faces.AddRange(model.FacePolygons.Select(face => new FaceEntry { vertices = face }));
        WriteTemplateFile(fileName, JsonUtility.ToJson(file, true), overwrite, announce);
    }

    public void WriteCsvTemplateFile(string fileName, bool overwrite, bool announce)
    {
        ShapeModel4D model = ShapeModelFactory4D.CreateFiveCell(1f);
        StringBuilder text = new StringBuilder();
        text.AppendLine("# 5-cell template. Rows: v,x,y,z,w (a vertex) | e,a,b (an edge) | f,a,b,c,... (a face); indices start at 0.");
        text.AppendLine("# Vertices only: the shape becomes their 4D convex hull.");
        foreach (Vector4 vertex in model.Vertices)
        {
            // Invariant culture and the 0.###### pattern give a period as the decimal point, at
            // most six decimals and no trailing zeros, so 0.5 prints as 0.5 and 1 as 1.
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "v,{0:0.######},{1:0.######},{2:0.######},{3:0.######}", vertex.x, vertex.y, vertex.z, vertex.w));
        }

        foreach (Vector2Int edge in model.EdgePairs)
        {
            text.AppendLine($"e,{edge.x},{edge.y}");
        }

        foreach (int[] face in model.FacePolygons)
        {
            text.AppendLine("f," + string.Join(",", face));
        }

        WriteTemplateFile(fileName, text.ToString(), overwrite, announce);
    }

    public void WriteObjTemplateFile(string fileName, bool overwrite, bool announce)
    {
        // OBJ indices start at 1, so the eight corners are numbered 1 to 8, and each of the six
        // faces is a quad.
        const string Cube =
            "# Cube template: a 3D mesh becomes a 4D prism, cone or suspension (Custom import mode).\n" +
            "o cube\n" +
            "v -1 -1 -1\nv 1 -1 -1\nv 1 1 -1\nv -1 1 -1\nv -1 -1 1\nv 1 -1 1\nv 1 1 1\nv -1 1 1\n" +
            "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n";
        WriteTemplateFile(fileName, Cube, overwrite, announce);
    }

    private void WriteTemplateFile(string fileName, string text, bool overwrite, bool announce)
    {
        string path = Path.Combine(EnsureAndGetUploadFolderPath(), fileName);
        // An existing file is kept unless overwrite is set, and this message is published even
        // when announce is false.
        if (File.Exists(path) && !overwrite)
        {
            GameEventBus.PublishMessage("Custom shape template already exists: " + path);
            return;
        }

        File.WriteAllText(path, text);
        if (announce)
        {
            GameEventBus.PublishMessage("Custom shape template written: " + path);
        }
    }

    private GeometryManager ResolveGeometryManager()
    {
        if (geometryManager == null)
        {
            // FindObjectsInactive.Include lets the search also find a manager on an inactive
            // object; the result is cached in the field for later calls.
            geometryManager = FindAnyObjectByType<GeometryManager>(FindObjectsInactive.Include);
        }

        if (geometryManager == null)
        {
            GameEventBus.PublishMessage("Custom shape import needs a geometry manager.");
        }

        return geometryManager;
    }

    private bool ImportShapeFile(FileInfo file, bool announce)
    {
        if (ResolveGeometryManager() == null)
        {
            return false;
        }

        // The file name without its extension is the label passed to the geometry manager.
        string label = Path.GetFileNameWithoutExtension(file.Name);
        string text = File.ReadAllText(file.FullName);
        string error;
        bool applied;
        // Extensions are compared ignoring case here, consistent with the lower-casing used when
        // the file was picked.
        if (file.Extension.Equals(".obj", StringComparison.OrdinalIgnoreCase))
        {
            // When parsing fails, the manager is never called and error holds the reason. When
            // parsing succeeds but the manager returns false, error is empty and the message below
            // ends with a bare full stop.
            applied = TryParseObj(text, out List<Vector3> meshVertices, out List<int[]> meshFaces, out error)
                && geometryManager.SetCustomImportedObjPrismSource(meshVertices, meshFaces, label, true, announce);
        }
        else
        {
            // Any extension other than .obj and .json is read as CSV.
            bool parsed = file.Extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
                ? TryParseJson(text, out ShapeFile shape, out error)
                : TryParseCsv(text, out shape, out error);
            applied = parsed && geometryManager.SetCustomShapeModel(BuildModel(shape), label, true, announce);
        }

        if (!applied)
        {
            GameEventBus.PublishMessage($"Custom shape file {file.Name} was not applied{(string.IsNullOrEmpty(error) ? "." : ": " + error)}");
            return false;
        }

        lastImportedPath = file.FullName;
        lastImportedWriteTimeUtc = file.LastWriteTimeUtc;
        return true;
    }

    // No edges: the faces' sides are the edges; neither edges nor faces: the convex hull of the vertices.
    private static ShapeModel4D BuildModel(ShapeFile shape)
    {
        // Edges from the file are kept as given; faces without an index array are dropped.
        List<Vector2Int> edges = shape.edges.Select(edge => new Vector2Int(edge.a, edge.b)).ToList();
        List<int[]> faces = shape.faces.Where(face => face != null && face.vertices != null).Select(face => face.vertices).ToList();
        // Vertices alone give their convex hull. Edges without faces give a model with no faces,
        // and faces without edges get their edges from the faces' sides.
        if (edges.Count == 0 && faces.Count == 0)
        {
            return ConvexPolytopeGenerator4D.CreateConvexHull(shape.vertices, 1f, 1e-5f);
        }

        if (edges.Count == 0)
        {
            HashSet<Vector2Int> sides = new HashSet<Vector2Int>();
            foreach (int[] face in faces)
            {
                for (int i = 0; i < face.Length; i++)
                {
                    int a = face[i];
                    int b = face[(i + 1) % face.Length];
                    // Each side is stored as (smaller, larger), so a side shared by two faces is
                    // added only once. For example, face {2, 0, 1} gives sides (0,2), (0,1) and
                    // (1,2), wrapping from the last index back to the first.
                    sides.Add(new Vector2Int(Mathf.Min(a, b), Mathf.Max(a, b)));
                }
            }

            edges.AddRange(sides);
        }

        return new ShapeModel4D(shape.vertices.ToArray(), edges, faces);
    }

    private static bool TryParseJson(string text, out ShapeFile shape, out string error)
    {
        error = string.Empty;
        try
        {
            // JsonUtility throws ArgumentException on text that is not valid JSON; keys missing
            // from the text keep the field initialisers.
            shape = JsonUtility.FromJson<ShapeFile>(text);
        }
        catch (ArgumentException exception)
        {
            shape = null;
            error = "not valid JSON (" + exception.Message + ")";
            return false;
        }

        if (shape == null || shape.vertices == null || shape.vertices.Count < 2)
        {
            error = "it has fewer than 2 vertices";
            return false;
        }

        // These replace edge or face lists read as null, so BuildModel can enumerate both.
        shape.edges ??= new List<EdgeEntry>();
        shape.faces ??= new List<FaceEntry>();
        return true;
    }

    /// <summary>
    /// Rows split on comma, semicolon or tab. A leading v, vertex, e, edge, f or face tag, in any
    /// case, picks the row kind, and an untagged row is a vertex. Blank lines and lines starting
    /// with # are skipped, and the first bad row stops the parse with an error naming that line,
    /// counting from 1.
    /// </summary>
    private static bool TryParseCsv(string text, out ShapeFile shape, out string error)
    {
        shape = new ShapeFile();
        error = string.Empty;
        // Splitting on newlines alone leaves the carriage returns of Windows line ends, which Trim
        // then removes.
        string[] lines = text.Split('\n');
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            string line = lines[lineIndex].Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            string[] cells = line.Split(',', ';', '\t').Select(cell => cell.Trim()).ToArray();
            // Only the first letter decides the kind, so e and edge both reach the edge branch,
            // while v or vertex falls through to the vertex branch.
            string tag = cells[0].ToLowerInvariant();
            bool tagged = tag == "v" || tag == "vertex" || tag == "e" || tag == "edge" || tag == "f" || tag == "face";
            string[] values = tagged ? cells.Skip(1).ToArray() : cells;
            // Before any vertex has been read, an untagged row that does not start with a number
            // is taken as a header and skipped, so x,y,z,w on the first line is allowed. After
            // that, such a row fails as a vertex.
            if (!tagged && shape.vertices.Count == 0 && !float.TryParse(cells[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                continue;
            }

            if (tagged && tag[0] == 'e')
            {
                if (values.Length != 2 || !TryParseInts(values, out int[] pair))
                {
                    error = $"line {lineIndex + 1} is not an edge (e,a,b)";
                    return false;
                }

                shape.edges.Add(new EdgeEntry { a = pair[0], b = pair[1] });
            }
            else if (tagged && tag[0] == 'f')
            {
                if (values.Length < 3 || !TryParseInts(values, out int[] face))
                {
                    error = $"line {lineIndex + 1} is not a face (f,a,b,c,...)";
                    return false;
                }

                shape.faces.Add(new FaceEntry { vertices = face });
            }
            else
            {
                float[] coordinates = new float[4];
                // Three or four coordinates are accepted. With three, w stays 0 from the fresh
                // array, so 1,2,3 gives (1, 2, 3, 0).
                bool numeric = values.Length >= 3 && values.Length <= 4;
                for (int i = 0; numeric && i < values.Length; i++)
                {
                    numeric = float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out coordinates[i]);
                }

                if (!numeric)
                {
                    error = $"line {lineIndex + 1} is not a vertex (x,y,z,w)";
                    return false;
                }

                shape.vertices.Add(new Vector4(coordinates[0], coordinates[1], coordinates[2], coordinates[3]));
            }
        }

        // Edges and faces without at least two vertices do not make a shape.
        if (shape.vertices.Count < 2)
        {
            error = "it has fewer than 2 vertices";
            return false;
        }

        return true;
    }

    private static bool TryParseInts(string[] values, out int[] result)
    {
        // On failure the result is only partly filled; the callers then return false and discard
        // it.
        result = new int[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            if (!int.TryParse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out result[i]))
            {
                return false;
            }
        }

        return true;
    }

    // OBJ: "v x y z" and "f a b c ..." with 1-based (or negative, relative) indices; texture/normal parts ignored.
    private static bool TryParseObj(string text, out List<Vector3> vertices, out List<int[]> faces, out string error)
    {
        vertices = new List<Vector3>();
        faces = new List<int[]>();
        error = string.Empty;
        string[] lines = text.Split('\n');
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            // A null separator splits on any whitespace, so tabs and repeated spaces also separate
            // values.
            string[] parts = lines[lineIndex].Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                continue;
            }

            // Only lines whose first token is exactly v or f count; o, vn, vt, comments and all
            // other lines are ignored.
            if (parts[0] == "v")
            {
                float[] xyz = new float[3];
                for (int i = 0; i < 3; i++)
                {
                    // Extra values after z, such as a fourth coordinate, are ignored; a line with
                    // fewer than three values fails on the first pass.
                    if (parts.Length < 4 || !float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]))
                    {
                        error = $"line {lineIndex + 1} is not a vertex (v x y z)";
                        return false;
                    }
                }

                vertices.Add(new Vector3(xyz[0], xyz[1], xyz[2]));
            }
            else if (parts[0] == "f")
            {
                int[] face = new int[parts.Length - 1];
                for (int i = 0; i < face.Length; i++)
                {
                    // Only the part before the first slash is read, so 3/1/2 names vertex 3; zero
                    // is never a valid OBJ index.
                    if (!int.TryParse(parts[i + 1].Split('/')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index == 0)
                    {
                        error = $"line {lineIndex + 1} is not a face (f a b c ...)";
                        return false;
                    }

                    // A positive index becomes zero-based, and a negative one counts back from the
                    // vertices read so far: with 8 vertices, -1 becomes 7 and 1 becomes 0. A face
                    // may only name vertices defined above it.
                    face[i] = index > 0 ? index - 1 : vertices.Count + index;
                    if (face[i] < 0 || face[i] >= vertices.Count)
                    {
                        error = $"line {lineIndex + 1} names vertex {index}, which the file does not have";
                        return false;
                    }
                }

                // Faces with fewer than three indices are dropped without an error.
                if (face.Length >= 3)
                {
                    faces.Add(face);
                }
            }
        }

        if (vertices.Count < 3 || faces.Count == 0)
        {
            error = "it needs at least 3 vertices and one face";
            return false;
        }

        return true;
    }
}
