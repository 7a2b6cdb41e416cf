/*
 * Maps tree nodes back to dnlib definitions in a loaded module and edits them in place: renaming,
 * changing access and namespace, deleting, and replacing or adding embedded resources. Most
 * operations resolve the node's metadata token and switch on the definition type it returns.
 * Namespace, assembly and resource nodes are instead matched by name or by the module itself.
 * Every edit mutates the same ModuleDefMD, so changes accumulate until ToBytes serialises the
 * whole module. Renaming a namespace or a resource also rewrites ldstr operands that spell a
 * renamed .resources base name.
 */
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace InspectSpy.Core;

public static class ModuleEditor
{
    // ---- resolving a tree node back to its dnlib member -------------------

    public static IMemberDef? Resolve(ModuleDefMD m, uint token)
        => token == 0 ? null : m.ResolveToken(token) as IMemberDef;

    /// <summary>Current name of the node, as the module knows it.</summary>
    public static string CurrentName(ModuleDefMD m, TreeNode n)
    {
        // A node named "-" maps to the empty namespace string, which is what types without a
        // namespace carry.
        if (n.Kind == NodeKind.Namespace) return n.Name == "-" ? "" : n.Name;
        // A module without an assembly manifest falls back to the module's own name.
        if (n.Kind == NodeKind.Assembly) return m.Assembly?.Name.String ?? m.Name.String;
        if (n.Kind == NodeKind.Resource && n.Payload is ResourceEntry r) return r.Name;
        // Falls back to the node's display name when the token is 0 or does not resolve to a
        // member definition.
        return Resolve(m, n.Token)?.Name.String ?? n.Name;
    }

    /// <summary>
    /// Resource nodes are absent from this list, although Rename and CanDelete do accept them.
    /// </summary>
    public static bool CanEdit(TreeNode n) => n.Kind is NodeKind.Assembly or NodeKind.Namespace
        or NodeKind.Struct or NodeKind.Class or NodeKind.Interface or NodeKind.Enum or NodeKind.Method
        or NodeKind.Constructor or NodeKind.Delegate or NodeKind.Field or NodeKind.Property or NodeKind.Event;

    /// <summary>Types expose their full name as a path (namespace + name); members,
    /// resources and binding records expose theirs as a single identifier.</summary>
    public static bool IsType(TreeNode n) => n.Kind is NodeKind.Class or NodeKind.Struct
        or NodeKind.Interface or NodeKind.Enum or NodeKind.Delegate;

    /// <summary>
    /// Throws InvalidOperationException when a resource or member cannot be found. A resolved
    /// member of any kind not matched in the second switch is left unchanged.
    /// </summary>
    public static void Rename(ModuleDefMD m, TreeNode n, string newName)
    {
        newName = newName.Trim();

        // Namespaces, assembly and resources - nodes with no dnlib token - are
        // handled before the token resolution, or they all throw.
        switch (n.Kind)
        {
            case NodeKind.Assembly:
                // The module file keeps its old extension, or gets ".dll" when it has none. For
                // example, renaming "app.exe" to "Tool" gives "Tool.exe", and a module named "app"
                // becomes "Tool.dll".
                if (m.Assembly != null) m.Assembly.Name = newName;
                var ext = System.IO.Path.GetExtension(m.Name.String);
                m.Name = newName + (ext.Length > 0 ? ext : ".dll");
                return;
            case NodeKind.Namespace:
                // Passes the namespace's current name (empty for the "-" node) so RenameNamespace
                // can match types exactly.
                RenameNamespace(m, CurrentName(m, n), newName);
                return;
            case NodeKind.Resource:
                // The lookup uses the payload's init-only Name, so it finds the resource only
                // while that name still matches the module's. RenameResources also rewrites the
                // code strings naming a .resources base name.
                var resource = FindResource(m, ((ResourceEntry)n.Payload!).Name)
                    ?? throw new InvalidOperationException("resource not found in the module");
                var oldName = resource.Name.String;
                RenameResources(m, x => x == oldName ? newName : null);
                return;
        }

        // A zero token, or one that resolves to something other than a member definition, ends up
        // here as null and throws.
        var member = Resolve(m, n.Token) ?? throw new InvalidOperationException("member not found");
        switch (member)
        {
            case TypeDef t:   t.Name = newName; break;
            case MethodDef t: t.Name = newName; break;
            case FieldDef t:  t.Name = newName; break;
            case PropertyDef t: t.Name = newName; break;
            case EventDef t:  t.Name = newName; break;
        }
    }

    /// <summary>Renames a namespace by renaming every type it contains.</summary>
    public static void RenameNamespace(ModuleDefMD m, string oldNs, string newNs)
    {
        // Only top-level types in m.Types are visited. The namespace matches exactly or as a
        // dotted prefix: renaming "A" to "B" turns "A.C" into "B.C" but leaves "AB" alone because
        // of the trailing dot.
        foreach (var t in m.Types)
        {
            var ns = t.Namespace.String;
            if (ns == oldNs) t.Namespace = newNs;
            else if (oldNs.Length > 0 && ns.StartsWith(oldNs + ".", StringComparison.Ordinal))
                t.Namespace = newNs + ns.Substring(oldNs.Length);
        }
        // Embedded resources carry the namespace in their full names (MyForm.resources),
        // so they follow the rename.
        if (oldNs.Length == 0) return;
        // Uses the same dotted-prefix rule as for types, so "A.Form1.resources" becomes
        // "B.Form1.resources" when A becomes B. Unrelated names return null and are skipped.
        RenameResources(m, name => name.StartsWith(oldNs + ".", StringComparison.Ordinal)
            ? newNs + name.Substring(oldNs.Length) : null);
    }

    /// <summary>Renames embedded resources by rewriting their full names through
    /// <paramref name="remap"/> (null = leave the resource alone). Any `ldstr` of a renamed
    /// .resources base name (the name without ".resources") follows it, so ResourceManager
    /// references keep resolving.</summary>
    public static void RenameResources(ModuleDef m, Func<string, string?> remap)
    {
        // Collects old-to-new base names, with the ".resources" suffix stripped, for the IL
        // rewrite below.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var res in m.Resources)
        {
            var to = remap(res.Name.String);
            // Keeps unchanged names out of the map, so they cause no IL edits.
            if (to is null || to == res.Name.String) continue;
            // A base-name pair is recorded only when both the old and the new name end in
            // ".resources". The [..^10] slice strips those ten characters, so "A.Form1.resources"
            // becomes "A.Form1".
            if (res.Name.String.EndsWith(".resources", StringComparison.Ordinal)
                && to.EndsWith(".resources", StringComparison.Ordinal))
                map[res.Name.String[..^10]] = to[..^10];
            res.Name = to;
        }
        // When no .resources name changed, there is nothing to rewrite, so the method-body walk is
        // skipped.
        if (map.Count == 0) return;
        // One walk, after the loop, covers every renamed resource at once.
        foreach (var type in m.GetTypes())
            foreach (var mth in type.Methods)
            {
                // Methods without a body have no instructions to scan.
                if (!mth.HasBody) continue;
                // Only operands equal to a whole base name are replaced; a string that merely
                // contains one is left as it is.
                foreach (var inst in mth.Body.Instructions)
                    if (inst.OpCode.Code == Code.Ldstr && inst.Operand is string s
                        && map.TryGetValue(s, out var to))
                        inst.Operand = to;
            }
    }

    // ---- access controls on the module ------------------------------------

    public static Access GetAccess(ModuleDefMD m, TreeNode n)
    {
        // A zero or unresolvable token gives null here and falls through to the default branch.
        var member = Resolve(m, n.Token);
        switch (member)
        {
            case TypeDef td:
                // VisibilityMask covers both top-level and nested visibility values, so one switch
                // serves either kind of type.
                var vis = td.Attributes & TypeAttributes.VisibilityMask;
                return vis switch
                {
                    TypeAttributes.Public or TypeAttributes.NestedPublic => Access.Public,
                    TypeAttributes.NotPublic or TypeAttributes.NestedAssembly => Access.Internal,
                    TypeAttributes.NestedPrivate => Access.Private,
                    TypeAttributes.NestedFamily => Access.Protected,
                    TypeAttributes.NestedFamORAssem => Access.ProtectedInternal,
                    _ => Access.Internal   // nested FamAndAssem has no editor; show the least exposed
                };
            case MethodDef md:
                return FromMethod(md.Attributes);
            case FieldDef fd:
                return (fd.Attributes & FieldAttributes.FieldAccessMask) switch
                {
                    FieldAttributes.Public => Access.Public,
                    FieldAttributes.Private => Access.Private,
                    FieldAttributes.Family => Access.Protected,
                    FieldAttributes.FamORAssem => Access.ProtectedInternal,
                    _ => Access.Internal   // FamANDAssem / Assembly have no editor name
                };
            case PropertyDef pd:
                // Access is read from the getter, or from the setter when there is no getter. With
                // neither accessor, 0 is passed, and FromMethod reports that as Internal.
                var pm = pd.GetMethod ?? pd.SetMethod;
                return FromMethod(pm?.Attributes ?? 0);
            case EventDef ed:
                // Only the add accessor, then the remove accessor, is consulted; the raise method
                // is ignored when reading.
                var em = ed.AddMethod ?? ed.RemoveMethod;
                return FromMethod(em?.Attributes ?? 0);
            default:
                return Access.Public;   // namespace nodes, resources...
        }
    }

    /// <summary>
    /// PrivateScope (value 0) also falls into the default branch and is reported as Internal.
    /// </summary>
    private static Access FromMethod(MethodAttributes a) => (a & MethodAttributes.MemberAccessMask)
        switch
        {
            MethodAttributes.Public => Access.Public,
            MethodAttributes.Private => Access.Private,
            MethodAttributes.Family => Access.Protected,
            MethodAttributes.FamORAssem => Access.ProtectedInternal,
            _ => Access.Internal   // Assembly / FamANDAssem
        };

    /// <summary>
    /// Any value not matched above, including Internal, becomes Assembly.
    /// </summary>
    private static MethodAttributes ToMethod(Access a) => a switch
    {
        Access.Public => MethodAttributes.Public,
        Access.Private => MethodAttributes.Private,
        Access.Protected => MethodAttributes.Family,
        Access.ProtectedInternal => MethodAttributes.FamORAssem,
        _ => MethodAttributes.Assembly
    };

    private static void SetMethodAccess(MethodDef? md, Access a)
    {
        if (md == null) return;
        // Clears only the access bits before OR-ing in the new value, so static, virtual and other
        // flags survive.
        md.Attributes = (md.Attributes & ~MethodAttributes.MemberAccessMask) | ToMethod(a);
    }

    public static void SetAccess(ModuleDefMD m, TreeNode n, Access a)
    {
        var member = Resolve(m, n.Token);
        switch (member)
        {
            case TypeDef td:
                TypeAttributes vis;
                // Nested types take the nested visibility values. A top-level type can only be
                // public or not, so every choice except Public becomes NotPublic.
                if (td.IsNested)
                    vis = a switch
                    {
                        Access.Public => TypeAttributes.NestedPublic,
                        Access.Private => TypeAttributes.NestedPrivate,
                        Access.Protected => TypeAttributes.NestedFamily,
                        Access.ProtectedInternal => TypeAttributes.NestedFamORAssem,
                        _ => TypeAttributes.NestedAssembly,
                    };
                else
                    vis = a == Access.Public ? TypeAttributes.Public : TypeAttributes.NotPublic;
                td.Attributes = (td.Attributes & ~TypeAttributes.VisibilityMask) | vis;
                break;
            case MethodDef md:
                SetMethodAccess(md, a);
                break;
            case FieldDef fd:
                var fa = a switch
                {
                    Access.Public => FieldAttributes.Public,
                    Access.Private => FieldAttributes.Private,
                    Access.Protected => FieldAttributes.Family,
                    Access.ProtectedInternal => FieldAttributes.FamORAssem,
                    _ => FieldAttributes.Assembly,
                };
                // Uses the same clear-and-set step as methods, applied to the field access bits.
                fd.Attributes = (fd.Attributes & ~FieldAttributes.FieldAccessMask) | fa;
                break;
            case PropertyDef pd:
                // Properties and events have no access bits of their own, so each accessor is
                // changed instead; null accessors return early in SetMethodAccess.
                SetMethodAccess(pd.GetMethod, a);
                SetMethodAccess(pd.SetMethod, a);
                break;
            case EventDef ed:
                SetMethodAccess(ed.AddMethod, a);
                SetMethodAccess(ed.RemoveMethod, a);
                // The raise method is updated here, even though GetAccess reads only add and
                // remove.
                SetMethodAccess(ed.InvokeMethod, a);
                break;
        }
    }

    /// <summary>
    /// Returns null for nested types and for nodes that do not resolve to a type.
    /// </summary>
    public static string? GetNamespace(ModuleDefMD m, TreeNode n)
        => Resolve(m, n.Token) is TypeDef td && !td.IsNested ? td.Namespace.String : null;

    public static void SetNamespace(ModuleDefMD m, TreeNode n, string ns)
    {
        // Does nothing for nested or non-type nodes; otherwise the new namespace is trimmed before
        // it is assigned.
        if (Resolve(m, n.Token) is TypeDef td && !td.IsNested)
            td.Namespace = ns.Trim();
    }

    // ---- delete ------------------------------------------------------------

    /// <summary>What the tree may remove. Nested types are included - they are
    /// removed from the outer type's NestedTypes.</summary>
    public static bool CanDelete(TreeNode n)
        => IsType(n) || n.Kind is NodeKind.Method or NodeKind.Constructor or NodeKind.Field
            or NodeKind.Property or NodeKind.Event or NodeKind.Resource;

    public static void Delete(ModuleDefMD m, TreeNode n)
    {
        if (n.Kind == NodeKind.Resource)
        {
            // Resource nodes have no token, so they are found by the payload's name, which throws
            // if that name no longer matches.
            var res = FindResource(m, ((ResourceEntry)n.Payload!).Name)
                ?? throw new InvalidOperationException("resource not found in the module");
            m.Resources.Remove(res);
            return;
        }
        var member = Resolve(m, n.Token);
        switch (member)
        {
            case TypeDef td:
                // Nested types are held in their outer type's NestedTypes rather than m.Types, so
                // removal must target that list.
                if (td.DeclaringType != null) td.DeclaringType.NestedTypes.Remove(td);
                else m.Types.Remove(td);
                break;
            case MethodDef md:
                // Clears any property's getter or setter and any event's accessor that points at
                // this method before removing it, so nothing keeps a reference to the deleted method.
                foreach (var p in md.DeclaringType.Properties)
                {
                    if (p.GetMethod == md) p.GetMethod = null;
                    if (p.SetMethod == md) p.SetMethod = null;
                }
                foreach (var ev in md.DeclaringType.Events)
                {
                    if (ev.AddMethod == md) ev.AddMethod = null;
                    if (ev.RemoveMethod == md) ev.RemoveMethod = null;
                    if (ev.InvokeMethod == md) ev.InvokeMethod = null;
                }
                md.DeclaringType.Methods.Remove(md);
                break;
            case FieldDef fd:
                fd.DeclaringType.Fields.Remove(fd);
                break;
            case PropertyDef pd:
            {
                var owner = pd.DeclaringType;
                // Deleting a property also removes its accessors from the type. For example,
                // removing Name drops get_Name and set_Name as well.
                owner.Properties.Remove(pd);
                if (pd.GetMethod != null) owner.Methods.Remove(pd.GetMethod);
                if (pd.SetMethod != null) owner.Methods.Remove(pd.SetMethod);
                break;
            }
            case EventDef ed:
            {
                var owner = ed.DeclaringType;
                owner.Events.Remove(ed);
                // Each event accessor that exists is removed along with the event; null entries in
                // the array are skipped.
                foreach (var acc in new[] { ed.AddMethod, ed.RemoveMethod, ed.InvokeMethod })
                    if (acc != null) owner.Methods.Remove(acc);
                break;
            }
        }
    }

    // ---- resources ---------------------------------------------------------

    public static Resource? FindResource(ModuleDefMD m, string name)
        => m.Resources.FirstOrDefault(r => r.Name.String == name);

    /// <summary>A resource can only be replaced when it is an embedded .NET resource;
    /// linked and native resources have no managed bytes to swap.</summary>
    public static bool IsModuleResource(ModuleDefMD? m, TreeNode n)
        => m != null && n.Kind == NodeKind.Resource && n.Payload is ResourceEntry r
           && FindResource(m, r.Name) is EmbeddedResource;

    public static void ReplaceResource(ModuleDefMD m, string name, byte[] data)
    {
        if (FindResource(m, name) is not EmbeddedResource old)
            throw new InvalidOperationException("only embedded resources can be replaced");
        // The replacement keeps the old name and attributes and is placed at the same index, so
        // the order of resources is unchanged.
        var index = m.Resources.IndexOf(old);
        m.Resources[index] = new EmbeddedResource(old.Name, data, old.Attributes);
    }

    public static void AddResource(ModuleDefMD m, string name, byte[] data)
    {
        // Resource names must be unique. A new resource is created public and added at the end of
        // the list.
        if (FindResource(m, name) != null)
            throw new InvalidOperationException("a resource with this name already exists");
        m.Resources.Add(new EmbeddedResource(name, data, ManifestResourceAttributes.Public));
    }

    // ---- writing the edited module out -------------------------------------

    /// <summary>Save the edited module: IL-only modules go through dnlib's module writer,
    /// mixed-mode ones through its native writer.</summary>
    public static byte[] ToBytes(ModuleDefMD m)
    {
        using var ms = new MemoryStream();
        // The choice of writer follows IsILOnly: an IL-only image is rebuilt by the module writer,
        // while other images go through the native writer, which keeps the native parts of the
        // file.
        if (m.IsILOnly)
        {
            var opts = new dnlib.DotNet.Writer.ModuleWriterOptions(m);
            // PreserveAll keeps metadata tokens and heap contents where possible, and
            // KeepOldMaxStack reuses each body's stored max stack value instead of recomputing it.
            opts.MetadataOptions.Flags |= dnlib.DotNet.Writer.MetadataFlags.PreserveAll
                | dnlib.DotNet.Writer.MetadataFlags.KeepOldMaxStack;
            // The no-throw logger lets writer errors pass without an exception, so bytes are still
            // produced.
            opts.Logger = dnlib.DotNet.DummyLogger.NoThrowInstance;
            m.Write(ms, opts);
        }
        else
        {
            var opts = new dnlib.DotNet.Writer.NativeModuleWriterOptions(m, false);
            opts.MetadataOptions.Flags |= dnlib.DotNet.Writer.MetadataFlags.PreserveAll
                | dnlib.DotNet.Writer.MetadataFlags.KeepOldMaxStack;
            opts.Logger = dnlib.DotNet.DummyLogger.NoThrowInstance;
            m.NativeWrite(ms, opts);
        }
        // ToArray copies the written bytes out, so the result remains valid after the MemoryStream
        // is disposed.
        return ms.ToArray();
    }
}
