/*
 * Searches an open assembly session for a query and returns at most a fixed number of SearchHit
 * rows. Run first matches tree node names by kind. When a loaded module is present, it then scans
 * P/Invoke imports, string operands in IL, numeric IL operands and constant field values. Without
 * a module it falls back to the report's collected strings. Text matching is a case-insensitive
 * substring test on the trimmed query, and numbers are matched by value.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace InspectSpy.Core;

/// <summary>Result row for search / tool windows.</summary>
public sealed class SearchHit
{
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string Location { get; init; } = "";
    /// <summary>
    /// Metadata token of the matched item; it stays 0 for hits built from the report's string list.
    /// </summary>
    public uint Token { get; init; }
    /// <summary>
    /// The text the hit was found by: the full literal for string hits, the trimmed query for
    /// number hits, and empty otherwise.
    /// </summary>
    public string Needle { get; init; } = "";
    public TreeNode? Node { get; init; }
}

/// <summary>Finds strings, numbers and members inside the IL of the open assembly.</summary>
public static class SearchEngine
{
    /// <summary>
    /// Cap on hits per Run; most loops check it before adding, and the per-instruction loop returns
    /// as soon as it is reached.
    /// </summary>
    private const int Max = 3000;

    public static List<SearchHit> Run(AssemblySession s, string query, SearchKind kind, CancellationToken ct)
    {
        var hits = new List<SearchHit>();
        // A null session or a blank query yields an empty list rather than matching everything.
        if (s is null || string.IsNullOrWhiteSpace(query)) return hits;
        query = query.Trim();

        bool Match(string? text) => text?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;

        // Adds each node in s.AllNodes that passes pick and whose short or full name contains the
        // query; Location is the parent's full name, or empty for a parentless node.
        void Nodes(Func<TreeNode, bool> pick, string label)
        {
            foreach (var n in s.AllNodes)
            {
                if (hits.Count >= Max) return;
                if (pick(n) && (Match(n.Name) || Match(n.FullName)))
                    hits.Add(new SearchHit { Kind = label, Name = n.Name, Location = n.Parent?.FullName ?? "", Token = n.Token, Node = n });
            }
        }

        // Node searches run in a fixed order (types, methods, fields, properties, events,
        // resources, references), so with All the hit cap is filled by the earlier categories
        // first.
        bool all = kind == SearchKind.All;
        if (all || kind == SearchKind.Type) Nodes(n => ModuleEditor.IsType(n), "Type");
        if (all || kind == SearchKind.Method) Nodes(n => n.Kind is NodeKind.Method or NodeKind.Constructor or NodeKind.Function, "Method");
        if (all || kind == SearchKind.Field) Nodes(n => n.Kind == NodeKind.Field, "Field");
        if (all || kind == SearchKind.Property) Nodes(n => n.Kind == NodeKind.Property, "Property");
        if (all || kind == SearchKind.Event) Nodes(n => n.Kind == NodeKind.Event, "Event");
        if (all || kind == SearchKind.Resource) Nodes(n => n.Kind == NodeKind.Resource, "Resource");
        if (all || kind == SearchKind.Dll) Nodes(n => n.Kind == NodeKind.Reference, "Reference");

        var module = s.Module;
        // Without a loaded module only the analysis report's strings remain searchable; P/Invoke
        // and number searches produce no hits on this path.
        if (module is null)
        {
            if (all || kind == SearchKind.String)
                foreach (var str in s.Report.Strings)
                {
                    if (hits.Count >= Max) break;
                    if (Match(str.Value))
                        hits.Add(new SearchHit { Kind = "String", Name = NameUtil.Visible(str.Value), Location = str.Location, Needle = str.Value });
                }
            return hits;
        }

        if (all || kind == SearchKind.Dll)
        {
            foreach (var t in module.GetTypes())
                foreach (var m in t.Methods)
                    if (m.ImplMap != null && hits.Count < Max)
                    {
                        // A missing import module becomes an empty dll name, giving a Name such as
                        // "!Entry".
                        string dll = (string)(m.ImplMap.Module?.Name ?? ""), entry = (string)m.ImplMap.Name;
                        if (Match(dll) || Match(entry))
                            hits.Add(new SearchHit { Kind = "P/Invoke", Name = dll + "!" + entry, Location = NameUtil.Clean(t.FullName + "." + m.Name), Token = m.MDToken.Raw, Node = Node(s, m.MDToken.Raw) });
                    }
        }

        long target = 0;
        // Number search runs only for SearchKind.Number with a parsable query, so All never scans
        // numeric operands.
        bool numeric = kind == SearchKind.Number && TryNumber(query, out target);
        if (all || kind == SearchKind.String || numeric)
        {
            foreach (var t in module.GetTypes())
            {
                ct.ThrowIfCancellationRequested();
                foreach (var m in t.Methods)
                {
                    if (!m.HasBody || m.Body is null) continue;
                    foreach (var ins in m.Body.Instructions)
                    {
                        if (hits.Count >= Max) return hits;
                        // Any instruction whose operand is a string is tested, whatever its
                        // opcode; after a string hit the instruction is not tested as a number.
                        if (ins.Operand is string op && (all || kind == SearchKind.String) && Match(op))
                        {
                            hits.Add(new SearchHit { Kind = "String", Name = NameUtil.Visible(op), Location = NameUtil.Clean(t.FullName + "." + m.Name), Token = m.MDToken.Raw, Needle = op, Node = Node(s, m.MDToken.Raw) });
                            continue;
                        }
                        if (numeric && Equal(ins, target))
                            hits.Add(new SearchHit { Kind = "Number", Name = ins.ToString()!, Location = NameUtil.Clean(t.FullName + "." + m.Name), Token = m.MDToken.Raw, Needle = query, Node = Node(s, m.MDToken.Raw) });
                    }
                }
                // Field constants are compared by reparsing their ToString text, so a double 3.0
                // prints as "3" and matches 3, 2.5 never parses, and a string constant "42" also
                // matches 42.
                if (numeric)
                    foreach (var f in t.Fields)
                        if (f.Constant?.Value is { } v && TryNumber(v.ToString()!, out long fv) && fv == target)
                            hits.Add(new SearchHit { Kind = "Constant", Name = NameUtil.Clean(f.Name) + " = " + v, Location = NameUtil.Clean(t.FullName), Token = f.MDToken.Raw, Node = Node(s, f.MDToken.Raw) });
            }
        }
        return hits;
    }

    private static TreeNode? Node(AssemblySession s, uint token) => s.Map.TryGetValue(token, out var n) ? n : null;

    /// <summary>
    /// A 0x prefix selects hexadecimal, so "0x1F" gives 31; anything else goes through
    /// long.TryParse with the default integer style.
    /// </summary>
    private static bool TryNumber(string q, out long v)
    {
        q = q.Trim();
        return q.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(q[2..], NumberStyles.HexNumber, null, out v)
            : long.TryParse(q, out v);
    }

    private static bool Equal(Instruction ins, long n)
    {
        // Any exception while reading the operand counts as no match.
        try
        {
            // ldc.i4 and its short forms are read through GetLdcI4Value; other operands match only
            // when they are long, double or float of equal value, so a double operand 2.0 matches
            // 2.
            if (ins.IsLdcI4()) return ins.GetLdcI4Value() == n;
            return ins.Operand switch
            {
                long l => l == n,
                double d => d == n,
                float f => f == n,
                _ => false
            };
        }
        catch { return false; }
    }
}
