/*
 * Gates a dangerous action behind two steps: RequestConfirm arms the controller, and the next
 * Confirm or Cancel fires its event and disarms it.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 二次确认控制器。
/// 用于危险操作的统一确认逻辑。
/// </summary>
public class ConfirmActionController : MonoBehaviour
{
    [Header("Events")]
    public UnityEvent onConfirmed;
    public UnityEvent onCancelled;

    public bool IsAwaitingConfirm { get; private set; }

    public void RequestConfirm()
    {
        IsAwaitingConfirm = true;
    }

    public void Confirm()
    {
        if (!IsAwaitingConfirm)
        {
            return;
        }

        // Cleared before invoking, so a listener that calls Confirm or Cancel again is ignored.
        IsAwaitingConfirm = false;
        onConfirmed?.Invoke();
    }

    public void Cancel()
    {
        if (!IsAwaitingConfirm)
        {
            return;
        }

        IsAwaitingConfirm = false;
        onCancelled?.Invoke();
    }
}
