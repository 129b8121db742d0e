/*
 * Defines the bindable actions for the keyboard, with separate guitar and drums layouts, and for a
 * physical controller, plus helpers that move bindings between stored text and usable values.
 * Controller bindings are held as "action=token;action=token" text. ParseControllerBindings reads
 * that text into a case-insensitive dictionary, SerializeControllerBindings writes it back in
 * PhysicalActions order, and GetDefaultControllerBindings supplies a starting set. Keyboard
 * bindings hold up to two comma-separated key tokens per action, split and rejoined by
 * SplitKeybindSlots and JoinKeybindSlots. KeyEventToRexToken turns a pressed key into such a
 * token, and FormatKeyForDisplay turns a token into a short label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RockBandLauncher;

/// <summary>
/// GuitarOnly defaults to false, so only entries that pass it explicitly are marked; in
/// PhysicalActions those are whammy and solo.
/// </summary>
internal sealed record ControllerActionDef(
    string Group,
    string ActionKey,
    string Label,
    Color? DotColor,
    bool AllowAxis,
    bool GuitarOnly = false);

/// <summary>
/// DefaultKeys uses the two-slot comma format that SplitKeybindSlots reads, so "1,Space" splits
/// into ("1", "Space").
/// </summary>
internal sealed record KeyboardActionDef(
    string Group,
    string ActionKey,
    string Label,
    Color? DotColor,
    string DefaultKeys);

internal static class InputMapping
{
    /// <summary>
    /// Several entries share an ActionKey and DefaultKeys across groups, such as keybind_a for both
    /// Green fret and Accept, and keybind_back for both Overdrive and Back, so a gameplay row and a
    /// menu row name the same binding key.
    /// </summary>
    public static readonly KeyboardActionDef[] GuitarKeyboardActions =
    [
        new("Guitar · Frets", "keybind_a", "Green fret", Theme.FretGreen, "1,Space"),
        new("Guitar · Frets", "keybind_b", "Red fret", Theme.FretRed, "2,Backspace"),
        new("Guitar · Frets", "keybind_y", "Yellow fret", Theme.FretYellow, "3"),
        new("Guitar · Frets", "keybind_x", "Blue fret", Theme.FretBlue, "4"),
        new("Guitar · Frets", "keybind_left_shoulder", "Orange fret", Theme.FretOrange, "5"),
        new(
            "Guitar · Strum and effects",
            "keybind_dpad_up",
            "Strum up",
            null,
            "Up"),
        new(
            "Guitar · Strum and effects",
            "keybind_dpad_down",
            "Strum down",
            null,
            "Down"),
        new(
            "Guitar · Strum and effects",
            "keybind_rstick_right",
            "Whammy",
            null,
            "W"),
        new(
            "Guitar · Strum and effects",
            "keybind_back",
            "Overdrive / Star Power",
            null,
            "Tab"),
        new(
            "Guitar · Strum and effects",
            "keybind_right_shoulder",
            "Solo fret",
            null,
            "S"),
        new(
            "Menu & Navigation",
            "keybind_start",
            "Start / Pause",
            null,
            "Return"),
        new(
            "Menu & Navigation",
            "keybind_back",
            "Back / Select",
            null,
            "Tab"),
        new("Menu & Navigation", "keybind_a", "Accept (A)", Theme.FretGreen, "1,Space"),
        new("Menu & Navigation", "keybind_b", "Cancel (B)", Theme.FretRed, "2,Backspace"),
        new("Menu & Navigation", "keybind_dpad_up", "Menu up", null, "Up"),
        new("Menu & Navigation", "keybind_dpad_down", "Menu down", null, "Down"),
        new("Menu & Navigation", "keybind_dpad_left", "Menu left", null, "Left"),
        new("Menu & Navigation", "keybind_dpad_right", "Menu right", null, "Right"),
    ];

    /// <summary>
    /// Pads are listed red, yellow, blue, green, with the kick on keybind_left_shoulder; the
    /// ActionKeys and defaults match the guitar table, so each pad reuses the key of the
    /// same-coloured fret.
    /// </summary>
    public static readonly KeyboardActionDef[] DrumsKeyboardActions =
    [
        new("Drums · Pads & Kick", "keybind_b", "Red pad (Snare)", Theme.FretRed, "2,Backspace"),
        new("Drums · Pads & Kick", "keybind_y", "Yellow pad (Hi-Hat)", Theme.FretYellow, "3"),
        new("Drums · Pads & Kick", "keybind_x", "Blue pad (Tom)", Theme.FretBlue, "4"),
        new("Drums · Pads & Kick", "keybind_a", "Green pad (Crash)", Theme.FretGreen, "1,Space"),
        new("Drums · Pads & Kick", "keybind_left_shoulder", "Kick pedal", Theme.FretOrange, "5"),
        new(
            "Menu & Navigation",
            "keybind_start",
            "Start / Pause",
            null,
            "Return"),
        new(
            "Menu & Navigation",
            "keybind_back",
            "Back / Overdrive",
            null,
            "Tab"),
        new("Menu & Navigation", "keybind_a", "Accept (A)", Theme.FretGreen, "1,Space"),
        new("Menu & Navigation", "keybind_b", "Cancel (B)", Theme.FretRed, "2,Backspace"),
        new("Menu & Navigation", "keybind_dpad_up", "Menu up", null, "Up"),
        new("Menu & Navigation", "keybind_dpad_down", "Menu down", null, "Down"),
        new("Menu & Navigation", "keybind_dpad_left", "Menu left", null, "Left"),
        new("Menu & Navigation", "keybind_dpad_right", "Menu right", null, "Right"),
    ];

    /// <summary>
    /// Array order is the order SerializeControllerBindings writes, and only these ActionKeys are
    /// ever serialized; every entry here has AllowAxis set to true.
    /// </summary>
    public static readonly ControllerActionDef[] PhysicalActions =
    [
        new("Frets / Pads", "green", "Green fret / pad", Theme.FretGreen, true),
        new("Frets / Pads", "red", "Red fret / pad", Theme.FretRed, true),
        new("Frets / Pads", "yellow", "Yellow fret / pad", Theme.FretYellow, true),
        new("Frets / Pads", "blue", "Blue fret / pad", Theme.FretBlue, true),
        new("Frets / Pads", "orange", "Orange fret / Kick", Theme.FretOrange, true),
        new("Strum & Effects", "strum_up", "Strum up", null, true),
        new("Strum & Effects", "strum_down", "Strum down", null, true),
        new("Strum & Effects", "whammy", "Whammy bar", null, true, GuitarOnly: true),
        new("Strum & Effects", "star_power", "Overdrive / Star Power", null, true),
        new("Strum & Effects", "solo", "Solo modifier", null, true, GuitarOnly: true),
        new("Menu & Navigation", "start", "Start / Pause", null, true),
        new("Menu & Navigation", "accept", "Accept (same as Green)", null, true),
        new("Menu & Navigation", "cancel", "Cancel (same as Red)", null, true),
        new("Menu & Navigation", "menu_left", "Menu left", null, true),
        new("Menu & Navigation", "menu_right", "Menu right", null, true),
    ];

    /// <summary>
    /// Splits on ';' and then on the first '=' of each pair, so a token may itself contain '='. For
    /// example "green=button:0; red = button:1;bad;=x" yields green→button:0 and red→button:1,
    /// while "bad" and "=x" are skipped.
    /// </summary>
    public static Dictionary<string, string> ParseControllerBindings(string? raw)
    {
        // Case-insensitive keys make "Green" and "green" the same action when looking up or
        // overwriting.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
            return result;

        var pairs = raw.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var idx = pair.IndexOf('=');
            // Covers both a missing '=' (index -1) and an empty action name (index 0).
            if (idx <= 0)
                continue;

            var action = pair[..idx].Trim();
            var token = pair[(idx + 1)..].Trim();
            if (string.IsNullOrEmpty(action) || string.IsNullOrEmpty(token))
                continue;

            // Indexer assignment means a repeated action keeps its last token instead of throwing
            // as Add would.
            result[action] = token;
        }

        return result;
    }

    /// <summary>
    /// Walks PhysicalActions rather than the dictionary, so unknown actions and blank tokens are
    /// dropped and output order is fixed; an empty dictionary gives an empty string. Lookups use
    /// the comparer of the dictionary passed in.
    /// </summary>
    public static string SerializeControllerBindings(Dictionary<string, string> bindings)
    {
        var parts = new List<string>();
        foreach (var action in PhysicalActions)
        {
            if (!bindings.TryGetValue(action.ActionKey, out var token) || string.IsNullOrWhiteSpace(token))
                continue;

            parts.Add(action.ActionKey + "=" + token);
        }

        return string.Join(';', parts);
    }

    /// <summary>
    /// Builds a fresh dictionary on each call so callers can change it freely. Whammy, solo, accept
    /// and cancel have no default and stay unbound.
    /// </summary>
    public static Dictionary<string, string> GetDefaultControllerBindings()
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["green"] = "button:0",
            ["red"] = "button:1",
            ["yellow"] = "button:3",
            ["blue"] = "button:2",
            ["orange"] = "button:4",
            ["strum_up"] = "hat:0:1",
            ["strum_down"] = "hat:0:4",
            ["star_power"] = "button:6",
            ["start"] = "button:7",
            ["menu_left"] = "hat:0:8",
            ["menu_right"] = "hat:0:2",
        };
    }

    /// <summary>
    /// Entries past the second are ignored. Because whitespace-only entries are trimmed and then
    /// removed, "A, ,B" gives ("A", "B"); null or blank input gives two empty slots.
    /// </summary>
    public static (string Slot1, string Slot2) SplitKeybindSlots(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return ("", "");

        var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var s1 = parts.Length > 0 ? parts[0] : "";
        var s2 = parts.Length > 1 ? parts[1] : "";
        return (s1, s2);
    }

    /// <summary>
    /// A blank slot1 lets slot2 become the sole, first entry. A slot2 equal to slot1 ignoring case
    /// is dropped, so ("Space", "space") gives "Space" and one key never fills both slots.
    /// </summary>
    public static string JoinKeybindSlots(string slot1, string slot2)
    {
        var ordered = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(slot1))
            ordered.Add(slot1.Trim());

        if (!string.IsNullOrWhiteSpace(slot2)
            && !string.Equals(slot2.Trim(), slot1.Trim(), StringComparison.OrdinalIgnoreCase))
            ordered.Add(slot2.Trim());

        return string.Join(',', ordered);
    }

    /// <summary>
    /// Input is trimmed before matching, and unknown tokens such as "Numpad5" or "F3" are returned
    /// unchanged. "Plus" shows as "=" because KeyEventToRexToken produces "Plus" for Keys.Oemplus.
    /// </summary>
    public static string FormatKeyForDisplay(string? keyToken)
    {
        if (string.IsNullOrWhiteSpace(keyToken))
            return "Unassigned";

        return keyToken.Trim() switch
        {
            "Up" => "↑",
            "Down" => "↓",
            "Left" => "←",
            "Right" => "→",
            "Return" => "Enter",
            "Backtick" => "`",
            "Semicolon" => ";",
            "Quote" => "'",
            "Comma" => ",",
            "Period" => ".",
            "Slash" => "/",
            "Backslash" => "\\",
            "LBracket" => "[",
            "RBracket" => "]",
            "Minus" => "-",
            "Plus" => "=",
            _ => keyToken.Trim(),
        };
    }

    /// <summary>
    /// Returns null for any key without a token, so callers can tell an unbindable key apart from a
    /// valid one. The range checks rely on the Keys enum values being contiguous for letters,
    /// digits, function keys and numpad digits.
    /// </summary>
    public static string? KeyEventToRexToken(Keys keyCode)
    {
        if (keyCode >= Keys.A && keyCode <= Keys.Z)
            return keyCode.ToString();

        // For example, Keys.D7 - Keys.D0 is 7, and '0' + 7 gives "7", matching bare digit defaults
        // like "1".
        if (keyCode >= Keys.D0 && keyCode <= Keys.D9)
            return ((char)('0' + (keyCode - Keys.D0))).ToString();

        if (keyCode >= Keys.F1 && keyCode <= Keys.F24)
            return keyCode.ToString();

        // For example, Keys.NumPad3 gives "Numpad3".
        if (keyCode >= Keys.NumPad0 && keyCode <= Keys.NumPad9)
            return $"Numpad{keyCode - Keys.NumPad0}";

        // Keys.Enter maps to "Return", matching the default Start binding, and FormatKeyForDisplay
        // shows it as "Enter".
        return keyCode switch
        {
            Keys.Space => "Space",
            Keys.Enter => "Return",
            Keys.Back => "Backspace",
            Keys.Tab => "Tab",
            Keys.Delete => "Delete",
            Keys.Insert => "Insert",
            Keys.Home => "Home",
            Keys.End => "End",
            Keys.PageUp => "PageUp",
            Keys.PageDown => "PageDown",
            Keys.Up => "Up",
            Keys.Down => "Down",
            Keys.Left => "Left",
            Keys.Right => "Right",
            Keys.LShiftKey => "LShift",
            Keys.RShiftKey => "RShift",
            Keys.ShiftKey => "Shift",
            Keys.LControlKey => "LCtrl",
            Keys.RControlKey => "RCtrl",
            Keys.ControlKey => "Ctrl",
            Keys.LMenu => "LAlt",
            Keys.RMenu => "RAlt",
            Keys.Menu => "Alt",
            Keys.Oemtilde => "Backtick",
            Keys.OemMinus => "Minus",
            Keys.Oemplus => "Plus",
            Keys.Oemcomma => "Comma",
            Keys.OemPeriod => "Period",
            Keys.OemSemicolon => "Semicolon",
            Keys.OemQuestion => "Slash",
            Keys.OemPipe => "Backslash",
            Keys.OemOpenBrackets => "LBracket",
            Keys.OemCloseBrackets => "RBracket",
            Keys.OemQuotes => "Quote",
            Keys.Add => "NumpadPlus",
            Keys.Subtract => "NumpadMinus",
            Keys.Multiply => "NumpadStar",
            Keys.Divide => "NumpadSlash",
            Keys.CapsLock => "CapsLock",
            _ => null,
        };
    }
}
