/*
 * Plain data holders for persisting ambient shape layouts and favorite presets, plus per-overlay
 * state for edge effects. A favorite record can embed a single shape record, a whole layout or an
 * automation clip, and a layout nests its own list of shape records. The public summary type
 * repeats the record's naming fields and adds counts and a folder path.
 */
using System;
using System.Collections.Generic;
using Oculus.Interaction.HandGrab;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.XR.ARFoundation;

public partial class GeometryManager : MonoBehaviour
{
    private sealed partial class AmbientLayoutPersistenceData
    {
        public int maxPinnedShapes = 2;
        public int currentRuntimeId = -1;
        /// <summary>
        /// Starts at 1 while currentRuntimeId starts at -1, so a fresh layout's next id never
        /// equals its default current id.
        /// </summary>
        public int nextRuntimeShapeId = 1;
        public List<AmbientShapeRecord> shapes = new List<AmbientShapeRecord>();
        public List<int> selectedRuntimeIds = new List<int>();
        public List<int> soloRuntimeIds = new List<int>();
    }

    [Serializable]
    private sealed class AmbientShapeRecord
    {
        public int runtimeId = -1;
        public bool active = true;
        public bool usePrimary;
        public Shape4D.Shape4DType shapeType;
        public ShapeDialProfile profile;
        public Vector3 localPosition;
        /// <summary>
        /// Identity and unit scale defaults keep a record with unset transform fields
        /// untransformed, rather than holding a zero quaternion and zero scale.
        /// </summary>
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
    }

    /// <summary>
    /// Explicit values pin each kind's stored number even if members are reordered.
    /// </summary>
    public enum FavoritePresetKind
    {
        Shape = 0,
        Automation = 1,
        Environment = 2
    }

    [Serializable]
    public sealed class FavoritePresetSummary
    {
        public FavoritePresetKind kind;
        public Shape4D.Shape4DType shapeType;
        public int trackCount;
        public int environmentShapeCount;
        public bool isFavoriteFolder;
        public string favoriteId = string.Empty;
        public string displayName = string.Empty;
        public string presetName = string.Empty;
        public string groupName = "Favorites";
        public string subgroupName = "General";
        public string folderPath = string.Empty;
        public string createdAtUtc = string.Empty;
    }

    [Serializable]
    private sealed class FavoritePresetPersistenceData
    {
        public int version = 2;
        public int lastShapeFavoriteCursor = -1;
        public int lastAutomationFavoriteCursor = -1;
        public int lastEnvironmentFavoriteCursor = -1;
        public List<FavoritePresetRecord> presets = new List<FavoritePresetRecord>();
    }

    [Serializable]
    private sealed class FavoritePresetRecord
    {
        /// <summary>
        /// Each new record gets a fresh GUID in "N" form: 32 hex digits with no hyphens.
        /// </summary>
        public string favoriteId = Guid.NewGuid().ToString("N");
        public FavoritePresetKind kind;
        public string displayName = string.Empty;
        public string presetName = string.Empty;
        public string groupName = string.Empty;
        public string subgroupName = string.Empty;
        public string createdAtUtc = string.Empty;
        public bool isFavoriteFolder;
        /// <summary>
        /// Holds a slot for each payload kind: one shape, a whole layout, or an automation clip.
        /// </summary>
        public AmbientShapeRecord shape;
        public AmbientLayoutPersistenceData environmentLayout;
        public ShapeAutomationClip automationClip;
    }

    private sealed class EdgeEffectOverlayState
    {
        public GameObject container;
        public Material material;
        /// <summary>
        /// Readonly fixes the list reference; its lines can still be added or removed.
        /// </summary>
        public readonly List<LineRenderer> lines = new List<LineRenderer>();
    }

    private struct EdgeEffectSample
    {
        public Vector3 a;
        public Vector3 b;
        public float seed;

        /// <summary>
        /// Recomputed on every access, e.g. a=(0,0,0), b=(3,4,0) gives 5.
        /// </summary>
        public float Length => Vector3.Distance(a, b);
    }
}
