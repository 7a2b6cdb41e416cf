/*
 * Holds PE header structures as titled lists of fields and renders each one as a fixed-width,
 * plain-text table. A caller adds PeField entries to Fields. Render then emits a title line, a
 * header row, a dashed separator and one row per field in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace InspectSpy.Core;

/// <summary>One named field of a PE header structure (offset + size + value + note).</summary>
public sealed class PeField
{
    public int Offset { get; init; }
    public int Size { get; init; }
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    public string Info { get; init; } = "";
}

/// <summary>A small PE structure (DOS header / file header / optional header / data directory),
/// rendered as the classic hex-editor style table so developers and experts can verify every field.</summary>
public sealed class PeStruct
{
    public string Title { get; init; } = "";
    public int Offset { get; init; }
    public int Size { get; init; }
    /// <summary>
    /// The property is get-only but the list is mutable. Fields are rendered in insertion order.
    /// </summary>
    public List<PeField> Fields { get; } = new();

    /// <summary>Plain-text table (so the result can be copied and pasted anywhere).</summary>
    public string Render()
    {
        var sb = new StringBuilder();
        sb.Append("// ").Append(Title).Append($"   offset 0x{Offset:X8}   {Size} bytes\n\n");
        // Example: a longest name of 7 characters gives 9, raised to the minimum of 10. A
        // 50-character value caps valW at 40, so that row overruns and pushes its Info text right.
        int nameW = Math.Max(10, Fields.Count == 0 ? 0 : (Fields.Max(f => f.Name.Length) + 2));
        int valW = Math.Max(12, Fields.Count == 0 ? 0 : Math.Min(40, Fields.Max(f => f.Value.Length) + 2));
        sb.Append("Offset    Size  ").Append("Field".PadRight(nameW)).Append("Value".PadRight(valW)).Append("Info\n");
        // 16 is the width of the "Offset    Size  " prefix. It matches each row's 8 hex digits,
        // two spaces, the size padded to 4 and two more spaces. The extra 20 covers the Info
        // column.
        sb.Append(new string('-', 16 + nameW + valW + 20)).Append('\n');
        foreach (var f in Fields)
        {
            // The size is padded to 4 characters only, so a size of five or more digits shifts the
            // later columns of that row.
            sb.Append(f.Offset.ToString("X8")).Append("  ")
              .Append(f.Size.ToString().PadRight(4)).Append("  ")
              .Append(f.Name.PadRight(nameW))
              .Append(f.Value.PadRight(valW))
              .Append(f.Info)
              .Append('\n');
        }
        return sb.ToString();
    }
}
