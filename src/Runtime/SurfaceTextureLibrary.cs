/*
 * Maintains an ordered list of surface textures: twelve procedural presets first, then images
 * imported from a folder under persistentDataPath or downloaded by URL. The list is built lazily
 * on first use and rebuilt by RefreshLibrary, which destroys every texture it held. A preset has
 * no texture until ApplyToMaterial first needs one, at which point a pattern blended between a
 * dark and a light colour is painted. Imported entries get ids of the form custom_<name>, and a
 * later import with the same id replaces the earlier entry and its texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class SurfaceTextureLibrary : MonoBehaviour
{
    [Header("Import Folder")]
    public string libraryFolderName = "4DShapesTextures";
    /// <summary>
    /// These are compared with the lower-cased FileInfo.Extension, so each entry must be lower-case
    /// and include the dot.
    /// </summary>
    public string[] imageFileExtensions = { ".png", ".jpg", ".jpeg" };

    [Header("Presets")]
    [Range(16, 256)] public int presetTextureSize = 64;

    /// <summary>
    /// The pattern kinds EvaluatePattern draws; Filament falls to its default branch.
    /// </summary>
    private enum PresetPattern
    {
        Brushed,
        Rings,
        Veins,
        Weave,
        Contours,
        Grid,
        Filament
    }

    /// <summary>
    /// A presetIndex of zero or more marks a preset whose texture is made on demand; -1 marks an
    /// imported image whose texture is loaded immediately.
    /// </summary>
    private sealed class Entry
    {
        public string id;
        public string label;
        public Texture2D texture;
        public int presetIndex = -1;
    }

    /// <summary>
    /// PresetIds, PresetLabels, PresetPatterns and both colour tables are parallel arrays indexed
    /// by presetIndex, so they must keep the same length and order.
    /// </summary>
    private static readonly string[] PresetIds =
    {
        "liquid_silver", "liquid_gold", "warm_wood", "dark_wood", "brushed_steel", "white_marble",
        "obsidian", "carbon_fiber", "shiny_contour", "neon_grid", "spectrum_grid", "spectral_filament"
    };

    private static readonly string[] PresetLabels =
    {
        "Liquid Silver", "Liquid Gold", "Warm Wood", "Dark Wood", "Brushed Steel", "White Marble",
        "Obsidian", "Carbon Fiber", "Shiny Contour", "Neon Grid", "Spectrum Grid", "Spectral Filament"
    };

    private static readonly PresetPattern[] PresetPatterns =
    {
        PresetPattern.Veins, PresetPattern.Veins, PresetPattern.Rings, PresetPattern.Rings, PresetPattern.Brushed, PresetPattern.Veins,
        PresetPattern.Veins, PresetPattern.Weave, PresetPattern.Contours, PresetPattern.Grid, PresetPattern.Grid, PresetPattern.Filament
    };

    private static readonly Color[] PresetDarkColors =
    {
        new Color(0.46f, 0.49f, 0.53f, 1f), new Color(0.55f, 0.36f, 0.08f, 1f), new Color(0.52f, 0.31f, 0.15f, 1f), new Color(0.20f, 0.11f, 0.06f, 1f),
        new Color(0.38f, 0.40f, 0.43f, 1f), new Color(0.78f, 0.78f, 0.80f, 1f), new Color(0.02f, 0.02f, 0.04f, 1f), new Color(0.05f, 0.05f, 0.06f, 1f),
        new Color(0.10f, 0.16f, 0.30f, 1f), new Color(0.05f, 0.07f, 0.12f, 1f), new Color(0.06f, 0.05f, 0.10f, 1f), new Color(0.02f, 0.04f, 0.10f, 1f)
    };

    private static readonly Color[] PresetLightColors =
    {
        new Color(0.95f, 0.96f, 0.98f, 1f), new Color(1f, 0.86f, 0.42f, 1f), new Color(0.80f, 0.58f, 0.34f, 1f), new Color(0.42f, 0.25f, 0.13f, 1f),
        new Color(0.80f, 0.82f, 0.85f, 1f), new Color(0.99f, 0.99f, 0.98f, 1f), new Color(0.30f, 0.26f, 0.42f, 1f), new Color(0.30f, 0.31f, 0.34f, 1f),
        new Color(0.70f, 0.92f, 1f, 1f), new Color(0f, 0.85f, 1f, 1f), new Color(1f, 0.30f, 0.75f, 1f), new Color(0.60f, 0.95f, 1f, 1f)
    };

    private readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Set at the start of RefreshLibrary, so an exception while scanning the folder still leaves
    /// the library marked as built.
    /// </summary>
    private bool initialized;

    public int Count
    {
        get
        {
            EnsureInitialized();
            return entries.Count;
        }
    }

    public void EnsureInitialized()
    {
        if (!initialized)
        {
            RefreshLibrary();
        }
    }

    // Presets first, then every imported set in the folder from oldest to newest.
    public void RefreshLibrary()
    {
        initialized = true;
        // Generated preset textures and imported images are all destroyed before the list is
        // rebuilt.
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].texture != null)
            {
                Destroy(entries[i].texture);
            }
        }

        entries.Clear();
        for (int i = 0; i < PresetIds.Length; i++)
        {
            entries.Add(new Entry { id = PresetIds[i], label = PresetLabels[i], presetIndex = i });
        }

        // Oldest-first ordering by last write time puts the newest set last, matching where later
        // imports are appended.
        foreach (FileSystemInfo set in EnumerateTextureSets().OrderBy(info => info.LastWriteTimeUtc))
        {
            TryAddTextureSet(set, out _);
        }
    }

    public string GetEntryIdAt(int index)
    {
        EnsureInitialized();
        return index >= 0 && index < entries.Count ? entries[index].id : string.Empty;
    }

    public string GetEntryLabelAt(int index)
    {
        EnsureInitialized();
        return index >= 0 && index < entries.Count ? entries[index].label : "Default";
    }

    public int IndexOf(string textureId)
    {
        EnsureInitialized();
        if (string.IsNullOrWhiteSpace(textureId))
        {
            return -1;
        }

        // The lookup trims and ignores case; for example, " Neon_Grid " finds neon_grid.
        return entries.FindIndex(entry => string.Equals(entry.id, textureId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public string GetLabel(string textureId)
    {
        int index = IndexOf(textureId);
        // An unknown id is returned as its own label.
        return index >= 0 ? entries[index].label : textureId;
    }

    public string GetLibraryFolderSummary()
    {
        EnsureInitialized();
        int importedCount = entries.Count(entry => entry.presetIndex < 0);
        return $"Folder: {EnsureAndGetLibraryFolderPath()} ({PresetIds.Length} presets, {importedCount} imported)";
    }

    public string EnsureAndGetLibraryFolderPath()
    {
        string path = Path.Combine(Application.persistentDataPath, libraryFolderName);
        Directory.CreateDirectory(path);
        return path;
    }

    // The newest image file or sub-folder of images in the library folder becomes the last entry.
    public bool ImportLatestTextureSet(out string importedLabel)
    {
        EnsureInitialized();
        importedLabel = string.Empty;
        // Only the single newest image file or image folder is loaded. If it was already loaded,
        // AddImportedEntry replaces it, which refreshes it and moves it to the end.
        FileSystemInfo latest = EnumerateTextureSets().OrderByDescending(info => info.LastWriteTimeUtc).FirstOrDefault();
        if (latest == null || !TryAddTextureSet(latest, out Entry entry))
        {
            return false;
        }

        importedLabel = entry.label;
        return true;
    }

    /// <summary>
    /// Coroutine that downloads the URL, checks that the bytes decode as an image, saves them in
    /// the library folder and adds an entry. onComplete receives (success, label, error), with an
    /// empty label on failure and an empty error on success.
    /// </summary>
    public IEnumerator ImportTextureSetFromUrl(string url, Action<bool, string, string> onComplete)
    {
        EnsureInitialized();
        if (string.IsNullOrWhiteSpace(url))
        {
            onComplete?.Invoke(false, string.Empty, "no URL given");
            yield break;
        }

        using (UnityWebRequest request = UnityWebRequest.Get(url.Trim()))
        {
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                onComplete?.Invoke(false, string.Empty, request.error);
                yield break;
            }

            byte[] data = request.downloadHandler != null ? request.downloadHandler.data : null;
            // The 2x2 size is only initial; LoadImage resizes the texture to the decoded image.
            Texture2D texture = new Texture2D(2, 2);
            if (data == null || !texture.LoadImage(data))
            {
                Destroy(texture);
                onComplete?.Invoke(false, string.Empty, "the download is not a PNG or JPEG image");
                yield break;
            }

            // The downloaded bytes are saved so that later refreshes load the image again from the
            // folder.
            string path = Path.Combine(EnsureAndGetLibraryFolderPath(), ResolveDownloadFileName(url));
            File.WriteAllBytes(path, data);
            Entry entry = AddImportedEntry(Path.GetFileNameWithoutExtension(path), texture);
            onComplete?.Invoke(true, entry.label, string.Empty);
        }
    }

    public bool ApplyToMaterial(Material material, string textureId, Color color)
    {
        int index = IndexOf(textureId);
        if (material == null || index < 0)
        {
            return false;
        }

        Entry entry = entries[index];
        // A preset texture is generated on first use and then cached on the entry until the next
        // refresh.
        if (entry.texture == null && entry.presetIndex >= 0)
        {
            entry.texture = CreatePresetTexture(entry.presetIndex);
        }

        if (entry.texture == null)
        {
            return false;
        }

        material.mainTexture = entry.texture;
        CliffordTorusGenerator.ApplyMaterialColor(material, color);
        return true;
    }

    public static void ClearMaterialTexture(Material material)
    {
        if (material != null)
        {
            material.mainTexture = null;
        }
    }

    private IEnumerable<FileSystemInfo> EnumerateTextureSets()
    {
        DirectoryInfo folder = new DirectoryInfo(EnsureAndGetLibraryFolderPath());
        // Loose image files are yielded before sub-folders; callers reorder the sets by write
        // time.
        foreach (FileInfo file in folder.GetFiles().Where(IsImageFile))
        {
            yield return file;
        }

        // A sub-folder counts as a set only when it directly contains an image; nested folders are
        // not searched.
        foreach (DirectoryInfo set in folder.GetDirectories().Where(directory => directory.GetFiles().Any(IsImageFile)))
        {
            yield return set;
        }
    }

    private bool IsImageFile(FileInfo file)
    {
        return imageFileExtensions.Contains(file.Extension.ToLowerInvariant());
    }

    // A set folder contributes its base-colour map (albedo/basecolor/diffuse/color), else its first image.
    private bool TryAddTextureSet(FileSystemInfo set, out Entry entry)
    {
        entry = null;
        FileInfo image = set as FileInfo;
        if (set is DirectoryInfo directory)
        {
            // Images are sorted by name, and the first name containing any hint wins, not the
            // first hint. For example, a_color.png beats b_albedo.png, because "color" is also a
            // hint.
            FileInfo[] images = directory.GetFiles().Where(IsImageFile).OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            string[] baseColorHints = { "albedo", "basecolor", "base_color", "diffuse", "color" };
            image = images.FirstOrDefault(file => baseColorHints.Any(hint => file.Name.ToLowerInvariant().Contains(hint))) ?? images.FirstOrDefault();
        }

        Texture2D texture = new Texture2D(2, 2);
        // An image that cannot be decoded discards the temporary texture and adds nothing.
        if (image == null || !texture.LoadImage(File.ReadAllBytes(image.FullName)))
        {
            Destroy(texture);
            return false;
        }

        // The extension is stripped from folder names too; for example, a folder named oak.v2 is
        // labelled oak.
        entry = AddImportedEntry(Path.GetFileNameWithoutExtension(set.Name), texture);
        return true;
    }

    private Entry AddImportedEntry(string name, Texture2D texture)
    {
        // The name is lower-cased and each non-alphanumeric becomes an underscore; for example,
        // "Oak Bark" gives custom_oak_bark, as does "Oak-Bark".
        string id = "custom_" + new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        int existing = entries.FindIndex(entry => entry.id == id);
        // Re-importing the same id destroys the old texture and removes its entry, so the
        // replacement lands at the end instead of duplicating.
        if (existing >= 0)
        {
            Destroy(entries[existing].texture);
            entries.RemoveAt(existing);
        }

        texture.name = name;
        texture.wrapMode = TextureWrapMode.Repeat;
        Entry added = new Entry { id = id, label = name, texture = texture };
        entries.Add(added);
        return added;
    }

    private string ResolveDownloadFileName(string url)
    {
        // Takes the last URL path segment, unescaped; for example, a path ending
        // /images/My%20Tile.jpg gives "My Tile.jpg". Invalid file-name characters are then
        // stripped.
        string name = Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri) ? Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)) : string.Empty;
        name = new string(name.Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0).ToArray());
        if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(name)))
        {
            // A missing or blank stem falls back to a local-time timestamp name.
            name = "texture_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }

        // An unrecognised or missing extension gets .png appended; for example, tile.webp becomes
        // tile.webp.png, so the folder scan still treats the file as an image.
        return imageFileExtensions.Contains(Path.GetExtension(name).ToLowerInvariant()) ? name : name + ".png";
    }

    private Texture2D CreatePresetTexture(int presetIndex)
    {
        // The value is clamped again because the inspector Range does not limit values set from
        // code.
        int size = Mathf.Clamp(presetTextureSize, 16, 256);
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.name = PresetIds[presetIndex];
        texture.wrapMode = TextureWrapMode.Repeat;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // u and v step by 1/size from 0 and never reach 1; for example, a size of 64 gives
                // 0 to 63/64.
                float amount = EvaluatePattern(PresetPatterns[presetIndex], (float)x / size, (float)y / size);
                // The pattern amount blends from the preset's dark colour at 0 to its light colour
                // at 1.
                texture.SetPixel(x, y, Color.Lerp(PresetDarkColors[presetIndex], PresetLightColors[presetIndex], amount));
            }
        }

        texture.Apply();
        return texture;
    }

    // Light amount in 0..1 of a tileable pattern at (u, v).
    private static float EvaluatePattern(PresetPattern pattern, float u, float v)
    {
        const float Tau = Mathf.PI * 2f;
        switch (pattern)
        {
            case PresetPattern.Brushed:
                // Scaling v by 64 against 3 for u stretches the noise into fine streaks.
                return Mathf.PerlinNoise(u * 3f, v * 64f);
            case PresetPattern.Rings:
                // Six sine bands across v, wobbled by a sine in u and by Perlin noise.
                return 0.5f + 0.5f * Mathf.Sin((v * 6f + 0.35f * Mathf.Sin(u * Tau * 2f) + 0.25f * Mathf.PerlinNoise(u * 8f, v * 2f)) * Tau);
            case PresetPattern.Veins:
                // The 0.35 power pushes most of the sine's magnitude toward 1, so after the 1
                // minus only thin lines near the sine's zero crossings stay bright.
                return 1f - Mathf.Pow(Mathf.Abs(Mathf.Sin((u + v + 0.6f * Mathf.PerlinNoise(u * 6f, v * 6f)) * Tau)), 0.35f);
            case PresetPattern.Weave:
                // An 8x8 checkerboard of cells alternates which axis the threads run along.
                bool alongU = ((Mathf.FloorToInt(u * 8f) + Mathf.FloorToInt(v * 8f)) & 1) == 0;
                // Within a cell, the fractional coordinate times PI rises from 0 to 1 and back,
                // shading each thread.
                return Mathf.Sin(Mathf.Repeat((alongU ? v : u) * 8f, 1f) * Mathf.PI);
            case PresetPattern.Contours:
                // Wavy stripes, six per unit of u, split evenly between 0.15 and 1.
                return Mathf.Repeat((u + 0.5f * Mathf.Sin(v * Tau)) * 6f, 1f) < 0.5f ? 0.15f : 1f;
            case PresetPattern.Grid:
                // For example, u = 0.01 gives Repeat(0.08, 1) = 0.08, which is below 0.1, so the
                // pixel is lit as part of the 8-cell grid lines.
                return Mathf.Repeat(u * 8f, 1f) < 0.1f || Mathf.Repeat(v * 8f, 1f) < 0.1f ? 1f : 0f;
            default:
                // Raising the 0-to-1 sine to the 8th power leaves narrow bright peaks; for
                // example, 0.5 becomes about 0.004.
                return Mathf.Pow(0.5f + 0.5f * Mathf.Sin((u * 8f + 0.2f * Mathf.Sin(v * Tau)) * Tau), 8f);
        }
    }
}
