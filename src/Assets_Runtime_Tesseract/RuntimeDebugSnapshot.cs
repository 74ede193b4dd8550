/*
 * Collects one picture of XR state, loaded shapes, grab state and camera settings into a
 * serializable object and writes it as indented JSON to a fixed file in the bug report directory,
 * replacing any earlier snapshot. A missing reference only leaves its fields false, zero or empty,
 * and the per-shape and camera sections are filled only when their audit flags are set. A
 * breadcrumb records either the written path or the IO failure message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Writes the runtime state (XR, loaded shapes, grab, camera) to runtime_debug_snapshot.json in the bug report
/// folder, so a following bug report or log upload can be read against it.
/// </summary>
public static class RuntimeDebugSnapshot
{
    /// <summary>
    /// JsonUtility writes the public fields of these serializable classes, so renaming or removing
    /// one changes the JSON layout.
    /// </summary>
    [Serializable]
    private sealed class Snapshot
    {
        public string reason;
        public string createdAtUtc;
        public int frame;
        public bool xrBootstrapPresent;
        public bool xrActive;
        public bool passthroughEnabled;
        public int loadedShapeCount;
        public int currentShapeRuntimeId;
        public string currentShapeName;
        public bool handGrabbing;
        /// <summary>
        /// Initialized so DescribeShape results can be appended directly; it stays empty when the
        /// renderer audit is off.
        /// </summary>
        public List<ShapeState> shapes = new List<ShapeState>();
        public bool cameraPresent;
        public Vector3 cameraPosition;
        public Vector3 cameraEulerAngles;
        public float cameraFieldOfView;
        public float cameraNearClip;
        public float cameraFarClip;
        public string cameraClearFlags;
        public Color cameraBackground;
    }

    [Serializable]
    private sealed class ShapeState
    {
        public string name;
        public bool activeInHierarchy;
        public Vector3 position;
        public Vector3 localScale;
        public int rendererCount;
        public int enabledRendererCount;
        public Vector3 boundsCenter;
        public Vector3 boundsSize;
    }

    /// <summary>
    /// Fixed file name, so each write overwrites the previous snapshot.
    /// </summary>
    private static string SnapshotPath => Path.Combine(RuntimeBugReport.ReportDirectory, "runtime_debug_snapshot.json");

    public static void WriteSnapshot(
        string reason,
        XRRuntimeBootstrap xrBootstrap,
        GeometryManager geometryManager,
        ObjectManipulator objectManipulator,
        Camera referenceCamera,
        bool includeRendererAudit,
        bool includeCameraAudit)
    {
        // Each XR, grab and camera flag is false when its reference is missing; the timestamp uses
        // the round-trip format with the invariant culture so it reads the same on any device
        // locale.
        Snapshot snapshot = new Snapshot
        {
            reason = reason ?? string.Empty,
            createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            frame = Time.frameCount,
            xrBootstrapPresent = xrBootstrap != null,
            xrActive = xrBootstrap != null && xrBootstrap.IsXrActive,
            passthroughEnabled = xrBootstrap != null && xrBootstrap.IsPassthroughEnabled(),
            handGrabbing = objectManipulator != null && objectManipulator.IsAnyHandGrabbing,
            cameraPresent = referenceCamera != null
        };

        if (geometryManager != null)
        {
            GameObject current = geometryManager.GetCurrentShape();
            snapshot.loadedShapeCount = geometryManager.GetLoadedShapeCount();
            snapshot.currentShapeRuntimeId = geometryManager.GetCurrentShapeRuntimeId();
            snapshot.currentShapeName = current != null ? current.name : string.Empty;
            // Roots that are null are skipped, so shapes can hold fewer items than
            // loadedShapeCount.
            if (includeRendererAudit)
            {
                List<GameObject> roots = new List<GameObject>();
                geometryManager.GetLoadedShapeRoots(roots);
                for (int i = 0; i < roots.Count; i++)
                {
                    if (roots[i] != null)
                    {
                        snapshot.shapes.Add(DescribeShape(roots[i]));
                    }
                }
            }
        }

        // When skipped, the camera fields keep their defaults (zero vectors and floats, null clear
        // flags) even though cameraPresent may be true.
        if (includeCameraAudit && referenceCamera != null)
        {
            snapshot.cameraPosition = referenceCamera.transform.position;
            snapshot.cameraEulerAngles = referenceCamera.transform.eulerAngles;
            snapshot.cameraFieldOfView = referenceCamera.fieldOfView;
            snapshot.cameraNearClip = referenceCamera.nearClipPlane;
            snapshot.cameraFarClip = referenceCamera.farClipPlane;
            snapshot.cameraClearFlags = referenceCamera.clearFlags.ToString();
            snapshot.cameraBackground = referenceCamera.backgroundColor;
        }

        try
        {
            // Creates the report folder when it is missing and leaves an existing one alone.
            Directory.CreateDirectory(RuntimeBugReport.ReportDirectory);
            File.WriteAllText(SnapshotPath, JsonUtility.ToJson(snapshot, true));
            RuntimeBreadcrumbLog.Write("snapshot", "reason=" + snapshot.reason + " shapes=" + snapshot.loadedShapeCount + " xr=" + snapshot.xrActive + " path=" + SnapshotPath);
        }
        catch (IOException e)
        {
            // A failed write leaves no file from this call and is recorded only as a breadcrumb.
            RuntimeBreadcrumbLog.Write("snapshot", "write failed: " + e.Message);
        }
    }

    private static ShapeState DescribeShape(GameObject root)
    {
        ShapeState state = new ShapeState
        {
            name = root.name,
            activeInHierarchy = root.activeInHierarchy,
            position = root.transform.position,
            localScale = root.transform.localScale
        };

        // Includes renderers on inactive children, so rendererCount counts disabled parts too;
        // only enabled renderers contribute to the bounds.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        Bounds bounds = default;
        for (int i = 0; i < renderers.Length; i++)
        {
            state.rendererCount++;
            if (!renderers[i].enabled)
            {
                continue;
            }

            // The post-increment tests the count before adding: the first enabled renderer seeds
            // the bounds and later ones are merged in. Example: enabled boxes spanning x 0..1 and
            // 2..3 give center x 1.5 and size x 3.
            if (state.enabledRendererCount++ == 0)
            {
                bounds = renderers[i].bounds;
            }
            else
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
        }

        // With no enabled renderer the bounds stay default, so center and size are written as
        // zero.
        state.boundsCenter = bounds.center;
        state.boundsSize = bounds.size;
        return state;
    }
}
