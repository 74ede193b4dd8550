/*
 * Creates an EventSystem with a standalone input module in LateUpdate whenever none is current, so
 * the UI keeps receiving input.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public sealed class DesktopFallbackEventSystemGuard : MonoBehaviour
{
    private void LateUpdate()
    {
        if (EventSystem.current == null)
        {
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        }
    }
}
