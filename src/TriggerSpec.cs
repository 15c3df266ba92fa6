using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace ZalbeRio
{
    // What the hold key is. Two kinds, one trigger. The thumb buttons ride the
    // global mouse hook; a keyboard key rides either an ordinary Windows hotkey
    // (plain combos, so releasing the MAIN key is the trigger release) or the
    // keyboard hook (a lone modifier, which RegisterHotKey refuses outright).
    internal class TriggerSpec
    {
        public TriggerKind Kind;
        public int Button;      // mouse: XBUTTON1 (1) or XBUTTON2 (2)
        public int Vk;          // key: virtual-key of the main key, 0 for combos
        public uint Mods;       // key: required Ctrl/Alt/Shift/Win held down

        public const int VK_CAPITAL = 0x14;
        public const int VK_F13 = 0x7C;

        public const uint MOD_ALT = 1;
        public const uint MOD_CTRL = 2;
        public const uint MOD_SHIFT = 4;
        public const uint MOD_WIN = 8;

        /// <summary>
        /// F13 with no modifiers is an ordinary hotkey, not a key-hook trigger. It serializes as
        /// "key:124:0".
        /// </summary>
        public static TriggerSpec Default { get { return new TriggerSpec { Kind = TriggerKind.Key, Vk = VK_F13 }; } }

        public static TriggerSpec MouseButton(int b) { return new TriggerSpec { Kind = TriggerKind.Mouse, Button = b }; }
        public static TriggerSpec Key(int vk, uint mods) { return new TriggerSpec { Kind = TriggerKind.Key, Vk = vk, Mods = mods }; }

        public static bool IsModifierVk(int vk)
        {
            // This covers the left and right Shift, Ctrl and Alt keys, both Win keys, and the
            // generic Shift, Ctrl and Alt codes.
            return (vk >= 0xA0 && vk <= 0xA5) || vk == 0x5B || vk == 0x5C || vk == 0x10 || vk == 0x11 || vk == 0x12;
        }

        // --- How each kind triggers ------------------------------------------

        public bool IsModifierOnly { get { return Kind == TriggerKind.Key && (Vk == 0 || IsModifierVk(Vk)); } }

        // Needs the low-level keyboard hook rather than a Windows hotkey: a
        // lone modifier or Caps Lock (no RegisterHotKey at all, since a lock
        // key would sit toggled forever once Windows took it).
        public bool UsesKeyHook { get { return Kind == TriggerKind.Key && (IsModifierOnly || (Vk == VK_CAPITAL && Mods == 0)); } }
        // An ordinary combo rides RegisterHotKey, so releasing the MAIN key is
        // the trigger release.
        public bool UsesHotkey { get { return Kind == TriggerKind.Key && !UsesKeyHook; } }

        /// <summary>
        /// Only triggers seen through a hook offer pass-through. Hotkey combos never do.
        /// </summary>
        public bool CanPassThrough { get { return Kind == TriggerKind.Mouse || UsesKeyHook; } }
        public string PassThroughLabel
        {
            get
            {
                // Button 1 is Back. Any other button is treated as Forward.
                if (Kind == TriggerKind.Mouse) return Button == 1 ? "Go Back (normal)" : "Go Forward (normal)";
                if (Vk == VK_CAPITAL && Mods == 0) return "Toggle Caps Lock";
                return "Nothing";
            }
        }

        // A modifier's tap defaults to passing through: tapping a chord over a
        // browser is usually the shortcut itself, not a mouse tap.
        public TapAction DefaultTap { get { return IsModifierOnly ? TapAction.PassThrough : TapAction.Maximize; } }

        // --- Persisting and printing -----------------------------------------

        public string Serialize() { return Kind == TriggerKind.Mouse ? "mouse:" + Button : "key:" + Vk + ":" + Mods; }

        public static TriggerSpec Parse(string s)
        {
            try
            {
                string[] p = s.Split(':');
                // Only the two thumb buttons are accepted. Any other button number parses as null
                // rather than as a mouse trigger.
                if (p[0] == "mouse") { int b = int.Parse(p[1]); return (b == 1 || b == 2) ? MouseButton(b) : null; }
                // A key spec with neither a main key nor a modifier is an empty trigger, so it
                // parses as null. A negative or missing field throws and also ends in null.
                if (p[0] == "key") { TriggerSpec t = Key(int.Parse(p[1]), uint.Parse(p[2])); return (t.Vk != 0 || t.Mods != 0) ? t : null; }
            }
            catch { }
            // Null input, an unknown prefix and every swallowed parse error all land here. Callers
            // must treat null as "no valid trigger".
            return null;
        }

        /// <summary>
        /// This compares serialized forms, so Button is ignored on key specs and Vk and Mods are
        /// ignored on mouse specs.
        /// </summary>
        public bool SameAs(TriggerSpec o) { return o != null && Serialize() == o.Serialize(); }

        // "Ctrl + Win + S", for text and picked apart for the keycaps.
        public string Describe()
        {
            if (Kind == TriggerKind.Mouse) return Button == 1 ? "Back thumb button" : "Forward thumb button";
            List<string> parts = new List<string>();
            if ((Mods & MOD_CTRL) != 0) parts.Add("Ctrl");
            if ((Mods & MOD_ALT) != 0) parts.Add("Alt");
            if ((Mods & MOD_SHIFT) != 0) parts.Add("Shift");
            if ((Mods & MOD_WIN) != 0) parts.Add("Win");
            // When Vk is 0 the trigger is modifiers alone, so the text ends at the last modifier
            // name.
            if (Vk != 0) parts.Add(KeyName(Vk));
            return string.Join(" + ", parts.ToArray());
        }

        public string[] Caps()
        {
            // Keyboard caps come out in the order Ctrl, Alt, Shift, Win, then the key, one cap per
            // part.
            return Kind == TriggerKind.Mouse
                ? new[] { Button == 1 ? "Back button" : "Forward button" }
                : Describe().Split(new[] { " + " }, StringSplitOptions.None);
        }

        // What a key is called in this user's layout, with the hex code as the
        // fallback for anything we can't name. GetKeyNameText names what the
        // list below doesn't.
        public static string KeyName(int vk)
        {
            switch (vk)
            {
                case 0xA0: return "Left Shift"; case 0xA1: return "Right Shift";
                case 0xA2: return "Left Ctrl"; case 0xA3: return "Right Ctrl";
                case 0xA4: return "Left Alt"; case 0xA5: return "Right Alt";
                case 0x5B: return "Left Win"; case 0x5C: return "Right Win";
                case 0x10: return "Shift"; case 0x11: return "Ctrl"; case 0x12: return "Alt";
                case 0x14: return "Caps Lock"; case 0x13: return "Pause"; case 0x91: return "Scroll Lock";
                case 0x5D: return "Menu"; case 0x2D: return "Insert"; case 0x2E: return "Delete";
                case 0x20: return "Space"; case 0x09: return "Tab"; case 0x0D: return "Enter"; case 0x1B: return "Esc";
                case 0x21: return "Page Up"; case 0x22: return "Page Down"; case 0x23: return "End"; case 0x24: return "Home";
                case 0x25: return "Left"; case 0x26: return "Up"; case 0x27: return "Right"; case 0x28: return "Down";
            }
            // F1 is 0x70, so 0x70 - 0x6F gives "F1" and 0x87 gives "F24".
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);
            // For digits and letters the virtual-key equals the ASCII code, so 0x41 prints as "A".
            if ((vk >= 0x30 && vk <= 0x39) || (vk >= 0x41 && vk <= 0x5A)) return ((char)vk).ToString();
            // Numpad keys run from 0x60 to 0x69, so 0x65 prints as "Num 5".
            if (vk >= 0x60 && vk <= 0x69) return "Num " + (vk - 0x60);
            // Media, volume and browser keys: the layout has no real name for
            // these, and the user will only ever see the number next to the
            // button they pressed.
            if (vk >= 0xA6 && vk <= 0xB7) return "Media key " + vk.ToString("X2");
            // Map type 0 turns the virtual-key into a scan code. GetKeyNameText expects that scan
            // code in bits 16 to 23 of its lParam, hence the shift.
            uint scan = MapVirtualKey((uint)vk, 0);
            StringBuilder sb = new StringBuilder(32);
            if (scan != 0 && GetKeyNameText((int)scan << 16, sb, 32) > 0) return sb.ToString();
            return "Key 0x" + vk.ToString("X2");
        }

        // A key worth choosing on its own: the F-row, Caps Lock, Scroll Lock,
        // Pause, Menu, Insert or a media key. Anything else is typed somewhere.
        public static bool SafeAlone(int vk)
        {
            return (vk >= 0x70 && vk <= 0x87) || vk == 0x13 || vk == 0x91 || vk == 0x14 || vk == 0x5D || vk == 0x2D || (vk >= 0xA6 && vk <= 0xB7);
        }

        // --- Windows calls ---------------------------------------------------

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MapVirtualKey")] private static extern uint MapVirtualKey(uint code, uint type);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetKeyNameText", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetKeyNameText(int lParam, StringBuilder s, int n);
    }

    // What the keys capture came back with.
    internal class CaptureResult
    {
        public TriggerSpec Spec;
        public string Error;
        public bool Cancelled;
        public bool Fullscreen;     // a fullscreen app took the keyboard away
    }
}
