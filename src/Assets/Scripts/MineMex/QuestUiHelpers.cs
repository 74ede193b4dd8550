/*
 * Keeps a world-space label positioned on a target and turned to face a camera. Each LateUpdate
 * first moves the object to the target's position plus an offset, then, if billboarding is on,
 * rotates it to face away from the chosen camera. Setting target to null or followEnabled to false
 * freezes the position but still allows billboarding.
 */
using UnityEngine;

namespace MineMex
{
    public class WorldLabelFollower : MonoBehaviour
    {
        public Transform target;
        public Vector3 worldOffset = Vector3.zero;
        public bool followEnabled = true;
        public bool billboardToCamera = true;
        public Camera referenceCamera;
        public bool useMainCameraFallback = true;

        /// <summary>
        /// LateUpdate runs after every Update, so a target moved during Update is followed in the
        /// same frame without lagging one frame behind.
        /// </summary>
        private void LateUpdate()
        {
            if (followEnabled && target != null)
            {
                transform.position = target.position + worldOffset;
            }

            if (!billboardToCamera)
            {
                return;
            }

            // An explicitly assigned camera wins; Camera.main is tried only when the fallback flag
            // is set.
            var camera = referenceCamera;
            if (camera == null && useMainCameraFallback)
            {
                camera = Camera.main;
            }

            if (camera == null)
            {
                return;
            }

            var toCamera = transform.position - camera.transform.position;
            // A squared distance of 1e-8 is a distance of 1e-4 units; below that the look
            // direction would be effectively zero, so the previous rotation is kept.
            if (toCamera.sqrMagnitude <= 0.00000001f)
            {
                return;
            }

            // The forward axis points from the camera toward the label, the same way the camera
            // looks, with world up keeping the label upright.
            transform.rotation = Quaternion.LookRotation(toCamera.normalized, Vector3.up);
        }
    }
}
