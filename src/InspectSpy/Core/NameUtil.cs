using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace InspectSpy.Core;

/// <summary>Helpers for displaying identifiers (some are made of invisible Unicode characters).</summary>
public static class NameUtil
{
    /// <summary>True if the name contains any invisible / non-printable chars (so it's worth
    /// highlighting). Plain ASCII like "Form1" → false (no styling needed).</summary>
    public static bool IsWeird(string? s)
    {
        // Null or empty counts as weird, so a missing name is still highlighted.
        if (string.IsNullOrEmpty(s)) return true;
        foreach (var c in s)
            if (c < 0x20 || c > 0x7E) return true;     // control chars, any non-ASCII
        return false;
    }

    /// <summary>
    /// Printable ASCII (0x20–0x7E) is never invisible. Every other non-ASCII unit is judged only by
    /// its Unicode category.
    /// </summary>
    private static bool IsInvisible(char c)
    {
        if (c < 0x20 || c == 0x7F) return true;        // C0 control chars, DEL
        if (c <= 0x7E) return false;                    // normal printable ASCII
        // invisible categories: marks, separators, formats, unassigned codepoints
        var cat = char.GetUnicodeCategory(c);
        switch (cat)
        {
            case UnicodeCategory.NonSpacingMark:
            case UnicodeCategory.EnclosingMark:
            case UnicodeCategory.SpaceSeparator:
            case UnicodeCategory.LineSeparator:
            case UnicodeCategory.ParagraphSeparator:
            case UnicodeCategory.Control:
            case UnicodeCategory.Format:
            case UnicodeCategory.Surrogate:
            case UnicodeCategory.PrivateUse:
            case UnicodeCategory.OtherNotAssigned:
                return true;
            default:
                return false;
        }
    }

    /// <summary>Replace invisible / non-printable chars with \uXXXX so a name can be displayed,
    /// selected and copied. Kept readable (not pretty) — a malicious name like "Form1​‮evil"
    /// should SHOW its extra characters instead of looking totally normal.</summary>
    public static string Clean(string? s)
    {
        // Null and empty both become "<empty>", so a blank name still shows as a distinct,
        // selectable cell.
        if (string.IsNullOrEmpty(s)) return "<empty>";
        StringBuilder? sb = null;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (IsInvisible(c))
            {
                sb ??= new StringBuilder(s, 0, i, s.Length + 16);
                sb.Append("\\u").Append(((int)c).ToString("X4"));
            }
            else
                sb?.Append(c);
        }
        return sb?.ToString() ?? s;
    }

    /// <summary>Make a string visible for reading (escape control chars like \n \r \t and invisible
    /// chars as \uXXXX). Used inside string-literal previews.</summary>
    public static string Visible(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            switch (c)
            {
                case '\r': sb.Append("\\r"); continue;
                case '\n': sb.Append("\\n"); continue;
                case '\t': sb.Append("\\t"); continue;
                case '\0': sb.Append("\\0"); continue;
                case '\v': case '\f':       // rare on purpose; falls through to \u below
                    break;
            }
            if (IsInvisible(c)) sb.Append("\\u").Append(((int)c).ToString("X4"));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Render a string (with escapes) as a C# string-literal fragment (without quotes).</summary>
    public static string AsCSharpLiteralFragment(string? s, int max = 32)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Truncation happens before escaping, so the result can be longer than max; 32 quote
        // characters become 64 output characters.
        if (s.Length > max) s = s[..max];
        var sb = new StringBuilder();
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); continue;
                case '"': sb.Append("\\\""); continue;
                case '\r': sb.Append("\\r"); continue;
                case '\n': sb.Append("\\n"); continue;
                case '\t': sb.Append("\\t"); continue;
                case '\0': sb.Append("\\0"); continue;
            }
            if (c < 0x20 || IsInvisible(c)) sb.Append("\\u").Append(((int)c).ToString("X4"));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Trim and ellipsize for tables / graph nodes.</summary>
    public static string Shorten(string? s, int max)
    {
        // Null yields "" and text within max is returned as is. Longer text is cut to max and
        // given an ellipsis, so ("abcdef", 3) gives "abc…", which is max+1 characters.
        if (string.IsNullOrEmpty(s) || s.Length <= max) return s ?? "";
        return s[..max] + "…";
    }

    /// <summary>Sanitize a result-entry name so it is a valid filename.</summary>
    public static string SafeFileName(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        // Every character above 126 is replaced too, so a non-ASCII name turns into underscores
        // rather than risking an unsupported file name.
        foreach (var c in s) sb.Append(Array.IndexOf(invalid, c) >= 0 || c > 126 ? '_' : c);
        // Leading and trailing dots and spaces are trimmed, "_" stands in when nothing remains,
        // and the result is capped at 80 characters. Example: "..:.." becomes ".._.." and then
        // "_".
        var r = sb.ToString().Trim('.', ' ');
        if (r.Length == 0) r = "_";
        return r.Length > 80 ? r[..80] : r;
    }
}
