/*
 * Holds the on/off flag for rotation sound effects, which is changed through its setter and read
 * through its property.
 */
using UnityEngine;

public class FeedbackAudioController : MonoBehaviour
{
    public RotationPlaneInput rotationInput;
    [SerializeField] private bool rotationSfxEnabled = true;

    public bool RotationSfxEnabled => rotationSfxEnabled;

    public void SetRotationSfxEnabled(bool enabled)
    {
        rotationSfxEnabled = enabled;
    }
}
