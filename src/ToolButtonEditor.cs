/*
 * Holds the settings for one external application (name, executable path and color) and converts
 * keyboard shortcuts between Keys values and text. Format renders a Keys value as text such as
 * "Ctrl+Alt+F5". TryParse reads that text back through ParseKeyName, which inverts KeyName for
 * digits, numpad keys and punctuation. IsAssignable and IsReserved are separate checks on a
 * candidate shortcut. The first demands a base key plus Ctrl or Alt and excludes editing and arrow
 * keys; the second matches a fixed list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 外部アプリ1個分の情報。
    /// </summary>
    public class ExternalApp
    {
        /// <summary>設定済みとみなす最低条件は実行ファイルパス</summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(Path);

        public static readonly Color DefaultColor = Color.FromArgb(58, 44, 0);
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public Color Color { get; set; } = DefaultColor;
    }

    /// <summary>
    /// Keys と表示用文字列の相互変換ヘルパー。
    /// </summary>
    internal static class ShortcutKeys
    {
        /// <summary>
        /// IsReserved uses exact equality, so only these precise combinations count; Ctrl+Shift+Z,
        /// for example, is not reserved.
        /// </summary>
        public static readonly Keys[] Reserved = new[]
        {
            Keys.Z | Keys.Control, Keys.S | Keys.Control, Keys.C | Keys.Control, Keys.V | Keys.Control,
            Keys.D | Keys.Control, Keys.D0 | Keys.Control, Keys.NumPad0 | Keys.Control,
        };

        public static string Format(Keys k)
        {
            // Masking with KeyCode strips the modifier bits, so the switch sees only the base key.
            Keys code = k & Keys.KeyCode;
            switch (code)
            {
                // A value with no base key, or with a modifier key alone, formats as an empty
                // string.
                case Keys.None:
                case Keys.ControlKey:
                case Keys.ShiftKey:
                case Keys.Menu:
                    return "";
            }
            // Modifiers always come out in the order Ctrl, Alt, Shift, with the base key last. For
            // example, Keys.A | Keys.Shift | Keys.Control gives "Ctrl+Shift+A".
            var p = new List<string>();
            if ((k & Keys.Control) != 0) p.Add("Ctrl");
            if ((k & Keys.Alt) != 0) p.Add("Alt");
            if ((k & Keys.Shift) != 0) p.Add("Shift");
            p.Add(KeyName(code));
            return string.Join("+", p);
        }

        /// <summary>
        /// 文字列から Keys を読み取る。"Ctrl+Shift+Space" / "Space" / "Num0" 等。
        /// 修飾キーのみの指定は拒否。
        /// </summary>
        public static bool TryParse(string s, out Keys result)
        {
            result = Keys.None;
            if (string.IsNullOrWhiteSpace(s)) return false;
            Keys mods = Keys.None, baseKey = Keys.None;
            // The plus key itself is written last, as in "Ctrl++" from Format.
            s = s.Trim();
            // Splitting "Ctrl++" on '+' would leave only "Ctrl" and empty tokens. A trailing "++"
            // is therefore taken as the plus key first and cut off before the split.
            if (s.EndsWith("++")) { baseKey = Keys.Oemplus; s = s.Substring(0, s.Length - 2); }
            foreach (var raw in s.Split('+'))
            {
                var t = raw.Trim();
                // Empty tokens, from doubled or trailing separators, are skipped rather than
                // rejected.
                if (t.Length == 0) continue;
                // Modifier names match case-insensitively and may repeat, since OR-ing a flag
                // twice changes nothing.
                switch (t.ToLowerInvariant())
                {
                    case "ctrl": case "control": mods |= Keys.Control; continue;
                    case "alt": mods |= Keys.Alt; continue;
                    case "shift": mods |= Keys.Shift; continue;
                }
                // baseKey
                var k = ParseKeyName(t);
                // One unknown token fails the whole parse and leaves result as None.
                if (k == Keys.None) return false;
                // When several non-modifier tokens appear, the last one wins, so "A+B" parses as
                // B.
                baseKey = k;
            }
            // Modifier-only text such as "Ctrl+Shift" leaves baseKey at None and is rejected.
            if (baseKey == Keys.None) return false;
            result = baseKey | mods;
            return true;
        }

        /// <summary>ユーザー指定で割り当て可能なキーか。修飾キーのみはNG、Ctrl/Alt必須。</summary>
        public static bool IsAssignable(Keys keys, out string reason)
        {
            // reason stays null when the key is accepted.
            reason = null;
            Keys code = keys & Keys.KeyCode;
            switch (code)
            {
                case Keys.None:
                case Keys.ControlKey:
                case Keys.ShiftKey:
                case Keys.Menu:
                    reason = "キーを1つ押してください";
                    return false;
            }
            // Ctrl or Alt を必須に。単独キーはNG。
            if ((keys & Keys.Control) == 0 && (keys & Keys.Alt) == 0)
            {
                reason = "Ctrl か Alt を含めてください（単独キーは不可）";
                return false;
            }
            // Tab/Enter/Escape などの編集・移動キーは除外。
            switch (code)
            {
                case Keys.Tab: case Keys.Return: case Keys.Escape:
                case Keys.Back: case Keys.Delete: case Keys.Space:
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                    reason = "そのキーは割り当てできません";
                    return false;
            }
            return true;
        }

        public static bool IsReserved(Keys keys)
        {
            foreach (var r in Reserved) if (r == keys) return true;
            return false;
        }

        private static string KeyName(Keys key)
        {
            // Letters and F1–F24 use their enum names. D0–D9 become the bare digit: for Keys.D5,
            // D5 minus D0 is 5, and '0' + 5 is '5'.
            if (key >= Keys.A && key <= Keys.Z) return key.ToString();
            if (key >= Keys.D0 && key <= Keys.D9) return ((char)('0' + (key - Keys.D0))).ToString();
            // Numpad keys become "Num" plus the digit, e.g. NumPad7 gives "Num7", which
            // ParseKeyName reads back.
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return "Num" + (key - Keys.NumPad0);
            if (key >= Keys.F1 && key <= Keys.F24) return key.ToString();
            switch (key)
            {
                case Keys.Oemplus: return "+";
                case Keys.OemMinus: return "-";
                case Keys.Oemcomma: return ",";
                case Keys.OemPeriod: return ".";
                case Keys.OemQuestion: return "/";
                // Other keys fall back to their enum name, such as "Home", which Enum.TryParse in
                // ParseKeyName accepts again.
                default: return key.ToString();
            }
        }

        private static Keys ParseKeyName(string t)
        {
            if (t.Length == 1)
            {
                char c = char.ToUpperInvariant(t[0]);
                // Keys values for letters and digits equal their uppercase ASCII codes. So 'a'
                // becomes 'A' (65), which is Keys.A, and '7' (55) is Keys.D7.
                if (c >= 'A' && c <= 'Z') return (Keys)c;
                if (c >= '0' && c <= '9') return (Keys)('0' + (c - '0'));
                switch (c)
                {
                    case '+': return Keys.Oemplus;
                    case '-': return Keys.OemMinus;
                    case ',': return Keys.Oemcomma;
                    case '.': return Keys.OemPeriod;
                    case '/': return Keys.OemQuestion;
                }
            }
            // Only "Num" followed by exactly one digit maps to a numpad key; longer names such as
            // "NumLock" go on to the enum parse.
            if (t.StartsWith("Num", StringComparison.OrdinalIgnoreCase) && t.Length == 4 && t[3] >= '0' && t[3] <= '9')
                return Keys.NumPad0 + (t[3] - '0');
            Keys k;
            // Enum.TryParse ignores case. The KeyCode mask check rejects modifier flags such as
            // "Control" and any value carrying them.
            if (Enum.TryParse(t, true, out k) && (k & Keys.KeyCode) == k) return k;
            return Keys.None;
        }
    }
}
