/*
 * Builds the display tree for a loaded module from dnlib metadata and an analysis report, filling
 * a token-to-node map and a flat node list as it goes. Build creates the root, then type
 * references, assembly and module references, resources, and one node per namespace. AddType
 * recursively fills each namespace with nested types, fields, properties, events and methods.
 * Property and event accessors get no nodes of their own and are mapped to their owning node. Each
 * node's Flag is the highest severity among its own report entry and its children, computed
 * bottom-up after the children are added.
 */
using System.Linq;
using dnlib.DotNet;

namespace InspectSpy.Core;

/// <summary>Builds the assembly tree. Keeps a token → node map so searches, the inspector and jumps can find nodes.</summary>
public static class TreeBuilder
{
    public static TreeNode Build(ModuleDefMD m, AnalysisReport r, Dictionary<uint, TreeNode> map, List<TreeNode> all)
    {
        var root = new TreeNode
        {
            Name = r.AssemblyName + (r.AssemblyVersion.Length > 0 ? "  " + r.AssemblyVersion : ""),
            FullName = r.FileName,
            Kind = NodeKind.Assembly,
            IsExpanded = true
        };

        // Type references grouped with their member references.
        var typeRefs = new TreeNode { Name = "Type References", FullName = "Type References", Kind = NodeKind.ReferenceFolder, Parent = root };
        // Only member references whose parent is a TypeRef are grouped; those with other parents,
        // such as type specs, get no node under Type References.
        var byType = m.GetMemberRefs().Where(x => x.Class is TypeRef)
            .GroupBy(x => (TypeRef)x.Class)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Type refs are sorted case-insensitively by full name, and each type ref node gets its
        // member refs as children, with method refs suffixed by ().
        foreach (var tr in m.GetTypeRefs().OrderBy(x => x.FullName, StringComparer.OrdinalIgnoreCase))
        {
            var tn = Ref(typeRefs, NameUtil.Clean(tr.FullName), tr.MDToken.Raw, map, all);
            if (byType.TryGetValue(tr, out var members))
                foreach (var mr in members.OrderBy(x => x.Name.String, StringComparer.Ordinal))
                    Ref(tn, NameUtil.Clean(mr.Name) + (mr.IsMethodRef ? "()" : ""), mr.MDToken.Raw, map, all);
        }
        // The two reference folders are added to neither all nor the map and keep a null Flag, so
        // they never raise the root's severity.
        root.Children.Add(typeRefs);

        var refs = new TreeNode { Name = "References", FullName = "References", Kind = NodeKind.ReferenceFolder, Parent = root };
        // Assembly refs show the short name but carry the full identity as FullName; module refs
        // use the name for both.
        foreach (var ar in m.GetAssemblyRefs().OrderBy(x => x.Name.String, StringComparer.OrdinalIgnoreCase))
            Ref(refs, ar.Name, ar.MDToken.Raw, map, all, ar.FullName);
        foreach (var mr in m.GetModuleRefs().OrderBy(x => x.Name.String, StringComparer.OrdinalIgnoreCase))
            Ref(refs, mr.Name, mr.MDToken.Raw, map, all);
        root.Children.Add(refs);

        if (r.Resources.Count > 0)
        {
            var res = new TreeNode { Name = "Resources", FullName = "Resources", Kind = NodeKind.ResourceFolder, Parent = root };
            foreach (var e in r.Resources)
            {
                // Resource entries are flagged only at Medium or above; lower severities leave
                // Flag null.
                var en = new TreeNode { Name = e.Name, FullName = e.Name, Kind = NodeKind.Resource, Parent = res, Payload = e, Flag = e.Severity >= Severity.Medium ? e.Severity : null };
                foreach (var it in ResourceItems.Expand(e))
                {
                    // Strips the parent's name plus one more character, so item
                    // "a.resources/icon.png" under "a.resources" shows as "icon.png"; each item
                    // name needs at least e.Name.Length + 1 characters or the range throws.
                    var ch = new TreeNode { Name = it.Name[(e.Name.Length + 1)..], FullName = it.Name, Kind = NodeKind.Resource, Parent = en, Payload = it };
                    en.Children.Add(ch);
                    all.Add(ch);
                }
                all.Add(en);
                res.Children.Add(en);
            }
            // The folder flag is the worst entry flag, because the item children carry no flag.
            res.Flag = MaxFlag(res.Children);
            root.Children.Add(res);
        }

        // Module.Types holds top-level types only, and nested types are reached through AddType's
        // recursion; types without a namespace are grouped under "-".
        foreach (var grp in m.Types.GroupBy(t => Analyzer.Str(t.Namespace)).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var ns = grp.Key.Length == 0 ? "-" : NameUtil.Clean(grp.Key);
            var nsn = new TreeNode { Name = ns, FullName = ns, Kind = NodeKind.Namespace, Parent = root };
            foreach (var t in grp.OrderBy(t => Analyzer.Str(t.Name), StringComparer.OrdinalIgnoreCase))
                AddType(nsn, t, r, map, all);
            nsn.Flag = MaxFlag(nsn.Children);
            // The namespace node is appended to all after its types and members.
            all.Add(nsn);
            root.Children.Add(nsn);
        }

        // The root's flag is the worst among the Resources folder and the namespace nodes.
        root.Flag = MaxFlag(root.Children);
        return root;
    }

    private static TreeNode Ref(TreeNode parent, string name, uint token, Dictionary<uint, TreeNode> map, List<TreeNode> all, string? full = null)
    {
        // The display name carries the token as eight hex digits, so token 0x23000001 shows as
        // "name  @23000001".
        var n = new TreeNode { Name = name + $"  @{token:X8}", FullName = full ?? name, Kind = NodeKind.Reference, Token = token, Parent = parent };
        parent.Children.Add(n);
        // Indexer assignment means a later node with the same token replaces the earlier map entry
        // instead of throwing.
        map[token] = n;
        all.Add(n);
        return n;
    }

    private static void AddType(TreeNode parent, TypeDef t, AnalysisReport r, Dictionary<uint, TreeNode> map, List<TreeNode> all)
    {
        var kind = KindOf(t);
        var n = new TreeNode { Name = NameUtil.Clean(Analyzer.Str(t.Name)), FullName = NameUtil.Clean(t.FullName), Kind = kind, Token = t.MDToken.Raw, Parent = parent };
        map[n.Token] = n;
        all.Add(n);
        parent.Children.Add(n);

        // Nested types are added before the type's own members, so they come first among its
        // children.
        foreach (var nested in t.NestedTypes.OrderBy(x => Analyzer.Str(x.Name), StringComparer.OrdinalIgnoreCase))
            AddType(n, nested, r, map, all);

        foreach (var f in t.Fields)
            if (!t.IsEnum || !f.IsSpecialName)
                Member(n, f.MDToken.Raw, NodeKind.Field,
                    NameUtil.Clean(Analyzer.Str(f.Name)) + " : " + Short(f.FieldType),
                    t, Analyzer.Str(f.Name), r, map, all);

        foreach (var p in t.Properties)
        {
            var pn = Member(n, p.MDToken.Raw, NodeKind.Property,
                NameUtil.Clean(Analyzer.Str(p.Name)) + " : " + Short(p.PropertySig?.RetType),
                t, Analyzer.Str(p.Name), r, map, all);
            // Accessor tokens are aliased to the property node, so lookups by a getter or setter
            // token land on the property.
            foreach (var acc in p.GetMethods.Concat(p.SetMethods).Concat(p.OtherMethods))
                Alias(pn, acc.MDToken.Raw, r, map);
        }

        foreach (var ev in t.Events)
        {
            var en2 = Member(n, ev.MDToken.Raw, NodeKind.Event, NameUtil.Clean(Analyzer.Str(ev.Name)) + " : " + Short(ev.EventType?.ToTypeSig()),
                t, Analyzer.Str(ev.Name), r, map, all);
            foreach (var acc in new[] { ev.AddMethod, ev.RemoveMethod, ev.InvokeMethod })
                if (acc != null) Alias(en2, acc.MDToken.Raw, r, map);
        }

        // Accessors are excluded here, so their map entries keep pointing at the property or event
        // node; constructors sort before other methods, then methods sort by name.
        foreach (var m in t.Methods.Where(x => !x.IsGetter && !x.IsSetter && !x.IsAddOn && !x.IsRemoveOn && !x.IsFire).OrderBy(x => x.IsConstructor ? 0 : 1).ThenBy(x => Analyzer.Str(x.Name), StringComparer.OrdinalIgnoreCase))
        {
            string sig;
            // A signature that fails to read shows as "?" instead of aborting the tree build.
            try { sig = string.Join(", ", m.MethodSig.Params.Select(Short)); } catch { sig = "?"; }
            Member(n, m.MDToken.Raw, m.IsConstructor ? NodeKind.Constructor : NodeKind.Method,
                NameUtil.Clean(Analyzer.Str(m.Name)) + "(" + sig + ")" + (m.IsConstructor ? "" : " : " + Short(m.ReturnType)),
                t, Analyzer.Str(m.Name), r, map, all);
        }

        // This must run after all children exist: the type's own severity is raised to the worst
        // flag among its nested types and members, so an own value of null with a Medium field
        // gives Medium.
        n.Flag = r.TokenSeverity.TryGetValue(n.Token, out var own) ? own : null;
        n.Flag = Max(n.Flag, MaxFlag(n.Children));
    }

    private static TreeNode Member(TreeNode parent, uint token, NodeKind kind, string display, TypeDef owner, string rawName, AnalysisReport r, Dictionary<uint, TreeNode> map, List<TreeNode> all)
    {
        // FullName is owner::member, such as "Ns.Foo::Bar"; Flag comes straight from the report by
        // token.
        var n = new TreeNode { Name = display, FullName = NameUtil.Clean(owner.FullName) + "::" + NameUtil.Clean(rawName), Kind = kind, Token = token, Parent = parent, Flag = r.TokenSeverity.TryGetValue(token, out var f) ? f : null };
        map[token] = n;
        all.Add(n);
        parent.Children.Add(n);
        return n;
    }

    private static void Alias(TreeNode target, uint accessorToken, AnalysisReport r, Dictionary<uint, TreeNode> map)
    {
        map[accessorToken] = target;
        // An accessor's severity raises the owner's flag, so a flagged getter shows on its
        // property.
        if (r.TokenSeverity.TryGetValue(accessorToken, out var s))
            target.Flag = Max(target.Flag, s);
    }

    private static NodeKind KindOf(TypeDef t)
    {
        // Interface is tested first, and enum before value type because enums are also value
        // types; delegates are recognised by their base type name.
        if (t.IsInterface) return NodeKind.Interface;
        if (t.IsEnum) return NodeKind.Enum;
        if (t.IsValueType) return NodeKind.Struct;
        var b = t.BaseType?.FullName;
        return b is "System.MulticastDelegate" or "System.Delegate" ? NodeKind.Delegate : NodeKind.Class;
    }

    private static string Short(TypeSig? sig)
    {
        if (sig is null) return "?";
        // A null sig and a failure reading the type name both give "?".
        try { return NameUtil.Clean(sig.TypeName); }
        catch { return "?"; }
    }

    private static Severity? MaxFlag(IEnumerable<TreeNode> nodes)
    {
        Severity? best = null;
        foreach (var n in nodes) best = Max(best, n.Flag);
        return best;
    }

    /// <summary>
    /// Null means no finding: Max(null, b) is b, otherwise the greater severity wins, and a tie
    /// returns a.
    /// </summary>
    private static Severity? Max(Severity? a, Severity? b) => !a.HasValue ? b : (!b.HasValue ? a : (a.Value >= b.Value ? a : b));
}
