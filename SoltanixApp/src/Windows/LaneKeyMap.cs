/*
 * Converts lane key text to Windows virtual-key codes and back. Parse checks the whole text
 * against a regex, then looks up each captured name. Formatting a parsed list normalises it: "{"
 * parses to the [ key and formats back as "[". A code with no name is written as "0x" plus hex
 * digits, which Lookup reads back when it lies between 1 and 254.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace Soltanix.Windows;

/// <summary>Lane key text ("D,F,[,]") to Windows virtual keys and back.</summary>
public static class LaneKeyMap
{
    /// <summary>
    /// Position-aligned: index i in Symbols or Shifted is SymbolKeys[i]; an index in ShiftedDigits
    /// is the digit itself, so ")" is the 0 key.
    /// </summary>
    const string Symbols = ";=,-./`[\\]'", Shifted = ":+<_>?~{|}\"", ShiftedDigits = ")!@#$%^&*(";
    static readonly int[] SymbolKeys = [0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE];
    static readonly (string Name, int Key)[] Named = [("Space", 0x20), ("Enter", 0x0D), ("Tab", 0x09),
        ("LShift", 0xA0), ("RShift", 0xA1), ("LCtrl", 0xA2), ("RCtrl", 0xA3), ("LAlt", 0xA4),
        ("RAlt", 0xA5), ("Left", 0x25), ("Up", 0x26), ("Right", 0x27), ("Down", 0x28)];
    // A comma is itself a key name, so "Z,,,X" reads as Z, comma, X.
    static readonly Regex KeyListPattern = new(@"^\s*(?:(?<k>,|[^,\s][^,]*?)\s*(?:,\s*|$))+$");

    /// <summary>
    /// Letter and digit codes equal their ASCII characters. F keys: 0x70 - 0x6F = 1 gives "F1".
    /// </summary>
    public static string FormatKey(int key) => key switch
    {
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)key).ToString(),
        >= 0x60 and <= 0x69 => $"NumPad{key - 0x60}",
        >= 0x70 and <= 0x7B => $"F{key - 0x6F}",
        _ when Array.IndexOf(SymbolKeys, key) is var i and >= 0 => Symbols[i].ToString(),
        _ => Named.FirstOrDefault(n => n.Key == key).Name ?? $"0x{key:X2}"
    };

    public static string Format(int[] keys) => string.Join(",", keys.Select(FormatKey));

    public static int[] Parse(string text)
    {
        var match = KeyListPattern.Match(text);
        if (!match.Success) throw new ArgumentException($"키 설정을 읽을 수 없습니다: {text}");
        // Each capture of group k is one key name; the first unknown name throws and is named in
        // the message.
        return [.. match.Groups["k"].Captures.Select(c => Lookup(c.Value) ?? throw new ArgumentException($"알 수 없는 키 이름입니다: {c.Value}"))];
    }

    static int? Lookup(string name)
    {
        if (name.Length == 1)
        {
            char c = char.ToUpperInvariant(name[0]);
            // Upper-casing makes "d" return 0x44.
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') return c;
            // Shifted symbols name the key they are typed on: "{" is the [ key.
            int i = Symbols.IndexOf(c) is >= 0 and var s ? s : Shifted.IndexOf(c);
            if (i >= 0) return SymbolKeys[i];
            // "@" is at index 2, so it returns 0x32, the 2 key.
            return ShiftedDigits.IndexOf(c) is >= 0 and var d ? 0x30 + d : null;
        }
        // Only NumPad0 to NumPad9 are accepted.
        if (name.StartsWith("NumPad", StringComparison.OrdinalIgnoreCase) && name.Length == 7 && char.IsAsciiDigit(name[6])) return 0x60 + name[6] - '0';
        // NumberStyles.None rejects signs and spaces, and the range rejects "F13".
        if (name[0] is 'F' or 'f' && int.TryParse(name[1..], NumberStyles.None, CultureInfo.InvariantCulture, out int f) && f is >= 1 and <= 12) return 0x6F + f;
        // The range excludes 0 and 255.
        if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && int.TryParse(name[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int vk) && vk is > 0 and < 255) return vk;
        foreach (var n in Named) if (n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return n.Key;
        return null;
    }
}
