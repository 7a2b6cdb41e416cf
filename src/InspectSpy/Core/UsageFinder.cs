/*
 * Builds a clickable text report for one metadata token of a loaded module. Render resolves the
 * token and hands type, member, module and assembly references to RenderRef; for a definition it
 * scans every method body for operands that Hits the target, then lists what the chosen method,
 * property accessors or event add/remove methods call, which fields they touch and which strings
 * they load. Both paths write through a Writer, which records the character offset and token of
 * each linked item so the tree can be navigated. Items defined outside the module get token 0 and
 * stay plain text. The module-wide scans check the cancellation token once per type.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace InspectSpy.Core;

/// <summary>
/// حين تختار Member في الشجرة، يقول لك فورًا: مين يستخدمه (Callers) وشو يستخدم هو (Callees).
/// عناصر القوائم قابلة للضغط للتنقل في الشجرة حين يكون تعريفها في هذا المودول.
/// </summary>
public static partial class UsageFinder
{
    public static RenderedCode Render(ModuleDefMD m, uint token, CancellationToken ct)
    {
        object? target = null;
        // Any resolution exception is swallowed, so a bad or zero token leaves target null and
        // ends in the "nothing to analyze" message instead of throwing.
        try { target = token == 0 ? null : m.ResolveToken(token); } catch { }

        // أحيانًا يكون العنصر المختار "مرجعًا" لا تعريفًا — مثلًا عضو من assembly آخر.
        // نعرض له قائمة مخصصة: من يستخدمه ضمن هذا المودول.
        if (target is TypeRef or MemberRef or ModuleRef or AssemblyRef)
            return RenderRef(m, target, ct);

        var md  = target as IMemberDef;
        var w = new Writer();
        if (md is null) { w.Line("// " + Lang.L("ما فيه شي أحلله هنا.", "Nothing to analyze here.")); return w.Done(); }

        // These are the tokens matched against operands; for a property or event the accessor
        // tokens are added too, so a call to a getter counts as a use of the property itself.
        var targets = new HashSet<uint> { token };
        var td = md as TypeDef;

        if (md is PropertyDef prop)
            foreach (var x in prop.GetMethods.Concat(prop.SetMethods).Concat(prop.OtherMethods)) targets.Add(x.MDToken.Raw);
        if (md is EventDef ev)
            foreach (var x in new[] { ev.AddMethod, ev.RemoveMethod, ev.InvokeMethod }) if (x is not null) targets.Add(x.MDToken.Raw);

        w.Line("// " + Lang.L("تحليل", "Analyze") + ": " + NameUtil.Clean(md.FullName));
        w.Line("");

        // ---------- من يستخدم هذا ----------
        var callerList = new SortedDictionary<string, MethodDef>(StringComparer.Ordinal);
        var derivedList = new List<TypeDef>(); // الكلاسات الوارثة
        foreach (var type in m.GetTypes())
        {
            ct.ThrowIfCancellationRequested();
            // Only direct subclasses are collected: a type counts when its own BaseType resolves
            // to td, so a class two levels down is not listed.
            if (td is not null && type != td && Resolve(type.BaseType) == td) derivedList.Add(type);

            foreach (var meth in type.Methods)
            {
                if (!meth.HasBody || meth.Body is null) continue;
                foreach (var ins in meth.Body.Instructions)
                {
                    if (Hits(ins.Operand, targets, td))
                    {
                        // Keying by label gives one sorted entry per method, and the break stops
                        // scanning that body at its first hit.
                        callerList[Label(meth)] = meth;
                        break;
                    }
                }
            }
        }

        w.Line("// " + Lang.L("مستخدم في", "Used By") + $" ({callerList.Count})");
        foreach (var kv in callerList) w.Item(kv.Key, kv.Value.MDToken.Raw);
        if (callerList.Count == 0) w.Line("    -");

        if (td is not null)
        {
            w.Line("");
            w.Line("// " + Lang.L("الكلاسات الوارثة", "Derived Types") + $" ({derivedList.Count})");
            foreach (var x in derivedList) w.Item(NameUtil.Clean(x.FullName), x.MDToken.Raw);
            if (derivedList.Count == 0) w.Line("    -");

            var baseType = td.BaseType;
            if (baseType is not null)
            {
                w.Line("");
                w.Line("// " + Lang.L("يرث من", "Base Type"));
                // The base type is linked only when it resolves to a definition in this same
                // module; otherwise token 0 writes it as plain text.
                var bt = Resolve(baseType); w.Item(NameUtil.Clean(baseType.FullName), bt?.Module == m ? bt.MDToken.Raw : 0);
            }
        }

        // ---------- ما هذا يستعمله ----------
        MethodDef[] explore = md switch
        {
            MethodDef single => new[] { single },
            PropertyDef pd => pd.GetMethods.Concat(pd.SetMethods).ToArray(),
            EventDef ed => new[] { ed.AddMethod, ed.RemoveMethod }.Where(x => x is not null).ToArray(),
            _ => Array.Empty<MethodDef>(),
        };

        // Only methods, properties and events produce bodies to explore; for a field or type the
        // array is empty and the whole callee section is skipped.
        if (explore.Length > 0)
        {
            var calls  = new SortedDictionary<string, uint>(StringComparer.Ordinal);
            var fields = new SortedDictionary<string, uint>(StringComparer.Ordinal);
            var strs   = new List<string>();

            foreach (var body in explore.Where(b => b.HasBody && b.Body is not null))
                foreach (var ins in body.Body!.Instructions)
                {
                    switch (ins.Operand)
                    {
                        // A MemberRef implements both IMethod and IField, so the IsMethod guard
                        // sends field references on to the IField case. Own gives 0 for callees
                        // defined elsewhere, which leaves them unlinked.
                        case IMethod im when im.IsMethod: calls[Label(im)] = Own(m, im); break;
                        case IField f: fields[NameUtil.Clean(f.DeclaringType?.FullName + "." + f.Name)] = Own(m, f); break;
                        // Strings keep first-seen order and are de-duplicated with a linear
                        // search.
                        case string s: if (!strs.Contains(s)) strs.Add(s); break;
                    }
                }

            w.Line("");
            w.Line("// " + Lang.L("يستدعي", "Uses (calls)") + $" ({calls.Count})");
            foreach (var kv in calls) w.Item(kv.Key, kv.Value);

            if (fields.Count > 0)
            {
                w.Line("");
                w.Line("// " + Lang.L("الحقول", "Fields") + $" ({fields.Count})");
                foreach (var kv in fields) w.Item(kv.Key, kv.Value);
            }
            if (strs.Count  > 0)
            {
                w.Line("");
                w.Line("// " + Lang.L("النصوص", "Strings") + $" ({strs.Count})");
                // Visible text with escaped quotes keeps each literal on one line inside its
                // quotes; string lines carry no link.
                foreach (var s in strs) w.Line("    \"" + NameUtil.Visible(s).Replace("\"", "\\\"") + "\"");
            }
        }

        return w.Done();
    }

    // ---------------------------------------------------------------------
    // عنصر ليس له تعريف: اعكس الاتجاه، واسأل "من يستخدمه ضمن هذا المودول"

    /// <summary>
    /// يعرض مرجعًا (نوعًا أو عضوًا أو مودولًا أو أسمبلي) لا تعريف له في هذا المودول.
    /// للأسمبلي: الأنواع المستخدمة منه. للمودول: دوال P/Invoke المستوردة منه.
    /// ولغير الأسمبلي: الدوال التي تستخدمه ضمن هذا المودول.
    /// </summary>
    private static RenderedCode RenderRef(ModuleDefMD m, object? target, CancellationToken ct)
    {
        var w = new Writer();
        var name = target switch
        {
            TypeRef t => t.FullName,
            MemberRef mr => mr.DeclaringType?.FullName + "::" + mr.Name + (mr.IsMethodRef ? "()" : ""),
            ModuleRef mr => mr.Name.String,
            AssemblyRef ar => ar.FullName,
            _ => "?",
        };
        // The header pairs the cleaned name with the raw token as eight hex digits.
        w.Line("// " + NameUtil.Clean(name) + $"   0x{((IMDTokenProvider)target!).MDToken.Raw:X8}");

        if (target is AssemblyRef asm)
        {
            // Only type references whose resolution scope is this exact AssemblyRef object are
            // listed, sorted case-insensitively; method bodies are not scanned for an assembly.
            var types = m.GetTypeRefs().Where(t => ReferenceEquals(t.ResolutionScope, asm)).OrderBy(t => t.FullName, StringComparer.OrdinalIgnoreCase).ToList();
            w.Line("");
            w.Line("// " + Lang.L("الأنواع المستخدمة منه", "Types used from it") + $" ({types.Count})");
            foreach (var t in types)
                w.Item(NameUtil.Clean(t.FullName), t.MDToken.Raw);
            return w.Done();
        }

        var listed = new List<MethodDef>();
        if (target is ModuleRef modRef)
        {
            foreach (var type in m.GetTypes())
                foreach (var meth in type.Methods)
                    if (meth.ImplMap?.Module is not null && string.Equals((string)meth.ImplMap.Module.Name, (string)modRef.Name, StringComparison.OrdinalIgnoreCase))
                        listed.Add(meth);
            w.Line("");
            w.Line("// P/Invoke " + Lang.L("الدوال المستوردة", "imports") + $" ({listed.Count})");
            foreach (var meth in listed)
                w.Item(Label(meth) + "   -> " + meth.ImplMap!.Name, meth.MDToken.Raw);
        }

        var users = new SortedDictionary<string, MethodDef>(StringComparer.Ordinal);
        // The reference's own token is combined with every listed import, so callers of those
        // P/Invoke methods count as users of the module reference.
        var targets = new HashSet<uint>(listed.Select(x => x.MDToken.Raw)) { ((IMDTokenProvider)target!).MDToken.Raw };
        foreach (var type in m.GetTypes())
        {
            ct.ThrowIfCancellationRequested();
            foreach (var meth in type.Methods)
            {
                if (!meth.HasBody || meth.Body is null) continue;
                foreach (var ins in meth.Body.Instructions)
                {
                    // The specific cases come before IMDTokenProvider because those operands
                    // implement it too. For a TypeRef target, a member or generic method whose
                    // declaring class is that TypeRef counts. A TypeSpec counts when its signature
                    // text contains the TypeRef's full name as a substring, so a generic instance
                    // built over that type matches.
                    bool hit = ins.Operand switch
                    {
                        MethodSpec ms => targets.Contains(ms.Method.MDToken.Raw) || (target is TypeRef && ((IMemberRef)ms.Method).DeclaringType == target),
                        MemberRef mr => targets.Contains(mr.MDToken.Raw) || (target is TypeRef && mr.Class == target),
                        TypeSpec ts => target is TypeRef tr && ts.TypeSig?.ToString()?.Contains(tr.FullName, StringComparison.Ordinal) == true,
                        IMDTokenProvider p => targets.Contains(p.MDToken.Raw),
                        _ => false,
                    };
                    if (hit) { users[Label(meth)] = meth; break; }
                }
            }
        }
        w.Line("");
        w.Line("// " + Lang.L("مستخدم في", "Used By") + $" ({users.Count})");
        foreach (var kv in users) w.Item(kv.Key, kv.Value.MDToken.Raw);
        if (users.Count == 0) w.Line("    -");
        return w.Done();
    }

    /// <summary>
    /// Definitions match by token or, when a type is analyzed, by declaring type. Generic method
    /// instances recurse on their method. Member references are resolved and recursed on, falling
    /// back to comparing the declaring type when resolution yields nothing. Any other type
    /// reference matches only when it resolves to the analyzed type.
    /// </summary>
    private static bool Hits(object? operand, HashSet<uint> targets, TypeDef? type)
    {
        switch (operand)
        {
            case MethodDef mm: return targets.Contains(mm.MDToken.Raw) || (type is not null && mm.DeclaringType == type);
            case FieldDef f:   return targets.Contains(f.MDToken.Raw)  || (type is not null && f.DeclaringType == type);
            case TypeDef t:    return targets.Contains(t.MDToken.Raw);
            case MethodSpec s: return Hits(s.Method, targets, type);
            case MemberRef mr:
                IMemberForwarded? resolved = null;
                // An exception during resolution is treated the same as an unresolved reference, and
                // so is a definition in another module, whose token numbers are its own.
                try { resolved = mr.IsMethodRef ? (IMemberForwarded)mr.ResolveMethod()! : (IMemberForwarded)mr.ResolveField()!; } catch { }
                return resolved is not null && resolved.Module == mr.Module ? Hits(resolved, targets, type) : (type is not null && Resolve(mr.DeclaringType) == type);
            case ITypeDefOrRef tr: return type is not null && Resolve(tr) == type;
            default: return false;
        }
    }

    /// <summary>رمز تعريف العنصر — فقط إن كان في المودول المُحلَّل الآن. وإلا <c>0</c>.</summary>
    private static uint Own(ModuleDefMD m, IMemberRef r)
    {
        try
        {
            // The chain tries a method definition, then a field definition, then the method behind
            // a generic instance (direct or resolved), then resolving a plain member reference. A
            // token is returned only if the found definition belongs to this very module.
            var own = (r as MethodDef) ?? (IMemberDef?)(r as FieldDef)
                   ?? ((r as MethodSpec)?.Method as MethodDef ?? ((r as MethodSpec)?.Method as MemberRef)?.ResolveMethod())
                   ?? (r is MemberRef mr ? (mr.IsMethodRef ? (IMemberDef?)mr.ResolveMethod() : mr.ResolveField()) : null);
            return own is { Module: var mod } && ReferenceEquals(mod, m) ? own.MDToken.Raw : 0u;
        }
        catch { return 0u; }
    }

    /// <summary>The definition behind a type reference, or null when it is outside the loaded
    /// assemblies or resolving it throws.</summary>
    private static TypeDef? Resolve(ITypeDefOrRef? t)
    {
        try { return t?.ResolveTypeDef(); } catch { return null; }
    }

    /// <summary>
    /// The label is the declaring type, the method name and the cleaned parameter types, such as
    /// Ns.T.M(Int32, String). It also serves as the sort and de-duplication key, and "?" stands in
    /// when reading the signature throws.
    /// </summary>
    private static string Label(IMethod md)
    {
        string ps;
        try { ps = string.Join(", ", md.MethodSig?.Params.Select(p => NameUtil.Clean(p.TypeName)) ?? Enumerable.Empty<string>()); }
        catch { ps = "?"; }
        return NameUtil.Clean(md.DeclaringType?.FullName + "." + md.Name) + "(" + ps + ")";
    }

    /// <summary>سجلّ قابل للتعليم + تنسيق. الروابط لقسم «مستخدم في» تُعطي رمز الدالة ذاتها
    /// (لا الاستدعاء)، لذا الضغط ينتقل إليها هي.</summary>
    private sealed class Writer
    {
        private readonly StringBuilder sb = new();
        private readonly RenderedCode rc = new();

        public void Line(string s) => sb.Append(s).Append('\n');

        /// <summary>
        /// Start is taken after the indent is appended, so the link spans exactly the text: with 10
        /// characters already written, Start is 14. Token 0 adds the text without a link.
        /// </summary>
        public void Item(string text, uint token)
        {
            sb.Append("    ");
            if (token != 0)
                rc.Refs.Add(new CodeRef { Start = sb.Length, Length = text.Length, Token = token, Key = "t:" + token.ToString("X8"), Display = text });
            sb.Append(text).Append('\n');
        }

        /// <summary>
        /// Each call stores the current text into the same RenderedCode instance and returns it.
        /// </summary>
        public RenderedCode Done() { rc.Text = sb.ToString(); return rc; }
    }
}
