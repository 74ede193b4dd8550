/*
 * Remaps generic joystick button key codes to a preferred joystick slot stored in PlayerPrefs, and
 * builds status strings about connected gamepads. Slot 0 means any gamepad, and its keys pass
 * through unchanged. Slots 1 to 8 follow the order of Input.GetJoystickNames, where an empty name
 * marks a free slot. Each call reads PlayerPrefs and the joystick list afresh, so nothing is
 * cached between calls.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class GenericGamepadInput
{
    private const string PreferredSlotPrefsKey = "GenericGamepadInput.PreferredJoystickSlot";
    private const int MaxJoystickSlots = 8;
    private const int ButtonsPerJoystick = 20;
    // Unity lays out Joystick1Button0..Joystick8Button19 after JoystickButton0..19.
    private const int Joystick1Button0 = (int)KeyCode.JoystickButton0 + ButtonsPerJoystick;

    /// <summary>
    /// Stored values outside 0..8 are clamped on every read, so a bad pref still yields a usable
    /// slot.
    /// </summary>
    private static int PreferredJoystickSlot => Mathf.Clamp(PlayerPrefs.GetInt(PreferredSlotPrefsKey, 0), 0, MaxJoystickSlots);

    public static bool ReadKey(KeyCode key)
    {
        return Input.GetKey(ResolveKey(key));
    }

    public static bool ReadKeyDown(KeyCode key)
    {
        return Input.GetKeyDown(ResolveKey(key));
    }

    public static int CyclePreferredJoystickSlot(int delta)
    {
        List<int> slots = new List<int> { 0 };
        slots.AddRange(GetConnectedSlots());
        // A preferred slot that is no longer connected is not found, so cycling starts from the
        // "any" entry at index 0.
        int index = Mathf.Max(0, slots.IndexOf(PreferredJoystickSlot));
        // The double modulo keeps negative deltas in range: with slots {0, 1, 3} at index 0, delta
        // -1 gives ((-1 % 3) + 3) % 3 = 2, which is slot 3.
        int next = slots[((index + delta) % slots.Count + slots.Count) % slots.Count];
        PlayerPrefs.SetInt(PreferredSlotPrefsKey, next);
        PlayerPrefs.Save();
        return next;
    }

    public static void ClearPreferredJoystickSlot()
    {
        PlayerPrefs.DeleteKey(PreferredSlotPrefsKey);
        PlayerPrefs.Save();
    }

    public static string FormatPreferredGamepadLabel()
    {
        int slot = PreferredJoystickSlot;
        if (slot == 0)
        {
            return "Any connected gamepad";
        }

        string name = GetJoystickName(slot);
        return "Gamepad " + slot + ": " + (string.IsNullOrEmpty(name) ? "not connected" : name);
    }

    public static string FormatSelectableGamepadSummary()
    {
        int preferred = PreferredJoystickSlot;
        StringBuilder sb = new StringBuilder("Gamepad devices: ");
        sb.Append(preferred == 0 ? "[Any connected gamepad]" : "Any connected gamepad");
        List<int> slots = GetConnectedSlots();
        for (int i = 0; i < slots.Count; i++)
        {
            string label = slots[i] + ": " + GetJoystickName(slots[i]);
            sb.Append(" | ").Append(slots[i] == preferred ? "[" + label + "]" : label);
        }

        if (slots.Count == 0)
        {
            sb.Append(" | none detected");
        }

        return sb.ToString();
    }

    public static string FormatConnectedGamepadSummary()
    {
        List<int> slots = GetConnectedSlots();
        if (slots.Count == 0)
        {
            return "Gamepads: none connected";
        }

        List<string> names = new List<string>();
        for (int i = 0; i < slots.Count; i++)
        {
            names.Add(GetJoystickName(slots[i]));
        }

        return "Gamepads: " + slots.Count + " connected (" + string.Join(", ", names) + "); using " + FormatPreferredGamepadLabel();
    }

    private static KeyCode ResolveKey(KeyCode key)
    {
        int button = (int)key - (int)KeyCode.JoystickButton0;
        int slot = PreferredJoystickSlot;
        // Only the generic JoystickButton0..19 codes are remapped, so keyboard keys and
        // slot-specific codes pass through unchanged.
        if (slot == 0 || button < 0 || button >= ButtonsPerJoystick)
        {
            return key;
        }

        // Slot 2 with JoystickButton3 gives Joystick1Button0 + 20 + 3, the code of button 3 on
        // joystick 2.
        return (KeyCode)(Joystick1Button0 + (slot - 1) * ButtonsPerJoystick + button);
    }

    private static List<int> GetConnectedSlots()
    {
        List<int> slots = new List<int>();
        string[] names = Input.GetJoystickNames();
        for (int i = 0; i < names.Length && i < MaxJoystickSlots; i++)
        {
            if (!string.IsNullOrEmpty(names[i]))
            {
                slots.Add(i + 1);
            }
        }

        return slots;
    }

    private static string GetJoystickName(int slot)
    {
        string[] names = Input.GetJoystickNames();
        // Out-of-range slots yield an empty string, which the preferred label shows as "not
        // connected".
        return slot >= 1 && slot <= names.Length ? names[slot - 1] : string.Empty;
    }
}
