using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Remotely.Agent.Tray.Native;

// Maps Windows.Forms.Keys virtual-key codes to DOM KeyboardEvent.key string names.
internal static class DomKeyMapper
{
    // Translates a virtual-key code into a character. Used by TryMapPrintableKey for keys
    // that have no explicit mapping.
    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    // https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-mapvirtualkeyw
    private const uint MapVkToChar = 2;

    // Special (non-printable) keys only. Printable characters are handled by TryMapPrintableKey.
    public static bool TryMapSpecialKey(Keys keyCode, out string domKey)
    {
        domKey = keyCode switch
        {
            Keys.Down => "ArrowDown",
            Keys.Up => "ArrowUp",
            Keys.Left => "ArrowLeft",
            Keys.Right => "ArrowRight",
            Keys.Enter => "Enter",
            Keys.Escape => "Escape",
            Keys.Menu => "Alt",
            Keys.ControlKey => "Control",
            Keys.ShiftKey => "Shift",
            Keys.Pause => "Pause",
            Keys.Back => "Backspace",
            Keys.Tab => "Tab",
            Keys.Capital => "CapsLock",
            Keys.Delete => "Delete",
            Keys.Home => "Home",
            Keys.End => "End",
            Keys.PageUp => "PageUp",
            Keys.PageDown => "PageDown",
            Keys.NumLock => "NumLock",
            Keys.Insert => "Insert",
            Keys.Scroll => "ScrollLock",
            Keys.F1 => "F1",
            Keys.F2 => "F2",
            Keys.F3 => "F3",
            Keys.F4 => "F4",
            Keys.F5 => "F5",
            Keys.F6 => "F6",
            Keys.F7 => "F7",
            Keys.F8 => "F8",
            Keys.F9 => "F9",
            Keys.F10 => "F10",
            Keys.F11 => "F11",
            Keys.F12 => "F12",
            Keys.LWin or Keys.RWin => "Meta",
            Keys.Apps => "ContextMenu",
            Keys.Space => " ",
            _ => string.Empty,
        };

        // An unmapped key leaves an empty string, so a non-empty result is what signals success.
        return domKey.Length > 0;
    }

    // Maps a printable-character virtual key to its unshifted, lowercase character.
    // Keypad digits map to the same digit characters as the main row.
    public static bool TryMapPrintableKey(Keys keyCode, out string domKey)
    {
        domKey = string.Empty;

        // A-Z is a fixed lowercase mapping.
        if (keyCode is >= Keys.A and <= Keys.Z)
        {
            // Keys.A to Keys.Z are consecutive codes, so the offset picks the letter: Keys.C minus
            // Keys.A is 2, giving 'c'.
            domKey = ((char)('a' + (keyCode - Keys.A))).ToString();
            return true;
        }

        // Main row digits.
        if (keyCode is >= Keys.D0 and <= Keys.D9)
        {
            domKey = ((char)('0' + (keyCode - Keys.D0))).ToString();
            return true;
        }

        // Numpad digits.
        if (keyCode is >= Keys.NumPad0 and <= Keys.NumPad9)
        {
            // NumPad0 to NumPad9 are also consecutive, so NumPad7 gives "7", the same as the main
            // row.
            domKey = ((char)('0' + (keyCode - Keys.NumPad0))).ToString();
            return true;
        }

        // MapVirtualKey with MapVkToChar returns 0 when the key has no character translation.
        var character = (char)MapVirtualKey((uint)keyCode, MapVkToChar);

        // A zero result or a control character is treated as not printable, so the caller gets
        // false.
        if (character != 0 && !char.IsControl(character))
        {
            // Lowercased so the result matches the unshifted form returned for letters.
            domKey = char.ToLowerInvariant(character).ToString();
            return true;
        }

        return false;
    }
}
