/*
 * Holds Inspector-serialized settings for one label type: prefab, parent and camera overrides,
 * scale, world offset and billboarding flags.
 */
using System;
using UnityEngine;

[Serializable]
public class LabelGroup
{
    public LabelType labelType;
    public GameObject labelPrefab;
    public Transform parentOverride;
    public bool attachToTargetTransform;
    public Camera billboardCameraOverride;
    public float labelScale = 0.03f;
    public Vector3 worldOffset = Vector3.zero;
    public bool billboardToCamera = true;
}
